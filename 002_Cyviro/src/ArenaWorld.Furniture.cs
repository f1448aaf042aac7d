/*
 * Lays out the street scenery of a generated arena and builds its ground and edge meshes.
 * FurnitureSpots walks every surface road at fixed spacing and picks signals, hydrants, kiosks,
 * benches, bins, bike racks and shelters, each checked against a spatial grid of reserved spots.
 * BuildTerrain builds chunked ground meshes from a height field whose drawn copy is sunk under
 * streets, while the collider keeps the raw heights. BuildBoundary puts a wall along the four
 * arena edges, broken where the ground lies below sea level. GroundSpots places garden boundaries,
 * shrubs and parked cars, all sharing one taken-spot grid and one seeded random stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Cyviro
{
public static partial class ArenaWorld
{
    // ---------------------------------------------------------------- furniture

    /// <summary>Street furniture sites along <paramref name="arena"/>'s roads: signals at
    /// main-street junctions, hydrants and kiosks by crossings, benches, bins, bike racks
    /// and hydrants along the blocks, and shelters along main streets. The
    /// <paramref name="taken"/> spots are reserved before any site is placed.</summary>
    public static List<(Vector3 Position, Vector3 Forward, StreetFurniture.Piece Kind, bool Rear)> FurnitureSpots(
        ArenaData arena, float sidewalk, IEnumerable<Vector3> taken,
        bool signals = true, ModelWalks walks = null)
    {
        // Each spot carries a position, the direction the piece faces, its kind, and a flag that
        // only signals set, to whether their road runs mostly along x.
        List<(Vector3 Position, Vector3 Forward, StreetFurniture.Piece Kind, bool Rear)> spots = new();
        // Road segments are bucketed once so the nearness and crossing queries made for every
        // candidate only look at nearby roads.
        SegmentGrid segments = new(arena.Roads, 32f);
        // Reserved spots bucketed by 8-unit cell, each stored with its clearance radius; this
        // dictionary is the only record of what is already placed.
        Dictionary<(int, int), List<(Vector3, float)>> occupied = new();
        // Cells are 8 units wide.
        void Occupy(Vector3 at, float room)
        {
            (int, int) cell = (Mathf.FloorToInt(at.x / 8f), Mathf.FloorToInt(at.z / 8f));
            // A missing cell gets a new list, so the first spot in a cell creates its bucket.
            if (!occupied.TryGetValue(cell, out List<(Vector3, float)> here)) occupied[cell] = here = new();
            here.Add((at, room));
        }
        // True when nothing reserved stands within its own room plus this one's of the spot; the
        // extra 4 reaches neighbours whose room stretches into this cell.
        bool Free(Vector3 at, float room)
        {
            // Scans every cell the padded square can touch. With room 1.1 at x = 10 the range is
            // floor(4.9 / 8) = 0 to floor(15.1 / 8) = 1, so two columns are checked.
            for (int x = Mathf.FloorToInt((at.x - room - 4f) / 8f); x <= Mathf.FloorToInt((at.x + room + 4f) / 8f); x++)
                for (int z = Mathf.FloorToInt((at.z - room - 4f) / 8f); z <= Mathf.FloorToInt((at.z + room + 4f) / 8f); z++)
                    if (occupied.TryGetValue((x, z), out List<(Vector3, float)> here))
                        foreach ((Vector3 position, float radius) in here)
                            if (Flat(position - at).sqrMagnitude < (room + radius) * (room + radius)) return false;
            // Two spots clash when their flat distance is under the sum of their radii; height
            // differences are ignored.
            return true;
        }
        // A piece is placed only clear of its own road's edge, off every road and away from
        // what is already reserved; its spot is reserved as it is placed.
        void Place(Vector3 at, Vector3 forward, StreetFurniture.Piece kind, float room, ArenaRoad road, bool rear)
        {
            // Rejected pieces leave no trace, and callers spot success by comparing spots.Count
            // before and after.
            if (segments.Near(at, road, 0.6f) || segments.Near(at, null, -0.05f) || !Free(at, room)) return;
            // Reserving at once means later candidates in the same pass already see this piece.
            Occupy(at, room);
            spots.Add((at, forward, kind, rear));
        }
        // Where the road model is known, a piece must stand on its sidewalk with its own reach
        // clear of the asphalt.
        bool Unlicensed((Vector3 Position, Vector3 Forward, StreetFurniture.Piece Kind, bool Rear) spot)
            => walks != null && !walks.Stands(spot.Position, ArenaWorld.Reach(spot.Kind));
        // Spots given by the caller block anything within 1.1 of them plus the candidate's own
        // room.
        foreach (Vector3 point in taken) Occupy(point, 1.1f);
        // A fixed seed makes one arena always give the same layout. Every Chance() call moves the
        // stream on, so adding or reordering a draw shifts every later placement.
        Random random = new(5113);
        // Kerb clearance: pieces stand 0.45 off the road edge when there is a sidewalk, and
        // further out without one.
        float signal = sidewalk > 0f ? 0.45f : 0.7f;
        // Draws a value in [0, 1).
        float Chance() => (float)random.NextDouble();
        // A piece this deep stands with its middle half its depth behind the kerb clearance.
        float Reach(float depth) => signal + depth / 2f;
        // Positions of placed kiosks, used to keep kiosks at least 160 apart across all roads.
        List<Vector3> owners = new();
        foreach (ArenaRoad road in arena.Roads)
        {
            // Narrow roads and service roads get no furniture at all.
            if (road.Width < 6f || road.Kind == "service") continue;
            bool mainStreet = MainStreet(road);
            bool junctions = mainStreet && signals;
            bool pedestrian = road.Kind == "pedestrian";
            float half = road.Width / 2f;
            // Distance along the road to the first furniture step, drawn between 7.8 and 20.8;
            // after that steps come every 26.
            float next = 26f * (0.3f + 0.5f * Chance());
            // Distance from the road's first point to the start of the current segment.
            float cursor = 0f;
            // The first shelter check on a main street comes 110 along it.
            float nextMain = 110f;
            // Starting side for furniture; it flips at every step, so pieces alternate between the
            // two kerbs.
            int phase = Chance() < 0.5f ? 1 : -1;
            ArenaRoad seed = null;          // the cross street at the previous step
            float seedRun = 0f;             // distance run since the last cross street
            // Non-surface segments still move the cursor, so spacing is kept in road length even
            // where nothing is placed.
            for (int i = 0; i + 1 < road.Points.Count; i++)
            {
                // Segments are handled in the flat plane; their height only enters through the
                // interpolated points.
                Vector3 p1 = Position(road.Points[i]), p2 = Position(road.Points[i + 1]);
                float length = Flat(p2 - p1).magnitude;
                // A segment that is not at street level, or has no length, also breaks the
                // junction tracking so no signal pairs across it.
                if (road.Segments[i] != RoadStructure.Surface || length < 0.001f)
                {
                    cursor += length;
                    seed = null;
                    seedRun = 0f;
                    continue;
                }
                // side is the heading turned a quarter turn in the ground plane; a positive side
                // lands on one kerb and a negative side on the other.
                Vector3 heading = Flat(p2 - p1).normalized;
                Vector3 side = new(-heading.z, 0f, heading.x);
                // Ties count as running along x.
                bool alongX = MathF.Abs(heading.x) >= MathF.Abs(heading.z);
                if (junctions)
                {
                    // Probes every 2 units for a crossing road within 1 of the probe.
                    for (float cross = 0f; cross < length; cross += 2f)
                    {
                        Vector3 at = p1 + heading * cross;
                        ArenaRoad arm = segments.CrossingRoad(at, heading, road, 1f);
                        // A signal goes 4 before the junction on the near side, but only when
                        // arriving at a main cross street after at least CatchDrop of road without
                        // any crossing, so that close junctions do not pile up signals.
                        if (MainStreet(arm) && seed == null && seedRun >= CatchDrop)
                            Place(at - heading * 4f - side * (half + signal), heading,
                                StreetFurniture.Piece.Signal, 1.2f, road, alongX);
                        else if (arm == null && MainStreet(seed))
                            Place(at + heading * 4f + side * (half + signal), -heading,
                                StreetFurniture.Piece.Signal, 1.2f, road, alongX);
                        // The run restarts at every crossing and grows by the probe step
                        // otherwise.
                        seedRun = arm != null ? 0f : seedRun + 2f;
                        seed = arm;
                    }
                }
                // A segment can hold several steps; any that fall beyond its end carry over to the
                // next segment through cursor.
                while (next <= cursor + length)
                {
                    // Turns the distance along the road into a point on this segment. With cursor
                    // 40, length 30 and next 52 the blend is (52 − 40) / 30 = 0.4.
                    Vector3 point = Vector3.Lerp(p1, p2, (next - cursor) / length);
                    phase = -phase;
                    Vector3 aside = side * phase;
                    // Steps within 9 of a crossing get crossing pieces; the rest get the block
                    // pieces below.
                    if (segments.Crossed(point, heading, road, 9f))
                    {
                        // The hydrant tries 7 before the crossing and falls back to 7 after it if
                        // the first spot was refused.
                        if (Chance() < SlabLift)
                        {
                            int before = spots.Count;
                            Place(point + aside * (half + signal) - heading * 7f,
                                -aside, StreetFurniture.Piece.Hydrant, 0.5f, road, false);
                            if (spots.Count == before)
                                Place(point + aside * (half + signal) + heading * 7f,
                                    -aside, StreetFurniture.Piece.Hydrant, 0.5f, road, false);
                        }
                        // Only main and pedestrian streets get kiosks, on 40% of their crossings,
                        // and only when every kiosk placed so far is over 160 away.
                        if ((mainStreet || pedestrian) && Chance() < 0.4f
                            && owners.TrueForAll(owner =>
                                Flat(owner - point).magnitude > 160f))
                        {
                            int before = spots.Count;
                            // The kiosk goes 10 before or after the crossing, picked by one random
                            // sign.
                            Vector3 kiosk = point
                                - heading * 10f * Mathf.Sign(Chance() - 0.5f)
                                + aside * (half + Reach(1.65f));
                            Place(kiosk, -aside, StreetFurniture.Piece.Kiosk,
                                1.6f, road, false);
                            // Only kiosks that were actually placed count toward the spacing rule.
                            if (spots.Count > before) owners.Add(kiosk);
                        }
                    }
                    else
                    {
                        // Pedestrian streets scale the draw by 0.6, which widens every band. A
                        // bench then comes on 40% of steps instead of 24%, and a bin alone on
                        // about 12% instead of 7%.
                        float draw = Chance()
                            * (pedestrian ? 0.6f : 1f);
                        // The bands are bench below 0.24, bin to 0.31, bike rack to 0.37 and
                        // hydrant to 0.39; any higher draw leaves the step empty.
                        if (draw < 0.24f)
                        {
                            // Bench, sometimes with a bin beside it.
                            Vector3 bench = point + aside * (half + Reach(0.73f));
                            // The bin beside a bench goes 1.7 further along the road and is
                            // checked on its own, so it can stand even when the bench was refused.
                            Place(bench, -aside, StreetFurniture.Piece.Bench, 1.1f, road, false);
                            if (Chance() < 0.6f)
                                Place(bench + heading * 1.7f, -aside,
                                              StreetFurniture.Piece.Bin, 0.45f, road, false);
                        }
                        else if (draw < 0.31f)
                        {
                            Place(point + aside * (half + signal),
                                -aside, StreetFurniture.Piece.Bin, 0.45f, road, false);
                        }
                        else if (draw < 0.37f)
                        {
                            Place(point + aside * (half + Reach(0.19f)),
                                -aside, StreetFurniture.Piece.BikeRack, 1.9f, road, false);
                        }
                        else if (draw < 0.39f)
                        {
                            Place(point + aside * (half + signal),
                                -aside, StreetFurniture.Piece.Hydrant, 0.5f, road, false);
                        }
                    }
                    // Steps are spaced along the whole road, so a step may land on any segment.
                    next += 26f;
                }
                if (mainStreet)
                {
                    // Shelters use their own cursor and spacing on main streets, and one random
                    // draw picks the side for each.
                    while (nextMain <= cursor + length)
                    {
                        Vector3 point = Vector3.Lerp(p1, p2, (nextMain - cursor) / length);
                        // Shelters are kept clear of crossings by the ShoreRail distance.
                        if (!segments.Crossed(point, heading, road, ShoreRail))
                        {
                            Vector3 outward = side * (Chance() < 0.5f ? 1 : -1);
                            Place(point + outward * (half + Reach(1.9f)),
                                                                          -outward, StreetFurniture.Piece.Shelter, 2.2f, road, false);
                        }
                        nextMain += ShelterSpacing;
                    }
                }
                else nextMain = Mathf.Max(nextMain, cursor + length);
                // Runs after the segment's own placements, which rely on cursor being its start.
                cursor += length;
            }
        }
        // Spots found off the sidewalk are dropped only here. Their reservations stay, so a
        // dropped piece still kept others away.
        spots.RemoveAll(Unlicensed);
        // Pieces appear in road order and then in walking order along each road.
        return spots;
    }

    // ---------------------------------------------------------------- terrain
    private static void BuildTerrain(HeightField terrain, IReadOnlyList<ArenaRoad> roads,
        float sidewalk, Transform parent,
        Material material, bool smooth)
    {
        // The drawn copy is lowered under streets for the visible mesh. terrain.Heights itself is
        // left as it is and still feeds the collider.
        float[] drawn = (float[])terrain.Heights.Clone();
        UnderStreets(drawn, terrain.Columns, terrain.Rows,
            terrain.OriginX, terrain.OriginZ, terrain.CellSize, roads,
            sidewalk > 0f ? sidewalk : 0.5f);
        // Chunks cover ChunkCells cells per side. With 65 columns and 32 cells per chunk, the
        // chunks start at columns 0 and 32, each 32 cells wide.
        for (int row = 0; row < terrain.Rows - 1; row += ChunkCells)
            for (int column = 0; column < terrain.Columns - 1; column += ChunkCells)
            {
                // The last chunk in a row or column takes whatever cells are left.
                int cells = Math.Min(ChunkCells, terrain.Columns - 1 - column);
                int rows = Math.Min(ChunkCells, terrain.Rows - 1 - row);
                MeshData mesh = new(1, false, false);
                MeshData collider = new(1, false, false);
                // Each chunk has its own (cells + 1) by (rows + 1) vertex grid. Border vertices
                // are repeated in both chunks at the same positions.
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c <= cells; c++)
                    {
                        // Global grid indices, used for the height arrays and the normals so both
                        // sides of a chunk seam read the same data.
                        int column2 = column + c, row2 = row + r;
                        float x = terrain.X(column2), z = terrain.Z(row2);
                        collider.Vertices.Add(new Vector3(x,
                            terrain.Height(column2, row2), z));   // un-clamped footprint
                        mesh.Vertices.Add(new Vector3(x, drawn[row2 * terrain.Columns + column2], z));
                        // Without smooth, no normals are filled in here.
                        if (smooth)
                            mesh.Normals.Add(DrawnNormal(drawn, terrain.Columns,
                                terrain.Rows, column2, row2,
                                terrain.CellSize));
                    }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cells; c++)
                    {
                        // Holes has one flag per cell, so a row in it is Columns − 1 entries long
                        // and not Columns.
                        if (terrain.Holes[(row + r) * (terrain.Columns - 1)
                                          + column + c]) continue;
                        // Vertex index inside this chunk's grid; the vertex one row up sits cells
                        // + 1 entries later.
                        int southWest = r * (cells + 1) + c, northWest = southWest + cells + 1;
                        // Collider and mesh share the same grid layout, so the same indices work
                        // for both. Each builds its own diagonal from its own heights.
                        Cell(collider, southWest, northWest, northWest + 1, southWest + 1);
                        Cell(mesh, southWest, northWest, northWest + 1, southWest + 1);
                    }
                // The chunk name holds its chunk column and row, such as "Ground 1,0" for the
                // second chunk of the first row.
                Spawn($"Ground {column / ChunkCells},{row / ChunkCells}", parent,
                    mesh, new[] { material }, true, smooth, collider);
            }
    }

    /// <summary>Two triangles for a height-field cell, split along whichever diagonal
    /// bridges the smaller climb.</summary>
    private static void Cell(MeshData mesh, int southWest, int northWest,
        int northEast, int southEast)
    {
        // The four names stand for the corners in argument order: south-west, north-west,
        // north-east and south-east.
        float height = mesh.Vertices[southWest].y, north = mesh.Vertices[northWest].y,
            east = mesh.Vertices[northEast].y, centre = mesh.Vertices[southEast].y;
        // Compares the drop along the south-west to north-east diagonal with the drop along the
        // other one. Ties go to the south-west to north-east split.
        if (MathF.Abs(height - east) <= MathF.Abs(north - centre))
        {
            mesh.Triangle(0, southWest, northWest, northEast, Vector3.up);
            mesh.Triangle(0, southWest, northEast, southEast, Vector3.up);
        }
        else
        {
            mesh.Triangle(0, southWest, northWest, southEast, Vector3.up);
            mesh.Triangle(0, northWest, northEast, southEast, Vector3.up);
        }
    }

    /// <summary>The drawn surface's own normal at one vertex, from the height differences
    /// across its neighbours. A function of (column, row) alone, so adjacent chunks'
    /// shared border vertices agree.</summary>
    private static Vector3 DrawnNormal(float[] heights, int columns, int rows,
        int c, int r, float spacing)
    {
        // At grid edges the neighbour index is clamped, so the difference becomes one-sided over a
        // single spacing.
        int west = Math.Max(0, c - 1), east = Math.Min(columns - 1, c + 1);
        int north = Math.Max(0, r - 1), south = Math.Min(rows - 1, r + 1);
        // Central difference: with spacing 2 and neighbour heights 1 and 3, dx = 2 / (2 × 2) =
        // 0.5.
        float dx = (heights[r * columns + east] - heights[r * columns + west])
                   / ((east - west) * spacing);
        float dz = (heights[south * columns + c] - heights[north * columns + c])
                   / ((south - north) * spacing);
        // Tilts the up vector against the slope on each axis, then scales it to unit length.
        return new Vector3(-dx, 1f, -dz).normalized;
    }

    /// <summary>Lower the drawn surface under every ground-level road and a margin beside
    /// it to just below the lower of the surface and the road line; terrain standing well
    /// above the road is left alone.</summary>
    private static void UnderStreets(float[] heights, int columns, int rows,
        float originX, float originZ, float spacing, IReadOnlyList<ArenaRoad> roads,
        float beyond)
    {
        // With no roads the heights are left as they are.
        if (roads == null) return;
        // Tests read from an untouched copy, so a cell lowered for one road does not change how
        // the next road treats it.
        float[] source = (float[])heights.Clone();
        foreach (ArenaRoad road in roads)
        {
            // The road's half-width plus a margin beside it, counted from the road's centre line.
            float reach = road.Width / 2f + beyond;
            // Segments past the end of the structure list count as surface.
            for (int i = 0; i + 1 < road.Points.Count; i++)
                if (i >= road.Segments.Count || road.Segments[i] == RoadStructure.Surface)
                {
                    Vector3 p1 = Position(road.Points[i]), p2 = Position(road.Points[i + 1]);
                    // Bounding box of the segment grown by reach, turned into grid indices and
                    // clamped to the grid.
                    int c0 = Math.Max(0, Mathf.FloorToInt((Mathf.Min(p1.x, p2.x) - reach - originX) / spacing));
                    int c1 = Math.Min(columns - 1, Mathf.CeilToInt((Mathf.Max(p1.x, p2.x) + reach - originX) / spacing));
                    int r0 = Math.Max(0, Mathf.FloorToInt((Mathf.Min(p1.z, p2.z) - reach - originZ) / spacing));
                    int r1 = Math.Min(rows - 1, Mathf.CeilToInt((Mathf.Max(p1.z, p2.z) + reach - originZ) / spacing));
                    UnityEngine.Vector2 seg = new(p2.x - p1.x, p2.z - p1.z);
                    // The floor keeps a zero-length segment from dividing by zero; t then comes
                    // out 0 and the test measures from p1.
                    float segSq = Mathf.Max(seg.sqrMagnitude, 1e-6f);
                    for (int r = r0; r <= r1; r++)
                        for (int c = c0; c <= c1; c++)
                        {
                            UnityEngine.Vector2 toward = new(originX + c * spacing - p1.x,
                                originZ + r * spacing - p1.z);
                            // t is where the grid point projects onto the segment, clamped to its
                            // ends.
                            float t = Mathf.Clamp01(UnityEngine.Vector2.Dot(toward, seg) / segSq);
                            // Skips points further than reach from the segment.
                            if ((seg * t - toward).sqrMagnitude > reach * reach) continue;
                            int i2 = r * columns + c;
                            // Road height at the projected point.
                            float dip = Mathf.Lerp(p1.y, p2.y, t);
                            // Ground more than 0.5 above the road is left alone. With the road at
                            // 9.8, ground at 10 becomes min(10, 9.8) − 0.3 = 9.5, while ground at
                            // 11 is kept.
                            if (source[i2] - dip > 0.5f) continue;
                            // Taking the minimum lets overlapping roads only push a cell lower.
                            heights[i2] = Mathf.Min(heights[i2],
                                Mathf.Min(source[i2], dip) - 0.3f);
                        }
                }
        }
    }

    // ---------------------------------------------------------------- boundary

    private static void BuildBoundary(ArenaData arena, Transform parent, Material material,
        List<Object> owned)
    {
        MeshData body = new(1, false, false);
        HeightField terrain = arena.Terrain;
        // Without sea the water line is negative infinity, so no sample counts as wet.
        float water = Sea.In(arena) ? -arena.BaseElevation * arena.WorldScale : float.NegativeInfinity;
        // Corners run around the arena's rectangle, and each pair of neighbours is one side of the
        // wall.
        Vector2[] corners =
        {
            new(arena.MinX, arena.MinZ), new(arena.MaxX, arena.MinZ),
            new(arena.MaxX, arena.MaxZ), new(arena.MinX, arena.MaxZ),
        };
        for (int side = 0; side < 4; side++)
        {
            Vector2 from = corners[side], to = corners[(side + 1) % 4];
            // One module per terrain cell of length, rounded up, so every side has at least one
            // step when its length is positive.
            int modules = Mathf.CeilToInt(Vector2.Distance(from, to) / terrain.CellSize);
            List<Vector3> plank = new();
            // One wall height for the whole side.
            float height = TallEnough(arena, from, to, 5f);
            float step = Vector2.Distance(from, to) / modules;
            // Distances along the side of every module whose ground lies below the water line.
            List<float> wet = new();
            for (int module = 0; module <= modules; module++)
            {
                Vector2 m = Vector2.Lerp(from, to, (float)module / modules);
                if (terrain.Sample(m.x, m.y) < water) wet.Add(module * step);
            }
            Func<Vector3, Vector3, float> rise = null;
            if (wet.Count > 0)
            {
                // Near the water the wall drops towards rail height.
                rise = (p, _) =>
                {
                    // Distance of the point from the side's start, measured along the wall.
                    float along = Vector2.Distance(from, new Vector2(p.x, p.z));
                    float across = wet.Min(w => Mathf.Abs(w - along));
                    // Within ShoreRail of a wet module the value is height − ShoreRailHeight. It
                    // eases to 0 once the point is ShoreRamp further away.
                    return (height - ShoreRailHeight) * (1
                        - Mathf.SmoothStep(0f, 1f, (across - ShoreRail) / ShoreRamp));
                };
            }
            for (int module = 0; module <= modules; module++)
            {
                Vector2 at = Vector2.Lerp(from, to, (float)module / modules);
                float surface = terrain.Sample(at.x, at.y);
                // Dry modules extend the current run. A wet one ends it, so the wall has a gap
                // wherever the ground is under water.
                if (surface >= water) { plank.Add(new Vector3(at.x, surface, at.y)); continue; }
                // A run needs at least two points to form a stretch of wall.
                if (plank.Count > 1) Slab(body, plank, -1.5f, 0f, -6f, height, 0f, 0f, rise, false);
                plank.Clear();
            }
            // Closes the run still open at the side's far corner.
            if (plank.Count > 1) Slab(body, plank, -1.5f, 0f, -6f, height, 0f, 0f, rise, false);
        }
        Spawn("Arena boundary", parent, body, new[] { material }, true, false, null);
    }

    // ------------------------------------------------------------- ground cover

    /// <summary>Per-city boundary models along property fronts, with their shares.</summary>
    private static (string Model, float Share)[] Boundaries(City city) => city switch
    {
        City.SanFrancisco => new[]
        {
            ("Hedge", 0.35f), ("GardenWall", 0.3f), ("PicketFence", 0.2f),
            ("Railing", 0.15f),
        },
        City.London => new[]
        {
            ("RailingWall", 0.55f), ("Railing", 0.25f), ("Hedge", 0.2f),
        },
        City.Paris => new[]
        {
            ("RailingWall", 0.4f), ("Hedge", 0.4f), ("Railing", 0.2f),
        },
        City.Istanbul => new[]
        {
            ("GardenWall", 0.5f), ("Hedge", 0.3f), ("RailingWall", 0.2f),
        },
        _ => new[] { ("Hedge", 0.5f), ("GardenWall", 0.5f) },
    };

    /// <summary>Which breakable kind a boundary model is.</summary>
    private static Breakables.Kind BoundaryKind(string model) => model switch
    {
        "Hedge" => Breakables.Kind.Hedge,
        "GardenWall" or "RailingWall" => Breakables.Kind.Wall,
        _ => Breakables.Kind.Railing,
    };

    /// <summary>How far a boundary module sits in from its seed line toward the property,
    /// by model.</summary>
    private static float BoundaryInset(string model) => model switch
        {
            "Hedge" => 0.42f, "Railing" => 0.17f, "PicketFence" => 0.08f,
            _ => 0.24f,
        };

    /// <summary>Ground pieces (garden boundaries, shrubs, parking pieces) and parked cars
    /// along <paramref name="arena"/>'s streets, clear of the <paramref name="standing"/>
    /// spots and of the roadway.</summary>
    public static (List<GroundPiece> Pieces, List<ParkedCar> Cars) GroundSpots(ArenaData arena,
        GroundCover cover, float sidewalk, IEnumerable<Vector3> standing,
        City city, int carModels, int paints)
    {
        List<GroundPiece> pieces = new();
        Dictionary<(int, int), List<Vector3>> taken = new();
        // Spots given by the caller block ground pieces in the same way that placed pieces do.
        foreach (Vector3 point in standing) Take(taken, point);
        Random random = new(6151);
        Gardens(arena, cover, sidewalk, city, taken, random, pieces);
        ParkPieces(arena, cover, taken, random, pieces);
        List<ParkedCar> cars = new();
        CarParks(arena, cover, taken, random, carModels, paints, pieces, cars);
        // Cars get a wider roadway margin (1.0) than small pieces (0.3). Pieces removed here stay
        // in the taken grid.
        pieces.RemoveAll(piece => InRoadway(arena, piece.Position, 0.3f));
        cars.RemoveAll(car => InRoadway(arena, car.Position, 1.0f));
        return (pieces, cars);
    }

    /// <summary>Bucket a taken position at 4 m.</summary>
    private static void Take(Dictionary<(int, int), List<Vector3>> taken, Vector3 point)
    {
        (int X, int Z) key = (Mathf.FloorToInt(point.x / 4f), Mathf.FloorToInt(point.z / 4f));
        // Creates the bucket on first use.
        if (!taken.TryGetValue(key, out List<Vector3> bucket))
            taken[key] = bucket = new List<Vector3>();
        bucket.Add(point);
    }

    /// <summary>Whether any taken spot lies within <paramref name="room"/> of the
    /// segment from <paramref name="a"/> to <paramref name="b"/>.</summary>
    private static bool Crowded(Dictionary<(int, int), List<Vector3>> taken,
        Vector3 a, Vector3 b, float room)
    {
        // Cell range of the segment's bounding box padded by room. Points in any other cell cannot
        // be that close.
        int column0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - room) / 4f);
        int column1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + room) / 4f);
        int row0 = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - room) / 4f);
        int row1 = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + room) / 4f);
        Vector3 along = Flat(b - a);
        // The floor makes a single point (a equal to b) usable: t is then 0 and the test measures
        // distance from a.
        float lengthSq = Mathf.Max(along.sqrMagnitude, 1e-6f);
        for (int column = column0; column <= column1; column++)
            for (int row = row0; row <= row1; row++)
                if (taken.TryGetValue(
                        (column, row), out List<Vector3> spots))
                    foreach (Vector3 spot in spots)
                    {
                        // Nearest point on the segment to the spot, with t clamped to its ends.
                        float t = Mathf.Clamp01(Vector3.Dot(Flat(spot - a), along) / lengthSq);
                        // A spot exactly room away does not count as crowded.
                        if (Flat(a + along * t - spot).sqrMagnitude < room * room) return true;
                    }
        return false;
    }

    /// <summary>The point set onto the terrain's height.</summary>
    private static Vector3 Grounded(ArenaData arena, Vector3 point) =>
        new(point.x, arena.Terrain.Sample(point.x, point.z), point.z);

    /// <summary>
    /// Boundary modules and shrubs along both sides of every street, wherever
    /// <see cref="Front"/> finds a garden strip in front of a building. A model is kept
    /// for a run of modules; runs pick a new model when the strip breaks.
    /// </summary>
    private static void Gardens(ArenaData arena, GroundCover cover, float sidewalk, City city,
        Dictionary<(int, int), List<Vector3>> taken,
        Random random, List<GroundPiece> pieces)
    {
        (string Model, float Share)[] boundaries = Boundaries(city);
        // Draws a value in [0, 1) from the shared stream.
        float Roll() => (float)random.NextDouble();

        // Each street surface is handled on both of its sides in turn.
        foreach (StreetSurface surface in StreetSurfaces(arena))
        {
            List<Vector3> path = surface.Path;
            float half = surface.Road.Width / 2f;
            foreach (int side in new[] { -1, 1 })
            {
                // Keep only seeds that still move forward along the street.
                List<Vector3> sideSeeds = new(path.Count);
                List<Vector3> sideNormals = new(path.Count);
                for (int i = 0; i < path.Count; i++)
                {
                    // Seeds sit just past the sidewalk, 0.05 beyond its outer edge.
                    Vector3 toward = Side(path, i);
                    Vector3 seed = path[i] + toward
                        * (side * (half + sidewalk + 0.05f));
                    // Drops any seed that does not move at least 0.05 forward along the street
                    // from the last kept seed, such as where an inner corner folds the offset line
                    // back.
                    if (sideSeeds.Count > 0
                        && Vector3.Dot(Flat(seed - sideSeeds[sideSeeds.Count - 1]),
                            Heading(path, i)) < 0.05f) continue;
                    sideSeeds.Add(seed);
                    sideNormals.Add(Flat(toward).normalized * side);
                }
                // Length of the seed line, used to lay modules from 2 in from one end to 2 in from
                // the other.
                float total = 0f;
                for (int i = 0; i + 1 < sideSeeds.Count; i++)
                    total += Flat(sideSeeds[i + 1] - sideSeeds[i]).magnitude;
                string model = null;
                int run = 0;
                int gate = 0;
                // Modules are BoundaryModule long and placed end to end; any part shorter than a
                // full module at the end is left empty.
                for (float along = 2f; along + BoundaryModule <= total - 2f; along += BoundaryModule)
                {
                    (Vector3 start, int index) = Along(sideSeeds, along);
                    Vector3 end = Along(sideSeeds, along + BoundaryModule).Item1;
                    Vector3 middle = (start + end) / 2f;
                    Vector3 normal = sideNormals[index];
                    // The normal taken is that of the seed where the module starts.
                    int depth = Front(cover, start, end, normal);
                    // No garden ends the run. A shallow garden only counts in London.
                    if (depth == 0 || (depth == 1 && city != City.London))
                    { model = null; continue; }
                    // A new run: pick its model and which module in three is left open.
                    if (run == 0 || model == null)
                    {
                        run = 0;
                        gate = random.Next(3);
                        // A shallow strip always gets a railing. Otherwise 35% of runs get the
                        // empty model, meaning no boundary but still shrubs, and the rest take a
                        // model by city share.
                        model = depth == 1 ? "Railing"
                            : Roll() < 0.35f ? ""
                            : Pick(boundaries, Roll());
                    }
                    run++;
                    // Shrubs only go into deep gardens, and they are tried before any boundary
                    // checks.
                    if (depth == 2)
                        Shrubs(arena, cover, middle, normal,
                            Flat(end - start).normalized,
                            taken, random, pieces);
                    if (model.Length == 0) continue;
                    // In deep gardens, the module whose run count matches gate modulo 3 is left
                    // open, so one module in three stays open.
                    if (run % 3 == gate && depth == 2) continue;
                    // Walls also leave out about half of their modules at random.
                    if (BoundaryKind(model) == Breakables.Kind.Wall && Roll() < 0.5f) continue;
                    float inset = BoundaryInset(model);
                    Vector3 from = start + normal * inset;
                    Vector3 to = end + normal * inset;
                    // Checks the whole inset module line against taken spots, with 1.4 of
                    // clearance.
                    if (Crowded(taken, from, to, 1.4f)) continue;
                    Vector3 low = Grounded(arena, from);
                    Vector3 high = Grounded(arena, to);
                    Vector3 centre = Grounded(arena, (from + to) / 2f);
                    Vector3 facing = -normal;
                    Vector3 right = Vector3.Cross(Vector3.up, facing);
                    // The climb across the module, signed by whether it runs toward right, turned
                    // into an angle in degrees.
                    float tilt = Mathf.Atan2(Vector3.Dot(Flat(to - from), right) >= 0f
                        ? high.y - low.y : low.y - high.y, BoundaryModule) * Mathf.Rad2Deg;
                    // Modules on slopes steeper than SquareEaves are skipped and not tilted to
                    // fit.
                    if (Mathf.Abs(tilt) > SquareEaves) continue;
                    pieces.Add(new GroundPiece(model, centre, facing, BoundaryKind(model), tilt));
                    // Only the module centre is reserved, so later pieces are checked against that
                    // one point.
                    Take(taken, centre);
                }
            }
        }
    }

    /// <summary>0 where the strip just outside <paramref name="a"/>–<paramref name="b"/>
    /// is no garden in front of a building (street, green, parking or hard cover, or a gap
    /// out of range), 1 where the gap is shallower than <see cref="GardenGap"/>, else 2.</summary>
    private static int Front(GroundCover cover, Vector3 a, Vector3 b, Vector3 outside)
    {
        // Starts at deep. Any sample shallower than GardenGap lowers it to 1, and any failed
        // sample returns 0 at once.
        int depth = 2;
        foreach (float t in new[] { 0f, 0.5f, 1f })
        {
            // Each of the three samples (start, middle, end) is taken 0.3 past the line on the
            // outside.
            Vector3 point = Vector3.Lerp(a, b, t) + outside * 0.3f;
            float road = cover.Sample(cover.Street, point.x, point.z);
            float building = cover.Sample(cover.Building, point.x, point.z);
            // Outside the street-distance band, too far from a building, or inside green, parking
            // or hard cover, the strip is no garden.
            if (road < -0.1f || road > 1.2f || building < 0.9f
                || cover.Sample(cover.Green, point.x, point.z) > -0.5f
                || cover.Sample(cover.Parking, point.x, point.z) > -0.5f
                || cover.Sample(cover.Hard, point.x, point.z) > -0.5f) return 0;
            float deep = cover.Sample(cover.Gap, point.x, point.z);
            // Gaps under 1.6 or at or above GardenDeep do not count.
            if (deep >= GardenDeep || deep < 1.6f) return 0;
            if (deep < GardenGap) depth = 1;
        }
        return depth;
    }

    /// <summary>Up to two shrubs in the garden strip: one near the building, one near the
    /// street, each kept clear of taken spots.</summary>
    private static void Shrubs(ArenaData arena, GroundCover cover, Vector3 middle,
        Vector3 outside, Vector3 along, Dictionary<(int, int), List<Vector3>> taken,
        Random random, List<GroundPiece> pieces)
    {
        float next() => (float)random.NextDouble();
        Vector3 start = middle + outside * 0.3f;
        // Building-field value just past the seed line, plus 0.3. It sets the first bush's inset,
        // 0.85 less.
        float landing = cover.Sample(cover.Building, start.x, start.z) + 0.3f;
        for (int bush = 0; bush < 2; bush++)
        {
            // The first bush comes 40% of the time and the second 12%. A skipped bush takes no
            // further draws.
            if (next() > (bush == 0 ? 0.4f : 0.12f)) continue;
            float inset = bush == 0 ? landing - 0.85f : 1.2f;
            // Each bush is moved up to 1.2 either way along the street.
            Vector3 spot = middle + outside * inset + along * ((next() - 0.5f) * 2.4f);
            float there = cover.Sample(cover.Building, spot.x, spot.z);
            float would = cover.Sample(cover.Street, spot.x, spot.z);
            // A bush must stand at least 0.45 by the building field and 0.8 by the street field.
            // The near-building bush is also dropped past 1.6.
            if (there < 0.45f || would < 0.8f) continue;
            if (bush == 0 && there > 1.6f) continue;
            if (Crowded(taken, spot, spot, 0.9f)) continue;
            // Models split 65 to 35, and each bush gets a random facing around the vertical axis.
            string model = next() < 0.65f ? "ShrubRound" : "ShrubFlower";                Vector3 facing = Quaternion.Euler(0f, next() * 360f, 0f) * Vector3.forward;
                    pieces.Add(new(model, Grounded(arena, spot), facing, Breakables.Kind.Shrub, 0f));
            // Reserving each bush keeps later pieces at least 0.9 away from it.
            Take(taken, spot);
        }
    }
}
}
