using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// The mesh pipeline: the street and junction surfaces gathered from the network, cut, rounded
/// and levelled, then meshed chunk by chunk; the ground under the arena; and the small helpers
/// the steps share.
/// </summary>
public sealed partial class RoadMesh
{
    /// <summary>
    /// Builds the mesh of a network: the surfaces on the ground (or, plain, the bare streets and
    /// plates), what runs off the ground, rings, gores and gaps, the solved levels, and then every
    /// chunk's asphalt, sidewalk, kerbs, walls and structures. Each gate is handed to
    /// <paramref name="report"/> at the end, as "name value".
    /// </summary>
    public static RoadMesh Build(RoadNetwork network, ArenaData arena, Action<float, string> progress,
        Action<string> report, bool houses, bool plain)
    {
        var mesh = new RoadMesh(network) { arena = arena, cutForHouses = houses, Plain = plain };
        progress?.Invoke(0f, Loc.N("laying the streets"));
        network.Prepare();
        if (plain) mesh.GatherBare(); else mesh.Gather();
        mesh.GatherUnder();
        foreach (var gore in mesh.Gores()) mesh.gores.Add((gore, Clipper.GetBounds(gore)));
        mesh.UnpaveGores();
        mesh.LayRings();
        mesh.Separate();
        progress?.Invoke(0.2f, Loc.N("closing the gaps"));
        mesh.FindGaps();
        mesh.Round();
        mesh.PaveRound();
        mesh.FillPockets();
        mesh.CutCuttings();
        mesh.shownWalks = new List<(Path64, Rect64)>(mesh.sidewalk);
        mesh.FindIslandPlanes();
        for (int i = 0; i < mesh.asphalt.Count; i++)
            if (mesh.UnmarkedOwner(mesh.owners[i])) mesh.unmarked.Add(mesh.asphalt[i]);
        progress?.Invoke(0.35f, Loc.N("levelling the streets"));
        mesh.SolveSurface();
        mesh.SolveWalks();
        mesh.FindWalkWalls(mesh.sidewalk.ConvertAll(piece => (piece.Poly, piece.Sq)));

        var (x0, z0, x1, z1) = mesh.Extent();
        var cells = new List<(int cx, int cz)>();
        for (int cx = (int)Math.Floor(x0 / Chunk); cx <= (int)Math.Floor(x1 / Chunk); cx++)
            for (int cz = (int)Math.Floor(z0 / Chunk); cz <= (int)Math.Floor(z1 / Chunk); cz++)
                cells.Add((cx, cz));
        progress?.Invoke(0.5f, Loc.N("meshing the streets"));
        mesh.ForChunks(cells, mesh.Make, chunk => { mesh.Paint(chunk); mesh.Chunks.Add(chunk); }, true,
            done => progress?.Invoke(0.5f + 0.45f * done / Math.Max(1, cells.Count), Loc.N("meshing the streets")));
        mesh.Smoothness();
        mesh.Cover(arena);
        mesh.MeasureSteps();
        mesh.asphaltArea = mesh.asphalt.Sum(piece => Math.Abs(Clipper.Area(piece.Poly))) / (Scale * Scale);
        mesh.sidewalkArea = mesh.sidewalk.Sum(piece => Math.Abs(Clipper.Area(piece.Poly))) / (Scale * Scale);
        mesh.underArea = mesh.under.Sum(piece => Math.Abs(Clipper.Area(piece.Item1))) / (Scale * Scale);
        mesh.Gates["mesh asphalt m2"] = (float)mesh.asphaltArea;
        mesh.Gates["mesh sidewalk m2"] = (float)mesh.sidewalkArea;
        mesh.Gates["mesh off the ground m2"] = (float)mesh.underArea;
        mesh.Gates["mesh raised medians"] = mesh.raisedMedians;
        mesh.Gates["mesh raised median m2"] = (float)mesh.raisedMedianArea;
        mesh.Gates["mesh chunks"] = mesh.Chunks.Count;
        mesh.Gates["mesh triangles dropped"] = mesh.droppedOwn;
        mesh.Gates["mesh triangulations failed"] = mesh.failedOwn;
        if (report != null)
            foreach (var gate in mesh.Gates) report($"{gate.Key} {gate.Value:0.###}");
        progress?.Invoke(1f, Loc.N("streets laid"));
        return mesh;
    }

