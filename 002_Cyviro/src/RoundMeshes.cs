using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro {
    // The authored car and wheel meshes are built from flat panels, so the
    // shading normals stairstep at every seam. Two corrections are applied
    // to whatever mesh a MeshFilter already points at:
    //
    //  - On the body we only re-derive normals. Faces that meet within
    //    SmoothAngle are averaged, so real creases stay sharp.
    //  - Wheels also get their round outer part re-lofted to a full circle,
    //    with up to TyreSegments strips, so the silhouette stops reading as
    //    a polygon.
    //
    // Nothing on disk changes. The results are cached, so the pass runs
    // once per mesh.
    public static class RoundMeshes {
        /// <summary>
        /// These caches are keyed by the source mesh and are never cleared, so every car sharing a
        /// mesh shares one copy.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> wheels = new Dictionary<Mesh, Mesh>();
        static readonly Dictionary<Mesh, Mesh> smoothed = new Dictionary<Mesh, Mesh>();
        // Every smoothed copy, mapped back to the mesh it came from. Shading
        // reads the authored normals as its reference.
        static readonly Dictionary<Mesh, Mesh> smoothedFrom = new Dictionary<Mesh, Mesh>();

        // Strips around the full circle at a wheel's outermost radius.
        public const int TyreSegments = 64;
        // Faces meeting within this angle share a smoothed normal; wider
        // corners keep their crease.
        public const float SmoothAngle = 40f;
        // Profile points closer than this are welded into one.
        const float Weld = 0.004f;
        // Profile edges meeting within this angle share a lathed normal.
        const float Crease = 50f;
        // Only profile points at or beyond this share of the wheel's radius
        // are re-lofted.
        const float Outer = 0.6f;
        // Fewest distinct angles a profile point needs to count as a circle.
        const int Turns = 12;

        // Replaces each part's shared mesh with a smoothed copy, or a
        // re-lofted copy for wheels. The shared asset stays unchanged.
        // Lamps and glass are skipped.
        public static void Apply(Transform car, bool smoothBody = true) {
            // Inactive children are included, so parts that are hidden at this moment are still
            // rounded.
            foreach (MeshFilter filter in car.GetComponentsInChildren<MeshFilter>(true)) {
                Mesh source = filter.sharedMesh;
                // A mesh without CPU-readable data cannot be read back, so it is left as authored.
                if (source == null || !source.isReadable) continue;
                if (Lamp(filter.transform, car)) continue;
                // The "Wheel" check runs first, so wheels are re-lofted even when smoothBody is
                // false.
                if (filter.name.Contains("Wheel")) filter.sharedMesh = Wheel(source);
                else if (smoothBody) filter.sharedMesh = Smooth(source);
            }
        }

        // Headlamps, beacons, the coloured glow underneath and the glass.
        static bool Lamp(Transform part, Transform car) {
            // The walk stops at the car root, so a name on the root or above it never marks a part
            // as a lamp.
            for (Transform t = part; t != null && t != car; t = t.parent)
                if (t.name.Contains("Light") || t.name.Contains("Beacon") ||
                    t.name.StartsWith("Underglow") ||
                    t.name.Contains("Glass")) return true;
            return false;
        }

        static bool Even(HashSet<int> set) {
            // A point seen at fewer than Turns distinct angles can't count as a full circle,
            // however its angles are spread.
            if (set.Count < Turns) return false;
            var sorted = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(set, a => a));
            // The largest empty sector around the circle, in hundredths of
            // a radian. A squeeze opens a sector far wider than the gap
            // between two strips.
            int largest = sorted[0] + 628 - sorted[sorted.Count - 1];
            for (int i = 1; i < sorted.Count; i++)
                largest = Mathf.Max(largest, sorted[i] - sorted[i - 1]);
            // 33 degrees works out to about 57.6 hundredths of a radian, so 12 evenly spaced
            // angles (30 degrees apart) pass.
            return largest <= 628f * 33f / 360f; // a gap of 33 degrees at most
        }

        // Turns a profile normal around the axis. A degenerate result falls
        // back to the axis itself instead of turning into NaNs.
        static Vector3 SafeTurn(Vector2 n, float sin, float cos) {
            Vector3 turn = new Vector3(n.x, n.y * sin, n.y * cos);
            // A zero profile normal would normalise to NaN, so the axis is used in its place.
            return turn.sqrMagnitude <= 1e-12f ? Vector3.right : turn.normalized;
        }

        public static Mesh Wheel(Mesh source) {
            // A cached copy that Unity has destroyed compares equal to null and is rebuilt.
            if (wheels.TryGetValue(source, out Mesh cached) && cached != null) return cached;
            // When Lathe finds nothing, the source itself is cached, so the check isn't repeated.
            return wheels[source] = Lathe(source) ?? source;
        }

        // Rounds the body and anything else a MeshFilter already points at.
        // Existing normals are averaged per shared position, but only across
        // faces whose own normal lies within SmoothAngle of the original.
        // Shallow seams read as one panel, and the crisp creases the
        // authored normals carry are kept. This only blends normals: no
        // vertex moves and no UV is altered, so the paint still lines up.
        public static Mesh Smooth(Mesh source) {
            // Positions are matched on a 1e-4 grid.
            Vector3Int Key(Vector3 value) =>
                new Vector3Int(Mathf.RoundToInt(value.x * 10000f),
                               Mathf.RoundToInt(value.y * 10000f),
                               Mathf.RoundToInt(value.z * 10000f));
            if (smoothed.TryGetValue(source, out Mesh cached) && cached != null) return cached;
            var vertices = source.vertices;
            var normals = source.normals;
            // Without one normal per vertex there is nothing to compare faces against, so the
            // source is used unchanged and cached.
            if (normals == null || normals.Length != vertices.Length)
                return smoothed[source] = source;

            var groups = new Dictionary<Vector3Int, List<Vector3>>();
            for (int s = 0; s < source.subMeshCount; s++) {
                var triangles = source.GetTriangles(s);
                for (int c = 0; c + 2 < triangles.Length; c += 3) {
                    Vector3 a = vertices[triangles[c]], b = vertices[triangles[c + 1]],
                            d = vertices[triangles[c + 2]];
                    // Weight each face by its area, so the average reads a
                    // panel the way the eye does rather than by how many
                    // triangles the modeller happened to cut it into.
                    Vector3 face = Vector3.Cross(b - a, d - a);
                    // Degenerate slivers are skipped; their cross product has no direction to vote
                    // with.
                    if (face.sqrMagnitude < 1e-14f) continue;
                    foreach (Vector3 p in new[] { a, b, d }) {
                        Vector3Int key = Key(p);
                        if (!groups.TryGetValue(key, out var list))
                            groups[key] = list = new List<Vector3>();
                        list.Add(face);
                    }
                }
            }

            float cos = Mathf.Cos(SmoothAngle * Mathf.Deg2Rad);
            var outNormals = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++) {
                Vector3 original = normals[i];
                List<Vector3> hops;
                Vector3 averaged = Vector3.zero;
                // Seams with split vertices share a grid key, so faces from both sides of the seam
                // are considered here.
                if (original.sqrMagnitude > 1e-08f && groups.TryGetValue(Key(vertices[i]), out hops))
                    foreach (Vector3 face in hops)
                        if (Vector3.Dot(face.normalized, original.normalized) >= cos)
                            averaged += face;
                // If no face passed the angle test, the authored normal is kept. A zero authored
                // normal falls back to up.
                outNormals[i] = averaged.sqrMagnitude > 1e-14f
                    ? averaged.normalized
                    : original.sqrMagnitude > 1e-08f ? original.normalized : Vector3.up;
            }

            // The copy keeps the UVs, sub-meshes and indices, and only its normals are replaced.
            var copy = UnityEngine.Object.Instantiate(source);
            copy.name = source.name + " (smooth)";
            copy.normals = outNormals;
            // Shading.Of looks up this entry to get the authored normals back for a smoothed copy.
            smoothedFrom[copy] = source;
            return smoothed[source] = copy;
        }

        // Re-lofts the outer part of a wheel around its x axis. The
        // vertices are folded into a welded (x, radius) profile. The edges
        // of faces whose points all lie on a full, evenly sampled circle
        // are swept round at up to TyreSegments strips, and those faces are
        // replaced by the sweep. Returns null when nothing qualifies or the
        // mesh lacks normals or UVs.
        static Mesh Lathe(Mesh wheel) {
            var vertices = wheel.vertices;
            List<Vector2> points = null, faced = null;
            List<int> many = null;
            Dictionary<(int, int), (int, int)> edges = null;

            float Radius(int i) => new Vector2(vertices[i].y, vertices[i].z).magnitude;

            // An edge's profile normal, turned toward the summed authored
            // normals of its points.
            Vector2 Outward((int, int) edge) {
                Vector2 along = points[edge.Item2] - points[edge.Item1];
                Vector2 across = new Vector2(along.y, -along.x).normalized;
                // The side of the edge is picked by the summed authored normals, so the sweep
                // faces the way the author's surface faced.
                return Vector2.Dot(across, faced[edge.Item1] + faced[edge.Item2]) < 0f
                    ? -across : across;
            }

            // A point's normal on one edge, joined with the other edges
            // that meet it within the crease angle.
            Vector2 Normal(int point, (int, int) own) {
                Vector2 first = Outward(own);
                Vector2 sum = first;
                foreach (var other in edges.Keys) {
                    if (other == own) continue;
                    if (other.Item1 != point && other.Item2 != point) continue;
                    // Neighbouring edges bent more than Crease away keep their own normal, which
                    // leaves a hard edge in the lathe.
                    if (Vector2.Angle(first, Outward(other)) < Crease)
                        sum += Outward(other);
                }
                return sum.normalized;
            }

            // Whether the authored normals at a point mostly face one way.
            bool OneSided(int point) => faced[point].magnitude > many[point] * 0.5f;

            Vector3[] normals = wheel.normals;
            Vector2[] uv = wheel.uv;
            // The sweep copies UVs and orients itself from normals, so it needs both for every
            // vertex.
            if (uv == null || uv.Length != vertices.Length ||
                normals == null || normals.Length != vertices.Length) return null;

            float radius = 0f;
            foreach (Vector3 vertex in vertices)
                radius = Mathf.Max(radius, new Vector2(vertex.y, vertex.z).magnitude);

            var triangles = new List<(int sub, int a, int b, int c)>();
            for (int s = 0; s < wheel.subMeshCount; s++) {
                int[] indices = wheel.GetTriangles(s);
                for (int c = 0; c + 2 < indices.Length; c += 3)
                    triangles.Add((s, indices[c], indices[c + 1], indices[c + 2]));
            }

            // Weld the vertices into profile points, noting every angle
            // each point is seen at and the sum of its profile normals.
            points = new List<Vector2>();
            faced = new List<Vector2>();
            many = new List<int>();
            var pointOf = new int[vertices.Length];
            var angles = new List<HashSet<int>>();
            var cells = new Dictionary<Vector2Int, List<int>>();
            for (int i = 0; i < vertices.Length; i++) {
                var at = new Vector2(vertices[i].x, Radius(i));
                // Neighbours are searched in the 3×3 cells around this one, so points within Weld
                // across a cell border still weld.
                var cell = new Vector2Int(Mathf.FloorToInt(at.x / Weld), Mathf.FloorToInt(at.y / Weld));
                int point = -1;
                for (int dx = -1; dx <= 1 && point < 0; dx++)
                    for (int dy = -1; dy <= 1 && point < 0; dy++)
                        if (cells.TryGetValue(cell + new Vector2Int(dx, dy), out var near))
                            foreach (int n in near)
                                if ((points[n] - at).sqrMagnitude < Weld * Weld) { point = n; break; }
                if (point < 0) {
                    point = points.Count;
                    points.Add(at);
                    angles.Add(new HashSet<int>());
                    faced.Add(Vector2.zero);
                    many.Add(0);
                    if (!cells.TryGetValue(cell, out var list))
                        cells[cell] = list = new List<int>();
                    list.Add(point);
                } else if (at.y > points[point].y) {
                    points[point] = new Vector2(points[point].x, at.y);
                }
                pointOf[i] = point;
                many[point]++;
                Vector3 v = vertices[i];
                // The angle is stored in hundredths of a radian, on the same scale Even uses.
                angles[point].Add(Mathf.RoundToInt(Mathf.Atan2(v.y, v.z) * 100f));
                Vector2 around = new Vector2(v.y, v.z) / Mathf.Max(Radius(i), 1e-06f);
                // This turns the 3D normal into (axial, radial) profile components, so
                // opposite-facing vertices cancel in the sum.
                faced[point] += new Vector2(normals[i].x, normals[i].y * around.x + normals[i].z * around.y);
            }

            var round = new bool[points.Count];
            for (int p = 0; p < round.Length; p++)
                round[p] = points[p].y >= radius * Outer && Even(angles[p]);

            // The profile edges of every fully round face, each with the
            // sub-mesh and a vertex its sweep borrows UVs from.
            var replaced = new bool[triangles.Count];
            edges = new Dictionary<(int, int), (int, int)>();
            for (int f = 0; f < triangles.Count; f++) {
                var (sub, a, b, c) = triangles[f];
                // A face is replaced only when all three corners are round, so the hub and any
                // partly round face stay as authored.
                if (!round[pointOf[a]] || !round[pointOf[b]] || !round[pointOf[c]]) continue;
                replaced[f] = true;
                foreach (var (head, tail) in new[] { (a, b), (b, c), (c, a) }) {
                    int p = pointOf[head], q = pointOf[tail];
                    if (p == q) continue;
                    var key = (Mathf.Min(p, q), Mathf.Max(p, q));
                    // The first face to reach an edge decides the sub-mesh it goes into and the
                    // vertex its UVs are copied from.
                    if (!edges.ContainsKey(key)) edges[key] = (sub, a);
                }
            }
            // No fully round face means the wheel stays as authored.
            if (edges.Count == 0) return null;

            var uvs = new List<Vector2>(uv);
            var uv1 = new List<Vector4>();
            wheel.GetUVs(1, uv1);
            var positions = new List<Vector3>(vertices);
            var turned = new List<Vector3>(normals);
            var swept = new Dictionary<int, List<int>>();
            foreach (float side in new[] { 1f, -1f }) {
                foreach (var edge in edges) {
                    (int p, int q) = edge.Key;
                    // The back of an edge is only needed where one of its
                    // points is seen from both sides.
                    if (side < 0f && OneSided(p) && OneSided(q)) continue;
                    if (!swept.TryGetValue(edge.Value.Item1, out var indices))
                        swept[edge.Value.Item1] = indices = new List<int>();
                    int source = edge.Value.Item2;
                    Vector2 head = points[p], tail = points[q];
                    Vector2 headNormal = Normal(p, edge.Key) * side;
                    Vector2 tailNormal = Normal(q, edge.Key) * side;
                    // Example: an edge at full radius gets ceil(64/4)*4 = 64 strips. An edge at
                    // 0.6 radius gets ceil(9.6)*4 = 40. The result is never fewer than 32, and
                    // always a multiple of four.
                    int segments = Mathf.Max(32,
                        Mathf.CeilToInt(TyreSegments * Mathf.Max(head.y, tail.y) / radius / 4f) * 4);
                    int first = positions.Count;
                    // s runs up to segments inclusive, so a closing ring duplicates the first one
                    // and the strip closes on itself.
                    for (int s = 0; s <= segments; s++) {
                        float angle = 2f * Mathf.PI * s / segments;
                        float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
                        positions.Add(new Vector3(head.x, head.y * sin, head.y * cos));
                        positions.Add(new Vector3(tail.x, tail.y * sin, tail.y * cos));
                        turned.Add(SafeTurn(headNormal, sin, cos));
                        turned.Add(SafeTurn(tailNormal, sin, cos));
                        uvs.Add(uv[source]);
                        uvs.Add(uv[source]);
                        // The second UV set is carried along only when the source has one, so it
                        // stays the same length as the positions.
                        if (uv1.Count > 0) {
                            uv1.Add(uv1[source]);
                            uv1.Add(uv1[source]);
                        }
                    }
                    for (int s = 0; s < segments; s++) {
                        int v0 = first + s * 2, v1 = v0 + 1, v2 = v0 + 2, v3 = v0 + 3;
                        Vector3 facing = Vector3.Cross(positions[v1] - positions[v0],
                                                       positions[v2] - positions[v0]);
                        // The winding is flipped wherever it would make the quad face away from
                        // its own normals, so back sweeps render from their side.
                        if (Vector3.Dot(facing, turned[v0] + turned[v1]) >= 0f)
                            indices.AddRange(new[] { v0, v1, v2, v1, v3, v2 });
                        else
                            indices.AddRange(new[] { v0, v2, v1, v1, v2, v3 });
                    }
                }
            }

            // Keep the faces that were not replaced, add the sweeps, and
            // drop every vertex no face uses any more.
            var submeshes = new List<List<int>>();
            // Vertices that only the replaced faces used are dropped below. Indices are remapped
            // to the packed order.
            var used = new bool[positions.Count];
            for (int s = 0; s < wheel.subMeshCount; s++) {
                var indices = new List<int>();
                for (int f = 0; f < triangles.Count; f++)
                    if (triangles[f].sub == s && !replaced[f])
                        indices.AddRange(new[] { triangles[f].a, triangles[f].b, triangles[f].c });
                if (swept.TryGetValue(s, out var added)) indices.AddRange(added);
                foreach (int index in indices) used[index] = true;
                submeshes.Add(indices);
            }

            var remap = new int[positions.Count];
            var keptPositions = new List<Vector3>();
            var keptNormals = new List<Vector3>();
            var keptUv = new List<Vector2>();
            var keptUv1 = new List<Vector4>();
            for (int i = 0; i < positions.Count; i++) {
                if (!used[i]) continue;
                remap[i] = keptPositions.Count;
                keptPositions.Add(positions[i]);
                keptNormals.Add(turned[i]);
                keptUv.Add(uvs[i]);
                if (uv1.Count == positions.Count) keptUv1.Add(uv1[i]);
            }

            var mesh = new Mesh { name = wheel.name + " (round)" };
            // A 16-bit index buffer can only address 65536 vertices, so larger results switch to
            // 32-bit.
            if (keptPositions.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(keptPositions);
            mesh.SetNormals(keptNormals);
            mesh.SetUVs(0, keptUv);
            if (keptUv1.Count == keptPositions.Count) mesh.SetUVs(1, keptUv1);
            mesh.subMeshCount = wheel.subMeshCount;
            for (int s = 0; s < submeshes.Count; s++) {
                List<int> indices = submeshes[s];
                for (int k = 0; k < indices.Count; k++) indices[k] = remap[indices[k]];
                mesh.SetTriangles(indices, s);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        // Re-derives a smoothed mesh's normals for moved vertex positions.
        // Each vertex's set of faces is fixed once, from the authored
        // reference normals. Only the face directions are recomputed from
        // the live positions.
        public sealed class Shading {
            static readonly Dictionary<Mesh, Shading> made = new Dictionary<Mesh, Shading>();

            readonly int[] triangles;
            readonly int[] start;
            readonly int[] taken;
            readonly Vector3[] faces;
            readonly Vector3[] rest;

            // One instance per mesh, built on first request.
            public static Shading Of(Mesh mesh) {
                if (!made.TryGetValue(mesh, out Shading shading)) {
                    Mesh reference;
                    // The rest normals come from the authored mesh, not the smoothed copy, so the
                    // choice of faces matches how Smooth made them.
                    return made[mesh] = new Shading(mesh,
                        smoothedFrom.TryGetValue(mesh, out reference) ? reference.normals
                                                                      : mesh.normals);
                }
                return shading;
            }

            Shading(Mesh mesh, Vector3[] reference) {
                Vector3Int Key(Vector3 value) =>
                    new Vector3Int(Mathf.RoundToInt(value.x * 10000f),
                                   Mathf.RoundToInt(value.y * 10000f),
                                   Mathf.RoundToInt(value.z * 10000f));
                var vertices = mesh.vertices;
                var all = new List<int>();
                for (int s = 0; s < mesh.subMeshCount; s++)
                    all.AddRange(mesh.GetTriangles(s));
                triangles = all.ToArray();
                faces = new Vector3[triangles.Length / 3];

                var groups = new Dictionary<Vector3Int, List<int>>();
                for (int f = 0; f < faces.Length; f++) {
                    Vector3 a = vertices[triangles[f * 3]], b = vertices[triangles[f * 3 + 1]],
                            d = vertices[triangles[f * 3 + 2]];
                    Vector3 face = Vector3.Cross(b - a, d - a);
                    if (face.sqrMagnitude < 1e-14f) continue;
                    foreach (Vector3 p in new[] { a, b, d }) {
                        Vector3Int key = Key(p);
                        if (!groups.TryGetValue(key, out var list))
                            groups[key] = list = new List<int>();
                        list.Add(f);
                    }
                    faces[f] = face;
                }

                // Faces within forty degrees of a vertex's reference normal
                // count towards it.
                float cos = Mathf.Cos(40f * Mathf.Deg2Rad);
                rest = new Vector3[vertices.Length];
                // The faces of vertex i sit in taken[start[i] .. start[i + 1]]. The extra slot
                // closes the last range.
                start = new int[vertices.Length + 1];
                var taking = new List<int>();
                for (int i = 0; i < vertices.Length; i++) {
                    start[i] = taking.Count;
                    Vector3 direction = reference != null && i < reference.Length
                        ? reference[i] : Vector3.zero;
                    rest[i] = direction.sqrMagnitude > 1e-08f
                        ? direction.normalized : Vector3.up;
                    // A vertex without a usable reference takes no faces
                    // and keeps its rest normal.
                    if (direction.sqrMagnitude <= 1e-08f) continue;
                    if (groups.TryGetValue(Key(vertices[i]), out var hops))
                        foreach (int f in hops)
                            if (Vector3.Dot(faces[f].normalized, direction.normalized) >= cos)
                                taking.Add(f);
                }
                start[vertices.Length] = taking.Count;
                taken = taking.ToArray();
            }

            // Writes the normals for the live vertex positions. Every face
            // is computed once. Each vertex then sums its faces and
            // normalises the result. A vertex left with nothing keeps its
            // rest direction.
            public void Normals(Vector3[] vertices, Vector3[] normals) {
                for (int f = 0; f < faces.Length; f++) {
                    Vector3 a = vertices[triangles[f * 3]], b = vertices[triangles[f * 3 + 1]],
                            d = vertices[triangles[f * 3 + 2]];
                    faces[f] = Vector3.Cross(b - a, d - a);
                }
                for (int i = 0; i < normals.Length; i++) {
                    Vector3 averaged = Vector3.zero;
                    for (int p = start[i]; p < start[i + 1]; p++) averaged += faces[taken[p]];
                    float length = averaged.magnitude;
                    // Faces that collapse while deforming add nothing. If all of them collapse,
                    // the rest normal is used.
                    normals[i] = length > 1e-12f ? averaged / length : rest[i];
                }
            }
        }
    }
}
