using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyviro.Core
{
    /// <summary>
    /// A route laid out on the road graph and sliced into the checkpoints a race
    /// is judged against: a crossing of one hands over to the next, and the car
    /// that reaches the last one has finished the lap.
    /// The route is <b>immutable</b>, so every peer judges against the same cut.
    /// </summary>
    public sealed class RaceRoute
    {
        public readonly int[] Nodes;
        public readonly float[] Along;
        public readonly int[] Checkpoints;
        public readonly bool Loop;
        private readonly RoadGraph graph;

        private const float LegShortest = 110f;
        private const float LegLongest = 260f;
        public const float ShortestSprint = 600f;
        public const float ShortestLap = 500f;
        public const float ShortestCourse = 400f;
        public const float ShortestStrip = 250f;
        public const float SteepestStrip = 8f;
        private const int Tries = 24;
        private const float StripBend = 0.01f;
        private const float StripSide = 4f;
        private const float FirstCheckpoint = 60f;

        public float Length => Along[Along.Length - 1];

        public RaceRoute(RoadGraph graph, int[] nodes, float spacing, bool loop = false)
            : this(graph, nodes, loop, null)
        {
            Checkpoints = Space(Along, spacing, loop);
        }

        /// <summary>
        /// Lays out the distances along the nodes and keeps the given
        /// <b>checkpoints</b> as they are. Each checkpoint is an index into
        /// <see cref="Nodes"/>.
        /// </summary>
        private RaceRoute(RoadGraph graph, int[] nodes, bool loop, int[] checkpoints)
        {
            if (graph == null || nodes == null || nodes.Length < 2)
            {
                throw new ArgumentException("A route needs two nodes or more.");
            }
            this.graph = graph;
            Nodes = nodes;
            Loop = loop;
            Along = new float[nodes.Length];
            for (int n = 1; n < nodes.Length; n++)
            {
                Along[n] = Along[n - 1] + Distance(graph, nodes[n - 1], nodes[n]);
            }
            Checkpoints = checkpoints;
        }

        /// <summary>
        /// A route on a cut that was decided elsewhere, so that everyone races the
        /// same checkpoints.
        ///
        /// Returns null when the nodes are not joined by streets, or when the
        /// checkpoints do not climb to the last node.
        /// </summary>
        public static RaceRoute Given(RoadGraph graph, int[] nodes, int[] checkpoints, bool loop)
        {
            if (graph == null || nodes == null || nodes.Length < 2 || checkpoints == null
                || checkpoints.Length == 0 || checkpoints[checkpoints.Length - 1] != nodes.Length - 1)
            {
                return null;
            }
            for (int n = 0; n < nodes.Length; n++)
            {
                if (nodes[n] < 0 || nodes[n] >= graph.Nodes.Count
                    || (n > 0 && !Street(graph, nodes[n - 1], nodes[n])))
                {
                    return null;
                }
            }
            // The cuts must climb.
            for (int k = 0; k < checkpoints.Length; k++)
            {
                if (checkpoints[k] < 1 || (k > 0 && checkpoints[k] <= checkpoints[k - 1]))
                {
                    return null;
                }
            }
            return new RaceRoute(graph, (int[])nodes.Clone(), loop, (int[])checkpoints.Clone());
        }

        /// <summary>Where the road is at <paramref name="along"/>, and which way it runs there.</summary>
        public (float x, float z, float height, float dirX, float dirZ) PointAt(float along)
        {
            int i = Array.BinarySearch(Along, along);
            if (i < 0) i = ~i;
            int leg = Math.Max(0, Math.Min(i - 1, Nodes.Length - 2));

            RoadNode from = graph.Nodes[Nodes[leg]];
            RoadNode to = graph.Nodes[Nodes[leg + 1]];
            float legLength = Along[leg + 1] - Along[leg];
            float t = legLength > 0 ? Math.Max(0f, Math.Min(1f, (along - Along[leg]) / legLength)) : 0f;

            float dx = to.X - from.X, dz = to.Z - from.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            return (from.X + dx * t, from.Z + dz * t,
                from.Height + (to.Height - from.Height) * t,
                length > 0 ? dx / length : 0f, length > 0 ? dz / length : 1f);
        }

        /// <summary>
        /// How far along the route a point has covered, by its nearest point within
        /// the given legs. Searching the neighbourhood rather than the whole route
        /// stops a place crossed twice being read as the wrong pass.
        /// </summary>
        public float Progress(float x, float z, int from, int to)
        {
            from = Math.Max(0, Math.Min(from, Nodes.Length - 2));
            to = Math.Max(from + 1, Math.Min(to, Nodes.Length - 1));

            float best = float.MaxValue;
            float bestAt = Along[from];
            for (int leg = from; leg < to; leg++)
            {
                RoadNode a = graph.Nodes[Nodes[leg]];
                RoadNode b = graph.Nodes[Nodes[leg + 1]];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float length2 = dx * dx + dz * dz;
                float t = length2 > 0
                    ? Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / length2))
                    : 0f;

                float gx = (x - a.X) - dx * t, gz = (z - a.Z) - dz * t;
                float gap = gx * gx + gz * gz;
                if (gap < best)
                {
                    best = gap;
                    bestAt = Along[leg] + (Along[leg + 1] - Along[leg]) * t;
                }
            }
            return bestAt;
        }

        // ---- Generation ------------------------------------------------------------

        /// <summary>
        /// A point-to-point race of about <paramref name="length"/>. With no
        /// <paramref name="finish"/> (-1) the best route from a random start is
        /// taken; otherwise the route runs from a start near the wanted distance
        /// to that finish node.
        /// </summary>
        public static RaceRoute Sprint(RoadGraph graph, int seed, float length = 2000f, float spacing = 200f, int finish = -1)
        {
            if (finish < 0) return Best(graph, seed, length, spacing, 0f);
            return SprintTo(graph, seed, length, spacing, finish);
        }

        private static RaceRoute SprintTo(RoadGraph graph, int seed, float length, float spacing, int finish)
        {
            float[] away = graph.Distances(finish, length * 1.5f);

            // Lower is better: the relative miss on road distance, less a bonus for a start far
            // from the finish as the crow flies. A node 2000 road away for a wanted 2000, 1800 as
            // the crow flies, scores 0 - 0.3 * 0.9 = -0.27.
            double Misfit(int node) =>
                Math.Abs(away[node] - length) / length - 0.3 * Crow(graph, finish, node) / Math.Max(1f, away[node]);

            var candidates = new List<int>();
            for (int n = 0; n < away.Length; n++)
            {
                // A start with no street leaving it could never route to the finish.
                if (n != finish && !float.IsInfinity(away[n]) && graph.Outgoing(n).Count > 0)
                {
                    candidates.Add(n);
                }
            }
            // The closest to the wanted length first, and only the best eight are drawn from.
            candidates.Sort((a, b) => Misfit(a).CompareTo(Misfit(b)));
            if (candidates.Count > 8) candidates.RemoveRange(8, candidates.Count - 8);

            var random = new Random(seed);
            // Each candidate is tried at most once, so the loop ends even when no candidate
            // reaches the finish; null then means no sprint to that finish.
            while (candidates.Count > 0)
            {
                int start = candidates[random.Next(candidates.Count)];
                candidates.Remove(start);

                int[] nodes = graph.FindRoute(start, finish, out _);
                // A route of fewer than two nodes means no road joins start and finish.
                if (nodes.Length >= 2) return new RaceRoute(graph, nodes, spacing);
            }
            return null;
        }

        /// <summary>
        /// A course to hold a drift: legs between corners, turning left and right
        /// by turns, without crossing its own road.
        /// </summary>
        public static RaceRoute Course(RoadGraph graph, int seed, float length = 900f, float spacing = 150f)
        {
            var random = new Random(seed);
            List<int> bestLoop = null;
            double bestScore = double.MaxValue;
            var pickable = new List<int>();

            for (int restart = 0; restart < Tries; restart++)
            {
                int start = random.Next(graph.Nodes.Count);
                if (graph.Outgoing(start).Count == 0) continue;

                var loop = new List<int> { start };
                var used = new HashSet<int> { start };
                float run = 0f;
                double bx = 0, bz = 0; // the previous leg's direction
                int want = random.Next(2) == 0 ? 1 : -1;

                while (run < length)
                {
                    int at = loop[loop.Count - 1];
                    // 338 reaches past LegLongest (260), so every node in the leg window is
                    // already settled by the distance search.
                    float[] from = graph.Distances(at, 338f);
                    pickable.Clear();
                    for (int n = 0; n < from.Length; n++)
                        if (from[n] >= LegShortest && from[n] <= LegLongest && !used.Contains(n)) pickable.Add(n);

                    int[] goTo = null;
                    double goToScore = double.MaxValue;
                    float goToDistance = 0f;
                    double ndx = 0, ndz = 0;

                    for (int attempt = 0; attempt < 14 && pickable.Count > 0; attempt++)
                    {
                        int ahead = pickable[random.Next(pickable.Count)];
                        int[] route = graph.FindRoute(at, ahead, out float legLength);
                        bool clear = true;
                        // The start of the leg is the course's own last node and is skipped; any
                        // later node already used would make the course cross itself.
                        for (int n = 1; n < route.Length && clear; n++) clear = !used.Contains(route[n]);
                        if (!clear) continue;

                        RoadNode from0 = graph.Nodes[at], to0 = graph.Nodes[ahead];
                        double dx = to0.X - from0.X, dz = to0.Z - from0.Z;

                        // How far this leg turns from the last, and which way -
                        // the wanted side alternates from corner to corner.
                        double score = 0;
                        // The first leg has no previous direction, so any way is as good.
                        if (loop.Count > 1)
                        {
                            // Signed angle from the previous leg to this one, in degrees, positive
                            // one way round and negative the other.
                            double signed = Math.Atan2(bx * dz - bz * dx, bx * dx + bz * dz) * 180 / Math.PI;
                            // A right-angle turn scores 0, a straight or a full hairpin scores 1;
                            // turning away from the wanted side adds 0.6. A 60° turn on the wrong
                            // side scores 30/90 + 0.6 ≈ 0.93.
                            score = Math.Abs(Math.Abs(signed) - 90) / 90 // a corner, not a dogleg, not hairpin
                                  + (Math.Sign(signed) == want ? 0 : 0.6);
                        }

                        if (score < goToScore)
                        {
                            goToScore = score; goTo = route; goToDistance = legLength;
                            ndx = dx; ndz = dz;
                        }
                    }
                    if (goTo == null) break; // nothing fresh within reach

                    bx = ndx; bz = ndz;
                    for (int n = 1; n < goTo.Length; n++)
                    {
                        loop.Add(goTo[n]);
                        used.Add(goTo[n]);
                    }
                    run += goToDistance;
                    // The wanted side flips only when a leg is taken, so corners alternate left
                    // and right.
                    want = -want;
                }

                // A course that stalls below 70% of the wanted length is dropped; one that ran
                // over is kept and judged by its score.
                if (loop.Count < 3 || run < length * 0.7f) continue; // ran out of road

                int[] nodes = loop.ToArray();
                float turns = Turning(graph, nodes);
                // Lower is better: the relative miss on length, less a reward for total bending in
                // degrees per metre wanted.
                double score2 = Math.Abs(run - length) / length - turns / length * 0.6;
                if (score2 < bestScore) { bestScore = score2; bestLoop = loop; }
            }

            // With no usable course from any restart, falls back to the best point-to-point route
            // with corners rewarded.
            return bestLoop != null ? new RaceRoute(graph, bestLoop.ToArray(), spacing) : Best(graph, seed, length, spacing, 1f);
        }

        /// <summary>
        /// The route closest to <paramref name="length"/> from a few random starts,
        /// preferring ends far from the start as the crow flies, and rewarding
        /// corners by <paramref name="turning"/>.
        /// </summary>
        private static RaceRoute Best(RoadGraph graph, int seed, float length, float spacing, float turning)
        {
            var random = new Random(seed);
            int[] best = null;
            double bestScore = double.MaxValue;

            for (int restart = 0; restart < Tries; restart++)
            {
                int start = random.Next(graph.Nodes.Count);
                if (graph.Outgoing(start).Count == 0) continue;

                float[] away = graph.Distances(start, length * 1.5f);
                int end = -1;
                double endScore = double.MaxValue;
                for (int n = 0; n < away.Length; n++)
                {
                    if (float.IsInfinity(away[n]) || n == start) continue;
                    double score = Math.Abs(away[n] - length) / length - 0.3 * Crow(graph, start, n) / Math.Max(1f, away[n]);
                    if (score < endScore) { endScore = score; end = n; }
                }
                if (end < 0) continue;

                int[] nodes = graph.FindRoute(start, end, out float run);
                if (nodes.Length < 2) continue;
                // Bending per metre of route, scaled by ShortestCourse, is taken off the end's
                // score when turning is above zero; a sprint passes 0 and ignores corners.
                double total = endScore - turning * Turning(graph, nodes) / Math.Max(1f, run) * ShortestCourse;
                if (total < bestScore) { bestScore = total; best = nodes; }
            }

            return best != null ? new RaceRoute(graph, best, spacing) : null;
        }

        /// <summary>
        /// A loop that comes back to where it started, through two corners about a
        /// third of the length apart. Road driven twice counts against it.
        /// </summary>
        public static RaceRoute Circuit(RoadGraph graph, int seed, float length = 1500f, float spacing = 200f, int from = -1)
        {
            var random = new Random(seed);
            List<int> best = null;
            double bestScore = double.MaxValue;
            // The loop runs start, a, b and back, three legs each about a third of the length.
            float third = length / 3;

            for (int restart = 0; restart < Tries; restart++)
            {
                int start = from >= 0 ? from : random.Next(graph.Nodes.Count);
                if (graph.Outgoing(start).Count == 0) continue;

                // Candidates lie within 0.8 to 1.25 of a third, so the search only needs to reach
                // 1.6 thirds.
                int a = Pick(graph.Distances(start, third * 1.6f), third, random, start);
                if (a < 0) continue;
                // b must differ from both the start and a, or the loop would fold back on itself.
                int b = Pick(graph.Distances(a, third * 1.6f), third, random, start, a);
                if (b < 0) continue;

                var route = new List<int>(graph.FindRoute(start, a, out _));
                Append(route, graph.FindRoute(a, b, out _));
                int[] back = graph.FindRoute(b, start, out _);
                // With no road back to the start the loop cannot close.
                if (back.Length < 2) continue;
                Append(route, back);

                // Under four nodes a loop cannot enclose anything; start, a, b and the return to
                // start are the least.
                if (route.Count < 4) continue;
                int[] nodes = route.ToArray();
                float run = 0f;
                for (int n = 1; n < nodes.Length; n++) run += Distance(graph, nodes[n - 1], nodes[n]);

                float doubled = Shared(graph, nodes);
                // Road driven twice costs double its share of the run, so a loop that overlaps
                // half its length gains a full 1.0 penalty.
                double score = Math.Abs(run - length) / length + 2f * doubled / Math.Max(1f, run);
                if (score < bestScore) { bestScore = score; best = route; }
            }

            if (best == null)
            {
                // Retries at 60% of the length, down to 300; each retry uses the same seed. 1500
                // gives way to 900, then 540, then 324, then stops.
                return length > 300f ? Circuit(graph, seed, length * 0.6f, spacing, from) : null;
            }
            // Every Circuit is a loop, so it always gets a halfway checkpoint and can be raced
            // over several laps.
            return new RaceRoute(graph, best.ToArray(), spacing, true);
        }

        /// <summary>
        /// A drag strip: one long, level straight. Every straight in the graph is
        /// scored, and <paramref name="rank"/> picks among those that share no road
        /// with a better one, so the same rank names the same strip everywhere.
        /// </summary>
        public static RaceRoute Strip(RoadGraph graph, float length = 400f, int rank = 0)
        {
            var scored = new List<(double score, int[] run)>();
            var run = new List<int>();
            for (int n = 0; n < graph.Nodes.Count; n++)
            {
                foreach (RoadEdge edge in graph.Outgoing(n))
                {
                    // Walk fills run in place; the array copy below keeps it from being
                    // overwritten by the next straight.
                    float along = Walk(graph, n, edge, length, run);
                    if (along <= 0f) continue;
                    scored.Add((StripScore(graph, run, along, length), run.ToArray()));
                }
            }
            // A stable order needs no randomness here: the graph alone decides the list, so every
            // peer ranks strips alike.
            scored.Sort((x, y) => x.score.CompareTo(y.score));

            // Best first, each new pick refusing any road the stronger ones share.
            var shared = new HashSet<int>();
            foreach (var (_, nodes) in scored)
            {
                bool clear = true;
                foreach (int a in nodes) if (shared.Contains(a)) { clear = false; break; }
                if (!clear) continue;
                // rank counts down only over strips that pass the overlap test, so rank 1 is the
                // best strip sharing no node with rank 0.
                if (rank-- == 0) return new RaceRoute(graph, nodes, length);
                foreach (int a in nodes) shared.Add(a);
            }
            // A rank past the last distinct strip falls back to the best strip of all.
            return scored.Count > 0 ? new RaceRoute(graph, scored[0].run, length) : null;
        }

        /// <summary>
        /// A strip from a chosen node, along the street that best matches the given
        /// heading. Null when no street leaves the node close enough to that heading.
        /// </summary>
        public static RaceRoute StripFrom(RoadGraph graph, int start, float headingX, float headingZ, float length = 400f)
        {
            float facing = (float)Math.Sqrt(headingX * headingX + headingZ * headingZ);
            if (start < 0 || start >= graph.Nodes.Count || facing < 0.001f) return null;

            RoadEdge? first = null;
            // bend is 1 minus the cosine to the heading, so 0.30 lets through streets up to about
            // 46° off.
            float bestAngle = 0.30f;
            foreach (RoadEdge edge in graph.Outgoing(start))
            {
                RoadNode from = graph.Nodes[start], to = graph.Nodes[edge.To];
                float dx = to.X - from.X, dz = to.Z - from.Z;
                float legLength = (float)Math.Sqrt(dx * dx + dz * dz);
                // A near-zero street has no usable direction.
                if (legLength < 0.5f) continue;
                // Divides by both lengths, so the heading need not be of unit length.
                float bend = 1f - (dx * headingX + dz * headingZ) / (legLength * facing);
                if (bend < bestAngle) { bestAngle = bend; first = edge; }
            }
            if (first == null) return null;

            var run = new List<int>();
            return Walk(graph, start, first.Value, length, run) > 0f
                ? new RaceRoute(graph, run.ToArray(), length) : null;
        }

        /// <summary>
        /// A route through the given points in order, joined leg by leg by
        /// <paramref name="leg"/> (the graph's own routing when none is given),
        /// and back to the first point when it is a loop.
        /// </summary>
        public static RaceRoute Through(RoadGraph graph, IReadOnlyList<int> points, bool loop, float spacing = 200f, Func<int, int, int[]> leg = null)
        {
            if (points == null || points.Count < 2) return null;
            if (leg == null) leg = (from, to) => graph.FindRoute(from, to, out _);

            var route = new List<int> { points[0] };
            for (int n = 1; n <= points.Count; n++)
            {
                if (n == points.Count && !loop) break;
                int next = points[n % points.Count];
                // A point repeated next to itself adds nothing and is skipped rather than routed
                // to itself.
                if (next == route[route.Count - 1]) continue;
                int[] piece = leg(route[route.Count - 1], next);
                // One leg that cannot be joined makes the whole route fail.
                if (piece.Length < 2) return null;
                Append(route, piece);
            }
            // A loop needs four nodes or more, as in Circuit; an open route needs two.
            return route.Count >= (loop ? 4 : 2) ? new RaceRoute(graph, route.ToArray(), spacing, loop) : null;
        }

        /// <summary>What stops a route being raced in a mode, or null when nothing does.</summary>
        public static string Problem(RaceRoute route, GameMode mode)
        {
            if (route == null) return Loc.T("NO ROUTE YET");

            float shortest;
            switch (mode)
            {
                case GameMode.Drag: shortest = ShortestStrip; break;
                case GameMode.Drift: shortest = ShortestCourse; break;
                case GameMode.Circuit: shortest = ShortestLap; break;
                default: shortest = ShortestSprint; break;
            }
            if (route.Length < shortest)
            {
                // {0:0} prints the least length rounded to whole metres.
                return Loc.F("TOO SHORT · {0:0} M AT LEAST", new object[] { shortest });
            }
            if (mode == GameMode.Drag)
            {
                RoadNode first = route.graph.Nodes[route.Nodes[0]];
                RoadNode last = route.graph.Nodes[route.Nodes[route.Nodes.Length - 1]];
                // Only the ends' heights count; a strip that dips and rises back between them
                // passes.
                if (Math.Abs(last.Height - first.Height) > SteepestStrip) return Loc.T("TOO STEEP FOR A DRAG");
            }
            return null;
        }

        /// <summary>The route's nodes as text, marked when it is a loop.</summary>
        public string Save()
        {
            return (Loop ? "loop:" : "") + string.Join(",", Nodes);
        }

        /// <summary>A route read back from <see cref="Save"/>, or null when the text does not describe one on this graph.</summary>
        public static RaceRoute Load(RoadGraph graph, string text, float spacing)
        {
            if (graph == null || string.IsNullOrEmpty(text)) return null;

            bool loop = text.StartsWith("loop:", StringComparison.Ordinal);
            // StringSplitOptions.None keeps empty parts, so text such as "1,,2" fails to parse and
            // returns null.
            string[] parts = (loop ? text.Substring(5) : text).Split(',', StringSplitOptions.None);
            int[] nodes = new int[parts.Length];
            for (int n = 0; n < parts.Length; n++)
            {
                if (!int.TryParse(parts[n], NumberStyles.Integer, CultureInfo.InvariantCulture, out nodes[n])
                    || nodes[n] < 0 || nodes[n] >= graph.Nodes.Count)
                {
                    return null;
                }
            }
            if (nodes.Length < 2) return null;
            for (int n = 1; n < nodes.Length; n++)
            {
                // Each node must be joined to the next by a street leaving it; a route that is
                // only valid the other way round is refused.
                if (!Street(graph, nodes[n - 1], nodes[n])) return null;
            }
            // The checkpoints are laid out again from spacing, so they only match other peers'
            // when the same spacing is used.
            return new RaceRoute(graph, nodes, spacing, loop);
        }

        private static bool Street(RoadGraph graph, int from, int to)
        {
            foreach (RoadEdge edge in graph.Outgoing(from))
            {
                if (edge.To == to) return true;
            }
            return false;
        }

        /// <summary>How much the route bends, in degrees.</summary>
        public float Turns => Turning(graph, Nodes);

        /// <summary>Follows a straight from a node for as long as the road stays straight, up to <paramref name="length"/>.</summary>
        private static float Walk(RoadGraph graph, int start, RoadEdge first, float length, List<int> run)
        {
            run.Clear();
            run.Add(start);
            run.Add(first.To);

            RoadNode a = graph.Nodes[start], b = graph.Nodes[first.To];
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float span = (float)Math.Sqrt(dx * dx + dz * dz);
            // A first street under one unit has no reliable direction and gives no strip.
            if (span < 1f) return 0f;
            dx /= span; dz /= span;

            // Distance is counted in street length, while the straightness test below uses
            // straight-line positions.
            float gone = first.Length;
            while (gone < length)
            {
                int at = run[run.Count - 1];
                int pick = -1;
                float bend = StripBend;
                foreach (RoadEdge edge in graph.Outgoing(at))
                {
                    RoadNode previous = graph.Nodes[at], next = graph.Nodes[edge.To];
                    float fx = next.X - previous.X, fz = next.Z - previous.Z;
                    float flength = (float)Math.Sqrt(fx * fx + fz * fz);
                    // Nodes already on the run are skipped so the walk cannot loop back.
                    if (flength < 0.5f || run.Contains(edge.To)) continue;
                    // turn is 1 minus the cosine to the first street's direction; below StripBend
                    // (0.01) allows about 8° of drift per street.
                    float turn = 1f - (fx * dx + fz * dz) / flength;
                    // Sideways distance of the next node from the line through the first street;
                    // kept under StripSide (4) so small bends cannot add up to a curve.
                    float wander = Math.Abs((next.X - a.X) * dz - (next.Z - a.Z) * dx);
                    // Of the streets that qualify, the straightest is taken.
                    if (turn < bend && wander < StripSide) { bend = turn; pick = edge.To; }
                }
                if (pick < 0) break;
                gone += Distance(graph, at, pick);
                run.Add(pick);
            }
            return gone;
        }

        /// <summary>Lower is better: a strip that falls short of its length, or climbs, scores worse.</summary>
        private static double StripScore(RoadGraph graph, List<int> run, float along, float length)
        {
            // Falling short weighs ten times its fraction, so a strip at half length scores 5
            // against height gained per metre, normally far below 1.
            float shortfall = Math.Max(0f, length - along) / length * 10f;
            // Height change per metre driven between the two ends.
            float level = Math.Abs(graph.Nodes[run[run.Count - 1]].Height - graph.Nodes[run[0]].Height) / Math.Max(1f, along);
            return shortfall + level;
        }

        /// <summary>A random node within a fifth below to a quarter above the wanted distance, or -1.</summary>
        private static int Pick(float[] distances, float wanted, Random random, int start, int avoid = -1)
        {
            var close = new List<int>();
            for (int n = 0; n < distances.Length; n++)
                if (n != start && n != avoid && distances[n] >= wanted * 0.8f && distances[n] <= wanted * 1.25f)
                    close.Add(n);
            return close.Count > 0 ? close[random.Next(close.Count)] : -1;
        }

        private static void Append(List<int> route, int[] more)
        {
            // Skips the first node of more when it is the route's last already, so joined legs do
            // not repeat the meeting node.
            for (int n = (route.Count > 0 && more.Length > 0 && more[0] == route[route.Count - 1]) ? 1 : 0; n < more.Length; n++)
                route.Add(more[n]);
        }

        private static float Shared(RoadGraph graph, int[] nodes)
        {
            var seen = new HashSet<long>();
            float shared = 0f;
            for (int n = 1; n < nodes.Length; n++)
            {
                // The smaller node id goes in the high 32 bits, so a street driven either way
                // gives one key.
                long key = (long)Math.Min(nodes[n - 1], nodes[n]) << 32 | (long)Math.Max(nodes[n - 1], nodes[n]);
                // The first pass over a street is free; only later passes add to the total.
                if (!seen.Add(key)) shared += Distance(graph, nodes[n - 1], nodes[n]);
            }
            return shared;
        }

        private static float Turning(RoadGraph graph, int[] nodes)
        {
            float turns = 0f;
            for (int n = 1; n + 1 < nodes.Length; n++)
            {
                RoadNode previous = graph.Nodes[nodes[n - 1]], corner = graph.Nodes[nodes[n]], next = graph.Nodes[nodes[n + 1]];
                double dx1 = corner.X - previous.X, dz1 = corner.Z - previous.Z;
                double dx2 = next.X - corner.X, dz2 = next.Z - corner.Z;
                double turn = Math.Abs(Math.Atan2(dx1 * dz2 - dz1 * dx2, dx1 * dx2 + dz1 * dz2)) * 180 / Math.PI;
                // Turns of 20° or less are taken as road wiggle and ignored; each counted turn is
                // capped at 110° so one hairpin cannot outweigh many corners.
                if (turn > 20) turns += (float)Math.Min(turn, 110);
            }
            return turns;
        }

        /// <summary>
        /// Checkpoints about <paramref name="spacing"/> apart, none too close to the
        /// start or the finish; a loop always gets one halfway round. The last node
        /// is always the final checkpoint.
        /// </summary>
        private static int[] Space(float[] along, float spacing, bool loop)
        {
            var checkpoints = new List<int>();
            int last = along.Length - 1;
            // The first checkpoint is at least FirstCheckpoint (60) in, even with a small spacing.
            float next = Math.Max(spacing, FirstCheckpoint);
            for (int n = 1; n < last; n++)
            {
                // Nodes within half a spacing of the finish are skipped so the last checkpoint
                // does not crowd the finish. With spacing 200 on a 1000 route, nodes from 800 on
                // are skipped.
                if (along[n] < next || along[last] - along[n] < spacing * 0.5f) continue;
                checkpoints.Add(n);
                // Spacing is counted from the checkpoint actually placed, so gaps are at least
                // spacing apart.
                next = along[n] + spacing;
            }
            if (loop && checkpoints.Count == 0 && last > 1)
            {
                // BinarySearch works because distances never fall along the route; a miss gives
                // the complement of the next larger index.
                int half = Array.BinarySearch(along, along[last] / 2f);
                // Clamped so the halfway checkpoint is never the start or the last node.
                checkpoints.Add(Math.Max(1, Math.Min(last - 1, half < 0 ? ~half : half)));
            }
            // The last node always closes the list, as Given also requires.
            checkpoints.Add(last);
            return checkpoints.ToArray();
        }

        /// <summary>The street's length between two nodes, or the straight distance when no street joins them.</summary>
        private static float Distance(RoadGraph graph, int from, int to)
        {
            foreach (RoadEdge edge in graph.Outgoing(from))
            {
                if (edge.To == to) return edge.Length;
            }
            // Used by Circuit for nodes not joined by a street.
            return Crow(graph, from, to);
        }

        private static float Crow(RoadGraph graph, int a, int b)
        {
            RoadNode first = graph.Nodes[a];
            RoadNode second = graph.Nodes[b];
            return (float)Math.Sqrt((first.X - second.X) * (first.X - second.X) + (first.Z - second.Z) * (first.Z - second.Z));
        }
    }
}
