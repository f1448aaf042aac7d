/*
 * Builds the mesh that fills gaps between asphalt and walk outlines, cuts a chunk's bare ground,
 * and fits raised planes and top lines to walk islands and gores. Gaps splits a chunk's gap
 * polygons with Between, bins asphalt and walk edges with Seams, and hands both to Fill. Fill
 * triangulates the gaps in two-metre cells and picks asphalt, sidewalk or wall for each triangle
 * from the corner heights Seam returns. MakeGround subtracts paved, gap and cut regions from the
 * chunk square and fills what remains tile by tile. FindIslandPlanes runs FindGoreTops first, and
 * OnIslandPlane, OnGoreTop and IslandPaint read the islandPlanes and goreTops lists those two
 * build.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadMesh
{
    /// <summary>
    /// Trims every cutAway hole by the sidewalk paths from index from onward, so those walks are
    /// not cut away again.
    /// </summary>
    void KeepLaid(int from)
    {
        Paths64 on = new();
        for (int i = from; i < sidewalk.Count; i++) on.Add(sidewalk[i].Item1);
        // With no new walks there is nothing to subtract.
        if (on.Count == 0) return;
        // Walking backwards lets RemoveAt(i) leave the unvisited lower indices in place, and
        // pieces appended at the end are never revisited in this pass.
        for (int i = cutAway.Count - 1; i >= 0; i--)
        {
            var (hole, hb) = cutAway[i];
            // A cheap bounds test skips holes that no new walk can overlap before the costly
            // Difference.
            if (!on.Exists(p => Touch(Clipper.GetBounds(p), hb))) continue;
            Paths64 kept = Clipper.Difference(new() { hole }, on, FillRule.NonZero);
            cutAway.RemoveAt(i);
            // Pieces with fewer than three points have no area and are dropped, so a hole fully
            // covered by walks disappears.
            foreach (var piece in kept)
                if (piece.Count >= 3) cutAway.Add((piece, Clipper.GetBounds(piece)));
        }
    }
    /// <summary>
    /// The result is cached in between, keyed by the path itself, so each gap is inflated and
    /// tested at most once.
    /// </summary>
    bool Between(Path64 path)
    {
        if (between.TryGetValue(path, out bool known)) return known;
        Rect64 bounds = Clipper.GetBounds(path);
        // The outline is grown by Pocket first, so a gap that stops just short of a region still
        // counts as meeting it.
        Paths64 grown = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
        bool inside = On(asphalt, grown, bounds) && On(sidewalk, grown, bounds);
        between[path] = inside;
        return inside;
    }
    void Gaps(ChunkMesh chunk, Rect64 square, Paths64 road, Paths64 walk,
        List<(double, double, double, double)> near)
    {
        // Gaps that pass Between go to inner and are later laid entirely as wall; the rest go to
        // outer and get a material per triangle.
        Paths64 outer = new(), inner = new();
        foreach (var (path, bounds) in gapsAll)
            if (Touch(bounds, square)) (Between(path) ? inner : outer).Add(path);
        if (outer.Count + inner.Count == 0) return;
        // Seams are built once and shared by both Fill calls.
        var seams = Seams(road, walk);
        Fill(chunk, square, Clipper.RectClip(square, outer), seams, near, false);
        Fill(chunk, square, Clipper.RectClip(square, inner), seams, near, true);
    }
    /// <summary>
    /// Iterates a 16 by 16 grid of two-metre cells, 32 metres a side from the square's top-left
    /// corner, and triangulates the gap pieces in each cell.
    /// </summary>
    void Fill(ChunkMesh chunk, Rect64 square, Paths64 gaps,
        Dictionary<(int, int), List<(Point64, Point64, bool)>> seams,
        List<(double, double, double, double)> near, bool face)
    {
        if (gaps.Count == 0) return;
        const int StripSize = 2;
        int edge = 16;
        double left = square.left / Scale, top = square.top / Scale;
        for (int cx = 0; cx < edge; cx++)
            for (int cz = 0; cz < edge; cz++)
            {
                Rect64 piece = Square(left + cx * StripSize, top + cz * StripSize, left + (cx + 1) * StripSize, top + (cz + 1) * StripSize);
                Paths64 clipped = Clipper.RectClip(piece, gaps);
                if (clipped.Count == 0) continue;
                // Only the second member of each Triangles result is used, and only entries with
                // exactly three points are drawn.
                foreach (var (strip, holes) in Triangles(clipped, piece))
                    foreach (Path64 triangle in holes)
                    {
                        if (triangle.Count != 3) continue;
                        Point64 o = triangle[0], b = triangle[1];
                        Point64 c = triangle[2];
                        // Twice the signed area in Clipper units; below 1 the triangle is treated
                        // as degenerate and skipped.
                        double cross = (b.X - o.X) * (c.Y - o.Y) - (b.Y - o.Y) * (c.X - o.X);
                        if (Math.Abs(cross) < 1) continue;
                        // Swapping b and c makes every emitted triangle wind the same way, so the
                        // cross product is never positive.
                        if (cross > 0) (b, c) = (c, b);
                        var (ho, oc) = Seam(o, seams, near);
                        var (hb, bc) = Seam(b, seams, near);
                        var (hc, cc) = Seam(c, seams, near);
                        // The height spread across the three corners decides whether the triangle
                        // can lie as a deck or must stand as a wall.
                        double span = Math.Max(ho, Math.Max(hb, hc)) - Math.Min(ho, Math.Min(hb, hc));
                        // Laid means nearly flat, or all corners on one side with a gentle slope.
                        // With a longest side of 2 m and a span of 0.3: 0.3 is not under 0.1, but
                        // 0.3 < 0.5, so it is laid when the sides agree; a span of 0.6 becomes
                        // wall.
                        bool laid = span < 0.1 || oc == bc && bc == cc && span < 0.25 * Longest(o, b, c);
                        // Inner gaps are always wall; laid triangles whose corners are all walk
                        // become sidewalk, other laid ones asphalt, and the rest wall.
                        Piece t = face ? chunk.Wall
                            : !(oc || bc || cc) && laid ? chunk.Sidewalk
                            : laid ? chunk.Asphalt : chunk.Wall;
                        t.Triangles.Add(t.Vertex(o, ho, level: 0));
                        t.Triangles.Add(t.Vertex(b, hb, level: 0));
                        t.Triangles.Add(t.Vertex(c, hc, level: 0));
                        // Half the cross product is the area in square units; dividing by 1e6
                        // gives square metres for the filled and walled totals.
                        double area = Math.Abs(cross) / 2 / 1e6;
                        if (t != chunk.Wall) filled += area; else walled += area;
                    }
            }
    }
    /// <summary>
    /// The edges of the asphalt and sidewalk outlines, binned by two-metre cell,
    /// each marked with whether it is asphalt's.
    /// </summary>
    static Dictionary<(int, int), List<(Point64, Point64, bool)>> Seams(Paths64 road, Paths64 walk)
    {
        // An edge goes into every cell its bounding box spans, so a search of nearby cells finds
        // long edges too.
        Dictionary<(int, int), List<(Point64, Point64, bool)>> seams = new();
        void Along(Paths64 paths, bool asphalt)
        {
            foreach (Path64 ring in paths)
                for (int i = 0; i < ring.Count; i++)
                {
                    // The modulo closes each ring by joining its last point to its first.
                    Point64 a = ring[i], b = ring[(i + 1) % ring.Count];
                    // SeamCell(1500) is 0 and SeamCell(4500) is 2, so an edge between those x
                    // values is filed in cells 0, 1 and 2 on that axis.
                    for (int cx = SeamCell(Math.Min(a.X, b.X));
                      cx <= SeamCell(Math.Max(a.X, b.X)); cx++)
                        for (int cz = SeamCell(Math.Min(a.Y, b.Y));
                          cz <= SeamCell(Math.Max(a.Y, b.Y)); cz++)
                            seams.GetOrAdd((cx, cz), _ => new()).Add((a, b, asphalt));
                }
        }
        Along(road, true);
        Along(walk, false);
        return seams;
    }
    /// <summary>Whether a point lies on or within a region.</summary>
    static bool On(Paths64 paths, Point64 p)
    {
        // Rings are counted even-odd: a point inside an outer ring and one hole toggles twice and
        // ends outside.
        bool inside = false;
        foreach (Path64 ring in paths)
        {
            PointInPolygonResult at = Clipper.PointInPolygon(p, ring);
            // Lying on any ring's boundary counts as on the region at once, whatever the other
            // rings say.
            if (at == PointInPolygonResult.IsOn) return true;
            if (at == PointInPolygonResult.IsInside) inside = !inside;
        }
        return inside;
    }
    /// <summary>A triangle's longest side, metres.</summary>
    static double Longest(Point64 a, Point64 b, Point64 c)
    {
        // The casts to double come before squaring, so large coordinate differences cannot
        // overflow long.
        static double Length(Point64 p, Point64 q) => Math.Sqrt((double)(p.X - q.X) * (p.X - q.X)
            + (double)(p.Y - q.Y) * (p.Y - q.Y)) / Scale;
        return Math.Max(Length(a, b), Math.Max(Length(b, c), Length(c, a)));
    }
    /// <summary>A seam's cell on one axis.</summary>
    static int SeamCell(long value) => (int)Math.Floor(value / 2000d);
    /// <summary>
    /// The deck height at a point of the gap, and whether it is asphalt's or the
    /// walk's. The nearest seam edge is sought in the point's own cell and the
    /// surrounding eight.
    /// </summary>
    (float Height, bool Asphalt) Seam(Point64 p,
        Dictionary<(int, int), List<(Point64, Point64, bool)>> seams,
        List<(double, double, double, double)> near)
    {
        // If no edge lies in the nine cells, asphalt stays true and the point takes the asphalt
        // height.
        double best = double.MaxValue;
        bool asphalt = true;
        for (int cx = SeamCell(p.X) - 1; cx <= SeamCell(p.X) + 1; cx++)
            for (int cz = SeamCell(p.Y) - 1; cz <= SeamCell(p.Y) + 1; cz++)
                if (seams.TryGetValue((cx, cz), out var binned))
                    foreach (var (a, b, side) in binned)
                    {
                        // An asphalt edge is credited one unit closer, so where asphalt and walk
                        // edges coincide the asphalt side wins.
                        double d = RoadNetwork.Distance(
                            p.X, p.Y, a.X, a.Y, b.X, b.Y, out _) - (side ? 1 : 0);
                        if (d < best) (best, asphalt) = (d, side);
                    }
        // Asphalt points take Asphalt(p); walk points take WalkOn, which also receives the near
        // edge list.
        return (asphalt ? Asphalt(p) : WalkOn(p, near), asphalt);
    }
    ChunkMesh? MakeGround(int cx, int cz,
        HeightField terrain, Rect64 square)
    {
        double left = cx * Chunk, top = cz * Chunk;
        Paths64 cut = new();
        // Asphalt, sidewalk and gap regions are always removed from the ground.
        foreach (var polygons in new[] { asphalt, sidewalk, gapsAll })
            cut.AddRange(Within(polygons, square));
        // Cuttings, cut-away and open areas and deck ends are cut out too, except
        // where a tunnel roof covers them.
        Paths64 over = new();
        foreach (var polygons in new[] { cuttings, cutAway, openUnder, deckEnds })
            over.AddRange(Within(polygons, square));
        Paths64 undeck = Within([.. tunnelRoofs.ConvertAll(roof => (roof.Item1, roof.Item2))], square);
        // The tunnel-roof subtraction runs only when both sets are non-empty, so empty roof lists
        // leave over untouched.
        cut.AddRange(over.Count > 0 && undeck.Count > 0
            ? Clipper.Difference(over, undeck, FillRule.NonZero) : over);
        // Ground is the chunk square minus everything cut; with nothing cut, the whole square is
        // kept.
        Paths64 ground = cut.Count == 0
            ? new() { square.AsPath() } : Clipper.Difference([square.AsPath()], cut, FillRule.NonZero);
        // A chunk that is fully covered has no ground mesh.
        if (ground.Count == 0) return null;
        // The edges of the roads, walks, cuttings and open areas near the chunk.
        double hold = Hold;
        double minX = left - hold, minZ = top - hold;
        double maxX = left + 32 + hold, maxZ = top + 32 + hold;
        Rect64 grip = Square(minX, minZ, maxX, maxZ);
        EdgeGrid roadEdges = new(Edges(Within(asphalt, grip), minX, minZ, maxX, maxZ));
        EdgeGrid walkEdges = new(Edges(Within(sidewalk, grip), minX, minZ, maxX, maxZ));
        EdgeGrid cutEdges = new(Edges(Within(cuttings, grip), minX, minZ, maxX, maxZ));
        EdgeGrid underEdges = new(Edges(Within(openUnder, grip), minX, minZ, maxX, maxZ));
        var near = Edges(Within(asphalt,
            Square(left - 6, top - 6,
                left + 32 + 6, top + 32 + 6)),
            left - 6, top - 6, left + 32 + 6,
            top + 32 + 6);
        // here is set from a box six metres beyond the chunk on each side, the same margin used
        // for near.
        here = Owned(Square(left - 6, top - 6,
            left + 32 + 6, top + 32 + 6));
        ChunkMesh chunk = new() { X = cx, Z = cz };
        float step = terrain.CellSize;
        // Stopping Ghost short of the far edge keeps floating-point drift from adding a sliver
        // tile; the last tile is also clamped to the square's edge.
        for (double x = square.left / Scale;
          x < square.right / Scale - Ghost; x += step)
            for (double z = square.top / Scale;
              z < square.bottom / Scale - Ghost; z += step)
            {
                Rect64 tile = Square(x, z,
                    Math.Min(x + step, square.right / Scale),
                    Math.Min(z + step, square.bottom / Scale));
                // Each terrain cell is filled separately with the ground clipped to it, using
                // Asphalt for heights.
                Fill(chunk.Ground, Clipper.RectClip(tile, ground), Asphalt, tile);
            }
        Normals(chunk.Ground, Asphalt);
        // Returns null if no triangles resulted, as when the ground pieces fall between tiles.
        return chunk.Ground.Triangles.Count > 0 ? chunk : null;
    }

    /// <summary>
    /// Fits a plane to each shown walk island that lies mostly beside the carriageway,
    /// keeping those that lie within a tenth of a metre of it.
    /// </summary>
    void FindIslandPlanes()
    {
        islandPlanes.Clear();
        // Gore tops are rebuilt first; IslandPaint later reads both lists together.
        FindGoreTops();
        foreach ((Path64 path, Rect64 pb) in shownWalks)
        {
            // Paths with fewer than three points or negative orientation are skipped.
            if (path.Count < 3 || !Clipper.IsPositive(path)) continue;
            Paths64 near = new();
            // Asphalt within 500 units of the island's bounds is gathered, merged and grown by 300
            // units to test which of the island's outline lies beside the carriageway.
            foreach ((Path64 road, Rect64 rb) in asphalt)
                if (rb.left <= pb.right + 500 && pb.left <= rb.right + 500
                  && rb.top <= pb.bottom + 500 && pb.top <= rb.bottom + 500)
                    near.Add(road);
            if (near.Count == 0) continue;
            Paths64 around = Clipper.InflatePaths(Clipper.Union(near, FillRule.NonZero),
                300, JoinType.Miter, EndType.Polygon);
            List<(double, double, double)> samples = new();
            double onTotal = 0, alongTotal = 0;
            for (int i = 0; i < path.Count; i++)
            {
                Point64 a = path[i], b = path[(i + 1) % path.Count];
                double length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                    + (double)(b.Y - a.Y) * (b.Y - a.Y)) / Scale;
                // Each edge is cut into spans of at most a metre, sampled at span midpoints. A 2.4
                // m edge gives three spans, sampled at t = 1/6, 1/2 and 5/6, each weighing 0.8 m.
                int spans = Math.Max(1, (int)Math.Ceiling(length / 1.0));
                for (int j = 0; j < spans; j++)
                {
                    double t = (j + 0.5) / spans;
                    Point64 p = new((long)(a.X + (b.X - a.X) * t), (long)(a.Y + (b.Y - a.Y) * t));
                    alongTotal += length / spans;
                    bool under = around.Exists(r => Clipper.PointInPolygon(p, r) != PointInPolygonResult.IsOutside);
                    if (!under) continue;
                    onTotal += length / spans;
                    // Only samples beside the asphalt feed the plane, each at the asphalt height
                    // plus KerbRise.
                    samples.Add((p.X / Scale, p.Y / Scale, Asphalt(p) + KerbRise));
                }
            }
            // The island must have at least the IslandAround share of its outline length beside
            // asphalt.
            if (alongTotal <= 0 || onTotal / alongTotal < IslandAround) continue;
            if (samples.Count < 3) continue;
            if (!Plane(samples, out double a0, out double b0, out double c0)) continue;
            // Keep only islands that lie within a tenth of a metre of the plane.
            double worst = 0;
            foreach ((double x, double z, double y) in samples)
                worst = Math.Max(worst, Math.Abs(a0 * x + b0 * z + c0 - y));
            if (worst > 0.1) continue;
            // The principal direction of the samples in plan.
            double avgX = 0, avgZ = 0, varX = 0, varZ = 0, cov = 0;
            foreach ((double x, double z, _) in samples) { avgX += x; avgZ += z; }
            avgX /= samples.Count; avgZ /= samples.Count;
            foreach ((double x, double z, _) in samples)
            {
                varX += (x - avgX) * (x - avgX);
                cov += (x - avgX) * (z - avgZ);
                varZ += (z - avgZ) * (z - avgZ);
            }
            // The standard principal-axis angle of a 2D spread: half of atan2(2·cov, varX − varZ),
            // the direction of largest variance.
            double along = 0.5 * Math.Atan2(2 * cov, varX - varZ);
            islandPlanes.Add((path, pb, a0, b0, c0, Math.Cos(along), Math.Sin(along)));
        }
        // Records how many islands were laid as planes.
        Gates["P9 islands laid as one plane"] = islandPlanes.Count;
    }

    /// <summary>
    /// The top line of each gore: its outline sampled every half metre, the highest
    /// height kept per metre along its principal direction, then smoothed.
    /// </summary>
    void FindGoreTops()
    {
        goreTops.Clear();
        const double Step = 0.5, Cell = 1.0;
        foreach ((Path64 path, Rect64 bounds) in gores)
        {
            if (path.Count < 3) continue;
            List<(double, double, double)> top = [];
            for (int i = 0; i < path.Count; i++)
            {
                Point64 a = path[i], b = path[(i + 1) % path.Count];
                double length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X)
                    + (double)(b.Y - a.Y) * (b.Y - a.Y)) / Scale;
                // Samples start at each edge's first vertex, at most half a metre apart.
                int spans = Math.Max(1, (int)Math.Ceiling(length / Step));
                for (int j = 0; j < spans; j++)
                {
                    double t = j / (double)spans;
                    Point64 p = new((long)(a.X + (b.X - a.X) * t), (long)(a.Y + (b.Y - a.Y) * t));
                    top.Add((p.X / Scale, p.Y / Scale, Asphalt(p) + KerbRise));
                }
            }
            if (top.Count < 3) continue;
            // The highest sample per metre along the gore's principal direction.
            double avgX = 0, avgZ = 0;
            foreach ((double x, double z, _) in top) { avgX += x; avgZ += z; }
            avgX /= top.Count; avgZ /= top.Count;
            double varX = 0, varZ = 0, cov = 0;
            foreach ((double x, double z, _) in top)
            {
                varX += (x - avgX) * (x - avgX);
                cov += (x - avgX) * (z - avgZ);
                varZ += (z - avgZ) * (z - avgZ);
            }
            // Samples are projected onto this principal direction; the projected range is cut into
            // one-metre cells, each keeping its highest sample.
            double along = 0.5 * Math.Atan2(2 * cov, varX - varZ);
            double cos = Math.Cos(along), sin = Math.Sin(along);
            double min = double.MaxValue, max = double.MinValue;
            foreach ((double x, double z, _) in top)
            {
                double r = x * cos + z * sin;
                min = Math.Min(min, r);
                max = Math.Max(max, r);
            }
            // A range of 3.2 m gives ceil(3.2) + 1 = 5 cells; the clamp on the index covers
            // rounding at the far end.
            int cells = Math.Max(1, (int)Math.Ceiling((max - min) / Cell) + 1);
            double[] heights = new double[cells];
            for (int i = 0; i < cells; i++) heights[i] = double.NaN;
            foreach ((double x, double z, double h) in top)
            {
                int i = Math.Min(cells - 1, (int)((x * cos + z * sin - min) / Cell));
                if (double.IsNaN(heights[i]) || h > heights[i]) heights[i] = h;
            }
            // Empty cells take their neighbours' heights.
            for (int i = 0; i < cells; i++)
            {
                if (!double.IsNaN(heights[i])) continue;
                int a = i - 1; while (a >= 0 && double.IsNaN(heights[a])) a--;
                int b = i + 1; while (b < cells && double.IsNaN(heights[b])) b++;
                heights[i] = a < 0 ? heights[b] : b >= cells ? heights[a]
                    : heights[a] + (heights[b] - heights[a]) * (i - a) / (b - a);
            }
            // Two passes of a 1-2-1 weighted average, reading from a copy so each pass uses
            // unsmoothed values; the ends repeat their own value.
            for (int pass = 0; pass < 2; pass++)
            {
                var source = (double[])heights.Clone();
                for (int i = 0; i < cells; i++)
                    heights[i] = (source[Math.Max(0, i - 1)] + 2 * source[i]
                        + source[Math.Min(cells - 1, i + 1)]) / 4;
            }
            goreTops.Add((path, bounds, cos, sin, min, heights));
        }
    }

    /// <summary>The gore top height at a point, or false outside every gore top.</summary>
    bool OnGoreTop(Point64 p, out float height)
    {
        height = 0;
        foreach ((Path64 path, Rect64 bounds, double cos, double sin, double min, double[] heights) in goreTops)
        {
            if (p.X < bounds.left || p.X > bounds.right || p.Y < bounds.top || p.Y > bounds.bottom) continue;
            if (Clipper.PointInPolygon(p, path) == PointInPolygonResult.IsOutside) continue;
            // Cell i is centred at i + 0.5 along the line, hence the 0.5 offset. An offset of 2.25
            // m gives at = 1.75, blending 75% toward cell 2 from cell 1.
            double at = Math.Max(0, Math.Min(heights.Length - 1, (p.X / Scale * cos + p.Y / Scale * sin - min) / 1.0 - 0.5));
            // Capping low at Length − 2 keeps low + 1 in range; at the last cell the blend
            // fraction reaches 1.
            int low = Math.Min((int)at, Math.Max(0, heights.Length - 2));
            height = (float)(heights.Length == 1 ? heights[0]
                : heights[low] + (heights[low + 1] - heights[low]) * (at - low));
            // The first gore containing the point wins; points on the outline count as inside.
            return true;
        }
        return false;
    }

    /// <summary>The fitted height at a point, or false if it lies off every island plane.</summary>
    bool OnIslandPlane(Point64 p, out float height)
    {
        height = 0;
        foreach ((Path64 path, Rect64 bounds, double a, double b, double c, _, _) in islandPlanes)
        {
            if (p.X < bounds.left || p.X > bounds.right || p.Y < bounds.top || p.Y > bounds.bottom) continue;
            if (Clipper.PointInPolygon(p, path) == PointInPolygonResult.IsOutside) continue;
            // The plane was fitted in metres, so the point is converted before it is evaluated.
            height = (float)(a * p.X / Scale + b * p.Y / Scale + c);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The paint of a vertex on or beside an island plane or gore top: its distance
    /// to the outline, its position along the top's direction, and two fixed values.
    /// </summary>
    bool IslandPaint(Point3 v, out (float U, float V, float W, float A) paint)
    {
        paint = default;
        Point64 at = At(v.X, v.Z);
        // Island planes and gore tops are painted alike.
        List<(Path64 Path, Rect64 Bounds, double LineX, double LineY)> tops = [];
        foreach ((Path64 path, Rect64 bounds, _, _, _, double cos, double sin) in islandPlanes)
            tops.Add((path, bounds, cos, sin));
        foreach ((Path64 path, Rect64 bounds, double l, double h, _, _) in goreTops)
            tops.Add((path, bounds, l, h));
        foreach ((Path64 path, Rect64 bounds, double lineX, double lineY) in tops)
        {
            // Bounds are widened by 50 units so vertices just outside an outline can still be
            // painted.
            if (at.X < bounds.left - 50 || at.X > bounds.right + 50
              || at.Y < bounds.top - 50 || at.Y > bounds.bottom + 50) continue;
            double near = double.MaxValue;
            for (int i = 0; i < path.Count; i++)
            {
                Point64 a = path[i], b = path[(i + 1) % path.Count];
                near = Math.Min(near, RoadNetwork.Distance(
                    v.X, v.Z, a.X / Scale, a.Y / Scale, b.X / Scale, b.Y / Scale, out _));
            }
            // A vertex within 0.05 m of the outline is painted even if it lies outside.
            if (near > 0.05 && Clipper.PointInPolygon(at, path) == PointInPolygonResult.IsOutside) continue;
            // U is the distance to the outline, floored at 0.35; V is the position along the top's
            // direction.
            paint = ((float, float, float, float))(
                Math.Max(near, 0.35), v.X * lineX + v.Z * lineY, 2.6, 1);
            return true;
        }
        return false;
    }

    /// <summary>The least-squares plane y = a·x + b·z + c through the samples, or false when degenerate.</summary>
    static bool Plane(List<(double X, double Z, double Y)> samples,
        out double a, out double b, out double c)
    {
        // The fit uses centred sums, so a and b come from the 2×2 normal equations solved by
        // Cramer's rule and c restores the means.
        double ax = 0, az = 0, ay = 0;
        foreach ((double x, double z, double y) in samples) { ax += x; az += z; ay += y; }
        ax /= samples.Count; az /= samples.Count; ay /= samples.Count;
        double xx = 0, xz = 0, zz = 0, xy = 0, zy = 0;
        foreach ((double x, double z, double y) in samples)
        {
            double dx = x - ax, dz = z - az, dy = y - ay;
            xx += dx * dx; xz += dx * dz; zz += dz * dz;
            xy += dx * dy; zy += dz * dy;
        }
        double det = xx * zz - xz * xz;
        a = b = 0; c = ay;
        // The determinant vanishes when the samples lie on one line in plan; the outputs are then
        // a flat plane at the mean height.
        if (Math.Abs(det) < 1e-9) return false;
        a = (xy * zz - zy * xz) / det;
        b = (zy * xx - xy * xz) / det;
        // Three samples on y = x + 1, at (0,0), (1,0) and (0,1), return a = 1, b = 0, c = 1.
        c = ay - a * ax - b * az;
        return true;
    }
}
