using System;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Every line and the name of every named road in one arena, worked out once
    /// when the arena is built, so that the maps of a round and of the tablet
    /// cost nothing.
    /// </summary>
    public sealed class StreetSketch
    {
        public enum Kind
        {
            Minor = 0,
            Major = 1,
            Service = 2,
            Path = 3
        }

        /// <summary>
        /// One road as the map is drawn: a line, and the class of road it is.
        /// </summary>
        public sealed class Street
        {
            public Kind Kind;
            public int Layer;
            public Vector2[] Points;

            /// <summary>
            /// How far along the road, in metres, each point is; the last is the
            /// length of the road.
            /// </summary>
            public float[] Along;

            public float Length => Along[Along.Length - 1];

            /// <summary>
            /// The road's name, as an index into <see cref="Names"/>, or minus one
            /// if it has none.
            /// </summary>
            public int Name = -1;

            /// <summary>
            /// How far, in metres, the nearest point of the road is from the
            /// middle of the arena.
            /// </summary>
            public float From;
        }

        /// <summary>The roads of the arena, nearest the middle first.</summary>
        public readonly List<Street> Streets = new List<Street>();

        /// <summary>
        /// One name to write on the map, at the middle of the road that carries it.
        /// </summary>
        public sealed class Label
        {
            public string Text;

            /// <summary>Where the name is to be written, on the road itself.</summary>
            public Vector2 At;

            /// <summary>
            /// Degrees, turned so that the name is never upside down.
            /// </summary>
            public float Angle;

            /// <summary>
            /// Whether the road that carries the name is a major one.
            /// </summary>
            public bool Major;

            /// <summary>Which road the name is drawn along, as an index into <see cref="Streets"/>.</summary>
            public int Street;
        }

        /// <summary>The named roads there are, each written once.</summary>
        public readonly List<Label> Names = new List<Label>();

        /// <summary>
        /// What the arena is called, as the title of the map, and which city it
        /// is in, said underneath it.
        /// </summary>
        public string Name = "";
        public string City = "";

        /// <summary>
        /// Whether the arena lies in Turkey.
        /// </summary>
        public bool InTurkey;

        /// <summary>
        /// The corners of the arena, in the world's X and Z.
        /// </summary>
        public Vector2 Min, Max;
        public Vector2 Middle => (Min + Max) / 2f;

        /// <summary>The length of every road kept, added up.</summary>
        public float Metres;

        /// <summary>
        /// The route from where the round begins to where it ends, over the
        /// arena's own road graph.
        /// </summary>
        public Vector2[] Route = Array.Empty<Vector2>();

        public const float Tolerance = 1.5f;

        /// <summary>
        /// How many letters a road's name may be written in before it is
        /// abbreviated.
        /// </summary>
        const int LongestName = 26;

        public static StreetSketch Of(ArenaData arena)
        {
            var sketch = new StreetSketch
            {
                Min = new Vector2(arena.MinX, arena.MinZ),
                Max = new Vector2(arena.MaxX, arena.MaxZ)
            };

            // the arena is named as its place followed by its city, split at the
            // last comma
            string guide = (arena.Name ?? "").Trim();
            int comma = guide.LastIndexOf(',');
            // A comma at index zero is not taken as a split, so ", Ankara" stays whole as the name
            // and the city is left empty.
            sketch.Name = comma > 0 ? guide.Substring(0, comma).Trim() : guide;
            sketch.City = comma > 0 ? guide.Substring(comma + 1).Trim() : "";
            sketch.InTurkey = StreetTracker.InTurkey(arena.Origin);

            Vector2 middle = sketch.Middle;

            // Keyed by the trimmed road name; each entry holds the street chosen to carry that
            // name, its length, and whether it is a major road.
            var major = new Dictionary<string, (Street street, float length, bool named)>();
            foreach (ArenaRoad road in arena.Roads)
            {
                var points = new Vector2[road.Points.Count];
                for (int i = 0; i < points.Length; i++) points[i] = new Vector2(road.Points[i].X, road.Points[i].Z);

                // Simplify can return the same array it was given when there are two points or
                // fewer.
                var street = new Street { Kind = KindOf(road.Kind), Layer = road.Layer, Points = Simplify(points, Tolerance) };
                street.Along = new float[street.Points.Length];
                // Starts at MaxValue so the first point always sets it; the loop keeps the least
                // distance to the middle.
                street.From = float.MaxValue;
                for (int i = 0; i < street.Points.Length; i++)
                {
                    if (i > 0) street.Along[i] = street.Along[i - 1] + Vector2.Distance(street.Points[i - 1], street.Points[i]);
                    street.From = Mathf.Min(street.From, Vector2.Distance(street.Points[i], middle));
                }

                // a line that ends where it begins says nothing
                if (street.Length <= 0.5f) continue;

                sketch.Streets.Add(street);
                sketch.Metres += street.Length;

                // each name is written once, on a major road where there is one
                // and otherwise on the longest road that carries it
                string name = (road.Name ?? "").Trim();
                if (name.Length == 0) continue;

                bool anchor = street.Kind == Kind.Major;
                // A major road always displaces a non-major holder; between two of the same
                // standing the longer wins, so ties keep the first seen.
                if (!major.TryGetValue(name, out var known)
                    || (anchor && !known.named) || (anchor == known.named && street.Length > known.length))
                {
                    major[name] = (street, street.Length, anchor);
                }
            }

            // every line is set down before any name is kept, so that a name can
            // point at the road it is written on
            sketch.Streets.Sort((a, b) => a.From.CompareTo(b.From));
            var found = new Dictionary<Street, int>();
            // Street is a class without its own equality, so this lookup is by reference to the
            // very objects in Streets.
            for (int i = 0; i < sketch.Streets.Count; i++) found[sketch.Streets[i]] = i;

            foreach (KeyValuePair<string, (Street street, float length, bool named)> itr in major)
            {
                Street street = itr.Value.street;
                var (point, angle) = Midway(street);
                string text = itr.Key.Length > LongestName ? StreetTracker.AbbreviateStreet(itr.Key) : itr.Key;

                // Names.Count before the Add is the index this label is about to take in Names.
                street.Name = sketch.Names.Count;
                sketch.Names.Add(new Label { Text = text, At = point, Angle = angle, Major = itr.Value.named, Street = found[street] });
            }

            sketch.Route = RouteOf(arena);
            return sketch;
        }

        /// <summary>
        /// The route from the objective nearest the middle of the arena to the
        /// drop point farthest from it, over the arena's own road graph.
        /// </summary>
        static Vector2[] RouteOf(ArenaData arena)
        {
            RoadGraph g = arena.Graph;
            if (g == null || g.Nodes.Count < 2) return Array.Empty<Vector2>();
            // The same middle as the Middle property, worked out here because this method is
            // static.
            Vector2 middle = new Vector2((arena.MinX + arena.MaxX) / 2f, (arena.MinZ + arena.MaxZ) / 2f);
            Vector2 at(int node) => new Vector2(g.Nodes[node].X, g.Nodes[node].Z);

            // the route starts at the objective nearest the middle, or at the
            // node nearest it where the arena has no objectives
            int from = Nearest(arena.ObjectiveNodes.Length > 0 ? arena.ObjectiveNodes : null,
                               g.Nodes.Count, n => Vector2.Distance(at(n), middle));
            if (from < 0) return Array.Empty<Vector2>();

            int to = Nearest(arena.DropNodes.Length > 0 ? arena.DropNodes : null,
                             g.Nodes.Count, n => -Vector2.Distance(at(n), at(from)));
            // A route from a node to itself draws nothing, so it is left out.
            if (to < 0 || to == from) return Array.Empty<Vector2>();

            int[] path = g.FindRoute(from, to, out _);
            var points = new Vector2[path.Length];
            for (int i = 0; i < path.Length; i++) points[i] = at(path[i]);
            // A path of fewer than two points cannot be drawn as a line.
            return points.Length >= 2 ? points : Array.Empty<Vector2>();
        }

        /// <summary>
        /// The node whose cost is least, over the nodes given where there are
        /// any, and over all of them where there are none.
        /// </summary>
        static int Nearest(int[] among, int count, Func<int, float> cost)
        {
            int best = -1;
            float bestCost = float.MaxValue;
            for (int i = 0, n = among != null ? among.Length : count; i < n; i++)
            {
                int node = among != null ? among[i] : i;
                // Indices out of the graph's range are skipped, so a list with none in range gives
                // minus one.
                if (node < 0 || node >= count) continue;
                float c = cost(node);
                if (c < bestCost) { best = node; bestCost = c; }
            }
            return best;
        }

        /// <summary>The point along the road that is half of it, and the angle the road has there.</summary>
        static (Vector2, float) Midway(Street street)
        {
            float target = street.Length / 2f;
            int i = 1;
            while (i < street.Along.Length - 1 && street.Along[i] < target) i++;

            Vector2 a = street.Points[i - 1], b = street.Points[i];
            float span = street.Along[i] - street.Along[i - 1];
            // A segment of no length gives its start rather than dividing by zero.
            Vector2 point = span > 0f ? Vector2.Lerp(a, b, (target - street.Along[i - 1]) / span) : a;

            // the screen's Y runs the other way to the world's Z
            float angle = Mathf.Atan2(-(b.y - a.y), b.x - a.x) * Mathf.Rad2Deg;

            return (point, Readable(angle));
        }

        /// <summary>Turn an angle by half turns until it says something that is not upside down.</summary>
        public static float Readable(float degrees)
        {
            // Brings the angle into -180 to 180 first; 200 becomes -160, which then turns to 20.
            degrees = Mathf.Repeat(degrees + 180f, 360f) - 180f;
            if (degrees > 90f) return degrees - 180f;
            if (degrees < -90f) return degrees + 180f;
            return degrees;
        }

        /// <summary>
        /// Any value not listed, including null, is a minor road.
        /// </summary>
        public static Kind KindOf(string highway) => highway switch
        {
            "motorway" or "trunk" or "primary" or "secondary" or "tertiary" or "motorway_link" or "trunk_link" or "primary_link" or "secondary_link" or "tertiary_link" => Kind.Major,
            "service" => Kind.Service,
            "track" or "footway" or "path" or "pedestrian" or "steps" or "cycleway" => Kind.Path,
            _ => Kind.Minor
        };

        /// <summary>
        /// Ramer-Douglas-Peucker, the distance being that from a point to the
        /// segment between the two points kept either side of it.
        /// </summary>
        public static Vector2[] Simplify(Vector2[] points, float tolerance)
        {
            if (points.Length <= 2) return points;

            var keep = new bool[points.Length];
            // The two ends are always kept, so the output never has fewer than two points.
            keep[0] = keep[points.Length - 1] = true;

            // A stack instead of recursion, so a long road cannot run the call stack too deep.
            var work = new Stack<(int, int)>();
            work.Push((0, points.Length - 1));
            while (work.Count > 0)
            {
                var (a, b) = work.Pop();
                float worst = 0f;
                int at = -1;
                for (int i = a + 1; i < b; i++)
                {
                    float d = Off(points[i], points[a], points[b]);
                    if (d > worst) { worst = d; at = i; }
                }
                // A point exactly at the tolerance is dropped; a span with no inner points leaves
                // at as minus one.
                if (at < 0 || worst <= tolerance) continue;

                keep[at] = true;
                work.Push((a, at));
                work.Push((at, b));
            }

            var output = new List<Vector2>();
            for (int i = 0; i < points.Length; i++) if (keep[i]) output.Add(points[i]);
            return output.ToArray();
        }

        static float Off(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float sq = ab.sqrMagnitude;
            // When a and b are the same point the distance is to that point alone.
            float t = sq > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / sq) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
