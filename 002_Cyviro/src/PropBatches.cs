/*
 * Merges many placed copies of prop models into combined meshes, one for each 200-unit square cell
 * of the x/z plane and each material name, and makes a renderer object for each merged mesh under
 * a given parent. The single-model Build turns its poses into (model, pose) pairs and hands them
 * to the general Build. That overload gets each model's submeshes once through Submeshes and
 * RelativeTo, sums the vertex counts it expects per group, and can write a per-copy anchor into UV
 * channel 2. It can also report, per copy, where each of its submeshes sits in the merged meshes.
 * Ground separately snaps a point onto the surface below it, and Find looks up a child by name.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Copies of props merged into one mesh per chunk of the arena and per material.
    /// </summary>
    public static class PropBatches
    {
        /// <summary>
        /// FloorToInt rounds toward negative infinity, so a copy at x = 450, z = -10 lands in cell
        /// (2, -1).
        /// </summary>
        const float ChunkSize = 200f;

        /// <summary>The layer the cars are on, which the ground search ignores.</summary>
        const int CarLayer = 6;

        /// <summary>
        /// Where a position sits on the ground below or above it, if that ground is within
        /// the tolerance of it.
        /// </summary>
        public static bool Ground(Vector3 spot, out Vector3 standing, float tolerance = 2.5f)
        {
            // On every false return, standing keeps the input spot.
            standing = spot;

            // The ray starts 250 above the spot and runs 300, so it reaches 50 below. It takes the
            // first surface it meets on the way down, skipping the car layer and triggers.
            if (!Physics.Raycast(spot + Vector3.up * 250f, Vector3.down, out var hit, 300f,
                ~(1 << CarLayer), QueryTriggerInteraction.Ignore)) return false;

            // With spot.y = 10 and the default tolerance, a hit at y = 12 passes (2 ≤ 2.5), and a
            // hit at y = 13 is rejected.
            if (Mathf.Abs(hit.point.y - spot.y) > tolerance) return false;

            standing = hit.point;
            return true;
        }

        public static System.Collections.Generic.List<Mesh> Build(Transform parent,
            GameObject model, System.Collections.Generic.IList<Matrix4x4> poses,
            System.Func<string, Material> materialFor,
            System.Collections.Generic.List<(Mesh mesh, int subMesh, int vertices)>[] ranges = null,
            bool anchored = false)
        {
            // Every pose gets the same model, and the model's name becomes the label of the
            // objects that are made.
            var copies = new System.Collections.Generic.List<(GameObject, Matrix4x4)>(poses.Count);
            foreach (var pose in poses) copies.Add((model, pose));
            return Build(parent, copies, materialFor, ranges, anchored, model.name);
        }

        /// <summary>
        /// The same, when every copy builds its own model.
        /// </summary>
        public static System.Collections.Generic.List<Mesh> Build(Transform parent,
            System.Collections.Generic.IList<(GameObject model, Matrix4x4 pose)> copies,
            System.Func<string, Material> materialFor,
            System.Collections.Generic.List<(Mesh mesh, int subMesh, int vertices)>[] ranges = null,
            bool anchored = false, string label = "Props")
        {
            // Copies of one model share its submeshes, so the walk down its hierarchy is done
            // once per model.
            var models = new System.Collections.Generic.Dictionary<GameObject,
                System.Collections.Generic.List<(Mesh mesh, int subMesh, Matrix4x4 relative, string material)>>();

            // Keyed by (cell x, cell z, material name); each key becomes one merged mesh and one
            // renderer.
            var groups = new System.Collections.Generic.Dictionary<(int, int, string),
                System.Collections.Generic.List<CombineInstance>>();
            // A running vertex total per key, which gives each submesh's expected first vertex in
            // the merged mesh.
            var stream = new System.Collections.Generic.Dictionary<(int, int, string), int>();

            // An anchor per copy, repeated on each of its vertices.
            var anchors = new System.Collections.Generic.Dictionary<(int, int, string),
                System.Collections.Generic.List<Vector4>>();

            // Where each copy's submesh landed, so `ranges` can say which of them stayed
            // whole.
            var placed = new System.Collections.Generic.List<(int copy, (int, int, string) key,
                int first, int vertices)>();

            for (int c = 0; c < copies.Count; c++)
            {
                var (model, pose) = copies[c];
                // The cell is chosen from the copy's translation alone, so a large prop's geometry
                // can reach past its own cell.
                var origin = pose.GetColumn(3);
                var cell = (Mathf.FloorToInt(origin.x / ChunkSize), Mathf.FloorToInt(origin.z / ChunkSize));

                foreach (var (mesh, subMesh, relative, material) in Submeshes(model, ref models))
                {
                    var key = (cell.Item1, cell.Item2, material);
                    if (!groups.TryGetValue(key, out var parts)) groups[key] = parts = new System.Collections.Generic.List<CombineInstance>();
                    // The submesh's pose inside its model is applied first, then the copy's pose.
                    parts.Add(new CombineInstance { mesh = mesh, subMeshIndex = subMesh, transform = pose * relative });

                    // A mesh with several submeshes counts only this submesh's vertices. A
                    // single-submesh mesh counts all of its vertices.
                    int vertices = mesh.subMeshCount > 1 ? mesh.GetSubMesh(subMesh).vertexCount : mesh.vertexCount;
                    // A new key gives first = 0. Two copies of a 24-vertex submesh under one key
                    // get first = 0 and first = 24, and the total becomes 48.
                    stream.TryGetValue(key, out int first);
                    stream[key] = first + vertices;

                    if (anchored)
                    {
                        if (!anchors.TryGetValue(key, out var list)) anchors[key] = list = new System.Collections.Generic.List<Vector4>();
                        // xyz is the copy's origin. w is 1 plus the fractional part of c ×
                        // 0.618034, so it stays in [1, 2) and differs between consecutive copies.
                        var anchor = new Vector4(origin.x, origin.y, origin.z, 1f + Mathf.Repeat(c * 0.618034f, 1f));
                        // One anchor per vertex, so the list length follows the same count as
                        // stream.
                        for (int v = 0; v < vertices; v++) list.Add(anchor);
                    }

                    // placed is only filled when ranges is requested.
                    if (ranges != null) placed.Add((c, key, first, vertices));
                }
            }

            var meshes = new System.Collections.Generic.List<Mesh>();
            var whole = new System.Collections.Generic.Dictionary<(int, int, string), Mesh>();
            foreach (var (key, parts) in groups)
            {
                // 32-bit indices let a merged mesh hold more than 65535 vertices.
                var mesh = new Mesh { name = label, indexFormat = IndexFormat.UInt32 };
                // Merging submeshes leaves one submesh, which matches the single material set on
                // the renderer below.
                mesh.CombineMeshes(parts.ToArray(), mergeSubMeshes: true, useMatrices: true);

                // The anchors are only written when their count equals the vertex count
                // CombineMeshes produced. Otherwise channel 2 stays empty.
                if (anchored && anchors[key].Count == mesh.vertexCount)
                    mesh.SetUVs(2, anchors[key]);

                meshes.Add(mesh);
                // A group whose real vertex count differs from the predicted total is marked null,
                // because the offsets stored in placed would not line up with it.
                whole[key] = mesh.vertexCount == stream[key] ? mesh : null;

                var go = new GameObject(label + " " + key.Item3, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(parent, false);
                // Objects are only marked static when no ranges are asked for.
                go.isStatic = ranges == null;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.GetComponent<MeshRenderer>();
                // materialFor is called once per merged mesh, with the material name from the key.
                renderer.sharedMaterial = materialFor(key.Item3);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }

            // Without ranges, placed is empty and the meshes are returned as they are.
            if (ranges == null) return meshes;

            // A copy with any submesh in a merged mesh whose vertex count did not add up gets
            // no ranges at all.
            var raised = new System.Collections.Generic.HashSet<int>();
            foreach (var (copy, key, first, vertices) in placed)
            {
                var mesh = whole[key];
                // A copy that touched any group with a mismatched count is remembered so it can be
                // cleared below.
                if (mesh == null) { raised.Add(copy); continue; }
                (ranges[copy] ??= new System.Collections.Generic.List<(Mesh, int, int)>()).Add((mesh, first, vertices));
            }

            // This also discards ranges that the copy already got from groups that matched. The
            // ranges array needs at least one slot per copy.
            foreach (int copy in raised) ranges[copy] = null;

            return meshes;
        }

        /// <summary>
        /// A part's pose relative to the root, with the poses of its parents up to it.
        /// </summary>
        public static Matrix4x4 RelativeTo(Transform root, Transform part)
        {
            // Local TRS matrices are multiplied from the part upward. For root > a > part, the
            // result is TRS(a) × TRS(part).
            var pose = Matrix4x4.identity;
            // If root is not an ancestor, the walk goes on to the top of the hierarchy.
            for (var t = part; t != null && t != root; t = t.parent)
                pose = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * pose;
            return pose;
        }

        public static Transform Find(Transform root, string name)
        {
            // The search includes root itself, skips inactive objects, and returns the first match
            // in hierarchy order.
            foreach (var child in root.GetComponentsInChildren<Transform>()) if (child.name == name) return child;
            return null;
        }

        static System.Collections.Generic.List<(Mesh, int, Matrix4x4, string)> Submeshes(
            GameObject model, ref System.Collections.Generic.Dictionary<GameObject,
            System.Collections.Generic.List<(Mesh, int, Matrix4x4, string)>> models)
        {
            // A repeated model gets back the same list instance that was built for it before.
            if (models.TryGetValue(model, out var cached)) return cached;

            var submeshes = new System.Collections.Generic.List<(Mesh, int, Matrix4x4, string)>();
            var root = model.transform;
            // Inactive children are skipped here, so their meshes are left out of every merge.
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>())
            {
                // Submesh i takes material i. Extra submeshes reuse the last material, so with 3
                // submeshes and 2 materials the third takes materials[1].
                var materials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                var pose = RelativeTo(root, filter.transform);
                for (int i = 0; i < filter.sharedMesh.subMeshCount; i++)
                    submeshes.Add((filter.sharedMesh, i, pose, materials[Mathf.Min(i, materials.Length - 1)].name));
            }

            // The list is stored in the cache and returned in one step.
            return models[model] = submeshes;
        }
    }
}
