using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Clipper2Lib;

namespace Cyviro.World;

// Cut the carriageway out along each way's width, knit the pieces together with the
// junctions, and level everything up.
public sealed partial class RoadMesh
{
    // The gores between two arms of a junction that part from each other: where the two
    // pass close in plan but apart in height, the strip between their kerbs is cut out.
    Paths64 Gores()
    {
        var tears = new Paths64();
        foreach (var area in network.Junctions)
        foreach (var leg in area.Arms)
        foreach (var across in area.Arms)
        {
            if (area.Swept || leg == across || leg.Link.Layer != 0 || across.Link.Layer != 0 ||
                !leg.Parting.Contains(across.Link)) continue;
            // Count each pair once, from whichever leg the loop reaches it.
            if (area.Arms.IndexOf(leg) > area.Arms.IndexOf(across)) continue;
            double reach = leg.Link.Width / 2 + across.Link.Width / 2;
            // The leg's share of the combined half widths sets where the tear runs: with widths 6
            // and 4, reach is 5 and side is 0.6, so the tear sits 60% of the way from this leg's
            // line toward the other.
            double side = (leg.Link.Width / 2) / reach;
            var lens = new Path64();
            for (double j = leg.Cut; j <= Math.Min(GoreReach, leg.Link.Length); j += 1)
            {
                // Distance is measured from the junction end of the leg, so a leg that leaves from
                // its line's far end counts back from its length.
                double i = leg.AtStart ? j : leg.Link.Length - j;
                (double gx, double gz) = RoadNetwork.PointAlong(leg.Link.Line, i);
                double edge = Project(across.Link, gx, gz, out double jm, out _);
                (double jx, double jz) = RoadNetwork.PointAlong(across.Link.Line, jm);
                // A gore where the two pass inside their half widths with room on both sides
                // of the tear, and lie more than half a metre and the gore slope apart in height.
                bool split = edge < reach && edge * side - 0.75 >= 3 &&
                    edge * (1 - side) - 0.75 >= 3 &&
                    Math.Abs(network.LevelAt(leg.Link, i) - network.LevelAt(across.Link, jm)) is var drop &&
                    drop > 0.5 && drop > GoreSlope * edge;
                if (split)
                    lens.Add(At(gx + (jx - gx) * side, gz + (jz - gz) * side));
                else if (lens.Count > 0)
                {
                    // A run of six points or fewer, at one point per metre, is too short to keep
                    // as a gore; the run is closed off at the first sample that does not split.
                    if (lens.Count > 6) tears.Add(lens);
                    lens = new Path64();
                }
            }
            // A run still open when the walk reaches its end is closed here by the same rule.
            if (lens.Count > 6) tears.Add(lens);
        }
        if (tears.Count == 0) return tears;
        var real = new Paths64();
        // The tear lines are grown 0.75 m with round ends into areas and unioned, so overlapping
        // tears from several pairs become one gore; holes (negative paths) and thin pieces are
        // left out.
        foreach (var g in Clipper.Union(Clipper.InflatePaths(tears, 0.75 * Scale, JoinType.Round, EndType.Round), FillRule.NonZero))
            if (Clipper.IsPositive(g) && !Thin(g))
            {
                real.Add(g);
                goreCount++;
                // Areas come in scaled units squared; dividing by 1,000,000 gives square metres,
                // which holds for a Scale of 1000 per metre.
                goreArea += Math.Abs(Clipper.Area(g)) / 1_000_000;
            }
        Gates["P4 gores"] = goreCount;
        Gates["P4 gore m2"] = (float)goreArea;
        return real;
    }

    // A way's carriageway, its flat body out to the kerbs on both sides of its line.
    static Paths64 Carriageway(RoadNetwork.Link link)
    {
        var line = new Path64(link.Line.Count);
        foreach (var p in link.Line) line.Add(At(p.X, p.Z));
        // Butt ends stop the carriageway square at each end of its line, so joining ways meet at
        // the junction rather than overlapping with rounded caps.
        return Clipper.InflatePaths(new Paths64 { line }, link.Width / 2 * Scale, JoinType.Round, EndType.Butt, 2, arcTolerance: 0);
    }

