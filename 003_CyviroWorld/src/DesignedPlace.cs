using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// A hand-drawn placement: a scrap of ground invented to show off a kind of
/// world, built by the same path a mapped place provides its data.
///
/// The streets, the blocks and their heights are drawn with the overrides
/// below. Streets are joined onto the network wherever they cross each other
/// and wherever their ends touch, and the drawing is turned into map data and
/// built through <see cref="ArenaBuilder"/> and <see cref="ArenaAnalysis"/>
/// like a mapped place.
/// </summary>
public abstract class DesignedPlace : IElevationSource
{
    // Drawing metres to world metres.
    public const float WorldScale = 1.5f;

    // The base elevation the drawn relief stands on.
    public const double Plain = 20d;

    // How close a street's end has to come to another street to be joined onto it.
    public const double SnapReach = 3d;

    // How far a flag or drop spot may lie from the junction it is put on.
    public const float JunctionReach = 30f;

    public virtual float DestinationDistance => 600f;
    private GeoProjection projection;

    public abstract string Name { get; }

    /// <summary>
    /// Where on earth the drawing's eastings and northings are read from.
    /// </summary>
    public abstract GeoPoint Origin { get; }

    /// <summary>The half-widths of the place, in the drawing's own metres.</summary>
    public abstract (double X, double Z) Half { get; }

    // The relief at each point of the drawing, above the plain.
    protected abstract double Ground(double x, double z);

    protected abstract void Draw();

    private readonly List<Street> streets = [];
    private readonly List<(List<(double X, double Z)> Ring, Dictionary<string, string> Tags)> shapes = [];
    private readonly List<(List<(double X, double Z)> Points, Dictionary<string, string> Tags)> footpaths = [];
    private readonly List<(double X, double Z)> flags = [];
    private readonly List<(double X, double Z)> drops = [];

    // Props: one-off things placed by hand, not derived from any of the maps.
    private readonly List<(string Model, double X, double Z, float Yaw)> props = [];

    /// <summary>
    /// Draws a street through the given points and joins it to whatever it
    /// crosses, wherever an end of one stops against another's side.
    /// </summary>
    protected void Road(string name, string kind, double width,
        IEnumerable<(double X, double Z)> points, Joins joins = Joins.Everywhere,
        params string[] tags)
    {
        var list = points.ToList();
        if (list.Count < 2)
            throw new ArgumentException($"{name}: a street needs two points at least.");
        var d = Tags(tags);
        d["highway"] = kind;
        d["name"] = name;
        // The width is written invariantly with at most one decimal, because Clear parses it back
        // invariantly.
        d["width"] = width.ToString("0.#", CultureInfo.InvariantCulture);
        streets.Add(new Street { Points = list, Joins = joins, Tags = d });
    }

    /// <summary>
    /// Draws a street through the given points, joined wherever it crosses
    /// another.
    /// </summary>
    protected void Road(string name, string kind, double width, params (double X, double Z)[] points) =>
        Road(name, kind, width, (IEnumerable<(double X, double Z)>)points, Joins.Everywhere);

    /// <summary>
    /// A street lifted over the ones it crosses, joined only at its ends.
    /// </summary>
    protected void Bridge(string name, string kind, double width, params (double X, double Z)[] points)
    {
        Road(name, kind, width, points, Joins.Ends, "bridge", "yes", "layer", "1");
    }

    /// <summary>
    /// A street sunk under the ones it crosses, joined only at its ends.
    /// </summary>
    protected void Tunnel(string name, string kind, double width, params (double X, double Z)[] points)
    {
        Road(name, kind, width, points, Joins.Ends, "tunnel", "yes", "layer", "-1");
    }

