using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>Smooths the road: rounds every turn with an arc and fits street contours around buildings</summary>
public sealed class RoadAlignment
{
    /// <summary>
    /// A map is straightened at most once, and the result is kept only while the map itself is
    /// still in use.
    /// </summary>
    private static readonly ConditionalWeakTable<ArenaData, RoadAlignment> Made = new();

    public const double MaxTurn = 45;

    /// <summary>How far along a road, in metres, bends turning the same way are gathered into one turn</summary>
    public const double TurnSpan = 10;

    /// <summary>The least radius, in metres, a turn sharper than 45 degrees is rounded with</summary>
    public const double SoftRadius = 12.732395447351628;

    /// <summary>The widest arc a turn rounds with, in metres</summary>
    private const double Widest = 40;

    private const double MinInside = 1;

    private const double MinTurn = 0.25;

    /// <summary>The most an arc may stray from the straight pieces it is sampled with, in metres</summary>
    private const double Sagitta = 0.01;

    /// <summary>The side of a grid cell, in metres, when finding the streets near a footprint</summary>
    private const float Cell = 32;

    /// <summary>The clear ground allowed between a street and a footprint that meets it, in metres</summary>
    private const float Slack = 0.05f;

    /// <summary>The straightening of this map, made once per map, or null without a map</summary>
    public static RoadAlignment Apply(ArenaData arena)
    {
        if (arena == null)
        {
            return null;
        }
        if (Made.TryGetValue(arena, out var done))
        {
            return done;
        }
        var made = new RoadAlignment();
        // The result is stored before any work is done, so a repeat call, even one made while this
        // one is still running, returns this same object.
        if (!Made.TryAdd(arena, made) && Made.TryGetValue(arena, out done)) return done;
        // PlainMap runs first, so the road points counted and rounded below are the ones it
        // leaves.
        PlainMap.Apply(arena);
        made.Lay(arena);
        return made;
    }

    /// <summary>How many turns were rounded</summary>
    public int Rounded
    {
        get;
        private set;
    }

    /// <summary>How many turns were rounded tighter than the least radius permitted</summary>
    public int Tight
    {
        get;
        private set;
    }

    /// <summary>The farthest the middle of a rounded turn moved away from its corner, in metres</summary>
    public float Moved
    {
        get;
        private set;
    }

    /// <summary>How many footprints were pulled back off the streets they met</summary>
    public int Trimmed
    {
        get;
        private set;
    }

    /// <summary>How many footprints were removed</summary>
    public int Removed
    {
        get;
        private set;
    }

    /// <summary>How many footprints a street cut in two, a piece on each side</summary>
    public int Cut
    {
        get;
        private set;
    }

    /// <summary>The key of the point (x, z), in tenths of a metre each side</summary>
    private static ValueTuple<long, long> Key(double x, double z)
    {
        // Points within about 0.05 m of each other share a key, so road ends that meet only
        // approximately still count as one shared place.
        return new ValueTuple<long, long>((long)Math.Round(x * 10), (long)Math.Round(z * 10));
    }

