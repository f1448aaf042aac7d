using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// Reads the finished roads back as a graph.  A crossing of two ways becomes a node, as does every
/// end of a way, so what comes out is nodes joined by links.  Links running straight on through a
/// node are joined back into one, and every tidy-up is reported.
/// </summary>
public sealed partial class RoadNetwork
{
    /// <summary>
    /// Lays open the covered segments of ways below ground that lie wholly inside a junction
    /// with no arm on the ground, both on the links and on the arena's own roads.
    /// </summary>
    private void OpenCoveredInsideJunctions(ArenaData arena)
    {
        int opened = 0;
        foreach (JunctionArea junction in Junctions)
        {
            bool Inside(Point3 p) => junction.Parts.Exists(part => Contains(part, p.X, p.Z));
            // Only a junction off the ground.
            if (junction.Arms.Exists(arm => arm.Link.Layer == 0)) { continue; }

            foreach (Link link in Links)
            {
                for (int s = 0; s < link.Segments.Count; s++)
                    if (link.Layer < 0 && link.Segments[s] == RoadStructure.Tunnel
                        && Inside(link.Line[s]) && Inside(link.Line[s + 1]))
                    { link.Segments[s] = RoadStructure.Surface; }
            }
            for (int w = 0; w < arena.Roads.Count; w++)
            {
                ArenaRoad road = arena.Roads[w];
                if (road.Layer >= 0) { continue; }
                List<RoadStructure>? segments = null;
                for (int s = 0; s < road.Segments.Count; s++)
                {
                    if (road.Segments[s] != RoadStructure.Tunnel) { continue; }
                    if (!(Inside(road.Points[s]) && Inside(road.Points[s + 1]))) { continue; }
                    segments ??= new List<RoadStructure>(road.Segments);
                    segments[s] = RoadStructure.Surface;
                    Opened.Add((w, s));
                    opened++;
                }
                if (segments != null) { road.Reshape(new List<Point3>(road.Points), segments); }
            }
        }
        if (opened > 0) { Report.Add($"P3 {opened} covered segments inside a junction off the ground laid open"); }
    }