    /// <summary>
    /// The ground mesh over a window of the terrain, chunk by chunk: the terrain's own heights,
    /// taken over by the solved street levels where the streets have them and kept a little under
    /// every deck that passes over. The streets, walks and open cuts are left out of it.
    /// </summary>
    public void BuildGround(HeightField terrain, float x0, float z0, float x1, float z1, Action<float> progress = null)
    {
        Grounds.Clear();
        var streets = ground;
        double ox = Math.Floor(x0) - 2, oz = Math.Floor(z0) - 2;
        int nx = (int)Math.Ceiling(x1 - ox) + 3, nz = (int)Math.Ceiling(z1 - oz) + 3;
        var level = new float[nx * nz];
        var region = new int[nx * nz];
        for (int ix = 0; ix < nx; ix++)
            for (int iz = 0; iz < nz; iz++)
            {
                double x = ox + ix, z = oz + iz;
                float height = terrain.Sample((float)x, (float)z);
                if (At(streets, x, z, height, out float street) && Math.Abs(street - height) < GroundHold) height = street;
                level[ix * nz + iz] = decks.Count > 0 ? UnderDeck(x, z, 1, height) : height;
            }
        ground = new Field { Ox = ox, Oz = oz, Nx = nx, Nz = nz, Level = level, Region = region };
        try
        {
            var cells = new List<(int, int)>();
            for (int cx = (int)Math.Floor(x0 / Chunk); cx < (int)Math.Ceiling(x1 / Chunk); cx++)
                for (int cz = (int)Math.Floor(z0 / Chunk); cz < (int)Math.Ceiling(z1 / Chunk); cz++)
                    cells.Add((cx, cz));
            for (int k = 0; k < cells.Count; k++)
            {
                var (cx, cz) = cells[k];
                var square = Square(Math.Max(x0, cx * Chunk), Math.Max(z0, cz * Chunk),
                    Math.Min(x1, (cx + 1) * Chunk), Math.Min(z1, (cz + 1) * Chunk));
                var made = MakeGround(cx, cz, terrain, square);
                if (made != null) Grounds.Add(made);
                progress?.Invoke((k + 1f) / cells.Count);
            }
        }
        finally
        {
            here = null;
            ground = streets;
        }
    }

    /// <summary>Sidewalk levels: the walk heights solved over the sidewalks like the surface, so steps between regions can be walled.</summary>
    private void SolveWalks()
    {
        if (sidewalk.Count == 0) return;
        List<(double, double, double, double)> near = null;
        walkLevels = Solve(square => Within(sidewalk, square),
            square =>
            {
                here = Owned(square);
                near = Edges(Within(asphalt, square), square.left / Scale, square.top / Scale, square.right / Scale, square.bottom / Scale);
            },
            p => Walk(p, near, out _), p => here != null && OwnerAt(p) is int o && o >= 0 ? o : -1, null, "H5 walks",
            true, null, WalkSolveReach);
        here = null;
    }

