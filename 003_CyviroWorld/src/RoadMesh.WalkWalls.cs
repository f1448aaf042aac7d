/*
 * Finds sidewalk step edges, decides which road surface owns a point and at what height, and cuts
 * apart road surfaces that overlap at different heights. FindWalkWalls scans the walkLevels grid
 * for neighbouring cells of different regions whose levels differ by more than a metre, and stores
 * one wall segment and one slit polygon per step; MakeWalkWalls later turns the stored walls into
 * quads for each 32-unit chunk. Separate works on the parallel asphalt and owners lists. Owner
 * numbers count links first, then junctions at Links.Count plus their slot. Separate fills apart
 * and cutAway, and Owned returns a per-owner list only for squares touched by an owner in apart.
 */
using Clipper2Lib;

namespace Cyviro.World;

public sealed partial class RoadMesh
{
    public RoadNetwork Network => network;

    /// <summary>
    /// Rebuilds walkWalls and walkSlits from scratch, and leaves both empty when there is no level
    /// grid. A step counts only if its midpoint lies inside one of the given pieces.
    /// </summary>
    private void FindWalkWalls(List<(Path64 piece, Rect64 box)> pieces)
    {
        walkWalls.Clear();
        walkSlits.Clear();
        var field = walkLevels;
        if (field is null) return;
        for (int i = 0; i < field.Nx; i++)
            for (int k = 0; k < field.Nz; k++)
            {
                // Cells are stored x-major: cell (i, k) sits at i * Nz + k, so with Nz = 40 the
                // cell (2, 3) is at 83.
                int cell = i * field.Nz + k;
                if (field.Region[cell] < 0) continue;
                // Only the +x and +z neighbours are tested, so each pair of adjacent cells is
                // checked once.
                foreach ((int di, int dk) in new[] { (1, 0), (0, 1) })
                {
                    if (i + di >= field.Nx || k + dk >= field.Nz) continue;
                    int other = (i + di) * field.Nz + k + dk;
                    if (field.Region[other] < 0 || field.Region[other] == field.Region[cell])
                        continue;
                    float a = field.Level[cell], b = field.Level[other];
                    // Level gaps of a metre or less, or an unknown level on either side, make no
                    // wall.
                    if (float.IsNaN(a) || float.IsNaN(b) || Math.Abs(a - b) <= 1.0)
                        continue;
                    // Cell centres sit on whole-metre offsets from Ox/Oz, so this is the shared
                    // edge midpoint: for i = 3, k = 5 and an x step it is (Ox + 3.5, Oz + 5).
                    double cx = field.Ox + i + di * 0.5, cz = field.Oz + k + dk * 0.5;
                    var at = At(cx, cz);
                    // The bounding-box test skips the polygon test for most pieces; a point on a
                    // piece's boundary counts as inside.
                    if (!pieces.Exists(p => at.X >= p.box.left && at.X <= p.box.right
                        && at.Y >= p.box.top && at.Y <= p.box.bottom
                        && Clipper.PointInPolygon(at, p.piece) != PointInPolygonResult.IsOutside))
                        continue;
                    if (islandPlanes.Count > 0 && !InGore(at) && OnIslandPlane(at, out _))
                        continue;
                    // The segment is one metre long and runs across the step direction. For an x
                    // step it goes from (cx, cz - 0.5) to (cx, cz + 0.5).
                    double x0 = cx - dk * 0.5, z0 = cz - di * 0.5;
                    double x1 = cx + dk * 0.5, z1 = cz + di * 0.5;
                    float low = Math.Min(a, b), high = Math.Max(a, b);
                    // The stored normal points toward the lower cell. If a is lower on an x step,
                    // the normal is (-1, 0).
                    double normalSign = a < b ? -di : di;
                    double reverseSign = a < b ? -dk : dk;
                    walkWalls.Add((x0, z0, x1, z1, low, high, normalSign, reverseSign));
                    // The slit is a rectangle around the segment. It is SlitHalf longer at each
                    // end and SlitHalf wide on each side, so it measures 1 + 2·SlitHalf by
                    // 2·SlitHalf.
                    double ex = dk * SlitHalf, ez = di * SlitHalf;
                    var cut = new Path64();
                    cut.Add(At(x0 - ex + di * SlitHalf, z0 - ez + dk * SlitHalf));
                    cut.Add(At(x1 + ex + di * SlitHalf, z1 + ez + dk * SlitHalf));
                    cut.Add(At(x1 + ex - di * SlitHalf, z1 + ez - dk * SlitHalf));
                    cut.Add(At(x0 - ex - di * SlitHalf, z0 - ez - dk * SlitHalf));
                    Path64 slit = cut;
                    // Forces positive orientation, so every slit winds the same way whatever the
                    // step direction.
                    if (!Clipper.IsPositive(slit)) slit = Clipper.ReversePath(slit);
                    walkSlits.Add((slit, Clipper.GetBounds(slit)));
                }
            }
        Gates["mesh sidewalk walls m"] = walkWalls.Count;
    }