    /// <summary>True where a point lies inside a polygon, corners named in either order.</summary>
    private static bool Contains(Point2[] polygon, double x, double z)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            double xi = polygon[i].X, zi = polygon[i].Z, xj = polygon[j].X, zj = polygon[j].Z;
            if (zi > z != zj > z && x < xi + (xj - xi) * (z - zi) / (zj - zi)) { inside = !inside; }
        }
        return inside;
    }

    /// <summary>
    /// Cuts roads below ground back from ends that stop in nothing inside the map, drops those
    /// left without a segment, and drops the graph nodes they leave behind, so the graph file
    /// carries no reference to a road that was never drawn.
    /// </summary>
    public static void DropUndergroundDeadEnds(ArenaData arena)
    {
        var cut = new List<Point3>();
        bool Edge(Point3 p) => p.X - arena.MinX < 1f || arena.MaxX - p.X < 1f
                               || p.Z - arena.MinZ < 1f || arena.MaxZ - p.Z < 1f;
        bool OnRoad(float x, float z)
        {
            foreach (ArenaRoad road in arena.Roads)
                for (int i = 0; i + 1 < road.Points.Count; i++)
                    if (Distance(x, z, road.Points[i].X, road.Points[i].Z,
                                 road.Points[i + 1].X, road.Points[i + 1].Z, out _) < 0.5)
                        return true;
            return false;
        }

        // A run is cut back from an end that stops in empty space inside the map to the first
        // point it shares with another way.  Once a run is cut, the ways that met it there may
        // be left blind in turn, which is why the whole thing is gone over again until it settles.
        bool changed = true;
        while (changed)
        {
            changed = false;
            var touches = new Dictionary<(long, long), List<(ArenaRoad, int)>>();
            foreach (ArenaRoad road in arena.Roads)
                for (int i = 0; i < road.Points.Count; i++)
                {
                    (long, long) key = Key(road.Points[i]);
                    if (!touches.TryGetValue(key, out List<(ArenaRoad, int)>? list))
                        touches[key] = list = new();
                    list.Add((road, i));
                }

            // Backwards, so a road removed leaves the indices still to come in place.
            for (int w = arena.Roads.Count - 1; w >= 0; w--)
            {
                ArenaRoad road = arena.Roads[w];
                bool Shared(int at) => touches[Key(road.Points[at])].Count > 1;
                bool Blind(Point3 p) => !Edge(p) && touches[Key(p)].Count == 1;
                if (road.Layer >= 0 || road.Points.Count < 2) { continue; }
                int lo = 0, hi = road.Points.Count - 1;
                if (Blind(road.Points[lo])) { while (lo < hi && !Shared(lo)) { lo++; } }
                if (Blind(road.Points[hi])) { while (hi > lo && !Shared(hi)) { hi--; } }
                if (lo == 0 && hi == road.Points.Count - 1) { continue; }

                changed = true;
                for (int i = 0; i < road.Points.Count; i++)
                    if (i < lo || i > hi) { cut.Add(road.Points[i]); }
                if (hi - lo < 1) { arena.Roads.RemoveAt(w); continue; }
                var points = new List<Point3>();
                var segments = new List<RoadStructure>();
                for (int i = lo; i <= hi; i++)
                {
                    points.Add(road.Points[i]);
                    if (i < hi) { segments.Add(road.Segments[i]); }
                }
                road.Reshape(points, segments);
            }
        }
        if (cut.Count == 0 || arena.Graph == null) { return; }

        RoadGraph graph = arena.Graph;
        var map = new int[graph.Nodes.Count];
        var kept = new List<RoadNode>();
        for (int i = 0; i < graph.Nodes.Count; i++)
        {
            RoadNode node = graph.Nodes[i];
            bool gone = cut.Exists(p => System.Math.Abs(p.X - node.X) < 0.5 && System.Math.Abs(p.Z - node.Z) < 0.5)
                        && !OnRoad(node.X, node.Z);
            map[i] = gone ? -1 : kept.Count;
            if (!gone) { kept.Add(node); }
        }
        if (kept.Count == graph.Nodes.Count) { return; }
        var edges = new List<RoadEdge>();
        foreach (RoadEdge edge in graph.Edges)
            if (map[edge.From] >= 0 && map[edge.To] >= 0)
                edges.Add(new RoadEdge(map[edge.From], map[edge.To], edge.Length));
        arena.Graph = new RoadGraph(kept, edges);
        int[] Kept(int[] list)
        {
            var result = new List<int>();
            foreach (int n in list) { if (map[n] >= 0) { result.Add(map[n]); } }
            return result.ToArray();
        }
        arena.SpawnNodes = Kept(arena.SpawnNodes);
        arena.ObjectiveNodes = Kept(arena.ObjectiveNodes);
        arena.DropNodes = Kept(arena.DropNodes);
    }

    /// <summary>
    /// One-way flag and lane count for each road, read off the nearest street of the same name
    /// in the source map, where that street runs within 3 units of the road's middle point.
    /// </summary>
    public static Dictionary<ArenaRoad, (bool OneWay, int Lanes)> TrafficFrom(
        ArenaData arena, OsmData osm)
    {
        var projection = new GeoProjection(arena.Origin, arena.WorldScale);
        var named = new List<(OsmWay Way, List<Point2> Line)>();
        foreach (OsmWay way in osm.Ways)
        {
            if (way.Tag("highway") == null) { continue; }
            var line = new List<Point2>();
            foreach (long n in way.NodeIds)
                if (osm.Nodes.TryGetValue(n, out GeoPoint p)) { line.Add(projection.ToLocal(p)); }
            if (line.Count >= 2) { named.Add((way, line)); }
        }

        var traffic = new Dictionary<ArenaRoad, (bool, int)>();
        foreach (ArenaRoad road in arena.Roads)
        {
            Point3 mid = road.Points[road.Points.Count / 2];
            double nearest = double.MaxValue;
            OsmWay? match = null;
            foreach (var (way, line) in named)
            {
                if (way.LatinName != road.Name) { continue; }
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    double d = Distance(mid.X, mid.Z, line[i].X, line[i].Z,
                                        line[i + 1].X, line[i + 1].Z, out _);
                    if (d < nearest) { nearest = d; match = way; }
                }
            }
            if (match == null || nearest >= 3.0) { continue; }
            string oneway = match.Tag("oneway") ?? "";
            bool single = oneway == "yes" || oneway == "true" || oneway == "1"
                          || match.Tag("junction") == "roundabout";
            traffic[road] = (single, int.TryParse(match.Tag("lanes"), out int lanes) ? lanes : 0);
        }
        return traffic;
    }

    /// <summary>Key of a point on the ground plan, to a tenth of a unit.</summary>
    private static (long, long) Key(Point3 p) =>
        ((long)System.Math.Round(p.X * 10), (long)System.Math.Round(p.Z * 10));

    /// <summary>
    /// Runs each free end on to the street on its layer it stopped short of, joining it at the
    /// centreline.  Only where the end meets that street at 20 degrees or more; a run lying
    /// alongside a street is left apart.
    /// </summary>
    private void SnapEnds(List<Way> ways)
    {
        var counts = new Dictionary<(long, long), int>();
        var ends = new Dictionary<(long, long), int>();
        foreach (Way way in ways)
        {
            foreach (Point3 p in way.Points)
                counts[Key(p)] = counts.TryGetValue(Key(p), out int c) ? c + 1 : 1;
            foreach (Point3 p in new[] { way.Points[0], way.Points[^1] })
                ends[Key(p)] = ends.TryGetValue(Key(p), out int c) ? c + 1 : 1;
        }
        // Only an end no other way passes through, and at most one other way ends at,
        // is run on to the street it stopped short of.
        int snapped = 0;
        foreach (Way way in ways)
            for (int e = 0; e < 2; e++)
            {
                int at = e == 0 ? 0 : way.Points.Count - 1;
                Point3 end = way.Points[at];
                int endCount = ends.TryGetValue(Key(end), out int ringAt) ? ringAt : 0;
                if (counts[Key(end)] > 2 || counts[Key(end)] != endCount) { continue; }
                Point3 pointing = way.Points[e == 0 ? 1 : at - 1];
                double dx = end.X - pointing.X, dz = end.Z - pointing.Z;
                double len = System.Math.Sqrt(dx * dx + dz * dz);
                if (len < 1e-6) { continue; }
                // An end already run on to a street is left as it is.
                if (RunsOn.Exists(r => Key(r.To).Equals(Key(end)) || Key(r.From).Equals(Key(end)))) { continue; }
                (Way street, int segment, double t, Point3 onLine)? best = null;
                double bestDist = double.MaxValue;
                foreach (Way other in ways)
                {
                    if (other == way || other.Layer != way.Layer) { continue; }
                    // A street that already passes through the end is not run on to again.
                    if (other.Points.Exists(q => Key(q) == Key(end))) { continue; }
                    for (int i = 0; i + 1 < other.Points.Count; i++)
                    {
                        Point3 a = other.Points[i], b = other.Points[i + 1];
                        double d = Distance(end.X, end.Z, a.X, a.Z, b.X, b.Z, out double along);
                        if (d > other.Width / 2.0 + System.Math.Max(1.0, 2.6f)) { continue; }
                        if (d >= bestDist) { continue; }
                        // Only where it meets this street at 20 degrees or more: a run
                        // lying alongside the street is left apart.
                        double ax = b.X - a.X, az = b.Z - a.Z;
                        double alen = System.Math.Sqrt(ax * ax + az * az);
                        if (alen < 1e-6) { continue; }
                        if (System.Math.Abs(dx * az - dz * ax) / (len * alen) < System.Math.Sin(20.0 * System.Math.PI / 180.0)) { continue; }
                        bestDist = d; best = (other, i, along, a);
                    }
                }
                if (best == null) { continue; }
                (Way street, int segment, double t, Point3 onLine) = best.Value;
                if (Meets(way, street, end, street.Width / 2f + way.Width / 2f + 2f)) { continue; }
                // The two carriageways of a dual road are one-way ways of the same name running
                // side by side; one is never run on to the other.
                if (way.Name != "" && street.Name == way.Name && way.OneWay && street.OneWay) { continue; }
                // An end another way also stops at, where that other way meets this street
                // within 6 units, is joined to the street through that way already.
                if (endCount == 2 && ways.Exists(o =>
                    o != way && o != street
                    && o.Points.Exists(q => Key(q) == Key(end))
                    && o.Points.Exists(q => Flat(q, end) < 6.0
                        && street.Points.Exists(r => Key(r) == Key(q)))))
                {
                    continue;
                }
                if (endCount == 2) { counts[Key(end)] = 3; }
                // Running on through where another way already meets this one at the same
                // place: that other way's centreline at the place becomes the joint, so the
                // point already in the graph is the one gone to, not a second one across the
                // carriageway a little off the first.
                Point3? shared = null;
                foreach (Point3 v in street.Points)
                    if (counts.TryGetValue(Key(v), out int seen) && seen > 1 && Flat(end, v) < 6.0)
                        if (!shared.HasValue || Flat(end, v) < Flat(end, shared.Value)) { shared = v; }
                Point3 joint = shared ?? Join(street, segment, t);
                counts[Key(joint)] = (counts.TryGetValue(Key(joint), out int at2) ? at2 : 0) + 2;
                if (Flat(end, joint) < OverlapApart) { way.Points[at] = joint; }
                else if (e == 0) { way.Points.Insert(0, joint); way.Segments.Insert(0, way.Segments[0]); way.Gaps?.Insert(0, way.Gaps[0]); }
                else { way.Points.Add(joint); way.Segments.Add(way.Segments[^1]); way.Gaps?.Add(way.Gaps[^1]); }
                snapped++;
            }
        if (snapped > 0) { Report.Add($"N2 {snapped} free ends and joins run on to the street they stopped short of or lay on"); }
    }

    /// <summary>
    /// Joins two ways that cross in the middle of both on the same layer with a node at the
    /// crossing, so the map never shows a junction with roads that pass through each other.
    /// </summary>
    private void CrossWays(List<Way> ways)
    {
        int joined = 0;
        for (int a = 0; a < ways.Count; a++)
            for (int b = a + 1; b < ways.Count; b++)
            {
                Way first = ways[a], second = ways[b];
                if (first.Layer != second.Layer) { continue; }
                bool passed = true;
                for (int tries = 0; passed && tries < 8; tries++)
                {
                    passed = false;
                    for (int i = 0; i + 1 < first.Points.Count && !passed; i++)
                    {
                        if (first.Segments[i] != RoadStructure.Surface) { continue; }
                        for (int j = 0; j + 1 < second.Points.Count && !passed; j++)
                            if (second.Segments[j] == RoadStructure.Surface
                                && Crossing(first.Points[i], first.Points[i + 1],
                                            second.Points[j], second.Points[j + 1], out double s, out double t))
                            {
                                Point3 p1 = first.Points[i], p2 = first.Points[i + 1];
                                Point3 q1 = second.Points[j], q2 = second.Points[j + 1];
                                Point3 on = new Point3(p1.X + (p2.X - p1.X) * (float)s,
                                                       p1.Y + (p2.Y - p1.Y) * (float)s,
                                                       p1.Z + (p2.Z - p1.Z) * (float)s);
                                // A crossing on top of an end the two ways already share is a
                                // meeting already made.
                                if (Flat(on, p1) < 0.5 && (Key(p1) == Key(q1) || Key(p1) == Key(q2))) { continue; }
                                if (Flat(on, p2) < 0.5 && (Key(p2) == Key(q1) || Key(p2) == Key(q2))) { continue; }
                                float height = q1.Y + (q2.Y - q1.Y) * (float)t;
                                if (System.Math.Abs(on.Y - height) > 2.0) { continue; }
                                if (NearPortal(first, on) || NearPortal(second, on)) { continue; }
                                // Where the two ways already share a point right at the crossing,
                                // they meet there already and are not cut again.
                                var secondKeys = new HashSet<(long, long)>();
                                foreach (Point3 q in second.Points) { secondKeys.Add(Key(q)); }
                                bool legAlongside = false;
                                foreach (Point3 p in first.Points)
                                {
                                    if (secondKeys.Contains(Key(p)) && Flat(p, on) < 1.0) { legAlongside = true; }
                                }
                                if (legAlongside) { continue; }
                                Point3 here = Join(first, i, s, OverlapApart);
                                Point3 there = Join(second, j, t, OverlapApart);
                                int at = second.Points.FindIndex(p => Key(p) == Key(there));
                                if (at >= 0) { second.Points[at] = here; }
                                joined++;
                                passed = true;
                            }
                    }
                }
            }
        if (joined > 0) { Report.Add($"N2 {joined} crossings of roads on one layer with no node there joined where they cross"); }
    }

    /// <summary>True where a point lies within 30 units of either end of a segment of the way off the surface.</summary>
    private static bool NearPortal(Way way, Point3 p)
    {
        for (int i = 0; i < way.Segments.Count; i++)
        {
            if (way.Segments[i] == RoadStructure.Surface) { continue; }
            if (Flat(way.Points[i], p) < 30 || Flat(way.Points[i + 1], p) < 30) { return true; }
        }
        return false;
    }

    /// <summary>Where two segments cross, strictly inside both, and how far along each (0 to 1).</summary>
    private static bool Crossing(Point3 a, Point3 b, Point3 c, Point3 d, out double s, out double t)
    {
        double rX = b.X - a.X, rZ = b.Z - a.Z, qX = d.X - c.X, qZ = d.Z - c.Z;
        double denom = rX * qZ - rZ * qX;
        s = t = 0;
        if (System.Math.Abs(denom) < 1e-9) { return false; }
        double diffX = c.X - a.X, diffZ = c.Z - a.Z;
        s = (diffX * qZ - diffZ * qX) / denom;
        t = (diffX * rZ - diffZ * rX) / denom;
        const double edge = 1e-6;
        return s > edge && s < 1 - edge && t > edge && t < 1 - edge;
    }

    /// <summary>True when the two ways share a point lying within the given distance of p.</summary>
    private static bool Meets(Way way, Way other, Point3 p, double near)    {
        var keys = new HashSet<(long, long)>();
        foreach (Point3 q in other.Points) { keys.Add(Key(q)); }
        foreach (Point3 q in way.Points) { if (keys.Contains(Key(q)) && Flat(q, p) < near) { return true; } }
        return false;
    }

    /// <summary>Inserts a point into a way a given share along one of its segments, or reuses an end lying at it.</summary>
    private static Point3 Join(Way way, int segment, double t, double reuse = 0.5)
    {
        Point3 a = way.Points[segment], b = way.Points[segment + 1];
        var here = new Point3((float)(a.X + (b.X - a.X) * t),
                              (float)(a.Y + (b.Y - a.Y) * t),
                              (float)(a.Z + (b.Z - a.Z) * t));
        if (Flat(a, here) < reuse) { return a; }
        if (Flat(b, here) < reuse) { return b; }
        way.Points.Insert(segment + 1, here);
        way.Segments.Insert(segment + 1, way.Segments[segment]);
        way.Gaps?.Insert(segment + 1, (float)(way.Gaps[segment] + (way.Gaps[segment + 1] - way.Gaps[segment]) * t));
        return here;
    }

    /// <summary>
    /// Cuts the ways into links at every point two or more of them share and at their ends,
    /// with one node at each such point.
    /// </summary>
    private void Connect(List<Way> ways)
    {
        var counts = new Dictionary<(long, long), int>();
        foreach (Way way in ways)
            foreach (Point3 p in way.Points)
                counts[Key(p)] = counts.TryGetValue(Key(p), out int c) ? c + 1 : 1;

        var nodes = new Dictionary<(long, long), Node>();
        Node NodeAt(Point3 p)
        {
            if (nodes.TryGetValue(Key(p), out Node? node)) { return node; }
            node = new Node { Id = Nodes.Count, X = p.X, Y = p.Y, Z = p.Z };
            nodes[Key(p)] = node;
            Nodes.Add(node);
            return node;
        }

        foreach (Way way in ways)
        {
            int start = 0;
            for (int i = 1; i < way.Points.Count; i++)
            {
                bool last = i == way.Points.Count - 1;
                if (!last && counts[Key(way.Points[i])] < 2) { continue; }
                var points = new List<Point3>();
                var segments = new List<RoadStructure>();
                for (int k = start; k <= i; k++)
                {
                    if (points.Count > 0 && Flat(points[points.Count - 1], way.Points[k]) < 0.001) { continue; }
                    if (points.Count > 0) { segments.Add(way.Segments[k - 1]); }
                    points.Add(way.Points[k]);
                }
                if (points.Count >= 2)
                {
                    Link link = Add(NodeAt(way.Points[start]), NodeAt(way.Points[i]), points, segments, way);
                    if (way.Gaps != null)
                    {
                        (link.Width, link.Median) = Spread(way.Side, Middle(way.Gaps.GetRange(start, i - start + 1)),
                            way.Wide, way.Trench);
                    }
                }
                start = i;
            }
        }
    }

    private Link Add(Node from, Node to, List<Point3> line, List<RoadStructure> segments, Way way)
    {
        var link = new Link
        {
            From = from,
            To = to,
            Line = line,
            Segments = segments,
            Name = way.Name,
            Kind = way.Kind,
            Layer = way.Layer,
            Width = way.Width,
            Median = way.Median,
            Trench = way.Trench,
            OneWay = way.OneWay,
            Lanes = way.Lanes,
            Length = (float)LengthOf(line),
        };
        link.Sources.AddRange(way.Sources);
        Links.Add(link);
        from.Ends.Add(new LinkEnd(link, true));
        to.Ends.Add(new LinkEnd(link, false));
        return link;
    }

    private void JoinStraight()
    {
        int joined = 0;
        foreach (Node node in Nodes)
        {
            if (node.Ends.Count != 2) { continue; }
            LinkEnd one = node.Ends[0], two = node.Ends[1];
            if (one.Link == two.Link) { continue; }        // a loop back to this node
            if (Turn(one, two) >= 20) { continue; }        // a real bend
            if (one.Link.Kind != two.Link.Kind || System.Math.Abs(one.Link.Width - two.Link.Width) >= 0.05f
                || one.Link.Median != two.Link.Median || one.Link.Trench != two.Link.Trench
                || one.Link.Layer != two.Link.Layer || one.Link.OneWay != two.Link.OneWay) { continue; }
            if (one.Link.OneWay && one.AtStart == two.AtStart) { continue; }    // running into or out of both
            Merge(node, one, two);
            joined++;
        }
        Nodes.RemoveAll(node => node.Ends.Count == 0);
        Classify();
        if (joined > 0) { Report.Add($"N1 {joined} joins straight on made one link"); }
    }

    private void Classify()
    {
        for (int i = 0; i < Nodes.Count; i++)
        {
            Node node = Nodes[i];
            node.Id = i;
            node.Kind = node.Ends.Count >= 3 ? NodeKind.Junction : node.Ends.Count == 1 ? NodeKind.End
                : node.Ends[0].Link != node.Ends[1].Link && Turn(node.Ends[0], node.Ends[1]) >= 20
                    ? NodeKind.Junction : NodeKind.Join;
        }
    }

    private void Merge(Node node, LinkEnd a, LinkEnd b)
    {
        // Bring the two ends onto the one node with the lines running outward.
        if (a.AtStart && !b.AtStart) { (a, b) = (b, a); }
        else if (a.AtStart) { Reverse(a.Link); }
        else if (!b.AtStart) { Reverse(b.Link); }
        Link keep = a.Link, gone = b.Link;
        for (int i = 1; i < gone.Line.Count; i++) { keep.Line.Add(gone.Line[i]); }
        keep.Segments.AddRange(gone.Segments);
        keep.Length += gone.Length;
        if (keep.Name == "") { keep.Name = gone.Name; }
        foreach (ArenaRoad source in gone.Sources) { if (!keep.Sources.Contains(source)) { keep.Sources.Add(source); } }

        node.Ends.Clear();
        keep.To = gone.To;
        List<LinkEnd> ends = gone.To.Ends;
        for (int i = 0; i < ends.Count; i++)
            if (ends[i].Link == gone && !ends[i].AtStart) { ends[i] = new LinkEnd(keep, false); }
        Links.Remove(gone);
    }

    private static void Reverse(Link link)
    {
        link.Line.Reverse();
        link.Segments.Reverse();
        foreach (Node node in new[] { link.From, link.To })
            for (int i = 0; i < node.Ends.Count; i++)
                if (node.Ends[i].Link == link) { node.Ends[i] = new LinkEnd(link, !node.Ends[i].AtStart); }
        (link.From, link.To) = (link.To, link.From);
    }

    /// <summary>Turning angle in degrees between running along one link and along the other.</summary>
    private static double Turn(LinkEnd a, LinkEnd b)
    {
        (double dx, double dz) = Away(a, 4.0);
        (double ex, double ez) = Away(b, 4.0);
        double cos = System.Math.Max(-1, System.Math.Min(1, dx * ex + dz * ez));
        return 180.0 - System.Math.Acos(cos) * 180.0 / System.Math.PI;
    }

    public static (double X, double Z) Away(LinkEnd end, double ahead)
    {
        Link link = end.Link;
        Point3 node = end.AtStart ? link.Line[0] : link.Line[^1];
        (double x, double z) = PointAlong(link.Line, end.AtStart ? System.Math.Min(ahead, link.Length / 2f)
            : System.Math.Max(link.Length - ahead, link.Length / 2f));
        double dx = x - node.X, dz = z - node.Z, len = System.Math.Sqrt(dx * dx + dz * dz);
        return len < 1e-9 ? (1, 0) : (dx / len, dz / len);
    }
}
