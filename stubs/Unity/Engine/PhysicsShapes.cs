// Stand-in for Unity: the geometry under the plain physics. Collider shapes in world space (sphere, capsule, box,
// triangle mesh with a bounding-volume tree), ray tests, closest points and contacts (separating axes for boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    enum ShapeKind { Sphere, Capsule, Box, Mesh }

    /// <summary>A collider's shape placed in the world. Spheres are capsules with a zero-length segment.</summary>
    sealed class Shape
    {
        public ShapeKind kind;
        public Vector3 a, b;            // capsule/sphere segment (a == b for a sphere)
        public float radius;
        public Vector3 center;          // box centre
        public Vector3 ax, ay, az;      // box axes (unit)
        public Vector3 half;            // box half extents
        public MeshTree tree;           // mesh triangles in mesh space
        public Matrix4x4 toWorld, toLocal;
        public Bounds bounds;

        public static Shape Sphere(Vector3 c, float r) => Capsule(c, c, r);
        public static Shape Capsule(Vector3 a, Vector3 b, float r)
        {
            var s = new Shape { kind = a == b ? ShapeKind.Sphere : ShapeKind.Capsule, a = a, b = b, radius = r };
            Vector3 e = new(r, r, r);
            s.bounds = new Bounds((a + b) * 0.5f, Vector3.zero);
            s.bounds.SetMinMax(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e);
            return s;
        }
        public static Shape Box(Vector3 c, Quaternion r, Vector3 half)
        {
            var s = new Shape { kind = ShapeKind.Box, center = c, ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward, half = Abs(half) };
            Vector3 e = new(
                Mathf.Abs(s.ax.x) * s.half.x + Mathf.Abs(s.ay.x) * s.half.y + Mathf.Abs(s.az.x) * s.half.z,
                Mathf.Abs(s.ax.y) * s.half.x + Mathf.Abs(s.ay.y) * s.half.y + Mathf.Abs(s.az.y) * s.half.z,
                Mathf.Abs(s.ax.z) * s.half.x + Mathf.Abs(s.ay.z) * s.half.y + Mathf.Abs(s.az.z) * s.half.z);
            s.bounds = new Bounds(c, e * 2f);
            return s;
        }
        public static Shape Mesh(MeshTree tree, Matrix4x4 toWorld)
        {
            var s = new Shape { kind = ShapeKind.Mesh, tree = tree, toWorld = toWorld, toLocal = toWorld.inverse };
            Bounds local = tree.bounds;
            Vector3 lo = local.min, hi = local.max;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = toWorld.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                if (first) { s.bounds = new Bounds(p, Vector3.zero); first = false; } else s.bounds.Encapsulate(p);
            }
            return s;
        }
        static Vector3 Abs(Vector3 v) => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        public Vector3[] Corners()
        {
            var c = new Vector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = center + ax * ((i & 1) == 0 ? -half.x : half.x) + ay * ((i & 2) == 0 ? -half.y : half.y) + az * ((i & 4) == 0 ? -half.z : half.z);
            return c;
        }

        public Vector3 ToBoxLocal(Vector3 p) { Vector3 d = p - center; return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az)); }
        public Vector3 FromBoxLocal(Vector3 l) => center + ax * l.x + ay * l.y + az * l.z;

        /// <summary>The triangles of a mesh shape near a world box, in world space.</summary>
        public IEnumerable<(Vector3 a, Vector3 b, Vector3 c, int index)> TrianglesNear(Bounds world)
        {
            Vector3 lo = world.min, hi = world.max;
            Bounds local = default; bool first = true;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = toLocal.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                if (first) { local = new Bounds(p, Vector3.zero); first = false; } else local.Encapsulate(p);
            }
            var found = new List<int>();
            tree.Query(local, found);
            Vector3 llo = local.min, lhi = local.max;
            foreach (int t in found)
            {
                tree.Triangle(t, out Vector3 a, out Vector3 b, out Vector3 c);
                // Each triangle's own box against the query's, before anything costlier.
                if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < llo.x || Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > lhi.x
                    || Mathf.Max(a.y, Mathf.Max(b.y, c.y)) < llo.y || Mathf.Min(a.y, Mathf.Min(b.y, c.y)) > lhi.y
                    || Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < llo.z || Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > lhi.z) continue;
                yield return (toWorld.MultiplyPoint3x4(a), toWorld.MultiplyPoint3x4(b), toWorld.MultiplyPoint3x4(c), t);
            }
        }

        // ---- closest points ----

        /// <summary>The point of the shape (surface or inside) nearest to p.</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            switch (kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                {
                    Vector3 s = Geo.ClosestOnSegment(p, a, b), d = p - s;
                    return d.magnitude <= radius ? p : s + d.normalized * radius;
                }
                case ShapeKind.Box:
                {
                    Vector3 l = ToBoxLocal(p);
                    return FromBoxLocal(new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z)));
                }
                // A mesh shape is treated as its triangles only, so a point inside a closed mesh
                // gets the nearest triangle point here, while Unity's Collider.ClosestPoint on a
                // convex MeshCollider returns the point itself. The search box also stops growing
                // at a half size of 4^11 = 4194304 units. If no triangle lies within that box, p
                // itself comes back, while Unity gives a surface point at any distance.
                default:
                {
                    Vector3 best = p; float bestD = float.PositiveInfinity;
                    float reach = 1f;
                    for (int grow = 0; grow < 12 && float.IsPositiveInfinity(bestD); grow++, reach *= 4f)
                    {
                        foreach (var (ta, tb, tc, _) in TrianglesNear(new Bounds(p, Vector3.one * reach * 2f)))
                        {
                            Vector3 q = Geo.ClosestOnTriangle(p, ta, tb, tc);
                            float d = (q - p).sqrMagnitude;
                            if (d < bestD) { bestD = d; best = q; }
                        }
                    }
                    return best;
                }
            }
        }

        // ---- rays ----

        public bool Raycast(Vector3 o, Vector3 d, float max, bool backfaces, out float dist, out Vector3 normal, out int triangle, out Vector3 bary)
        {
            dist = 0; normal = Vector3.zero; triangle = -1; bary = Vector3.zero;
            switch (kind)
            {
                case ShapeKind.Sphere:
                case ShapeKind.Capsule:
                    if (!Geo.RayCapsule(o, d, a, b, radius, out dist)) return false;
                    if (dist > max) return false;
                    Vector3 hp = o + d * dist;
                    normal = (hp - Geo.ClosestOnSegment(hp, a, b)).normalized;
                    return true;
                case ShapeKind.Box:
                {
                    Vector3 lo = ToBoxLocal(o), ld = new(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
                    if (!Bounds.SlabTest(lo, ld, -half, half, out float near, out _)) return false;
                    if (near < 0) return false; // starting inside: Unity's raycasts do not report the shape
                    if (near > max) return false;
                    dist = near;
                    Vector3 l = lo + ld * near;
                    Vector3 n = Vector3.zero; float best = float.PositiveInfinity;
                    for (int i = 0; i < 3; i++)
                    {
                        float e = half[i] > 0 ? Mathf.Abs(Mathf.Abs(l[i]) - half[i]) : 0;
                        if (e < best) { best = e; n = Vector3.zero; n[i] = Mathf.Sign(l[i]); }
                    }
                    normal = (ax * n.x + ay * n.y + az * n.z).normalized;
                    return true;
                }
                default:
                {
                    Vector3 lo = toLocal.MultiplyPoint3x4(o), le = toLocal.MultiplyPoint3x4(o + d * max);
                    Vector3 ld = le - lo;
                    float len = ld.magnitude;
                    if (len < 1e-9f) return false;
                    ld /= len;
                    if (!tree.Raycast(lo, ld, len, backfaces, out float t, out triangle, out bary)) return false;
                    Vector3 world = toWorld.MultiplyPoint3x4(lo + ld * t);
                    dist = (world - o).magnitude;
                    tree.Triangle(triangle, out Vector3 ta, out Vector3 tb, out Vector3 tc);
                    Vector3 wa = toWorld.MultiplyPoint3x4(ta), wb = toWorld.MultiplyPoint3x4(tb), wc = toWorld.MultiplyPoint3x4(tc);
                    normal = Vector3.Cross(wb - wa, wc - wa).normalized;
                    if (Vector3.Dot(normal, d) > 0) normal = -normal;
                    return true;
                }
            }
        }

        // ---- contacts ----

        /// <summary>
        /// Whether this shape overlaps the other; if so the normal pushes this shape out of the other, the depth is how
        /// far, and points are where they touch (several for a box resting on a face).
        /// </summary>
        public bool Contact(Shape o, out Vector3 normal, out float depth, List<Vector3> points)
        {
            normal = Vector3.zero; depth = 0;
            points?.Clear();
            if (!bounds.Intersects(o.bounds)) return false;
            bool round = kind <= ShapeKind.Capsule, otherRound = o.kind <= ShapeKind.Capsule;
            if (round)
            {
                return RoundContact(o, out normal, out depth, points);
            }
            if (otherRound)
            {
                if (!o.RoundContact(this, out normal, out depth, points)) return false;
                normal = -normal;
                return true;
            }
            if (kind == ShapeKind.Box && o.kind == ShapeKind.Box) return Geo.BoxBox(this, o, out normal, out depth, points);
            if (kind == ShapeKind.Box && o.kind == ShapeKind.Mesh) return BoxMesh(o, out normal, out depth, points);
            if (kind == ShapeKind.Mesh && o.kind == ShapeKind.Box)
            {
                if (!o.BoxMesh(this, out normal, out depth, points)) return false;
                normal = -normal;
                return true;
            }
            return false;
        }

        bool RoundContact(Shape o, out Vector3 normal, out float depth, List<Vector3> points)
        {
            normal = Vector3.zero; depth = 0;
            if (o.kind <= ShapeKind.Capsule)
            {
                Geo.ClosestSegmentSegment(a, b, o.a, o.b, out Vector3 p, out Vector3 q);
                Vector3 d = p - q; float dist = d.magnitude, reach = radius + o.radius;
                if (dist >= reach) return false;
                normal = dist > 1e-6f ? d / dist : Vector3.up;
                depth = reach - dist;
                points?.Add(q + normal * (o.radius - depth * 0.5f));
                return true;
            }
            if (o.kind == ShapeKind.Box)
            {
                Vector3 s = Geo.ClosestOnSegment(o.center, a, b);
                for (int i = 0; i < 4; i++) s = Geo.ClosestOnSegment(o.ClosestPoint(s), a, b);
                Vector3 q = o.ClosestPoint(s), d = s - q;
                float dist = d.magnitude;
                if (dist > 1e-5f)
                {
                    if (dist >= radius) return false;
                    normal = d / dist; depth = radius - dist;
                    points?.Add(q);
                    return true;
                }
                // The segment reaches inside the box: leave by the nearest face.
                Vector3 l = o.ToBoxLocal(s);
                float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    float gap = o.half[i] - Mathf.Abs(l[i]);
                    if (gap < best) { best = gap; Vector3 n = Vector3.zero; n[i] = l[i] >= 0 ? 1 : -1; normal = o.ax * n.x + o.ay * n.y + o.az * n.z; }
                }
                depth = best + radius;
                points?.Add(s);
                return true;
            }
            // Mesh: each triangle the segment's sphere-swept volume touches is a contact.
            bool any = false;
            foreach (var (ta, tb, tc, _) in o.TrianglesNear(bounds))
            {
                Vector3 s = Geo.ClosestOnSegment((ta + tb + tc) / 3f, a, b), q = s;
                for (int i = 0; i < 4; i++) { q = Geo.ClosestOnTriangle(s, ta, tb, tc); s = Geo.ClosestOnSegment(q, a, b); }
                q = Geo.ClosestOnTriangle(s, ta, tb, tc);
                Vector3 d = s - q; float dist = d.magnitude;
                if (dist >= radius) continue;
                Vector3 face = Vector3.Cross(tb - ta, tc - ta).normalized;
                Vector3 n = dist > 1e-5f ? d / dist : face;
                float dep = radius - dist;
                if (dep > depth) { depth = dep; normal = n; }
                points?.Add(q);
                any = true;
            }
            return any;
        }

        bool BoxMesh(Shape mesh, out Vector3 normal, out float depth, List<Vector3> points)
        {
            normal = Vector3.zero; depth = 0;
            bool any = false;
            Vector3[] corners = Corners();
            Vector3 sum = Vector3.zero; float weight = 0;
            foreach (var (ta, tb, tc, _) in mesh.TrianglesNear(bounds))
            {
                if (!Geo.BoxTriangle(this, corners, ta, tb, tc, out Vector3 n, out float dep)) continue;
                any = true;
                sum += n * dep; weight += dep;
                if (dep > depth) depth = dep;
                if (points == null) continue;
                int before = points.Count;
                foreach (Vector3 c in corners)
                {
                    float below = Vector3.Dot(c - ta, n);
                    if (below < 0.001f && below > -dep - 0.01f && Geo.InsideTriangle(c - n * below, ta, tb, tc)) points.Add(c - n * (below * 0.5f));
                }
                if (points.Count == before) points.Add(ClosestPoint(Geo.ClosestOnTriangle(center, ta, tb, tc)));
            }
            if (!any) return false;
            normal = weight > 0 ? sum.normalized : Vector3.up;
            if (normal.sqrMagnitude < 0.5f) normal = Vector3.up;
            return true;
        }
    }

    /// <summary>A mesh's triangles with a bounding-volume tree over them, in mesh space.</summary>
    sealed class MeshTree
    {
        readonly Vector3[] verts;
        readonly int[] tris;
        readonly Vector2[] uvs;
        public readonly Bounds bounds;
        // Nodes: bounds, and either two children or a range of triangle order entries.
        readonly List<Node> nodes = new();
        readonly int[] order;
        float[] keys;

        struct Node { public Vector3 lo, hi; public int left, right, start, count; }

        public MeshTree(Mesh mesh)
        {
            verts = mesh.RawVertices;
            uvs = mesh.RawUV;
            var list = new List<int>();
            foreach (int[] t in mesh.RawTriangleLists)
                for (int i = 0; i + 2 < t.Length; i += 3)
                    if (t[i] < verts.Length && t[i + 1] < verts.Length && t[i + 2] < verts.Length) { list.Add(t[i]); list.Add(t[i + 1]); list.Add(t[i + 2]); }
            tris = list.ToArray();
            int count = tris.Length / 3;
            order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            var centres = new Vector3[count];
            for (int i = 0; i < count; i++) centres[i] = (verts[tris[i * 3]] + verts[tris[i * 3 + 1]] + verts[tris[i * 3 + 2]]) / 3f;
            keys = new float[count];
            if (count > 0) Build(0, count, centres);
            keys = null;
            bounds = count == 0 ? new Bounds() : Box(nodes[0]);
        }

        public static MeshTree For(Mesh mesh)
        {
            if (mesh.physicsTree != null && mesh.physicsTreeVersion == mesh.version) return mesh.physicsTree;
            mesh.physicsTree = new MeshTree(mesh);
            mesh.physicsTreeVersion = mesh.version;
            return mesh.physicsTree;
        }

        static Bounds Box(Node n) { var b = new Bounds(); b.SetMinMax(n.lo, n.hi); return b; }

        int Build(int start, int count, Vector3[] centres)
        {
            var node = new Node { lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity, left = -1, right = -1, start = start, count = count };
            Vector3 clo = Vector3.positiveInfinity, chi = Vector3.negativeInfinity;
            for (int i = start; i < start + count; i++)
            {
                int t = order[i];
                for (int k = 0; k < 3; k++) { Vector3 v = verts[tris[t * 3 + k]]; node.lo = Vector3.Min(node.lo, v); node.hi = Vector3.Max(node.hi, v); }
                clo = Vector3.Min(clo, centres[t]); chi = Vector3.Max(chi, centres[t]);
            }
            int index = nodes.Count;
            nodes.Add(node);
            if (count <= 8) return index;
            Vector3 span = chi - clo;
            int axis = span.x > span.y && span.x > span.z ? 0 : span.y > span.z ? 1 : 2;
            for (int i = start; i < start + count; i++) keys[i] = axis == 0 ? centres[order[i]].x : axis == 1 ? centres[order[i]].y : centres[order[i]].z;
            Array.Sort(keys, order, start, count);
            int half = count / 2;
            node.left = Build(start, half, centres);
            node.right = Build(start + half, count - half, centres);
            node.count = 0;
            nodes[index] = node;
            return index;
        }

        public void Triangle(int t, out Vector3 a, out Vector3 b, out Vector3 c) { a = verts[tris[t * 3]]; b = verts[tris[t * 3 + 1]]; c = verts[tris[t * 3 + 2]]; }

        public Vector2 UV(int t, Vector3 bary)
        {
            int i0 = tris[t * 3], i1 = tris[t * 3 + 1], i2 = tris[t * 3 + 2];
            if (uvs.Length <= Math.Max(i0, Math.Max(i1, i2))) return Vector2.zero;
            return uvs[i0] * bary.x + uvs[i1] * bary.y + uvs[i2] * bary.z;
        }

        public void Query(Bounds box, List<int> found)
        {
            if (nodes.Count == 0) return;
            Vector3 lo = box.min, hi = box.max;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                Node n = nodes[stack.Pop()];
                if (n.lo.x > hi.x || n.hi.x < lo.x || n.lo.y > hi.y || n.hi.y < lo.y || n.lo.z > hi.z || n.hi.z < lo.z) continue;
                if (n.left < 0) { for (int i = n.start; i < n.start + n.count; i++) found.Add(order[i]); continue; }
                stack.Push(n.left); stack.Push(n.right);
            }
        }

        public bool Raycast(Vector3 o, Vector3 d, float max, bool backfaces, out float best, out int triangle, out Vector3 bary)
        {
            best = max; triangle = -1; bary = Vector3.zero;
            if (nodes.Count == 0) return false;
            float ix = 1f / d.x, iy = 1f / d.y, iz = 1f / d.z;
            Span<int> stack = stackalloc int[128];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                Node n = nodes[stack[--top]];
                if (!Slab(o, ix, iy, iz, n.lo, n.hi, best)) continue;
                if (n.left >= 0)
                {
                    if (top + 2 > stack.Length) { Raycast2(n, o, d, backfaces, ref best, ref triangle, ref bary); continue; }
                    stack[top++] = n.left; stack[top++] = n.right;
                    continue;
                }
                Leaf(n, o, d, backfaces, ref best, ref triangle, ref bary);
            }
            return triangle >= 0;
        }

        void Leaf(Node n, Vector3 o, Vector3 d, bool backfaces, ref float best, ref int triangle, ref Vector3 bary)
        {
            for (int i = n.start; i < n.start + n.count; i++)
            {
                int t = order[i];
                Triangle(t, out Vector3 a, out Vector3 b, out Vector3 c);
                if (Geo.RayTriangle(o, d, a, b, c, backfaces, out float dist, out float u, out float v) && dist <= best)
                {
                    best = dist; triangle = t; bary = new Vector3(1 - u - v, u, v);
                }
            }
        }

        /// <summary>The rare deep tree: the rest of a branch searched by recursion.</summary>
        void Raycast2(Node n, Vector3 o, Vector3 d, bool backfaces, ref float best, ref int triangle, ref Vector3 bary)
        {
            if (!Slab(o, 1f / d.x, 1f / d.y, 1f / d.z, n.lo, n.hi, best)) return;
            if (n.left < 0) { Leaf(n, o, d, backfaces, ref best, ref triangle, ref bary); return; }
            Raycast2(nodes[n.left], o, d, backfaces, ref best, ref triangle, ref bary);
            Raycast2(nodes[n.right], o, d, backfaces, ref best, ref triangle, ref bary);
        }

        /// <summary>Ray against a node box with the direction's reciprocals (infinite for zero parts).</summary>
        static bool Slab(Vector3 o, float ix, float iy, float iz, Vector3 lo, Vector3 hi, float max)
        {
            float near = 0f, far = max;
            if (!Axis(o.x, ix, lo.x, hi.x, ref near, ref far)) return false;
            if (!Axis(o.y, iy, lo.y, hi.y, ref near, ref far)) return false;
            return Axis(o.z, iz, lo.z, hi.z, ref near, ref far);
        }

        static bool Axis(float o, float inv, float lo, float hi, ref float near, ref float far)
        {
            if (float.IsInfinity(inv)) return o >= lo && o <= hi;
            float t0 = (lo - o) * inv, t1 = (hi - o) * inv;
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > near) near = t0;
            if (t1 < far) far = t1;
            return near <= far;
        }
    }

    static class Geo
    {
        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        public static bool InsideTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c) => (ClosestOnTriangle(p, a, b, c) - p).sqrMagnitude < 1e-6f;

        /// <summary>Möller-Trumbore. Front faces are clockwise seen from the front (Unity's winding).</summary>
        public static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, bool backfaces, out float t, out float u, out float v)
        {
            t = u = v = 0;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            // The front normal is Cross(e1, e2); a ray hits the front when it runs against it.
            if (!backfaces && Vector3.Dot(Vector3.Cross(e1, e2), d) > 0) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(s, e1);
            v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            bool hit = false;
            if (RaySphere(o, d, a, r, out float ts)) { t = ts; hit = true; }
            if (b != a && RaySphere(o, d, b, r, out ts) && ts < t) { t = ts; hit = true; }
            if (b == a) return hit;
            // The cylinder between the caps.
            Vector3 axis = b - a; float len = axis.magnitude; axis /= len;
            Vector3 oc = o - a;
            Vector3 dp = d - axis * Vector3.Dot(d, axis), op = oc - axis * Vector3.Dot(oc, axis);
            float qa = Vector3.Dot(dp, dp), qb = 2 * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r;
            if (qa > 1e-12f)
            {
                float disc = qb * qb - 4 * qa * qc;
                if (disc >= 0)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2 * qa);
                    if (tc >= 0)
                    {
                        float along = Vector3.Dot(oc + d * tc, axis);
                        if (along >= 0 && along <= len && tc < t) { t = tc; hit = true; }
                    }
                }
            }
            return hit;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0 && b > 0) return false;
            float disc = b * b - cc;
            if (disc < 0) return false;
            t = -b - Mathf.Sqrt(disc);
            if (t < 0) return false; // starting inside is not a hit
            return true;
        }

        static float Project(ReadOnlySpan<Vector3> pts, Vector3 axis, out float max)
        {
            float min = float.PositiveInfinity; max = float.NegativeInfinity;
            foreach (Vector3 p in pts) { float d = Vector3.Dot(p, axis); if (d < min) min = d; if (d > max) max = d; }
            return min;
        }

        /// <summary>Separating axes between two point sets; the normal pushes the first out of the second.</summary>
        static bool Separate(ReadOnlySpan<Vector3> pa, ReadOnlySpan<Vector3> pb, ReadOnlySpan<Vector3> axes, Vector3 from, Vector3 to, out Vector3 normal, out float depth)
        {
            normal = Vector3.up; depth = float.PositiveInfinity;
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                Vector3 axis = raw.normalized;
                float minA = Project(pa, axis, out float maxA), minB = Project(pb, axis, out float maxB);
                // Pushing the first set along +axis takes maxB - minA, along -axis maxA - minB.
                float up = maxB - minA, down = maxA - minB;
                float overlap = Mathf.Min(up, down);
                if (overlap <= 0) return false;
                if (overlap < depth - 1e-5f)
                {
                    depth = overlap;
                    normal = Mathf.Abs(up - down) < 1e-5f ? (Vector3.Dot(from - to, axis) >= 0 ? axis : -axis) : up < down ? axis : -axis;
                }
            }
            return true;
        }

        public static bool BoxBox(Shape s, Shape o, out Vector3 normal, out float depth, List<Vector3> points)
        {
            Vector3[] ca = s.Corners(), cb = o.Corners();
            Span<Vector3> axes = stackalloc Vector3[15];
            axes[0] = s.ax; axes[1] = s.ay; axes[2] = s.az; axes[3] = o.ax; axes[4] = o.ay; axes[5] = o.az;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes[6 + i * 3 + j] = Vector3.Cross(axes[i], axes[3 + j]);
            if (!Separate(ca, cb, axes, s.center, o.center, out normal, out depth)) return false;
            if (points == null) return true;
            foreach (Vector3 c in ca) if (Inside(o, c, 0.01f)) points.Add(c);
            foreach (Vector3 c in cb) if (Inside(s, c, 0.01f)) points.Add(c);
            if (points.Count == 0) points.Add((s.ClosestPoint(o.center) + o.ClosestPoint(s.center)) * 0.5f);
            return true;
        }

        static bool Inside(Shape box, Vector3 p, float slack)
        {
            Vector3 l = box.ToBoxLocal(p);
            return Mathf.Abs(l.x) <= box.half.x + slack && Mathf.Abs(l.y) <= box.half.y + slack && Mathf.Abs(l.z) <= box.half.z + slack;
        }

        public static bool BoxTriangle(Shape box, Vector3[] corners, Vector3 a, Vector3 b, Vector3 c, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero; depth = 0;
            Vector3 face = Vector3.Cross(b - a, c - a);
            float size = face.magnitude;
            if (size < 1e-12f) return false;
            Vector3 up = face / size;
            // The box must reach across the triangle's plane; most triangles near a box fail here.
            float at = Vector3.Dot(a, up), lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            foreach (Vector3 corner in corners)
            {
                float d = Vector3.Dot(corner, up) - at;
                if (d < lowest) lowest = d;
                if (d > highest) highest = d;
            }
            if (lowest >= 0 || highest <= 0) return false;
            Span<Vector3> axes = stackalloc Vector3[13];
            axes[0] = up; axes[1] = box.ax; axes[2] = box.ay; axes[3] = box.az;
            Vector3 e0 = b - a, e1 = c - b, e2 = a - c;
            for (int i = 0; i < 3; i++)
            {
                axes[4 + i * 3] = Vector3.Cross(axes[1 + i], e0);
                axes[5 + i * 3] = Vector3.Cross(axes[1 + i], e1);
                axes[6 + i * 3] = Vector3.Cross(axes[1 + i], e2);
            }
            Span<Vector3> tri = stackalloc Vector3[3];
            tri[0] = a; tri[1] = b; tri[2] = c;
            if (!Separate(corners, tri, axes, box.center, (a + b + c) / 3f, out normal, out depth)) return false;
            // A face normal within the surface side is preferred, so boxes rest on the road rather than sliding off edges;
            // as in Unity's physics, for a box in front of the face an axis more than 45 degrees off it gives way to the
            // face, so a box run into the rim of a ledge that has no side is pushed up onto it, not held back.
            bool front = Vector3.Dot(box.center - a, up) >= 0;
            if (!front) up = -up;
            float faceDepth = Vector3.Dot(a, up) - Project(corners, up, out _);
            if (faceDepth > 0 && (faceDepth < depth + 0.05f || front && Mathf.Abs(Vector3.Dot(normal, up)) < 0.7071f)) { normal = up; depth = faceDepth; }
            return true;
        }
    }
}