    private void MakeWalkWalls(ChunkMesh chunk, double x0, double z0)
    {
        foreach ((double x0g, double z0g, double x1g, double z1g, float low, float high,
            double nx, double nz) in walkWalls)
        {
            double cx = (x0g + x1g) / 2, cz = (z0g + z1g) / 2;
            // The half-open range puts a wall on a chunk border into exactly one chunk.
            if (cx < x0 || cx >= x0 + 32.0 || cz < z0 || cz >= z0 + 32.0) continue;
            // Two bottom corners run along the segment at the lower level, then the top corners
            // run back at the higher level, with the stored horizontal normal.
            Quad(chunk.Wall,
                new Point3((float)x0g, low, (float)z0g), new Point3((float)x1g, low, (float)z1g),
                new Point3((float)x1g, high, (float)z1g), new Point3((float)x0g, high, (float)z0g),
                nx, 0, nz);
        }
    }

    // ---- owning --------------------------------------------------------

    private static float OwnMetre(Field f, double x, double z, float fallback)
    {
        // Rounds to the nearest cell centre. It falls back when the point is off the grid, in a
        // cell with a negative region, or where the level is NaN.
        int i = (int)Math.Round(x - f.Ox), k = (int)Math.Round(z - f.Oz);
        if (i < 0 || k < 0 || i >= f.Nx || k >= f.Nz) return fallback;
        int cell = i * f.Nz + k;
        return f.Region[cell] >= 0 && !float.IsNaN(f.Level[cell])
            ? f.Level[cell] : fallback;
    }

    private float WalkOn(Point64 p, List<(double, double, double, double)> near)
    {
        // Order of precedence: a gore top wins, then an island plane outside a gore, and only then
        // the walk height and the level grid.
        if (goreTops.Count > 0 && OnGoreTop(p, out float gore)) return gore;
        if (islandPlanes.Count > 0 && !InGore(p) && OnIslandPlane(p, out float plane))
            return plane;
        double centre;
        float height = Walk(p, near, out centre);
        if (walkLevels is null
            || !At(walkLevels, p.X / Scale, p.Y / Scale, OwnMetre(walkLevels,
                p.X / Scale, p.Y / Scale, height), out float flat)) return height;
        // A difference over a metre, the same limit FindWalkWalls uses for walls, snaps straight
        // to the grid level.
        if (Math.Abs(height - flat) > 1.0) return flat;
        if (centre <= 0.5) return height;
        // Smoothstep blend from the walk height toward the grid level once centre passes 0.5,
        // reaching the grid level at 2. Example: centre = 1.25 gives t = 0.5 and a weight of 0.5,
        // so the result is halfway.
        double t = Math.Min(1.0, (centre - 0.5) / 1.5);
        return height + (flat - height) * (float)(t * t * (3 - 2 * t));
    }

    private List<(Paths64 pieces, int owner)>? Owned(Rect64 square)
    {
        List<(Paths64 pieces, int owner)>? owned = null;
        bool intersects = false;
        for (int i = 0; i < asphalt.Count; i++)
        {
            var (path, box) = asphalt[i];
            if (!Touch(box, square)) continue;
            // Set by any touching piece whose owner is in apart, even if its clipped part turns
            // out empty.
            intersects |= apart.Contains(owners[i]);
            var clipped = Clipper.RectClip(square, path);
            if (clipped.Count == 0) continue;
            (owned ??= []).Add((clipped, owners[i]));
        }
        // Squares that touch no apart owner get null, even when asphalt lies in them.
        return intersects ? owned : null;
    }

    private bool OwnedHeight(Point64 p, out float height)
    {
        if (OwnedAt(p, out height)) return true;
        // On a miss at p, probes eight directions, 45° apart, at 20 and then 100 integer units,
        // and returns the first hit.
        foreach (int d in new[] { 20, 100 })
            for (int j = 0; j < 8; j++)
            {
                double a = j * Math.PI / 4;
                var probe = new Point64(
                    p.X + (long)Math.Round(Math.Cos(a) * d),
                    p.Y + (long)Math.Round(Math.Sin(a) * d));
                // The probe decides which pieces contain it, but the height is taken at p itself.
                if (OwnedAt(probe, out height, p)) return true;
            }
        return false;
    }

