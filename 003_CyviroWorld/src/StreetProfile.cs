/*
 * Turns an arena's roads into smoothed height profiles plus one tilted plane, a table, per
 * junction, which callers read through HeightAt, Tabled and OnTable. The constructor finds the
 * junctions and how far along each road each junction reaches. Nodes and Solve then move whole
 * junction heights so that every stretch between junctions can be climbed, close pairs of roads
 * stay level with each other, and crossings keep their clearance. Each road is resampled and eased
 * once without targets, Fit lays a least-squares table at each junction from that easing, and each
 * road is eased again toward its tables by the interior-point Easing solver. For caches one
 * profile per arena, and the static FromMap and TableTilt settings change how later builds run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cyviro.World;

/// <summary>
/// How a street's surface is laid out: the heights each road is eased to, and the level
/// tables its junctions sit on.
/// </summary>
public sealed class StreetProfile
    {
        /// <summary>
        /// MapGrade and NoiseRadius are read only by AsMapped, as the grade cap passed to Caps and
        /// as both curve radii passed to Easing. The full build uses MaxGrade, CrestRadius and
        /// SagRadius instead.
        /// </summary>
        public const float MapGrade = 0.35f;
        public const float NoiseRadius = 30f;
        private readonly Plan plan;
        /// <summary>
        /// Position of each road in the list Beside receives. It is built on the first call that
        /// has links and reused by every later call, so the same list must be passed each time, as
        /// the constructor does.
        /// </summary>
        private Dictionary<ArenaRoad, int> besideIndex;
        /// <summary>
        /// Curvature allowance for Beside's blend. A level change of 0.6 needs Math.Sqrt(6 × 0.6 /
        /// 0.015) ≈ 15.5 of road clear of every junction's reach before it is taken in full.
        /// </summary>
        private const double BesideBend = 0.015;
        /// <summary>
        /// How far apart two coupled streets' interpolated junction moves may drift before Solve
        /// pulls them back. Only the excess beyond this is removed.
        /// </summary>
        private const double TwinStep = 0.25;
        /// <summary>
        /// Edge-to-edge distance within which Couples pairs two roads. TwinGap applies when both
        /// carry the same non-empty name and CoupleGap otherwise. TwinGap, together with BendTurn,
        /// also pads the grid buckets that Couples searches.
        /// </summary>
        private const double TwinGap = 12;
        private const double CoupleGap = 2;
        /// <summary>
        /// Spacing, along each surface segment, of the points Couples tests for a close neighbour.
        /// </summary>
        private const double CoupleStep = 8;
        /// <summary>
        /// A couple is dropped where the two roads share a node within this distance of the tested
        /// point, so roads that meet at a junction are not also paired beside it.
        /// </summary>
        private const double SharedReach = 15;
        /// <summary>
        /// Least existing vertical gap for a structure sample to count as crossing a surface. A
        /// closer gap is only noted, with a mouth prefix, and is not made a crossing.
        /// </summary>
        private const double Over = 2;
        /// <summary>
        /// Spacing of the samples Crossings takes along each bridge or tunnel segment, with both
        /// ends included.
        /// </summary>
        private const double CrossStep = 2;
        /// <summary>
        /// Reach given to a junction along a road when no computed or planned reach exists. It is
        /// also the least reach Reaches ever assigns.
        /// </summary>
        public const float TableReach = 8f;
        /// <summary>
        /// Default for TableTilt, the steepest a junction's table plane may lean.
        /// </summary>
        public const float TableGrade = 0.08f;
        /// <summary>
        /// Grade cap for every surface segment in the full build, before Caps cuts it back on
        /// bends.
        /// </summary>
        public const float MaxGrade = 0.2f;
        /// <summary>
        /// Radii for Easing's crest and sag limits and for Most's ramp. Most uses the smaller of
        /// the two, which is 150 here either way.
        /// </summary>
        public const float CrestRadius = 150f;
        public const float SagRadius = 150f;
        /// <summary>
        /// Furthest any junction or sample may move from its mapped height. Solve uses it as a hard
        /// clamp, and Easing makes it the dearest soft limit.
        /// </summary>
        public const float MaxChange = 40f;
        /// <summary>
        /// Target distance between surface samples. Sample rounds each segment up to a whole number
        /// of steps, so a segment 5 long gets ceil(5 / 1.2) = 5 steps of 1.0.
        /// </summary>
        public const float Spacing = 1.2f;
        public const float MaxRoll = 0.0105f;
        /// <summary>
        /// Distance beyond a table's reach over which Tabled fades the table's weight from 1 to 0
        /// through Smooth.
        /// </summary>
        public const float TableFade = 11.428572f;
        /// <summary>
        /// Linear penalty per unit of breach for each kind of soft limit in Easing. Table limits
        /// cost least and MaxChange most, so where limits conflict the table limits are the
        /// cheapest to break.
        /// </summary>
        private const double TableCost = 1000;
        private const double SagCost = 100000;
        private const double GradeCost = 100000;
        private const double CrestCost = 300000;
        private const double ChangeCost = 1e7;
        /// <summary>
        /// Quadratic penalty on the same breaches, in the same order as the costs. It adds weight ×
        /// breach to a row's marginal cost, so a larger breach grows dearer per unit.
        /// </summary>
        private const double TableWeight = 10000;
        private const double SagWeight = 1e6;
        private const double GradeWeight = 1e6;
        private const double CrestWeight = 3e6;
        private const double ChangeWeight = 1e9;
        /// <summary>
        /// Small tolerance with three uses: the half-width of a target's band in Easing, slack on
        /// reach tests, and the shortest segment length that Caps and Easing treat as real.
        /// </summary>
        private const double TableSlack = 0.001;
        /// <summary>
        /// Least deflection, in degrees, for two road ends meeting at one point to make a junction.
        /// Couples also adds the same number to its bucket padding as a distance.
        /// </summary>
        private const double BendTurn = 20;
        /// <summary>
        /// Ceiling on every reach Reaches computes.
        /// </summary>
        private const float MaxReach = 40f;
        /// <summary>
        /// Sidewalk allowance per side in Reaches' across-distance for acute meetings. It is taken
        /// as at least 1.
        /// </summary>
        private const float JunctionSidewalk = 2.6f;
        /// <summary>
        /// Added to the other road's half width in Reaches for every meeting it counts.
        /// </summary>
        private const float JunctionKerb = 3.6f;
        /// <summary>
        /// Floor on the share of the steepest grade that Caps leaves a sharply bending segment, so
        /// no cap falls below 0.2 × steepest.
        /// </summary>
        private const double MinBendShare = 0.2;

/// <summary>
/// Builds the profile from the map's heights alone, with the junctions held where the map
/// put them and no solving of junction levels.
/// </summary>
        public static bool FromMap { get; set; }

        /// <summary>
        /// Map-only build: samples each road with no junction moves, eases it under MapGrade caps
        /// and NoiseRadius curves, and gives every junction a flat table at its mapped height.
        /// tablesOf and reachOf stay empty on this path, so Tabled returns each caller's own height
        /// unchanged. OnTable still finds these flat tables through tableAt.
        /// </summary>
        private void AsMapped(ArenaData arena, Dictionary<(long, long), Point3> junctions)
        {
            // keys is filled by Sample as it meets junctions. nodes and reaches stay empty, so no
            // junction is moved and every reach falls back to TableReach.
            var keys = new Dictionary<(long, long), int>();
            var nodes = new Dictionary<(long, long), double>();
            var reaches = new Dictionary<((long, long), ArenaRoad), float>();
            foreach (var road in arena.Roads)
            {
                if (road.Points.Count < 2) continue;
                // Easing gets no climbs and no targets here, so only the grade, curve and
                // MaxChange limits act. Junction, end and structure samples are kept, so they stay
                // at their map heights.
                var samples = Sample(road, junctions, keys, nodes, reaches, Caps(road, junctions, MapGrade));
                var moved = new Easing(samples.Along, samples.Map, samples.Kept, samples.Caps,
                    null,
                    null, NoiseRadius, NoiseRadius).Solve();
                var level = samples.Level;
                level.Heights = new float[moved.Length];
                for (int j = 0; j < moved.Length; j++)
                {
                    level.Heights[j] = (float)moved[j];
                    // Moved keeps the largest departure of any sample from its raw map height,
                    // across every road.
                    Moved = Math.Max(Moved, (float)Math.Abs(moved[j] - samples.Raw[j]));
                }
                levels[road] = level;
            }
            // Sample handed out ids in the order it met each junction, 0 up to keys.Count − 1.
            // Each id is therefore a slot in this array and, once appended, an index into tables.
            var tables = new Table[keys.Count];
            foreach (var kv in keys)
            {
                var point = junctions[kv.Key];
                // Zero grades make each table a flat plane at the junction's mapped height.
                tables[kv.Value] = new Table(point.X, point.Z, point.Y, 0, 0);
                tableAt[kv.Key] = kv.Value;
            }
            this.tables.AddRange(tables);
        }

        /// <summary>
        /// Replaces each junction sample's map height with its table's height at that sample's
        /// position. Junction samples are kept, so Easing then holds them exactly at this value.
        /// Samples inside a structure keep the map height.
        /// </summary>
        private void Pin(Samples samples)
        {
            foreach (var (point, id, _) in samples.Junctions)
                if (!samples.Structure[point]) samples.Map[point] = tables[id].At(
                    (float)samples.X[point], (float)samples.Z[point]);
        }

        /// <summary>
        /// For a plan's links between side-by-side roads, sets a target at this road's nearest
        /// sample to the mean of both roads' first-easing heights, so the two are eased toward one
        /// level. Several links landing on one sample are averaged. Near a junction, the change is
        /// scaled down by Smooth over the room left outside the nearest reach.
        /// </summary>
        private void Beside(ArenaRoad road, Samples samples, double[] targets,
            List<(ArenaRoad Road, Samples Samples)> all, List<double[]> first)
        {
            if (!plan.Beside.TryGetValue(road, out var links)) return;
            if (besideIndex == null)
            {
                besideIndex = new Dictionary<ArenaRoad, int>();
                for (int i = 0; i < all.Count; i++) besideIndex[all[i].Road] = i;
            }
            // A road that is not in the list has no first easing to read, so it gets no targets
            // here.
            if (!besideIndex.TryGetValue(road, out int me)) return;
            var found = new Dictionary<int, (double, int)>();
            foreach (var (along, other, spot) in links)
            {
                if (!besideIndex.TryGetValue(other, out int t)) continue;
                var here = Nearest(samples.Along, along);
                // Kept and structure samples are fixed, and a sample already within a junction's
                // reach keeps its table target.
                if (samples.Kept[here] || samples.Structure[here] || !double.IsNaN(targets[here]))
                    continue;
                var theirs = all[t].Samples;
                var there = Nearest(theirs.Along, spot);
                // The other road's matching sample must be on the surface as well.
                if (theirs.Structure[there]) continue;
                double level = (first[me][here] + first[t][there]) / 2;
                // found holds a running sum and count per sample, so several links onto one sample
                // give their mean.
                if (found.TryGetValue(here, out var have))
                    found[here] = (have.Item1 + level, have.Item2 + 1);
                else found[here] = (level, 1);
            }
            foreach (var kv in found)
            {
                int index = kv.Key;
                double raised = kv.Value.Item1 / kv.Value.Item2;
                // room is the distance from this sample to the edge of the nearest junction's
                // reach, negative inside one. With no junctions it stays at MaxValue, and the full
                // level is used.
                double room = double.MaxValue;
                foreach (var (id, _, reach) in samples.Junctions)
                    room = Math.Min(room, Math.Abs(samples.Along[index] - samples.Along[id]) - reach);
                double length = Math.Sqrt(6 * Math.Abs(raised - first[me][index]) / BesideBend);
                // With length 15.5 and room 7.75, Smooth(0.5) = 0.5, so the target moves halfway
                // from the road's own first height. With room at or below zero, the target is the
                // road's own first height.
                targets[index] = room >= length ? raised
                    : first[me][index] + (raised - first[me][index]) * Smooth((float)(Math.Max(0, room) / length));
            }
        }

        /// <summary>
        /// The sample nearest a position along a road.
        /// </summary>
        private static int Nearest(double[] along, double at)
        {
            // Binary search over positions sorted ascending; the array must not be empty. For
            // along [0, 1.2, 2.4] and at 1.9, it narrows to lo 1 and hi 2, then picks hi because
            // 0.5 is less than 0.7.
            int lo = 0, hi = along.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (along[mid] < at) lo = mid; else hi = mid;
            }
            return at - along[lo] <= along[hi] - at ? lo : hi;
        }

        /// <summary>
        /// Builds a fresh profile from a plan. Unlike For, it neither caches the result nor runs
        /// RoadAlignment.Apply.
        /// </summary>
        internal static StreetProfile Of(ArenaData links, Plan plan) => new(links, plan);

        /// <summary>
        /// Sets each table id's centre to the mean position of every junction key mapped to it,
        /// since several keys may share one id. Ids that no key maps to keep the default Point3.
        /// </summary>
        private static void Centres(Dictionary<(long, long), int> keys,
            Dictionary<(long, long), Point3> junctions, Point3[] points)
        {
            var sums = new double[points.Length, 4];
            foreach (var kv in keys)
            {
                var point = junctions[kv.Key];
                sums[kv.Value, 0] += point.X;
                sums[kv.Value, 1] += point.Y;
                sums[kv.Value, 2] += point.Z;
                sums[kv.Value, 3]++;
            }
            for (int i = 0; i < points.Length; i++)
                if (sums[i, 3] > 0)
                    points[i] = new Point3((float)(sums[i, 0] / sums[i, 3]),
                        (float)(sums[i, 1] / sums[i, 3]), (float)(sums[i, 2] / sums[i, 3]));
        }

        /// <summary>
        /// Size needed to index every id: ids {0, 2} give 3, and an empty map gives 0.
        /// </summary>
        private static int Count(Dictionary<(long, long), int> keys)
        {
            int count = 0;
            foreach (int id in keys.Values) count = Math.Max(count, id + 1);
            return count;
        }

        // The solver's small print, kept so a build that came out wrong says how.
        /// <summary>
        /// The furthest any junction was moved from the map's height.
        /// </summary>
        public float NodesMoved { get; private set; }
        /// <summary>
        /// Stretches whose rise ended up over what their grade allows.
        /// </summary>
        public int NodesShort { get; private set; }
        /// <summary>
        /// Crossings the pass could not give their clearance.
        /// </summary>
        public int ClearanceShort { get; private set; }
        /// <summary>
        /// Crossings found, where one road passes over another.
        /// </summary>
        public int CrossingCount { get; private set; }

        /// <summary>
        /// Works out how far each junction moves from the map's height, so that every stretch
        /// between junctions can be climbed within its grade, paired streets stay together and
        /// crossings keep their clearance.
        /// </summary>
        private Dictionary<(long, long), double> Nodes(ArenaData arena,
            Dictionary<(long, long), Point3> junctions,
            Dictionary<((long, long), ArenaRoad), float> reaches, Dictionary<ArenaRoad, double[]> caps)
        {
            // Map height per node key, set by the first road that reaches the key.
            var maps = new Dictionary<(long, long), double>();
            // One entry per stretch between consecutive nodes on a road whose last segment is
            // surface, with the most it may rise end to end.
            var pieces = new List<((long, long) From, (long, long) To, double Most)>();
            // Most's inputs for each piece, kept so its limit can be worked out again once a
            // junction end is held level.
            var turns = new List<(List<(double Length, double Cap)> Run, bool TableA, bool TableB,
                bool LevelA, bool LevelB, double ReachA, double ReachB)>();
            // Index pairs of consecutive pieces on one road that share their middle node, which is
            // where a grade can reverse.
            var around = new List<(int Before, int After)>();
            // Each road's nodes with their distance along the road, read later by Between for
            // couples and crossings.
            var chains = new List<(ArenaRoad Road, List<((long, long) Key, double Along)> Nodes)>();
            foreach (var road in arena.Roads)
            {
                if (road.Points.Count < 2) continue;
                var nodes = new List<((long, long) Key, double Along)>();
                (long, long)? previous = null;
                double total = 0;
                var run = new List<(double Length, double Cap)>();
                int open = -1;
                // Walks the points, adding each segment's length and cap to run, and closes a
                // piece whenever a point turns out to be a node.
                for (int p = 0; p < road.Points.Count; p++)
                {
                    if (p > 0)
                    {
                        var a = road.Points[p - 1];
                        var b = road.Points[p];
                        double length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                            + (double)(b.Z - a.Z) * (b.Z - a.Z));
                        run.Add((length, caps[road][p - 1]));
                        total += length;
                    }
                    var key = Key(road.Points[p]);
                    // above means the segment arriving at this point is a structure, and below
                    // means the segment leaving it is.
                    bool above = p > 0 && road.Segments[p - 1] != RoadStructure.Surface;
                    bool below = p < road.Segments.Count && road.Segments[p] != RoadStructure.Surface;
                    // A point inside a run of structure segments is no node, and clearing previous
                    // keeps any piece from spanning the structure.
                    if (above && below) { previous = null; continue; }
                    // Ends, junctions and points where surface meets structure are nodes; other
                    // interior points only add to run.
                    if (p != 0 && p != road.Points.Count - 1 && !junctions.ContainsKey(key)
                        && above == below) continue;
                    if (!maps.ContainsKey(key)) maps[key] = road.Points[p].Y;
                    // A piece is made only when the stretch arriving here is surface, since
                    // structure stretches keep their map heights.
                    if (previous.HasValue && !above)
                    {
                        // When the last piece on this road ended at the previous node, the two
                        // pieces share it and are recorded as a pair.
                        if (nodes.Count > 0 && open >= 0 && pieces[open].To.Equals(previous.Value))
                            around.Add((open, pieces.Count));
                        open = pieces.Count;
                        double reachA = reaches.TryGetValue((previous.Value, road), out float throughA)
                            ? throughA : TableReach;
                        double reachB = reaches.TryGetValue((key, road), out float throughB)
                            ? throughB : TableReach;
                        // Both ends start as unlevelled tables if they are junctions. The rounds
                        // below may later hold a shared end level.
                        pieces.Add((previous.Value, key, Most(run, junctions.ContainsKey(previous.Value),
                            junctions.ContainsKey(key), false, false, reachA, reachB)));
                        turns.Add((run, junctions.ContainsKey(previous.Value),
                            junctions.ContainsKey(key), false, false, reachA, reachB));
                    }
                    else open = -1;
                    nodes.Add((key, total));
                    previous = key;
                    // run restarts at every node, so each piece's run covers only the segments
                    // between its two nodes.
                    run = new List<(double, double)>();
                }
                chains.Add((road, nodes));
            }

            var couples = Couples(chains, maps);
            var crossings = Crossings(chains, plan?.Surfaces, SurfaceCrossings);
            CrossingCount = crossings.Count;

            var moved = new Dictionary<(long, long), double>();
            foreach (var key in maps.Keys) moved[key] = 0;
            // Up to four rounds: solve the moves, hold level every junction where the grade
            // reverses, and solve again with the tighter limits. The loop stops early once no
            // piece changes.
            for (int round = 0; round < 4; round++)
            {
                Solve(pieces, couples, crossings, maps, moved);
                // Where the grade reverses at a junction between two stretches, the junction is
                // held level on both sides and the stretches' reach worked out again.
                bool lifted = false;
                foreach (var (before, after) in around)
                {
                    var (left, middle, _) = pieces[before];
                    var right = pieces[after].To;
                    double from = maps[middle] + moved[middle] - maps[left] - moved[left];
                    double to = maps[right] + moved[right] - maps[middle] - moved[middle];
                    // For example, a rise of +1.5 into the middle node and −0.8 out of it is a
                    // crest, so both pieces hold that end level. Rises under 0.1 either way are
                    // treated as flat and left alone.
                    if (Math.Abs(from) < 0.1 || Math.Abs(to) < 0.1) continue;
                    if (Math.Sign(from) == Math.Sign(to)) continue;
                    var held = turns[before];
                    // Only a junction end that is not already level is changed, so each end is
                    // lifted at most once and the rounds cannot repeat forever.
                    if (held.TableB && !held.LevelB)
                    {
                        turns[before] = (held.Run, held.TableA, true, held.LevelA, true,
                            held.ReachA, held.ReachB);
                        lifted = true;
                    }
                    var next = turns[after];
                    if (next.TableA && !next.LevelA)
                    {
                        turns[after] = (next.Run, true, next.TableB, true, next.LevelB,
                            next.ReachA, next.ReachB);
                        lifted = true;
                    }
                }
                if (!lifted) break;
                // Most is recomputed for every piece from its possibly changed turn, before the
                // next Solve.
                for (int i = 0; i < pieces.Count; i++)
                {
                    var turn = turns[i];
                    pieces[i] = (pieces[i].From, pieces[i].To, Most(turn.Run, turn.TableA, turn.TableB,
                        turn.LevelA, turn.LevelB, turn.ReachA, turn.ReachB));
                }
            }
            // Counts stretches still steeper than their limit by more than 0.05 after the last
            // round.
            foreach (var (from, to, most) in pieces)
                if (Math.Abs(maps[to] + moved[to] - maps[from] - moved[from]) > most + 0.05)
                    NodesShort++;
            foreach (var crossing in crossings)
            {
                // Counts crossings whose added separation still falls more than 0.05 short of the
                // need.
                if (Apart(crossing.U1, crossing.U2, crossing.ShareU, crossing.L1, crossing.L2,
                    crossing.ShareL, moved) < crossing.Need - 0.05) ClearanceShort++;
            }
            // NodesMoved is the largest move of any node, either way.
            foreach (var key in maps.Keys) NodesMoved = Math.Max(NodesMoved, (float)Math.Abs(moved[key]));
            return moved;
        }

        /// <summary>
        /// The pass's loop: each stretch pushes its two ends together until its rise is within
        /// what it can climb, each couple pulls its two streets back together, and each crossing
        /// pushes its two roads apart until they clear. Every junction is capped at
        /// <see cref="MaxChange"/> either way of the map.
        /// </summary>
        private static void Solve(List<((long, long) From, (long, long) To, double Most)> pieces,
            List<((long, long), (long, long), double, (long, long), (long, long), double)> couples,
            List<Crossing> crossings,
            Dictionary<(long, long), double> maps, Dictionary<(long, long), double> moved)
        {
            // Each round sweeps every stretch, couple and crossing and fixes that one breach
            // exactly with the smallest move of the junctions it touches. It then clamps every
            // move to ±MaxChange. Later fixes can undo earlier ones, so sweeps repeat until the
            // worst breach in a round is under 0.01 or 2000 rounds pass.
            for (int round = 0; round < 2000; round++)
            {
                double worst = 0;
                foreach (var (from, to, most) in pieces)
                {
                    // For example, a rise of 3 against a most of 2 leaves over 1, so from rises
                    // 0.5 and to falls 0.5, and the rise becomes exactly 2.
                    double rise = maps[to] + moved[to] - maps[from] - moved[from];
                    double over = Math.Abs(rise) - most;
                    if (over <= 0) continue;
                    worst = Math.Max(worst, over);
                    double pushed = Math.Sign(rise) * over;
                    moved[from] += pushed / 2;
                    moved[to] -= pushed / 2;
                }
                foreach (var (upper, low, shareUpper, lower, higher, shareLower) in couples)
                {
                    // The difference between the two streets' moves, each interpolated between its
                    // two nodes at its share.
                    double apart = (1 - shareUpper) * moved[upper] + shareUpper * moved[low]
                        - (1 - shareLower) * moved[lower] - shareLower * moved[higher];
                    double excess = Math.Abs(apart) - TwinStep;
                    if (excess <= 0) continue;
                    worst = Math.Max(worst, excess);
                    // The move is along the row's own coefficients, scaled so that apart shrinks
                    // by exactly excess. With both shares 0.5, squares is 1, and an excess of 0.3
                    // moves each of the four nodes by 0.15.
                    double oneUpper = 1 - shareUpper, oneLow = shareUpper;
                    double oneLower = -(1 - shareLower), oneHigher = -shareLower;
                    double squares = oneUpper * oneUpper + oneLow * oneLow + oneLower * oneLower + oneHigher * oneHigher;
                    double amount = Math.Sign(apart) * excess / squares;
                    moved[upper] -= oneUpper * amount;
                    moved[low] -= oneLow * amount;
                    moved[lower] -= oneLower * amount;
                    moved[higher] -= oneHigher * amount;
                }
                foreach (var (top, topNext, shareU, bottom, bottomNext, shareL, need) in crossings)
                {
                    // Need is the extra separation a crossing wants beyond its map heights. short_
                    // is what the current moves still lack, and the same projection adds exactly
                    // that much.
                    double short_ = need - Apart(top, topNext, shareU, bottom, bottomNext, shareL, moved);
                    if (short_ <= 0) continue;
                    worst = Math.Max(worst, short_);
                    double a = 1 - shareU, b = shareU, c = -(1 - shareL), d = -shareL;
                    double squares = a * a + b * b + c * c + d * d;
                    double step = short_ / squares;
                    moved[top] += a * step;
                    moved[topNext] += b * step;
                    moved[bottom] += c * step;
                    moved[bottomNext] += d * step;
                }
                // The clamp runs after every sweep, so a breach that needs more than MaxChange
                // stays open, and the loop runs until its round limit.
                foreach (var key in maps.Keys)
                    moved[key] = Math.Max(-MaxChange, Math.Min(MaxChange, moved[key]));
                if (worst < 0.01) break;
            }
        }

        /// <summary>
        /// The pairs of alignments that run close together and so are held to the same level.
        /// Two alignments of the same name pair up within <see cref="TwinGap"/> of each other's
        /// edges, any others within <see cref="CoupleGap"/>, except where they share a junction
        /// close by.
        /// </summary>
        private static List<((long, long), (long, long), double, (long, long), (long, long), double)>
            Couples(List<(ArenaRoad Road, List<((long, long) Key, double Along)> Nodes)> chains,
            Dictionary<(long, long), double> maps)
        {
            var result = new List<((long, long), (long, long), double, (long, long), (long, long), double)>();
            // Every surface segment is bucketed into 32-unit grid cells, padded by its half width,
            // TwinGap and BendTurn. Each tested point then asks only the roads in its own cell.
            var cells = new Dictionary<(int, int), List<(int Chain, int Seg, double Start)>>();
            var positions = new Dictionary<(long, long), (double X, double Z)>();
            for (int c = 0; c < chains.Count; c++)
            {
                var road = chains[c].Road;
                double along = 0;
                for (int g = 0; g < road.Segments.Count; g++)
                {
                    var a = road.Points[g];
                    var b = road.Points[g + 1];
                    double segment = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                        + (double)(b.Z - a.Z) * (b.Z - a.Z));
                    if (road.Segments[g] == RoadStructure.Surface)
                    {
                        double reach = road.Width / 2f + TwinGap + BendTurn;
                        for (int cx = (int)Math.Floor((Math.Min(a.X, b.X) - reach) / 32);
                            cx <= (int)Math.Floor((Math.Max(a.X, b.X) + reach) / 32); cx++)
                            for (int cz = (int)Math.Floor((Math.Min(a.Z, b.Z) - reach) / 32);
                                cz <= (int)Math.Floor((Math.Max(a.Z, b.Z) + reach) / 32); cz++)
                            {
                                if (!cells.TryGetValue((cx, cz), out var held)) cells[(cx, cz)] = held = new List<(int, int, double)>();
                                held.Add((c, g, along));
                            }
                    }
                    along += segment;
                }
                // Node position by key; when several roads share a point, the last one written is
                // kept.
                foreach (var point in road.Points)
                    positions[Key(point)] = (point.X, point.Z);
            }

            for (int c = 0; c < chains.Count; c++)
            {
                var (road, placed) = chains[c];
                // A road with fewer than two nodes has no stretch to pair.
                if (placed.Count < 2) continue;
                double along = 0;
                for (int g = 0; g < road.Segments.Count; g++)
                {
                    var a = road.Points[g];
                    var b = road.Points[g + 1];
                    double segment = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                        + (double)(b.Z - a.Z) * (b.Z - a.Z));
                    // Structure segments are never paired; their length still counts toward the
                    // position along the road.
                    if (road.Segments[g] != RoadStructure.Surface) { along += segment; continue; }
                    for (double step = 0; step < segment; step += CoupleStep)
                    {
                        double px = a.X + (b.X - a.X) * step / segment;
                        double pz = a.Z + (b.Z - a.Z) * step / segment;
                        // A null result means the point is at or beyond the road's last node, or
                        // before its first.
                        var run = Between(placed, along + step);
                        if (run == null) continue;
                        if (!cells.TryGetValue(((int)Math.Floor(px / 32), (int)Math.Floor(pz / 32)),
                            out var candidates)) continue;
                        var best = new Dictionary<int, (double, double)>();
                        foreach (var (roadChain, segment2, start) in candidates)
                        {
                            if (roadChain == c) continue;
                            var road2 = chains[roadChain].Road;
                            var u = road2.Points[segment2];
                            var v = road2.Points[segment2 + 1];
                            double dx = v.X - u.X, dz = v.Z - u.Z;
                            double length = Math.Sqrt(dx * dx + dz * dz);
                            if (length < 1e-6) continue;
                            // Projects the point onto the candidate segment, with t clamped to the
                            // segment, so the distance is to its nearest point.
                            double t = Math.Max(0, Math.Min(1, ((px - u.X) * dx + (pz - u.Z) * dz)
                                / (length * length)));
                            double gapX = u.X + dx * t - px, gapZ = u.Z + dz * t - pz;
                            double reach = Math.Sqrt(gapX * gapX + gapZ * gapZ);
                            double wanted = road.Name.Length > 0 && road2.Name == road.Name
                                ? TwinGap : CoupleGap;
                            // The test is edge to edge. Two roads of width 10 with the same name
                            // pair when their centrelines are within 10 + 12 = 22, and other pairs
                            // within 12.
                            if (reach > (road.Width + road2.Width) / 2f + wanted) continue;
                            // Only the nearest segment of each other road is kept, together with
                            // its distance along that road.
                            if (!best.TryGetValue(roadChain, out var closest) || reach < closest.Item1)
                                best[roadChain] = (reach, start + length * t);
                        }
                        foreach (var kv in best)
                        {
                            var other = Between(chains[kv.Key].Nodes, kv.Value.Item2);
                            if (other == null) continue;
                            bool shared = false;
                            // Skips the pair when the two roads share a node within SharedReach of
                            // this point, so roads meeting at a junction are not also pulled
                            // together there.
                            foreach (var (key, _) in placed)
                                if (chains[kv.Key].Nodes.Exists(n => n.Key.Equals(key)))
                                {
                                    var held = positions[key];
                                    if ((held.X - px) * (held.X - px) + (held.Z - pz) * (held.Z - pz)
                                        < SharedReach * SharedReach) { shared = true; break; }
                                }
                            if (shared) continue;
                            // One couple per tested point and road, as node pairs with shares. The
                            // same pair can be found again from the other road's side.
                            result.Add((run.Value.Item1, run.Value.Item2, run.Value.Item3,
                                other.Value.Item1, other.Value.Item2, other.Value.Item3));
                        }
                    }
                    along += segment;
                }
            }
            return result;
        }

        /// <summary>
        /// The places where a bridge or tunnel segment passes over or under another road's
        /// surface (or a structure's ground), sampled along each structure's own polyline, and
        /// how much more the two have to be moved apart there to clear.
        /// </summary>
        private static List<Crossing> Crossings(
            List<(ArenaRoad Road, List<((long, long) Key, double Along)> Nodes)> chains,
            List<(Point2[] Corners, ArenaRoad Road, double Side)> surfaces,
            List<(float X, float Z, float Height, float Needs, string On)> noted)
        {
            // Contact pads the grid buckets. Need is the total clearance each crossing is pushed
            // toward.
            const float Contact = 20f;
            const double Need = 6.5;
            var result = new List<Crossing>();
            // Which chain each road is, so a structure's ground can name its road's chain.
            var where = new Dictionary<ArenaRoad, int>();
            for (int c = 0; c < chains.Count; c++) where[chains[c].Road] = c;
            // Every road's surface bucketed onto a grid, once, rather than each sample
            // asking every road.
            var cells = new Dictionary<(int, int), List<(int Chain, int Segment, double Start)>>();
            for (int c = 0; c < chains.Count; c++)
            {
                var road = chains[c].Road;
                double along = 0;
                for (int g = 0; g < road.Segments.Count; g++)
                {
                    var a = road.Points[g];
                    var b = road.Points[g + 1];
                    if (road.Segments[g] == RoadStructure.Surface)
                    {
                        // Surface segments are padded by their half width plus Contact when
                        // bucketed.
                        float reach = road.Width / 2f + Contact;
                        for (int cx = (int)Math.Floor((Math.Min(a.X, b.X) - reach) / 32);
                            cx <= (int)Math.Floor((Math.Max(a.X, b.X) + reach) / 32); cx++)
                            for (int cz = (int)Math.Floor((Math.Min(a.Z, b.Z) - reach) / 32);
                                cz <= (int)Math.Floor((Math.Max(a.Z, b.Z) + reach) / 32); cz++)
                            {
                                if (!cells.TryGetValue((cx, cz), out var held))
                                    cells[(cx, cz)] = held = new List<(int, int, double)>();
                                held.Add((c, g, along));
                            }
                    }
                    along += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Z - a.Z) * (b.Z - a.Z));
                }
            }
            for (int c = 0; c < chains.Count; c++)
            {
                var (road, nodes) = chains[c];
                double along = 0;
                for (int g = 0; g < road.Segments.Count; g++)
                {
                    var a = road.Points[g];
                    var b = road.Points[g + 1];
                    double segment = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Z - a.Z) * (b.Z - a.Z));
                    var kind = road.Segments[g];
                    // Only bridge and tunnel segments are sampled, and zero-length ones are
                    // skipped to avoid dividing by zero.
                    if (kind == RoadStructure.Surface || segment <= 1e-6) { along += segment; continue; }
                    // step runs to the segment's end inclusive, so each end of a structure is
                    // tested as well.
                    for (double step = 0; step <= segment; step += CrossStep)
                    {
                        double px = a.X + (b.X - a.X) * step / segment;
                        double pz = a.Z + (b.Z - a.Z) * step / segment;
                        // The structure's own height at this sample, taken straight between its
                        // two points.
                        double y = a.Y + (b.Y - a.Y) * step / segment;
                        var run = Between(nodes, along + step);
                        if (run == null) continue;
                        if (!cells.TryGetValue(((int)Math.Floor(px / 32), (int)Math.Floor(pz / 32)),
                            out var candidates)) continue;
                        // The nearest clearing surface of each other road.
                        var best = new Dictionary<int, (double Gap, double Along)>();
                        foreach (var (roadChain, segment2, start) in candidates)
                        {
                            if (roadChain == c) continue;
                            var road2 = chains[roadChain].Road;
                            var u = road2.Points[segment2];
                            var v = road2.Points[segment2 + 1];
                            double dx = v.X - u.X, dz = v.Z - u.Z;
                            double length = Math.Sqrt(dx * dx + dz * dz);
                            if (length < 1e-6) continue;
                            double t = Math.Max(0, Math.Min(1,
                                ((px - u.X) * dx + (pz - u.Z) * dz) / (length * length)));
                            double gapX = u.X + dx * t - px, gapZ = u.Z + dz * t - pz;
                            // The sample must lie over the other road's surface, within its half
                            // width of the centreline.
                            if (gapX * gapX + gapZ * gapZ > road2.Width * road2.Width / 4.0) continue;
                            double above = u.Y + (v.Y - u.Y) * t;
                            // A tunnel runs under the surface and a bridge over it, so gap is
                            // positive when they sit the expected way round.
                            double gap = kind == RoadStructure.Tunnel ? above - y : y - above;
                            // Closer than Over, the two are taken as meeting rather than crossing.
                            if (gap < Over) continue;
                            if (!best.TryGetValue(roadChain, out var held) || gap < held.Gap)
                                best[roadChain] = (gap, start + length * t);
                        }
                        // A structure's ground, which bodies stand on too, so it gets the same
                        // clearance as another road's surface.
                        if (surfaces != null)
                        {
                            var found = new Point2((float)px, (float)pz);
                            foreach (var (ring, inner, side) in surfaces)
                            {
                                if (!where.TryGetValue(inner, out int innerChain) || innerChain == c
                                    || best.ContainsKey(innerChain) || !RoadNetwork.Inside(found, ring)) continue;
                                // side below 0.5 sits the ground at the inner road's first point,
                                // and anything else at its last.
                                float sit = side < 0.5 ? inner.Points[0].Y : inner.Points[inner.Points.Count - 1].Y;
                                double gap = kind == RoadStructure.Tunnel ? sit - y : y - sit;
                                // Every hit on a structure's ground is recorded, including those
                                // too close to count, which get the mouth prefix.
                                noted.Add(((float)px, (float)pz, (float)gap, (float)(Need - gap),
                                    (gap < Over ? "(a mouth) " : "") + inner.Name));
                                if (gap < Over) continue;
                                // For a structure's ground, the side is already a distance along its
                                // road: 0 at its start, or just short of its far end.
                                best[innerChain] = (gap, side);
                            }
                        }
                        foreach (var kv in best)
                        {
                            var other = Between(chains[kv.Key].Nodes, kv.Value.Along);
                            if (other == null) continue;
                            // A tunnel lies under the other road, so the other road is the upper
                            // and this one the lower; a bridge is the reverse.
                            var (upper, lower) = kind == RoadStructure.Tunnel
                                ? (other.Value, run.Value)
                                : (run.Value, other.Value);
                            // Roads sharing a node cannot be pushed apart at that node, so such
                            // crossings are skipped.
                            if (upper.Item1.Equals(lower.Item1) || upper.Item1.Equals(lower.Item2)
                                || upper.Item2.Equals(lower.Item1) || upper.Item2.Equals(lower.Item2))
                                continue;
                            // The crossing asks for the clearance it still lacks: a gap of 4 gives
                            // 6.5 − 4 = 2.5.
                            result.Add(new Crossing(upper.Item1, upper.Item2, upper.Item3,
                                lower.Item1, lower.Item2, lower.Item3, Need - kv.Value.Gap));
                        }
                    }
                    along += segment;
                }
            }
            return result;
        }

        /// <summary>
        /// How far apart two roads have been moved where they cross.
        /// </summary>
        private static double Apart((long, long) u1, (long, long) u2, double shareU,
            (long, long) l1, (long, long) l2, double shareL, Dictionary<(long, long), double> moved)
            => (1 - shareU) * moved[u1] + shareU * moved[u2] - (1 - shareL) * moved[l1]
                - shareL * moved[l2];

        /// <summary>
        /// The two nodes a position along a road lies between, and how far it is from the first.
        /// </summary>
        private static ((long, long), (long, long), double)? Between(List<((long, long) Key, double Along)> nodes, double along)
        {
            // For nodes at [0, 10, 30] and along 15, left is 1 and the share is (15 − 10) / 20 =
            // 0.25. At along 30, left is the last node, so the result is null.
            int left = nodes.FindLastIndex(n => n.Along <= along + 1e-6);
            if (left < 0 || left + 1 >= nodes.Count) return null;
            double gap = nodes[left + 1].Along - nodes[left].Along;
            return (nodes[left].Key, nodes[left + 1].Key,
                gap > 1e-6 ? (along - nodes[left].Along) / gap : 0);
        }

        /// <summary>
        /// The most a stretch can rise end to end: its grade cap along its length, limited near
        /// a tabled end to the table's tilt (none where that end is held level) plus what the
        /// crest and sag radius allows beyond the table's reach.
        /// </summary>
        private static double Most(List<(double Length, double Cap)> run, bool tableA, bool tableB,
            bool levelA, bool levelB, double reachA, double reachB)
        {
            // For example, one 20-long segment with cap 0.2, a table at A with reach 8, and no
            // table at B: the first 8 one-unit steps give 0.08 each, 0.64 in all, and the next 12
            // ramp by 1/150 per unit, giving 1.44. That is 2.08 in all, and 1.872 after the 0.9
            // margin.
            float radius = Math.Min(CrestRadius, SagRadius);
            double total = 0;
            foreach (var (length, _) in run) total += length;
            double rise = 0, along = 0;
            foreach (var (length, cap) in run)
            {
                for (int steps = Math.Max(1, (int)Math.Ceiling(length)), j = 0; j < steps; j++)
                {
                    double at = along + (j + 0.5) * length / steps;
                    // Within a table's reach the grade is the table tilt, or zero when that end is
                    // held level. Beyond the reach it grows by 1/radius per unit of distance, and
                    // an end without a table allows MaxGrade.
                    double fromA = tableA ? (levelA ? 0f : TableTilt) + Math.Max(0, at - reachA) / radius : MaxGrade;
                    double fromB = tableB ? (levelB ? 0f : TableTilt) + Math.Max(0, total - at - reachB) / radius : MaxGrade;
                    rise += Math.Min(cap, Math.Min(fromA, fromB)) * length / steps;
                }
                along += length;
            }
            // The 0.9 margin leaves the easing some room below the stretch's full allowance.
            return 0.9 * rise;
        }

        /// <summary>
        /// Finds a table by the junction's rounded X and Z, since Key ignores height. Returns false
        /// with level 0 when no table sits there.
        /// </summary>
        public bool OnTable(float junctionX, float junctionZ, float x, float z, out float level)
        {
            level = 0f;
            if (!tableAt.TryGetValue(Key(new Point3(junctionX, 0f, junctionZ)), out int id)) return false;
            level = tables[id].At(x, z);
            return true;
        }

        /// <summary>
        /// Roads where the final easing missed any table or beside target by more than 0.05.
        /// </summary>
        public int TablesShort { get; private set; }

        /// <summary>
        /// Tables whose fitted tilt was cut back to TableTilt.
        /// </summary>
        public int TablesCapped { get; private set; }

        /// <summary>
        /// Largest change of any sample from its raw map height, across every road.
        /// </summary>
        public float Moved { get; private set; }

        /// <summary>
        /// Returns the cached profile when one exists; otherwise runs RoadAlignment.Apply on the
        /// arena and builds one without a plan. ConditionalWeakTable ties the cached profile to the
        /// arena's lifetime.
        /// </summary>
        public static StreetProfile For(ArenaData arena)
        {
            if (Made.TryGetValue(arena, out var made)) return made;
            RoadAlignment.Apply(arena);
            return Made.GetValue(arena, a => new StreetProfile(a, null));
        }

        /// <summary>
        /// t is clamped to 0–1. Roads with no level fall back to a straight line between the
        /// segment's two points.
        /// </summary>
        public float HeightAt(ArenaRoad road, int segment, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            if (!levels.TryGetValue(road, out var level))
            {
                var a = road.Points[segment];
                var b = road.Points[segment + 1];
                return a.Y + (b.Y - a.Y) * t;
            }
            // Maps the segment and t onto the sample index. With Start 10, Steps 5 and t 0.5, at
            // is 12.5, halfway between Heights[12] and Heights[13].
            float at = level.Start[segment] + t * level.Steps[segment];
            // The cap on i lets t = 1 on the last segment use the final pair instead of reading
            // past the end.
            int i = Math.Min((int)at, level.Heights.Length - 2);
            return level.Heights[i] + (level.Heights[i + 1] - level.Heights[i]) * (at - i);
        }

        /// <summary>
        /// Shifts the caller's own height by how far each nearby table plane lies above or below
        /// its value at the given centre, weighted by closeness. share returns the strongest
        /// weight.
        /// </summary>
        public float Tabled(ArenaRoad road, float x, float z, float centreX, float centreZ, float own, out float share)
        {
            share = 0f;
            if (!tablesOf.TryGetValue(road, out var ids)) return own;
            float sum = 0f;
            float weights = 0f;
            foreach (int id in ids)
            {
                var table = tables[id];
                float reach = reachOf[(road, id)];
                float dx = x - table.X;
                float dz = z - table.Z;
                // Cheap square test first; only points within reach + TableFade on both axes can
                // get weight.
                if (Math.Abs(dx) >= reach + TableFade || Math.Abs(dz) >= reach + TableFade) continue;
                // Weight is 1 inside the reach and falls to 0 at reach + TableFade. Halfway
                // through the fade, Smooth(0.5) = 0.5 gives a weight of 0.5.
                float weight = 1f - Smooth(((float)Math.Sqrt(dx * dx + dz * dz) - reach) / TableFade);
                if (weight <= 0f) continue;
                sum += weight * (table.At(x, z) - table.At(centreX, centreZ));
                weights += weight;
                share = Math.Max(share, weight);
            }
            if (!(weights > 0f)) return own;
            // The weighted mean offset is scaled by the strongest weight, so the shift fades out
            // at the edge of the fade band.
            return own + sum / weights * share;
        }

        /// <summary>
        /// Smoothstep on t clamped to 0–1: Smooth(0.25) = 0.0625 × 2.5 = 0.15625, Smooth(0.5) =
        /// 0.5, with zero slope at both ends.
        /// </summary>
        public static float Smooth(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Every point where a structure sample passed over or under a plan's structure ground,
        /// with its gap, the clearance it still needed, and the road name. It is filled during the
        /// build.
        /// </summary>
        public readonly List<(float X, float Z, float Height, float Needs, string On)> SurfaceCrossings = new();
        /// <summary>
        /// Eased heights per road, read by HeightAt.
        /// </summary>
        private readonly Dictionary<ArenaRoad, Level> levels = new();
        /// <summary>
        /// Table planes indexed by id, appended in id order by Fit or AsMapped.
        /// </summary>
        private readonly List<Table> tables = new();
        /// <summary>
        /// Table ids whose junctions lie on each road, read by Tabled.
        /// </summary>
        private readonly Dictionary<ArenaRoad, int[]> tablesOf = new();
        /// <summary>
        /// Largest reach along a road for each of its tables, read by Tabled.
        /// </summary>
        private readonly Dictionary<(ArenaRoad, int), float> reachOf = new();
        /// <summary>
        /// Table id per junction key, read by OnTable.
        /// </summary>
        private readonly Dictionary<(long, long), int> tableAt = new();

        /// <summary>
        /// The order matters: junction moves are solved before sampling, the first easing before
        /// Fit, and Fit before Targets, since each step reads the previous one's result.
        /// </summary>
        private StreetProfile(ArenaData arena, Plan plan = null)
        {
            this.plan = plan;
            var junctions = Junctions(arena);
            if (FromMap)
            {
                AsMapped(arena, junctions);
                return;
            }
            // A plan's reaches replace the computed ones outright.
            var reaches = plan?.Reaches ?? Reaches(arena, junctions);
            var caps = new Dictionary<ArenaRoad, double[]>();
            foreach (var road in arena.Roads) caps[road] = Caps(road, junctions, MaxGrade);
            var nodes = Nodes(arena, junctions, reaches, caps);
            // Each junction's height is raised or lowered by its solved move before sampling, so
            // Fit centres tables on the moved heights.
            foreach (var key in new List<(long, long)>(junctions.Keys))
                if (nodes.TryGetValue(key, out double moved))
                    junctions[key] = new Point3(junctions[key].X, junctions[key].Y + (float)moved, junctions[key].Z);
            // Without a plan, keys starts empty and Sample assigns ids as it meets junctions.
            var keys = plan?.TablesAt(junctions) ?? new Dictionary<(long, long), int>();
            var all = new List<(ArenaRoad Road, Samples Samples)>();
            foreach (var road in arena.Roads)
                if (road.Points.Count >= 2)
                    all.Add((road, Sample(road, junctions, keys, nodes, reaches, caps[road])));
            var first = new List<double[]>();
            // The first easing holds grades within each reach to the table tilt and sets no
            // targets. Fit and Beside read its heights.
            foreach (var (_, samples) in all) first.Add(Ease(samples, null));
            Fit(all, first, junctions, keys);
            foreach (var kv in keys) tableAt[kv.Key] = kv.Value;
            foreach (var (road, samples) in all)
            {
                // With a plan, each junction sample is pinned to its table height before the final
                // easing.
                if (plan != null) Pin(samples);
                var targets = Targets(samples);
                if (plan != null) Beside(road, samples, targets, all, first);
                // The final easing aims each sample within a reach at its table's height and each
                // beside sample at its blended level.
                var heights = Ease(samples, targets);
                var level = samples.Level;
                level.Heights = new float[heights.Length];
                bool missed = false;
                for (int j = 0; j < heights.Length; j++)
                {
                    level.Heights[j] = (float)heights[j];
                    Moved = Math.Max(Moved, (float)Math.Abs(heights[j] - samples.Raw[j]));
                    // A target missed by more than 0.05 marks the road once in TablesShort,
                    // however many samples miss.
                    if (!double.IsNaN(targets[j]) && Math.Abs(heights[j] - targets[j]) > 0.05) missed = true;
                }
                if (missed) TablesShort++;
                levels[road] = level;
                var ids = new HashSet<int>();
                foreach (var (_, id, reach) in samples.Junctions)
                {
                    ids.Add(id);
                    // A road that passes the same table twice keeps the larger of the two reaches.
                    reachOf[(road, id)] = Math.Max(reachOf.TryGetValue((road, id), out float known) ? known : 0f, reach);
                }
                if (ids.Count > 0)
                {
                    tablesOf[road] = new int[ids.Count];
                    ids.CopyTo(tablesOf[road]);
                }
            }
        }

        /// <summary>
        /// The points where three or more road ends meet (a through point counting as two), and
        /// the ends of two different roads meeting at a bend of at least <see cref="BendTurn"/>
        /// degrees.
        /// </summary>
        private static Dictionary<(long, long), Point3> Junctions(ArenaData arena)
        {
            // counts sums each point's road ends: 1 for an end and 2 for a through point. owners
            // and shared record whether two different roads touch the point.
            var counts = new Dictionary<(long, long), int>();
            var points = new Dictionary<(long, long), Point3>();
            var owners = new Dictionary<(long, long), ArenaRoad>();
            var shared = new HashSet<(long, long)>();
            var ends = new Dictionary<(long, long), List<(double, double)>>();
            foreach (var road in arena.Roads)
                for (int i = 0; i < road.Points.Count; i++)
                {
                    // Points buried inside a structure run never count toward a junction.
                    if (!OnSurface(road, i)) continue;
                    var key = Key(road.Points[i]);
                    bool end = i == 0 || i == road.Points.Count - 1;
                    counts[key] = (counts.TryGetValue(key, out int count) ? count : 0) + (end ? 1 : 2);
                    points[key] = road.Points[i];
                    if (!owners.TryGetValue(key, out var owner)) owners[key] = road;
                    else if (owner != road) shared.Add(key);
                    if (end && road.Points.Count >= 2)
                    {
                        // Direction from each road end to its neighbouring point, used to measure
                        // how sharply two ends meet.
                        var next = road.Points[i == 0 ? 1 : i - 1];
                        if (!ends.TryGetValue(key, out var held)) ends[key] = held = new List<(double, double)>();
                        held.Add(((double)(next.X - road.Points[i].X), (double)(next.Z - road.Points[i].Z)));
                    }
                }
            var result = new Dictionary<(long, long), Point3>();
            foreach (var kv in counts)
            {
                // Three or more ends, such as a through road plus one end, always make a junction.
                if (kv.Value >= 3)
                {
                    result[kv.Key] = points[kv.Key];
                    continue;
                }
                // Otherwise only two ends of different roads qualify, such as two roads meeting
                // end to end.
                if (kv.Value != 2 || !shared.Contains(kv.Key) || !ends.TryGetValue(kv.Key, out var dirs)
                    || dirs.Count != 2) continue;
                var (ax, az) = dirs[0];
                var (bx, bz) = dirs[1];
                double cos = (ax * bx + az * bz)
                    / Math.Max(1e-9, Math.Sqrt(ax * ax + az * az) * Math.Sqrt(bx * bx + bz * bz));
                // The deflection is 180 minus the angle between the outward directions. Straight
                // on gives 0 and is no junction; a right angle gives 90 and is one.
                if (180 - Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180 / Math.PI >= BendTurn)
                    result[kv.Key] = points[kv.Key];
            }
            return result;
        }

        /// <summary>
        /// How far along each road a junction reaches: room for the crossing road's half width
        /// and kerb plus a corner that grows as the roads meet more sharply, and for roads meeting
        /// between 25 and 90 degrees the distance across both.
        /// </summary>
        private static Dictionary<((long, long), ArenaRoad), float> Reaches(ArenaData arena,
            Dictionary<(long, long), Point3> junctions)
        {
            // Each junction's arrivals: the unit direction out along every surface segment that
            // touches it, with the road's half width.
            var arrivals = new Dictionary<(long, long), List<(ArenaRoad Road, double UnitX, double UnitZ, float Width)>>();
            foreach (var road in arena.Roads)
                for (int p = 0; p < road.Points.Count; p++)
                {
                    var key = Key(road.Points[p]);
                    if (!junctions.ContainsKey(key)) continue;
                    foreach (var (other, segment) in new[] { (p - 1, p - 1), (p + 1, p) })
                    {
                        if (other < 0 || other >= road.Points.Count) continue;
                        // Structure segments do not widen a junction.
                        if (road.Segments[segment] != RoadStructure.Surface) continue;
                        double dx = road.Points[other].X - road.Points[p].X;
                        double dz = road.Points[other].Z - road.Points[p].Z;
                        double length = Math.Sqrt(dx * dx + dz * dz);
                        if (length < 1e-6) continue;
                        if (!arrivals.TryGetValue(key, out var held))
                            arrivals[key] = held = new List<(ArenaRoad, double, double, float)>();
                        held.Add((road, dx / length, dz / length, road.Width / 2f));
                    }
                }

            var reachOf = new Dictionary<((long, long), ArenaRoad), float>();
            foreach (var kv in arrivals)
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    var (road, ux, uz, width) = kv.Value[i];
                    float held = TableReach;
                    for (int j = 0; j < kv.Value.Count; j++)
                    {
                        if (j == i) continue;
                        var (otherRoad, vx, vz, otherWidth) = kv.Value[j];
                        double cos = Math.Max(-1, Math.Min(1, ux * vx + uz * vz));
                        double angle = Math.Acos(cos);
                        // Every other road counts. The same road's other side counts only when it
                        // turns back by at least 30 degrees, so a straight through road does not
                        // widen its own reach.
                        if (otherRoad != road || angle <= Math.PI * 5 / 6)
                        {
                            // For half widths 3 and 3 at 60 degrees, corner = 30 × 11.2 × 0.0175 =
                            // 5.88, so the reach is at least 3 + 3.6 + 5.88 = 12.48.
                            double corner = Math.Max(0, 90 - angle * 180 / Math.PI) * (2f * width + 5.2f) * 0.0175;
                            held = (float)Math.Max(held,
                                Math.Min(MaxReach, otherWidth + JunctionKerb + corner));
                        }
                        if (angle >= Math.PI / 2 || angle < 25 * Math.PI / 180) continue;
                        float half = Math.Max(1f, JunctionSidewalk);
                        // Between 25 and 90 degrees, the width across both roads grows as the
                        // angle closes. The same example gives (3 + 3 + 5.2) / sin 60° ≈ 12.93,
                        // which becomes the reach.
                        double across = (width + otherWidth + 2 * half) / Math.Max(0.05, Math.Sin(angle));
                        held = (float)Math.Max(held, Math.Min(MaxReach, across));
                    }
                    var roadKey = (kv.Key, road);
                    // A road arriving from both sides keeps the larger reach.
                    reachOf[roadKey] = Math.Max(reachOf.TryGetValue(roadKey, out float known) ? known : 0, held);
                }
            return reachOf;
        }

        /// <summary>
        /// Rounds X and Z to tenths and ignores height, so (12.34, y, 5.06) keys as (123, 51).
        /// Points within rounding of each other share a key.
        /// </summary>
        private static (long, long) Key(Point3 p) => ((long)Math.Round(p.X * 10f), (long)Math.Round(p.Z * 10f));

        /// <summary>
        /// The grade each segment is allowed: the steepest grade, cut back by how sharply the
        /// road turns at either end of the segment, but never below <see cref="MinBendShare"/>
        /// of it.
        /// </summary>
        private static double[] Caps(ArenaRoad road, Dictionary<(long, long), Point3> junctions, double steepest)
        {
            int count = road.Points.Count;
            var turn = new double[count];
            for (int p = 1; p + 1 < count; p++)
            {
                // Junction points get no turn, so a bend through a junction does not cut the cap.
                if (junctions.ContainsKey(Key(road.Points[p]))) continue;
                var a = road.Points[p - 1];
                var b = road.Points[p];
                var c = road.Points[p + 1];
                double east = b.X - a.X, east2 = b.Z - a.Z;
                double south = c.X - b.X, south2 = c.Z - b.Z;
                double before = Math.Sqrt(east * east + east2 * east2);
                double after = Math.Sqrt(south * south + south2 * south2);
                // Segments shorter than TableSlack give no usable direction, so their point gets
                // no turn.
                if (before < TableSlack || after < TableSlack) continue;
                // Turn angle in radians divided by the mean length of the two segments, a turn per
                // unit of length.
                turn[p] = Math.Abs(Math.Atan2(east * south2 - east2 * south, east * south + east2 * south2))
                    / ((before + after) / 2);
            }
            var caps = new double[count - 1];
            for (int g = 0; g + 1 < count; g++)
                caps[g] = steepest * Math.Max(MinBendShare, Math.Min(1,
                    1 - road.Width / 2.0 * Math.Max(turn[g], turn[g + 1])));
            return caps;
        }

        /// <summary>
        /// A point is on the surface when either of its neighbouring segments is surface.
        /// </summary>
        private static bool OnSurface(ArenaRoad road, int point)
            => (point > 0 && road.Segments[point - 1] == RoadStructure.Surface)
            || (point < road.Segments.Count && road.Segments[point] == RoadStructure.Surface);

        /// <summary>
        /// One road's samples, every <see cref="Spacing"/> along its surface and one per
        /// structure segment, with the junction moves laid over the map's heights.
        /// </summary>
        private static Samples Sample(ArenaRoad road,
            Dictionary<(long, long), Point3> junctions, Dictionary<(long, long), int> keys,
            Dictionary<(long, long), double> nodes, Dictionary<((long, long), ArenaRoad), float> reaches,
            double[] caps)
        {
            int segs = road.Segments.Count;
            // Start and Steps map each segment to its first sample and sample count, which
            // HeightAt reads.
            var samples = new Samples { Level = new Level { Start = new int[segs], Steps = new int[segs] } };

            var along = new List<double> { 0 };
            var map = new List<double> { road.Points[0].Y };
            var x = new List<double> { road.Points[0].X };
            var z = new List<double> { road.Points[0].Z };
            // The first sample is kept so Easing never moves the road's start.
            var kept = new List<bool> { true };

            // Marks a surface junction's sample as kept and records it with its table id and
            // reach. A new key takes the next id.
            void Junction(int point, int sample)
            {
                var key = Key(road.Points[point]);
                if (!OnSurface(road, point) || !junctions.ContainsKey(key)) return;
                if (!keys.TryGetValue(key, out int id)) keys[key] = id = keys.Count;
                kept[sample] = true;
                samples.Junctions.Add((sample, id,
                    reaches.TryGetValue((key, road), out float reach) ? reach : TableReach));
            }

            var structure = new List<bool> { false };
            var capAt = new List<double>();
            Junction(0, 0);
            for (int g = 0; g < segs; g++)
            {
                var a = road.Points[g];
                var b = road.Points[g + 1];
                double length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                    + (double)(b.Z - a.Z) * (b.Z - a.Z));
                bool aerial = road.Segments[g] != RoadStructure.Surface;
                // A structure segment gets one step, so its samples are just its two end points.
                int steps = aerial ? 1 : Math.Max(1, (int)Math.Ceiling(length / Spacing));
                samples.Level.Start[g] = map.Count - 1;
                samples.Level.Steps[g] = steps;
                // Both ends of a structure segment are kept and marked structure, so Easing leaves
                // the structure at its map heights.
                if (aerial) { kept[kept.Count - 1] = structure[structure.Count - 1] = true; }
                double from = along[along.Count - 1];
                for (int p = 1; p <= steps; p++)
                {
                    along.Add(from + length * p / steps);
                    map.Add(a.Y + (b.Y - a.Y) * (double)p / steps);
                    x.Add(a.X + (b.X - a.X) * (double)p / steps);
                    z.Add(a.Z + (b.Z - a.Z) * (double)p / steps);
                    kept.Add(aerial);
                    structure.Add(aerial);
                    // One cap per gap between consecutive samples, so Caps has one entry fewer
                    // than the samples.
                    capAt.Add(caps[g]);
                }
                Junction(g + 1, map.Count - 1);
            }
            // The last sample is kept as well, fixing the road's far end.
            kept[kept.Count - 1] = true;
            samples.Along = along.ToArray();
            // Raw keeps the map heights before junction moves, so Moved measures the whole change.
            samples.Raw = map.ToArray();

            // The junction moves, carried linearly between each pair of moved nodes.
            var mid = new List<(int Sample, double Height)>();
            for (int p = 0; p <= segs; p++)
            {
                int at = p == 0 ? 0 : samples.Level.Start[p - 1] + samples.Level.Steps[p - 1];
                if (!nodes.TryGetValue(Key(road.Points[p]), out double y)) continue;
                // Moves are carried only from surface nodes and the road's two ends, which can
                // include a structure's far end.
                if (!OnSurface(road, p) && p != 0 && p != segs) continue;
                mid.Add((at, y));
            }
            for (int i = 0; i + 1 < mid.Count; i++)
            {
                var (at, a) = mid[i];
                var (to, b) = mid[i + 1];
                double span = along[to] - along[at];
                // Each move is spread linearly between consecutive moved nodes. For moves 1 and 3
                // over 10, a sample at 2.5 gains 1.5.
                for (int p = at; p <= to; p++)
                    map[p] += span > 1e-9 ? a + (b - a) * (along[p] - along[at]) / span : a;
                // The end sample of one span is also the start of the next, which adds the same
                // move again, so it is taken off here except on the last span.
                if (i + 2 < mid.Count) map[to] -= b;
            }

            samples.Map = map.ToArray();
            samples.X = x.ToArray();
            samples.Z = z.ToArray();
            samples.Kept = kept.ToArray();
            samples.Structure = structure.ToArray();
            samples.Caps = capAt.ToArray();
            return samples;
        }

        /// <summary>
        /// Eases one road's samples. Without targets, the stretches within each junction's
        /// reach are held to the table tilt instead.
        /// </summary>
        private static double[] Ease(Samples samples, double[] targets)
        {
            // Without targets, climbs marks each sample pair within a junction's reach, and Easing
            // holds those pairs to TableTilt.
            int count = samples.Map.Length;
            bool[] climbs = null;
            if (targets == null)
            {
                climbs = new bool[count];
                foreach (var (at, _, reach) in samples.Junctions)
                {
                    // Marks pairs outward from the junction sample until a sample lies beyond
                    // reach + TableSlack, in both directions.
                    for (int i = at; i + 1 < count && samples.Along[i + 1] - samples.Along[at] <= reach + TableSlack; i++)
                        climbs[i] = true;
                    for (int i = at - 1; i >= 0 && samples.Along[at] - samples.Along[i] <= reach + TableSlack; i--)
                        climbs[i] = true;
                }
            }
            return new Easing(samples.Along, samples.Map, samples.Kept, samples.Caps, climbs, targets,
                CrestRadius, SagRadius).Solve();
        }

        /// <summary>
        /// Fits each junction's table: a plane through its centre, by least squares over the
        /// first easing's heights within its reach, its tilt capped at <see cref="TableTilt"/>.
        /// </summary>
        private void Fit(List<(ArenaRoad Road, Samples Samples)> all, List<double[]> first,
            Dictionary<(long, long), Point3> junctions, Dictionary<(long, long), int> keys)
        {
            // One table per id, centred on the mean moved position of its junction keys.
            var centres = new Point3[Count(keys)];
            Centres(keys, junctions, centres);
            var sums = new double[centres.Length, 5];
            for (int c = 0; c < all.Count; c++)
            {
                var samples = all[c].Samples;
                var heights = first[c];
                foreach (var (at, id, reach) in samples.Junctions)
                {
                    var centre = centres[id];
                    // Walks outward both ways from each junction sample; with a plan the road's
                    // own reach applies, otherwise TableReach.
                    foreach (int way in new[] { 1, -1 })
                        for (int n = at + way; n >= 0 && n < heights.Length
                            && Math.Abs(samples.Along[n] - samples.Along[at]) <= (plan != null ? reach : TableReach) + TableSlack;
                            n += way)
                        {
                            // The walk stops at a structure, so bridge and tunnel heights never
                            // tilt a table.
                            if (samples.Structure[n]) break;
                            double dx = samples.X[n] - centre.X;
                            double dz = samples.Z[n] - centre.Z;
                            double dy = heights[n] - centre.Y;
                            sums[id, 0] += dx * dx;
                            sums[id, 1] += dx * dz;
                            sums[id, 2] += dz * dz;
                            sums[id, 3] += dx * dy;
                            sums[id, 4] += dz * dy;
                        }
                }
            }
            for (int r = 0; r < centres.Length; r++)
            {
                // A small ridge keeps the 2 × 2 system solvable when a table has no samples; with
                // all sums zero it gives zero grades.
                double ridge = 1e-6 * (sums[r, 0] + sums[r, 2]) + 1e-9;
                double xx = sums[r, 0] + ridge;
                double xz = sums[r, 1];
                double zz = sums[r, 2] + ridge;
                double det = xx * zz - xz * xz;
                // Cramer's rule on the normal equations for the two grades of a plane through the
                // centre.
                double gradeX = (sums[r, 3] * zz - sums[r, 4] * xz) / det;
                double gradeZ = (sums[r, 4] * xx - sums[r, 3] * xz) / det;
                double tilt = Math.Sqrt(gradeX * gradeX + gradeZ * gradeZ);
                // A tilt of 0.1 against TableTilt 0.08 scales both grades by 0.8, keeping the
                // direction.
                if (tilt > TableTilt)
                {
                    gradeX *= tilt > 0 ? TableTilt / tilt : 0;
                    gradeZ *= tilt > 0 ? TableTilt / tilt : 0;
                    TablesCapped++;
                }
                tables.Add(new Table(centres[r].X, centres[r].Z, centres[r].Y, (float)gradeX, (float)gradeZ));
            }
        }

        /// <summary>
        /// The height each sample within a junction's reach is held to: the nearest junction's
        /// table, and nothing (NaN) elsewhere.
        /// </summary>
        private double[] Targets(Samples samples)
        {
            // Every sample starts with no target and infinite distance, so the nearest junction
            // wins where reaches overlap.
            int count = samples.Map.Length;
            var targets = new double[count];
            var nearest = new double[count];
            for (int i = 0; i < count; i++)
            {
                targets[i] = double.NaN;
                nearest[i] = double.PositiveInfinity;
            }
            foreach (var (at, id, reach) in samples.Junctions)
            {
                var table = tables[id];
                foreach (int way in new[] { 1, -1 })
                    for (int m = at; m >= 0 && m < count
                        && Math.Abs(samples.Along[m] - samples.Along[at]) <= reach + TableSlack; m += way)
                    {
                        // A structure stops the walk, as in Fit.
                        if (samples.Structure[m]) break;
                        double distance = Math.Abs(samples.Along[m] - samples.Along[at]);
                        // An equal distance keeps the earlier junction's target.
                        if (distance >= nearest[m]) continue;
                        nearest[m] = distance;
                        targets[m] = table.At((float)samples.X[m], (float)samples.Z[m]);
                    }
            }
            return targets;
        }

        /// <summary>
        /// Static, so changing it affects every later build and every running Easing that reads it.
        /// </summary>
        public static float TableTilt { get; set; } = TableGrade;

        /// <summary>
        /// Profiles built by For, one per arena.
        /// </summary>
        private static readonly ConditionalWeakTable<ArenaData, StreetProfile> Made = new();

        /// <summary>
        /// Inputs a caller can fix in advance: reaches, side-by-side links, table ids per junction
        /// key, and structure grounds.
        /// </summary>
        internal sealed class Plan
        {
            /// <summary>
            /// Keeps the plan's ids for junctions that still exist and numbers the rest after them.
            /// A plan {A:0, B:1} with junctions A, C and D gives A:0, C:1 and D:2.
            /// </summary>
            public Dictionary<(long, long), int> TablesAt(Dictionary<(long, long), Point3> junctions)
            {
                var result = new Dictionary<(long, long), int>();
                foreach (var kv in Tables)
                    if (junctions.ContainsKey(kv.Key)) result[kv.Key] = kv.Value;
                int next = Count(result);
                foreach (var key in junctions.Keys)
                    if (!result.ContainsKey(key)) result[key] = next++;
                return result;
            }

            public readonly Dictionary<((long, long), ArenaRoad), float> Reaches = new();
            /// <summary>
            /// Per road, the links to side-by-side roads: a position along this road, the other
            /// road, and the matching position along it.
            /// </summary>
            public readonly Dictionary<ArenaRoad, List<(double Along, ArenaRoad Other, double At)>> Beside = new();
            public readonly Dictionary<(long, long), int> Tables = new();
            /// <summary>
            /// Each structure ground's outline, its road, and the side that names its height and
            /// its position along the road.
            /// </summary>
            public readonly List<(Point2[] Corners, ArenaRoad Road, double Side)> Surfaces = new();
        }

        /// <summary>
        /// A crossing's two node pairs with their shares, and the separation it still needs.
        /// </summary>
        private readonly struct Crossing
        {
            public readonly (long, long) U1;
            public readonly (long, long) U2;
            public readonly (long, long) L1;
            public readonly (long, long) L2;
            public readonly double ShareU;
            public readonly double ShareL;
            public readonly double Need;

            public Crossing((long, long) u1, (long, long) u2, double shareU,
                (long, long) l1, (long, long) l2, double shareL, double need)
            {
                U1 = u1;
                U2 = u2;
                ShareU = shareU;
                L1 = l1;
                L2 = l2;
                ShareL = shareL;
                Need = need;
            }

            /// <summary>
            /// Lets a Crossing be unpacked into seven variables, as Solve's foreach does.
            /// </summary>
            public void Deconstruct(out (long, long) u1, out (long, long) u2, out double shareU,
                out (long, long) l1, out (long, long) l2, out double shareL, out double need)
            {
                u1 = U1;
                u2 = U2;
                shareU = ShareU;
                l1 = L1;
                l2 = L2;
                shareL = ShareL;
                need = Need;
            }
        }

        /// <summary>
        /// A junction's table: a plane through (X, H, Z) with a grade along each axis.
        /// </summary>
        private readonly struct Table
        {
            public readonly float X;
            public readonly float Z;
            public readonly float H;
            public readonly float GradeX;
            public readonly float GradeZ;

            public Table(float x, float z, float h, float gradeX, float gradeZ)
            {
                X = x;
                Z = z;
                H = h;
                GradeX = gradeX;
                GradeZ = gradeZ;
            }

            /// <summary>
            /// Plane height at (x, z). With grades 0.05 and 0, a point 4 further along X sits 0.2
            /// above H.
            /// </summary>
            public float At(float x, float z) => H + GradeX * (x - X) + GradeZ * (z - Z);
        }

        /// <summary>
        /// A road's eased heights with, per segment, its first sample index and number of steps.
        /// </summary>
        private sealed class Level
        {
            public int[] Start;
            public int[] Steps;
            public float[] Heights;
        }

        /// <summary>
        /// One road's sampled working state, with all arrays indexed by sample, except Caps, which
        /// is indexed by the gap after each sample.
        /// </summary>
        private sealed class Samples
        {
            public Level Level;
            public double[] Along;
            /// <summary>
            /// Map heights with the junction moves added; Easing pulls toward these.
            /// </summary>
            public double[] Map;
            public double[] Raw;
            public double[] X;
            public double[] Z;
            public double[] Caps;
            /// <summary>
            /// Kept samples are fixed in Easing, and Structure samples lie on a bridge or tunnel.
            /// </summary>
            public bool[] Kept;
            public bool[] Structure;
            public readonly List<(int Sample, int Id, float Reach)> Junctions = new();
        }

        /// <summary>
        /// Eases a road's heights as close to the map as the crest and sag radii, the grade caps,
        /// the table tilts and targets and <see cref="MaxChange"/> allow, each limit a soft
        /// constraint on one to three neighbouring samples, solved by an interior-point method
        /// over a banded system.
        /// </summary>
        private sealed class Easing
        {
            /// <summary>
            /// Scale for the curve rows. At a spacing of 1.2 on both sides, back = 2 × 1.44 / (1.2
            /// × 2.4) = 1 and forward = 1, so the row reads 1, −2, 1.
            /// </summary>
            private const double Square = 1.44f;
            /// <summary>
            /// Most interior-point steps taken before returning the heights as they stand.
            /// </summary>
            private const int Rounds = 80;
            /// <summary>
            /// Stops once the mean complementarity is under this and every residual is under 1e-6.
            /// </summary>
            private const double Done = 1e-8;
            private readonly double[] map;
            private readonly double[] height;
            private readonly bool[] kept;
            private readonly int count;
            private int[] at;
            private double[] a;
            private double[] b;
            private double[] c;
            private double[] bound;
            private double[] sign;
            private double[] cost;
            private double[] weight;
            private double[] over;
            private double[] room;
            private double[] price;
            private double[] free;
            private double[] dOver;
            private double[] dRoom;
            private double[] dPrice;
            private double[] dFree;
            private double[] past;
            private double[] slack;
            private double[] p;
            private double[] q;
            private double[] rest;
            private double[] stiff;
            private double[] pull;
            private readonly double[] diagonal;
            private readonly double[] first;
            private readonly double[] second;
            private readonly double[] right;
            private readonly double[] change;
            /// <summary>
            /// Rows as added by Limit, copied into the parallel arrays after construction.
            /// </summary>
            private readonly List<(int At, double A, double B, double C, double Bound, double Sign, double Cost, double Weight)> built = new();

            /// <summary>
            /// Each limit becomes a row a·h[i−1] + b·h[i] + c·h[i+1] held on one side of a bound,
            /// with sign 1 for at most and −1 for at least.
            /// </summary>
            public Easing(double[] along, double[] map, bool[] kept, double[] caps,
                bool[] climbs, double[] targets, double crest, double sag)
            {
                this.map = map;
                this.kept = kept;
                count = map.Length;
                height = (double[])map.Clone();
                diagonal = new double[count];
                first = new double[count];
                second = new double[count];
                right = new double[count];
                change = new double[count];

                for (int i = 1; i + 1 < count; i++)
                {
                    double short_ = along[i] - along[i - 1];
                    double long_ = along[i + 1] - along[i];
                    if (short_ < TableSlack || long_ < TableSlack) continue;
                    double back = 2 * Square / (short_ * (short_ + long_));
                    double forward = 2 * Square / (long_ * (short_ + long_));
                    // Second difference within 1/sag upward and 1/crest downward. At a radius of
                    // 150 and even spacing, the bound is 1.44 / 150 = 0.0096.
                    Limit(i, back, -(back + forward), forward, Square / sag, 1, SagCost, SagWeight);
                    Limit(i, back, -(back + forward), forward, -Square / crest, -1, CrestCost, CrestWeight);
                }
                for (int i = 0; i + 1 < count; i++)
                {
                    // A cap of 0.2 over a gap of 1.2 lets neighbours differ by at most 0.24 either
                    // way.
                    double span = caps[i] * (along[i + 1] - along[i]);
                    Limit(i, 0, -1, 1, span, 1, GradeCost, GradeWeight);
                    Limit(i, 0, -1, 1, -span, -1, GradeCost, GradeWeight);
                }
                for (int i = 0; climbs != null && i + 1 < count; i++)
                    if (climbs[i])
                    {
                        double span = StreetProfile.TableTilt * (along[i + 1] - along[i]);
                        Limit(i, 0, -1, 1, span, 1, TableCost, TableWeight);
                        Limit(i, 0, -1, 1, -span, -1, TableCost, TableWeight);
                    }
                for (int i = 0; targets != null && i < count; i++)
                    if (!double.IsNaN(targets[i]))
                    {
                        // Each target becomes a band of ±TableSlack around it.
                        Limit(i, 0, 1, 0, targets[i] + TableSlack, 1, TableCost, TableWeight);
                        Limit(i, 0, 1, 0, targets[i] - TableSlack, -1, TableCost, TableWeight);
                    }
                for (int i = 0; i < count; i++)
                {
                    // Every sample stays within MaxChange of its map height.
                    Limit(i, 0, 1, 0, map[i] + MaxChange, 1, ChangeCost, ChangeWeight);
                    Limit(i, 0, 1, 0, map[i] - MaxChange, -1, ChangeCost, ChangeWeight);
                }

                int rows = built.Count;
                at = new int[rows]; a = new double[rows]; b = new double[rows]; c = new double[rows];
                bound = new double[rows]; sign = new double[rows]; cost = new double[rows]; weight = new double[rows];
                for (int r = 0; r < rows; r++) { (at[r], a[r], b[r], c[r], bound[r], sign[r], cost[r], weight[r]) = built[r]; }
            }

            /// <summary>
            /// A kept sample never moves, so its term folds into the bound at its map height. A row
            /// with every term fixed is dropped, since nothing can change it.
            /// </summary>
            private void Limit(int i, double a, double b, double c, double limit, double side,
                double price, double stiffness)
            {
                if (a != 0 && kept[i - 1]) { limit -= a * map[i - 1]; a = 0; }
                if (b != 0 && kept[i]) { limit -= b * map[i]; b = 0; }
                if (c != 0 && kept[i + 1]) { limit -= c * map[i + 1]; c = 0; }
                if (a == 0 && b == 0 && c == 0) return;
                built.Add((i, a, b, c, limit, side, price, stiffness));
            }

            /// <summary>
            /// The left side's value of a row over the given heights.
            /// </summary>
            private double Sum(int k, double[] h)
            {
                int at = this.at[k];
                return (a[k] != 0 ? a[k] * h[at - 1] : 0) + (b[k] != 0 ? b[k] * h[at] : 0)
                    + (c[k] != 0 ? c[k] * h[at + 1] : 0);
            }

            /// <summary>
            /// Solves least squares toward the map for the free samples, with each row's breach,
            /// over, paid at cost plus half weight × over squared. It is a primal-dual
            /// interior-point method; room and price are the row slack and its dual, and free is
            /// over's dual.
            /// </summary>
            public double[] Solve()
            {
                int rows = at.Length;
                bool breached = false;
                // When the map already meets every row, the copied map is returned without
                // solving.
                for (int k = 0; k < rows && !breached; k++)
                    breached = sign[k] * (Sum(k, height) - bound[k]) > 1e-9;
                if (!breached) return height;

                over = new double[rows];
                room = new double[rows];
                price = new double[rows];
                free = new double[rows];
                dOver = new double[rows];
                dRoom = new double[rows];
                dPrice = new double[rows];
                dFree = new double[rows];
                past = new double[rows];
                slack = new double[rows];
                p = new double[rows];
                q = new double[rows];
                rest = new double[rows];
                stiff = new double[rows];
                pull = new double[rows];
                for (int k = 0; k < rows; k++)
                {
                    double now = sign[k] * (Sum(k, height) - bound[k]);
                    // Each breach starts 0.01 past the current breach, so over and room both start
                    // positive.
                    over[k] = Math.Max(0, now) + 0.01;
                    room[k] = over[k] - now;
                    // Both duals start at half the marginal cost, which makes over's dual residual
                    // zero at the start.
                    price[k] = free[k] = (cost[k] + weight[k] * over[k]) / 2;
                }

                for (int round = 0; round < Rounds; round++)
                {
                    double aim = 0, gap = 0;
                    // right gathers the gradient of the objective: height minus map for each free
                    // sample, plus each row's price along its coefficients.
                    for (int i = 0; i < count; i++) right[i] = kept[i] ? 0 : height[i] - map[i];
                    for (int k = 0; k < rows; k++)
                    {
                        past[k] = sign[k] * (Sum(k, height) - bound[k]);
                        slack[k] = over[k] - past[k] - room[k];
                        Spread(k, sign[k] * price[k], right);
                        aim += price[k] * room[k] + free[k] * over[k];
                        gap = Math.Max(gap, Math.Abs(slack[k]));
                    }
                    // aim is the mean complementarity over both pairs per row, and gap is the
                    // largest residual of any kind.
                    aim /= 2 * rows;
                    for (int i = 0; i < count; i++) gap = Math.Max(gap, Math.Abs(right[i]));
                    if (aim < Done && gap < 1e-6) break;

                    // Each step aims at a tenth of the current complementarity, drawing the
                    // iterate toward the centre of the feasible region.
                    double target = 0.1 * aim;
                    for (int i = 0; i < count; i++)
                    {
                        diagonal[i] = 1;
                        first[i] = second[i] = 0;
                        right[i] = -right[i];
                    }
                    // Each row's other unknowns are eliminated, leaving a banded system in the
                    // height change alone: identity plus stiff × row rowᵀ.
                    for (int k = 0; k < rows; k++)
                    {
                        Terms(k, target);
                        Spread(k, -sign[k] * pull[k], right);
                        Stiffen(k, stiff[k]);
                    }
                    Banded();

                    // stride keeps over, room, price and free positive, stopping at 0.99 of the
                    // way to any boundary.
                    double stride = 1;
                    for (int k = 0; k < rows; k++)
                    {
                        double motion = sign[k] * Sum(k, change);
                        // Recovers each row's own changes from the motion the height change gives
                        // that row.
                        dOver[k] = (p[k] * motion + rest[k]) / (p[k] + q[k] + weight[k]);
                        dRoom[k] = dOver[k] - motion + slack[k];
                        dPrice[k] = pull[k] + stiff[k] * motion;
                        dFree[k] = (target - free[k] * over[k]) / over[k] - q[k] * dOver[k];
                        stride = Math.Min(stride, Within(over[k], dOver[k]));
                        stride = Math.Min(stride, Within(room[k], dRoom[k]));
                        stride = Math.Min(stride, Within(price[k], dPrice[k]));
                        stride = Math.Min(stride, Within(free[k], dFree[k]));
                    }
                    bool clean = true;
                    for (int i = 0; i < count && clean; i++)
                        clean = !double.IsNaN(change[i]) && !double.IsInfinity(change[i]);
                    // A broken step stops the solve and returns the heights reached so far.
                    if (!clean || double.IsNaN(stride)) break;

                    for (int i = 0; i < count; i++)
                        if (!kept[i]) height[i] += stride * change[i];
                    for (int k = 0; k < rows; k++)
                    {
                        over[k] += stride * dOver[k];
                        room[k] += stride * dRoom[k];
                        price[k] += stride * dPrice[k];
                        free[k] += stride * dFree[k];
                    }
                }
                return height;
            }

            /// <summary>
            /// A falling value may take 0.99 of its distance to zero; a rising one allows a full
            /// step.
            /// </summary>
            private static double Within(double value, double delta) => delta < 0 ? -0.99 * value / delta : 1;

            /// <summary>
            /// Condenses one row: p and q are the dual-over-primal ratios of its two pairs, stiff
            /// is its weight in the banded matrix, and pull is its share of the right side.
            /// </summary>
            private void Terms(int k, double target)
            {
                p[k] = price[k] / room[k];
                q[k] = free[k] / over[k];
                double ambiguity = weight[k];
                double motion = cost[k] + ambiguity * over[k] - price[k] - free[k];
                double needed = target - price[k] * room[k];
                double freeSpace = target - free[k] * over[k];
                rest[k] = needed / room[k] - p[k] * slack[k] + freeSpace / over[k] - motion;
                stiff[k] = p[k] * (q[k] + ambiguity) / (p[k] + q[k] + ambiguity);
                pull[k] = needed / room[k] - p[k] * slack[k] - p[k] * rest[k] / (p[k] + q[k] + ambiguity);
            }

            /// <summary>
            /// Adds amount times each present coefficient onto the samples the row touches.
            /// </summary>
            private void Spread(int k, double amount, double[] into)
            {
                int at = this.at[k];
                if (a[k] != 0) into[at - 1] += a[k] * amount;
                if (b[k] != 0) into[at] += b[k] * amount;
                if (c[k] != 0) into[at + 1] += c[k] * amount;
            }

            /// <summary>
            /// Adds stiff × row rowᵀ into the diagonal and the first two bands, so the matrix stays
            /// symmetric with bandwidth 2.
            /// </summary>
            private void Stiffen(int k, double stiff)
            {
                int i = at[k];
                double u = a[k], v = b[k], w = c[k];
                if (u != 0)
                {
                    diagonal[i - 1] += stiff * u * u;
                    if (v != 0) first[i - 1] += stiff * u * v;
                    if (w != 0) second[i - 1] += stiff * u * w;
                }
                if (v != 0)
                {
                    diagonal[i] += stiff * v * v;
                    if (w != 0) first[i] += stiff * v * w;
                }
                if (w != 0) diagonal[i + 1] += stiff * w * w;
            }

            /// <summary>
            /// Cholesky factorisation of the pentadiagonal matrix in place, followed by forward and
            /// back substitution, leaving the height change in change. The 1e-300 floor keeps a
            /// square root from going negative or zero.
            /// </summary>
            private void Banded()
            {
                for (int i = 0; i < count; i++)
                {
                    double base_ = diagonal[i] - (i >= 1 ? first[i - 1] * first[i - 1] : 0)
                        - (i >= 2 ? second[i - 2] * second[i - 2] : 0);
                    diagonal[i] = Math.Sqrt(Math.Max(base_, 1e-300));
                    if (i + 1 < count) first[i] = (first[i] - (i >= 1 ? second[i - 1] * first[i - 1] : 0)) / diagonal[i];
                    if (i + 2 < count) second[i] = second[i] / diagonal[i];
                }
                for (int i = 0; i < count; i++)
                    change[i] = (right[i] - (i >= 1 ? first[i - 1] * change[i - 1] : 0)
                        - (i >= 2 ? second[i - 2] * change[i - 2] : 0)) / diagonal[i];
                for (int i = count - 1; i >= 0; i--)
                    change[i] = (change[i] - (i + 1 < count ? first[i] * change[i + 1] : 0)
                        - (i + 2 < count ? second[i] * change[i + 2] : 0)) / diagonal[i];
            }
        }
    }
