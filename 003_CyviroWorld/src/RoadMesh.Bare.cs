/*
 * Builds the flat asphalt for ground-level streets and the junction plates where they meet, and
 * writes or reads the finished mesh in a versioned binary cache. GatherBare turns each eligible
 * link into Clipper polygons and trims the ends that unjoined streets overlap. It then gathers the
 * trimmed end corners into junction groups and turns each group into a circular plate cut to the
 * hull of the streets inside it. Streets are laid widest first, minus the plates and earlier
 * streets, and leftovers and narrow gaps become extra plates; PlateOwner picks the link or
 * junction index each plate is filed under. Save and Load walk the same field order, so a change
 * to one must be mirrored in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadMesh
{
    /// <summary>Lays the ground-level streets that no other road covers, and the junction plates between them.</summary>
    private void GatherBare()
    {
        // True when one of first's end nodes has no junction and is also an end node of second.
        // Such streets continue each other, so their overlap is not trimmed; links meeting only at
        // junction nodes count as not joined.
        static Boolean Joined(RoadNetwork.Link first, RoadNetwork.Link second) =>
            new[] { first.From, first.To }.Any(node => node.Junction == null && (node == second.From || node == second.To));

        // Candidate streets are on layer 0, not Inside, have a left half profile and are longer
        // than 0.1.
        var streets = new List<Int32>();
        for (Int32 index = 0; index < network.Links.Count; index++)
        {
            RoadNetwork.Link link = network.Links[index];
            if (!link.Inside && link.Layer == 0 && link.HalfLeft != null && link.Length > 0.1)
                streets.Add(index);
        }

        var whole = new Dictionary<Int32, Paths64>();
        var bounds = new Dictionary<Int32, Rect64>();
        foreach (Int32 index in streets)
        {
            RoadNetwork.Link link = network.Links[index];
            var paths = new Paths64();
            foreach (var (start, end) in OnGround(link))
            {
                if (end - start > 0.05)
                {
                    // Stretches of 0.05 or less make no strip. Across each frame a strip runs from
                    // minus the right half-width to plus the left half-width.
                    Path64 strip = Strip(Frames(link, start, end),
                        frame => -Profile(link.HalfRight, frame.Item1),
                        frame => Profile(link.HalfLeft, frame.Item1));
                    // Strips are turned to positive orientation so that the later unions and
                    // IsPositive checks treat them as filled areas rather than holes.
                    paths.Add(Clipper.IsPositive(strip) ? strip : Clipper.ReversePath(strip));
                }
            }
            if (paths.Count != 0)
            {
                whole[index] = paths;
                bounds[index] = Clipper.GetBounds(paths);
            }
        }
        // Streets whose every stretch was too short drop out here, so later lookups in whole and
        // bounds always find an entry.
        streets.RemoveAll(street => !whole.ContainsKey(street));

        // How far each street's ends are overlapped by streets it does not join.
        var trims = new Dictionary<Int32, (Double Start, Double End)>();
        foreach (Int32 index in streets)
        {
            RoadNetwork.Link link = network.Links[index];
            var others = new Paths64();
            foreach (Int32 other in streets)
            {
                // Only streets whose bounds touch are tested, and joined neighbours are skipped so
                // a street's own continuation never trims it.
                if (other != index && Touch(bounds[index], bounds[other]) && !Joined(link, network.Links[other]))
                    others.AddRange(whole[other]);
            }
            Double start = 0, end = 0;
            if (others.Count > 0)
            {
                foreach (Path64 overlap in Clipper.Intersect(whole[index], others, FillRule.NonZero))
                {
                    foreach (Point64 point in overlap)
                    {
                        // Each overlap point is projected onto the link. Points in the first half
                        // push the start trim out, and points in the second half push the end trim
                        // in. Example: with length 20, a point at along 3 gives start 3 and a
                        // point at along 18 gives end 2.
                        Project(link, point.X / Scale, point.Y / Scale, out Double along, out _);
                        if (along < link.Length / 2f)
                            start = Math.Max(start, along);
                        else
                            end = Math.Max(end, link.Length - along);
                    }
                }
            }
            // Each trim is capped at half the length, so the two trims together never exceed the
            // link.
            trims[index] = (Math.Min(start, (Double)(link.Length / 2f)), Math.Min(end, (Double)(link.Length / 2f)));
        }

        // The corners of the trimmed street ends, gathered per junction.
        var groups = new Dictionary<Object, (List<(Double X, Double Z)> Corners, List<RoadNetwork.Node> Nodes)>();
        foreach (Int32 index in streets)
        {
            RoadNetwork.Link link = network.Links[index];
            var (start, end) = trims[index];
            // Streets with less than 0.5 left between their trims give no corners.
            if (link.Length - start - end < 0.5)
                continue;
            foreach (Boolean atFrom in new[] { true, false })
            {
                RoadNetwork.Node node = atFrom ? link.From : link.To;
                Object? key = node.Junction;
                // An end without a junction joins a group only if it was trimmed by at least 0.25.
                // It is then filed under the junction having a node closest to it within 40, or
                // else under the node itself.
                if (key == null)
                {
                    if ((atFrom ? start : end) < 0.25)
                        continue;
                    Double nearest = 40;
                    foreach (RoadNetwork.JunctionArea junction in network.Junctions)
                    {
                        foreach (RoadNetwork.Node other in junction.Nodes)
                        {
                            Double distance = Math.Sqrt((other.X - node.X) * (other.X - node.X) + (other.Z - node.Z) * (other.Z - node.Z));
                            if (distance < nearest)
                            {
                                key = junction;
                                nearest = distance;
                            }
                        }
                    }
                    key ??= node;
                }
                Double along = atFrom ? start : link.Length - end;
                var (x, z) = RoadNetwork.PointAlong(link.Line, along);
                var (dx, dz) = RoadNetwork.Heading(link.Line, along);
                Double left = Profile(link.HalfLeft, along);
                Double right = Profile(link.HalfRight, along);
                if (!groups.TryGetValue(key, out var group))
                    groups[key] = group = (new List<(Double X, Double Z)>(), new List<RoadNetwork.Node>());
                // The two corners sit at the trimmed end, offset perpendicular to the heading on
                // opposite sides, one by the left half-width and one by the right.
                group.Corners.Add((x - dz * left, z + dx * left));
                group.Corners.Add((x + dz * right, z - dx * right));
                group.Nodes.Add(node);
            }
        }

        // Groups that share a node are one junction.
        List<Object> keys = groups.Keys.ToList();
        // Union-find over the group keys: each key starts as its own root, and Find walks parents
        // to the root without shortening the path.
        Dictionary<Object, Object> root = keys.ToDictionary(k => k, k => k);
        Object Find(Object item)
        {
            while (root[item] != item)
                item = root[item];
            return item;
        }
        for (Int32 first = 0; first < keys.Count; first++)
        {
            for (Int32 second = first + 1; second < keys.Count; second++)
            {
                // Two groups that list a common node are linked by pointing one root at the other;
                // the pairwise scan is quadratic in the number of groups.
                if (groups[keys[first]].Nodes.Any(node => groups[keys[second]].Nodes.Contains(node)))
                {
                    Object a = Find(keys[first]);
                    Object b = Find(keys[second]);
                    if (a != b)
                        root[a] = b;
                }
            }
        }
        var merged = new Dictionary<Object, List<(Double X, Double Z)>>();
        foreach (Object key in keys)
        {
            Object top = Find(key);
            if (!merged.TryGetValue(top, out var corners))
                merged[top] = corners = new List<(Double X, Double Z)>();
            corners.AddRange(groups[key].Corners);
        }

        // A plate is the circle over a junction's corners, cut to the hull of the streets inside it.
        var plates = new Paths64();
        foreach (List<(Double X, Double Z)> corners in merged.Values)
        {
            // Each street end adds two corners, so fewer than three means a single end, which
            // makes no plate.
            if (corners.Count < 3)
                continue;
            (Double X, Double Z) a = corners[0], b = corners[1];
            // The farthest pair of corners spans the circle's diameter: the centre is their
            // midpoint and the radius half their distance. Example: corners 12 apart give radius
            // 6.
            Double widest = 0;
            foreach (var p in corners)
            {
                foreach (var q in corners)
                {
                    Double distance = (p.X - q.X) * (p.X - q.X) + (p.Z - q.Z) * (p.Z - q.Z);
                    if (distance > widest)
                    {
                        a = p;
                        b = q;
                        widest = distance;
                    }
                }
            }
            Double cx = (a.X + b.X) / 2, cz = (a.Z + b.Z) / 2;
            Double radius = Math.Sqrt(widest) / 2;
            if (radius < 0.5)
                continue;
            // This gives about one side per unit of circumference, with at least 24; radius 6
            // gives ceil(37.7) = 38 sides.
            Int32 sides = Math.Max(24, (Int32)Math.Ceiling(2 * Math.PI * radius));
            var circle = new Path64(Enumerable.Range(0, sides).Select(k =>
                At(cx + radius * Math.Cos(2 * Math.PI * k / sides), cz + radius * Math.Sin(2 * Math.PI * k / sides))));
            Rect64 circleBounds = Clipper.GetBounds(circle);
            var near = new Paths64(streets.Where(street => Touch(bounds[street], circleBounds)).SelectMany(street => whole[street]));
            // The street polygons within the circle are hulled, and the plate is the circle cut to
            // that hull so it does not spread past the streets. With fewer than three hull points
            // the whole circle is kept.
            Paths64 inside = Clipper.Intersect(near, new Paths64 { circle }, FillRule.NonZero);
            var points = new List<Point64>();
            foreach (Path64 piece in inside)
                points.AddRange(piece);
            Path64 hull = Hull(points);
            if (hull.Count >= 3)
                plates.AddRange(Clipper.Intersect(new Paths64 { circle }, new Paths64 { hull }, FillRule.NonZero));
            else
                plates.Add(circle);
        }

        var plateList = new List<(Path64 Path, Rect64 Bounds)>();
        // Overlapping plates are merged. Only positive outlines are kept, so holes in the union
        // are dropped.
        foreach (Path64 plate in Clipper.Union(plates, FillRule.NonZero))
        {
            if (Clipper.IsPositive(plate))
                plateList.Add((plate, Clipper.GetBounds(plate)));
        }
        // The plates, grown by ten Scale units and unioned, are stored in nearPlates. This happens
        // before the gap plates below are added, so those are not part of it.
        Paths64 grown = Clipper.InflatePaths(new Paths64(plateList.Select(entry => entry.Path)), 10 * Scale, JoinType.Round, EndType.Polygon, 2, 0);
        foreach (Path64 area in Clipper.Union(grown, FillRule.NonZero))
        {
            if (Clipper.IsPositive(area))
                nearPlates.Add((area, Clipper.GetBounds(area)));
        }

        // Streets are laid widest first; what the plates and earlier streets leave of each is its own.
        var laid = new List<(Path64 Path, Rect64 Bounds, Int32 Link)>();
        var slivers = new Paths64();
        // Order matters: a wider street laid earlier keeps the shared area and the narrower one is
        // cut by it, with length breaking ties.
        foreach (Int32 index in streets.OrderByDescending(street => network.Links[street].Width).ThenByDescending(street => network.Links[street].Length))
        {
            var cover = new Paths64();
            foreach (var (path, plateBounds) in plateList)
            {
                if (Touch(plateBounds, bounds[index]))
                    cover.Add(path);
            }
            foreach (var (path, streetBounds, _) in laid)
            {
                if (Touch(streetBounds, bounds[index]))
                    cover.Add(path);
            }
            // Covers are chosen by touching bounds; when there are none, the street's polygons are
            // copied whole.
            Paths64 rest = cover.Count == 0 ? new Paths64(whole[index]) : Clipper.Difference(whole[index], cover, FillRule.NonZero);
            foreach (Path64 outline in Outlines(rest))
            {
                // The area is divided by 1e6. Pieces under 0.5 are dropped, those under 6 or with
                // a Breadth under 1 go to slivers, and the rest are laid under the street's link
                // index.
                Double size = Math.Abs(Clipper.Area(outline)) / 1e6;
                if (size < 0.5)
                    continue;
                if (size < 6 || Breadth(outline) < 1)
                    slivers.Add(outline);
                else
                    laid.Add((outline, Clipper.GetBounds(outline), index));
            }
        }

        // Slivers and the small gaps between laid pieces become plates of their own.
        var covered = new Paths64();
        foreach (var entry in plateList)
            covered.Add(entry.Path);
        foreach (var entry in laid)
            covered.Add(entry.Path);
        covered.AddRange(slivers);
        covered = Clipper.Union(covered, FillRule.NonZero);
        // Growing the covered area by one Scale unit and shrinking it back closes gaps narrower
        // than about two units, and subtracting covered leaves just those gaps.
        Paths64 closed = Clipper.InflatePaths(Clipper.InflatePaths(covered, Scale, JoinType.Round, EndType.Polygon, 2, 0), -Scale, JoinType.Round, EndType.Polygon, 2, 0);
        var gaps = new Paths64(slivers);
        foreach (Path64 gap in Clipper.Difference(closed, covered, FillRule.NonZero))
        {
            if (Clipper.IsPositive(gap))
                gaps.Add(gap);
        }
        // Slivers and gaps are merged, and each positive piece with an area above 0.05 becomes a
        // plate.
        foreach (Path64 fill in Clipper.Union(gaps, FillRule.NonZero))
        {
            if (Clipper.IsPositive(fill) && Math.Abs(Clipper.Area(fill)) / 1e6 > 0.05)
                plateList.Add((fill, Clipper.GetBounds(fill)));
        }

        // Laid pieces go under their own link. Plates go under the owner chosen by PlateOwner and
        // are also recorded in plateAreas.
        foreach (var (path, _, link) in laid)
        {
            AddAsphalt(path, link);
            bareStreets++;
        }
        foreach (var (path, plateBounds) in plateList)
        {
            AddAsphalt(path, PlateOwner(path, plateBounds, laid));
            plateAreas.Add((path, plateBounds));
            barePlates++;
        }
        // The counters and the three PlainMap.Last values are reported under these gate names.
        Gates["P12 plain streets laid"] = bareStreets;
        Gates["P12 plates"] = barePlates;
        Gates["P11 tunnel roads brought up"] = (Single)PlainMap.Last.Item1;
        Gates["P11 roads gone"] = (Single)PlainMap.Last.Item2;
        Gates["P11 roads cut back"] = (Single)PlainMap.Last.Item3;
    }

    /// <summary>The owner a plate's asphalt is filed under: the ground-level junction with most nodes inside it, else the nearest junction within 40 metres, else the nearest laid street.</summary>
    private Int32 PlateOwner(Path64 path, Rect64 bounds, List<(Path64 Path, Rect64 Bounds, Int32 Link)> laid)
    {
        // Owners share one index space: link indices first, then a junction's index plus
        // network.Links.Count.
        Int32 owner = -1;
        Double most = 0;
        for (Int32 index = 0; index < network.Junctions.Count; index++)
        {
            RoadNetwork.JunctionArea junction = network.Junctions[index];
            // Only junctions with at least one ground-layer arm can claim a plate by containment.
            if (!junction.Arms.Exists(arm => arm.Link.Layer == 0))
                continue;
            foreach (RoadNetwork.Node node in junction.Nodes)
            {
                Point64 point = At(node.X, node.Z);
                // The bounds test rejects cheaply before PointInPolygon, and a node on the edge
                // counts as inside. Among junctions with a node inside, the one with the most
                // nodes wins, and ties keep the first found.
                if (point.X >= bounds.left && point.X <= bounds.right && point.Y >= bounds.top && point.Y <= bounds.bottom
                    && Clipper.PointInPolygon(point, path) != PointInPolygonResult.IsOutside)
                {
                    Int32 count = junction.Nodes.Count;
                    if (count > most)
                    {
                        owner = network.Links.Count + index;
                        most = count;
                    }
                }
            }
        }
        if (owner >= 0)
            return owner;

        // The fallbacks use the centre of the plate's bounds, in world units.
        Double x = (bounds.left + bounds.right) / 2.0 / Scale;
        Double z = (bounds.top + bounds.bottom) / 2.0 / Scale;
        Double nearest = Double.MaxValue;
        for (Int32 index = 0; index < network.Junctions.Count; index++)
        {
            RoadNetwork.JunctionArea junction = network.Junctions[index];
            Double distance = Math.Sqrt((junction.X - x) * (junction.X - x) + (junction.Z - z) * (junction.Z - z));
            if (distance < nearest && distance < 40)
            {
                owner = network.Links.Count + index;
                nearest = distance;
            }
        }
        if (owner >= 0)
            return owner;

        // The last fallback is the laid street whose link passes nearest that centre. With no laid
        // pieces the owner stays -1, which is clamped to 0.
        foreach (var (_, _, link) in laid)
        {
            Double distance = Project(network.Links[link], x, z, out _, out _);
            if (distance < nearest)
            {
                owner = link;
                nearest = distance;
            }
        }
        return Math.Max(0, owner);
    }

    /// <summary>
    /// Writes the mark, format version 4, then the opened and covered lists as count-prefixed
    /// records (count 0 when null), the levels, four chunk lists and BuildingFeet. Load reads in
    /// the same order, so both must change together, along with the version number.
    /// </summary>
    public void Save(Stream stream, IReadOnlyList<Single> levels, IReadOnlyList<(Int32 Chunk, Int32 Snap)>? opened = null, IReadOnlyList<(Int32 Chunk, Int32 Snap, Single Up, Single Half, Single Elevation)>? covered = null)
    {
        // Disposing the writer at the end also closes the stream.
        using var writer = new BinaryWriter(stream);
        writer.Write(CacheMark);
        writer.Write(4);
        writer.Write(opened != null ? opened.Count : 0);
        if (opened != null)
        {
            foreach (var (chunk, snap) in opened)
            {
                writer.Write(chunk);
                writer.Write(snap);
            }
        }
        writer.Write(covered != null ? covered.Count : 0);
        if (covered != null)
        {
            foreach (var (chunk, snap, up, half, elevation) in covered)
            {
                writer.Write(chunk);
                writer.Write(snap);
                writer.Write(up);
                writer.Write(half);
                writer.Write(elevation);
            }
        }
        writer.Write(levels.Count);
        foreach (Single level in levels)
            writer.Write(level);
        Write(writer, Chunks);
        Write(writer, Grounds);
        Write(writer, CentreLines);
        Write(writer, EdgeLines);
        writer.Write(BuildingFeet.Length);
        foreach (Single foot in BuildingFeet)
            writer.Write(foot);
    }

    /// <summary>
    /// Returns null when the mark or the version 4 check fails, leaving every out value null. An
    /// opened or covered list that Save wrote as null comes back as an empty list.
    /// </summary>
    public static RoadMesh? Load(Stream stream, out Single[]? levels, out List<(Int32 Chunk, Int32 Snap)>? opened, out List<(Int32 Chunk, Int32 Snap, Single Up, Single Half, Single Elevation)>? covered)
    {
        levels = null;
        opened = null;
        covered = null;
        using var reader = new BinaryReader(stream);
        if (reader.ReadString() != CacheMark || reader.ReadInt32() != 4)
            return null;
        opened = new List<(Int32 Chunk, Int32 Snap)>();
        for (Int32 count = reader.ReadInt32(); count > 0; count--)
            opened.Add((reader.ReadInt32(), reader.ReadInt32()));
        covered = new List<(Int32 Chunk, Int32 Snap, Single Up, Single Half, Single Elevation)>();
        for (Int32 count = reader.ReadInt32(); count > 0; count--)
            covered.Add((reader.ReadInt32(), reader.ReadInt32(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        levels = new Single[reader.ReadInt32()];
        for (Int32 index = 0; index < levels.Length; index++)
            levels[index] = reader.ReadSingle();
        // Chunks are read into the lists of a mesh built with a null argument.
        var mesh = new RoadMesh(null);
        Read(reader, mesh.Chunks);
        Read(reader, mesh.Grounds);
        Read(reader, mesh.CentreLines);
        Read(reader, mesh.EdgeLines);
        mesh.BuildingFeet = new Single[reader.ReadInt32()];
        for (Int32 index = 0; index < mesh.BuildingFeet.Length; index++)
            mesh.BuildingFeet[index] = reader.ReadSingle();
        return mesh;
    }

    /// <summary>
    /// Each chunk is written as its X and Z, then its six pieces in the order Pieces gives.
    /// </summary>
    private static void Write(BinaryWriter writer, List<ChunkMesh> chunks)
    {
        writer.Write(chunks.Count);
        foreach (ChunkMesh chunk in chunks)
        {
            writer.Write(chunk.X);
            writer.Write(chunk.Z);
            foreach (Piece piece in Pieces(chunk))
                Write(writer, piece);
        }
    }

    private static void Read(BinaryReader reader, List<ChunkMesh> chunks)
    {
        Int32 count = reader.ReadInt32();
        for (Int32 index = 0; index < count; index++)
        {
            var chunk = new ChunkMesh { X = reader.ReadInt32(), Z = reader.ReadInt32() };
            foreach (Piece piece in Pieces(chunk))
                Read(reader, piece);
            chunks.Add(chunk);
        }
    }

    /// <summary>
    /// This fixed order is the file layout of a chunk, and both Write and Read go through it.
    /// </summary>
    private static IEnumerable<Piece> Pieces(ChunkMesh chunk) =>
        new[] { chunk.Asphalt, chunk.Sidewalk, chunk.Kerb, chunk.Wall, chunk.Under, chunk.Ground };

    /// <summary>
    /// A piece is written as its vertices, its count-prefixed triangle indices, then normals, paint
    /// and marks, each prefixed by its count.
    /// </summary>
    private static void Write(BinaryWriter writer, Piece piece)
    {
        Write(writer, piece.Vertices);
        writer.Write(piece.Triangles.Count);
        foreach (Int32 triangle in piece.Triangles)
            writer.Write(triangle);
        Write(writer, piece.Normals);
        Write(writer, piece.Paint);
        Write(writer, piece.Marks);
    }

    private static void Read(BinaryReader reader, Piece piece)
    {
        Read(reader, piece.Vertices);
        Int32 count = reader.ReadInt32();
        // Capacity is set from the stored count so the list does not regrow while filling.
        piece.Triangles.Capacity = count;
        for (Int32 index = 0; index < count; index++)
            piece.Triangles.Add(reader.ReadInt32());
        Read(reader, piece.Normals);
        Read(reader, piece.Paint);
        Read(reader, piece.Marks);
    }

    private static void Write(BinaryWriter writer, List<Point3> points)
    {
        writer.Write(points.Count);
        foreach (Point3 point in points)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }
    }

    /// <summary>
    /// Points are read back as three singles each, in the X, Y, Z order Write uses.
    /// </summary>
    private static void Read(BinaryReader reader, List<Point3> points)
    {
        Int32 count = reader.ReadInt32();
        points.Capacity = count;
        for (Int32 index = 0; index < count; index++)
            points.Add(new Point3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
    }

    private static void Write(BinaryWriter writer, List<(Single, Single, Single, Single)> values)
    {
        writer.Write(values.Count);
        foreach (var (first, second, third, fourth) in values)
        {
            writer.Write(first);
            writer.Write(second);
            writer.Write(third);
            writer.Write(fourth);
        }
    }

    private static void Read(BinaryReader reader, List<(Single, Single, Single, Single)> values)
    {
        Int32 count = reader.ReadInt32();
        values.Capacity = count;
        for (Int32 index = 0; index < count; index++)
            values.Add((reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
    }
}
