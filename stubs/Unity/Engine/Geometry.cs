// Stand-in for Unity: Rect/RectInt, Bounds, Ray, Plane, Pose and GeometryUtility's frustum tests.
using System;

namespace UnityEngine
{
    public partial struct Rect : IEquatable<Rect>
    {
        float _x, _y, _w, _h;
        public Rect(float x, float y, float w, float h) { _x = x; _y = y; _w = w; _h = h; }
        public Rect(Vector2 p, Vector2 s) { _x = p.x; _y = p.y; _w = s.x; _h = s.y; }
        public float x { get => _x; set => _x = value; } public float y { get => _y; set => _y = value; }
        public float width { get => _w; set => _w = value; } public float height { get => _h; set => _h = value; }
        public float xMin { get => _x; set { float m = xMax; _x = value; _w = m - _x; } }
        public float xMax { get => _x + _w; set => _w = value - _x; }
        public float yMin { get => _y; set { float m = yMax; _y = value; _h = m - _y; } }
        public float yMax { get => _y + _h; set => _h = value - _y; }
        public Vector2 position { get => new(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 size { get => new(_w, _h); set { _w = value.x; _h = value.y; } }
        public Vector2 center { get => new(_x + _w / 2f, _y + _h / 2f); set { _x = value.x - _w / 2f; _y = value.y - _h / 2f; } }
        public Vector2 min { get => new(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        public static Rect zero => new(0, 0, 0, 0);
        /// <summary>
        /// Negative width or height is normalised here with Min and Max, so a rect at x 10 with
        /// width -4 contains x 7; Unity's Contains(Vector2) without allowInverse compares against
        /// xMin and xMax as stored and gives false.
        /// </summary>
        public bool Contains(Vector2 p) => p.x >= MathF.Min(xMin, xMax) && p.x < MathF.Max(xMin, xMax) && p.y >= MathF.Min(yMin, yMax) && p.y < MathF.Max(yMin, yMax);
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public bool Overlaps(Rect r) => r.xMax > xMin && r.xMin < xMax && r.yMax > yMin && r.yMin < yMax;
        public static Rect MinMaxRect(float a, float b, float c, float d) => new(a, b, c - a, d - b);
        public bool Equals(Rect o) => _x == o._x && _y == o._y && _w == o._w && _h == o._h;
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _w, _h);
        public override string ToString() => $"(x:{_x:F2}, y:{_y:F2}, width:{_w:F2}, height:{_h:F2})";
    }

    public partial struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int w, int h) { this.x = x; this.y = y; width = w; height = h; }
        public int xMin { get => Math.Min(x, x + width); set { int m = xMax; x = value; width = m - x; } }
        public int xMax { get => Math.Max(x, x + width); set => width = value - x; }
        public int yMin { get => Math.Min(y, y + height); set { int m = yMax; y = value; height = m - y; } }
        public int yMax { get => Math.Max(y, y + height); set => height = value - y; }
        public Vector2Int position { get => new(x, y); set { x = value.x; y = value.y; } }
        public Vector2Int size { get => new(width, height); set { width = value.x; height = value.y; } }
    }

    public partial struct Bounds : IEquatable<Bounds>
    {
        Vector3 _center, _extents;
        public Bounds(Vector3 c, Vector3 s) { _center = c; _extents = s * 0.5f; }
        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
        public Vector3 extents { get => _extents; set => _extents = value; }
        public Vector3 min { get => _center - _extents; set => SetMinMax(value, max); }
        public Vector3 max { get => _center + _extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 a, Vector3 b) { _extents = (b - a) * 0.5f; _center = a + _extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float a) => _extents += new Vector3(a, a, a) * 0.5f;
        public void Expand(Vector3 a) => _extents += a * 0.5f;
        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }
        public bool Intersects(Bounds b)
        {
            Vector3 lo = min, hi = max, blo = b.min, bhi = b.max;
            return lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z;
        }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool IntersectRay(Ray r) => IntersectRay(r, out _);
        public bool IntersectRay(Ray r, out float d)
        {
            bool hit = SlabTest(r.origin, r.direction, min, max, out float near, out _);
            d = hit ? MathF.Max(near, 0f) : 0f;
            if (hit && near < 0) d = 0;
            return hit;
        }

