/*
 * Collects vertices in parallel lists and turns them into a Unity mesh. Quad is the only
 * primitive: it adds four vertices with one flat normal and two triangles. Box (through Span),
 * Post, Ring, Band and Annulus all break their shapes into Quad calls, and the round shapes set
 * wave from the angle around the vertical axis. Finish copies the lists without clearing them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// Builds a mesh face by face and turns it into a Unity mesh.
    sealed class HallMesh
    {
        /// <summary>
        /// Entry n of each list belongs to vertex n; only Vertex adds to them, so they stay the
        /// same length, and triangles indexes into them.
        /// </summary>
        readonly List<Vector3> vertices = new();
        readonly List<Vector3> normals = new();
        readonly List<Color> colours = new();
        readonly List<Vector4> parts = new();
        readonly List<int> triangles = new();

        /// One vertex. The surface goes in the colour with metal in the alpha;
        /// glow, channel, wave and smoothness go in the first uv.
        void Vertex(Vector3 at, Vector3 normal, in HallPaint paint, float wave)
        {
            vertices.Add(at);
            normals.Add(normal);
            colours.Add(new Color(paint.Surface.r, paint.Surface.g, paint.Surface.b, paint.Metal));
            // Once Finish calls SetUVs, these values land in uv0 as x glow, y channel, z wave and
            // w smooth.
            parts.Add(new Vector4(paint.Glow, (float)paint.Channel, wave, paint.Smooth));
        }

        /// One four sided face in the order given and one way only.

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, in HallPaint paint,
            float from = 0, float to = 0)
        {
            // The normal comes from the first triangle and each quad gets its own four vertices,
            // so edges stay hard.
            var normal = Vector3.Cross(b - a, c - a).normalized;
            var first = vertices.Count;
            Vertex(a, normal, paint, from);
            Vertex(b, normal, paint, from);
            Vertex(c, normal, paint, to);
            Vertex(d, normal, paint, to);
            // In Unity the visible side is where Cross(b - a, c - a) points, so the corner order
            // sets the facing.
            triangles.Add(first);
            triangles.Add(first + 1);
            triangles.Add(first + 2);
            triangles.Add(first);
            triangles.Add(first + 2);
            triangles.Add(first + 3);
        }

        /// Six faces, a turned box.

        public void Box(Vector3 middle, Vector3 size, Quaternion turn, in HallPaint paint,
            float wave = 0)
        {
            var hull = turn * Vector3.right * (size.x / 2);
            var top = turn * Vector3.up * (size.y / 2);
            var depth = turn * Vector3.forward * (size.z / 2);
            // For the +x face u is depth and v is top, so the normal is Cross(top, depth), which
            // is +x in the turned frame and points outward.
            Span(middle + hull, depth, top, paint, wave);
            Span(middle - hull, -depth, top, paint, wave);
            Span(middle + top, hull, depth, paint, wave);
            Span(middle - top, -hull, depth, paint, wave);
            Span(middle + depth, -hull, top, paint, wave);
            Span(middle - depth, hull, top, paint, wave);
        }

        /// One face of that box, wound to face out.
        void Span(Vector3 c, Vector3 u, Vector3 v, in HallPaint p, float wave)
        {
            Quad(c - u - v, c - u + v, c + u + v, c + u - v, in p, wave, wave);
        }

        /// A square post between two points.

        public void Post(Vector3 from, Vector3 to, float width, in HallPaint paint, float wave = 0)
        {
            var way = to - from;
            // The box's z axis lies along the segment. When the direction is nearly vertical,
            // forward serves as the up hint, because LookRotation needs an up that is not parallel
            // to the look direction.
            Box((from + to) / 2, new Vector3(width, width, way.magnitude),
                Quaternion.LookRotation(way.normalized,
                Mathf.Abs(way.normalized.y) > 0.9f ? Vector3.forward : Vector3.up), paint, wave);
        }

        /// A tube ring lying flat around the middle.
        public void Ring(float y, float radius, float tube, int segments, int sides,
            in HallPaint paint)
        {
            // The point moves out along side by radius plus the tube cosine, and up to y plus the
            // tube sine.
            Vector3 On(Vector3 side, float round) =>
                side * (radius + tube * Mathf.Cos(round)) + Vector3.up * (y + tube * Mathf.Sin(round));
            for (var i = 0; i < segments; i++)
            {
                var round = i * Mathf.PI * 2 / segments;
                var next = (i + 1) * Mathf.PI * 2 / segments;
                var there = new Vector3(Mathf.Cos(round), 0, Mathf.Sin(round));
                var around = new Vector3(Mathf.Cos(next), 0, Mathf.Sin(next));
                for (var u = 0; u < sides; u++)
                {
                    var at = u * Mathf.PI * 2 / sides;
                    var end = (u + 1) * Mathf.PI * 2 / sides;
                    // With 4 segments, the first quad's a and b get wave 0 and its c and d get
                    // 0.25. The seam vertices at the full turn are separate, so they hold 1 while
                    // the start holds 0.
                    Quad(On(there, at), On(there, end), On(around, end), On(around, at), paint,
                        (float)i / segments, (float)(i + 1) / segments);
                }
            }
        }

        /// An open tube around the middle, between two heights.
        public void Band(float radius, float low, float high, int segments, in HallPaint paint)
        {
            for (var i = 0; i < segments; i++)
            {
                var round = i * Mathf.PI * 2 / segments;
                var next = (i + 1) * Mathf.PI * 2 / segments;
                var near = new Vector3(Mathf.Cos(round) * radius, 0, Mathf.Sin(round) * radius);
                var far = new Vector3(Mathf.Cos(next) * radius, 0, Mathf.Sin(next) * radius);
                // With far corners first, the normal points in toward the axis. Far corners get
                // (i+1)/segments, so wave still follows the angle.
                Quad(far + Vector3.up * low, far + Vector3.up * high, near + Vector3.up * high,
                    near + Vector3.up * low, paint, (float)(i + 1) / segments, (float)i / segments);
            }
        }

        /// A flat ring at a height, facing down or up.

        public void Annulus(float inner, float outer, float y, int segments, bool down,
            in HallPaint paint)
        {
            for (var i = 0; i < segments; i++)
            {
                var round = i * Mathf.PI * 2 / segments;
                var next = (i + 1) * Mathf.PI * 2 / segments;
                var there = new Vector3(Mathf.Cos(round), 0, Mathf.Sin(round));
                var around = new Vector3(Mathf.Cos(next), 0, Mathf.Sin(next));
                var up = Vector3.up * y;
                // Both branches use the same corners in reverse order to flip the facing, and swap
                // from and to so corners at round still get i/segments.
                if (down)
                {
                    Quad(there * inner + up, there * outer + up, around * outer + up,
                        around * inner + up, paint, (float)i / segments, (float)(i + 1) / segments);
                }
                else
                {
                    Quad(around * inner + up, around * outer + up, there * outer + up,
                        there * inner + up, paint, (float)(i + 1) / segments, (float)i / segments);
                }
            }
        }

        /// Everything so far, made into a fresh mesh.
        public Mesh Finish(string name)
        {
            var made = new Mesh
            {
                name = name,
                hideFlags = HideFlags.DontSave
            };
            // The default 16-bit indices stop at 65535, so this is set before SetTriangles.
            if (vertices.Count > 65000)
            {
                made.indexFormat = IndexFormat.UInt32;
            }
            // Because the lists are left intact, a later Finish also includes these shapes.
            made.SetVertices(vertices);
            made.SetNormals(normals);
            made.SetColors(colours);
            made.SetUVs(0, parts);
            made.SetTriangles(triangles, 0);
            made.RecalculateBounds();
            return made;
        }
    }
}