    // A piece is a dead end where the mouths its head meets include one that is not
    // flat, and no more than one flat one.
    bool DeadEnd(Path64 piece, List<(Path64 mouth, bool dead, bool flat)> mouths)
    {
        var head = Clipper.InflatePaths(new Paths64 { piece },
            0.3 * Scale, JoinType.Miter, EndType.Polygon, 2, arcTolerance: 0);
        var hb = Clipper.GetBounds(head);
        bool flat = false, dead = false;
        int flatMouths = 0;
        foreach (var (mouth, isdead, isflat) in mouths)
        {
            if (!Touch(Clipper.GetBounds(mouth), hb)) continue;
            if (Clipper.Intersect(head, new Paths64 { mouth }, FillRule.NonZero).Count == 0) continue;
            if (isflat) { flat = true; flatMouths++; }
            else dead = true;
        }

        // A head meeting only non-flat mouths is a dead end; one meeting a single flat mouth as
        // well still counts, but two or more flat mouths make it a through piece.
        return dead && (!flat || flatMouths < 2);
    }

    // The junction rings less the open pavement. A remnant that is a refuge is paved,
    // dead ends and lone pieces are dropped, and the rest are returned.
    Paths64 JunctionRings(Paths64 open)
    {
        var rings = new Paths64();
        foreach (var (piece, owner, dead) in ringOf)
        {
            // With no open pavement, Difference is skipped and the whole piece is kept as its one
            // remnant.
            var shared = open.Count == 0 ? new Paths64 { piece } : Clipper.Difference(new Paths64 { piece }, open, FillRule.NonZero);
            foreach (var remnant in shared)
            {
                if (!Clipper.IsPositive(remnant) || Thin(remnant)) continue;
                // Remnants under 3 m² are dropped uncounted, before any refuge, dead end or lone
                // test.
                if (Math.Abs(Clipper.Area(remnant)) / 1_000_000 < 3) continue;
                // A refuge is paved under an owner index past the links, the same offset LevelOf
                // reads back as a junction.
                if (Refuge(remnant)) { AddAsphalt(remnant, network.Links.Count + owner); refuges++; }
                else if (dead) deadEnds++;
                else if (Alone(remnant)) alone++;
                else rings.Add(remnant);
            }
        }

        Gates["P10 refuges paved"] = refuges;
        Gates["P10 ring pieces alone dropped"] = alone;
        Gates["P10 ring dead ends dropped"] = deadEnds;
        return rings;
    }

    // A remnant is alone when no sidewalk within 30 cm of it is left uncovered by
    // asphalt: nothing walks onto it.
    bool Alone(Path64 remnant)
    {
        var big = Clipper.InflatePaths(new Paths64 { remnant },
            0.3 * Scale, JoinType.Miter, EndType.Polygon, 2, arcTolerance: 0);
        var wb = Clipper.GetBounds(big);
        var asphaltNear = new Paths64();
        foreach (var (piece, b) in asphalt) if (Touch(b, wb)) asphaltNear.Add(piece);
        foreach (var (piece, b) in sidewalk)
        {
            if (!Touch(b, wb)) continue;
            var walk = Clipper.Intersect(big, new Paths64 { piece }, FillRule.NonZero);
            if (walk.Count == 0) continue;
            // Up to 0.05 m² of uncovered sidewalk is allowed before the remnant counts as reached
            // on foot.
            double uncovered = Area(asphaltNear.Count > 0 ? Clipper.Difference(walk, asphaltNear, FillRule.NonZero) : walk) / 1_000_000;
            if (uncovered > 0.05) return false;
        }
        return true;
    }