    /// <summary>
    /// The mesh's steepness gates: asphalt edges steeper than Steep, and the worst step between a
    /// street's edge and another street laid beside it past its sidewalk.
    /// </summary>
    private void MeasureSteps()
    {
        foreach (var piece in Chunks.Select(c => c.Asphalt))
            for (int i = 0; i + 2 < piece.Triangles.Count; i += 3)
                for (int e = 0; e < 3; e++)
                {
                    Point3 a = piece.Vertices[piece.Triangles[i + e]], b = piece.Vertices[piece.Triangles[i + (e + 1) % 3]];
                    double flat = RoadNetwork.Flat(a, b);
                    if (flat < 0.05) continue;
                    double grade = Math.Abs(b.Y - a.Y) / flat;
                    steepest = Math.Max(steepest, grade);
                    if (grade > Steep) steepEdges++;
                }
        double worst = 0;
        foreach (var link in network.Links)
        {
            if (link.Inside || link.Layer != 0 || link.HalfLeft == null) continue;
            for (double along = link.CutFrom; along <= link.Length - link.CutTo; along += LineStep)
            {
                var (cx, cz) = RoadNetwork.PointAlong(link.Line, along);
                var (hx, hz) = RoadNetwork.Heading(link.Line, along);
                float y = network.LevelAt(link, along);
                foreach (int side in new[] { 1, -1 })
                {
                    double half = Profile(side > 0 ? link.HalfLeft : link.HalfRight, along);
                    double walk = Profile(side > 0 ? link.SideLeft : link.SideRight, along);
                    double edge = half - 0.1, beyond = half + walk + 0.3;
                    if (!LevelAt((float)(cx - hz * side * edge), y, (float)(cz + hx * side * edge), out float at)) continue;
                    float bx = (float)(cx - hz * side * beyond), bz = (float)(cz + hx * side * beyond);
                    if (SurfaceAt(bx, at, bz) == RoadSurface.Unknown || !LevelAt(bx, at, bz, out float other)) continue;
                    worst = Math.Max(worst, Math.Abs(other - at));
                }
            }
        }
        Gates["Q1 mesh steep asphalt edges"] = steepEdges;
        Gates["Q1 mesh steepest asphalt edge %"] = (float)(steepest * 100);
        Gates["Q1 mesh worst beside step m"] = (float)worst;
    }

    /// <summary>How strongly a neighbour's height counts: fully when equal, less as it differs, not at all past <paramref name="reach"/>.</summary>
    private static double Fade(double difference, double reach)
    {
        return Math.Max(0, 1 - difference / reach);
    }

