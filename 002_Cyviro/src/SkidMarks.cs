using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The one skid-mark writer of an arena: every car's marks in a single mesh of quads, held in a
    /// ring of slots so the oldest stretch is written over once the ring is full. Each quad carries
    /// its car's colour, the glow of a fast slide in the colour's alpha, and the time it was laid
    /// in its second uv, so the shader fades it with age.
    /// </summary>
    public sealed class SkidMarks : MonoBehaviour
    {
        /// <summary>Stretches kept before the oldest goes.</summary>
        const int Slots = 4096;

        /// <summary>How long a mark lasts, seconds; the shader fades it over the last third.</summary>
        const float Lasts = 40f;

        readonly Vector3[] vertices = new Vector3[Slots * 4];
        readonly Vector3[] normals = new Vector3[Slots * 4];
        readonly Vector2[] uv = new Vector2[Slots * 4];
        readonly Vector2[] born = new Vector2[Slots * 4];
        readonly Color[] colours = new Color[Slots * 4];
        readonly List<Vector2> bornList = new List<Vector2>(Slots * 4);

        Mesh mesh;
        int next;
        bool dirty;
        Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;

        public void Initialize(Material material)
        {
            mesh = new Mesh { name = "Skid marks", indexFormat = IndexFormat.UInt32 };
            mesh.MarkDynamic();
            var triangles = new int[Slots * 6];
            for (int slot = 0; slot < Slots; slot++)
            {
                int v = slot * 4, t = slot * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
            // Unlaid slots sit collapsed at the origin, so they draw nothing.
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var marks = gameObject.AddComponent<MeshRenderer>();
            marks.sharedMaterial = material;
            material.SetFloat("_Lasts", Lasts);
            marks.shadowCastingMode = ShadowCastingMode.Off;
            marks.receiveShadows = true;
            // The marks are laid in world space.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        /// <summary>Lays one stretch of mark from <paramref name="from"/> to <paramref name="to"/>
        /// on a surface of the given normal, <paramref name="width"/> across.</summary>
        public void Add(Vector3 from, Vector3 to, Vector3 normal, float width, Color colour, float glow)
        {
            if (mesh == null) return;
            var along = to - from;
            var across = Vector3.Cross(normal, along);
            // A stretch with no length or lying along the normal has no side to spread to.
            if (across.sqrMagnitude < 1e-8f) return;
            across = across.normalized * (width / 2f);

            int v = next * 4;
            vertices[v] = from - across;
            vertices[v + 1] = to - across;
            vertices[v + 2] = to + across;
            vertices[v + 3] = from + across;
            float length = along.magnitude;
            var tint = new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(glow));
            for (int k = 0; k < 4; k++)
            {
                normals[v + k] = normal;
                colours[v + k] = tint;
                born[v + k] = new Vector2(Time.time, length);
                min = Vector3.Min(min, vertices[v + k]);
                max = Vector3.Max(max, vertices[v + k]);
            }
            uv[v] = new Vector2(0f, 0f);
            uv[v + 1] = new Vector2(0f, 1f);
            uv[v + 2] = new Vector2(1f, 1f);
            uv[v + 3] = new Vector2(1f, 0f);

            next = (next + 1) % Slots;
            dirty = true;
        }

        /// <summary>Hands the stretches laid this frame to the mesh, once.</summary>
        void LateUpdate()
        {
            if (!dirty || mesh == null) return;
            dirty = false;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            bornList.Clear();
            bornList.AddRange(born);
            mesh.SetUVs(1, bornList);
            mesh.colors = colours;
            // The bounds only grow: a slot written over elsewhere still counted where it was.
            var bounds = new Bounds();
            bounds.SetMinMax(min, max);
            mesh.bounds = bounds;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }
    }
}