    /// <summary>Blocks the ground over a rectangle of the drawing, up to a height.</summary>
    protected void Building(double x0, double z0, double x1, double z1, double height)
    {
        // Rectangles narrower than 6 m on either side are skipped silently, and an inverted
        // rectangle is skipped too.
        if (x1 - x0 < 6 || z1 - z0 < 6)
            return;
        shapes.Add(([(x0, z0), (x1, z0), (x1, z1), (x0, z1)],
            Tags("building", "yes", "height", height.ToString("0", CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Tags an outline under whatever the world reads off tags.
    /// </summary>
    protected void Area(string key, string value, params (double X, double Z)[] outline)
    {
        if (outline.Length < 3)
            throw new ArgumentException("An area needs three points at least.");
        shapes.Add((outline.ToList(), Tags(key, value)));
    }

    /// <summary>
    /// A stretch on foot, drawn as a footway of the given width.
    /// </summary>
    protected void Footpath(double width, params (double X, double Z)[] points)
    {
        if (points.Length < 2)
            throw new ArgumentException("A footpath needs two points at least.");
        var w = width.ToString("0.#", CultureInfo.InvariantCulture);
        footpaths.Add((points.ToList(), Tags("highway", "footway", "width", w)));
    }

    // How far a spawn has to stand from every drop zone.
    public const float SpawnClearOfDrops = 120f;

    /// <summary>
    /// Whether a box keeps clear of every street but tunnels, by its width plus
    /// the setback, and of every shape drawn so far.
    /// </summary>
    protected bool Clear(double x0, double z0, double x1, double z1, double setback)
    {
        foreach (var s in streets)
        {
            if (s.Tags.TryGetValue("tunnel", out var t) && t == "yes")
                continue;
            // The street's drawn width is widened by a quarter before halving, so a 10 m street
            // keeps 6.25 m plus the setback clear on each side.
            var keep = double.Parse(s.Tags["width"], CultureInfo.InvariantCulture) * 1.25 / 2 + setback;
            for (var i = 0; i + 1 < s.Points.Count; i++)
                if (SegmentToBox(s.Points[i], s.Points[i + 1], x0, z0, x1, z1) < keep)
                    return false;
        }
        foreach (var (ring, _) in shapes)
        {
            var minX = ring.Min(p => p.X);
            var maxX = ring.Max(p => p.X);
            var minZ = ring.Min(p => p.Z);
            var maxZ = ring.Max(p => p.Z);
            // The overlap tests are strict, so a box that only touches a shape's bounding
            // rectangle counts as clear. The test uses the bounding box, not the ring itself.
            if (x0 < maxX && minX < x1 && z0 < maxZ && minZ < z1)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Fills the stretch between two streets with blocks, leaving an open lot
    /// wherever a cell would come within setback of a street.
    /// </summary>
    protected void Fill(double x0, double z0, double x1, double z1,
        double cell, double largest, double gap, int seed, Func<double, double, double> height, double setback = 4d)
    {
        // Only whole cells are filled; the remainder past the last full cell on each axis stays
        // empty.
        var nx = (int)Math.Floor((x1 - x0) / cell);
        var nz = (int)Math.Floor((z1 - z0) / cell);
        if (nx < 1 || nz < 1)
            return;
        var free = new bool[nx, nz];
        for (var ix = 0; ix < nx; ix++)
            for (var iz = 0; iz < nz; iz++)
                free[ix, iz] = Clear(
                    x0 + ix * cell, z0 + iz * cell,
                    x0 + (ix + 1) * cell, z0 + (iz + 1) * cell, setback);
        var rng = new Random(seed);
        // Blocks span up to this many cells a side, at least one. About a third of them are drawn
        // at half size to vary the grid.
        var limit = Math.Max(1, (int)Math.Round(largest / cell));
        for (var iz = 0; iz < nz; iz++)
        {
            for (var ix = 0; ix < nx; ix++)
            {
                if (!free[ix, iz])
                    continue;
                var w = rng.NextDouble() < 0.35 ? Math.Max(1, limit / 2) : limit;
                var dx = 1;
                while (dx < w && ix + dx < nx && free[ix + dx, iz])
                    dx++;
                var dz = 1;
                // A block grows along x first, then along z only while its whole row stays free,
                // so blocks are always rectangles of free cells.
                while (dz < w && iz + dz < nz && Enumerable.Range(ix, dx).All(k => free[k, iz + dz]))
                    dz++;
                for (var i = ix; i < ix + dx; i++)
                    for (var k = iz; k < iz + dz; k++)
                        free[i, k] = false;
                // Half the gap is taken off each side, so neighbouring blocks stand a full gap
                // apart. A block under 6 m a side after this is dropped by Building.
                var bx0 = x0 + ix * cell + gap / 2;
                var bz0 = z0 + iz * cell + gap / 2;
                var bx1 = x0 + (ix + dx) * cell - gap / 2;
                var bz1 = z0 + (iz + dz) * cell - gap / 2;
                Building(bx0, bz0, bx1, bz1, height((bx0 + bx1) / 2, (bz0 + bz1) / 2));
            }
        }
    }

    private static double SegmentToBox(
        (double X, double Z) p, (double X, double Z) q, double x0, double z0, double x1, double z1)
    {
        // An end inside the box, or an edge crossing, means distance zero. Otherwise the nearest
        // gap is between a box corner and the segment, or between a segment end and the box.
        if (Inside(p, x0, z0, x1, z1) || Inside(q, x0, z0, x1, z1))
            return 0;
        var corners = new[] { (x0, z0), (x1, z0), (x1, z1), (x0, z1) };
        for (var i = 0; i < 4; i++)
            if (Crossing(p, q, corners[i], corners[(i + 1) % 4], out _, out _))
                return 0;
        var best = double.MaxValue;
        foreach (var (x, z) in corners)
            best = Math.Min(best, Distance((x, z), Closest((x, z), [p, q]).Point));
        foreach (var (x, z) in new[] { p, q })
            best = Math.Min(best, Distance((x, z),
                (Math.Clamp(x, x0, x1), Math.Clamp(z, z0, z1))));
        return best;
    }

    private static bool Inside((double X, double Z) p, double x0, double z0, double x1, double z1) =>
        p.X >= x0 && p.X <= x1 && p.Z >= z0 && p.Z <= z1;

    /// <summary>Puts a flag spot on the junction closest to the given point.</summary>
    protected void Flag(double x, double z) => flags.Add((x, z));
    protected void Drop(double x, double z) => drops.Add((x, z));

    /// <summary>
    /// A model set by hand, in drawing coordinates; it is scaled by
    /// <see cref="WorldScale"/> the same way every node is.
    /// </summary>
    protected void Prop(string model, double x, double z, float yaw = 0f)
    {
        props.Add((model, x, z, yaw));
    }

    public double ElevationAt(GeoPoint point)
    {
        var p = projection.ToLocal(point);
        return Plain + Ground(p.X, p.Z);
    }

    public ArenaData Build()
    {
        // Built afresh whenever asked.
        streets.Clear();
        shapes.Clear();
        footpaths.Clear();
        flags.Clear();
        drops.Clear();
        props.Clear();
        // The projection has to exist before Draw, since Ground or ElevationAt may be asked during
        // drawing and building.
        projection = new GeoProjection(Origin, 1d);
        Draw();
        // Weave runs after Draw and before any node is made, so that cut and snapped points are
        // already in the street lists when At turns them into ids.
        Weave();

        var nodes = new Dictionary<long, GeoPoint>();
        var ways = new List<OsmWay>();
        var register = new Dictionary<(long, long), long>();
        var next = 1L;

        long At((double X, double Z) p)
        {
            // Node identity is the position rounded to a tenth of a metre, so points within about
            // 0.05 m share one id; woven crossings and snapped ends become shared nodes this way.
            // For example, (12.34, 5.06) keys as (123, 51).
            var key = ((long)Math.Round(p.X * 10d), (long)Math.Round(p.Z * 10d));
            if (register.TryGetValue(key, out var id))
                return id;
            register[key] = id = next++;
            nodes[id] = projection.ToGeo(p.X, p.Z);
            return id;
        }

        long Fresh((double X, double Z) p)
        {
            var id = next++;
            nodes[id] = projection.ToGeo(p.X, p.Z);
            return id;
        }

        foreach (var street in streets)
        {
            var refs = street.Joins == Joins.Everywhere
                ? street.Points.Select(At).ToList()
                : street.Points.Select((p, i) => i == 0 || i == street.Points.Count - 1 ? At(p) : Fresh(p)).ToList();
            ways.Add(new OsmWay(ways.Count + 1, refs, street.Tags));
        }
        foreach (var (ring, tags) in shapes)
        {
            // Shapes never share nodes with streets or with each other, even on the same spot; the
            // ring is closed by repeating its first id.
            var refs = ring.Select(Fresh).ToList();
            refs.Add(refs[0]);
            ways.Add(new OsmWay(ways.Count + 1, refs, tags));
        }
        foreach (var (points, tags) in footpaths)
            ways.Add(new OsmWay(ways.Count + 1, points.Select(Fresh).ToList(), tags));

        // The bounds are read along the axes through the origin, so Half is measured from the
        // Origin, not from a corner.
        var bottom = projection.ToGeo(0, -Half.Z).Latitude;
        var top = projection.ToGeo(0, Half.Z).Latitude;
        var west = projection.ToGeo(-Half.X, 0).Longitude;
        var east = projection.ToGeo(Half.X, 0).Longitude;

        var data = new OsmData(nodes, ways, 0, "drawn by hand", null, null);
        var arena = ArenaBuilder.Build(
            new ArenaSpec(Name, new GeoBounds(bottom, west, top, east), 4f, false, WorldScale, DestinationDistance),
            data, this,
            [$"Drawn by hand ({GetType().Name})"],
            "A made-up place: no map data.");
        ArenaBuilder.AddAreas(arena, data);

        // Junctions are read before ObjectiveNodes is overwritten; Nearest and Spawns both search
        // the builder's own list.
        var junctions = arena.ObjectiveNodes;
        arena.ObjectiveNodes = flags
            .Select(f => Nearest(arena, junctions, f, "flag spot")).Distinct().ToArray();
        arena.DropNodes = drops
            .Select(d => Nearest(arena, junctions, d, "drop zone")).Distinct().ToArray();
        arena.SpawnNodes = Spawns(arena, junctions);

        ArenaAnalysis.Analyse(arena);
        // Set after Analyse, so this value is the one that remains in Quality.
        arena.Quality["destination_min_m"] = DestinationDistance;
        foreach (var (Model, X, Z, Yaw) in props)
            arena.Dressing.Add(new ArenaProp(Model, (float)(X * WorldScale), (float)(Z * WorldScale), Yaw));
        return arena;
    }

    // Spawns: junctions standing clear of every drop zone, as many as the
    // arena offered, spread out from the middle.
    private static int[] Spawns(ArenaData arena, int[] junctions)
    {
        var nodes = arena.Graph.Nodes;
        var elsewhere = junctions
            .Where(j => arena.DropNodes.All(d =>
                Sq(nodes[j].X - nodes[d].X) + Sq(nodes[j].Z - nodes[d].Z) > SpawnClearOfDrops * SpawnClearOfDrops))
            .ToArray();
        // If every junction is too near a drop, the builder's own spawns are kept unchanged.
        if (elsewhere.Length == 0)
            return arena.SpawnNodes;
        // The one nearest the middle first, then the furthest from the ones taken.
        var cx = (arena.MinX + arena.MaxX) / 2;
        var cz = (arena.MinZ + arena.MaxZ) / 2;
        var spawns = new List<int>
        {
            elsewhere.OrderBy(i => Sq(nodes[i].X - cx) + Sq(nodes[i].Z - cz)).ThenBy(i => i).First(),
        };
        // Spawns are picked farthest-first by minimum squared distance, with ties broken by node
        // index so the result is repeatable. The count never exceeds the builder's spawn count.
        while (spawns.Count < Math.Min(arena.SpawnNodes.Length, elsewhere.Length))
            spawns.Add((from i in elsewhere where !spawns.Contains(i)
                orderby spawns.Min(s => Sq(nodes[i].X - nodes[s].X) + Sq(nodes[i].Z - nodes[s].Z)) descending, i
                select i).First());
        return [.. spawns];
    }

    internal static float Sq(float v) => v * v;

    private static int Nearest(ArenaData arena, int[] junctions, (double X, double Z) spot, string what)
    {
        // Spots are drawn in drawing metres, but graph nodes are in world metres, hence the scale.
        var p = ((float)(spot.X * WorldScale), (float)(spot.Z * WorldScale));
        var best = -1;
        var bestDistance = float.MaxValue;
        foreach (var junction in junctions)
        {
            var node = arena.Graph.Nodes[junction];
            var d = (node.X - p.Item1) * (node.X - p.Item1) + (node.Z - p.Item2) * (node.Z - p.Item2);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = junction;
            }
        }
        // A spot with no junction within reach fails the build instead of being placed far away.
        // An empty junction list fails the same way.
        if (best < 0 || bestDistance > JunctionReach * JunctionReach)
            throw new InvalidOperationException(
                $"{arena.Name}: no junction within {JunctionReach} m of the {what} at " +
                $"({spot.X}, {spot.Z}).");
        return best;
    }

    /// <summary>
    /// Cuts the streets where they cross each other and snaps an end that stops
    /// near another's side onto it, making every junction a node they all share.
    /// </summary>
    private void Weave()
    {
        // Only streets joined everywhere are cut at crossings or receive cuts; bridges and tunnels
        // can still snap their own ends onto them.
        var planned = streets.Where(s => s.Joins == Joins.Everywhere).ToList();
        var cuts = planned.ToDictionary(s => s, _ => new List<(int Segment, double T, (double X, double Z) Point)>());
        // Where one crosses another.
        for (var a = 0; a < planned.Count; a++)
        for (var b = a + 1; b < planned.Count; b++)
        {
            var pa = planned[a].Points;
            var pb = planned[b].Points;
            for (var i = 0; i + 1 < pa.Count; i++)
                for (var k = 0; k + 1 < pb.Count; k++)
                {
                    if (!Crossing(pa[i], pa[i + 1], pb[k], pb[k + 1], out var t, out var u))
                        continue;
                    var point = (pa[i].X + t * (pa[i + 1].X - pa[i].X), pa[i].Z + t * (pa[i + 1].Z - pa[i].Z));
                    cuts[planned[a]].Add((i, t, point));
                    cuts[planned[b]].Add((k, u, point));
                }
        }
        // Where an end stops at another's side.
        foreach (var street in streets)
        {
            if (Distance(street.Points[0], street.Points[^1]) < 1e-6)
                continue; // a ring has no end to stop anywhere
            foreach (var index in new[] { 0, street.Points.Count - 1 })
            {
                var end = street.Points[index];
                foreach (var other in planned)
                {
                    if (other == street)
                        continue;
                    var c = Closest(end, other.Points);
                    var distance = Distance(end, c.Point);
                    // An end that already lies on the other street, within 1e-6, is left alone, so
                    // it is neither moved nor cut twice.
                    if (distance > SnapReach || distance < 1e-6)
                        continue;
                    street.Points[index] = end = c.Point;
                    // A snap onto a segment's very start or end needs no cut, because that vertex
                    // already exists and will share its node by position.
                    if (c.T > 1e-6 && c.T < 0.999999)
                        cuts[other].Add((c.Segment, c.T, c.Point));
                }
            }
        }
        foreach (var street in planned)
        {
            var inserted = cuts[street];
            if (inserted.Count == 0)
                continue;
            // Segment by segment, the cuts ordered along it.
            var woven = new List<(double X, double Z)>();
            for (var segment = 0; segment < street.Points.Count; segment++)
            {
                woven.Add(street.Points[segment]);
                if (segment + 1 < street.Points.Count)
                    woven.AddRange(inserted.Where(s => s.Segment == segment).OrderBy(s => s.T).Select(s => s.Point));
            }
            // Points within half a metre of the one before are dropped, so a cut lying on an
            // existing vertex does not leave a near-zero segment.
            street.Points = [..woven.Where((p, i) => i == 0 || Distance(p, woven[i - 1]) > 0.5)];
        }
    }

    private static bool Crossing((double X, double Z) p, (double X, double Z) q, (double X, double Z) r, (double X, double Z) s,
        out double t, out double u)
    {
        t = u = 0;
        var denom = (q.X - p.X) * (s.Z - r.Z) - (q.Z - p.Z) * (s.X - r.X);
        if (Math.Abs(denom) < 1e-9)
            return false;
        t = ((r.X - p.X) * (s.Z - r.Z) - (r.Z - p.Z) * (s.X - r.X)) / denom;
        u = ((r.X - p.X) * (q.Z - p.Z) - (r.Z - p.Z) * (q.X - p.X)) / denom;
        // The small tolerance counts touching at an endpoint as a crossing. Parallel and collinear
        // segments never cross, since the denominator is zero.
        return t is >= -1e-9 and <= 1 + 1e-9 && u is >= -1e-9 and <= 1 + 1e-9;
    }

    private static (int Segment, double T, (double X, double Z) Point) Closest((double X, double Z) point,
        List<(double X, double Z)> line)
    {
        var best = (Segment: 0, T: 0d, Point: line[0]);
        var bestDistance = double.MaxValue;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var dx = line[i + 1].X - line[i].X;
            var dz = line[i + 1].Z - line[i].Z;
            var len2 = dx * dx + dz * dz;
            // A zero-length segment is measured from its first point rather than divided by zero.
            var t = len2 < 1e-12 ? 0d : Math.Clamp(((point.X - line[i].X) * dx + (point.Z - line[i].Z) * dz) / len2, 0d, 1d);
            var p = (line[i].X + t * dx, line[i].Z + t * dz);
            var d = Distance(point, p);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = (i, t, p);
            }
        }
        return best;
    }

    private static double Distance((double X, double Z) a, (double X, double Z) b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    private static Dictionary<string, string> Tags(params string[] pairs)
    {
        var d = new Dictionary<string, string>();
        // Pairs are read two at a time; an odd trailing key is ignored, and a repeated key keeps
        // its last value.
        for (var i = 0; i + 1 < pairs.Length; i += 2)
            d[pairs[i]] = pairs[i + 1];
        return d;
    }

    /// <summary>One drawn street: its points in metres, and the tags an OSM way would carry.</summary>
    private sealed class Street
    {
        public List<(double X, double Z)> Points;
        public Joins Joins;
        public Dictionary<string, string> Tags;
    }

    public enum Joins
    {
        /// <summary>Every crossing with another street makes a node.</summary>
        Everywhere,

        /// <summary>Crossings are passed over; only the ends join anything.</summary>
        Ends,
    }

    protected static double Smooth(double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        // Smoothstep: 0 and 1 at the ends with flat slopes, for example 0.5 gives 0.5 and 0.25
        // gives 0.15625.
        return t * t * (3 - 2 * t);
    }

    protected static IEnumerable<(double X, double Z)> Arc(
        double cx, double cz, double radius, double fromDegrees, double toDegrees, int segments)
    {
        // The result has segments + 1 points, both ends included; segments must be positive, or
        // the step divides by zero.
        for (var i = 0; i <= segments; i++)
        {
            var radians = (fromDegrees + (toDegrees - fromDegrees) * i / segments) * Math.PI / 180;
            yield return (cx + radius * Math.Cos(radians), cz + radius * Math.Sin(radians));
        }
    }
}