    /// <summary>
    /// Plates raw heights: the change to each sampled cell that keeps it near its raw height (by
    /// its weight) while bending as little as it can (a membrane when asked) across the cells it is
    /// joined to, solved by conjugate gradients. Neighbours are joined where their heights lie
    /// within Barrier, or within <paramref name="tall"/> on one owner, and never across owners kept
    /// apart. A grid of more than Coarsest cells starts from the change solved on a grid half as
    /// fine, down to Levels levels.
    /// </summary>
    private PlateResult Plate(float[] raw, int[] owner, float[] weight, bool[] ghost, int nx, int nz,
        double reach, bool membrane, int level, double tall)
    {
        var index = new int[raw.Length];
        int count = 0;
        for (int i = 0; i < raw.Length; i++) index[i] = float.IsNaN(raw[i]) ? -1 : count++;
        bool Joined(int a, int b)
        {
            if (index[a] < 0 || index[b] < 0) return false;
            int p = owner[a], q = owner[b];
            if (p >= 0 && q >= 0 && p != q && (apart.Contains(p) || apart.Contains(q))) return false;
            double step = Math.Abs(raw[a] - raw[b]);
            return step <= Barrier || p == q && step <= tall;
        }
        var cell = new int[count];
        for (int i = 0; i < raw.Length; i++) if (index[i] >= 0) cell[index[i]] = i;
        // The joined neighbours one cell on along x (nz cells on) and along z (one cell on).
        var right = new int[count];
        var up = new int[count];
        for (int k = 0; k < count; k++)
        {
            int i = cell[k], ix = i / nz, iz = i % nz;
            right[k] = ix + 1 < nx && Joined(i, i + nz) ? index[i + nz] : -1;
            up[k] = iz + 1 < nz && Joined(i, i + 1) ? index[i + 1] : -1;
        }
        // The stiffness against a weight of 1 a cell grows with the reach, 1 at Reach.
        double stiffness = reach / Reach;
        void Smoothing(double[] x, double[] result)
        {
            Array.Clear(result);
            for (int k = 0; k < count; k++)
                foreach (var (next, onward) in new[] { (right[k], right), (up[k], up) })
                {
                    if (next < 0) continue;
                    if (membrane)
                    {
                        double d = x[k] - x[next];
                        result[k] += d;
                        result[next] -= d;
                        continue;
                    }
                    int after = onward[next];
                    if (after < 0) continue;
                    double bend = x[k] - 2 * x[next] + x[after];
                    result[k] += bend;
                    result[next] -= 2 * bend;
                    result[after] += bend;
                }
        }
        var scratch = new double[count];
        void Apply(double[] x, double[] result)
        {
            Smoothing(x, scratch);
            for (int k = 0; k < count; k++) result[k] = weight[cell[k]] * x[k] + stiffness * scratch[k];
        }
        var heights = new double[count];
        for (int k = 0; k < count; k++) heights[k] = raw[cell[k]];
        // The change c solves (W + sK) c = -sK raw.
        var b = new double[count];
        Smoothing(heights, b);
        for (int k = 0; k < count; k++) b[k] *= -stiffness;
        var change = new double[count];
        if (count > Coarsest && level < Levels) Coarse(change);
        var residual = new double[count];
        var product = new double[count];
        Apply(change, product);
        for (int k = 0; k < count; k++) residual[k] = b[k] - product[k];
        var direction = (double[])residual.Clone();
        double norm = residual.Sum(r => r * r), target = Settled * Math.Max(1e-12, b.Sum(v => v * v));
        int round = 0;
        while (round < Rounds && norm > target)
        {
            Apply(direction, product);
            double curve = 0;
            for (int k = 0; k < count; k++) curve += direction[k] * product[k];
            if (curve <= 0) break;
            double alpha = norm / curve, next = 0;
            for (int k = 0; k < count; k++)
            {
                change[k] += alpha * direction[k];
                residual[k] -= alpha * product[k];
                next += residual[k] * residual[k];
            }
            for (int k = 0; k < count; k++) direction[k] = residual[k] + next / norm * direction[k];
            norm = next;
            round++;
        }
        return new PlateResult { Index = index, Change = change, Count = count, Rounds = round, Joined = Joined };

        // The starting change from the grid of two by two cells: each coarse cell the mean of
        // its sampled cells, owned by the first, weighed by their sum.
        void Coarse(double[] start)
        {
            int cx = (nx + 1) / 2, cz = (nz + 1) / 2;
            var coarseRaw = new float[cx * cz];
            var coarseOwner = new int[cx * cz];
            var coarseWeight = new float[cx * cz];
            var coarseGhost = new bool[cx * cz];
            var samples = new int[cx * cz];
            for (int c = 0; c < coarseRaw.Length; c++) { coarseOwner[c] = -1; coarseGhost[c] = true; }
            for (int i = 0; i < raw.Length; i++)
            {
                if (index[i] < 0) continue;
                int c = i / nz / 2 * cz + i % nz / 2;
                coarseRaw[c] += raw[i];
                coarseWeight[c] += weight[i];
                coarseGhost[c] &= ghost[i];
                if (coarseOwner[c] < 0) coarseOwner[c] = owner[i];
                samples[c]++;
            }
            for (int c = 0; c < coarseRaw.Length; c++) coarseRaw[c] = samples[c] == 0 ? float.NaN : coarseRaw[c] / samples[c];
            var coarse = Plate(coarseRaw, coarseOwner, coarseWeight, coarseGhost, cx, cz, reach / 2, membrane, level + 1, tall);
            for (int k = 0; k < count; k++)
            {
                int i = cell[k], at = coarse.Index[i / nz / 2 * cz + i % nz / 2];
                if (at >= 0) start[k] = coarse.Change[at];
            }
        }
    }

