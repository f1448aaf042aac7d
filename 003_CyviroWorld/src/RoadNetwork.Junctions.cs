using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.World;

/// <summary>
/// The junction areas found on the links, the measures taken once the network is levelled,
/// and the covering of open cuts that run under the ground's streets.
/// </summary>
public sealed partial class RoadNetwork
{
    /// <summary>The arm a link makes at one of its ends, or null where that end is no junction.</summary>
    public Arm ArmOf(Link link, bool atStart)
    {
        return arms.TryGetValue((link, atStart), out Arm arm) ? arm : null;
    }

    /// <summary>
    /// Makes a junction area at every junction node, with an arm for each link leaving it cut
    /// back past the corners between neighbouring arms. Where the arms of a link's two ends meet
    /// along it, the link lies inside one junction and its two areas become one. Each area's
    /// outline is the rounded shape of its arms, cut back at crossings, with the strips of its
    /// inside links.
    /// </summary>
    private void FindJunctions()
    {
        Junctions.Clear();
        arms.Clear();
        foreach (Node node in Nodes) node.Junction = null;
        foreach (Link link in Links) { link.Inside = false; link.CutFrom = 0; link.CutTo = 0; }
        foreach (Node node in Nodes)
        {
            if (node.Kind != NodeKind.Junction) continue;
            var area = new JunctionArea();
            area.Nodes.Add(node);
            node.Junction = area;
            Junctions.Add(area);
        }

        int inside = 0;
        bool merged = true;
        while (merged)
        {
            merged = false;
            arms.Clear();
            foreach (JunctionArea area in Junctions) Cut(area);
            foreach (Link link in Links)
            {
                JunctionArea from = link.From.Junction, to = link.To.Junction;
                if (link.Inside || from == null || to == null) continue;
                if (ArmOf(link, true).Cut + ArmOf(link, false).Cut < link.Length) continue;
                link.Inside = true;
                inside++;
                if (!ReferenceEquals(from, to))
                {
                    foreach (Node node in to.Nodes) { node.Junction = from; from.Nodes.Add(node); }
                    Junctions.Remove(to);
                }
                merged = true;
                break;
            }
        }

        foreach (JunctionArea area in Junctions)
        {
            foreach (Arm arm in area.Arms)
                if (arm.AtStart) arm.Link.CutFrom = arm.Cut; else arm.Link.CutTo = arm.Cut;
            area.Round.AddRange(RoundOutline(area));
            if (area.Round.Count >= 3)
                area.Parts.Add(Bounded(area.Nodes[0], area.Round.ToArray()));
            foreach (Node node in area.Nodes)
                foreach (LinkEnd end in node.Ends)
                    if (end.Link.Inside && end.AtStart)
                        area.Parts.Add(Strip(end.Link, area, area.Parts.ToArray()));
        }
        SweepJunctions();
        Report.Add($"J1 {Junctions.Count} junctions, {inside} links inside them");
    }

    /// <summary>
    /// The area's arms, one for each outside link leaving its nodes, in turn about its centre,
    /// each cut back past the corners it makes with its neighbours and held short of a barrier.
    /// Arms that collide part from each other.
    /// </summary>
    private void Cut(JunctionArea area)
    {
        area.Arms.Clear();
        area.Corners.Clear();
        area.X = area.Nodes.Average(n => (double)n.X);
        area.Z = area.Nodes.Average(n => (double)n.Z);
        foreach (Node node in area.Nodes)
            foreach (LinkEnd end in node.Ends)
            {
                if (end.Link.Inside) continue;
                (double x, double z) = Away(end, 4);
                var arm = new Arm
                {
                    Link = end.Link, AtStart = end.AtStart, Node = node, X = x, Z = z,
                    Half = end.Link.Width / 2f, Angle = Math.Atan2(z, x), Cut = MeetCut,
                };
                area.Arms.Add(arm);
                arms[(arm.Link, arm.AtStart)] = arm;
            }
        // Arms go round the centre by the bearing of a point a little out along each, which for
        // a single node is the arm's own heading.
        area.Arms.Sort((a, b) => Bearing(area, a).CompareTo(Bearing(area, b)));
        int count = area.Arms.Count;
        for (int i = 0; i < count && count > 1; i++)
        {
            Arm arm = area.Arms[i], next = area.Arms[(i + 1) % count];
            if (Corner(arm.Node, arm, next).collided)
            {
                arm.Parting.Add(next.Link);
                next.Parting.Add(arm.Link);
            }
        }
        foreach (Arm arm in area.Arms)
        {
            arm.Cut = (float)Math.Min(Math.Min(MaxReach, arm.Cut), arm.Link.Length);
            arm.Core = Math.Min(arm.Core, arm.Cut);
            Bound(arm);
        }
    }