    /// <summary>Rounds every turn of every road with an arc and fits the streets around the footprints</summary>
    private void Lay(ArenaData arena)
    {
        // Every road point is counted before any road is reshaped, so a point shared by two roads
        // is still seen as shared after the first road has been rounded.
        var uses = new Dictionary<ValueTuple<long, long>, int>();

        // How many road points rest at each place
        foreach (var road in arena.Roads)
        {
            foreach (var point in road.Points)
            {
                var key = Key(point.X, point.Z);
                uses[key] = uses.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        }

        // Rounds a turn at every interior bend of a centre line
        var middles = new Dictionary<ValueTuple<long, long>, ValueTuple<double, double>>();
        foreach (var road in arena.Roads)
        {
            if (road.Points.Count >= 3 && road.Kind != "roundabout")
            {
                Lay(road, uses, middles);
            }
        }
        // Clearing still runs when no turn was rounded, as long as PlainMap reports that it
        // changed something.
        if (middles.Count == 0 && !(PlainMap.On && PlainMap.Last.Item1 > 0))
        {
            return;
        }
        Clear(arena);
        if (middles.Count == 0 || arena.Graph == null)
        {
            return;
        }

        // Moves every junction to the place its rounded roads now pass
        var nodes = new List<RoadNode>(arena.Graph.Nodes.Count);
        foreach (var node in arena.Graph.Nodes)
        {
            // A junction moves only when its key matches a rounded turn's corner or a point merged
            // into a corner; every other node is kept as it is.
            nodes.Add(middles.TryGetValue(Key(node.X, node.Z), out var place)
                ? new RoadNode((float)place.Item1, (float)place.Item2, node.Height, node.Layer)
                : node);
        }
        // Only the nodes are replaced; the edges are passed through unchanged.
        arena.Graph = new RoadGraph(nodes, arena.Graph.Edges);
    }

    /// <summary>Clears every footprint of the streets near it: trims it, splits it where a surface street crosses it, or removes it</summary>
    private void Clear(ArenaData arena)
    {
        // Collects every street piece outside a tunnel, and the grid cells each one passes
        var pieces = new List<ValueTuple<Point2, Point2, float>>();
        var smooth = new HashSet<int>();
        var grid = new Dictionary<ValueTuple<int, int>, List<int>>();
        var widest = 0f;
        foreach (var road in arena.Roads)
        {
            for (var h = 0; h + 1 < road.Points.Count; h++)
            {
                if (road.Segments[h] == RoadStructure.Tunnel)
                {
                    continue;
                }
                var a = road.Points[h];
                var b = road.Points[h + 1];
                pieces.Add(new ValueTuple<Point2, Point2, float>(
                    new Point2(a.X, a.Z),
                    new Point2(b.X, b.Z),
                    road.Width / 2f + 0.5f - Slack));
                if (road.Layer == 0 && road.Segments[h] == RoadStructure.Surface)
                {
                    // Only surface pieces on layer 0 can split a footprint; a raised piece can
                    // still trim it, but never cut it in two.
                    smooth.Add(pieces.Count - 1);
                }
                // The search margin leaves out the slack, so it never falls short of any piece's
                // clearance.
                widest = Math.Max(widest, road.Width / 2f + 0.5f);
                // A piece is filed under every cell of its bounding box, so a diagonal piece also
                // lands in cells it never enters; that only enlarges the set of candidates.
                for (var k = CellOf(Math.Min(a.X, b.X)); k <= CellOf(Math.Max(a.X, b.X)); k++)
                {
                    for (var m = CellOf(Math.Min(a.Z, b.Z)); m <= CellOf(Math.Max(a.Z, b.Z)); m++)
                    {
                        if (!grid.TryGetValue(new ValueTuple<int, int>(k, m), out var here))
                        {
                            grid[new ValueTuple<int, int>(k, m)] = here = new List<int>();
                        }
                        here.Add(pieces.Count - 1);
                    }
                }
            }
        }
        // This is the least area a footprint or a piece of one must keep. Example: a world scale
        // of 2 gives 16 square metres.
        var inside = 4f * arena.WorldScale * arena.WorldScale;

        // Tests every footprint against the streets near it, by index
        for (var i = arena.Buildings.Count - 1; i >= 0; i--)
        {
            var building = arena.Buildings[i];
            var low = float.MaxValue;
            var lowest = float.MaxValue;
            var high = float.MinValue;
            var highest = float.MinValue;
            foreach (var corner in building.Footprint)
            {
                low = Math.Min(low, corner.X);
                lowest = Math.Min(lowest, corner.Z);
                high = Math.Max(high, corner.X);
                highest = Math.Max(highest, corner.Z);
            }
            var near = new HashSet<int>();
            for (var k = CellOf(low - widest); k <= CellOf(high + widest); k++)
            {
                for (var m = CellOf(lowest - widest); m <= CellOf(highest + widest); m++)
                {
                    if (grid.TryGetValue(new ValueTuple<int, int>(k, m), out var here))
                    {
                        near.UnionWith(here);
                    }
                }
            }
            if (near.Count == 0)
            {
                continue;
            }
            var streets = new List<ValueTuple<Point2, Point2, float>>(near.Count);
            var turns = new List<ValueTuple<Point2, Point2, float>>();
            foreach (var piece in near)
            {
                streets.Add(pieces[piece]);
                if (smooth.Contains(piece))
                {
                    turns.Add(pieces[piece]);
                }
            }
            var footprint = new List<Point2>(building.Footprint);
            // A null result means the footprint cannot keep enough area clear of the streets, so
            // it is removed.
            var cleared = ArenaBuilder.Trim(footprint, streets, inside);
            if (cleared == null)
            {
                arena.Buildings.RemoveAt(i);
                Removed++;
                continue;
            }
            // Splitting tests only layer 0 surface pieces, and it tests the outline already
            // trimmed.
            var sides = Sides(cleared, turns, inside);
            if (sides != null)
            {
                // Takes the footprint out and adds each piece the streets left of it at the end of the list
                arena.Buildings.RemoveAt(i);
                foreach (var piece in sides)
                {
                    arena.Buildings.Add(new ArenaBuilding(building.Base, building.Top, piece, building.Levels, building.Seed, building.Kind));
                }
                if (sides.Count > 1)
                {
                    // The footprint was split where a street cut through it
                    Cut++;
                }
                else
                {
                    Trimmed++;
                }
            }
            else if (cleared != footprint)
            {
                arena.Buildings[i] = new ArenaBuilding(
                    building.Base,
                    building.Top,
                    cleared,
                    building.Levels,
                    building.Seed,
                    building.Kind);
                Trimmed++;
            }
        }
    }

    /// <summary>The parts of a footprint left once the streets are cut out of it, or null when no street crosses it</summary>
    private static List<List<Point2>> Sides(List<Point2> outline, List<ValueTuple<Point2, Point2, float>> streets, float minimum)
    {
        // Clipper is called only when at least one street centre line actually enters the outline.
        if (!streets.Exists(street => Through(outline, street.Item1, street.Item2)))
        {
            return null;
        }
        Point64 At(Point2 a)
        {
            // Coordinates are scaled to whole millimetres for Clipper's integer geometry; the
            // areas and offsets below use the same factor of 1000.
            return new Point64((long)Math.Round(a.X * 1000d), (long)Math.Round(a.Z * 1000d));
        }
        var covered = new Paths64();
        foreach (var (a, b, radius) in streets)
        {
            // Each piece becomes a capsule of its clearance radius, with round ends, so
            // neighbouring pieces overlap without leaving gaps at joints.
            covered.AddRange(Clipper.InflatePaths(new Paths64 { new() { At(a), At(b) } }, radius * 1000d, JoinType.Round, EndType.Round));
        }
        var land = new Path64(outline.Count);
        foreach (var corner in outline)
        {
            land.Add(At(corner));
        }
        var pieces = new List<List<Point2>>();
        foreach (var part in Clipper.Difference(new Paths64 { land }, covered, FillRule.NonZero))
        {
            // Pieces with negative orientation, and pieces smaller than the minimum area, are
            // dropped. The minimum is squared along with the scale, because it is an area.
            if (!Clipper.IsPositive(part) || Clipper.Area(part) < minimum * 1000d * 1000d)
            {
                continue;
            }
            var piece = new List<Point2>(part.Count);
            foreach (var point in part)
            {
                piece.Add(new Point2((float)(point.X / 1000d), (float)(point.Y / 1000d)));
            }
            pieces.Add(piece);
        }
        // The list may be empty when the streets cover the whole outline. The caller then removes
        // the building without counting a removal.
        return pieces;
    }

    /// <summary>Whether any point along the straight line between two points lies inside the outline</summary>
    private static bool Through(List<Point2> outline, Point2 a, Point2 b)
    {
        double dx = b.X - a.X;
        double dz = b.Z - a.Z;
        // The line is sampled about once per metre, including both ends, so a street that crosses
        // only a sliver narrower than that may not register.
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dz * dz)));
        for (var step = 0; step <= steps; step++)
        {
            var x = a.X + dx * step / steps;
            var z = a.Z + dz * step / steps;
            var inside = false;
            // This is an even-odd ray cast. The strict comparisons on Z skip horizontal edges, so
            // the division never has a zero denominator.
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                if (outline[i].Z > z != outline[j].Z > z &&
                    x < outline[i].X + (outline[j].X - outline[i].X) * (z - outline[i].Z) / (outline[j].Z - outline[i].Z))
                {
                    inside = !inside;
                }
            }
            if (inside)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The cell a coordinate falls in</summary>
    private static int CellOf(double value)
    {
        return (int)Math.Floor(value / Cell);
    }

    /// <summary>The road's points with every short run of bends turning one way replaced by the corner where the lines either side of it meet; the points taken out go into <paramref name="gone" /></summary>
    private static List<Point3> Corners(ArenaRoad road, Dictionary<ValueTuple<long, long>, int> uses, List<RoadStructure> structures, List<Point3> gone)
    {
        double Flat(Point3 a, Point3 bx)
        {
            return Math.Sqrt(
                (double)(a.X - bx.X) * (a.X - bx.X) +
                (double)(a.Z - bx.Z) * (a.Z - bx.Z));
        }

        // A point shared with another road, or beside a bridge or a tunnel, is kept as drawn
        var points = new List<Point3>(road.Points);
        // Only interior indices may be passed, because the test reads the piece before the point
        // and the piece after it.
        bool Free(int v)
        {
            return (!uses.TryGetValue(Key(points[v].X, points[v].Z), out var n) || n <= 1)
                && structures[v - 1] == RoadStructure.Surface
                && structures[v] == RoadStructure.Surface;
        }
        double Bend(int z)
        {
            double ax = points[z].X - points[z - 1].X;
            double az = points[z].Z - points[z - 1].Z;
            double bx = points[z + 1].X - points[z].X;
            double bz = points[z + 1].Z - points[z].Z;
            // A piece shorter than 1 mm has no direction, so it counts as no bend at all.
            return ax * ax + az * az < 1e-6 || bx * bx + bz * bz < 1e-6
                ? 0d
                : Math.Atan2(ax * bz - az * bx, ax * bx + az * bz);
        }
        for (var i = 1; i + 1 < points.Count; i++)
        {
            if (!Free(i))
            {
                continue;
            }
            var bend = Bend(i);
            // This is a quarter of a degree in radians, the same limit as MinTurn; anything
            // smaller counts as straight.
            if (Math.Abs(bend) < 0.0043633231299858239)
            {
                continue;
            }
            // Takes in every bend running the same way that lies close behind this one, so a street that rounds a corner over a few short pieces turns the whole run and is laid back as one
            var last = i;
            var turned = bend;
            var within = 0d;
            // The run stops at the second-last point, at any shared or structure point, at a
            // change of turning direction, or once it has covered more than TurnSpan metres.
            while (last + 2 < points.Count && Free(last + 1) && within + Flat(points[last], points[last + 1]) <= TurnSpan && Math.Sign(Bend(last + 1)) == Math.Sign(bend))
            {
                within += Flat(points[last], points[last + 1]);
                turned += Bend(++last);
            }
            // Only a run of two or more bends is joined, and only when together they turn more
            // than 45 degrees and less than about a U-turn.
            if (last == i || Math.Abs(turned) <= Math.PI / 4 || Math.Abs(turned) > Math.PI - 0.01)
            {
                continue;
            }

            // Corners where the lines before and after the turn meet, and moves the middle onto it
            var a = points[i - 1];
            var b = points[i];
            var c = points[last];
            var d = points[last + 1];
            double abx = b.X - a.X;
            double abz = b.Z - a.Z;
            double cdx = d.X - c.X;
            double cdz = d.Z - c.Z;
            var cross = abx * cdz - abz * cdx;
            // Lines before and after that are nearly parallel have no usable meeting point.
            if (Math.Abs(cross) < 1e-9)
            {
                continue;
            }
            double gap = c.X - b.X;
            double gapZ = c.Z - b.Z;
            // beforeIt runs forward from b along ab, and afterIt runs backward from c along cd.
            // The corner must lie ahead of b and behind c, and no farther from either than the
            // run's length plus TurnSpan.
            var beforeIt = (gap * cdz - gapZ * cdx) / cross;
            var afterIt = (gap * abz - gapZ * abx) / cross;
            var ahead = within + TurnSpan;
            if (beforeIt < 0 || afterIt > 0 || beforeIt * Math.Sqrt(abx * abx + abz * abz) > ahead || -afterIt * Math.Sqrt(cdx * cdx + cdz * cdz) > ahead)
            {
                continue;
            }
            // Gives the corner the mean height of the points it replaces
            var joined = 0.0;
            for (var u = i; u <= last; u++)
            {
                joined += points[u].Y;
                gone.Add(points[u]);
            }
            var corner = new Point3(
                (float)(b.X + abx * beforeIt),
                (float)(joined / (last - i + 1)),
                (float)(b.Z + abz * beforeIt));

            // Joins them into a single corner, which the arcs will then centre on
            points.RemoveRange(i, last - i + 1);
            // The run's points are swapped for one corner, which removes last - i points in total;
            // removing that many structures keeps one structure per piece. The kept structures are
            // the ones at index i and those before it.
            structures.RemoveRange(i, last - i);
            points.Insert(i, corner);
        }
        return points;
    }

    /// <summary>Rounds every free turn of one road with an arc of as broad a radius as the space allows, sampled evenly by arc length; the place each turn's middle moves to is recorded into <paramref name="middles" />, which is shared across every road</summary>
    private void Lay(ArenaRoad road, Dictionary<ValueTuple<long, long>, int> uses, Dictionary<ValueTuple<long, long>, ValueTuple<double, double>> middles)
    {
        var segments = new List<RoadStructure>(road.Segments);
        var gone = new List<Point3>();
        var source = Corners(road, uses, segments, gone);
        var count = source.Count;
        // Corners reads and edits a copy of the road's segments, so the road itself changes only
        // when Reshape is called.
        var half = road.Width / 2d;

        // Measures every piece's length and direction once, rather than per arc
        var dx = new double[count - 1];
        var dz = new double[count - 1];
        var length = new double[count - 1];
        for (var i = 0; i + 1 < count; i++)
        {
            double x = source[i + 1].X - source[i].X;
            double z = source[i + 1].Z - source[i].Z;
            length[i] = Math.Sqrt(x * x + z * z);
            if (length[i] > 1e-9)
            {
                dx[i] = x / length[i];
                dz[i] = z / length[i];
            }
        }

        // Measures how far back along each end each turn sits before cutting it, then takes away what a neighbouring turn cannot spare, so no piece is consumed twice over
        var turn = new double[count];
        var tangent = new double[count];
        var widest = Widest;
        // The radius never drops below half the width plus 2 m, unless the pieces on either side
        // are too short to fit it.
        var least = half + 1 + MinInside;
        var any = false;
        for (var i = 1; i + 1 < count; i++)
        {
            // A shared point is skipped again, since the corners that Corners builds are not in
            // uses and may now be rounded.
            if (uses.TryGetValue(Key(source[i].X, source[i].Z), out var between) && between > 1)
            {
                continue;
            }
            // Leaves a turn beside a bridge or a tunnel, or between pieces too short, as drawn
            if (segments[i - 1] != RoadStructure.Surface || segments[i] != RoadStructure.Surface || length[i - 1] < 0.001 || length[i] < 0.001)
            {
                continue;
            }
            var bend = Math.Atan2(dx[i - 1] * dz[i] - dz[i - 1] * dx[i], dx[i - 1] * dx[i] + dz[i - 1] * dz[i]);
            if (Math.Abs(bend) < 0.0043633231299858239 || Math.Abs(bend) > Math.PI - 0.01)
            {
                continue;
            }
            turn[i] = bend;

            // Lays every lane along each end straight back to where its arc meets it, keeping the arc tangent
            var reach = 1 / Math.Cos(Math.Abs(bend) / 2) - 1;
            var radius = Math.Max(least, Math.Min(widest, reach > 1e-9 ? half + 0.5 / reach : widest));
            if (Math.Abs(bend) > Math.PI / 4)
            {
                // A turn sharper than 45 degrees is rounded no tighter than the soft radius
                radius = Math.Max(radius, SoftRadius);
            }
            // The tangent length is how far back along each piece the arc begins.
            tangent[i] = radius * Math.Tan(Math.Abs(bend) / 2);
            any = true;
        }
        if (!any)
        {
            return;
        }
        // Where two turns want more than their shared piece holds, both shrink by the same ratio.
        // Example: a 10 m piece with tangents of 8 and 6 scales both by 10/14. Shrinking at one
        // piece can change its neighbours, so this repeats up to 8 times, and the shortage may
        // remain after the last pass.
        for (var pass = 0; pass < 8; pass++)
        {
            var cut = true;
            for (var i = 0; i + 1 < count; i++)
            {
                var span = tangent[i] + tangent[i + 1];
                if (span > length[i] + 1e-9)
                {
                    var share = length[i] / span;
                    tangent[i] *= share;
                    tangent[i + 1] *= share;
                    cut = false;
                }
            }
            if (cut)
            {
                break;
            }
        }

        // Joins the straights to the arcs, sampled evenly by arc length
        var points = new List<Point3> { source[0] };
        var structures = new List<RoadStructure>();
        for (var i = 0; i + 1 < count; i++)
        {
            // The second half of the arc the piece starts with, its straight, and the first half of the arc it ends with
            var arc = new List<ValueTuple<double, double>>();
            // A piece with a turn at its start starts with the second half of that arc. A piece
            // with no turn there starts at its own first point.
            if (turn[i] != 0)
            {
                Arc(i, false, arc);
            }
            else
            {
                arc.Add(new ValueTuple<double, double>(source[i].X, source[i].Z));
            }
            arc.Add(new ValueTuple<double, double>(
                source[i].X + dx[i] * tangent[i],
                source[i].Z + dz[i] * tangent[i]));
            arc.Add(new ValueTuple<double, double>(
                source[i + 1].X - dx[i] * tangent[i + 1],
                source[i + 1].Z - dz[i] * tangent[i + 1]));
            if (turn[i + 1] != 0)
            {
                Arc(i + 1, true, arc);
            }
            else
            {
                arc.Add(new ValueTuple<double, double>(source[i + 1].X, source[i + 1].Z));
            }
            var span = new double[arc.Count];
            for (var j = 1; j < arc.Count; j++)
            {
                var x = arc[j].Item1 - arc[j - 1].Item1;
                var z = arc[j].Item2 - arc[j - 1].Item2;
                span[j] = span[j - 1] + Math.Sqrt(x * x + z * z);
            }
            var total = span[arc.Count - 1];
            for (var j = 1; j < arc.Count; j++)
            {
                // Skips a sample that lands on the previous one rather than joining another piece a millimetre long
                if (span[j] - span[j - 1] < 0.001 && j < arc.Count - 1)
                {
                    continue;
                }
                var amount = total > 1e-6 ? span[j] / total : 1;
                // Height runs straight between the two source points, measured by distance along
                // the whole sampled piece, arcs included.
                var height = source[i].Y + (source[i + 1].Y - source[i].Y) * amount;
                // The last sample is always kept, so where it lands on the previous one it
                // replaces that point instead of adding a piece.
                if (j == arc.Count - 1 && span[j] - span[j - 1] < 0.001 && points.Count > 1)
                {
                    // Moves the last point onto a final sample too close to take a piece of its own
                    points[^1] = new Point3((float)arc[j].Item1, (float)height, (float)arc[j].Item2);
                    continue;
                }
                points.Add(new Point3((float)arc[j].Item1, (float)height, (float)arc[j].Item2));
                // Each new piece takes the structure of the source piece it was sampled from.
                structures.Add(segments[i]);
            }
        }
        road.Reshape(points, structures);

        // Moves the middle of every point joined into a corner to the nearest place on the rounded road
        foreach (var corner in gone)
        {
            var move = new ValueTuple<double, double>(corner.X, corner.Z);
            var at = double.MaxValue;
            for (var i = 0; i + 1 < points.Count; i++)
            {
                // Finds the nearest point on every piece by squared distance
                double ax = points[i].X;
                double az = points[i].Z;
                var bx = points[i + 1].X - ax;
                var bz = points[i + 1].Z - az;
                var squared = bx * bx + bz * bz;
                var on = squared < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((corner.X - ax) * bx + (corner.Z - az) * bz) / squared));
                var nearX = ax + bx * on;
                var nearZ = az + bz * on;
                var gap = (nearX - corner.X) * (nearX - corner.X) + (nearZ - corner.Z) * (nearZ - corner.Z);
                if (gap >= at)
                {
                    continue;
                }
                at = gap;
                move = new ValueTuple<double, double>(nearX, nearZ);
            }
            middles[Key(corner.X, corner.Z)] = move;
        }

        // Adds half the arc rounding turn i: the first half where a piece ends at it, the second where a piece starts from it, which also counts the turn and records its middle
        void Arc(int i, bool first, List<ValueTuple<double, double>> into)
        {
            var reach = Math.Abs(turn[i]);
            // The radius is recomputed from the possibly shrunken tangent, so it may now be below
            // the least radius. Such a turn is counted as tight.
            var radius = tangent[i] / Math.Tan(reach / 2);
            var side = Math.Sign(turn[i]);

            // Finds the arc's centre, set off sideways from where the arc begins
            var entryX = source[i].X - dx[i - 1] * tangent[i];
            var entryZ = source[i].Z - dz[i - 1] * tangent[i];
            // The centre lies a radius to the left or right of the entry point, perpendicular to
            // the incoming piece, on the side the road turns.
            var centreX = entryX - dz[i - 1] * radius * side;
            var centreZ = entryZ + dx[i - 1] * radius * side;
            var start = Math.Atan2(entryZ - centreZ, entryX - centreX);
            // This is the angle step at which a chord strays no more than the sagitta from the
            // arc. Example: at radius 12.73, the step is about 0.079 rad, so a 90 degree turn
            // takes 20 samples.
            var step = 2 * Math.Acos(Math.Max(-1, 1 - Sagitta / radius));
            // The sample count is always even, so both halves end on the same middle sample.
            var samples = 2 * Math.Max(1, (int)Math.Ceiling(reach / step / 2));

            // Takes only the half of the arc that belongs to this piece
            var from = first ? 0 : samples / 2;
            var to = first ? samples / 2 : samples;
            for (var j = from; j <= to; j++)
            {
                var along = start + side * reach * j / samples;
                into.Add(new ValueTuple<double, double>(centreX + radius * Math.Cos(along), centreZ + radius * Math.Sin(along)));
            }
            // Only the half added at a piece's start counts the turn and records its middle, so
            // each turn is counted exactly once.
            if (first)
            {
                return;
            }
            Rounded++;
            if (radius < least - 1e-6)
            {
                Tight++;
            }

            // The middle of the arc, which moves away from the corner the sharper the bend is
            var bisector = start + side * reach / 2;
            var vertexX = centreX + radius * Math.Cos(bisector);
            var vertexZ = centreZ + radius * Math.Sin(bisector);
            // The arc's middle is stored under the corner's key, so the junction there moves onto
            // the road.
            middles[Key(source[i].X, source[i].Z)] = new ValueTuple<double, double>(vertexX, vertexZ);
            var deltaX = vertexX - source[i].X;
            var deltaZ = vertexZ - source[i].Z;
            Moved = Math.Max(Moved, (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ));
        }
    }
}