    bool Refuge(Path64 piece)
    {
        var pb = Clipper.GetBounds(piece);
        // The search box is the piece's bounds grown by 1000 scaled units, a metre at Scale 1000,
        // on every side.
        var ahead = new Rect64(pb.left - 1000, pb.top - 1000,
                               pb.right + 1000, pb.bottom + 1000);
        var covers = new List<(Paths64 edge, int owner)>();
        for (int i = 0; i < asphalt.Count; i++)
        {
            if (!Touch(asphalt[i].Sq, ahead)) continue;
            // Each asphalt piece within a metre, grown by 30 cm, with the owner it is paved for.
            covers.Add((Clipper.InflatePaths(new Paths64 { asphalt[i].Poly },
                0.3 * Scale, JoinType.Miter, EndType.Polygon, 2, arcTolerance: 0), owners[i]));
        }
        if (covers.Count == 0) return false;
        double inside = 0, around = 0;
        var seen = new List<(double x, double z, double h, int owner)>();
        for (int i = 0; i < piece.Count; i++)
        {
            var p = piece[i];
            var q = piece[(i + 1) % piece.Count];
            double span = Math.Sqrt((q.X - p.X) * (double)(q.X - p.X) + (q.Y - p.Y) * (double)(q.Y - p.Y)) / Scale;
            // Walk along the edge in half metre steps, so a ring passed between two corners
            // is still counted rather than stepped over.
            int steps = Math.Max(1, (int)Math.Ceiling(span / 0.5));
            for (int s = 0; s < steps; s++)
            {
                // Each step is sampled at its middle, so a corner shared by two edges is never
                // tested twice.
                double t = (s + 0.5) / steps;
                var mid = new Point64((long)(p.X + (q.X - p.X) * t), (long)(p.Y + (q.Y - p.Y) * t));
                around += span / steps;
                // The first cover that holds the point takes it; overlapping covers do not add the
                // span twice.
                int owner = covers.FindIndex(c => c.edge.Exists(r => Clipper.PointInPolygon(mid, r) != PointInPolygonResult.IsOutside));
                if (owner < 0) continue;
                inside += span / steps;
                int o = covers[owner].owner;
                // Only link owners give heights for the wall test; junction owners count toward
                // coverage but not here.
                if (o < network.Links.Count) seen.Add((mid.X / Scale, mid.Y / Scale, LevelOf(o, mid.X / Scale, mid.Y / Scale), o));
            }
        }
        // The share of the outline lying within 30 cm of asphalt must reach RefugeAround; an
        // outline of zero length is never a refuge.
        if (around <= 0 || inside / around < RefugeAround) return false;

        // Two ways seen around it that are more than a metre and the gore slope apart in
        // height make a wall, not a refuge.
        foreach (var (x, z, h, owner) in seen)
        foreach (var (xm, zm, hm, n) in seen)
            if (n > owner && Math.Abs(h - hm) > 1 && Math.Abs(h - hm) > GoreSlope * Math.Sqrt((x - xm) * (x - xm) + (z - zm) * (z - zm))) return false;
        return true;
    }

    // The height an owner's road runs at over a plan point: a link's level along its line,
    // or a junction's table.
    double LevelOf(int owner, double x, double z)
    {
        if (owner >= network.Links.Count)
            return network.TableAt(network.Junctions[owner - network.Links.Count], x, z);
        var link = network.Links[owner];
        Project(link, x, z, out double at, out _);
        return network.LevelAt(link, at);
    }

    // The height at the origin of the least squares plane through the sums. Where the system
    // is singular there is no plane to fit: the mean height, or none without samples.
    static double Fitted(double s0, double sx, double sz, double sxx, double sxz, double szz,
        double sh, double sxh, double szh)
    {
        double det = s0 * (sxx * szz - sxz * sxz) - sx * (sx * szz - sxz * sz) + sz * (sx * sxz - sxx * sz);
        // The tolerance grows with the cube of the sample count, as det does, so the test stays
        // scale free; with no samples the result is 0.
        if (Math.Abs(det) < 1e-6 * Math.Max(1, s0 * s0 * s0)) return s0 > 0 ? sh / s0 : 0;
        return (sh * (sxx * szz - sxz * sxz) - sx * (sxh * szz - sxz * szh) + sz * (sxh * sxz - sxx * szh)) / det;
    }

