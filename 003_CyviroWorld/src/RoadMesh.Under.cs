/*
 * Collects footprint polygons for roads that are raised, sunk, or pass beneath something into the
 * under list. Coordinates are in Clipper's integer space: world X and Z times Scale, with world Z
 * stored as Clipper's Y. Each polygon carries an owner index, which is either a link index or
 * Links.Count plus a junction index. GatherUnder walks junctions, then each link span by span,
 * then the plain nodes where recorded link ends meet; along the way it fills openUnder, rampTops,
 * tunnelRoofs, cuttings and cuttingEdges, and it ends by calling Medians to add narrow gaps
 * between those polygons. FillPockets then claims small enclosed holes, and CutCuttings removes
 * the cuttings from asphalt and sidewalk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cyviro.World
{
    public sealed partial class RoadMesh
    {
        private void GatherUnder()
        {
            // Junctions with any ground-layer arm are skipped, so only junctions whose arms are
            // all raised or sunk contribute footprints here.
            for (int junctionIndex = 0; junctionIndex < network.Junctions.Count; junctionIndex++)
            {
                RoadNetwork.JunctionArea junction = network.Junctions[junctionIndex];
                if (junction.Arms.Exists(arm => arm.Link.Layer == 0))
                    continue;
                // Each arm is tested at the segment touching this junction: the first segment if
                // the link starts here, otherwise its last.
                bool open = junction.Arms.Exists(arm => arm.Link.Segments[arm.AtStart ? 0 : arm.Link.Segments.Count - 1] == RoadStructure.Surface);
                foreach (Point2[] part in junction.Parts)
                {
                    var path = new Path64(part.Length);
                    foreach (Point2 point in part)
                        path.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));
                    if (path.Count < 3)
                        continue;
                    // Footprints are given positive orientation so that unions treat them as
                    // filled area and only real holes come out negative in FillPockets.
                    if (!Clipper.IsPositive(path))
                        path = Clipper.ReversePath(path);
                    // Junction owners are offset by Links.Count so they never equal a link index;
                    // Medians and FillPockets skip owners at or above Links.Count.
                    under.Add((path, Clipper.GetBounds(path), network.Links.Count + junctionIndex));
                    if (open)
                        openUnder.Add((path, Clipper.GetBounds(path)));
                }
            }

            for (int linkIndex = 0; linkIndex < network.Links.Count; linkIndex++)
            {
                RoadNetwork.Link link = network.Links[linkIndex];
                if (link.Inside)
                    continue;

                // True when some surface stands more than 0.3 above the link beside the frame's
                // distance along it; Item1 of a frame is that distance.
                bool Covered((double, double, double, double, double) frame) => Under(link, frame.Item1);

                var spans = new List<(double, double, bool)>();
                // Span tuple is (from, to, open). Raised and sunk links keep every stretch clipped
                // to the part outside junction cuts; on a sunk link a surface stretch is open, so
                // it becomes a cutting rather than a roofed tunnel.
                if (link.Layer != 0)
                {
                    double start = link.From.Junction != null ? link.CutFrom : 0f;
                    // Example: length 50, CutFrom 4 and CutTo 6 at junction ends keep 4..44, so a
                    // stretch 0..10 becomes 4..10, and one of 44..50 shrinks to nothing and is
                    // dropped below.
                    double end = link.Length - (link.To.Junction != null ? link.CutTo : 0f);
                    foreach (var (from, to, surface) in Stretches(link))
                    {
                        double clippedFrom = Math.Max(from, start);
                        double clippedTo = Math.Min(to, end);
                        if (clippedTo - clippedFrom > 0.05)
                            spans.Add((clippedFrom, clippedTo, surface && link.Layer < 0));
                    }
                }
                else
                {
                    // Ground-layer links contribute only their non-surface stretches, as closed
                    // spans, plus at most one open ramp span.
                    foreach (var (from, to, surface) in Stretches(link))
                    {
                        if (!surface)
                            spans.Add((from, to, false));
                    }
                    (double, double)? ramp = RampOf(link);
                    if (ramp.HasValue)
                    {
                        var (rampFrom, rampTo) = ramp.Value;
                        if (rampTo - rampFrom > 0.05)
                        {
                            spans.Add((rampFrom, rampTo, true));
                            // The ramp end lying inside the link: ramp (0, 12) gives 12, ramp (38,
                            // 50) gives 38.
                            double top = rampFrom <= 0.01 ? rampTo : rampFrom;
                            // A ramp covering the whole link has no inner end and gets no cap.
                            if (top > 0.01 && top < link.Length - 0.01)
                            {
                                // The cap is a strip about 2 long centred on the ramp's inner end,
                                // clamped to the link; top 12 gives frames over 11..13.
                                Path64 cap = Strip(Frames(link, Math.Max(0d, top - 1d), Math.Min((double)link.Length, top + 1d)),
                                    frame => Profile(link.HalfLeft, frame.Item1),
                                    frame => Profile(link.HalfRight, frame.Item1));
                                if (cap.Count >= 3)
                                    rampTops.Add((cap, Clipper.GetBounds(cap), linkIndex));
                            }
                        }
                    }
                }

                foreach (var (from, to, open) in spans)
                {
                    // A frame is (along, x, z, sideX, sideZ); the side direction times the left
                    // half-width is added for the left edge and times the right half-width
                    // subtracted for the right edge.
                    List<(double, double, double, double, double)> frames = Frames(link, from, to);
                    Path64 strip = Strip(frames,
                        frame => Profile(link.HalfLeft, frame.Item1),
                        frame => Profile(link.HalfRight, frame.Item1));
                    if (strip.Count >= 3)
                        under.Add((strip, Clipper.GetBounds(strip), linkIndex));
                    // Raised spans also get a deck for the same range.
                    if (link.Layer > 0)
                        Deck(link, linkIndex, from, to);
                    if (!open && link.Layer < 0)
                    {
                        // Closed spans on a sunk link get a roof built from the same frames and
                        // widths.
                        Path64 roof = Strip(frames,
                            frame => Profile(link.HalfLeft, frame.Item1),
                            frame => Profile(link.HalfRight, frame.Item1));
                        if (roof.Count >= 3)
                            tunnelRoofs.Add((roof, Clipper.GetBounds(roof), linkIndex));
                    }

                    // Only span ends that reach the true end of the link, within 0.05, at a node
                    // without a junction are recorded; the third pass uses them to join links
                    // meeting there.
                    foreach (var (atStart, frame) in new[] { (true, frames[0]), (false, frames[frames.Count - 1]) })
                    {
                        RoadNetwork.Node node = atStart ? link.From : link.To;
                        if (node.Junction != null)
                            continue;
                        if (Math.Abs(frame.Item1 - (atStart ? 0f : link.Length)) > 0.05)
                            continue;
                        double left = Profile(link.HalfLeft, frame.Item1);
                        double right = Profile(link.HalfRight, frame.Item1);
                        if (!ends.TryGetValue(node, out List<(double, double, double, double, int, bool)> nodeEnds))
                            ends[node] = nodeEnds = new List<(double, double, double, double, int, bool)>();
                        // End record: left edge point, right edge point, link index, open flag.
                        nodeEnds.Add((frame.Item2 + frame.Item4 * left, frame.Item3 + frame.Item5 * left,
                            frame.Item2 - frame.Item4 * right, frame.Item3 - frame.Item5 * right, linkIndex, open));
                    }

                    // Only open spans, meaning sunk surface stretches and ground ramps, go on to
                    // produce cuttings.
                    if (!open)
                        continue;
                    if (link.Layer < 0)
                    {
                        // On a sunk link, frames with something overhead are trimmed from both
                        // ends so the cutting stops where the road dives beneath other roads; with
                        // fewer than two frames left, no cutting is made, though the end records
                        // above remain.
                        int first = 0;
                        int last = frames.Count - 1;
                        while (first < last && Covered(frames[first]))
                            first++;
                        while (last > first && Covered(frames[last]))
                            last--;
                        if (last - first < 1)
                            continue;
                        frames = frames.GetRange(first, last - first + 1);
                    }
                    Path64 cutting = Strip(frames,
                        frame => Profile(link.HalfLeft, frame.Item1),
                        frame => Profile(link.HalfRight, frame.Item1));
                    if (cutting.Count >= 3)
                        cuttings.Add((cutting, Clipper.GetBounds(cutting)));
                    // Edge points are (x, z, outwardX, outwardZ); the left edge uses the side
                    // direction and the right edge its negation, so both point away from the road.
                    var leftEdge = new List<(double, double, double, double)>();
                    var rightEdge = new List<(double, double, double, double)>();
                    foreach (var frame in frames)
                    {
                        double left = Profile(link.HalfLeft, frame.Item1);
                        double right = Profile(link.HalfRight, frame.Item1);
                        leftEdge.Add((frame.Item2 + frame.Item4 * left, frame.Item3 + frame.Item5 * left, frame.Item4, frame.Item5));
                        rightEdge.Add((frame.Item2 - frame.Item4 * right, frame.Item3 - frame.Item5 * right, -frame.Item4, -frame.Item5));
                    }
                    cuttingEdges.Add((linkIndex, leftEdge));
                    cuttingEdges.Add((linkIndex, rightEdge));
                }
            }

            // Plain nodes where two or more recorded span ends meet get a joint polygon covering
            // the seam between them.
            foreach (KeyValuePair<RoadNetwork.Node, List<(double, double, double, double, int, bool)>> pair in ends)
            {
                if (pair.Value.Count < 2)
                    continue;
                double lowest = double.MaxValue;
                double highest = double.MinValue;
                foreach (var end in pair.Value)
                {
                    RoadNetwork.Link link = network.Links[end.Item5];
                    float level = network.LevelAt(link, ReferenceEquals(link.From, pair.Key) ? 0f : link.Length);
                    lowest = Math.Min(lowest, (double)level);
                    highest = Math.Max(highest, (double)level);
                }
                // If the link levels at the node differ by more than FaceWidth, no joint is made.
                if (highest - lowest > FaceWidth)
                    continue;

                // The joint is the convex hull of the node centre and every recorded edge point.
                var points = new List<(double, double)> { ((double)pair.Key.X, (double)pair.Key.Z) };
                foreach (var (leftX, leftZ, rightX, rightZ, _, _) in pair.Value)
                {
                    points.Add((leftX, leftZ));
                    points.Add((rightX, rightZ));
                }
                List<(double, double)> hull = Hull(points);
                if (hull.Count < 3)
                    continue;
                var joint = new Path64();
                foreach (var (x, z) in hull)
                    joint.Add(At(x, z));
                if (!Clipper.IsPositive(joint))
                    joint = Clipper.ReversePath(joint);
                // The joint is owned by the link of the first recorded end.
                under.Add((joint, Clipper.GetBounds(joint), pair.Value[0].Item5));
                joints++;

                // When any meeting span is open, the joint grown by 300 Clipper units joins the
                // cuttings, and each hull edge of at least 0.1 adds a two-point cutting edge.
                if (!pair.Value.Exists(end => end.Item6))
                    continue;
                foreach (Path64 grown in Clipper.InflatePaths(new Paths64 { joint }, 300d, JoinType.Miter, EndType.Polygon, 2d, 0d))
                    cuttings.Add((grown, Clipper.GetBounds(grown)));
                for (int i = 0; i < joint.Count; i++)
                {
                    Point64 a = joint[i];
                    Point64 b = joint[(i + 1) % joint.Count];
                    double dx = (b.X - a.X) / Scale;
                    double dz = (b.Y - a.Y) / Scale;
                    double length = Math.Sqrt(dx * dx + dz * dz);
                    if (length < 0.1)
                        continue;
                    // For a positively oriented hull, (dz, -dx) divided by the edge length is the
                    // unit normal on the outer side.
                    double normalX = dz / length;
                    double normalZ = -dx / length;
                    cuttingEdges.Add((pair.Value[0].Item5, new List<(double, double, double, double)>
                    {
                        (a.X / Scale, a.Y / Scale, normalX, normalZ),
                        (b.X / Scale, b.Y / Scale, normalX, normalZ)
                    }));
                }
            }

            Medians();
        }

        /// <summary>
        /// Fills slivers between under polygons by morphological closing: it unions everything,
        /// grows the union by reach, and shrinks it by reach again. It then subtracts the union to
        /// leave only the sealed gaps, which are at most about twice reach wide.
        /// </summary>
        private void Medians()
        {
            if (under.Count < 2)
                return;
            var all = new Paths64();
            foreach (var (path, _, _) in under)
                all.Add(path);
            Paths64 union = Clipper.Union(all, FillRule.NonZero);
            double reach = Scale;
            Paths64 closed = Clipper.InflatePaths(
                Clipper.InflatePaths(union, reach, JoinType.Round, EndType.Polygon, 2d, 0d),
                -reach, JoinType.Round, EndType.Polygon, 2d, 0d);
            // A copy, so gaps added below are never matched as owners for later gaps.
            var pieces = new List<(Path64, Rect64, int)>(under);
            foreach (Path64 gap in Clipper.Difference(closed, union, FillRule.NonZero))
            {
                // Negative outlines, which are holes of the closed shape, are skipped, along with
                // degenerate and thin gaps.
                if (gap.Count < 3 || !Clipper.IsPositive(gap) || Thin(gap))
                    continue;
                int owner = -1;
                double spread = 0d;
                foreach (Point64 point in gap)
                {
                    double x = point.X / Scale;
                    double z = point.Y / Scale;
                    double lowest = double.MaxValue;
                    double highest = double.MinValue;
                    // Every link piece whose outline grown by twice reach contains the gap vertex
                    // adds its under height there; the owner becomes the last link matched.
                    foreach (var (path, bounds, index) in pieces)
                    {
                        if (index >= network.Links.Count)
                            continue;
                        if (point.X < bounds.left - reach * 2d || point.X > bounds.right + reach * 2d ||
                            point.Y < bounds.top - reach * 2d || point.Y > bounds.bottom + reach * 2d)
                            continue;
                        Paths64 grown = Clipper.InflatePaths(new Paths64 { path }, reach * 2d, JoinType.Miter, EndType.Polygon, 2d, 0d);
                        if (grown.Exists(outline => Clipper.PointInPolygon(point, outline) != PointInPolygonResult.IsOutside))
                        {
                            float height = network.UnderAt(network.Links[index], x, z);
                            lowest = Math.Min(lowest, (double)height);
                            highest = Math.Max(highest, (double)height);
                            owner = index;
                        }
                    }
                    if (highest > lowest)
                        spread = Math.Max(spread, highest - lowest);
                }
                // A gap is kept when some link touches it and, at every vertex, the heights of the
                // touching links differ by at most 0.5: 3.0 with 3.4 passes, 3.0 with 3.8 rejects.
                if (owner >= 0 && !(spread > 0.5))
                {
                    under.Add((gap, Clipper.GetBounds(gap), owner));
                    medians++;
                }
            }
        }

        /// <summary>
        /// Claims holes enclosed by the union of asphalt, sidewalk, gapsAll, cutAway and under,
        /// handing each one to a nearby link as an under polygon.
        /// </summary>
        private void FillPockets()
        {
            var all = new Paths64();
            foreach (var layer in new[] { asphalt, sidewalk, gapsAll, cutAway })
            {
                foreach (var (path, _) in layer)
                    all.Add(path);
            }
            foreach (var (path, _, _) in under)
                all.Add(path);
            if (all.Count == 0)
                return;
            var cut = new Paths64();
            foreach (var (path, _) in cuttings)
                cut.Add(path);
            var pieces = new List<(Path64, Rect64, int)>(under);
            double reach = Scale;
            foreach (Path64 outline in Clipper.Union(all, FillRule.NonZero))
            {
                // In the union, positive outlines are filled areas and negative ones are holes.
                if (Clipper.IsPositive(outline))
                    continue;
                Path64 hole = Clipper.ReversePath(outline);
                double area = Math.Abs(Clipper.Area(hole)) / 1e+06;
                // Area is Clipper's area divided by 1e6; holes smaller than 1, at least Pocket, or
                // thin are left alone.
                if (area < 1d || area >= Pocket || Thin(hole))
                    continue;
                // Holes with more than half their area inside cuttings stay open.
                if (cut.Count > 0 && Area(Clipper.Intersect(new Paths64 { hole }, cut, FillRule.NonZero)) / 1e+06 > 0.5 * area)
                    continue;
                Rect64 bounds = Clipper.GetBounds(hole);
                int owner = -1;
                int touches = 0;
                // Every pair of hole vertex and link piece within reach counts as a touch; the
                // owner becomes the last link touched, and junction owners are skipped.
                foreach (Point64 point in hole)
                {
                    foreach (var (path, box, index) in pieces)
                    {
                        if (index < 0 || index >= network.Links.Count)
                            continue;
                        if (point.X < box.left - reach || point.X > box.right + reach ||
                            point.Y < box.top - reach || point.Y > box.bottom + reach)
                            continue;
                        Paths64 grown = Clipper.InflatePaths(new Paths64 { path }, reach, JoinType.Miter, EndType.Polygon, 2d, 0d);
                        if (grown.Exists(shape => Clipper.PointInPolygon(point, shape) != PointInPolygonResult.IsOutside))
                        {
                            owner = index;
                            touches++;
                        }
                    }
                }
                if (touches == 0)
                    continue;
                under.Add((hole, bounds, owner));
                pockets++;
                // Records the hole's bounding-box centre converted back to world units, together
                // with its area.
                Pockets.Add((new Point2((float)((bounds.left + bounds.right) / 2d / Scale), (float)((bounds.top + bounds.bottom) / 2d / Scale)), (float)area, touches > 0));
            }
            // Publishes the running pocket counter.
            Gates["mesh pockets paved"] = (float)pockets;
        }

        /// <summary>
        /// Monotone-chain convex hull. It sorts the caller's list in place by X and then Z, builds
        /// one chain forward and one backward, and pops points whose Cross value is not positive,
        /// so collinear points are dropped. The last point of each pass is removed because the
        /// other pass begins with it. One point yields an empty hull and two points yield two, so
        /// callers check for at least three.
        /// </summary>
        private static List<(double, double)> Hull(List<(double, double)> points)
        {
            points.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            var hull = new List<(double, double)>();
            foreach (int pass in new[] { 0, 1 })
            {
                int start = hull.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    var point = points[pass == 0 ? i : points.Count - 1 - i];
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0d)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(point);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        private (double, double)? RampOf(RoadNetwork.Link link)
        {
            // Results are cached per link, including null, so each link is probed only once.
            if (rampOf.TryGetValue(link, out (double, double)? known))
                return known;
            (double, double)? ramp = null;
            if (link.Layer == 0 && !link.Inside)
            {
                foreach (bool atStart in new[] { true, false })
                {
                    List<RoadNetwork.LinkEnd> others = (atStart ? link.From : link.To).Ends.FindAll(end => !ReferenceEquals(end.Link, link));
                    if (others.Count == 0)
                        continue;
                    // A ramp can start only at an end where at least one other link meets and
                    // every such link is off the ground layer.
                    if (!others.TrueForAll(end => end.Link.Layer != 0))
                        continue;
                    RoadNetwork.Node far = atStart ? link.To : link.From;
                    // If the far node is a dead end lying within 0.2 of a RunsOn position, the
                    // ramp must stay more than 0.3 below the level at that far end; otherwise
                    // there is no ceiling.
                    double ceiling = far.Ends.Count == 1 && network.RunsOn.Exists(run => Math.Abs(run.Item2.X - far.X) < 0.2 && Math.Abs(run.Item2.Z - far.Z) < 0.2)
                        ? network.LevelAt(link, atStart ? link.Length : 0f) - 0.3
                        : double.MaxValue;
                    double reach = 0d;
                    // Walks inward in steps of 2 while the road stays beneath something and under
                    // the ceiling. Example: on a link of length 10, Under holding for steps 0 to 6
                    // and failing at 8 gives reach 6 and ramp (0, 6).
                    for (double step = 0d; step <= link.Length; step += 2d)
                    {
                        double along = atStart ? step : link.Length - step;
                        if (!Under(link, along) || network.LevelAt(link, along) > ceiling)
                            break;
                        reach = step;
                    }
                    // The first end passing both checks decides: a reach of 2 or less means no
                    // ramp, and the other end is not tried.
                    if (!(reach > 2d))
                        break;
                    ramp = atStart ? (0d, reach) : (link.Length - reach, (double)link.Length);
                    break;
                }
            }
            rampOf[link] = ramp;
            return ramp;
        }

        private bool Under(RoadNetwork.Link link, double along)
        {
            var (x, z) = RoadNetwork.PointAlong(link.Line, along);
            var (headingX, headingZ) = RoadNetwork.Heading(link.Line, along);
            float level = network.LevelAt(link, along);
            // Probes half the width plus 1.5 to each side, perpendicular to the heading, and
            // reports true when a surface found there stands more than 0.3 above the link's level.
            double reach = link.Width / 2d + 1.5;
            foreach (int side in new[] { 1, -1 })
            {
                if (network.Surface(x - headingZ * reach * side, z + headingX * reach * side, out float height, link) && height - level > 0.3)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the ramp range from each run: runs (0, 10) with ramp (0, 4) become (4, 10); a
        /// run lying wholly inside the ramp disappears.
        /// </summary>
        private List<(double, double)> OnGroundLess(RoadNetwork.Link link, List<(double, double)> runs)
        {
            (double, double)? ramp = RampOf(link);
            if (!ramp.HasValue)
                return runs;
            var (rampFrom, rampTo) = ramp.Value;
            var rest = new List<(double, double)>();
            foreach (var (from, to) in runs)
            {
                if (from < rampFrom)
                    rest.Add((from, Math.Min(to, rampFrom)));
                if (to > rampTo)
                    rest.Add((Math.Max(from, rampTo), to));
            }
            return rest;
        }

        /// <summary>
        /// Merges consecutive segments into (from, to, isSurface) stretches, where segment i spans
        /// Line[i] to Line[i + 1]. Segments [Surface, Surface, other] with lengths 3, 4, 5 give (0,
        /// 7, true) and (7, 12, false); no segments gives an empty list.
        /// </summary>
        private static List<(double, double, bool)> Stretches(RoadNetwork.Link link)
        {
            var stretches = new List<(double, double, bool)>();
            double along = 0d;
            double start = 0d;
            for (int i = 0; i < link.Segments.Count; i++)
            {
                double length = RoadNetwork.Flat(link.Line[i], link.Line[i + 1]);
                if (i > 0 && (link.Segments[i] == RoadStructure.Surface) != (link.Segments[i - 1] == RoadStructure.Surface))
                {
                    stretches.Add((start, along, link.Segments[i - 1] == RoadStructure.Surface));
                    start = along;
                }
                along += length;
            }
            if (link.Segments.Count > 0)
                stretches.Add((start, along, link.Segments[link.Segments.Count - 1] == RoadStructure.Surface));
            return stretches;
        }

        private void CutCuttings()
        {
            if (cuttings.Count == 0)
                return;
            // Asphalt is cut along with its owners list; sidewalk has no owner list.
            SubtractCuttings(asphalt, owners);
            SubtractCuttings(sidewalk, null);
        }

        private float UnderHeight(Point64 p, List<(Path64, Rect64, int)> near)
        {
            return UnderHeight(p, near, out _);
        }
    }
}