    /// <summary>The height of what runs off the ground at a point: the level of the first piece under it, or of the nearest.</summary>
    private float UnderHeight(Point64 p, List<(Path64, Rect64, int)> near, out int owner)
    {
        owner = -1;
        double best = double.MaxValue;
        foreach (var (path, bounds, index) in near)
        {
            bool inside = p.X >= bounds.left && p.X <= bounds.right && p.Y >= bounds.top && p.Y <= bounds.bottom
                && Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside;
            double distance = inside ? 0 : Math.Max(Math.Max(bounds.left - p.X, p.X - bounds.right), Math.Max(bounds.top - p.Y, p.Y - bounds.bottom));
            if (distance >= best) continue;
            best = distance;
            owner = index;
            if (inside) break;
        }
        if (owner < 0) return 0f;
        double x = p.X / Scale, z = p.Y / Scale;
        return owner >= network.Links.Count
            ? network.JunctionAt(network.Junctions[owner - network.Links.Count], x, z)
            : network.UnderAt(network.Links[owner], x, z);
    }

    /// <summary>Whether a point lies in one of the gores.</summary>
    private bool InGore(Point64 p)
    {
        foreach (var (path, bounds) in gores)
            if (p.X >= bounds.left && p.X <= bounds.right && p.Y >= bounds.top && p.Y <= bounds.bottom
                && Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside)
                return true;
        return false;
    }

    /// <summary>Whether a point lies on the asphalt of a street of an unmarked kind.</summary>
    private bool OnUnmarked(Point64 p)
    {
        foreach (var (path, bounds) in unmarked)
            if (p.X >= bounds.left && p.X <= bounds.right && p.Y >= bounds.top && p.Y <= bounds.bottom
                && Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside)
                return true;
        return false;
    }

    /// <summary>Whether an asphalt owner, a link or (past the links) a junction whose every arm is one, is of an unmarked kind.</summary>
    private bool UnmarkedOwner(int owner)
    {
        return owner < network.Links.Count
            ? owner >= 0 && Unmarked(network.Links[owner].Kind)
            : network.Junctions[owner - network.Links.Count].Arms.TrueForAll(arm => Unmarked(arm.Link.Kind));
    }

    /// <summary>Whether a link's median is raised as a kerbed strip: a boulevard whose median holds no trench.</summary>
    private static bool RaisedMedianOf(RoadNetwork.Link link)
    {
        return link.Boulevard && link.Trench <= 0;
    }

    /// <summary>
    /// The raised medians of the boulevards on the ground, between their junction cuts and off
    /// their ramps, as ring pieces: LayRings lays them as walk and takes them out of the asphalt.
    /// </summary>
    private void Raise()
    {
        foreach (var link in network.Links)
        {
            if (link.Inside || link.Layer != 0 || !RaisedMedianOf(link)) continue;
            double hub = link.Median / 2;
            foreach (var (from, to) in OnGroundLess(link, OnGround(link)))
            {
                double start = Math.Max(from, link.CutFrom), end = Math.Min(to, link.Length - link.CutTo);
                if (end - start < SideLeast) continue;
                var strip = Strip(Frames(link, start, end), _ => -hub, _ => hub);
                if (strip.Count < 3) continue;
                if (!Clipper.IsPositive(strip)) strip = Clipper.ReversePath(strip);
                rings.Add(strip);
                raisedMedians++;
                raisedMedianArea += Math.Abs(Clipper.Area(strip)) / (Scale * Scale);
            }
        }
    }

    /// <summary>Takes an area out of the asphalt; what is left of each piece keeps its owner.</summary>
    private void Unpave(Paths64 area)
    {
        if (area.Count == 0) return;
        var bounds = Clipper.GetBounds(area);
        for (int q = asphalt.Count - 1; q >= 0; q--)
        {
            if (!Touch(asphalt[q].Sq, bounds)) continue;
            var rest = Clipper.Difference(new Paths64 { asphalt[q].Poly }, area, FillRule.NonZero);
            if (rest.Count == 1 && rest[0].Count == asphalt[q].Poly.Count && Math.Abs(Clipper.Area(rest[0]) - Clipper.Area(asphalt[q].Poly)) < 1) continue;
            int owner = owners[q];
            asphalt.RemoveAt(q);
            owners.RemoveAt(q);
            foreach (var path in Outlines(rest))
                if (!Thin(path)) AddAsphalt(path, owner);
        }
    }