    // Normals from the height field, read 20 cm either side of each vertex. Every normal is
    // rewritten.
    static void Normals(Piece piece, Func<Point64, float> height)
    {
        // The gentler of the two slopes either side where they agree in direction, none where
        // they do not.
        static double Gentle(double before, double after) => before * after > 0
            ? (Math.Abs(before) < Math.Abs(after) ? before : after) : 0;
        piece.Normals.Clear();
        foreach (var v in piece.Vertices)
        {
            // The vertex is put on the scaled grid, so 200 units either side is the 20 cm the
            // slopes are divided by.
            var p = new Point64((long)Math.Round(v.X * Scale), (long)Math.Round(v.Z * Scale));
            float h = height(p);
            double ex = Gentle(h - height(new Point64(p.X - 200, p.Y)), height(new Point64(p.X + 200, p.Y)) - h) / 0.2;
            double ez = Gentle(h - height(new Point64(p.X, p.Y - 200)), height(new Point64(p.X, p.Y + 200)) - h) / 0.2;
            // Anything steeper than one in one is not the road's own slope; it is levelled.
            if (Math.Abs(ex) > 1 || Math.Abs(ez) > 1) ex = ez = 0;
            double d = Math.Sqrt(ex * ex + 1 + ez * ez);
            // The normal of the surface y = h(x, z) is (-ex, 1, -ez) normalised; a slope of 0.5 in
            // x gives about (-0.447, 0.894, 0).
            piece.Normals.Add(new Point3((float)(-ex / d), (float)(1 / d), (float)(-ez / d)));
        }
    }

