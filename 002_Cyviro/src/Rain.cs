using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Falling rain: the look's count of drops scattered through a box of air that follows the
    /// camera. The drops fall and drift with the wind by moving one offset that the shader wraps
    /// inside the box, so the mesh is built once; how many of them show follows Amount.
    /// </summary>
    public sealed class Rain : MonoBehaviour
    {
        /// <summary>The box of air round the camera, metres.</summary>
        static readonly Vector3 Box = new Vector3(36f, 22f, 36f);

        /// <summary>How long a drop's streak is, in seconds of its fall.</summary>
        const float Streak = 0.035f;
        const float Thickness = 0.012f;

        /// <summary>The amount that reads as full rain; heavier rain lengthens the streaks.</summary>
        const float Full = 0.6f;

        static readonly int OffsetId = Shader.PropertyToID("_RainOffset");
        static readonly int BoxId = Shader.PropertyToID("_RainBox");
        static readonly int AmountId = Shader.PropertyToID("_RainAmount");
        static readonly int SlantId = Shader.PropertyToID("_RainSlant");

        Transform viewer;
        Mesh mesh;
        Material material;
        Vector3 fall;
        Vector3 offset;
        float amount = 1f;

        /// <summary>How hard it rains: 0 for none, <see cref="Full"/> for full rain, up to about 1.4
        /// in a downpour.</summary>
        public float Amount
        {
            get => amount;
            set
            {
                amount = Mathf.Max(0f, value);
                if (material != null) material.SetFloat(AmountId, amount / Full);
            }
        }

        public void Build(WorldLook look, Transform camera, Material rain)
        {
            viewer = camera;
            // The falling speed and the wind's drift, metres per second.
            fall = new Vector3(look.RainWind.x, -look.RainFall, look.RainWind.y);
            material = new Material(rain) { name = "Rain" };
            material.SetVector(BoxId, Box);
            material.SetVector(SlantId, fall.normalized * (look.RainFall * Streak));
            mesh = Drops(look.RainDrops, 4051);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var drawn = gameObject.AddComponent<MeshRenderer>();
            drawn.sharedMaterial = material;
            drawn.shadowCastingMode = ShadowCastingMode.Off;
            drawn.receiveShadows = false;
            Amount = amount;
            LateUpdate();
        }

        /// <summary>The box follows the camera; the drops fall and drift, heavier rain a little faster.</summary>
        void LateUpdate()
        {
            if (viewer == null || material == null) return;
            transform.SetPositionAndRotation(viewer.position, Quaternion.identity);
            float pace = 0.8f + 0.2f * Mathf.Clamp(amount / Full, 0f, 1.4f);
            offset += fall * (Time.deltaTime * pace);
            offset = new Vector3(Mathf.Repeat(offset.x, Box.x), Mathf.Repeat(offset.y, Box.y), Mathf.Repeat(offset.z, Box.z));
            material.SetVector(OffsetId, offset);
        }

        /// <summary>
        /// The drops: one quad each, its four corners at the drop's place in the box (centred on
        /// the origin), the corner in uv (x across -1 to 1, y along 0 to 1) for the shader to
        /// stretch along the fall, and in the second uv the share of full rain at which the drop
        /// shows and a phase that varies its streak.
        /// </summary>
        static Mesh Drops(int count, int seed)
        {
            var random = new System.Random(seed);
            var vertices = new Vector3[count * 4];
            var corners = new Vector2[count * 4];
            var shows = new Vector2[count * 4];
            var triangles = new int[count * 6];
            for (int d = 0; d < count; d++)
            {
                var at = new Vector3(((float)random.NextDouble() - 0.5f) * Box.x, ((float)random.NextDouble() - 0.5f) * Box.y,
                    ((float)random.NextDouble() - 0.5f) * Box.z);
                // Evenly spread, so the share of drops showing is the share of full rain.
                var show = new Vector2((d + (float)random.NextDouble()) / count, (float)random.NextDouble());
                int v = d * 4;
                for (int k = 0; k < 4; k++)
                {
                    vertices[v + k] = at;
                    shows[v + k] = show;
                }
                corners[v] = new Vector2(-Thickness, 0f);
                corners[v + 1] = new Vector2(-Thickness, 1f);
                corners[v + 2] = new Vector2(Thickness, 1f);
                corners[v + 3] = new Vector2(Thickness, 0f);
                int t = d * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            var mesh = new Mesh { name = "Rain", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = vertices;
            mesh.uv = corners;
            mesh.uv2 = shows;
            mesh.triangles = triangles;
            // Every corner sits at its drop's centre, so the bounds are widened to the whole box
            // the shader moves them through.
            mesh.bounds = new Bounds(Vector3.zero, Box);
            return mesh;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
            if (material != null) Destroy(material);
        }
    }
}
