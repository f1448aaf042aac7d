/*
 * Picks up to ten spots for steam vent effects on street meshes under a world root and spawns the
 * effect at each. Build collects candidate points from each readable street or road child through
 * Covers, which reads lane layout and surface values from the mesh's first two UV channels. It
 * then keeps the candidates nearest the heart that are spaced apart and have open air above.
 * Covers seeds its choices with a deterministic hash, so a given mesh yields the same candidates
 * on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    // Steam vents on the named streets, lit with one shared material tinted for the hour.

    public sealed class StreetSteam : MonoBehaviour
    {
        const string Effect = "FX/StreetSteam";
        const int Most = 10;
        /// <summary>
        /// Minimum distance between two vents; it is compared squared against squared distances.
        /// </summary>
        const float Apart = 45f;
        const float Headroom = 40f;
        static readonly Color Day = new Color(0.90f, 0.90f, 0.92f, 0.55f);
        static readonly Color Night = new Color(0.72f, 0.76f, 0.84f, 0.45f);
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        readonly List<Vector3> vents = new List<Vector3>();
        Material material;
        public IReadOnlyList<Vector3> Vents { get { return vents; } }

        public void Build(Transform world, Vector3 heart, bool daylight)
        {
            var effect = Resources.Load<GameObject>(Effect);
            // Without the prefab nothing is placed, and Vents keeps whatever it already held.
            if (effect == null) return;
            var covers = new List<Vector3>();
            foreach (Transform child in world)
            {
                if (child.name != "Streets" && !child.name.StartsWith("Road ", StringComparison.Ordinal))
                    continue;
                var filter = child.GetComponent<MeshFilter>();
                // GetVertices and GetUVs need CPU-readable mesh data, so non-readable meshes are
                // skipped.
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
                    continue;
                foreach (var p in Covers(filter.sharedMesh))
                    covers.Add(child.TransformPoint(p));
            }
            // Candidates nearest to the heart come first, so the budget is spent on those.
            covers.Sort((a, b) => { var heart_a = a - heart; var heart_b = b - heart; return heart_a.sqrMagnitude.CompareTo(heart_b.sqrMagnitude); });
            // Raycasts use the transforms the physics scene last saw, so syncing first lets
            // recently moved colliders count.
            Physics.SyncTransforms();
            foreach (var cover in covers)
            {
                if (vents.Count == Most) return;
                if (vents.Exists(vent => (vent - cover).sqrMagnitude < Apart * Apart)) continue;
                // Starting half a unit up keeps the street's own surface from being hit, and any
                // collider within 40 units above rejects the spot.
                if (Physics.Raycast(cover + Vector3.up * 0.5f, Vector3.up, Headroom)) continue;
                vents.Add(cover);
                var pillar = Instantiate(effect, cover, effect.transform.rotation, transform).GetComponentInChildren<ParticleSystemRenderer>();
                // One copy of the material is tuned for the hour and lent to every vent.
                if (material == null)
                {
                    material = new Material(pillar.sharedMaterial);
                    material.SetColor(BaseColor, daylight ? Day : Night);
                }
                pillar.sharedMaterial = material;
            }
        }

        void OnDestroy() { if (material != null) Destroy(material); }

        public static List<Vector3> Covers(Mesh mesh)
        {
            const float Texel = 34f;
            const float Across = 0.4f;
            const float Height = 3.2f;
            var covers = new List<Vector3>();
            var points = new List<Vector3>();
            var uv0 = new List<Vector4>();
            var uv1 = new List<Vector4>();
            mesh.GetVertices(points);
            mesh.GetUVs(0, uv0);
            mesh.GetUVs(1, uv1);
            // All three lists are read through the same triangle indices, so a channel that
            // doesn't cover every vertex gives no candidates.
            if (uv0.Count != points.Count || uv1.Count != points.Count) return covers;
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var indices = mesh.GetTriangles(sm);
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], cn = indices[t + 2];
                    // Lane values are read from the triangle's first vertex only.
                    if (uv1[a].x > 0.5f) continue;
                    float width = Mathf.Round(uv0[a].z * 1000f) * 0.001f;
                    float roof = width * 0.5f;
                    float shell = uv1[a].z > 1.5f ? Mathf.Round((uv1[a].z - 2f) * 1000f) * 0.001f * 0.5f : 0f;
                    // Example: width 20 and no shell give roof 10, so left is floor(9.6 / 3.2) = 3
                    // slots and step is 9.65 / 3 ≈ 3.22.
                    float left = Mathf.Max(1f, Mathf.Floor((roof - shell - Across) / Height));
                    float step = (roof - shell - 0.35f) / left;
                    var one = new Vector2(uv0[a].x, uv0[a].y);
                    var two = new Vector2(uv0[b].x, uv0[b].y);
                    var three = new Vector2(uv0[cn].x, uv0[cn].y);
                    // uv0.y is cut into 34-unit cells, and every cell the triangle touches is
                    // tried, lowest index first.
                    float ceiling = Mathf.Floor(Mathf.Min(one.y, Mathf.Min(two.y, three.y)) / Texel);
                    float floor = Mathf.Floor(Mathf.Max(one.y, Mathf.Max(two.y, three.y)) / Texel);
                    for (float along = ceiling; along <= floor; along++)
                    {
                        // The seed holds only the cell index and width, so triangles sharing a
                        // cell and width make the same choice there.
                        var last = new Vector2(along, Mathf.Round(width * 10f) * 0.731f + 0.5f);
                        // About three cells in ten get no vent.
                        if (Hash(last, 11.1f) > 0.7f) continue;
                        // The side comes from one hash and the slot from another, so x lands at
                        // the middle of a slot, counted outward from the shell edge.
                        float x = (Hash(last, 0f) < 0.5f ? -1f : 1f) * (shell + step * (Mathf.Floor(Hash(last, 3.3f) * left) + 0.5f));
                        // The point lies 9 to 25 units into its cell.
                        float rise = along * Texel + 9f + 16f * Hash(last, 7.7f);
                        // Only the triangle that holds (x, rise) in uv0 space adds the point.
                        if (!Inside(one, two, three, x, rise, out float i, out float j, out float u)) continue;
                        // The weights blend each vertex's value at the point, so ground and trust
                        // are read where the vent would sit.
                        float ground = i * uv1[a].y + j * uv1[b].y + u * uv1[cn].y;
                        if (ground < 8f) continue;
                        float trust = i * uv0[a].w + j * uv0[b].w + u * uv0[cn].w;
                        if (trust > 0.55f) continue;
                        // The same weights blend positions into a mesh-space point, which Build
                        // turns into world space.
                        covers.Add(i * points[a] + j * points[b] + u * points[cn]);
                    }
                }
            }
            return covers;
        }

        // Barycentric weights of (x, along) in the triangle's xy plane.
        static bool Inside(Vector4 one, Vector4 two, Vector4 three, float x, float along,
            out float i, out float j, out float u)
        {
            float solid = (two.y - three.y) * (one.x - three.x) + (three.x - two.x) * (one.y - three.y);
            i = j = u = 0f;
            // A near-zero area triangle has no usable weights and is treated as not containing the
            // point.
            if (Mathf.Abs(solid) < 1e-6f) return false;
            i = ((two.y - three.y) * (x - three.x) + (three.x - two.x) * (along - three.y)) / solid;
            j = ((three.y - one.y) * (x - three.x) + (one.x - three.x) * (along - three.y)) / solid;
            u = 1f - i - j;
            return i >= 0f && j >= 0f && u >= 0f;
        }

        static float Hash(Vector2 seed, float offset)
        {
            float x = seed.x + offset;
            float y = seed.y + offset;
            float a = Frac(x * 0.1031f), b = Frac(y * 0.1031f), c = a;
            float d = a * (b + 33.33f) + b * (c + 33.33f) + c * (a + 33.33f);
            a += d; b += d; c += d;
            // Frac keeps the result in [0, 1), and the same seed and offset always give the same
            // value.
            return Frac((a + b) * c);
        }

        /// <summary>
        /// This also holds for negatives: -0.25 gives 0.75.
        /// </summary>
        static float Frac(float value) { return value - Mathf.Floor(value); }
    }
}