        /// <summary>Ray against an axis-aligned box: the entry and exit distances along the direction.</summary>
        internal static bool SlabTest(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float near, out float far)
        {
            near = float.NegativeInfinity; far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float inv = 1f / d[i], t0 = (lo[i] - o[i]) * inv, t1 = (hi[i] - o[i]) * inv;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > near) near = t0;
                if (t1 < far) far = t1;
                if (near > far) return false;
            }
            return far >= 0;
        }

        public bool Equals(Bounds o) => _center.Equals(o._center) && _extents.Equals(o._extents);
        public static bool operator ==(Bounds a, Bounds b) => a._center == b._center && a._extents == b._extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_center, _extents);
        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }

    public partial struct Ray
    {
        Vector3 _origin, _direction;
        public Ray(Vector3 o, Vector3 d) { _origin = o; _direction = d.normalized; }
        public Vector3 origin { get => _origin; set => _origin = value; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float d) => _origin + _direction * d;
        public override string ToString() => $"Origin: {_origin}, Dir: {_direction}";
    }

    public partial struct Plane
    {
        Vector3 _normal; float _distance;
        public Plane(Vector3 n, Vector3 p) { _normal = n.normalized; _distance = -Vector3.Dot(_normal, p); }
        public Plane(Vector3 n, float d) { _normal = n.normalized; _distance = d; }
        public Plane(Vector3 a, Vector3 b, Vector3 c) { _normal = Vector3.Cross(b - a, c - a).normalized; _distance = -Vector3.Dot(_normal, a); }
        public Vector3 normal { get => _normal; set => _normal = value; }
        public float distance { get => _distance; set => _distance = value; }
        public bool Raycast(Ray r, out float e)
        {
            float vd = Vector3.Dot(r.direction, _normal), nd = -Vector3.Dot(r.origin, _normal) - _distance;
            if (MathF.Abs(vd) < 1e-9f) { e = 0; return false; }
            e = nd / vd;
            return e > 0;
        }
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(_normal, p) + _distance;
        public bool GetSide(Vector3 p) => GetDistanceToPoint(p) > 0f;
        public Vector3 ClosestPointOnPlane(Vector3 p) => p - _normal * GetDistanceToPoint(p);
    }

    public partial struct Pose
    {
        public Vector3 position; public Quaternion rotation;
        public Pose(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public static partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera c) { var p = new Plane[6]; CalculateFrustumPlanes(c, p); return p; }
        public static void CalculateFrustumPlanes(Camera c, Plane[] p) => CalculateFrustumPlanes(c.projectionMatrix * c.worldToCameraMatrix, p);
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] p)
        {
            // Rows of the view-projection give the clip planes: left, right, bottom, top, near, far.
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            // Arrays of other lengths are accepted here: a shorter one is filled as far as it
            // reaches, and a longer one keeps its extra entries; Unity throws an ArgumentException
            // unless the array holds exactly six planes.
            for (int i = 0; i < 6 && i < p.Length; i++)
            {
                Vector3 n = eq[i];
                float len = n.magnitude;
                p[i] = len > 0 ? new Plane(n / len, eq[i].w / len) : new Plane(Vector3.up, 0);
            }
        }
        public static bool TestPlanesAABB(Plane[] p, Bounds b)
        {
            foreach (Plane plane in p)
            {
                Vector3 n = plane.normal, e = b.extents;
                float r = e.x * MathF.Abs(n.x) + e.y * MathF.Abs(n.y) + e.z * MathF.Abs(n.z);
                if (plane.GetDistanceToPoint(b.center) < -r) return false;
            }
            return true;
        }
    }
}