    /// <summary>
    /// The pieces of a shape as outlines without holes: an outline holding a hole is split across
    /// the hole's middle until none holds one.
    /// </summary>
    private static IEnumerable<Path64> Outlines(Paths64 paths)
    {
        var shape = Clipper.Union(paths, FillRule.NonZero);
        var holes = shape.Where(path => !Clipper.IsPositive(path)).ToList();
        foreach (var outer in shape.Where(Clipper.IsPositive))
        {
            var inside = holes.Where(hole => hole.Count > 0 && Clipper.PointInPolygon(hole[0], outer) == PointInPolygonResult.IsInside).ToList();
            if (inside.Count == 0) { yield return outer; continue; }
            var box = Clipper.GetBounds(outer);
            var hole = Clipper.GetBounds(inside[0]);
            long middle = (hole.left + hole.right) / 2;
            var whole = new Paths64 { outer };
            whole.AddRange(inside);
            foreach (var half in new[] { new Rect64(box.left - 1, box.top - 1, middle, box.bottom + 1), new Rect64(middle, box.top - 1, box.right + 1, box.bottom + 1) })
                foreach (var piece in Outlines(Clipper.Intersect(whole, new Paths64 { half.AsPath() }, FillRule.NonZero)))
                    yield return piece;
        }
    }

    /// <summary>The road of a chunk split by owner where owners kept apart meet in it, so no triangle spans two levels; null when it needs no split.</summary>
    private List<Paths64> SplitPaving(Paths64 road, Rect64 square)
    {
        if (apart.Count == 0 || road.Count == 0) return null;
        var byOwner = new Dictionary<int, Paths64>();
        for (int i = 0; i < asphalt.Count; i++)
        {
            if (!Touch(asphalt[i].Sq, square)) continue;
            if (!byOwner.TryGetValue(owners[i], out var paths)) byOwner[owners[i]] = paths = new Paths64();
            paths.AddRange(Clipper.RectClip(square, asphalt[i].Poly));
        }
        if (byOwner.Count < 2 || !byOwner.Keys.Any(apart.Contains)) return null;
        var split = new List<Paths64>();
        var laid = new Paths64();
        foreach (var paths in byOwner.Values)
        {
            var own = Clipper.Intersect(Clipper.Union(paths, FillRule.NonZero), road, FillRule.NonZero);
            if (laid.Count > 0) own = Clipper.Difference(own, laid, FillRule.NonZero);
            if (own.Count == 0) continue;
            split.Add(own);
            laid = Clipper.Union(laid, own, FillRule.NonZero);
        }
        return split;
    }

    /// <summary>The chunk's share of what runs off the ground, at the levels solved for it.</summary>
    private void MakeUnder(ChunkMesh chunk, double x0, double z0)
    {
        var square = Square(x0, z0, x0 + Chunk, z0 + Chunk);
        var near = under.FindAll(piece => Touch(piece.Sq, square));
        if (near.Count == 0) return;
        var all = new Paths64();
        foreach (var (path, _, _) in near) all.Add(path);
        var part = Clipper.RectClip(square, Clipper.Union(all, FillRule.NonZero));
        if (part.Count == 0) return;
        float Height(Point64 p)
        {
            float raw = UnderHeight(p, near, out _);
            return At(below, p.X / Scale, p.Y / Scale, raw, out float solved) ? solved : raw;
        }
        int cells = (int)Math.Round(Chunk / Cell);
        for (int i = 0; i < cells; i++)
            for (int j = 0; j < cells; j++)
            {
                var cell = Square(x0 + i * Cell, z0 + j * Cell, x0 + (i + 1) * Cell, z0 + (j + 1) * Cell);
                var clipped = Clip(cell, part);
                if (clipped.Count == 0) continue;
                Fill(chunk.Under, clipped, Height, cell);
                underPlan += Math.Abs(Area(clipped)) / (Scale * Scale);
            }
        Normals(chunk.Under, Height);
    }