    void Smoothness()
    {
        int folds = 0, edges = 0; double worst = 0, area = 0;
        const double Max = 3;
        foreach (var piece in Chunks.SelectMany(c => new[] { c.Asphalt, c.Under }))
        {
            var v = piece.Vertices;
            var normal = new List<(double x, double y, double z)>();
            var edge = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i + 2 < piece.Triangles.Count; i += 3)
            {
                // The face normal of each triangle from two of its edges.
                int a = piece.Triangles[i], b = piece.Triangles[i + 1], c = piece.Triangles[i + 2];
                double ex = v[b].X - v[a].X, ey = v[b].Y - v[a].Y, ez = v[b].Z - v[a].Z;
                double fx = v[c].X - v[a].X, fy = v[c].Y - v[a].Y, fz = v[c].Z - v[a].Z;
                double nx = ey * fz - ez * fy, ny = ez * fx - ex * fz, nz = ex * fy - ey * fx;
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                double diameter = Math.Max(RoadNetwork.Flat(v[a], v[b]), Math.Max(RoadNetwork.Flat(v[b], v[c]), RoadNetwork.Flat(v[c], v[a])));
                // A triangle under 20 cm across in plan is a sliver: it is counted and gets no
                // normal to measure a fold by.
                if (diameter < 1e-9 || Math.Abs(ny) / diameter < 0.2) slim++;
                // A zero-length normal marks a degenerate or sliver face so the fold pass below
                // skips it by its zero y.
                normal.Add(length < 1e-12 || diameter < 1e-9 || Math.Abs(ny) / diameter < 0.2 ? (0, 0, 0) : (nx / length, ny / length, nz / length));
                foreach (var (s, t) in new[] { (a, b), (b, c), (c, a) })
                {
                    var key = s < t ? (s, t) : (t, s);
                    // Edge keys are ordered vertex pairs so both windings of a shared edge land
                    // under one key.
                    if (!edge.TryGetValue(key, out var at)) edge[key] = at = new List<int>(2);
                    at.Add(i / 3);
                }
            }
            foreach (var kv in edge)
            {
                // Only edges shared by exactly two triangles are measured.
                if (kv.Value.Count != 2) continue;
                var (x, y, z) = normal[kv.Value[0]];
                var (nx, ny, nz) = normal[kv.Value[1]];
                // Slivers and steep faces have no fold to measure.
                if (Math.Abs(y) < 0.7 || Math.Abs(ny) < 0.7) continue;
                // The absolute dot product ignores which way each face points, so a flipped
                // triangle reads as its fold angle, not near 180°.
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, Math.Abs(x * nx + y * ny + z * nz)))) * 180 / Math.PI;
                edges++;
                worst = Math.Max(worst, angle);
                if (angle <= Max) continue;
                folds++;
                area += RoadNetwork.Flat(v[kv.Key.Item1], v[kv.Key.Item2]);
                // Where the fold is, at the middle of its edge, with its angle.
                var m = v[kv.Key.Item1]; var np = v[kv.Key.Item2];
                Folds.Add((new Point2((m.X + np.X) / 2, (m.Z + np.Z) / 2), (float)angle));
            }
        }

        Gates["Q8 asphalt folds over 3°"] = folds;
        Gates["Q8 asphalt folds over 3° m"] = (float)area;
        Gates["Q8 sharpest asphalt fold °"] = (float)worst;
        Gates["Q8 asphalt edges measured"] = edges;
        Gates["mesh asphalt slivers (under 20 cm across)"] = slim;
    }

    // The surface is solved over the pavement and the deck joins; what runs off the ground
    // is solved on its own, coupled to the ground where the two agree.
    void SolveSurface()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var paved = new List<(Path64 piece, Rect64 bounds)>(asphalt);
        paved.AddRange(deckJoins.ConvertAll(join => (join.Item1, join.Item2)));
        // Deck join points take their set height and owner -2, points elsewhere owned by a link or
        // junction take that owner, and unowned points take -1; plate areas, when there are any,
        // get a weight of 0.02 against 1 elsewhere.
        ground = Solve(square => Within(paved, square), square => { here = Owned(square); }, p => OnDeckJoin(p, out float d) ? d : Raw(p), p => OnDeckJoin(p, out _) ? -2 : here != null ? OwnerAt(p) is int o && o >= 0 ? o : -2 : -1, plateAreas.Count == 0 ? null : p => OnPlate(p) ? 0.02 : 1, "H4 surface", false, Open);
        // here is only valid inside the solve, set per square by its second callback, and is
        // cleared so no later lookup reads a stale square.
        here = null;
        Gates["H4 surface ms"] = sw.ElapsedMilliseconds;

        sw.Restart();
        // near is set by the area callback for each square before the height and weight callbacks
        // read it, so those must be called after it for the same square.
        List<(Path64 piece, Rect64 bounds, int owner)> near = null!;
        below = under.Count == 0 ? null : Solve(
            square => { near = under.FindAll(piece => Touch(piece.Sq, square)); var u = new Paths64(); foreach (var (piece, _, _) in near) u.Add(piece); return u.Count == 0 ? u : Clipper.Union(u, FillRule.NonZero); },
            square => { },
            p => Coupled(p, near, out _),
            p => -1,
            p => { Coupled(p, near, out bool held); return !held ? 1 : AtRampTop(p, near) ? RampHold : Hold; },
            "H4 off the ground", true);
        Gates["H4 off the ground ms"] = sw.ElapsedMilliseconds;
    }

    // Whether a plan point lies in the cut-away pavement.
    bool Open(double x, double z)
    {
        var p = At(x, z);
        var tiers = new[] { cutAway };
        foreach (var tier in tiers)
            foreach (var (piece, bounds) in tier)
                if (p.X >= bounds.left && p.X <= bounds.right && p.Y >= bounds.top && p.Y <= bounds.bottom && Clipper.PointInPolygon(p, piece) != PointInPolygonResult.IsOutside)
                    return true;
        return false;
    }

    // The ground level, where the road off the ground is held to it: within half a metre of
    // it, or on a ramp's own top. Elsewhere the road's own height.
    float Coupled(Point64 p, List<(Path64 piece, Rect64 bounds, int owner)> near, out bool held)
    {
        float under = UnderHeight(p, near);
        // A point is held when the ground has a level there and it is within half a metre of the
        // road's own height, or the point is on a ramp's top whatever the gap.
        held = At(ground, p.X / Scale, p.Y / Scale, under, out float level) &&
            (Math.Abs(level - under) < 0.5 || AtRampTop(p, near));
        return held ? level : under;
    }

    // Whether a point is on a ramp's own deck: inside one of its tops, and with only that
    // ramp's own pieces and no other owner's there.
    bool AtRampTop(Point64 p, List<(Path64 piece, Rect64 bounds, int owner)> near)
    {
        foreach (var (piece, bounds, owner) in rampTops)
        {
            if (p.X < bounds.left || p.X > bounds.right || p.Y < bounds.top || p.Y > bounds.bottom) continue;
            if (Clipper.PointInPolygon(p, piece) == PointInPolygonResult.IsOutside) continue;
            bool its = false, other = false;
            foreach (var n in near)
                if (Clipper.PointInPolygon(p, n.piece) != PointInPolygonResult.IsOutside)
                { if (n.owner == owner) its = true; else other = true; }
            // A top overlapped by another owner's piece is not its own deck; the next top is
            // tried.
            if (its && !other) return true;
        }
        return false;
    }
}