    private bool OwnedAt(Point64 probe, out float height, Point64? at = null)
    {
        height = 0;
        double x = (at ?? probe).X / Scale, z = (at ?? probe).Y / Scale;
        double best = double.MaxValue;
        bool any = false;
        foreach (var (pieces, owner) in here)
        {
            bool inside = false;
            foreach (var piece in pieces)
                if (Clipper.PointInPolygon(probe, piece)
                    != PointInPolygonResult.IsOutside) { inside = true; break; }
            if (!inside) continue;
            // A junction owner returns at once, even if a link was matched earlier in here.
            if (owner >= network.Links.Count)
            {
                height = network.JunctionAt(network.Junctions[owner - network.Links.Count], x, z);
                return true;
            }
            var link = network.Links[owner];
            double dist = double.MaxValue;
            // Only Surface segments count. A link with none keeps MaxValue and is skipped by the
            // test below.
            for (int i = 0; i + 1 < link.Line.Count; i++)
                if (link.Segments[i] == RoadStructure.Surface)
                    dist = Math.Min(dist, RoadNetwork.Distance(x, z,
                        link.Line[i].X, link.Line[i].Z, link.Line[i + 1].X, link.Line[i + 1].Z, out _));
            // On equal distances, the link met first keeps the height.
            if (dist >= best) continue;
            best = dist;
            height = network.LinkAt(link, x, z);
            any = true;
        }
        return any;
    }
    /// <summary>
    /// Keeps asphalt and owners index-aligned: a path with fewer than three points adds to neither.
    /// </summary>
    private void AddAsphalt(Path64 path, int owner) { if (path.Count < 3) return; asphalt.Add((path, Clipper.GetBounds(path))); owners.Add(owner); }

    /// <summary>Owners whose ribbons meet: links that start or end at one another, and the junction they use.</summary>
    private HashSet<(int, int)> Joined()
    {
        // Index space shared by ownership and the joins: links by their slot, a
        // junction by links.Count + its slot.
        var links = network.Links;
        var slot = new Dictionary<RoadNetwork.Link, int>();
        for (int i = 0; i < links.Count; i++) slot[links[i]] = i;
        var junctionSlot = new Dictionary<RoadNetwork.JunctionArea, int>();
        for (int i = 0; i < network.Junctions.Count; i++) junctionSlot[network.Junctions[i]] = links.Count + i;
        var joined = new HashSet<(int, int)>();
        void Join(int a, int b) { joined.Add((a, b)); joined.Add((b, a)); }
        for (int i = 0; i < links.Count; i++)
            foreach (var node in new[] { links[i].From, links[i].To })
            {
                // Joins are added in both directions, so the Contains check in Separate works
                // whichever owner comes first.
                if (node.Junction is not null) Join(i, junctionSlot[node.Junction]);
                foreach (var end in node.Ends) Join(i, slot[end.Link]);
            }
        return joined;
    }

    private float HeightOf(int owner, double x, double z) => owner >= network.Links.Count
        ? network.JunctionAt(network.Junctions[owner - network.Links.Count], x, z)
        : network.LinkAt(network.Links[owner], x, z);

