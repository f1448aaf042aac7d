/*
 * Sets how wide each street of the network is and where its junctions stop, and runs the whole
 * build. Build lays the network from the arena's roads. It lays it a second time when
 * CoverOpenUnderGround reports covering segments, and then paves it. Each lay runs a fixed
 * pipeline in which ReadBarriers collects ground-level crossing and island walkway segments;
 * Parted, Bound and Bounded use them to part streets, stop arms and clip junction outlines. Widen
 * then samples every street once per metre and narrows its half widths and sidewalks where another
 * street runs too close. It then tapers continuing streets and fits arm sides to junction
 * outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadNetwork
{
    /// <summary>Reads the ground-level crossing and island walkways that part and bound the junctions.</summary>
    private void ReadBarriers(ArenaData arena)
    {
        // Both lists are cleared first, so a repeated call never keeps segments from an earlier
        // arena. With the option off or no arena they stay empty, which makes Parted return false,
        // BarrierAlong return NaN and Bounded hand back its outline unchanged.
        barriers.Clear();
        crossings.Clear();
        if (!WalkwayJunctions || arena == null)
        {
            return;
        }
        foreach (ArenaWalkway walkway in arena.Walkways)
        {
            // Only ground-level walkways that are not plain paths count. Each consecutive pair of
            // points becomes one barrier segment, and crossings are also listed apart for Bounded.
            // A walkway with n points gives n − 1 segments; one with a single point gives none.
            if (walkway.Layer == 0 && walkway.Kind != WalkwayKind.Path)
            {
                for (int i = 0; i + 1 < walkway.Points.Count; i++)
                {
                    barriers.Add((walkway.Points[i], walkway.Points[i + 1]));
                    if (walkway.Kind == WalkwayKind.Crossing)
                    {
                        crossings.Add((walkway.Points[i], walkway.Points[i + 1]));
                    }
                }
            }
        }
        if (barriers.Count > 0)
        {
            Report.Add(string.Format("N4b {0} crossing and island segments part and bound the junctions", barriers.Count));
        }
    }

    /// <summary>
    /// True when the segment from a to b, in map X and Z, crosses any barrier as Cross judges it.
    /// With no barriers it is false without testing.
    /// </summary>
    private bool Parted(Point2 a, Point2 b)
    {
        if (barriers.Count == 0)
        {
            return false;
        }
        foreach ((Point2 start, Point2 end) in barriers)
        {
            if (Cross(a, b, start, end))
            {
                return true;
            }
        }
        return false;
    }

    private bool Parted(RoadNetwork.Link link)
    {
        // Tests the link's polyline segment by segment on the ground plane, ignoring height, and
        // stops at the first segment a barrier parts.
        for (int i = 0; i + 1 < link.Line.Count; i++)
        {
            if (Parted(new Point2(link.Line[i].X, link.Line[i].Z), new Point2(link.Line[i + 1].X, link.Line[i + 1].Z)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>How far along the arm from its node the first barrier lies, or NaN if none lies within reach.</summary>
    private float BarrierAlong(RoadNetwork.Arm arm, double reach)
    {
        if (barriers.Count == 0)
        {
            return float.NaN;
        }
        // The line is walked from the arm's own node: forward from index 0 when the arm is at the
        // link's start, backward from the last point otherwise. That way walked is always the
        // distance from the node. A segment that starts within reach is still tested, and the
        // result itself is checked against reach.
        List<Point3> line = arm.Link.Line;
        double walked = 0d;
        for (int i = 0; i + 1 < line.Count && walked <= reach; i++)
        {
            int from = arm.AtStart ? i : line.Count - 1 - i;
            int to = arm.AtStart ? i + 1 : line.Count - 2 - i;
            Point2 p = new Point2(line[from].X, line[from].Z);
            Point2 q = new Point2(line[to].X, line[to].Z);
            double length = Math.Sqrt((double)(q.X - p.X) * (q.X - p.X) + (double)(q.Z - p.Z) * (q.Z - p.Z));
            // nearest stays at double.MaxValue unless a barrier meets this segment. Meet only
            // succeeds with t in 0..1, so nearest <= 1 means a hit, and t times length is the
            // metres into the segment. Example: walked 12 and a 10 m segment hit at t 0.3 give 15,
            // if reach is at least 15.
            double nearest = double.MaxValue;
            foreach ((Point2 start, Point2 end) in barriers)
            {
                if (Meet(p, q, start, end, out double t))
                {
                    nearest = Math.Min(nearest, t);
                }
            }
            if (nearest <= 1d && walked + nearest * length <= reach)
            {
                return (float)(walked + nearest * length);
            }
            walked += length;
        }
        return float.NaN;
    }

    private void Bound(RoadNetwork.Arm arm)
    {
        // Looks for a barrier up to CrossingHalf beyond the arm's current cut. When one is found,
        // Bound is set to half a crossing short of it but never inside Core, and Cut is pulled
        // back to Bound. Example with Core 6, Cut 10, CrossingHalf 2: a barrier at 9 m gives Bound
        // max(6, 7) = 7 and Cut 7. With no barrier in reach the arm is unchanged.
        float at = BarrierAlong(arm, arm.Cut + CrossingHalf);
        if (float.IsNaN(at))
        {
            return;
        }
        arm.Bound = Math.Max(arm.Core, at - CrossingHalf);
        arm.Cut = Math.Min(arm.Cut, arm.Bound);
    }

    /// <summary>Cuts a junction's outline back to the node's side of the crossings over its arms.</summary>
    private Point2[] Bounded(RoadNetwork.Node node, Point2[] outline)
    {
        // Outlines with fewer than three points, and nodes when there are no crossings, are handed
        // back as they are.
        if (crossings.Count == 0 || outline.Length < 3)
        {
            return outline;
        }
        // Each crossing that lies over one of the node's ground arms, is at least 0.5 m long and
        // has its midpoint within 40 m of the node becomes a cutting rectangle. The rectangle is
        // the crossing stretched 4 m past both ends and pushed 40 m to the side away from the
        // node.
        PathsD cuts = new PathsD();
        foreach ((Point2 from, Point2 to) in crossings)
        {
            double dx = to.X - from.X;
            double dz = to.Z - from.Z;
            double length = Math.Sqrt(dx * dx + dz * dz);
            if (length < 0.5 || !OverArm(node, from, to))
            {
                continue;
            }
            double ux = dx / length;
            double uz = dz / length;
            double midX = (from.X + to.X) / 2d;
            double midZ = (from.Z + to.Z) / 2d;
            if (Math.Sqrt((midX - node.X) * (midX - node.X) + (midZ - node.Z) * (midZ - node.Z)) > 40d)
            {
                continue;
            }
            // (nx, nz) is the crossing's left normal, and side is the node's signed distance from
            // the crossing's line along it. A node within 0.5 m of the line has no clear side, so
            // that crossing is skipped. Otherwise the normal is flipped when needed so it points
            // away from the node.
            double nx = -uz;
            double nz = ux;
            double side = (node.X - from.X) * nx + (node.Z - from.Z) * nz;
            if (Math.Abs(side) < 0.5)
            {
                continue;
            }
            if (side > 0d)
            {
                nx = -nx;
                nz = -nz;
            }
            double startX = from.X - ux * 4d;
            double startZ = from.Z - uz * 4d;
            double endX = to.X + ux * 4d;
            double endZ = to.Z + uz * 4d;
            PathD cut = new PathD();
            cut.Add(new PointD(startX, startZ));
            cut.Add(new PointD(endX, endZ));
            cut.Add(new PointD(endX + nx * 40d, endZ + nz * 40d));
            cut.Add(new PointD(startX + nx * 40d, startZ + nz * 40d));
            cuts.Add(cut);
        }
        if (cuts.Count == 0)
        {
            return outline;
        }
        // The outline becomes a Clipper path with Z as its y. The rectangles are subtracted with a
        // non-zero fill at three decimal places, which can leave several pieces.
        PathD subject = new PathD(outline.Length);
        foreach (Point2 point in outline)
        {
            subject.Add(new PointD(point.X, point.Z));
        }
        PathsD subjects = new PathsD();
        subjects.Add(subject);
        PathsD pieces = Clipper.Difference(subjects, cuts, FillRule.NonZero, 3);
        PathD kept = null;
        double keptArea = 0d;
        // Pieces with fewer than three points are ignored. The first piece that holds the node,
        // its edge included, wins at once; until then the largest piece by area is kept.
        foreach (PathD piece in pieces)
        {
            if (piece.Count < 3)
            {
                continue;
            }
            if (!Clipper.IsPositive(piece) && Clipper.Area(piece) > 0d)
            {
                continue;
            }
            double area = Math.Abs(Clipper.Area(piece));
            if (Clipper.PointInPolygon(new PointD(node.X, node.Z), piece, 2) != PointInPolygonResult.IsOutside)
            {
                kept = piece;
                break;
            }
            if (area > keptArea)
            {
                kept = piece;
                keptArea = area;
            }
        }
        // When nothing usable is left, or the kept piece is under 1 square metre, the uncut
        // outline is returned instead of a sliver.
        if (kept == null || Math.Abs(Clipper.Area(kept)) < 1d)
        {
            return outline;
        }
        Point2[] bounded = new Point2[kept.Count];
        for (int i = 0; i < kept.Count; i++)
        {
            // Clipper's y goes back into Point2's Z.
            bounded[i] = new Point2((float)kept[i].x, (float)kept[i].y);
        }
        return bounded;
    }

    /// <summary>Whether the segment crosses one of the node's ground-level arms within 40 m of it.</summary>
    private static bool OverArm(RoadNetwork.Node node, Point2 p, Point2 q)
    {
        // Only arms on layer 0 count. Each arm's line is walked from the node, and a segment is
        // tested while the distance walked before it is at most 40 m, so the last tested segment
        // may reach past 40 m.
        foreach (RoadNetwork.LinkEnd end in node.Ends)
        {
            if (end.Link.Layer != 0)
            {
                continue;
            }
            List<Point3> line = end.Link.Line;
            double walked = 0d;
            for (int i = 0; i + 1 < line.Count && walked <= 40d; i++)
            {
                int from = end.AtStart ? i : line.Count - 1 - i;
                int to = end.AtStart ? i + 1 : line.Count - 2 - i;
                Point2 a = new Point2(line[from].X, line[from].Z);
                Point2 b = new Point2(line[to].X, line[to].Z);
                if (Meet(a, b, p, q, out double _))
                {
                    return true;
                }
                walked += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Z - a.Z) * (b.Z - a.Z));
            }
        }
        return false;
    }

    /// <summary>
    /// Intersects segments ab and pq by the 2D cross product: t is the fraction along ab and u the
    /// fraction along pq, and both must lie in 0..1. Parallel or collinear segments never meet
    /// here, even when they overlap. t is written even when the result is false. Example: a (0,0),
    /// b (10,0), p (4,−2), q (4,2) give t 0.4 and u 0.5.
    /// </summary>
    private static bool Meet(Point2 a, Point2 b, Point2 p, Point2 q, out double t)
    {
        t = 0d;
        double abX = b.X - a.X;
        double abZ = b.Z - a.Z;
        double pqX = q.X - p.X;
        double pqZ = q.Z - p.Z;
        double denominator = abX * pqZ - abZ * pqX;
        if (Math.Abs(denominator) < 1e-09)
        {
            return false;
        }
        double apX = p.X - a.X;
        double apZ = p.Z - a.Z;
        t = (apX * pqZ - apZ * pqX) / denominator;
        double u = (apX * abZ - apZ * abX) / denominator;
        return t >= 0d && t <= 1d && u >= 0d && u <= 1d;
    }

    /// <summary>
    /// Metres along streets where Widen could not open enough room between two streets, counted at
    /// 0.5 per one-metre sample.
    /// </summary>
    public float Squeezed { get; private set; }

    /// <summary>
    /// Number of one-metre samples in which Widen narrowed any half width or sidewalk, reported as
    /// metres.
    /// </summary>
    public float Narrowed { get; private set; }

    /// <summary>
    /// True when the boulevard has a trench and the other street lies on a lower layer within half
    /// the boulevard's median. Widen checks both orders and leaves such pairs alone.
    /// </summary>
    private static bool TrenchMedian(RoadNetwork.Link boulevard, RoadNetwork.Link trench, double distance)
    {
        return boulevard.Trench > 0f && trench.Layer < boulevard.Layer && distance < boulevard.Median / 2f;
    }

    /// <summary>Gives every street its half widths and sidewalks, narrowed where another street runs too close beside it.</summary>
    private void Widen()
    {
        // Segments of all streets are bucketed once in 16 m cells, so each sample checks only
        // nearby streets. nearest is reused for every sample and holds, per other street, the
        // closest point found.
        Dictionary<(int, int), List<(RoadNetwork.Link, int, double)>> grid = SegmentGrid();
        double squeezed = 0d;
        int narrowed = 0;
        Dictionary<RoadNetwork.Link, (double Distance, double Along, double X, double Z)> nearest =
            new Dictionary<RoadNetwork.Link, (double Distance, double Along, double X, double Z)>();
        foreach (RoadNetwork.Link link in Links)
        {
            // One sample per metre plus one: a 10.4 m street gets 12 samples, the last clamped to
            // 10.4. All four arrays start at full width. Streets marked Inside keep them as they
            // are and skip both the narrowing and the easing.
            int count = (int)Math.Ceiling(link.Length / 1f) + 1;
            link.HalfLeft = Filled(count, link.Width / 2f);
            link.HalfRight = Filled(count, link.Width / 2f);
            link.SideLeft = Filled(count, Sidewalk);
            link.SideRight = Filled(count, Sidewalk);
            if (link.Inside)
            {
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                float along = Math.Min(i * 1f, link.Length);
                // Samples inside the cut-back at either end, within CutFrom of the start or CutTo
                // of the end, are not narrowed.
                if (along < link.CutFrom || along > link.Length - link.CutTo)
                {
                    continue;
                }
                (double x, double z) = PointAlong(link.Line, along);
                (double headX, double headZ) = Heading(link.Line, along);
                nearest.Clear();
                // Neighbours are searched within this street's half width, two sidewalks and 20 m
                // more, over every cell the square around the sample touches. A segment listed in
                // several cells is simply seen again.
                float reach = link.Width / 2f + Sidewalk + 20f + Sidewalk;
                for (int cellX = CellOf(x - reach); cellX <= CellOf(x + reach); cellX++)
                {
                    for (int cellZ = CellOf(z - reach); cellZ <= CellOf(z + reach); cellZ++)
                    {
                        if (!grid.TryGetValue((cellX, cellZ), out List<(RoadNetwork.Link, int, double)> segments))
                        {
                            continue;
                        }
                        foreach ((RoadNetwork.Link other, int segment, double start) in segments)
                        {
                            if (other == link)
                            {
                                continue;
                            }
                            Point3 first = other.Line[segment];
                            Point3 second = other.Line[segment + 1];
                            // A street on another layer is still considered only when its segment
                            // is open surface, this street is open surface here, and their heights
                            // differ by less than Clear. Any other cross-layer segment is ignored.
                            if (other.Layer != link.Layer
                                && !(other.Segments[segment] == RoadStructure.Surface && OpenAt(link, along)
                                    && Math.Abs((first.Y + second.Y) / 2f - LevelOnMap(link, along)) < Clear))
                            {
                                continue;
                            }
                            double distance = Distance(x, z, first.X, first.Z, second.X, second.Z, out double t);
                            // A closest point at the very tip of another street that ends there as
                            // a dead end does not count.
                            if (t <= 1e-06 && segment == 0 && other.From.Kind == RoadNetwork.NodeKind.End)
                            {
                                continue;
                            }
                            if (t >= 0.999999 && segment == other.Line.Count - 2 && other.To.Kind == RoadNetwork.NodeKind.End)
                            {
                                continue;
                            }
                            // Per other street only the nearest point is kept. It stores its
                            // distance, its distance along that street (segment start plus t of
                            // the segment's flat length) and its map position.
                            if (!nearest.TryGetValue(other, out var known) || known.Distance > distance)
                            {
                                nearest[other] = (distance, start + Flat(first, second) * t,
                                    first.X + (second.X - first.X) * t, first.Z + (second.Z - first.Z) * t);
                            }
                        }
                    }
                }
                bool unresolved = false;
                foreach (KeyValuePair<RoadNetwork.Link, (double Distance, double Along, double X, double Z)> entry in nearest)
                {
                    RoadNetwork.Link other = entry.Key;
                    (double distance, double otherAlong, double otherX, double otherZ) = entry.Value;
                    // Unless an arm of this street lists the other among its Parting streets, a
                    // point inside the other street's cut-back is ignored. Points near a node
                    // where the two streets meet, and trench-and-median pairs, are ignored too.
                    if (!Parts(link, other) && (otherAlong < other.CutFrom || otherAlong > other.Length - other.CutTo))
                    {
                        continue;
                    }
                    if (Meet(link, other, otherX, otherZ) || TrenchMedian(link, other, distance) || TrenchMedian(other, link, distance))
                    {
                        continue;
                    }
                    // shortfall is how far the two streets and their sidewalks overlap. Example:
                    // widths 8 and 12 with a Sidewalk of 3 need 4 + 3 + 6 + 3 = 16 m, so 10 m
                    // apart gives a shortfall of 6.
                    double shortfall = link.Width / 2f + Sidewalk + other.Width / 2f + Sidewalk - distance;
                    if (shortfall <= 0d)
                    {
                        continue;
                    }
                    // The sign of the offset against the heading's left normal (−hz, hx) picks
                    // which side's arrays are narrowed.
                    bool onLeft = (otherX - x) * -headZ + (otherZ - z) * headX > 0d;
                    if (other.Layer == link.Layer)
                    {
                        besides.Add((link, along, other, otherAlong));
                    }
                    (double sideCut, double carriagewayCut, double remainder) = Share(shortfall, link.Width, other.Width);
                    float[] sides = onLeft ? link.SideLeft : link.SideRight;
                    float[] halves = onLeft ? link.HalfLeft : link.HalfRight;
                    sides[i] = Math.Min(sides[i], (float)(Sidewalk - sideCut));
                    halves[i] = Math.Min(halves[i], (float)(link.Width / 2f - carriagewayCut));
                    if (remainder > 0.1)
                    {
                        unresolved = true;
                    }
                }
                // A sample that could not be opened enough adds half a metre to Squeezed. Any
                // sample with a narrowed side or half counts one toward Narrowed.
                if (unresolved)
                {
                    squeezed += 0.5;
                }
                if (link.SideLeft[i] < Sidewalk || link.SideRight[i] < Sidewalk
                    || link.HalfLeft[i] < link.Width / 2f || link.HalfRight[i] < link.Width / 2f)
                {
                    narrowed++;
                }
            }
            // Easing turns each narrowed stretch into a gradual dip before continuing streets and
            // junction fits narrow further.
            Ease(link.HalfLeft, link.Width / 2f);
            Ease(link.HalfRight, link.Width / 2f);
            Ease(link.SideLeft, Sidewalk);
            Ease(link.SideRight, Sidewalk);
        }
        // Joins and Fit run after all streets are sampled, so their tapers apply on top of the
        // side-by-side narrowing.
        Joins();
        Fit();
        Squeezed = (float)squeezed;
        Narrowed = narrowed * 1f;
        Report.Add(string.Format("W2 {0:0} m narrowed beside another street; {1:0} m could not be narrowed apart enough", Narrowed, Squeezed));
        float widest = 0f;
        foreach ((Point2 _, float cut) in Fitted)
        {
            widest = Math.Max(widest, cut);
        }
        Report.Add(string.Format("W3 {0} arms' sides narrowed to their junction's outline at their node, {1:0.0} m at most", Fitted.Count, widest));
    }

    /// <summary>
    /// Each segment of every non-Inside street is listed in every 16 m cell its bounding box
    /// touches. Each entry holds the segment's index and the flat distance from the street's start
    /// to that segment. Example: a segment from x 10 to 40 at z 5 lands in cells (0,0), (1,0) and
    /// (2,0).
    /// </summary>
    private Dictionary<(int, int), List<(RoadNetwork.Link, int, double)>> SegmentGrid()
    {
        Dictionary<(int, int), List<(RoadNetwork.Link, int, double)>> grid = new Dictionary<(int, int), List<(RoadNetwork.Link, int, double)>>();
        foreach (RoadNetwork.Link link in Links)
        {
            if (link.Inside)
            {
                continue;
            }
            double along = 0d;
            for (int i = 0; i + 1 < link.Line.Count; i++)
            {
                Point3 first = link.Line[i];
                Point3 second = link.Line[i + 1];
                for (int cellX = CellOf(Math.Min(first.X, second.X)); cellX <= CellOf(Math.Max(first.X, second.X)); cellX++)
                {
                    for (int cellZ = CellOf(Math.Min(first.Z, second.Z)); cellZ <= CellOf(Math.Max(first.Z, second.Z)); cellZ++)
                    {
                        if (!grid.TryGetValue((cellX, cellZ), out List<(RoadNetwork.Link, int, double)> cell))
                        {
                            grid[(cellX, cellZ)] = cell = new List<(RoadNetwork.Link, int, double)>();
                        }
                        cell.Add((link, i, along));
                    }
                }
                along += Flat(first, second);
            }
        }
        return grid;
    }

    private bool Parts(RoadNetwork.Link link, RoadNetwork.Link other)
    {
        // True when the street's arm at its start or at its end lists the other street in its
        // Parting set. A missing arm counts as false.
        return (ArmOf(link, true)?.Parting.Contains(other) ?? false)
            || (ArmOf(link, false)?.Parting.Contains(other) ?? false);
    }

    /// <summary>Whether the point on the other street lies where the two streets meet at a shared node.</summary>
    private bool Meet(RoadNetwork.Link link, RoadNetwork.Link other, double x, double z)
    {
        foreach (RoadNetwork.Node node in new[] { link.From, link.To })
        {
            // Only nodes this street shares with the other are checked. The cut is read before
            // that check: CutFrom when the node is the other's start, CutTo otherwise.
            float cut = node == other.From ? other.CutFrom : other.CutTo;
            if (node != other.From && node != other.To)
            {
                continue;
            }
            // At a junction where the other street is cut back more than 0.5 m, no meeting is
            // claimed. Otherwise the point counts as meeting when it lies within both half widths
            // plus 5.2 m of the node.
            if (node.Junction != null && cut > 0.5f)
            {
                continue;
            }
            float reach = link.Width / 2f + other.Width / 2f + 5.2f;
            if ((node.X - x) * (node.X - x) + (node.Z - z) * (node.Z - z) < reach * reach)
            {
                return true;
            }
        }
        return false;
    }

    private void Joins()
    {
        // A join node with two ends tapers one street into the other. At a junction, only ends
        // that pick each other as straightest are tapered, and j > i keeps each pair from being
        // done twice.
        foreach (RoadNetwork.Node node in Nodes)
        {
            if (node.Kind == RoadNetwork.NodeKind.Join && node.Ends.Count == 2)
            {
                Narrow(node.Ends[0], node.Ends[1]);
            }
            else if (node.Kind == RoadNetwork.NodeKind.Junction)
            {
                for (int i = 0; i < node.Ends.Count; i++)
                {
                    int? straightest = Straightest(node.Ends, i);
                    if (straightest is int j && j > i && Straightest(node.Ends, j) == i)
                    {
                        Narrow(node.Ends[i], node.Ends[j]);
                    }
                }
            }
        }
    }

    internal static int? Straightest(IReadOnlyList<RoadNetwork.LinkEnd> ends, int i)
    {
        // Among the other ends StraightOn accepts, picks the one whose Away direction is most
        // nearly opposite end i's, by the largest negated dot product. Returns null when none is
        // straight on.
        int? best = null;
        double bestOpposed = 0d;
        (double ax, double az) = Away(ends[i], 4d);
        for (int j = 0; j < ends.Count; j++)
        {
            if (j == i || !StraightOn(ends[i], ends[j]))
            {
                continue;
            }
            (double bx, double bz) = Away(ends[j], 4d);
            double opposed = -(ax * bx + az * bz);
            if (!best.HasValue || opposed > bestOpposed)
            {
                best = j;
                bestOpposed = opposed;
            }
        }
        return best;
    }

    /// <summary>Narrows each arm's sides at its node to what its junction's outline holds.</summary>
    private void Fit()
    {
        foreach (RoadNetwork.JunctionArea junction in Junctions)
        {
            foreach (RoadNetwork.Arm arm in junction.Arms)
            {
                if (junction.Swept)
                {
                    continue;
                }
                RoadNetwork.Link link = arm.Link;
                // Probes 0.1 m out along the arm's direction from the node. If the junction's
                // outline does not hold that point, the arm is left alone.
                double x = arm.Node.X + arm.X * 0.1;
                double z = arm.Node.Z + arm.Z * 0.1;
                if (!Holds(junction, junction.Parts, link, x, z))
                {
                    continue;
                }
                int count = link.HalfLeft.Length;
                int at = arm.AtStart ? 0 : count - 1;
                foreach (int side in new[] { 1, -1 })
                {
                    // The link's left and right follow its own direction, while side follows the
                    // arm pointing away from the node, so which array side 1 maps to flips with
                    // AtStart.
                    float[] halves = (side == 1) == arm.AtStart ? link.HalfLeft : link.HalfRight;
                    double half = halves[at];
                    // Steps out 0.1 m at a time, perpendicular to the arm, until the point leaves
                    // the outline or the current half width at the node is reached. A side that
                    // fits to within 0.25 m is left as is.
                    double inside = 0d;
                    while (inside < half && Holds(junction, junction.Parts, link,
                        x - side * arm.Z * (inside + 0.1), z + side * arm.X * (inside + 0.1)))
                    {
                        inside += 0.1;
                    }
                    if (inside > half - 0.25)
                    {
                        continue;
                    }
                    // The side keeps at least 2 m and tapers back over SweptIsland or four times
                    // the cut, whichever is longer. Example: a half of 5 with the outline left at
                    // 3.2 gives kept 3.2, a cut of 1.8 recorded in Fitted, and a taper of
                    // max(SweptIsland, 7.2) m.
                    float kept = (float)Math.Max(2d, inside);
                    double length = Math.Max(SweptIsland, 4d * (half - kept));
                    Fitted.Add((new Point2(arm.Node.X, arm.Node.Z), (float)(half - kept)));
                    for (int r = 0; r < count; r++)
                    {
                        // Sample r lies r metres from the link's start, so its distance from the
                        // node is r at the start or Length − r at the end. Beyond the taper
                        // nothing changes, and min keeps any narrower value already there.
                        float along = arm.AtStart ? r * 1f : link.Length - r * 1f;
                        if (along > length)
                        {
                            continue;
                        }
                        halves[r] = Math.Min(halves[r], kept + (float)(half - kept) * StreetProfile.Smooth((float)(along / length)));
                    }
                }
            }
        }
    }

    internal static bool StraightOn(RoadNetwork.LinkEnd a, RoadNetwork.LinkEnd b)
    {
        // Ends of the same street, or on different layers, are never straight on. Otherwise the
        // dot product of their Away vectors must be below −cos(π/18); for unit vectors that means
        // pointing more than 170° apart.
        if (a.Link == b.Link || a.Link.Layer != b.Link.Layer)
        {
            return false;
        }
        (double ax, double az) = Away(a, 4d);
        (double bx, double bz) = Away(b, 4d);
        return ax * bx + az * bz < -Math.Cos(Math.PI / 18);
    }

    /// <summary>Tapers the wider of two streets that continue each other down to the narrower one's width.</summary>
    private static void Narrow(RoadNetwork.LinkEnd a, RoadNetwork.LinkEnd b)
    {
        // The same street on both ends, or widths within 0.1 m of each other, are left alone.
        if (a.Link == b.Link || Math.Abs(a.Link.Width - b.Link.Width) < 0.1f)
        {
            return;
        }
        bool firstWider = a.Link.Width > b.Link.Width;
        RoadNetwork.LinkEnd wide = firstWider ? a : b;
        RoadNetwork.LinkEnd narrow = firstWider ? b : a;
        float wideHalf = wide.Link.Width / 2f;
        float narrowHalf = narrow.Link.Width / 2f;
        // The wider street's two halves are capped by a curve from the narrow half at the node
        // back to its own half. Example: widths 10 and 7 give halves 5 and 3.5 and a taper of
        // max(Taper, 6) m.
        float length = Math.Max(Taper, 4f * (wideHalf - narrowHalf));
        float[][] halves = { wide.Link.HalfLeft, wide.Link.HalfRight };
        int count = halves[0].Length;
        for (int i = 0; i < count; i++)
        {
            float along = wide.AtStart ? i * 1f : wide.Link.Length - i * 1f;
            if (along > length)
            {
                continue;
            }
            float half = narrowHalf + (wideHalf - narrowHalf) * StreetProfile.Smooth(along / length);
            foreach (float[] values in halves)
            {
                values[i] = Math.Min(values[i], half);
            }
        }
    }

    /// <summary>Splits a shortfall between two streets: sidewalks first, then carriageways; returns this street's
    /// sidewalk cut, carriageway cut and what neither could give.</summary>
    private static (double, double, double) Share(double shortfall, double mine, double theirs)
    {
        // ratio is this street's share of the two widths. Sidewalks give first, at most 2.3 m
        // each, and the max with the total minus the other side's cap puts here what the other
        // side cannot take. Carriageways give the rest, each keeping at least a 2 m half. Example:
        // shortfall 6 with widths 8 and 12 gives ratio 0.4, a sidewalk cut of 2.3, 1.4 remaining,
        // a carriageway cut of 0.56 and nothing left over.
        double ratio = mine / Math.Max(1e-06, mine + theirs);
        double sideGive = 2.3f;
        double fromSides = Math.Min(shortfall, 2d * sideGive);
        double mySide = Math.Min(sideGive, Math.Max(fromSides * ratio, fromSides - sideGive));
        double remaining = shortfall - fromSides;
        double myRoom = Math.Max(0d, mine / 2d - 2d);
        double theirRoom = Math.Max(0d, theirs / 2d - 2d);
        double fromCarriageways = Math.Min(remaining, myRoom + theirRoom);
        double myCarriageway = Math.Min(myRoom, Math.Max(fromCarriageways * ratio, fromCarriageways - theirRoom));
        return (mySide, myCarriageway, remaining - fromCarriageways);
    }

    private static void Ease(float[] values, float full)
    {
        // After Close fills short gaps, each sample is capped by a ramp from every narrowed sample
        // within ceil(SweptIsland) samples, rising back to full over Taper samples. Ramps read the
        // closed values and are copied back only at the end, so they don't compound. Example: full
        // 5 and a lone 3 give 4 at Taper / 2 samples away, if that lies within reach.
        Close(values, full);
        int reach = (int)Math.Ceiling(SweptIsland);
        float[] eased = (float[])values.Clone();
        for (int i = 0; i < values.Length; i++)
        {
            for (int j = Math.Max(0, i - reach); j <= Math.Min(values.Length - 1, i + reach); j++)
            {
                if (values[j] < full)
                {
                    float blend = Math.Min(1f, Math.Abs(i - j) * 1f / Taper);
                    eased[i] = Math.Min(eased[i], values[j] + (full - values[j]) * blend);
                }
            }
        }
        Array.Copy(eased, values, values.Length);
    }

    private static void Close(float[] values, float full)
    {
        // Runs a closing on the narrowing depth, full − value, over a five-sample window: the
        // deepest nearby depth is spread out, then shrunk by the shallowest spread value nearby.
        // Values are only ever lowered, and values above full add no depth. Example: depth 1 at
        // samples 3 and 6 gives samples 4 and 5 depth 1 as well.
        int reach = 2;
        int count = values.Length;
        float[] dilated = new float[count];
        for (int i = 0; i < count; i++)
        {
            float deepest = 0f;
            for (int j = Math.Max(0, i - reach); j <= Math.Min(count - 1, i + reach); j++)
            {
                deepest = Math.Max(deepest, full - values[j]);
            }
            dilated[i] = deepest;
        }
        for (int i = 0; i < count; i++)
        {
            float shallowest = float.MaxValue;
            for (int j = Math.Max(0, i - reach); j <= Math.Min(count - 1, i + reach); j++)
            {
                shallowest = Math.Min(shallowest, dilated[j]);
            }
            values[i] = Math.Min(values[i], full - shallowest);
        }
    }

    private static float[] Filled(int count, float value)
    {
        float[] values = new float[count];
        for (int i = 0; i < count; i++)
        {
            values[i] = value;
        }
        return values;
    }

    private static int CellOf(double value)
    {
        // Floor keeps negative coordinates in their own cells, so −0.5 maps to cell −1 rather than
        // 0.
        return (int)Math.Floor(value / 16d);
    }

    public static (double, double) Heading(List<Point3> line, double along)
    {
        // Walks the segments, taking off each length while along lies past it and it is not the
        // last segment. It returns the unit direction of the segment reached, and zero-length
        // segments are always passed over. A point exactly on a vertex takes the earlier segment;
        // a line with no usable segment gives (1, 0).
        for (int i = 1; i < line.Count; i++)
        {
            double length = Flat(line[i - 1], line[i]);
            if (along > length && i < line.Count - 1 || length < 1e-09)
            {
                along -= length;
            }
            else
            {
                return ((line[i].X - line[i - 1].X) / length, (line[i].Z - line[i - 1].Z) / length);
            }
        }
        return (1d, 0d);
    }

    private static bool OpenAt(RoadNetwork.Link link, double along)
    {
        return link.Segments[SegmentAt(link, along)] == RoadStructure.Surface;
    }

    private static float LevelOnMap(RoadNetwork.Link link, double along)
    {
        // Adds up the flat lengths before the segment SegmentAt picks, then interpolates the
        // height within it. t is clamped to 0..1 and is 0 on a zero-length segment.
        int segment = SegmentAt(link, along);
        double start = 0d;
        for (int i = 0; i < segment; i++)
        {
            start += Flat(link.Line[i], link.Line[i + 1]);
        }
        double length = Flat(link.Line[segment], link.Line[segment + 1]);
        double t = length < 1e-09 ? 0d : Math.Max(0d, Math.Min(1d, (along - start) / length));
        return (float)(link.Line[segment].Y + (link.Line[segment + 1].Y - link.Line[segment].Y) * t);
    }

    private static int SegmentAt(RoadNetwork.Link link, double along)
    {
        // Picks the first segment whose end is at or past along, and the last segment for anything
        // beyond the end. It returns 0 when the line has fewer than two points.
        for (int i = 0; i + 1 < link.Line.Count; i++)
        {
            double length = Flat(link.Line[i], link.Line[i + 1]);
            if (along <= length || i + 2 == link.Line.Count)
            {
                return i;
            }
            along -= length;
        }
        return 0;
    }

    public static RoadNetwork Build(ArenaData arena, IReadOnlyDictionary<ArenaRoad, (bool, int)> traffic = null)
    {
        // Underground dead ends are dropped from the arena before laying. When
        // CoverOpenUnderGround reports covering, the network is laid again from scratch, carrying
        // over the first lay's opened list, the covered segments and its covered-run report lines.
        // A covered entry with a NaN third value counts as covered; any other counts as split.
        DropUndergroundDeadEnds(arena);
        RoadNetwork network = Lay(arena, traffic);
        List<(int, int, float, float, float)> covered = new List<(int, int, float, float, float)>();
        if (network.CoverOpenUnderGround(arena, covered))
        {
            RoadNetwork first = network;
            network = Lay(arena, traffic);
            network.Opened.AddRange(first.Opened);
            network.CoveredUnder.AddRange(covered);
            network.Report.Add(string.Format("P3g {0} open segments under the ground's asphalt covered, {1} split",
                covered.Count(c => float.IsNaN(c.Item3)), covered.Count(c => !float.IsNaN(c.Item3))));
            network.Report.AddRange(first.coveredRuns);
        }
        network.Pave(arena);
        return network;
    }

    private static RoadNetwork Lay(ArenaData arena, IReadOnlyDictionary<ArenaRoad, (bool, int)> traffic)
    {
        RoadNetwork network = new RoadNetwork();
        List<RoadNetwork.Way> ways = new List<RoadNetwork.Way>();
        foreach (ArenaRoad road in arena.Roads)
        {
            // Roads with fewer than two points are not turned into ways.
            if (road.Points.Count >= 2)
            {
                ways.Add(RoadNetwork.Way.Of(road, traffic));
            }
        }
        // The steps run in this fixed order. Widen reads Junctions, arms, outlines and each link's
        // cuts, none of which it sets itself, so it comes after the steps that set them and before
        // Level and Measure.
        network.MakeBoulevards(ways);
        network.SnapEnds(ways);
        network.CrossWays(ways);
        network.Connect(ways);
        network.JoinStraight();
        network.DropStubs();
        network.DropIslands();
        network.ReadBarriers(arena);
        network.ReadIslands(arena);
        network.FindJunctions();
        network.OpenCoveredInsideJunctions(arena);
        network.Widen();
        network.Level();
        network.Measure(arena);
        return network;
    }

    public static void Open(ArenaData arena, IReadOnlyList<(int, int)> opened)
    {
        // Sets every listed (road index, segment index) pair to open surface, with one reshape per
        // road using a copy of its points. Listing a segment twice has no further effect.
        foreach (IGrouping<int, (int, int)> group in opened.GroupBy(o => o.Item1))
        {
            ArenaRoad road = arena.Roads[group.Key];
            List<RoadStructure> segments = new List<RoadStructure>(road.Segments);
            foreach (var (_, segment) in group)
            {
                segments[segment] = RoadStructure.Surface;
            }
            road.Reshape(new List<Point3>(road.Points), segments);
        }
    }
}
