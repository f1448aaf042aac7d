/*
 * Builds neon-tube meshes from 2D centreline paths, and loads prebuilt ones from Resources. Frame,
 * Arch, Ring and Strokes sample a path with Line and Bend, wobble it sideways with HandBent, and
 * hand it to a Builder. A Builder collects any number of tubes into shared buffers until Finish
 * writes them out as one Mesh. For each tube, Builder.Tube extends both path ends with a tail that
 * turns into +z, sweeps rings of Sides vertices along the whole path, and puts a tapered sleeve on
 * each tip. Paths are in pixels on the z = 0 plane; InMetres rescales a finished mesh afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    // The game's neon. Every line is a tube swept along a path, with rounded ends and a sleeve
    // at each electrode; UV0 holds the arc length and the position around the ring, UV1 the part
    // and its gas value.
    public static class NeonTubes
    {
        /// <summary>
        /// Sides is the number of vertices per ring. Straight and Curved are the largest spacing
        /// between samples that Line and Bend allow.
        /// </summary>
        const int Sides = 10;
        const float Straight = 3f, Curved = 1f; // centreline lengths per step, in px

        // Prebuilt signs, loaded from Resources once per kind.
        static readonly Dictionary<NeonGlyphs.Kind, Mesh> signs = new();

        public static Mesh Sign(NeonGlyphs.Kind kind)
        {
            // A null stored for a missing resource fails this test, so loading is retried on every
            // call for that kind.
            if (signs.TryGetValue(kind, out var sign) && sign)
                return sign;
            var meshes = Resources.LoadAll<Mesh>("Neon/Neon" + kind);
            // Only the first mesh found under the path is used.
            sign = meshes.Length > 0 ? meshes[0] : null;
            signs[kind] = sign;
            return sign;
        }

        // A rounded rectangle whose two ends meet at the electrodes on the bottom edge, placed at
        // `electrodes` along the width. `lit` is the glowing span along the tube.
        public static Mesh Frame(Vector2 box, float radius, float tube, int seed, float electrodes)
            => Frame(box, radius, tube, seed, electrodes, out _);

        public static Mesh Frame(Vector2 box, float radius, float tube, int seed, float electrodes, out Vector2 lit)
        {
            var r = tube / 2f;
            // Keeps the corner radius between one tube diameter and half the shorter side, so the
            // straight runs between corners never get a negative length.
            radius = Mathf.Clamp(radius, 2 * r, Mathf.Min(box.x, box.y) / 2f);
            var w = box.x;
            var h = box.y;
            // The gap between the two ends of the frame is strip wide: 6r, which is three tube
            // diameters.
            var strip = 6f * r;
            // Keeps the gap clear of the bottom corners. For example, with w = 200, electrodes =
            // 0.5, tube = 4 and radius = 10: r = 2, strip = 12, bottom = 100, and the ends sit at
            // x = 94 and x = 106. Any electrodes value gets clamped into [22, 178].
            var bottom = Mathf.Clamp(electrodes * w, radius + strip, w - radius - strip);
            var edge = new List<Vector2>();
            // Coordinates run from (0, 0) to box rather than being centred. The path starts at the
            // gap's right end and goes counter-clockwise round the rectangle to the gap's left
            // end.
            Line(edge, new(bottom + strip / 2, 0), new(w - radius, 0));
            Bend(edge, new(w - radius, radius), radius, -90f, 0f);
            Line(edge, new(w, radius), new(w, h - radius));
            Bend(edge, new(w - radius, h - radius), radius, 0f, 90f);
            Line(edge, new(w - radius, h), new(radius, h));
            Bend(edge, new(radius, h - radius), radius, 90f, 180f);
            Line(edge, new(0, h - radius), new(0, radius));
            Bend(edge, new(radius, radius), radius, 180f, 270f);
            Line(edge, new(radius, 0), new(bottom - strip / 2, 0));
            // Line never adds its end point, so the final point of the path is added here.
            edge.Add(new(bottom - strip / 2, 0));
            var built = new Builder();
            // lit is measured along the whole swept path, including the first end's tail, so lit.x
            // is greater than 0.
            lit = built.Tube(HandBent(edge, seed), r);
            return built.Finish("Neon frame");
        }

        // An open arch: up the left side, round the top corners, down the right side.
        public static Mesh Arch(Vector2 box, float radius, float tube, int seed)
        {
            var r = tube / 2f;
            // The radius is capped at h, so the top corners fit within the height, and at w / 2,
            // so the two corners don't cross.
            radius = Mathf.Clamp(radius, 2 * r, Mathf.Min(box.x / 2f, box.y));
            var w = box.x;
            var h = box.y;
            var edge = new List<Vector2>();
            Line(edge, Vector2.zero, new(0, h - radius));
            // Both corners are bent with falling angles (180 to 90, then 90 to 0), which is
            // clockwise and matches the path's left-to-right direction.
            Bend(edge, new(radius, h - radius), radius, 180f, 90f);
            Line(edge, new(radius, h), new(w - radius, h));
            Bend(edge, new(w - radius, h - radius), radius, 90f, 0f);
            Line(edge, new(w, h - radius), new(w, 0));
            edge.Add(new(w, 0));
            var built = new Builder();
            built.Tube(HandBent(edge, seed), r);
            return built.Finish("Neon arch");
        }

        /// <summary>
        /// Returns one 3D point per input point, shifted along the local normal by noise that is
        /// indexed by arc length and seed. The same edge and seed therefore always give the same
        /// shape.
        /// </summary>
        static List<Vector3> HandBent(List<Vector2> edge, int seed)
        {
            var bent = new List<Vector3>();
            var along = 0f;
            for (var i = 0; i < edge.Count; i++)
            {
                if (i > 0) along += Vector2.Distance(edge[i - 1], edge[i]);
                // The tangent uses a central difference, one-sided at the two ends. The normal is
                // that tangent turned a quarter clockwise.
                var tangent = (edge[Mathf.Min(i + 1, edge.Count - 1)] - edge[Mathf.Max(i - 1, 0)]).normalized;
                var normal = new Vector2(tangent.y, -tangent.x);
                // Two noise layers are summed. The slow one (0.021 per px) moves the path by about
                // ±0.4 px, and the fast one (0.090 per px) by about ±0.125 px, so the path strays
                // only about half a pixel.
                var offset = (Mathf.PerlinNoise(along * 0.021f, seed * 1.37f) - 0.5f) * 0.8f
                    + (Mathf.PerlinNoise(along * 0.090f, seed * 2.90f) - 0.5f) * 0.25f;
                var point = edge[i] + normal * offset;
                bent.Add(new Vector3(point.x, point.y, 0));
            }
            return bent;
        }

        // A circle open at the bottom, running from 225 down to -45 degrees, inset from the box.
        public static Mesh Ring(Vector2 box, float inset, float tube, int seed, out Vector2 lit)
        {
            var radius = Mathf.Min(box.x, box.y) / 2f - inset;
            var ring = new List<Vector2>();
            // Sweeps from 225 down to -45 degrees, 270 degrees clockwise, leaving a 90-degree gap
            // centred on the bottom. The endpoint added next is the -45-degree point, because (1,
            // -1).normalized equals (cos -45°, sin -45°).
            Bend(ring, box / 2f, radius, 225f, -45f);
            ring.Add(box / 2f + new Vector2(1, -1).normalized * radius);
            var built = new Builder();
            lit = built.Tube(HandBent(ring, seed), tube / 2f);
            return built.Finish("Neon ring");
        }

        // A mark on its own: each stroke is a tube of its own, with caps, so a drawing
        // that lifts the pen stays apart.
        public static Mesh Strokes(IReadOnlyList<List<Vector2>> strokes, float tube, int seed, string name)
        {
            var built = new Builder();
            for (var i = 0; i < strokes.Count; i++)
                built.Tube(HandBent(strokes[i], seed + 7 * i), tube / 2f);
            return built.Finish(name);
        }

        // The tube mesh is written in pixels (1 px = 1 cm); scale it in place to metres.
        public static Mesh InMetres(Mesh pixels)
        {
            // Scales the given mesh itself and returns it, so each call shrinks it by another
            // factor of 100. Normals are unit directions and are left unchanged.
            var v = pixels.vertices;
            for (var i = 0; i < v.Length; i++) v[i] *= 0.01f;
            pixels.vertices = v;
            pixels.RecalculateBounds();
            return pixels;
        }

        internal static void Line(List<Vector2> points, Vector2 a, Vector2 b)
        {
            // Adds samples from a toward b, leaving b out. A 10-px run gets ceil(10 / 3) = 4
            // samples at 0, 2.5, 5 and 7.5 px. A zero-length run still adds a.
            var steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Straight));
            for (var i = 0; i < steps; i++) points.Add(Vector2.Lerp(a, b, i / (float)steps));
        }

        internal static void Bend(List<Vector2> points, Vector2 centre, float radius, float from, float to)
        {
            // Uses at least two samples, at most 1 px of arc apart, and leaves out the end angle.
            // For example, radius 10 over 90 degrees is 15.7 px, giving 16 samples.
            var steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(to - from) * Mathf.Deg2Rad * radius / Curved));
            for (var i = 0; i < steps; i++)
            {
                var angle = Mathf.Lerp(from, to, i / (float)steps) * Mathf.Deg2Rad;
                points.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
        }

        /// <summary>
        /// Holds the vertex, normal, UV and index buffers for every tube and sleeve added before
        /// Finish; each Sweep appends to them.
        /// </summary>
        sealed class Builder
        {
            readonly List<Vector3> vertices = new();
            readonly List<Vector3> normals = new();
            readonly List<Vector2> uv = new(), data = new(); // data.x holds the part, data.y its gas value
            readonly List<int> triangles = new();

            public Vector2 Tube(List<Vector3> body, float r)
            {
                // The tail built from the reversed body caps the body's first point. Reversing
                // that tail orders it from the outer tip toward the body, so the path runs tip,
                // body, tip.
                var tail = Tail(Reversed(body), r);
                tail.Reverse();
                var path = new List<Vector3>(tail);
                path.AddRange(body);
                path.AddRange(Tail(body, r));
                var arc = new float[path.Count];
                for (var i = 1; i < path.Count; i++) arc[i] = arc[i - 1] + Vector3.Distance(path[i - 1], path[i]);
                // end and stop are the arc lengths at the body's first and last points, so the
                // tails lie outside the [end, stop] span.
                var end = arc[tail.Count];
                var stop = arc[tail.Count + body.Count - 1];
                var edge = new float[path.Count];
                var fill = new float[path.Count];
                for (var i = 0; i < path.Count; i++)
                {
                    // Distance to the nearer body end: positive inside the body, 0 at either end,
                    // negative along the tails.
                    edge[i] = Mathf.Min(arc[i] - end, stop - arc[i]);
                    fill[i] = r;
                }
                // Passed as radius r, UV0.x = arc length and UV1 = (1, edge).
                Sweep(path, fill, arc, edge, 1);
                // Sleeves go on the outer tips of both tails.
                Sleeve(path[0], r);
                Sleeve(path[path.Count - 1], r);
                return new Vector2(end, stop); // the lit span
            }

            static List<Vector3> Reversed(List<Vector3> points)
            {
                var reversed = new List<Vector3>(points);
                reversed.Reverse();
                return reversed;
            }

            // The end of a tube: a quarter circle turning from the path's direction into +z,
            // then a short straight run along z.
            static List<Vector3> Tail(List<Vector3> points, float r)
            {
                // The body needs at least two points. The tail leaves in the direction of its
                // final segment.
                var last = points[points.Count - 1];
                var away = (last - points[points.Count - 2]).normalized;
                const float Bulge = 1.05f, Cylinder = 1.5f; // fractions of the radius
                var capLength = Bulge * r;
                var shim = Cylinder * r;
                var extra = new List<Vector3>();
                // Six points on a quarter circle of radius 1.05r whose centre lies 1.05r above the
                // end point along z. The last of these points is 1.05r ahead and 1.05r up.
                for (var i = 1; i <= 6; i++)
                {
                    var angle = Mathf.PI / 2f * i / 6f;
                    extra.Add(last + away * (capLength * Mathf.Sin(angle))
                        + new Vector3(0, 0, capLength * (1 - Mathf.Cos(angle))));
                }
                var bulged = extra[extra.Count - 1];
                // Three more points rise a further 1.5r straight along z; each tail therefore has
                // 9 points.
                for (var i = 1; i <= 3; i++) extra.Add(bulged + new Vector3(0, 0, shim * i / 3f));
                return extra;
            }

            /// <summary>
            /// Each entry's x sets the sleeve ring's height above the tip, as (x - 0.6) times r,
            /// and its y sets the ring's radius as y times r.
            /// </summary>
            static readonly Vector2[] Boot =
            {
                new(0, 0.9f), new(0.3f, 1.22f), new(1.1f, 1.26f), new(1.3f, 1.34f), new(1.6f, 1.26f),
                new(2.6f, 1.24f), new(2.8f, 1.3f), new(3.1f, 1.2f), new(3.4f, 0.95f), new(3.55f, 0.45f), new(3.6f, 0.05f)
            };

            void Sleeve(Vector3 tip, float r)
            {
                var path = new List<Vector3>();
                var radii = new float[Boot.Length];
                var gas = new float[Boot.Length];
                for (var i = 0; i < Boot.Length; i++)
                {
                    // The rings run from 0.6r below the tip, inside the tail's 1.5r straight rise,
                    // to 3.0r above it.
                    path.Add(tip + new Vector3(0, 0, (Boot[i].x - 0.6f) * r));
                    radii[i] = Boot[i].y * r;
                    gas[i] = Boot[i].x * r;
                }
                // Sleeve rings get UV0.x = Boot x times r and UV1 = (2, 0).
                Sweep(path, radii, gas, new float[Boot.Length], 2);
            }

            // Rings perpendicular to the path, parallel-transported around it.
            void Sweep(List<Vector3> path, float[] radii, float[] along, float[] gas, int part)
            {
                var rings = path.Count;
                var first = vertices.Count;
                // The first ring's frame is built by projecting -z onto the plane across the path.
                // On a path running along z, such as a sleeve, that projection vanishes and +y is
                // used instead.
                var away = (path[1] - path[0]).normalized;
                var binormal = Vector3.ProjectOnPlane(Vector3.back, away);
                if (binormal.sqrMagnitude < 1e-6f) binormal = Vector3.ProjectOnPlane(Vector3.up, away);
                binormal.Normalize();
                for (var r = 0; r < rings; r++)
                {
                    var towards = (path[Mathf.Min(r + 1, rings - 1)] - path[Mathf.Max(r - 1, 0)]).normalized;
                    // Turns the previous binormal by the same rotation that carries the old
                    // tangent onto the new one, then re-projects it. This keeps the ring from
                    // twisting along the path.
                    if (r > 0) binormal = Vector3.ProjectOnPlane(Quaternion.FromToRotation(away, towards) * binormal, towards).normalized;
                    away = towards;
                    var normal = Vector3.Cross(away, binormal);
                    for (var s = 0; s < Sides; s++)
                    {
                        var angle = 2 * Mathf.PI * s / Sides;
                        var offset = binormal * Mathf.Cos(angle) + normal * Mathf.Sin(angle);
                        vertices.Add(path[r] + offset * radii[r]);
                        // Vertex normals are the unit radial directions, whatever the ring's
                        // radius.
                        this.normals.Add(offset);
                        uv.Add(new Vector2(along[r], s / (float)Sides));
                        data.Add(new Vector2(part, gas[r]));
                    }
                }
                // Each pair of neighbouring rings is joined by two triangles per side. The (s + 1)
                // % Sides term wraps the last side back to vertex 0, and `first` offsets the
                // indices past earlier sweeps.
                for (var r = 0; r + 1 < rings; r++)
                    for (var s = 0; s < Sides; s++)
                    {
                        var q = first + r * Sides + s;
                        var n = first + r * Sides + (s + 1) % Sides;
                        triangles.Add(q); triangles.Add(n + Sides); triangles.Add(q + Sides);
                        triangles.Add(q); triangles.Add(n); triangles.Add(n + Sides);
                    }
            }

            public Mesh Finish(string name)
            {
                // DontSave keeps the mesh out of saved scenes and assets.
                var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
                // 16-bit indices only reach 65535, so larger meshes switch to 32-bit.
                if (vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetNormals(this.normals);
                mesh.SetUVs(0, uv);
                // UV channel 1 carries the part id and the value that goes with it.
                mesh.SetUVs(1, data);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