    /// <summary>Cuts away the part of a ribbon that belongs to a road drawn on top.</summary>
    private void Separate()
    {
        var joined = Joined();
        // A 0.2 m gap, in integer units, pads box tests and inflates polygons so ribbons that
        // nearly touch still count as crossing.
        const long gap = (long)(0.2 * Scale);
        var rides = new Dictionary<int, Paths64>();
        var pairs = new List<(int lower, int upper, Paths64 crossing)>();
        for (int i = 0; i < asphalt.Count; i++)
            for (int j = i + 1; j < asphalt.Count; j++)
            {
                int a = owners[i], b = owners[j];
                // Pieces of one owner, or of owners that meet at a node or junction, are never
                // separated.
                if (a == b || joined.Contains((a, b))) continue;
                var boxA = asphalt[i].Sq;
                var boxB = asphalt[j].Sq;
                if (boxA.left > boxB.right + gap || boxB.left > boxA.right + gap
                    || boxA.top > boxB.bottom + gap || boxB.top > boxA.bottom + gap) continue;
                // The crossing is piece i clipped to piece j grown by the gap. Later steps sample
                // its vertices for heights and use it as the cut area.
                var crossing = Clipper.Intersect(new Paths64 { asphalt[i].Poly },
                    Clipper.InflatePaths(new Paths64 { asphalt[j].Poly }, gap,
                    JoinType.Miter, EndType.Polygon), FillRule.NonZero);
                if (crossing.Count == 0) continue;
                double gap2 = 0;
                double sum = 0;
                int samples = 0;
                foreach (var loop in crossing)
                {
                    // Samples about twelve vertices per loop. A loop of 30 points gives step 2 and
                    // 15 samples.
                    int step = Math.Max(1, loop.Count / 12);
                    for (int k = 0; k < loop.Count; k += step)
                    {
                        double x = loop[k].X / Scale, z = loop[k].Y / Scale;
                        double dy = HeightOf(a, x, z) - HeightOf(b, x, z);
                        gap2 = Math.Max(gap2, Math.Abs(dy));
                        sum += dy;
                        samples++;
                    }
                }
                // Crossings whose largest height difference is 0.3 m or less are left alone.
                if (gap2 <= 0.3) continue;
                // A negative sum means owner a lies below b on average, so piece i is the lower
                // one.
                var (lower, upper) = sum < 0 ? (i, j) : (j, i);
                pairs.Add((lower, upper, crossing));
            }
        foreach (var (lower, upper, crossing) in pairs)
        {
            var bounds = Clipper.GetBounds(crossing);
            for (int k = 0; k < asphalt.Count; k++)
            {
                // The upper piece and other pieces of its owner are never cut by it.
                if (k == upper || owners[k] == owners[upper]) continue;
                var box = asphalt[k].Sq;
                if (box.left > bounds.right + gap || bounds.left > box.right + gap
                    || box.top > bounds.bottom + gap || bounds.top > box.bottom + gap) continue;
                Paths64 covers;
                // The lower piece is always cut. Any other nearby piece is cut only if the upper
                // road averages more than 0.3 m above it over their shared area.
                if (k != lower)
                {
                    covers = Clipper.Intersect(new Paths64 { asphalt[k].Poly },
                        crossing, FillRule.NonZero);
                    if (covers.Count == 0) continue;
                    double drift = 0;
                    int samples = 0;
                    foreach (var loop in covers)
                    {
                        int step = Math.Max(1, loop.Count / 8);
                        for (int j = 0; j < loop.Count; j += step)
                        {
                            double x = loop[j].X / Scale, z = loop[j].Y / Scale;
                            drift += HeightOf(owners[upper], x, z) - HeightOf(owners[k], x, z);
                            samples++;
                        }
                    }
                    if (samples == 0 || drift / samples <= 0.3) continue;
                }
                apart.Add(owners[k]);
                apart.Add(owners[upper]);
                // rides is keyed by piece index. Riders are upper polygons to subtract from that
                // piece.
                if (!rides.TryGetValue(k, out var riders)) rides[k] = riders = [];
                riders.Add(asphalt[upper].Poly);
            }
        }
        foreach (var (ix, rider) in rides)
        {
            var crossing = Clipper.InflatePaths(rider, gap, JoinType.Miter, EndType.Polygon);
            var source = new Paths64 { asphalt[ix].Poly };
            // The removed part goes to cutAway. Pieces with fewer than three points are dropped.
            var severed = Clipper.Intersect(source, crossing, FillRule.NonZero);
            cutAway.AddRange(severed.Where(p => p.Count >= 3)
                .Select(p => (p, Clipper.GetBounds(p))));
            var left = Clipper.Difference(source, crossing, FillRule.NonZero);
            // The first remainder keeps the slot, and later ones are appended. Existing indices in
            // rides therefore stay valid during this loop.
            asphalt[ix] = left.Count > 0 ? (left[0], Clipper.GetBounds(left[0])) : (new Path64(), default);
            for (int k = 1; k < left.Count; k++) AddAsphalt(left[k], owners[ix]);
            separated++;
        }
        // Runs backwards so RemoveAt does not shift unvisited entries. This drops slots emptied
        // above and keeps owners aligned.
        for (int i = asphalt.Count - 1; i >= 0; i--)
            if (asphalt[i].Poly.Count < 3) { asphalt.RemoveAt(i); owners.RemoveAt(i); }
    }

    private List<(Path64 ring, Rect64 box)> Houses()
    {
        // Built once and cached. A null arena caches an empty list, so buildings added later are
        // not picked up.
        if (houses is not null) return houses;
        houses = [];
        if (arena is null) return houses;
        foreach (var building in arena.Buildings)
        {
            if (building.Footprint.Count < 3) continue;
            var ring = new Path64(building.Footprint.Count);
            foreach (var point in building.Footprint)
                ring.Add(new Point64((long)Math.Round(point.X * Scale), (long)Math.Round(point.Z * Scale)));
            houses.Add((ring, Clipper.GetBounds(ring)));
        }
        return houses;
    }
}
