/*
 * Builds the on-grade road surface and its per-point queries: stone and position data for paint,
 * stop-line sides at signalled or stop-controlled ends, a 16 m grid of link segments and junction
 * areas, and the asphalt, sidewalk, island and pocket polygons, done in Clipper2 integer
 * coordinates scaled by Scale. PaintIndex fills the grid that Overlaid, Locate and JunctionAt
 * read, so it has to run before them. ForChunks builds chunks in parallel, sending counters and
 * outputs through a ChunkTally while one is set, then merges them in cell order. Gather collects
 * street strips, junction patches and island rings; LayRings then removes cuttings and lays the
 * rings as sidewalk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Clipper2Lib;

namespace Cyviro.World
{
    public sealed partial class RoadMesh
    {
        /// <summary>
        /// A negative owner names junction -1 - owner (owner -3 reads junction 2), and a
        /// non-negative owner names a link. Sett gives 4, Paving 3 and any other surface 0.
        /// </summary>
        float StoneMark(int owner) => owner < 0 ? network.Junctions[-1 - owner].Surface == RoadSurface.Sett ? 4
            : network.Junctions[-1 - owner].Surface == RoadSurface.Paving ? 3 : 0
            : network.Links[owner].Surface == RoadSurface.Sett ? 4
            : network.Links[owner].Surface == RoadSurface.Paving ? 3 : 0;

        ((float, float, float, float), (float, float, float, float)) StonePaint(Point3 v, int owner, float stones)
        {
            // At a junction the first tuple holds the vertex offset from the junction centre with
            // fixed 20 and 1, and the second holds stones with a fixed 99.
            if (owner < 0)
            {
                var junction = network.Junctions[-1 - owner];
                return (((float)(v.X - junction.X), (float)(v.Z - junction.Z), 20f, 1f), (stones, 99f, 0f, 1f));
            }
            var link = network.Links[owner];
            // Heading is sampled at along clamped into [0, Length], so vertices beyond the line's
            // ends take the end heading.
            Project(link, v.X, v.Z, out var along, out var by);
            var t = RoadNetwork.Heading(link.Line, Math.Max(0, Math.Min(link.Length, along)));
            // Link layout: across, along, width and 0, then stones, the distance to the nearer
            // junction end capped to 0..99, and the two heading components.
            return (((float)by, (float)along, (float)link.Width, 0f),
                (stones, (float)Math.Max(0, Math.Min(ToJunction(link, along), 99)), (float)t.Item1, (float)t.Item2));
        }

        /// <summary>
        /// Roundabouts give 1, boulevards 2 plus their Median, and any other link 0.
        /// </summary>
        static float Ring(RoadNetwork.Link link) => link.Kind == "roundabout" ? 1
            : link.Boulevard ? 2 + link.Median : 0;

        /// <summary>
        /// Returns the first arm whose road body covers the point, or null when none does.
        /// </summary>
        RoadNetwork.Arm ArmUnder(RoadNetwork.JunctionArea area, double x, double z)
        {
            foreach (var arm in area.Arms)
            {
                var link = arm.Link;
                Project(link, x, z, out var along, out var across);
                // ToJunction is 0 inside the cut at a junction end, so points lying in the
                // junction's own patch are skipped for this arm.
                if (ToJunction(link, along) <= 0) continue;
                // A positive across is tested against HalfRight and a negative one against
                // HalfLeft, and both use the profile's width at that distance along.
                if (Math.Abs(across) <= Profile(across >= 0 ? link.HalfRight : link.HalfLeft, along)) return arm;
            }
            return null;
        }

        // Project a point onto a link's line: the distance along it and the
        // signed distance across it at the nearest segment, whose distance
        // is returned.
        static double Project(RoadNetwork.Link link, double x, double z, out double along, out double across)
        {
            // With fewer than two points the loop never runs, so the result is double.MaxValue
            // with along and across both 0.
            along = across = 0;
            var best = double.MaxValue;
            var walked = 0.0;
            for (var i = 0; i + 1 < link.Line.Count; i++)
            {
                var a = link.Line[i]; var b = link.Line[i + 1];
                var d = RoadNetwork.Distance(x, z, a.X, a.Z, b.X, b.Z, out var frac);
                var dx = b.X - a.X; var dz = b.Z - a.Z;
                var length = Math.Sqrt(dx * dx + dz * dz);
                // The strict < keeps the earlier segment on ties, so a point equally near two
                // segments measures along the first.
                if (d < best)
                {
                    best = d;
                    along = walked + frac * length;
                    // The 2D cross product divided by the length gives the signed offset: on
                    // segment (0,0)-(10,0), point (3,2) gives (3·0 − 2·10)/10 = −2. A zero-length
                    // segment gives 0.
                    across = length < 1e-9 ? 0 : ((x - a.X) * dz - (z - a.Z) * dx) / length;
                }
                walked += length;
            }
            return best;
        }

        float StopSide(RoadNetwork.Link link, double along)
        {
            // Each link's pair (From end controlled, To end controlled) is worked out once and
            // cached in stops.
            if (!stops.TryGetValue(link, out var controlled))
                stops[link] = controlled = (Controlled(link, true), Controlled(link, false));
            var toFrom = along - link.CutFrom;
            var toTo = link.Length - link.CutTo - along;
            // The end nearer to the point, measured from its cut, decides; a tie goes to the To
            // end.
            if (toTo <= toFrom)
                return controlled.Item2 && toTo <= 30 ? 1 : 0;
            return controlled.Item1 && toFrom <= 30 ? -1 : 0;
        }

        bool Controlled(RoadNetwork.Link link, bool atFrom)
        {
            // Only on-grade links in a world with an arena can have a controlled end.
            if (arena == null || link.Layer != 0) return false;
            var node = atFrom ? link.From : link.To;
            Junction at = null;
            var best = 225.0;                    // 15 m
            foreach (var junction in JunctionPlan.For(arena))
            {
                var dx = junction.At.X - node.X;
                var dz = junction.At.Z - node.Z;
                // Squared distances are compared, so only a junction within 15 m of the node is
                // taken, the nearest of those.
                if (dx * dx + dz * dz < best) { best = dx * dx + dz * dz; at = junction; }
            }
            if (at == null) return false;
            // The probe point sits 8 m past the cut, capped at half the length: with CutFrom 5 and
            // Length 40 it is min(13, 20) = 13 m in from From.
            var offset = (float)Math.Min(8 + (atFrom ? link.CutFrom : link.CutTo), link.Length / 2);
            var (px, pz) = RoadNetwork.PointAlong(link.Line, atFrom ? offset : link.Length - offset);
            var arm = JunctionPlan.ArmTowards(at, (float)px, (float)pz);
            // The arm facing the probe must belong to one of this link's source roads and carry a
            // signal or stop rule.
            return arm != null && link.Sources.Contains(arm.Road)
                && (arm.Rule == ArmRule.Signal || arm.Rule == ArmRule.Stop);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so every *_link kind counts, and any other link only
        /// when both ends are junctions and under 12 m remain between its cuts.
        /// </summary>
        static bool Short(RoadNetwork.Link link)
            => link.Kind.EndsWith("_link") || link.From.Junction != null && link.To.Junction != null
                && link.Length - link.CutFrom - link.CutTo < 12;

        // Whether another link on the same layer covers the point.
        bool Overlaid(int owner, double x, double z)
        {
            // Only segments bucketed into the point's cell are tested, so a point in an unindexed
            // cell is never overlaid.
            if (!paintLinks.TryGetValue(((int)Math.Floor(x / 16), (int)Math.Floor(z / 16)), out var links)) return false;
            var mine = network.Links[owner];
            foreach (var (l, p, walked) in links)
            {
                if (l == owner) continue;
                var other = network.Links[l];
                if (other.Layer != mine.Layer) continue;
                var a = other.Line[p]; var b = other.Line[p + 1];
                var dist = RoadNetwork.Distance(x, z, a.X, a.Z, b.X, b.Z, out var frac);
                var dx = b.X - a.X; var dz = b.Z - a.Z;
                var length = Math.Sqrt(dx * dx + dz * dz);
                var toHere = walked + frac * length;
                // Points that project into the other link's cut zones are not counted, because the
                // junction patch covers them instead.
                if (toHere < other.CutFrom || toHere > other.Length - other.CutTo) continue;
                var left = length > 1e-9 && ((x - a.X) * dz - (z - a.Z) * dx) / length >= 0;
                // Inside means more than 0.5 m within the other link's edge on the point's side,
                // so points sharing an edge do not count as overlaid.
                if (dist < Profile(left ? other.HalfRight : other.HalfLeft, toHere) - 0.5) return true;
            }
            return false;
        }

        /// <summary>
        /// Distance from the point to the nearer junction end, measured from that end's cut and
        /// clamped at 0. With no junction at either end it stays double.MaxValue.
        /// </summary>
        static double ToJunction(RoadNetwork.Link link, double along)
        {
            var near = double.MaxValue;
            if (link.From.Junction != null) near = Math.Min(near, along - link.CutFrom);
            if (link.To.Junction != null) near = Math.Min(near, link.Length - link.CutTo - along);
            return Math.Max(0, near);
        }

        // Buckets the links' segments and the junction areas into 16 m cells.
        void PaintIndex()
        {
            // linkIndex maps each link back to its position in network.Links, Inside links
            // included.
            paintLinks = new Dictionary<(int, int), List<(int, int, double)>>();
            paintJunctions = new Dictionary<(int, int), List<RoadNetwork.JunctionArea>>();
            linkIndex = new Dictionary<RoadNetwork.Link, int>();
            for (var i = 0; i < network.Links.Count; i++) linkIndex[network.Links[i]] = i;
            for (var l = 0; l < network.Links.Count; l++)
            {
                var link = network.Links[l];
                // Inside links get no grid entries, so Overlaid and Locate never find them.
                if (link.Inside) continue;
                // Each segment is bucketed with its bounding box grown by half the width plus 8 m.
                // A segment (10,5)-(30,5) of width 8 has a reach of 12 and spans x −2..42 and z
                // −7..17, which is cells −1..2 by −1..1, twelve cells.
                var reach = link.Width / 2 + 8;
                var walked = 0.0;
                for (var p = 0; p + 1 < link.Line.Count; p++)
                {
                    var a = link.Line[p]; var b = link.Line[p + 1];
                    foreach (var cell in Cells(Math.Min(a.X, b.X) - reach, Math.Min(a.Z, b.Z) - reach,
                        Math.Max(a.X, b.X) + reach, Math.Max(a.Z, b.Z) + reach))
                    {
                        if (!paintLinks.TryGetValue(cell, out var list))
                            paintLinks[cell] = list = new List<(int, int, double)>();
                        // Each entry stores the link index, the segment's start point index and
                        // the length walked before that segment, which Overlaid adds its fraction
                        // to.
                        list.Add((l, p, walked));
                    }
                    walked += RoadNetwork.Flat(a, b);
                }
            }
            foreach (var area in network.Junctions)
            {
                var minX = double.MaxValue; var minZ = double.MaxValue;
                var maxX = double.MinValue; var maxZ = double.MinValue;
                foreach (var part in area.Parts)
                    foreach (var point in part)
                    {
                        minX = Math.Min(minX, point.X); minZ = Math.Min(minZ, point.Z);
                        maxX = Math.Max(maxX, point.X); maxZ = Math.Max(maxZ, point.Z);
                    }
                // Junction areas are bucketed by the bounding box of all their part points, grown
                // by 3.6 m.
                var margin = 3.6f;
                foreach (var cell in Cells(minX - margin, minZ - margin, maxX + margin, maxZ + margin))
                {
                    if (!paintJunctions.TryGetValue(cell, out var list))
                        paintJunctions[cell] = list = new List<RoadNetwork.JunctionArea>();
                    list.Add(area);
                }
            }
        }

        static IEnumerable<(int, int)> Cells(double x0, double z0, double x1, double z1)
        {
            // Floor rounds negative coordinates down, so x = −1 falls in cell −1 rather than 0;
            // both ends are inclusive.
            for (var cx = (int)Math.Floor(x0 / 16); cx <= (int)Math.Floor(x1 / 16); cx++)
                for (var cz = (int)Math.Floor(z0 / 16); cz <= (int)Math.Floor(z1 / 16); cz++)
                    yield return (cx, cz);
        }

        // The nearest link in the point's cell, on grade or (under) off it.
        bool Locate(double x, double z, bool under, out int link)
        {
            // The link is left as Nobody and false is returned when the cell holds no matching
            // segment.
            link = Nobody;
            if (!paintLinks.TryGetValue(((int)Math.Floor(x / 16), (int)Math.Floor(z / 16)), out var links)) return false;
            var best = double.MaxValue;
            foreach (var (l, p, _) in links)
            {
                var other = network.Links[l];
                // This reads as (Layer != 0) != under, so a segment is kept only when its layer
                // being off grade matches under.
                if (other.Layer != 0 != under) continue;
                var a = other.Line[p]; var b = other.Line[p + 1];
                var dist = RoadNetwork.Distance(x, z, a.X, a.Z, b.X, b.Z, out _);
                if (dist < best) { best = dist; link = l; }
            }
            return link != Nobody;
        }

        RoadNetwork.JunctionArea JunctionAt(double x, double z, double slack)
        {
            if (!paintJunctions.TryGetValue(((int)Math.Floor(x / 16), (int)Math.Floor(z / 16)), out var areas)) return null;
            var point = new Point2((float)x, (float)z);
            foreach (var area in areas)
                if (slack > 0 ? area.Holds(point, slack) : area.Contains(point)) return area;
            return null;
        }

        /// <summary>
        /// While tally is set, this and the counters below read and write that chunk's ChunkTally;
        /// otherwise they use the matching *Own fields.
        /// </summary>
        List<(Paths64, int)> here
        {
            get { var t = tally; return t == null ? hereOwn : t.Here; }
            set { var t = tally; if (t != null) t.Here = value; else hereOwn = value; }
        }
        int slivers { get { var t = tally; return t == null ? sliversOwn : t.Slivers; } set { var t = tally; if (t != null) t.Slivers = value; else sliversOwn = value; } }
        int failed { get { var t = tally; return t == null ? failedOwn : t.Failed; } set { var t = tally; if (t != null) t.Failed = value; else failedOwn = value; } }
        int dropped { get { var t = tally; return t == null ? droppedOwn : t.Dropped; } set { var t = tally; if (t != null) t.Dropped = value; else droppedOwn = value; } }
        double filled { get { var t = tally; return t == null ? filledOwn : t.Filled; } set { var t = tally; if (t != null) t.Filled = value; else filledOwn = value; } }
        double walled { get { var t = tally; return t == null ? walledOwn : t.Walled; } set { var t = tally; if (t != null) t.Walled = value; else walledOwn = value; } }
        double kerbLength { get { var t = tally; return t == null ? kerbOwn : t.Kerb; } set { var t = tally; if (t != null) t.Kerb = value; else kerbOwn = value; } }
        double underPlan { get { var t = tally; return t == null ? underPlanOwn : t.UnderPlan; } set { var t = tally; if (t != null) t.UnderPlan = value; else underPlanOwn = value; } }
        double cuttingWalls { get { var t = tally; return t == null ? cuttingWallsOwn : t.CuttingWalls; } set { var t = tally; if (t != null) t.CuttingWalls = value; else cuttingWallsOwn = value; } }

        /// <summary>
        /// The sliver point goes to the chunk's list while a tally is set, and straight to Slivers
        /// otherwise.
        /// </summary>
        void NoteSliver(Point2 at) { slivers++; (tally != null ? tally.SliverAt : Slivers).Add(at); }
        void Unlevel(Point2 at) { (tally != null ? tally.Unlevelled : Unlevelled).Add(at); }
        /// <summary>
        /// Inside a chunk the result only marks the tally; ForChunks later calls this again without
        /// a tally to store it in roads and walks under the cell.
        /// </summary>
        void Paved(int cx, int cz, Paths64 road, Paths64 walk)
        {
            if (tally != null) { tally.Paved = true; tally.Road = road; tally.Walk = walk; }
            else { roads[(cx, cz)] = road; walks[(cx, cz)] = walk; }
        }

        void ForChunks(List<(int cx, int cz)> cells, Func<int, int, ChunkMesh> make,
            Action<ChunkMesh> made, bool keepUnlevelled, Action<int> progress)
        {
            // Houses and network.Prepare run once, before any parallel work starts.
            if (cutForHouses) Houses();
            network.Prepare();
            var makes = new ChunkMesh[cells.Count];
            var tallies = new ChunkTally[cells.Count];
            var done = 0;
            Parallel.For(0, cells.Count, new ParallelOptions { MaxDegreeOfParallelism = Threads }, k =>
            {
                // tally is set only around make and cleared in finally even if make throws, so the
                // counters outside the loop go back to the *Own fields.
                tally = new ChunkTally();
                try { makes[k] = make(cells[k].cx, cells[k].cz); tallies[k] = tally; }
                finally { tally = null; }
                // The count passed to progress comes from Interlocked.Increment, so each call gets
                // a distinct number of completed chunks, though the calls can arrive out of order.
                progress?.Invoke(Interlocked.Increment(ref done));
            });
            // Merging runs serially in cell order after the parallel loop, so totals, sliver lists
            // and the order of made calls do not depend on scheduling.
            for (var k = 0; k < cells.Count; k++)
            {
                var t = tallies[k];
                sliversOwn += t.Slivers; failedOwn += t.Failed; droppedOwn += t.Dropped;
                filledOwn += t.Filled; walledOwn += t.Walled; kerbOwn += t.Kerb;
                underPlanOwn += t.UnderPlan; cuttingWallsOwn += t.CuttingWalls;
                Slivers.AddRange(t.SliverAt);
                // Unlevelled points from chunks are kept only when keepUnlevelled is set.
                if (keepUnlevelled) Unlevelled.AddRange(t.Unlevelled);
                if (t.Paved) Paved(cells[k].cx, cells[k].cz, t.Road, t.Walk);
                if (makes[k] != null) made(makes[k]);
            }
        }

        // Asphalt and sidewalk strips of the streets on grade, then each
        // junction's patches and the islands and pockets around them.
        void Gather()
        {
            for (var l = 0; l < network.Links.Count; l++)
            {
                var link = network.Links[l];
                if (link.Inside || link.Layer != 0) continue;
                var sidewalks = StreetGround.HasSidewalks(link.Kind);
                foreach (var (from, to) in OnGroundLess(link, OnGround(link)))
                {
                    // Ranges under 5 cm are skipped.
                    if (to - from < 0.05) continue;
                    var frames = Frames(link, from, to);
                    // The asphalt runs from −HalfRight to +HalfLeft and is owned by link index l;
                    // the sidewalks sit just outside each edge.
                    AddAsphalt(Strip(frames,
                        f => -Profile(link.HalfRight, f.Item1),
                        f => Profile(link.HalfLeft, f.Item1)), l);
                    if (!sidewalks) continue;
                    Add(sidewalk, Strip(frames,
                        f => Profile(link.HalfLeft, f.Item1),
                        f => Profile(link.HalfLeft, f.Item1) + Profile(link.SideLeft, f.Item1)));
                    Add(sidewalk, Strip(frames,
                        f => -Profile(link.HalfRight, f.Item1) - Profile(link.SideRight, f.Item1),
                        f => -Profile(link.HalfRight, f.Item1)));
                }
            }
            JoinThrough();
            for (var i = 0; i < network.Junctions.Count; i++)
            {
                var area = network.Junctions[i];
                // Only junctions with at least one on-grade arm are paved.
                if (!area.Arms.Exists(arm => arm.Link.Layer == 0)) continue;
                var parts = new Paths64();
                foreach (var part in area.Parts)
                {
                    var path = new Path64(part.Length);
                    foreach (var point in part)
                        path.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));
                    // Each part is reoriented to positive winding before the union so that NonZero
                    // filling treats every part as solid.
                    if (!Clipper.IsPositive(path)) path = Clipper.ReversePath(path);
                    parts.Add(path);
                    // Junction asphalt owners follow the links: junction i is tagged Links.Count +
                    // i.
                    if (!area.Swept) AddAsphalt(path, network.Links.Count + i);
                }
                var core = Clipper.Union(parts, FillRule.NonZero);
                foreach (var path in core)
                    if (area.Swept ? Clipper.IsPositive(path) : !Clipper.IsPositive(path))
                        AddAsphalt(area.Swept ? path : Clipper.ReversePath(path), network.Links.Count + i);
                if (!area.Arms.Exists(arm => StreetGround.HasSidewalks(arm.Link.Kind))) continue;

                var outer = new Paths64();
                foreach (var path in core)
                    if (Clipper.IsPositive(path)) outer.Add(path);
                // The kerb band reaches 2.6 m out from the paving; growing by 3 m and shrinking
                // back closes gaps and notches narrower than about 6 m.
                var kerb = Clipper.InflatePaths(outer, 2.6f * Scale, JoinType.Round, EndType.Polygon);
                var close = 3 * Scale;
                kerb = Clipper.InflatePaths(Clipper.InflatePaths(kerb, close, JoinType.Round, EndType.Polygon),
                    -close, JoinType.Round, EndType.Polygon);
                var mouths = Mouths(area);
                var paved = new Paths64();
                foreach (var (path, _, _) in mouths) paved.Add(path);
                paved.AddRange(outer);
                // Islands are kerb ground not covered by mouths or paving, kept when positive, not
                // thin and at least 3 m².
                var islands = Clipper.Difference(kerb, Clipper.Union(paved, FillRule.NonZero), FillRule.NonZero);
                foreach (var path in islands)
                    if (Clipper.IsPositive(path) && !Thin(path)
                        && Math.Abs(Clipper.Area(path)) / (Scale * Scale) >= 3)
                        ringOf.Add((path, i, DeadEnd(path, mouths)));

                // Pockets shut in between the islands and the paving.
                var shut = 6 * Scale;
                // Closing the islands by 6 m finds the gaps between them; subtracting islands and
                // paving leaves pockets, kept between 3 m² and PocketMost.
                var closed = Clipper.InflatePaths(Clipper.InflatePaths(islands, shut, JoinType.Round, EndType.Polygon),
                    -shut, JoinType.Round, EndType.Polygon);
                var taken = new Paths64(islands);
                taken.AddRange(paved);
                foreach (var path in Clipper.Difference(closed, Clipper.Union(taken, FillRule.NonZero), FillRule.NonZero))
                {
                    if (!Clipper.IsPositive(path) || Thin(path)) continue;
                    var size = Math.Abs(Clipper.Area(path)) / (Scale * Scale);
                    if (size >= 3 && size <= PocketMost)
                        ringOf.Add((path, i, DeadEnd(path, mouths)));
                }
            }
            Raise();
        }

        void LayRings()
        {
            // Nothing is done, and Unpave is not called, when there are no rings of either kind.
            if (rings.Count + ringOf.Count == 0) return;
            var cuttings = new Paths64();
            foreach (var (path, _) in this.cuttings) cuttings.Add(path);
            var dug = Clipper.Union(cuttings, FillRule.NonZero);
            // Without cuttings the rings are copied as they are; otherwise dug ground is cut out
            // of them.
            var ringsIn = cuttings.Count == 0 ? new Paths64(rings) : Clipper.Difference(rings, dug, FillRule.NonZero);
            ringsIn.AddRange(JunctionRings(dug));
            foreach (var path in Despiked(ringsIn))
            {
                if (!Clipper.IsPositive(path) || Thin(path)
                    || Math.Abs(Clipper.Area(path)) / (Scale * Scale) < 3) continue;
                Add(sidewalk, path);
                ringPieces.Add(path);
            }
            // Unpave gets every ring piece, including those too thin or small to be laid as
            // sidewalk.
            Unpave(ringsIn);
        }

        // Each street mouth at a junction, followed through plain two-way
        // nodes for the mouth's run.
        System.Collections.Generic.List<(Path64 path, bool ground, bool half)> Mouths(RoadNetwork.JunctionArea area)
        {
            var all = new System.Collections.Generic.List<(Path64, bool, bool)>();
            foreach (var node in area.Nodes)
                foreach (var end in node.Ends)
                {
                    var link = end.Link;
                    if (link.Inside) continue;
                    var arm = network.ArmOf(link, end.AtStart);
                    // A mouth counts as ground when its link is on grade, has sidewalks and has an
                    // arm that does not leave the surface at this end. Other mouths are widened by
                    // 2.7 m on each side.
                    var ground = link.Layer == 0 && StreetGround.HasSidewalks(link.Kind) && arm != null && !LeavesGround(arm);
                    var extra = ground ? 0 : 2.7f;
                    var half = ground || link.Layer == 0 && Unmarked(link.Kind);
                    // The run covers the arm's cut plus MouthRun. With a run of 20 on a 12 m link,
                    // the first strip takes 12 m and the remaining 8 continue onto the next link.
                    var run = (arm != null ? arm.Cut : 0) + MouthRun;
                    var at = end.AtStart;
                    for (var step = 0; step < 4 && run >= 0.5; step++)
                    {
                        var span = Math.Min(link.Length, run);
                        var frames = Frames(link, at ? 0 : link.Length - span, at ? span : link.Length);
                        all.Add((Strip(frames,
                            f => -Half(link.HalfRight, link, f.Item1) - extra,
                            f => Half(link.HalfLeft, link, f.Item1) + extra), ground, half));
                        run -= span;
                        var next = at ? link.To : link.From;
                        // Following stops after four strips, under 0.5 m of run, at a junction, or
                        // at a node that does not join exactly two ends.
                        if (run < 0.5 || next.Junction != null || next.Ends.Count != 2) break;
                        var across = next.Ends[0].Link == link ? next.Ends[1] : next.Ends[0];
                        if (across.Link == link || across.Link.Inside || across.Link.Layer != link.Layer) break;
                        // The next strip starts from the end of the following link that touches
                        // the shared node.
                        link = across.Link; at = across.AtStart;
                    }
                }
            return all;
        }

        /// <summary>
        /// A link without this profile uses half its width.
        /// </summary>
        static double Half(float[] profile, RoadNetwork.Link link, double along)
            => profile != null ? Profile(profile, along) : link.Width / 2.0;

        bool LeavesGround(RoadNetwork.Arm arm)
        {
            var link = arm.Link;
            // An end whose first or last segment is not a surface segment leaves the ground.
            if (link.Segments[arm.AtStart ? 0 : link.Segments.Count - 1] != RoadStructure.Surface) return true;
            var ramp = RampOf(link);
            // Otherwise the end leaves the ground only when the link's ramp reaches within 1 cm of
            // that end.
            return ramp is { } r && (arm.AtStart ? r.Item1 <= 0.01 : r.Item2 >= link.Length - 0.01);
        }
    }
}
