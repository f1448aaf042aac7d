using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The built-in island of the throwdown modes: a round deck at height zero with a ring road, four
    /// spokes and an outer lap, the toys that stand on it (ramps, kickers, bumper pillars, boost
    /// pads) and the meshes of every piece. Its numbers match the shape the island shader is handed
    /// (radius 75, ring 40, roads 9 wide, 4 spokes).
    /// </summary>
    public static class ThrowdownIsland
    {
        /// <summary>The deck's radius.</summary>
        const float Radius = 75f;
        /// <summary>The ring road's middle, and the outer lap's.</summary>
        const float Ring = 40f, Lap = 62f;
        const int Spokes = 4;

        // Nodes around each ring; a multiple of 8, so spokes and diagonals land on nodes.
        const int AroundRing = 16;

        // The toys' footprints, as BuildIsland makes their meshes.
        const float RampLength = 9f, KickerLength = 6f, RampWidthShare = 2f / 3f;
        const float PillarRadius = 1.3f;
        const float PadWidth = 5.2f, PadLength = 8f;

        // How deep the rock reaches under the deck, and how rough its flanks are.
        const float RockDepth = 45f, RockRough = 0.12f;
        const int RockRings = 8;

        /// <summary>A toy on the deck: where it stands, which way it faces (degrees about up; its
        /// forward is the way it pushes or launches) and how far from the centre its farthest part
        /// reaches, so it goes once the edge melts past that.</summary>
        public readonly struct Toy
        {
            public readonly Vector3 At;
            public readonly float Yaw;
            public readonly float Reach;

            public Toy(Vector3 at, float yaw, float halfWidth, float halfLength)
            {
                At = at;
                Yaw = yaw;
                Reach = new Vector2(at.x, at.z).magnitude + Mathf.Sqrt(halfWidth * halfWidth + halfLength * halfLength);
            }
        }

        /// <summary>
        /// The island's road graph: the centre (node 0), the ring's nodes (1 to 16, counter-clockwise
        /// from +x), a midpoint on each spoke (17 to 20) and the lap's nodes (21 to 36). Spokes run
        /// from the centre through the ring to the lap; every 45 degrees a road joins ring and lap.
        /// The spawn nodes lie on the lap, each seat opposite the one before it.
        /// </summary>
        public static RoadGraph Graph(out int[] spawnNodes)
        {
            var nodes = new List<RoadNode> { new RoadNode(0f, 0f) };
            int ring = nodes.Count;
            for (int i = 0; i < AroundRing; i++) nodes.Add(OnCircle(Ring, i));
            int mid = nodes.Count;
            for (int s = 0; s < Spokes; s++) nodes.Add(OnCircle(Ring / 2f, s * AroundRing / Spokes));
            int lap = nodes.Count;
            for (int i = 0; i < AroundRing; i++) nodes.Add(OnCircle(Lap, i));

            var edges = new List<RoadEdge>();
            void Road(int a, int b)
            {
                float length = new Vector2(nodes[a].X - nodes[b].X, nodes[a].Z - nodes[b].Z).magnitude;
                // Two one-way edges make one two-way road.
                edges.Add(new RoadEdge(a, b, length));
                edges.Add(new RoadEdge(b, a, length));
            }
            for (int i = 0; i < AroundRing; i++)
            {
                Road(ring + i, ring + (i + 1) % AroundRing);
                Road(lap + i, lap + (i + 1) % AroundRing);
                // Every other ring node, every 45 degrees, has a road out to the lap.
                if (i % 2 == 0) Road(ring + i, lap + i);
            }
            for (int s = 0; s < Spokes; s++)
            {
                Road(0, mid + s);
                Road(mid + s, ring + s * AroundRing / Spokes);
            }

            // Seats at 0, 180, 90, 270, 45, 225, 135 and 315 degrees: each pair faces across the island.
            int[] eighths = { 0, 4, 2, 6, 1, 5, 3, 7 };
            spawnNodes = Array.ConvertAll(eighths, e => lap + e * AroundRing / 8);
            return new RoadGraph(nodes, edges);
        }

        static RoadNode OnCircle(float radius, int step)
        {
            float angle = step * 2f * Mathf.PI / AroundRing;
            return new RoadNode(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle));
        }

        /// <summary>The point on the deck at the radius and bearing (degrees counter-clockwise from +x).</summary>
        static Vector3 At(float radius, float degrees)
            => new Vector3(radius * Mathf.Cos(degrees * Mathf.Deg2Rad), 0f, radius * Mathf.Sin(degrees * Mathf.Deg2Rad));

        /// <summary>The yaw whose forward points along the flat direction.</summary>
        static float YawOf(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

        /// <summary>The big ramps between the spokes, launching outward towards the ring, and the
        /// kickers on the lap, facing counter-clockwise along it (the kicker flag set).</summary>
        public static IEnumerable<(Toy toy, bool kicker)> Ramps()
        {
            for (int d = 0; d < 4; d++)
            {
                var at = At(Ring * 0.7f, 45f + d * 90f);
                yield return (new Toy(at, YawOf(at), RampLength * RampWidthShare / 2f, RampLength / 2f), false);
            }
            for (int k = 0; k < 8; k++)
            {
                var bearing = 22.5f + k * 45f;
                var at = At(Lap, bearing);
                // Counter-clockwise along the lap: the radius turned a quarter.
                var along = new Vector3(-at.z, 0f, at.x);
                yield return (new Toy(at, YawOf(along), KickerLength * RampWidthShare / 2f, KickerLength / 2f), true);
            }
        }

        /// <summary>The bumper pillars: four round the centre, four out between ring and lap, each
        /// between two roads and out of the ramps' run-up.</summary>
        public static IEnumerable<Toy> Pillars()
        {
            for (int d = 0; d < 4; d++)
                yield return new Toy(At(12f, 22.5f + d * 90f), 0f, PillarRadius, PillarRadius);
            for (int d = 0; d < 4; d++)
                yield return new Toy(At((Ring + Lap) / 2f, 67.5f + d * 90f), 0f, PillarRadius, PillarRadius);
        }

        /// <summary>The boost pads: four on the ring at the diagonals, pushing counter-clockwise round
        /// it, and four on the spokes between ring and lap, pushing in towards the centre.</summary>
        public static IEnumerable<Toy> Pads()
        {
            for (int d = 0; d < 4; d++)
            {
                var at = At(Ring, 45f + d * 90f);
                yield return new Toy(at, YawOf(new Vector3(-at.z, 0f, at.x)), PadWidth / 2f, PadLength / 2f);
            }
            for (int s = 0; s < Spokes; s++)
            {
                var at = At((Ring + Lap) / 2f, s * 360f / Spokes);
                yield return new Toy(at, YawOf(-at), PadWidth / 2f, PadLength / 2f);
            }
        }

        /// <summary>
        /// The deck: a disc whose top lies at height zero, with a wall down to
        /// <paramref name="thickness"/> and a floor. Built into <paramref name="into"/> when one is
        /// given (the collider's mesh, rebuilt as the edge melts in), else into a new mesh.
        /// </summary>
        public static Mesh Deck(float radius, int segments, float thickness, Mesh into)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            // The top and the floor: a fan each round a centre vertex. The uv is metres on the deck.
            foreach (var (y, up) in new[] { (0f, true), (-thickness, false) })
            {
                int centre = vertices.Count;
                vertices.Add(new Vector3(0f, y, 0f));
                uv.Add(Vector2.zero);
                for (int i = 0; i < segments; i++)
                {
                    var rim = Rim(radius, i, segments);
                    vertices.Add(new Vector3(rim.x, y, rim.z));
                    uv.Add(new Vector2(rim.x, rim.z));
                    int a = centre + 1 + i, b = centre + 1 + (i + 1) % segments;
                    // Clockwise seen from the side the face looks to.
                    if (up) triangles.AddRange(new[] { centre, b, a });
                    else triangles.AddRange(new[] { centre, a, b });
                }
            }
            // The wall: its own vertices, so its normals face out rather than up.
            int wall = vertices.Count;
            for (int i = 0; i <= segments; i++)
            {
                var rim = Rim(radius, i % segments, segments);
                float around = i * 2f * Mathf.PI * radius / segments;
                vertices.Add(rim);
                vertices.Add(rim + Vector3.down * thickness);
                uv.Add(new Vector2(around, 0f));
                uv.Add(new Vector2(around, -thickness));
            }
            for (int i = 0; i < segments; i++)
            {
                int top = wall + i * 2, next = top + 2;
                triangles.AddRange(new[] { top, next, top + 1, next, next + 1, top + 1 });
            }

            var mesh = into ?? new Mesh { name = "Island deck" };
            return Fill(mesh, vertices, uv, triangles);
        }

        /// <summary>A ring wall standing on the deck at <paramref name="radius"/>, up to
        /// <paramref name="height"/>: the rail round the edge, or, tall, the field's barrier.</summary>
        public static Mesh Rail(float height, float radius, int segments)
        {
            // A low rail is a kerb's thickness; a tall wall a little more.
            float half = Mathf.Max(0.2f, height * 0.08f);
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            // Outer face, top, inner face: each a strip of quads round the ring, seen from outside,
            // above and inside.
            var faces = new[]
            {
                (r0: radius + half, y0: 0f, r1: radius + half, y1: height),
                (r0: radius + half, y0: height, r1: radius - half, y1: height),
                (r0: radius - half, y0: height, r1: radius - half, y1: 0f),
            };
            foreach (var face in faces)
            {
                int first = vertices.Count;
                for (int i = 0; i <= segments; i++)
                {
                    var unit = Rim(1f, i % segments, segments);
                    float around = i * 2f * Mathf.PI * radius / segments;
                    vertices.Add(unit * face.r0 + Vector3.up * face.y0);
                    vertices.Add(unit * face.r1 + Vector3.up * face.y1);
                    uv.Add(new Vector2(around, 0f));
                    uv.Add(new Vector2(around, 1f));
                }
                for (int i = 0; i < segments; i++)
                {
                    int a = first + i * 2, b = a + 2;
                    triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            }
            return Fill(new Mesh { name = "Island rail" }, vertices, uv, triangles);
        }

        /// <summary>
        /// A ramp in <paramref name="segments"/> steps: its lip at the back on the deck, rising along
        /// forward in a curve that steepens to <paramref name="height"/> at the front, where it drops
        /// straight down. Centred on its footprint, two thirds as wide as it is long.
        /// </summary>
        public static Mesh Ramp(int segments, float length, float height)
        {
            float half = length * RampWidthShare / 2f;
            var profile = new Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                // Quadratic rise: flat at the lip so a wheel meets it gently, steepest at the top.
                profile[i] = new Vector2(-length / 2f + t * length, height * t * t);
            }
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();

            // The running surface.
            int surface = vertices.Count;
            for (int i = 0; i <= segments; i++)
            {
                vertices.Add(new Vector3(-half, profile[i].y, profile[i].x));
                vertices.Add(new Vector3(half, profile[i].y, profile[i].x));
                uv.Add(new Vector2(0f, i / (float)segments));
                uv.Add(new Vector2(1f, i / (float)segments));
            }
            for (int i = 0; i < segments; i++)
            {
                int a = surface + i * 2, b = a + 2;
                triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            // The two sides: the profile over its foot, fanned from the foot of the front.
            foreach (float x in new[] { -half, half })
            {
                int foot = vertices.Count;
                vertices.Add(new Vector3(x, 0f, length / 2f));
                uv.Add(new Vector2(1f, 0f));
                for (int i = 0; i <= segments; i++)
                {
                    vertices.Add(new Vector3(x, profile[i].y, profile[i].x));
                    uv.Add(new Vector2(i / (float)segments, profile[i].y / Mathf.Max(height, 0.01f)));
                }
                for (int i = 0; i < segments; i++)
                {
                    if (x < 0) triangles.AddRange(new[] { foot, foot + 2 + i, foot + 1 + i });
                    else triangles.AddRange(new[] { foot, foot + 1 + i, foot + 2 + i });
                }
            }
            // The front face, straight down from the top edge.
            Quad(vertices, uv, triangles,
                new Vector3(-half, height, length / 2f), new Vector3(-half, 0f, length / 2f),
                new Vector3(half, 0f, length / 2f), new Vector3(half, height, length / 2f));
            return Fill(new Mesh { name = "Island ramp" }, vertices, uv, triangles);
        }

        /// <summary>A bumper pillar: a capped cylinder standing on its foot.</summary>
        public static Mesh Pillar(float radius, float height, int sides)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            int wall = vertices.Count;
            for (int i = 0; i <= sides; i++)
            {
                var rim = Rim(radius, i % sides, sides);
                vertices.Add(rim);
                vertices.Add(rim + Vector3.up * height);
                uv.Add(new Vector2(i / (float)sides, 0f));
                uv.Add(new Vector2(i / (float)sides, 1f));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = wall + i * 2, b = a + 2;
                triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
            }
            int cap = vertices.Count;
            vertices.Add(Vector3.up * height);
            uv.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < sides; i++)
            {
                var rim = Rim(radius, i, sides);
                vertices.Add(rim + Vector3.up * height);
                uv.Add(new Vector2(0.5f + rim.x / radius / 2f, 0.5f + rim.z / radius / 2f));
                triangles.AddRange(new[] { cap, cap + 1 + (i + 1) % sides, cap + 1 + i });
            }
            return Fill(new Mesh { name = "Island pillar" }, vertices, uv, triangles);
        }

        /// <summary>A boost pad: a flat plate <paramref name="width"/> across and
        /// <paramref name="length"/> along, centred, with its uv running 0 to 1 along so the
        /// shader can stream chevrons forward.</summary>
        public static Mesh Pad(float width, float length)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            Quad(vertices, uv, triangles,
                new Vector3(-width / 2f, 0f, -length / 2f), new Vector3(-width / 2f, 0f, length / 2f),
                new Vector3(width / 2f, 0f, length / 2f), new Vector3(width / 2f, 0f, -length / 2f));
            return Fill(new Mesh { name = "Island pad" }, vertices, uv, triangles);
        }

        /// <summary>
        /// The rock under a deck of radius 75: rings narrowing down to a point
        /// <see cref="RockDepth"/> below, each roughened by noise, <paramref name="segments"/> round.
        /// The caller scales it with the island.
        /// </summary>
        public static Mesh Rock(int segments)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            for (int k = 0; k <= RockRings; k++)
            {
                float depth = k / (float)RockRings;
                // Wide under the deck, narrowing faster towards the bottom.
                float radius = Radius * (1f - Mathf.Pow(depth, 1.4f)) + 0.5f;
                // Just under the deck's floor at the top ring, so the deck hides the join.
                float y = -1.2f - depth * (RockDepth - 1.2f);
                for (int i = 0; i <= segments; i++)
                {
                    float angle = (i % segments) * 2f * Mathf.PI / segments;
                    // Sampled round a circle in noise space, so the flank closes without a seam;
                    // the top ring is left round so it meets the deck's wall.
                    float rough = k == 0 ? 0f : (Mathf.PerlinNoise(3f + Mathf.Cos(angle) * 2.2f + k * 0.9f,
                        5f + Mathf.Sin(angle) * 2.2f) - 0.5f) * 2f * RockRough;
                    var unit = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    vertices.Add(unit * radius * (1f + rough) + Vector3.up * (y + rough * 4f));
                    uv.Add(new Vector2(i / (float)segments, 1f - depth));
                }
            }
            for (int k = 0; k < RockRings; k++)
                for (int i = 0; i < segments; i++)
                {
                    int a = k * (segments + 1) + i, below = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, below, below, a + 1, below + 1 });
                }
            int tip = vertices.Count;
            vertices.Add(Vector3.down * RockDepth);
            uv.Add(new Vector2(0.5f, 0f));
            int last = RockRings * (segments + 1);
            for (int i = 0; i < segments; i++) triangles.AddRange(new[] { last + i, last + i + 1, tip });
            return Fill(new Mesh { name = "Island rock" }, vertices, uv, triangles);
        }

        /// <summary>
        /// A floating shard of rock about a metre across, its shape drawn from
        /// <paramref name="seed"/>: a jagged spindle, a point above and a shorter one below a ring of
        /// five to seven corners. Faceted: each face has its own corners.
        /// </summary>
        public static Mesh Shard(int seed)
        {
            var random = new System.Random(seed * 7919 + 17);
            float Range(float low, float high) => low + (float)random.NextDouble() * (high - low);
            int corners = 5 + random.Next(3);
            var ring = new Vector3[corners];
            for (int i = 0; i < corners; i++)
            {
                float angle = (i + Range(-0.3f, 0.3f)) * 2f * Mathf.PI / corners;
                float radius = Range(0.35f, 0.7f);
                ring[i] = new Vector3(Mathf.Cos(angle) * radius, Range(-0.15f, 0.15f), Mathf.Sin(angle) * radius);
            }
            var top = new Vector3(Range(-0.2f, 0.2f), Range(1.1f, 1.9f), Range(-0.2f, 0.2f));
            var bottom = new Vector3(Range(-0.15f, 0.15f), -Range(0.5f, 0.9f), Range(-0.15f, 0.15f));

            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c)
            {
                triangles.Add(vertices.Count); vertices.Add(a); uv.Add(new Vector2(0f, 0f));
                triangles.Add(vertices.Count); vertices.Add(b); uv.Add(new Vector2(1f, 0f));
                triangles.Add(vertices.Count); vertices.Add(c); uv.Add(new Vector2(0.5f, 1f));
            }
            for (int i = 0; i < corners; i++)
            {
                var here = ring[i];
                var next = ring[(i + 1) % corners];
                Face(top, next, here);
                Face(bottom, here, next);
            }
            return Fill(new Mesh { name = "Island shard" }, vertices, uv, triangles);
        }

        /// <summary>The point on a circle at the step of so many round it, counter-clockwise from +x.</summary>
        static Vector3 Rim(float radius, int step, int steps)
        {
            float angle = step * 2f * Mathf.PI / steps;
            return new Vector3(radius * Mathf.Cos(angle), 0f, radius * Mathf.Sin(angle));
        }

        /// <summary>A quad of its own four corners, given clockwise as seen from its front.</summary>
        static void Quad(List<Vector3> vertices, List<Vector2> uv, List<int> triangles,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int first = vertices.Count;
            vertices.AddRange(new[] { a, b, c, d });
            uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        static Mesh Fill(Mesh mesh, List<Vector3> vertices, List<Vector2> uv, List<int> triangles)
        {
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
