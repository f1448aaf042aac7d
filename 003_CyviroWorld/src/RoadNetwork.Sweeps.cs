/*
 * Gives street and junction surfaces their heights, measures how well those heights fit, rebuilds
 * merged junction outlines from the turns traffic may make, and assigns paving surfaces.
 * JunctionAt starts from a junction's table height and blends in each arm's own street level; Lean
 * adds the table's sideways tilt to a link near its ends. MeasureLevels samples both and writes
 * counts and worst values into Gates and Report. ReadIslands fills islandWays, which Sweep reads
 * when it cuts islands out of a swept outline, so islands are only removed if ReadIslands ran
 * first. Sweep replaces a junction's Parts and Holes outright, and Pave sets link and junction
 * surfaces.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World
{
    public sealed partial class RoadNetwork
    {
        private void Index()
        {
            // Runs once; a non-null segmentCells marks the lookups as already built.
            if (segmentCells is not null) return;

            segmentCells = SegmentGrid();
            // cellsAround only grows: it is the most 16-unit cells that any link's half width plus
            // 0.1 spans, rounded up. A 20-wide link gives 10.1/16 = 0.63, so 1; a 40-wide link
            // gives 20.1/16 = 1.26, so 2.
            foreach (var link in Links) cellsAround = Math.Max(cellsAround, (int)Math.Ceiling((link.Width / 2f + 0.1) / 16));

            junctionCells = [];
            foreach (var area in Junctions)
            {
                foreach (var part in area.Parts)
                {
                    var (x0, z0, x1, z1) = Bounds(part);
                    // Every cell overlapped by the part's bounding box gets the junction, so a
                    // lookup can return junctions whose actual outline does not reach the point.
                    for (var cx = CellOf(x0); cx <= CellOf(x1); cx++)
                        for (var cz = CellOf(z0); cz <= CellOf(z1); cz++)
                        {
                            if (!junctionCells.TryGetValue((cx, cz), out var list)) junctionCells[(cx, cz)] = list = [];
                            // A junction whose several parts share a cell is listed there once.
                            if (!list.Contains(area)) list.Add(area);
                        }
                }
            }
        }

        public float JunctionAt(JunctionArea area, double x, double z)
        {
            var rest = TableAt(area, x, z);

            var count = area.Arms.Count;
            // The scratch arrays are shared fields. They are reallocated only when a junction has
            // more arms than they hold, at twice the needed size, so later calls reuse them.
            if (rises is null || rises.Length < count)
            {
                double[] a = new double[count * 2], b = new double[count * 2], c = new double[count * 2], d = new double[count * 2];
                (rises, weighs, inside, turns) = (a, b, c, d);
            }

            var block = 1.0;
            for (var i = 0; i < count; i++)
            {
                var arm = area.Arms[i];
                // Reset every arm so values left by an earlier call never count; the other arrays
                // are only read where weighs is positive.
                weighs[i] = 0;
                // An arm with no stretch between Core and Cut adds no rise.
                if (arm.Cut - arm.Core < 0.001) continue;

                var on = OnArm(arm, x, z);
                var pxf = arm.Node.X; var pzf = arm.Node.Z;
                var dx = x - pxf; var dz = z - pzf;
                // The distance from the junction node is taken as the larger of the distance along
                // the link from this end and the straight projection onto the arm's heading.
                var along = Math.Max(arm.AtStart ? on.along : arm.Link.Length - on.along,
                    dx * arm.X + dz * arm.Z);
                var away = Math.Sqrt((x - on.x) * (x - on.x) + (z - on.z) * (z - on.z));
                // Within Ease of the node the point belongs to the table alone.
                if (along <= arm.Ease) continue;

                // back is how far the point lies beyond the road's half width plus 2.6; it is
                // negative on the road itself.
                var back = away - arm.Half - 2.6f;
                // wide shrinks as back grows relative to the arm's Spread; an arm whose wide is
                // not positive is skipped.
                var wide = 1 - StreetProfile.Smooth((float)(back / arm.Spread)); if (wide <= 0) continue;

                // turn ramps the arm's influence in as along goes from Ease to Cut.
                var turn = StreetProfile.Smooth((float)((along - arm.Ease) / (arm.Cut - arm.Ease)));
                inside[i] = 1 - StreetProfile.Smooth((float)(back / 2));
                weighs[i] = wide * turn;
                turns[i] = turn;
                // The rise is the street's own level at its nearest point minus the table there,
                // so adding it lifts the table to meet the street.
                rises[i] = LevelAt(arm.Link, on.along) - TableAt(area, on.x, on.z);
                // block is the product of 1 minus inside times turn over all arms: how much of the
                // point no arm's road claims.
                block *= 1 - inside[i] * turn;
            }

            double num = 0, den = 0;
            for (var i = 0; i < count; i++)
            {
                if (weighs[i] <= 0) continue;
                // Dividing block by this arm's own factor leaves only what the other arms block;
                // the 1e-6 floor keeps the division finite.
                var rest2 = Math.Max(1e-6, 1 - inside[i] * turns[i]);
                // An arm counts fully inside its own road, and beside it only as far as the other
                // arms leave the point unclaimed.
                var visible = Math.Min(1, inside[i] + (1 - inside[i]) * (block / rest2));
                var w = weighs[i] * visible;
                num += w * rises[i];
                den += w;
            }

            // den is clamped to at least 1, so weak weights give a partial rise and strong ones a
            // weighted average. One arm with w 0.5 and rise 2 adds 1/1 = 1; two arms with w 1 and
            // rises 2 and 4 add 6/2 = 3.
            return (float)(rest + (den > 0 ? num / Math.Max(1, den) : 0));
        }

        // The nearest point of the arm's link to (x, z), searched only over the stretch near the junction.
        private (double along, double x, double z) OnArm(Arm arm, double x, double z)
        {
            var line = arm.Link.Line;
            var last = line.Count - 1;
            var best = 0;
            var nearest = double.MaxValue;
            var walked = 0.0;
            var start = 0.0;
            // Walks segments outward from the arm's end of the line and stops once the walked
            // length passes Cut plus Half.
            for (var i = 0; i < last && walked <= arm.Cut + arm.Half; i++)
            {
                // For an arm at the link's end the segment index runs backward from the last
                // segment.
                var j = arm.AtStart ? i : last - 1 - i;
                var p = line[j];
                var q = line[j + 1];
                var d = Distance(x, z, p.X, p.Z, q.X, q.Z, out _);
                // from is the along-distance of the segment's lower-index point p in the link's
                // own measure, whichever end is walked.
                var from = arm.AtStart ? walked : arm.Link.Length - walked - Flat(p, q);
                // The strict comparison keeps the segment met first, the one nearer the junction,
                // on ties.
                if (d < nearest) { nearest = d; best = j; start = from; }
                walked += Flat(p, q);
            }
            // Along refines the point within the chosen segment from its index and start distance.
            var along = Along(arm.Link, best, start, x, z, out var px, out var pz);
            return (along, px, pz);
        }

        // The tilt a link picks up from the junction tables at its ends, fading out along the link.
        private float Lean(Link link, double along, double x, double z, double cx, double cz)
        {
            // Both ends of the link may add tilt; an end without a junction is skipped.
            float sum = 0, weight = 0, most = 0;
            foreach (var atStart in new[] { true, false })
            {
                var area = (atStart ? link.From : link.To).Junction;
                if (area is null) continue;
                // past is how far the point lies beyond the cut at that end.
                var past = (atStart ? along : link.Length - along) - (atStart ? link.CutFrom : link.CutTo);
                var fade = 1 - StreetProfile.Smooth((float)(past / LeanFade(link, atStart, area)));
                if (fade <= 0) continue;
                // The table's offset at the point against its level on the centreline is the
                // sideways slope it carries there.
                sum += fade * (TableAt(area, x, z) - TableAt(area, cx, cz));
                weight += fade;
                most = Math.Max(most, fade);
            }
            // A fade-weighted average scaled by the strongest fade. One end with fade 0.4 and
            // offset 0.3 gives 0.12 / 0.4 = 0.3, times 0.4 = 0.12.
            return weight > 0 ? sum / weight * most : 0;
        }

        private double LeanFade(Link link, bool atStart, JunctionArea area)
        {
            // Cached per link end, since each end's fade length depends only on the link and its
            // table.
            if (leanFades.TryGetValue((link, atStart), out var fade)) return fade;

            // The cut point measured from the link's start: CutFrom at the start, Length minus
            // CutTo at the end.
            float at = atStart ? link.CutFrom : link.Length - link.CutTo;
            var (px, pz) = PointAlong(link.Line, at);
            var (hx, hz) = Heading(link.Line, at);
            var half = link.Width / 2.0;
            var level = TableAt(area, px, pz);
            // (-hz, hx) is the normal to the heading; the table is sampled half a width out on
            // each side and the larger difference from the centre is kept.
            var tilt = Math.Max(Math.Abs(TableAt(area, px - hz * half, pz + hx * half) - level),
                Math.Abs(TableAt(area, px + hz * half, pz - hx * half) - level));
            // A larger tilt needs a longer fade, with 11.428572 as the shortest.
            fade = Math.Max(11.428572f, Math.Sqrt(6f * tilt / LeanBend));
            leanFades[(link, atStart)] = fade;
            return fade;
        }

        private void MeasureLevels()
        {
            var edgeSteps = 0;
            var besideSteps = 0;
            double worstEdge = 0, worstBeside = 0, steepestTable = 0;

            foreach (var area in Junctions)
            {
                foreach (var arm in area.Arms)
                {
                    // Arms whose segment entry at the junction end is not default are left out of
                    // the seam check.
                    if (arm.Link.Segments[arm.AtStart ? 0 : arm.Link.Segments.Count - 1] != default) continue;
                    // Samples across the arm from -0.9 to 0.9 of its half width at the cut; the
                    // 0.91 bound lets a sample that drifts just past 0.9 through rounding still
                    // run.
                    for (var t = -0.9; t <= 0.91; t += SweepReach)
                    {
                        var px = arm.Node.X + arm.X * arm.Cut - arm.Z * arm.Half * t;
                        var pz = arm.Node.Z + arm.Z * arm.Cut + arm.X * arm.Half * t;
                        // The height gap between the link's surface and the junction's surface
                        // where they meet.
                        var step = Math.Abs(LinkAt(arm.Link, px, pz) - JunctionAt(area, px, pz));
                        worstEdge = Math.Max(worstEdge, step);
                        if (step > StepGate) edgeSteps++;
                    }
                }

                foreach (var part in area.Parts)
                {
                    for (var i = 0; i < part.Length; i++)
                    {
                        var p = part[i];
                        var q = part[(i + 1) % part.Length];
                        // The average of the edge's midpoint and the junction centre, pulled
                        // halfway inward.
                        var mx = (p.X + q.X + 2.0 * area.X) / 4;
                        var mz = (p.Z + q.Z + 2.0 * area.Z) / 4;
                        // Steps of one unit in x and in z, taken only while still inside the
                        // junction, give the surface's grade.
                        foreach (var (dx, dz) in new[] { (1.0, 0.0), (0.0, 1.0) })
                        {
                            if (area.Contains(new Point2((float)(mx + dx), (float)(mz + dz))))
                                steepestTable = Math.Max(steepestTable, Math.Abs(JunctionAt(area, mx + dx, mz + dz) - JunctionAt(area, mx, mz)));
                        }
                    }
                }
            }

            // For each overlapping pair, corners of the first junction inside the second count as
            // steps where the two tables disagree by more than StepGate; corners of the second
            // inside the first are not checked.
            for (var i = 0; i < Junctions.Count; i++)
            {
                for (var j = i + 1; j < Junctions.Count; j++)
                {
                    if (!Overlaps(Junctions[i], Junctions[j])) continue;
                    foreach (var part in Junctions[i].Parts)
                        foreach (var corner in part)
                            if (Junctions[j].Contains(corner) && Math.Abs(TableAt(Junctions[i], corner.X, corner.Z) - TableAt(Junctions[j], corner.X, corner.Z)) > StepGate)
                                edgeSteps++;
                }
            }

            var tooSteep = 0;
            var breaks = 0;
            double steepest = 0;
            foreach (var link in Links)
            {
                if (link.Inside) continue;

                // NaN marks no previous rise, so the grade-break check restarts after a skipped
                // stretch.
                var previous = double.NaN;
                // Steps of one unit, so each rise is a grade per metre; over 0.205 counts as too
                // steep and a change over 0.03 between neighbouring steps counts as a break.
                for (var along = 0.0; along + 1 <= link.Length; along++)
                {
                    if (link.Segments[SegmentAt(link, along)] != default) { previous = double.NaN; continue; }
                    var rise = LevelAt(link, along + 1) - LevelAt(link, along);
                    steepest = Math.Max(steepest, Math.Abs(rise));
                    if (Math.Abs(rise) > 0.205f) tooSteep++;
                    if (!double.IsNaN(previous) && Math.Abs(rise - previous) > 0.03) breaks++;
                    previous = rise;
                }

                // Only ground-layer links are checked; each index stands for one unit along the
                // link.
                for (var i = 0; i < link.HalfLeft.Length && link.Layer == 0; i++)
                {
                    var at = Math.Min(i * 1f, link.Length);
                    if (at < link.CutFrom || at > link.Length - link.CutTo) continue;
                    var (cx, cz) = PointAlong(link.Line, at);
                    var (hx, hz) = Heading(link.Line, at);
                    foreach (var side in new[] { 1, -1 })
                    {
                        var half = side > 0 ? link.HalfLeft[i] : link.HalfRight[i];
                        var walk = side > 0 ? link.SideLeft[i] : link.SideRight[i];
                        // A side already at full width with a walkway of at least 2.59 is not
                        // probed.
                        if (walk >= 2.59f && half >= link.Width / 2f - 0.01f) continue;
                        // Probes the ground just past the road's half width, the walkway and the
                        // curb; a side with no surface there is skipped.
                        double reach = half + walk + Curb;
                        if (!Surface(cx - hz * side * reach, cz + hx * side * reach, out var ground, link)) continue;
                        // The road edge's level includes the tilt the junction tables give it.
                        var edge = LevelAt(link, at) + Lean(link, at, cx - hz * side * half, cz + hx * side * half, cx, cz);
                        var step = Math.Abs(ground - edge);
                        worstBeside = Math.Max(worstBeside, step);
                        if (step > 0.5) besideSteps++;
                    }
                }
            }

            Gates["Q1 junction edge steps"] = edgeSteps;
            Gates["Q1 worst junction edge step m"] = (float)worstEdge;
            Gates["Q1 beside streets over 0.5 m apart m"] = besideSteps;
            Gates["Q1 worst beside step m"] = (float)worstBeside;
            // Grades are stored as fractions and reported as percentages.
            Gates["Q2 steepest grade %"] = (float)(steepest * 100);
            Gates["Q2 steepest junction surface %"] = (float)(steepestTable * 100);
            Gates["Q2 too steep m"] = tooSteep;
            Gates["Q2 grade breaks over 3% a metre"] = breaks;
            Report.Add($"H1 levels moved the streets up to {profile.Moved:0.0} m off the map's; {profile.TablesCapped} tables tilted back, {profile.TablesShort} streets short of a table");
        }

        private void ReadIslands(ArenaData arena)
        {
            // Cleared first so repeated calls do not pile up segments.
            islandWays.Clear();
            if (!WalkwayJunctions || arena is null) return;

            foreach (var way in arena.Walkways)
            {
                if (way.Layer != 0 || way.Kind != WalkwayKind.Island) continue;
                // Each pair of neighbouring points of a ground-level island walkway becomes one
                // segment.
                for (var i = 0; i + 1 < way.Points.Count; i++) islandWays.Add((way.Points[i], way.Points[i + 1]));
            }
        }

        private void SweepJunctions()
        {
            if (!WalkwayJunctions) return;

            var swept = 0;
            var bands = 0;
            foreach (var area in Junctions)
            {
                // Only merged junctions with at least two nodes and two arms, all at ground level,
                // that Mapped accepts are swept.
                if (area.Nodes.Count < 2 || area.Arms.Count < 2) continue;
                if (area.Arms.Exists(arm => arm.Link.Layer != 0) || !Mapped(area)) continue;
                var count = Sweep(area);
                if (count == 0) continue;
                swept++;
                bands += count;
            }

            if (swept > 0) Report.Add($"J4 {swept} merged junctions swept by their movements, {bands} bands");
        }

        // Rebuilds the junction's footprint from the bands its permitted turns sweep.
        private int Sweep(JunctionArea area)
        {
            var reach = Reachable(area);
            var bands = new PathsD();
            var banded = new HashSet<Arm>();

            foreach (var inArm in area.Arms)
            {
                foreach (var outArm in area.Arms)
                {
                    // A band is made for each distinct pair where one-way rules allow entry and
                    // exit and the exit node is reachable from the entry node through the
                    // junction's inner links.
                    if (ReferenceEquals(inArm, outArm) || !In(inArm) || !Out(outArm) || !reach.Contains((inArm.Node, outArm.Node))) continue;

                    var (p0, d0) = Entry(inArm);
                    var (p1, d1) = Entry(outArm);
                    // Both directions point away from the junction, so a dot product above
                    // SweepTurn skips near U-turns, and a cross term above 0.5 skips turns bending
                    // sharply to one side.
                    if (d0.x * d1.x + d0.z * d1.z > SweepTurn || -d0.x * d1.z + d0.z * d1.x > 0.5) continue;

                    // Each end yields the band's edge point and its other side: the centreline for
                    // two-way links, the far edge for one-way links.
                    var (a0, b0) = Band(inArm, p0, d0, true);
                    var (a1, b1) = Band(outArm, p1, d1, false);
                    // Each side is a curve that leaves heading into the junction and arrives
                    // leaving along the exit; reversing one side and appending it closes the band
                    // into a ring.
                    var band = Curve(a0, (-d0.x, -d0.z), a1, d1);
                    var back = Curve(b0, (-d0.x, -d0.z), b1, d1);
                    back.Reverse();
                    band.AddRange(back);
                    bands.Add(band);
                    banded.Add(inArm);
                    banded.Add(outArm);
                }
            }

            if (bands.Count == 0) return 0;

            // Arms no band uses keep a full-width rectangle from their entry point back to their
            // node.
            foreach (var arm in area.Arms)
            {
                if (banded.Contains(arm)) continue;
                var (at, dir) = Entry(arm);
                var (nx, nz) = (-dir.z, dir.x);
                var half = arm.Link.Width / 2.0;
                bands.Add(new PathD
                {
                    new PointD(at.x + nx * half, at.z + nz * half),
                    new PointD(at.x - nx * half, at.z - nz * half),
                    new PointD(arm.Node.X - nx * half, arm.Node.Z - nz * half),
                    new PointD(arm.Node.X + nx * half, arm.Node.Z + nz * half),
                });
            }

            // The union is grown by 2 and shrunk by 2, which rounds joints and closes gaps up to
            // about 4 units wide.
            var shape = Clipper.InflatePaths(
                Clipper.InflatePaths(Clipper.Union(bands, FillRule.NonZero), 2, JoinType.Round, EndType.Polygon, 2, 3),
                -2, JoinType.Round, EndType.Polygon, 2, 3);

            var closed = new PathsD();
            foreach (var path in shape)
                if (!Clipper.IsPositive(path) && Crossed(area, path)) closed.Add(Clipper.ReversePath(path));
            if (closed.Count > 0) shape = Clipper.Union(shape, closed, FillRule.NonZero);

            var islands = new PathsD();
            foreach (var (a, b) in islandWays)
            {
                var mid = new PointD((a.X + b.X) / 2.0, (a.Z + b.Z) / 2.0);
                // Only island segments whose midpoint falls in the swept shape are widened by
                // SweptIsland and cut out.
                if (!shape.Exists(path => Clipper.PointInPolygon(mid, path) != PointInPolygonResult.IsOutside)) continue;
                var way = new PathsD { new PathD { new PointD(a.X, a.Z), new PointD(b.X, b.Z) } };
                islands.AddRange(Clipper.InflatePaths(way, SweptIsland, JoinType.Round, EndType.Round, 2, 3));
            }
            if (islands.Count > 0) shape = Clipper.Difference(shape, Clipper.Union(islands, FillRule.NonZero), FillRule.NonZero, 3);

            area.Parts.Clear();
            area.Holes.Clear();
            foreach (var path in shape)
            {
                // Paths with fewer than three points are dropped, and positive rings under 5
                // square units are dropped as slivers; holes are kept at any size.
                if (path.Count < 3) continue;
                var ring = new Point2[path.Count];
                for (var i = 0; i < path.Count; i++) ring[i] = new Point2((float)path[i].x, (float)path[i].y);
                var positive = Clipper.IsPositive(path);
                if (positive && Math.Abs(Clipper.Area(path)) < 5) continue;
                (positive ? area.Parts : area.Holes).Add(ring);
            }

            area.Round.Clear();
            area.Swept = true;
            // The count includes the rectangles added for unbanded arms.
            return bands.Count;
        }

        // Whether a ground-level street not wholly inside this junction runs through the hole.
        private bool Crossed(JunctionArea area, PathD hole)
        {
            var box = Clipper.GetBounds(hole);
            foreach (var link in Links)
            {
                if (link.Layer != 0 || link.Inside) continue;
                // Streets running from this junction back into it are ignored.
                if (ReferenceEquals(link.From.Junction, area) && ReferenceEquals(link.To.Junction, area)) continue;

                for (var i = 0; i + 1 < link.Line.Count; i++)
                {
                    var p = link.Line[i];
                    var q = link.Line[i + 1];
                    // Segments whose bounding box misses the hole's box are skipped without
                    // sampling.
                    if (Math.Max(p.X, q.X) < box.left || Math.Min(p.X, q.X) > box.right || Math.Max(p.Z, q.Z) < box.top || Math.Min(p.Z, q.Z) > box.bottom) continue;

                    // Samples each segment at about one-unit spacing, both ends included; points
                    // on the hole's boundary do not count.
                    var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Z - p.Z) * (q.Z - p.Z))));
                    for (var s = 0; s <= steps; s++)
                    {
                        var t = (double)s / steps;
                        if (Clipper.PointInPolygon(new PointD(p.X + (q.X - p.X) * t, p.Z + (q.Z - p.Z) * t), hole) == PointInPolygonResult.IsInside) return true;
                    }
                }
            }
            return false;
        }

        private bool Mapped(JunctionArea area)
        {
            // A barrier whose midpoint lies in the junction, or one found just past an arm's cut,
            // marks the junction as mapped.
            foreach (var (a, b) in barriers)
                if (area.Contains(new Point2((a.X + b.X) / 2f, (a.Z + b.Z) / 2f))) return true;

            foreach (var arm in area.Arms)
                if (!float.IsNaN(BarrierAlong(arm, arm.Cut + CrossingHalf))) return true;

            return false;
        }

        /// <summary>
        /// A two-way arm serves both ways; a one-way arm lets traffic in only where its link ends.
        /// </summary>
        private static bool In(Arm arm) => !arm.Link.OneWay || !arm.AtStart;

        /// <summary>
        /// A one-way arm lets traffic out only where its link starts.
        /// </summary>
        private static bool Out(Arm arm) => !arm.Link.OneWay || arm.AtStart;

        // Where the arm leaves the junction, and its heading away from it.
        private static ((double x, double z) at, (double x, double z) dir) Entry(Arm arm)
        {
            // The cut distance is measured from whichever end of the link the arm is at.
            float along = arm.AtStart ? arm.Cut : arm.Link.Length - arm.Cut;
            var at = PointAlong(arm.Link.Line, along);
            var (hx, hz) = Heading(arm.Link.Line, along);
            return (at, arm.AtStart ? (hx, hz) : (-hx, -hz));
        }

        private static ((double x, double z) edge, (double x, double z) rest) Band(Arm arm, (double x, double z) at, (double x, double z) dir, bool incoming)
        {
            var half = arm.Link.Width / 2.0;
            var (nx, nz) = (-dir.z, dir.x);
            // Flipping the normal for the outgoing end keeps the edge on the same side relative to
            // the direction of travel at both ends, so the band's two curves do not cross.
            if (!incoming) (nx, nz) = (-nx, -nz);
            (double x, double z) edge = (at.x + nx * half, at.z + nz * half);
            (double x, double z) rest = arm.Link.OneWay ? (at.x - nx * half, at.z - nz * half) : at;
            return (edge, rest);
        }

        private static PathD Curve((double x, double z) p0, (double x, double z) t0, (double x, double z) p3, (double x, double z) t3)
        {
            var span = Math.Sqrt((p3.x - p0.x) * (p3.x - p0.x) + (p3.z - p0.z) * (p3.z - p0.z));
            // The control points lie along the tangents by a share of the chord, at least 1 unit,
            // so short curves do not collapse.
            var pull = Math.Max(1, span * SweepReach);
            var (c1x, c1z) = (p0.x + t0.x * pull, p0.z + t0.z * pull);
            // t3 is the exit direction, so the second control point sits behind the end point.
            var (c2x, c2z) = (p3.x - t3.x * pull, p3.z - t3.z * pull);

            // A cubic Bézier sampled at SweepSamples + 1 points, both end points included.
            var path = new PathD(SweepSamples + 1);
            for (var i = 0; i <= SweepSamples; i++)
            {
                var t = i / (double)SweepSamples;
                var u = 1 - t;
                path.Add(new PointD(
                    u * u * u * p0.x + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * p3.x,
                    u * u * u * p0.z + 3 * u * u * t * c1z + 3 * u * t * t * c2z + t * t * t * p3.z));
            }
            return path;
        }

        // Every pair of the junction's nodes joined by its inner links, in the direction traffic may take.
        private static HashSet<(Node, Node)> Reachable(JunctionArea area)
        {
            var next = new Dictionary<Node, List<Node>>();
            foreach (var node in area.Nodes) next[node] = [];

            foreach (var node in area.Nodes)
            {
                foreach (var end in node.Ends)
                {
                    var link = end.Link;
                    // Each inner link is added once, from its start end, and only when its other
                    // node is part of this junction.
                    if (!link.Inside || !end.AtStart || !next.ContainsKey(link.To)) continue;
                    next[link.From].Add(link.To);
                    if (!link.OneWay) next[link.To].Add(link.From);
                }
            }

            var pairs = new HashSet<(Node, Node)>();
            foreach (var start in area.Nodes)
            {
                var seen = new HashSet<Node> { start };
                var queue = new Queue<Node>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    // Every node is paired with itself too, since the search records the start
                    // node first.
                    pairs.Add((start, current));
                    foreach (var n in next[current])
                        if (seen.Add(n)) queue.Enqueue(n);
                }
            }
            return pairs;
        }

        private void Pave(ArenaData arena)
        {
            var surfaces = RoadSurfaces.Resolve(arena);

            foreach (var link in Links)
            {
                var longest = -1.0;
                foreach (var road in link.Sources)
                {
                    var length = Length(road);
                    // The source road with the greatest length and a resolved surface decides; an
                    // equal length keeps the first found.
                    if (length > longest && surfaces.TryGetValue(road, out var surface))
                    {
                        longest = length;
                        link.Surface = surface;
                    }
                }
            }

            foreach (var area in Junctions)
            {
                // When any arm is at ground level, raised or lowered arms do not set the
                // junction's surface.
                var ground = area.Arms.Exists(arm => arm.Link.Layer == 0);
                Link widest = null;
                foreach (var arm in area.Arms)
                {
                    var link = arm.Link;
                    if (ground && link.Layer != 0) continue;
                    // The widest arm wins by more than 0.01; widths within 0.01 pick the lower
                    // surface value.
                    if (widest is null || link.Width > widest.Width + 0.01f || Math.Abs(link.Width - widest.Width) <= 0.01f && link.Surface < widest.Surface)
                        widest = link;
                }
                if (widest is not null) area.Surface = widest.Surface;
            }

            double stones = 0, total = 0;
            foreach (var link in Links)
            {
                total += link.Length;
                if (RoadSurfaces.Stones(link.Surface)) stones += link.Length;
            }
            // The share of the total street length that is paved with stones, as a percentage, or
            // 0 when there are no streets.
            Report.Add($"Surfaces: {(total > 0 ? 100 * stones / total : 0):0.#}% of the streets' length in stones");
        }

        private static double Length(ArenaRoad road)
        {
            // The length of the polyline in X and Z; a road with fewer than two points measures 0.
            var length = 0.0;
            for (var i = 0; i + 1 < road.Points.Count; i++)
            {
                var dx = road.Points[i + 1].X - road.Points[i].X;
                var dz = road.Points[i + 1].Z - road.Points[i].Z;
                length += Math.Sqrt(dx * dx + dz * dz);
            }
            return length;
        }
    }
}
