/*
 * Paves the leftover pieces of junction rounds and trims the paved union's corner pieces, working
 * on polygons in integer Clipper units (metres times Scale, with world Z as Clipper Y). PaveRound
 * and Round share the asphalt, owners, sidewalk and gapsAll lists with the rest of the class;
 * Round rewrites asphalt and owners together, and in filled mode gapsAll too. PaveRound subtracts
 * the lazily built, cached city blocks from each round, along with everything already standing
 * there. Frames, Strip and Profile build ribbon polygons along a link. Walk derives a sidewalk
 * height from nearby paved edges, and Cover counts how many metres of ground-layer centreline no
 * paved cell covers.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadMesh
{
    // Each junction's round, less everything already standing there, is paved where the
    // piece lies closer to asphalt than to sidewalk.
    void PaveRound()
    {
        // The index j also forms the owner id network.Links.Count + j, so junction owners are
        // numbered after every link's.
        for (var j = 0; j < network.Junctions.Count; j++)
        {
            var junction = network.Junctions[j];
            // Junctions with no ground-layer arm are skipped, and so are rounds with fewer than
            // three points, which enclose no area.
            if (!junction.Arms.Exists(arm => arm.Link.Layer == 0) || junction.Round.Count < 3) continue;

            // Each metre coordinate is multiplied by Scale and rounded to the nearest integer, and
            // Z becomes the Clipper Y.
            var round = new Path64(junction.Round.Count);
            foreach (var point in junction.Round)
                round.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));
            // These bounds serve only as a box prefilter through Touch, which keeps exact clipping
            // to nearby pieces.
            var bounds = Clipper.GetBounds(round);

            // Blocks, asphalt, sidewalk, cut-away and under pieces whose boxes touch the round are
            // all gathered here, to be subtracted from the round.
            var taken = new Paths64();
            foreach (var (block, box) in Blocks())
                if (Touch(bounds, box)) taken.Add(block);
            foreach (var pieces in new[] { asphalt, sidewalk, cutAway })
                foreach (var (path, box) in pieces)
                    if (Touch(bounds, box)) taken.Add(path);
            foreach (var (path, box, _) in under)
                if (Touch(bounds, box)) taken.Add(path);

            var walks = new Paths64();
            foreach (var (path, box) in sidewalk)
                if (Touch(bounds, box)) walks.Add(path);

            // The holes the sidewalks enclose count as taken too.
            foreach (var path in Clipper.Union(walks, FillRule.NonZero))
                if (!Clipper.IsPositive(path)) taken.Add(Clipper.ReversePath(path));

            // Taking the union of the round on its own first normalises its winding and any
            // self-overlap, so the difference does not depend on the order of the input points.
            var left = Clipper.Difference(Clipper.Union(new Paths64 { round }, FillRule.NonZero), taken,
                FillRule.NonZero);

            var paved = new Paths64();
            foreach (var (path, box) in asphalt)
                if (Touch(bounds, box)) paved.Add(path);

            foreach (var piece in left)
            {
                // Negative pieces are holes of the leftover area, and slivers are not worth
                // paving.
                if (!Clipper.IsPositive(piece) || Thin(piece)) continue;
                // The piece is grown by Pocket so that the ring around it samples its neighbours.
                // It is paved only when the grown ring overlaps more asphalt than sidewalk, so a
                // tie stays unpaved; for example, 3 units of asphalt against 2 of sidewalk paves
                // it.
                var grown = Clipper.InflatePaths(new Paths64 { piece }, Pocket, JoinType.Miter, EndType.Polygon, 2);
                if (Area(Clipper.Intersect(grown, paved, FillRule.NonZero))
                    > Area(Clipper.Intersect(grown, walks, FillRule.NonZero)))
                {
                    AddAsphalt(piece, network.Links.Count + j);
                    // The absolute Clipper area divided by 1e6 is added up for reporting.
                    roundPaved += Math.Abs(Clipper.Area(piece)) / 1e6;
                }
            }
        }
    }

    /// <summary>
    /// Pieces that a one-metre opening trims off the paved union are cut out of asphalt, and their
    /// box centres are recorded. With filled set, gap polygons join the union, and only pieces that
    /// reach into a gap without touching a sidewalk are kept.
    /// </summary>
    void Round(bool filled = false)
    {
        // Both asphalt and sidewalk must be present; otherwise the method does nothing.
        if (asphalt.Count == 0 || sidewalk.Count == 0) return;

        var paths = new Paths64();
        foreach (var (path, _) in asphalt)
            paths.Add(path);
        if (filled) foreach (var (polygon, _) in gapsAll) paths.Add(polygon);

        var source = Clipper.Union(paths, FillRule.NonZero);
        var d = Scale;

        // This value goes into InflatePaths' miter-limit position, which has no effect with Round
        // joins.
        const double inflate = 2;

        // Deflate then inflate by a metre: what the opening trims off the paved union are the
        // rounds' pieces.
        var closed = Clipper.InflatePaths(Clipper.InflatePaths(
            source, -d, JoinType.Round, EndType.Polygon, inflate), d, JoinType.Round, EndType.Polygon, inflate);
        var newly = new List<(Path64 polygon, Rect64 bounds)>();
        var walks = new Paths64();

        // Source minus its opening is what the opening removed: necks and corners narrower than
        // about two metres.
        foreach (var piece in Clipper.Difference(source, closed, FillRule.NonZero))
        {
            var sqrMm = Math.Abs(Clipper.Area(piece)) / 1e6;
            if (piece.Count < 3 || !Clipper.IsPositive(piece)) continue;
            // A piece is dropped if its area is under CornerLeast, or if its mean width (area over
            // half the perimeter) is under 0.01. For example, an area of 0.5 with a perimeter of
            // 120 gives 0.5 / 60 ≈ 0.008, so it is dropped.
            if (sqrMm < CornerLeast || sqrMm / (Perimeter(piece) / 2) < 0.01) continue;

            var bounds = Clipper.GetBounds(piece);
            var touches = false;
            foreach (var (walk, box) in sidewalk)
            {
                if (!Touch(bounds, box)) continue;
                foreach (var point in piece)
                    if (Clipper.PointInPolygon(point, walk) != PointInPolygonResult.IsOutside)
                    {
                        touches = true;
                        break;
                    }

                if (touches) break;
            }

            // In filled mode this keeps only pieces that have no sidewalk contact and that have a
            // vertex inside or on some gap.
            if (filled && (touches || !gapsAll.Exists(gap => Touch(bounds, gap.Item2)
                    && piece.Exists(p => Clipper.PointInPolygon(p, gap.Item1) != PointInPolygonResult.IsOutside))))
                continue;

            newly.Add((piece, bounds));
            // The bounding-box centre is converted back to metres and stored as floats.
            Rounded.Add(new Point2((float)((bounds.left + bounds.right) / 2d / Scale),
                (float)((bounds.top + bounds.bottom) / 2d / Scale)));
            // Sidewalk-touching pieces are handed to the sidewalk list only after asphalt has been
            // cut.
            if (touches) walks.Add(piece);
        }

        if (newly.Count == 0) return;

        // Walking backwards means RemoveAt(q) never shifts an index that is still to be visited.
        // owners runs parallel to asphalt and is removed at the same index.
        for (var q = asphalt.Count - 1; q >= 0; q--)
        {
            var cuts = new Paths64();
            foreach (var (polygon, bounds) in newly)
                if (Touch(asphalt[q].Item2, bounds)) cuts.Add(polygon);
            if (cuts.Count == 0) continue;

            // The owner is read before removal so that the surviving parts keep it.
            var owner = owners[q];
            var rest = Clipper.Difference(new Paths64 { asphalt[q].Item1 }, cuts, FillRule.NonZero);
            asphalt.RemoveAt(q);
            owners.RemoveAt(q);
            // Holes and slivers of the remainder are dropped rather than re-added.
            foreach (var path in rest)
                if (Clipper.IsPositive(path) && !Thin(path))
                    AddAsphalt(path, owner);
        }

        // The filled test sits in the loop condition, so without filled the loop never runs.
        for (var w = gapsAll.Count - 1; filled && w >= 0; w--)
        {
            var cuts = new Paths64();
            foreach (var (polygon, bounds) in newly)
                if (Touch(gapsAll[w].Item2, bounds)) cuts.Add(polygon);
            if (cuts.Count == 0) continue;

            var rest = Clipper.Difference(new Paths64 { gapsAll[w].Item1 }, cuts, FillRule.NonZero);
            gapsAll.RemoveAt(w);
            foreach (var path in rest)
                if (Clipper.IsPositive(path) && !Thin(path))
                    gapsAll.Add((path, Clipper.GetBounds(path)));
        }

        // Add silently skips any path with fewer than three points.
        foreach (var path in walks)
            Add(sidewalk, path);
        rounded += newly.Count;
    }

    // The city blocks: the open ground inside the network's frame that no street (carriageway plus
    // sidewalks) nor junction covers, opened by a metre; built once.
    List<(Path64 polygon, Rect64 bounds)> Blocks()
    {
        // The blocks are built on the first call and cached in the blocks field.
        if (blocks != null) return blocks;

        blocks = [];
        var streets = new Paths64();
        foreach (var link in network.Links)
        {
            if (link.Layer != 0) continue;
            var line = new Path64();
            foreach (var point in link.Line)
                line.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));

            // The widest sidewalk on either side, over all samples, becomes a uniform buffer; it
            // stays zero when the link's kind has no sidewalks. For example, a width of 7 with a
            // walk of 2 gives a buffer radius of 5.5 m.
            var walk = 0f;
            if (StreetGround.HasSidewalks(link.Kind))
                for (var i = 0; i < link.SideLeft.Length; i++)
                    walk = Math.Max(walk, Math.Max(link.SideLeft[i], link.SideRight[i]));

            // EndType.Round buffers the open centreline with round caps, so the street covers its
            // end points too.
            streets.AddRange(Clipper.InflatePaths(new Paths64 { line }, (link.Width / 2f + walk) * Scale,
                JoinType.Round, EndType.Round, 2));
        }

        foreach (var junction in network.Junctions)
        {
            foreach (var part in junction.Parts)
            {
                var path = new Path64(part.Length);
                foreach (var point in part)
                    path.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));
                // Junction parts are forced to positive winding so that they add, not cancel,
                // under the NonZero union.
                streets.Add(Clipper.IsPositive(path) ? path : Clipper.ReversePath(path));
            }
        }

        // The frame is the box of all node positions, padded by Hold on every side.
        double minX = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxZ = double.MinValue;
        foreach (var node in network.Nodes)
        {
            minX = Math.Min(minX, node.X);
            minZ = Math.Min(minZ, node.Z);
            maxX = Math.Max(maxX, node.X);
            maxZ = Math.Max(maxZ, node.Z);
        }

        var frame = Box(Square(minX - Hold, minZ - Hold, maxX + Hold, maxZ + Hold));
        var open = Clipper.Difference(frame, Clipper.Union(streets, FillRule.NonZero), FillRule.NonZero);
        var d = Scale;
        // The opening removes strips narrower than about two metres and splits ground joined only
        // by thin necks.
        var opened = Clipper.InflatePaths(Clipper.InflatePaths(
            open, -d, JoinType.Round, EndType.Polygon, 2), d, JoinType.Round, EndType.Polygon, 2);
        var outer = Clipper.GetBounds(frame[0]);
        foreach (var path in opened)
        {
            var bounds = Clipper.GetBounds(path);
            // Only positive pieces lying strictly inside the frame's bounds are kept, so open
            // ground running out to the padded frame edge is not a block.
            if (Clipper.IsPositive(path) && bounds.left > outer.left && bounds.top > outer.top
                && bounds.right < outer.right && bounds.bottom < outer.bottom)
                blocks.Add((path, bounds));
        }

        return blocks;
    }

    static double Area(Paths64 paths)
    {
        // Signed areas are summed before taking the absolute value, so oppositely wound holes
        // subtract from their outers; the result is in squared Clipper units.
        var sum = 0d;
        foreach (var path in paths)
            sum += Clipper.Area(path);
        return Math.Abs(sum);
    }

    static void Add(List<(Path64 polygon, Rect64 bounds)> pieces, Path64 path)
    {
        if (path.Count >= 3) pieces.Add((path, Clipper.GetBounds(path)));
    }

    /// <summary>The link's stretches on ground segments, as station spans.</summary>
    static List<(double from, double to)> OnGround(RoadNetwork.Link link)
    {
        var spans = new List<(double, double)>();
        double along = 0;
        // A value of -1 for open means no span is open. For example, segment kinds Surface,
        // Surface, other, Surface with lengths 10, 5, 8 and 4 give the spans (0,15) and (23,27).
        double open = -1;
        for (var i = 0; i < link.Segments.Count; i++)
        {
            // Line needs one more point than Segments has entries.
            var length = RoadNetwork.Flat(link.Line[i], link.Line[i + 1]);
            if (link.Segments[i] == RoadStructure.Surface)
            {
                if (open < 0) open = along;
            }
            else if (open >= 0)
            {
                spans.Add((open, along));
                open = -1;
            }

            along += length;
        }

        if (open >= 0) spans.Add((open, along));
        return spans;
    }

    /// <summary>Frames along the link between two stations: station, point and side normal, at
    /// both ends and at every vertex and whole metre between.</summary>
    static List<(double, double, double, double, double)> Frames(RoadNetwork.Link link, double from, double to)
    {
        var frames = new List<(double, double, double, double, double)>();
        var line = link.Line;
        var (startX, startZ) = RoadNetwork.PointAlong(line, from);
        var (headingX, headingZ) = RoadNetwork.Heading(line, from);
        // Each frame is (station, x, z, normalX, normalZ); the normal (-hz, hx) is the heading
        // turned a quarter-turn.
        frames.Add((from, startX, startZ, -headingZ, headingX));
        double along = 0;
        for (var j = 0; j + 1 < line.Count; j++)
        {
            var length = RoadNetwork.Flat(line[j], line[j + 1]);
            if (length < 1e-6) continue;
            var tangentX = (line[j + 1].X - line[j].X) / length;
            var tangentZ = (line[j + 1].Z - line[j].Z) / length;
            // Each step jumps to the next whole metre, capped at the segment end, and the loop
            // stops just before that end. A segment vertex is therefore framed as the start of the
            // following segment; for example, a segment from 0 to 2.5 yields 0, 1 and 2.
            for (var next = along; next < along + length - 1e-6;
                 next = Math.Min(along + length, Math.Floor(next / 1 + 1) * 1))
            {
                // Frames within 1e-6 of from or to are skipped, because those two ends are added
                // separately.
                if (next < from + 1e-6 || next > to - 1e-6) continue;
                var sideX = -tangentZ;
                var sideZ = tangentX;
                if (next - along < 1e-6 && j > 0)
                {
                    // The kink's normal is the turn bisector's: interior vertices frame on the
                    // sum of both segments' normals, endpoints the tangent's own.
                    var before = RoadNetwork.Flat(line[j - 1], line[j]);
                    if (before > 1e-6)
                    {
                        var cutX = -(line[j].Z - line[j - 1].Z) / before + sideX;
                        var cutZ = (line[j].X - line[j - 1].X) / before + sideZ;
                        var magnitude = Math.Sqrt(cutX * cutX + cutZ * cutZ);
                        // If the two normals cancel, as on a full reversal, the current segment's
                        // normal is kept.
                        if (magnitude > 1e-6)
                        {
                            sideX = cutX / magnitude;
                            sideZ = cutZ / magnitude;
                        }
                    }
                }

                var fraction = (next - along) / length;
                frames.Add((next, line[j].X + (line[j + 1].X - line[j].X) * fraction,
                    line[j].Z + (line[j + 1].Z - line[j].Z) * fraction, sideX, sideZ));
            }

            along += length;
        }

        var (endX, endZ) = RoadNetwork.PointAlong(line, to);
        var (finishX, finishZ) = RoadNetwork.Heading(line, to);
        frames.Add((to, endX, endZ, -finishZ, finishX));
        return frames;
    }

    static Path64 Strip(List<(double, double, double, double, double)> frames,
        Func<(double, double, double, double, double), double> right,
        Func<(double, double, double, double, double), double> left)
    {
        // The ring runs forward along the right offsets and back along the left, closing the
        // strip; each function returns a signed distance along the frame's normal.
        var path = new Path64(frames.Count * 2);
        foreach (var f in frames)
            path.Add(At(f.Item2 + f.Item4 * right(f), f.Item3 + f.Item5 * right(f)));
        for (var i = frames.Count - 1; i >= 0; i--)
            path.Add(At(frames[i].Item2 + frames[i].Item4 * left(frames[i]),
                frames[i].Item3 + frames[i].Item5 * left(frames[i])));
        return path;
    }

    static Point64 At(double x, double z) => new((long)Math.Round(x * Scale), (long)Math.Round(z * Scale));

    static double Profile(float[] values, double along)
    {
        // Values are sampled once per metre. The station is clamped to [0, Length-1], and index is
        // capped at Length-2 so that index+1 exists. For example, with [0,1,3] at 1.25 the result
        // is 1 + 2 × 0.25 = 1.5.
        var station = Math.Max(0, Math.Min(values.Length - 1, along / 1));
        var index = Math.Min((int)station, values.Length - 2);
        // With a single value, index is -1 and values[0] is returned.
        return index < 0 ? values[0] : values[index] + (values[index + 1] - values[index]) * (station - index);
    }

    /// <summary>The paths' edges in metres, less those lying along one of the query window's
    /// border lines.</summary>
    static List<(double ax, double az, double bx, double bz)> Edges(Paths64 paths, double x0, double z0, double x1,
        double z1)
    {
        static bool Along(double a, double b, double line) =>
            Math.Abs(a - line) < Ghost && Math.Abs(b - line) < Ghost;

        var edges = new List<(double, double, double, double)>();
        foreach (var path in paths)
        {
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                // The modulo adds the closing edge from the last point back to the first.
                var b = path[(i + 1) % path.Count];
                var ax = a.X / Scale;
                var az = a.Y / Scale;
                var bx = b.X / Scale;
                var bz = b.Y / Scale;
                // An edge is dropped only when both of its ends lie within Ghost of the same
                // border line.
                if (!Along(ax, bx, x0) && !Along(ax, bx, x1) && !Along(az, bz, z0) && !Along(az, bz, z1))
                {
                    edges.Add((ax, az, bx, bz));
                }
            }
        }

        return edges;
    }

    float Walk(Point64 p, List<(double ax, double az, double bx, double bz)> near, out double best)
    {
        var px = p.X / Scale;
        var pz = p.Y / Scale;
        best = double.MaxValue;
        var mark = new List<(double distance, double x, double z)>();
        foreach (var (ax, az, bx, bz) in near)
        {
            var d = RoadNetwork.Distance(px, pz, ax, az, bx, bz, out var t);
            best = Math.Min(best, d);
            mark.Add((d, ax + (bx - ax) * t, az + (bz - az) * t));
        }

        // Without nearby edges, the height is the asphalt height at p plus KerbRise.
        if (mark.Count == 0) return Asphalt(p) + KerbRise;

        if (InGore(p))
        {
            // In a gore, feet within best + 2 m are considered; those more than 0.5 below the
            // highest of them are ignored, and the rest are averaged with inverse-square weights.
            var peak = float.MinValue;
            foreach (var (distance, x, z) in mark)
                if (distance <= best + 1.5 + 0.5) peak = Math.Max(peak, Asphalt(At(x, z)));
            double sum = 0, weight = 0;
            foreach (var (distance, x, z) in mark)
            {
                if (distance > best + 1.5 + 0.5) continue;
                var height = Asphalt(At(x, z));
                if (peak - height > 0.5) continue;
                var share = 1 / ((distance + 0.01) * (distance + 0.01));
                sum += share * height;
                weight += share;
            }

            return (float)(sum / weight) + KerbRise;
        }

        // The owner is the first foot at exactly the least distance, and its asphalt height
        // anchors the blend.
        var least = best;
        var owner = mark.Find(mark => mark.distance == least);
        var owned = Asphalt(At(owner.x, owner.z));

        double total = 0, shares = 0;
        var owns = Math.Max(2, best);
        foreach (var (distance, x, z) in mark)
        {
            if (distance > best + owns) continue;
            var offset = Asphalt(At(x, z));
            // Feet whose asphalt height differs from the owner's by more than one are left out.
            if (Math.Abs(offset - owned) > 1) continue;
            // The weight falls linearly to zero at best + owns and with the inverse square of
            // distance plus best. For example, with best = 1 and owns = 2, the owner weighs
            // 1/2.01² ≈ 0.248 and a foot at 2 m weighs 0.5/3.01² ≈ 0.055.
            var share = (1 - (distance - best) / owns) / ((distance + best + 0.01) * (distance + best + 0.01));
            total += share * offset;
            shares += share;
        }

        return shares > 0 ? (float)(total / shares) + KerbRise : owned + KerbRise;
    }

    static double Perimeter(Path64 path)
    {
        var sum = 0d;
        for (var i = 0; i < path.Count; i++)
        {
            var a = path[i];
            var b = path[(i + 1) % path.Count];
            // Each edge length, including the closing edge, is divided by Scale to give metres.
            sum += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y)) / Scale;
        }

        return sum;
    }

    /// <summary>Whether a piece is a sliver: under half a square metre and thinner than 10 cm
    /// on average (area against half its perimeter).</summary>
    static bool Thin(Path64 path)
    {
        var sqrMm = Math.Abs(Clipper.Area(path)) / 1e6;
        double perimeter = 0;
        for (var j = 0; j < path.Count; j++)
        {
            var a = path[j];
            var b = path[(j + 1) % path.Count];
            perimeter += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y)) / Scale;
        }

        // For example, a piece of area 0.05 with a perimeter of 2.1 meets both limits (0.05 < 0.5
        // and 0.05 < 0.105), so it is thin.
        return sqrMm < 0.5 && sqrMm < 0.1 * perimeter / 2;
    }

    /// <summary>
    /// Coverage check: every ground-layer road's centreline is sampled every 2 m; a sample that
    /// neither itself nor a point 1 m to any side stands inside the paved paths of its grid cell
    /// counts uncovered (2 m each).
    /// </summary>
    void Cover(ArenaData arena)
    {
        var uncovered = 0;
        Uncovered.Clear();
        foreach (var road in arena.Roads)
        {
            if (road.Layer != 0) continue;
            var points = new List<Point3>(road.Points);
            var total = RoadNetwork.LengthOf(points);
            // Samples fall at 0, 2, 4 and so on up to and including the total length.
            for (double along = 0; along <= total; along += 2)
            {
                var (cx, cz) = RoadNetwork.PointAlong(points, along);
                var stands = false;
                foreach (var (dx, dz) in new (double, double)[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    // Cells are 32 m squares keyed by floored coordinates, and each offset point
                    // looks up its own cell.
                    var key = (
                        (int)Math.Floor((cx + dx) / 32), (int)Math.Floor((cz + dz) / 32));
                    if (roads.TryGetValue(key, out var cell))
                        if (Inside(cell, At(cx + dx, cz + dz)))
                        {
                            stands = true;
                            break;
                        }
                }

                if (!stands)
                {
                    uncovered++;
                    Uncovered.Add(new Point2((float)cx, (float)cz));
                }
            }
        }

        // Each uncovered sample counts for two metres.
        Gates["Q4 mesh map street uncovered m"] = uncovered * 2;
    }

    static bool Within(Paths64 road, Point64 a, Point64 b)
    {
        var dx = b.X - a.X;
        var dz = b.Y - a.Y;
        var distance = Math.Sqrt(dx * dx + dz * dz);
        // Ends closer than one Clipper unit count as within.
        if (distance < 1) return true;

        var x = (a.X + b.X) / 2.0;
        var z = (a.Y + b.Y) / 2.0;

        // The midpoint is offset by Hold, in Clipper units, to each side of a-b, and both offset
        // points must be inside.
        var px = -dz / distance * Hold;
        var pz = dx / distance * Hold;
        return Inside(road, new Point64((long)(x + px), (long)(z + pz)))
               && Inside(road, new Point64((long)(x - px), (long)(z - pz)));
    }

    static bool Inside(Paths64 paths, Point64 p)
    {
        // Parity over all paths means a point inside both an outer and its hole counts as outside;
        // a point on an edge does not toggle the result.
        var inside = false;
        foreach (var path in paths)
            if (Clipper.PointInPolygon(p, path) == PointInPolygonResult.IsInside)
                inside = !inside;
        return inside;
    }
}