    /// <summary>The walls of the open cuttings in the chunk: from the road's level up to the ground beside, facing the road.</summary>
    private void MakeCuttingWalls(ChunkMesh chunk, double x0, double z0)
    {
        foreach (var (owner, edge) in cuttingEdges)
            for (int i = 0; i + 1 < edge.Count; i++)
            {
                var (ax, az, anx, anz) = edge[i];
                var (bx, bz, bnx, bnz) = edge[i + 1];
                double mx = (ax + bx) / 2, mz = (az + bz) / 2;
                if (mx < x0 || mx >= x0 + Chunk || mz < z0 || mz >= z0 + Chunk) continue;
                float Bottom(double x, double z) => owner >= network.Links.Count
                    ? network.JunctionAt(network.Junctions[owner - network.Links.Count], x, z)
                    : network.UnderAt(network.Links[owner], x, z);
                float? Top(double x, double z, float floor)
                {
                    double px = x, pz = z;
                    if (HeightAt(px, pz, floor, out float level) && level - floor > WallLeast) return level;
                    if (network.Surface(px, pz, out float street) && street - floor > WallLeast) return street;
                    if (arena?.Terrain != null && arena.Terrain.Sample((float)px, (float)pz) - floor > WallLeast) return arena.Terrain.Sample((float)px, (float)pz);
                    return null;
                }
                float low0 = Bottom(ax, az), low1 = Bottom(bx, bz);
                float? high0 = Top(ax + anx * CuttingSide, az + anz * CuttingSide, low0);
                float? high1 = Top(bx + bnx * CuttingSide, bz + bnz * CuttingSide, low1);
                if (high0 == null && high1 == null) continue;
                Quad(chunk.Wall, new Point3((float)ax, low0, (float)az), new Point3((float)bx, low1, (float)bz),
                    new Point3((float)bx, high1 ?? low1, (float)bz), new Point3((float)ax, high0 ?? low0, (float)az),
                    -(anx + bnx) / 2, 0, -(anz + bnz) / 2);
                cuttingWalls += Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
            }
    }

    /// <summary>A four-cornered face with one normal, wound to face along it.</summary>
    private static void Quad(Piece piece, Point3 a, Point3 b, Point3 c, Point3 d, double nx, double ny, double nz)
    {
        double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (length < 1e-9) return;
        var normal = new Point3((float)(nx / length), (float)(ny / length), (float)(nz / length));
        bool aligned = piece.Normals.Count == piece.Vertices.Count;
        int first = piece.Vertices.Count;
        piece.Vertices.AddRange(new[] { a, b, c, d });
        if (aligned) piece.Normals.AddRange(new[] { normal, normal, normal, normal });
        // The face normal of a, b, c decides the winding.
        double ex = b.X - a.X, ey = b.Y - a.Y, ez = b.Z - a.Z, fx = c.X - a.X, fy = c.Y - a.Y, fz = c.Z - a.Z;
        double facing = (ey * fz - ez * fy) * nx + (ez * fx - ex * fz) * ny + (ex * fy - ey * fx) * nz;
        if (facing >= 0) piece.Triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        else piece.Triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
    }

    /// <summary>Whether a grown path reaches any of the pieces near its bounds.</summary>
    private static bool On(List<(Path64 Poly, Rect64 Sq)> pieces, Paths64 grown, Rect64 bounds)
    {
        var reach = new Rect64(bounds.left - (long)Pocket, bounds.top - (long)Pocket, bounds.right + (long)Pocket, bounds.bottom + (long)Pocket);
        foreach (var (poly, box) in pieces)
            if (Touch(box, reach) && Clipper.Intersect(grown, new Paths64 { poly }, FillRule.NonZero).Count > 0)
                return true;
        return false;
    }

    /// <summary>A rectangle as a shape.</summary>
    private static Paths64 Box(Rect64 rect)
    {
        return new Paths64 { rect.AsPath() };
    }

    private IEnumerable<(Paths64, Paths64)> Triangles(Paths64 part, Rect64 cell)
    {
        return Triangles(part, cell, 0);
    }
}