    private static double Bearing(JunctionArea area, Arm arm)
    {
        return Math.Atan2(arm.Node.Z + arm.Z * 4 - area.Z, arm.Node.X + arm.X * 4 - area.X);
    }

    /// <summary>Takes the measures of the levelled network: steps, grades and how much of the map's roads it carries.</summary>
    private void Measure(ArenaData arena)
    {
        MeasureLevels();
        var carried = new HashSet<ArenaRoad>();
        foreach (Link link in Links) carried.UnionWith(link.Sources);
        double left = 0;
        foreach (ArenaRoad road in arena.Roads)
            if (!carried.Contains(road)) left += Length(road);
        Gates["N6 roads left out m"] = (float)left;
    }

    /// <summary>
    /// Covers the open stretches of roads below ground that run under a street on the ground
    /// at least CrossLevel below it, so the cut does not open through the street above. Part of
    /// a segment is split off first; stretches under CoverLeast are left, and open ends shorter
    /// than CoverStub go with the cover. Every edit is listed for replaying with CoverUnder.
    /// </summary>
    private bool CoverOpenUnderGround(ArenaData arena, List<(int, int, float, float, float)> covered)
    {
        int before = covered.Count;
        for (int w = 0; w < arena.Roads.Count; w++)
        {
            ArenaRoad road = arena.Roads[w];
            if (road.Layer >= 0) continue;
            var edits = new List<(int, int, float, float, float)>();
            // From the last segment back, so splitting one leaves the indices before it in place.
            for (int s = road.Segments.Count - 1; s >= 0; s--)
            {
                if (road.Segments[s] != RoadStructure.Surface) continue;
                Point3 p = road.Points[s], q = road.Points[s + 1];
                double length = Flat(p, q);
                int steps = Math.Max(1, (int)Math.Ceiling(length / CoverStep));
                int firstUnder = -1, lastUnder = -1;
                for (int i = 0; i < steps; i++)
                {
                    double t = (i + 0.5) / steps;
                    float y = p.Y + (q.Y - p.Y) * (float)t;
                    if (!Surface(p.X + (q.X - p.X) * t, p.Z + (q.Z - p.Z) * t, out float ground) || ground - y < CrossLevel) continue;
                    if (firstUnder < 0) firstUnder = i;
                    lastUnder = i;
                }
                if (firstUnder < 0) continue;
                double from = firstUnder * length / steps, to = (lastUnder + 1) * length / steps;
                if (to - from < CoverLeast) continue;
                if (from < CoverStub) from = 0;
                if (length - to < CoverStub) to = length;
                Point3 At(double along)
                {
                    float t = (float)(along / length);
                    return new Point3(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t, p.Z + (q.Z - p.Z) * t);
                }
                int cover = s;
                if (to < length) { Point3 end = At(to); edits.Add((w, s, end.X, end.Y, end.Z)); }
                if (from > 0) { Point3 start = At(from); edits.Add((w, s, start.X, start.Y, start.Z)); cover = s + 1; }
                edits.Add((w, cover, float.NaN, float.NaN, float.NaN));
                coveredRuns.Add($"P3g '{road.Name}' {to - from:0} m open under the ground's asphalt covered from ({At(from).X:0},{At(from).Z:0})");
            }
            CoverUnder(arena, edits);
            covered.AddRange(edits);
        }
        return covered.Count > before;
    }

    /// <summary>
    /// Replays covering edits on an arena's roads, in order: an entry with a point splits the
    /// road's segment there, an entry without (NaN) covers the segment as a tunnel.
    /// </summary>
    public static void CoverUnder(ArenaData arena, IReadOnlyList<(int, int, float, float, float)> covered)
    {
        foreach ((int w, int s, float x, float y, float z) in covered)
        {
            ArenaRoad road = arena.Roads[w];
            var points = new List<Point3>(road.Points);
            var segments = new List<RoadStructure>(road.Segments);
            if (float.IsNaN(x))
                segments[s] = RoadStructure.Tunnel;
            else
            {
                points.Insert(s + 1, new Point3(x, y, z));
                segments.Insert(s + 1, segments[s]);
            }
            road.Reshape(points, segments);
        }
    }

    /// <summary>The level of another link where it meets this one: at whichever of its ends lies nearer this link's line.</summary>
    public float UnderSurface(Link other, Link link)
    {
        Point3 start = other.Line[0], end = other.Line[other.Line.Count - 1];
        Point3 at = Nearest(start.X, start.Z, link.Line, out _, out _) <= Nearest(end.X, end.Z, link.Line, out _, out _) ? start : end;
        return UnderAt(other, at.X, at.Z);
    }
}
