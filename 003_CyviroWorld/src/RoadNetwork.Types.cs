/*
 * Tidies the road network after it is built and gives it its geometry helpers and data types.
 * DropStubs removes short stubs between a junction and an end, and short self-loops, in up to
 * three passes. It then calls RunOn, which merges a short link between a two-ended node and a
 * junction into its longer neighbour. DropIslands splits the network into connected pieces and
 * drops small ones other than the largest. Both cleanups edit the shared Nodes and Links lists,
 * add a line to Report, remove nodes left with no ends and then call Classify.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Cyviro.World;

/// <summary>
/// The network the map's streets are put into: which one runs where, how wide, which way,
/// what leads into what.
///
/// A node is either an end, a join, or a junction where ways meet; links run between nodes.
/// </summary>
public sealed partial class RoadNetwork
{
    /// <summary>Drops stubs under 6 m between a junction and an end, and loops under 30 m, joining
    /// what runs straight on after each pass; then runs short links between a join and a junction
    /// on as the street they join.</summary>
    void DropStubs()
    {
        // Totals the stubs over all passes so the report gives one count.
        int dropped = 0;
        // Removing a stub and calling JoinStraight can leave new short stubs, so the search
        // repeats on the changed network, at most three times.
        for (int pass = 0; pass < 3; pass++)
        {
            // FindAll builds a new list, so the foreach below can remove from Links while walking
            // it. Because && binds tighter than ||, a link counts when it is under 6 m with a
            // junction at one end and an end node at the other, or when it starts and ends at the
            // same node and is under 30 m.
            var stubs = Links.FindAll(link =>
                (link.Length < 6.0 && (link.From.Kind == NodeKind.Junction && link.To.Kind == NodeKind.End
                 || link.To.Kind == NodeKind.Junction && link.From.Kind == NodeKind.End))
                || (link.From == link.To && link.Length < 30.0));
            // Stops early once a pass finds nothing.
            if (stubs.Count == 0) break;
            foreach (var link in stubs) Remove(link);
            dropped += stubs.Count;
            JoinStraight();
        }
        if (dropped > 0)
            Report.Add(string.Format(
                "N5 {0} stubs under {1:0} m past a junction, or loops under {2:0} m, left out",
                dropped, 6.0, 30.0));

        // Runs once, after all stub passes have finished.
        int meeting = RunOn();
        if (meeting > 0)
            Report.Add(string.Format(
                "N5 {0} links under {1:0} m between a join and a junction run on as the street they join",
                meeting, 6.0));
    }

    /// <summary>Merges a link under 6 m that runs from a join into a junction with the longer link
    /// it meets at the join; the merged link takes the longer one's road values.</summary>
    int RunOn()
    {
        int merged = 0;
        foreach (var node in Nodes)
        {
            // Only nodes with exactly two ends are considered. If both ends belong to the same
            // link, the node sits on a loop with nothing to merge, so it is skipped.
            if (node.Ends.Count != 2 || node.Ends[0].Link == node.Ends[1].Link) continue;
            // On equal lengths Ends[1] counts as the shorter one.
            var pair = node.Ends[0].Link.Length < node.Ends[1].Link.Length
                ? (shorter: node.Ends[0], longer: node.Ends[1])
                : (shorter: node.Ends[1], longer: node.Ends[0]);
            // The far node of the shorter link: if the shorter link starts at this node, its far
            // end is To, otherwise From.
            var at = pair.shorter.AtStart ? pair.shorter.Link.To : pair.shorter.Link.From;
            // Merging needs a shorter link under 6 m whose far node has at least three ends, and
            // both links on the same layer. For example, links of 4 m and 50 m on one layer, with
            // the 4 m one reaching a three-way node, are merged.
            if (pair.shorter.Link.Length >= 6.0 || at.Ends.Count < 3
                || pair.shorter.Link.Layer != pair.longer.Link.Layer)
                continue;

            // Holds the longer link before Merge runs, because its road values are copied
            // afterwards.
            var name = pair.longer.Link;
            // The argument order depends on which way the longer link points at this node.
            if (pair.longer.AtStart) Merge(node, pair.shorter, pair.longer);
            else Merge(node, pair.longer, pair.shorter);
            // The kept link is the one passed first to Merge: the shorter link when the longer one
            // starts here, otherwise the longer one.
            var kept = pair.longer.AtStart ? pair.shorter.Link : name;
            (kept.Kind, kept.Width, kept.Median, kept.Trench, kept.OneWay, kept.Lanes)
                = (name.Kind, name.Width, name.Median, name.Trench, name.OneWay, name.Lanes);
            // If the longer link has no name, the kept link's own name is left as it is.
            if (name.Name != "") kept.Name = name.Name;
            merged++;
        }
        // Empty nodes are removed after the loop, not inside it, because changing Nodes while
        // foreach walks it would throw.
        Nodes.RemoveAll(node => node.Ends.Count == 0);
        Classify();
        return merged;
    }

    /// <summary>
    /// Drops the connected pieces of the network, other than the largest, whose links add up
    /// to less than 15 m; the lengths of all other pieces are kept in <see cref="Pieces"/>.
    /// </summary>
    void DropIslands()
    {
        // Maps each node to the index of its connected piece. The index is also its slot in sizes.
        var part = new Dictionary<Node, int>();
        var sizes = new List<double>();
        foreach (var start in Nodes)
        {
            if (part.ContainsKey(start)) continue;
            // Each node not yet reached starts a new piece.
            int index = sizes.Count;
            sizes.Add(0.0);
            // An explicit stack walks the piece depth-first. A node is marked when it is pushed,
            // so each node is popped once.
            var stack = new Stack<Node>();
            stack.Push(start);
            part[start] = index;
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                foreach (var end in node.Ends)
                {
                    var other = end.AtStart ? end.Link.To : end.Link.From;
                    // A link's length is added only through its start end, so each link is counted
                    // once, even a loop whose two ends share a node.
                    if (end.AtStart) sizes[index] += end.Link.Length;
                    if (!part.ContainsKey(other)) { part[other] = index; stack.Push(other); }
                }
            }
        }
        // With a single piece, or none, there is nothing to compare or drop.
        if (sizes.Count < 2) return;

        // The main piece is the largest.
        int keep = sizes.IndexOf(Max(sizes));
        // IndexOf returns the first piece with the largest length, so on a tie the earlier piece
        // is kept. For example, sizes 120, 8 and 40 keep piece 0, Pieces becomes 8 and 40, the 8 m
        // piece is dropped, and the report says one piece left out and one kept.
        Pieces.Clear();
        for (int i = 0; i < sizes.Count; i++)
            if (i != keep) Pieces.Add(sizes[i]);

        // A link is judged by its From node's piece, since both of its ends lie in the same piece.
        var dropped = Links.FindAll(link =>
            part[link.From] != keep && sizes[part[link.From]] < 15.0);

        // The dropped length is summed before Remove runs, so it covers every dropped link.
        double dropLength = 0.0; foreach (var link in dropped) dropLength += link.Length;
        foreach (var link in dropped) Remove(link);
        Nodes.RemoveAll(node => node.Ends.Count == 0);
        Classify();
        int gone = 0;
        for (int i = 0; i < sizes.Count; i++)
            if (i != keep && sizes[i] < 15.0) gone++;
        Report.Add(string.Format(
            "N5 {0} pieces under {1:0} m joined to nothing else left out, {2:0} m; {3} kept",
            gone, 15.0, dropLength, sizes.Count - 1 - gone));
    }

    /// <summary>
    /// Removes a link and its ends, so a node whose only way it was is left to be dropped with
    /// no way into it.
    /// </summary>
    void Remove(Link link)
    {
        // Detaches the link from both end nodes but leaves the nodes in Nodes. Callers remove
        // nodes with no ends afterwards.
        link.From.Ends.RemoveAll(end => end.Link == link);
        link.To.Ends.RemoveAll(end => end.Link == link);
        Links.Remove(link);
    }

    static double Middle(List<float> values)
    {
        // Sorts a copy so the caller's list keeps its order. For an even count this returns the
        // upper middle: 1, 3, 5, 7 gives 5. An empty list throws.
        var sorted = new List<float>(values);
        sorted.Sort();
        return sorted[sorted.Count / 2];
    }

    static double Max(List<double> values)
    {
        // An empty list gives double.MinValue.
        double best = double.MinValue;
        foreach (double value in values) best = Math.Max(best, value);
        return best;
    }
    #region Geometry

    /// <summary>
    /// Horizontal distance in the X–Z plane; height (Y) is ignored.
    /// </summary>
    internal static double Flat(Point3 a, Point3 b)
        => Math.Sqrt((double)(a.X - b.X) * (a.X - b.X) + (double)(a.Z - b.Z) * (a.Z - b.Z));

    internal static double LengthOf(List<Point3> line)
    {
        double length = 0.0;
        // A line with fewer than two points has length zero.
        for (int i = 1; i < line.Count; i++) length += Flat(line[i - 1], line[i]);
        return length;
    }

    /// <summary>The spot on a line reached after walking [<paramref name="along"/>] metres along it.</summary>
    public static (double x, double z) PointAlong(List<Point3> line, double along)
    {
        // Subtracts each segment's length from along until the remaining distance fits in a
        // segment. For example, on (0,0)–(10,0)–(10,10) with along 15, the first segment leaves 5,
        // and the second gives t = 0.5, which is (10, 5).
        for (int i = 1; i < line.Count; i++)
        {
            double length = Flat(line[i - 1], line[i]);
            // The last segment always returns. t is clamped to 1 there, so distances past the end
            // give the last point.
            if (along <= length || i == line.Count - 1)
            {
                // A negative along clamps to the segment's start. A zero-length segment uses its
                // first point rather than dividing by zero.
                double t = length < 1e-9 ? 0.0 : Math.Max(0.0, Math.Min(1.0, along / length));
                return (line[i - 1].X + (line[i].X - line[i - 1].X) * t,
                        line[i - 1].Z + (line[i].Z - line[i - 1].Z) * t);
            }
            along -= length;
        }
        // Reached only for a line with a single point. An empty line throws here.
        return (line[0].X, line[0].Z);
    }

    /// <summary>Distance and position along the segment a to b at the nearest point to (x, z).</summary>
    internal static double Distance(double x, double z, double ax, double az,
        double bx, double bz, out double t)
    {
        double dx = bx - ax, dz = bz - az, d2 = dx * dx + dz * dz;
        // Projects the point onto the segment and clamps t to the segment's ends. A segment of
        // near-zero length uses a. For example, (5,3) against (0,0)–(10,0) gives t = 0.5 and
        // distance 3.
        t = d2 < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0,
            ((x - ax) * dx + (z - az) * dz) / d2));
        double px = ax + dx * t - x, pz = az + dz * t - z;
        return Math.Sqrt(px * px + pz * pz);
    }

    #endregion

    public readonly List<(Point3 From, Point3 To)> RunsOn = new List<(Point3 From, Point3 To)>();
    readonly List<string> coveredRuns = new List<string>();
    public readonly List<(int, int, float, float, float)> CoveredUnder = new List<(int, int, float, float, float)>();
    public readonly SortedDictionary<string, float> Gates = new SortedDictionary<string, float>(StringComparer.Ordinal);
    readonly Dictionary<(Link, bool), Arm> arms = new Dictionary<(Link, bool), Arm>();
    readonly Dictionary<Link, ArenaRoad> roadOf = new Dictionary<Link, ArenaRoad>();
    readonly ConcurrentDictionary<JunctionArea, float> untabled = new ConcurrentDictionary<JunctionArea, float>();
    int cellsAround = 1;
    readonly ConcurrentDictionary<(Link, bool), double> leanFades = new ConcurrentDictionary<(Link, bool), double>();
    readonly List<(Point2 at, Point2 toward)> islandWays = new List<(Point2 at, Point2 toward)>();
    readonly List<(Point2 a, Point2 b)> barriers = new List<(Point2 a, Point2 b)>();
    readonly List<(Point2 at, Point2 toward)> crossings = new List<(Point2 at, Point2 toward)>();
    readonly List<(Link, double, Link, double)> besides = new List<(Link, double, Link, double)>();
    public readonly List<(Point2, float)> Fitted = new List<(Point2, float)>();
    public readonly List<Node> Nodes = new List<Node>();
    public readonly List<Link> Links = new List<Link>();
    public readonly List<JunctionArea> Junctions = new List<JunctionArea>();
    public readonly List<string> Report = new List<string>();
    /// <summary>
    /// Filled by DropIslands with the length of every piece other than the largest, including the
    /// dropped ones.
    /// </summary>
    public readonly List<double> Pieces = new List<double>();
    public readonly List<(int, int)> Opened = new List<(int, int)>();

    /// <summary>
    /// Read once when the type is first used. It is true only when the variable is exactly "1".
    /// </summary>
    public static bool WalkwayJunctions = Environment.GetEnvironmentVariable("CYVIRO_WALKWAYS") == "1";

    public sealed class Arm
    {
        public Link Link;
        public bool AtStart;
        public Node Node;
        public double X;
        public double Z;
        public float Half;
        public float Cut;
        public float Core;
        public float Ease;
        internal double Angle;
        public float Spread = 2f;
        internal readonly List<Link> Parting = new List<Link>();
        internal float Bound = float.NaN;
    }

    public sealed class JunctionArea
    {
        public bool Swept;
        public double X;
        public double Z;

        public bool Contains(Point2 p)
        {
            // Holes are checked first, so a point inside a hole is outside the area even when it
            // also lies inside a part.
            foreach (var hole in Holes)
                if (Inside(p, hole)) return false;
            foreach (var piece in Parts)
                if (Inside(p, piece)) return true;
            return false;
        }

        /// <summary>Whether the point lies inside the area or within <paramref name="slack"/> of its outline.</summary>
        public bool Holds(Point2 p, double slack)
        {
            if (Contains(p)) return true;
            foreach (var piece in Parts)
                for (int i = 0; i < piece.Length; i++)
                {
                    var a = piece[i];
                    // The modulo also tests the closing edge from the last point back to the
                    // first. Only part outlines are tested against slack; hole edges are not.
                    var b = piece[(i + 1) % piece.Length];
                    if (Distance(p.X, p.Z, a.X, a.Z, b.X, b.Z, out _) <= slack) return true;
                }
            return false;
        }

        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<Arm> Arms = new List<Arm>();
        public readonly List<Point2[]> Parts = new List<Point2[]>();
        public readonly List<Point2> Round = new List<Point2>();
        public readonly List<Point2[]> Holes = new List<Point2[]>();
        public readonly List<(Arm, Arm, Point2[])> Corners = new List<(Arm, Arm, Point2[])>();
        public RoadSurface Surface = RoadSurface.Asphalt;
    }

    sealed class Way
    {
        public string Name;
        public string Kind;
        public int Layer;
        public int Lanes;
        public float Width;
        public float Median;
        public float Side;
        public float Wide;
        public float Trench;
        public List<float> Gaps;
        public bool OneWay;
        public List<Point3> Points;
        public List<RoadStructure> Segments;

        public static Way Of(ArenaRoad road, IReadOnlyDictionary<ArenaRoad, (bool, int)>? traffic)
        {
            var way = new Way
            {
                Name = road.Name, Kind = road.Kind, Layer = road.Layer, Width = road.Width,
                Points = new List<Point3>(road.Points), Segments = new List<RoadStructure>(road.Segments)
            };
            // With a traffic table, a road missing from it keeps the defaults: not one-way, zero
            // lanes. The road's own values are used only when no table is given.
            if (traffic != null && traffic.TryGetValue(road, out var flow))
                (way.OneWay, way.Lanes) = flow;
            else if (traffic == null)
                (way.OneWay, way.Lanes) = (road.OneWay, road.Lanes);
            way.Sources.Add(road);
            way.Names.Add(road.Name);
            return way;
        }

        public Way Copy(List<Point3> points, List<RoadStructure> segments)
        {
            var way = new Way
            {
                Name = Name, Kind = Kind, Layer = Layer, Lanes = Lanes, Width = Width, Median = Median,
                Trench = Trench, OneWay = OneWay, Points = points, Segments = segments
            };
            way.Sources.AddRange(Sources);
            way.Names.AddRange(Names);
            return way;
        }

        public readonly List<ArenaRoad> Sources = new List<ArenaRoad>();
        public readonly List<string> Names = new List<string>();
    }

    public sealed class Node
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public NodeKind Kind;
        public JunctionArea Junction;
        public readonly List<LinkEnd> Ends = new List<LinkEnd>();
    }

    public readonly struct LinkEnd
    {
        public readonly Link Link;
        public readonly bool AtStart;

        public LinkEnd(Link link, bool atStart)
        {
            Link = link;
            AtStart = atStart;
        }

        /// <summary>
        /// The node this end sits on: the link's From at its start, else its To. The far node is
        /// the other one.
        /// </summary>
        public Node Node => AtStart ? Link.From : Link.To;
    }

    public sealed class Link
    {
        public Node From;
        public Node To;
        public List<Point3> Line;
        public List<RoadStructure> Segments;
        public string Name;
        public string Kind;
        public int Layer;
        public float Width;
        public float Median;
        public float Trench;
        public bool OneWay;
        public int Lanes;
        public float CutFrom;
        public float CutTo;
        public bool Inside;
        public float Length;
        public float[] HalfLeft;
        public float[] HalfRight;
        public float[] SideLeft;
        public float[] SideRight;

        /// <summary>
        /// True only when the median width is positive.
        /// </summary>
        public bool Boulevard => Median > 0f;

        public readonly List<ArenaRoad> Sources = new List<ArenaRoad>();
        public RoadSurface Surface = RoadSurface.Asphalt;
    }

    public enum NodeKind
    {
        End,
        Join,
        Junction,
    }
}
