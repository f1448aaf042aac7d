/*
 * Places street dressing and entrances for an arena's buildings: awnings and signs along shop
 * walls, motifs on flat roofs, one door cell per street wall, stair flights under raised sills,
 * and the piers, lintels and thresholds built into a part. Doors is the one source of door cells;
 * DressingSpots, DoorsOf, StairSpots and DoorSill build on it, and Entrances reads the same cells
 * from part.Doors. StreetFloors samples the land once per cell, so awnings, sills and door blocks
 * sit on the same floor heights. EraOf computes each arena's eras once and caches them under a
 * lock.
 */
using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Returns awnings (variant is the building's tier 0–2, width a quarter of the awning
        /// width), signs (variant 3–5, width 1) and roof motifs (variant 6 or 7, width 1). Each
        /// building draws from its own Random, seeded from its identity, so its rolls do not depend
        /// on the buildings before it.
        /// </summary>
        public static List<(Vector3 position, Vector3 facing, int variant, float width)> DressingSpots(ArenaData arena, float sidewalk, bool crowns, FacadeStyle style = null)
        {
            var props = new List<(Vector3 position, Vector3 facing, int variant, float width)>();
            var streets = new SegmentGrid(arena.Roads, 32);
            var city = CityOf(arena);
            var podiums = Podiums(arena);
            for (int index = 0; index < arena.Buildings.Count; index++)
            {
                var building = arena.Buildings[index];
                // A zero seed falls back to index * 7919, the same rule Doors uses; index 3 gives
                // 23757.
                int identity = building.Seed != 0 ? building.Seed : index * 7919;
                var rng = new System.Random(identity ^ 1540483477);
                var outline = building.Footprint;
                // Only kinds Storefronts accepts, rising more than 5.2 above their base and not
                // standing on a podium, get shopfront dressing.
                if (Storefronts(building.Kind) && building.Top - building.Base > 5.2f && podiums[index] < 0)
                {
                    // chance is the awning odds per cell and signs the sign odds per seam between
                    // cells.
                    float chance = building.Kind == BuildingKind.Commercial ? 0.55f : building.Kind == BuildingKind.Residential ? 0.35f : 0.12f;
                    float signs = building.Kind == BuildingKind.Commercial ? 0.30f : 0.12f;
                    // Drawn once per building, so every awning on it shares one tier.
                    int tier = rng.Next(3);
                    for (int i = 0; i < outline.Count; i++)
                    {
                        // Only walls StreetWall reports as facing a street go on; it also gives
                        // the wall's start, direction, outward normal and length.
                        if (!StreetWall(building, i, streets, sidewalk, out var start, out var along, out var outward, out var length))
                            continue;
                        // Renewed frontage in a designed district (the shopfront already in
                        // place): no awning or sign stacked over it.
                        if (sidewalk >= 2.2f && Renovated(building, identity, i, length))
                            continue;
                        // With a style, only shopfront walls are dressed, and the projection plane
                        // and the door cell (run) are looked up so awnings avoid the door and
                        // signs avoid the plane; without a style run stays -1.
                        var facade = style == null ? default : FacadeOf(arena, index, style, city);
                        if (style != null && facade.Ground != Shopfronts)
                            continue;
                        var plane = style != null && facade.Ground == Shopfronts
                            ? ProjectionOf(arena, index, i, facade, city, streets, sidewalk) : null;
                        int run = style != null && facade.Ground == Shopfronts
                                ? (Doors(arena, index, facade, streets, sidewalk)?[i] ?? -1) : -1;
                        var measured = style != null ? facade
                                   : FacadeOf(building, identity, DefaultStyle, City.Other, Era.City);
                        // Cell count and width follow the same shop or bay rule the facade uses,
                        // so props land on its cells.
                        int cells = StreetCells(measured, length);
                        float cellWidth = StreetCell(measured, length);
                        var floors = StreetFloors(arena.Terrain, new(start.x, start.z), new(start.x + along.x * length, start.z + along.z * length),
                            building.Base, measured);
                        // How far the shop floor at a place on the wall stands above the base: the
                        // land there, on a seam the higher of the cells either side, never below
                        // the base.
                        float StorefrontRise(Vector3 at, float offset, bool between)
                        {
                            float land = arena.Terrain.Sample(at.x, at.z);
                            if (between)
                                foreach (int side in new[] { -1, 1 })
                                {
                                    var beside = at + along * (side * Facade.ShopCell / 2f);
                                    land = Mathf.Max(land, arena.Terrain.Sample(beside.x, beside.z));
                                }
                            return Mathf.Max(0f, land - building.Base);
                        }
                        for (int shop = 0; shop < cells; shop++)
                        {
                            // Centre of the cell: with Pier 0.5 and width 4, cell 1 sits at 0.5 +
                            // 1.5 × 4 = 6.5 along the wall.
                            float offset = measured.Pier + (shop + 0.5f) * cellWidth;
                            var point = start + along * offset;
                            // The street-level test lifts the point to the land above the base,
                            // before the rise is added on the next line.
                            bool ground = AtStreetLevel(streets, point + Vector3.up * Mathf.Max(0, arena.Terrain.Sample(point.x, point.z) - building.Base), outward, sidewalk);
                            point.y += StorefrontRise(point, offset, false);
                            // The awning roll is taken first on every cell, so the number of draws
                            // does not depend on ground or the door cell.
                            if (rng.NextSingle() < chance && ground && shop != run)
                            {
                                // Capped at 85% of the cell and 4.8: a 5-wide cell gives 4.25,
                                // stored as 1.0625.
                                float width = Mathf.Min(cellWidth * 0.85f, 4.8f);
                                // Hung StoreHeight − 0.95 − AwningRise above the cell floor and
                                // 0.02 off the wall face.
                                props.Add((point + outward * 0.02f + Vector3.up * (measured.StoreHeight - 0.95f - AwningRise),
                                           outward, tier, width / 4));
                            }
                            // Signs go only on the seam after a cell, never after the last one,
                            // and only at street level; the last cell takes no sign roll.
                            if (shop + 1 >= cells || !(rng.NextSingle() < signs) || !ground)
                                continue;
                            float lintel = measured.Pier + (shop + 1) * cellWidth;
                            // The sign stands on the seam, on the higher floor of its two cells,
                            // StoreHeight + 0.3 up, with curve 3–5.
                            var sign = start + along * lintel; sign.y += StorefrontRise(sign, lintel, true); int curve = 3 + rng.Next(3); float rise = measured.StoreHeight + 0.3f;
                            // The height handed to SignCrosses is measured from the base and
                            // includes 2.4 above the sign's foot; a crossing drops the sign.
                            if (SignCrosses(plane, facade, length, lintel, sign.y - building.Base + rise + 2.4f))
                                continue;
                            props.Add((sign + outward * 0.02f + Vector3.up * rise, outward, curve, 1));
                        }
                    }
                }
                // Rooftop pass: houses, civic, religious and shelter kinds are left out, as are
                // buildings Carries reports.
                if (building.Kind is not (BuildingKind.House or BuildingKind.Civic or BuildingKind.Religious or BuildingKind.Shelter)
                    && !Carries(arena, index))
                {
                    var roof = PlanRoof(arena, index, city, crowns);
                    // A planned roof of any style but parapet ends this building's rooftop pass.
                    if (roof != null && roof.Style != RoofStyle.Parapet)
                        continue;
                    var span = Setback(arena, index) ?? outline;
                    float plot = Area(span), height = building.Top - building.Base;
                    // Too small a plot, or with crowns a building at least 30 tall on at least
                    // 150, gets no motifs.
                    if (plot < PlateReach || crowns && height >= 30 && plot >= 150)
                        continue;
                    var occupied = new List<(Vector2 centre, float reach)>();
                    // Each rooftop box reserves a circle from the midpoint of corners 0 and 2 with
                    // half its longer side plus 0.3; a 2 × 4 box reserves radius 2.3.
                    foreach (var (corners, _) in RooftopBoxes(span, identity, building.Kind))
                        occupied.Add((new Vector2((corners[0].X + corners[2].X) / 2, (corners[0].Z + corners[2].Z) / 2),
                            Mathf.Max(corners[2].X - corners[0].X, corners[2].Z - corners[0].Z) / 2 + 0.3f)); // leave the boxes their room
                    // Bounding box of the roof outline, the range for random candidate centres.
                    float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                    foreach (var p in span) { x0 = Mathf.Min(x0, p.X); x1 = Mathf.Max(x1, p.X); z0 = Mathf.Min(z0, p.Z); z1 = Mathf.Max(z1, p.Z); }
                    // Direction of the first edge; motifs face it turned by a random multiple of
                    // 90°.
                    var along = new Vector3(span[1].X - span[0].X, 0, span[1].Z - span[0].Z).normalized;
                    bool residential = building.Kind == BuildingKind.Residential;
                    // No small motifs under Fabric or on a failed roll (residential passes 20%,
                    // others 70%). Residential gets 1; others 1, plus 1 above 300 and 1 above
                    // LargestOld, so a 320 plot below LargestOld gets 2.
                    int capped = plot < Fabric || rng.NextSingle() > (residential ? 0.2f : 0.7f) ? 0
                               : residential ? 1 : 1 + (plot > 300 ? 1 : 0) + (plot > LargestOld ? 1 : 0);
                    var motifs = new List<(int model, float reach)>();
                    for (int i = 0; i < capped; i++) motifs.Add((6, 1.05f));
                    // A larger motif (model 7, reach 2.2) comes at 15% on plots of at least 250
                    // and buildings at least 14 tall.
                    if (plot >= 250 && height >= 14 && rng.NextSingle() < 0.15f) motifs.Add((7, 2.2f));
                    foreach (var motif in motifs)
                    {
                        // Up to eight tries: the centre and eight points at 45° on a ring of reach
                        // + 0.4 must lie inside, and the circle must not overlap a taken one; a
                        // motif that never fits is dropped.
                        for (int attempt = 0; attempt < 8; attempt++)
                        {
                            var c = new Vector2(Mathf.Lerp(x0, x1, rng.NextSingle()), Mathf.Lerp(z0, z1, rng.NextSingle()));
                            bool fits = Inside(span, new(c.x, c.y));
                            for (int ring = 0; ring < 8 && fits; ring++)
                            {
                                var t = ring * Mathf.PI / 4;
                                fits = Inside(span, new(c.x + Mathf.Cos(t) * (motif.reach + 0.4f), c.y + Mathf.Sin(t) * (motif.reach + 0.4f)));
                            }
                            if (!fits || occupied.Exists(t => (t.centre - c).magnitude < t.reach + motif.reach)) continue;
                            occupied.Add((c, motif.reach));
                            props.Add((new Vector3(c.x, building.Top, c.y),
                                Quaternion.Euler(0, 90 * rng.Next(4), 0) * along, motif.model, 1));
                            break;
                        }
                    }
                }
            }
            return props;
        }

        /// <summary>
        /// Picks a city-specific pair from kind and a roll from Hash(identity, 5303); Limestone
        /// identities always get (1, 0). A London housing roll of 0.5 gives (3, 1); rows matters
        /// only for San Francisco, where more than 4 gives (0, trim).
        /// </summary>
        static (int, int) Dress(ArenaBuilding building, int identity, City city, int rows, Era era = Era.City)
        {
            if (Limestone.Contains(identity))
                return (1, 0);
            var kind = building.Kind;
            bool housing = kind == BuildingKind.Residential || kind == BuildingKind.House;
            int trim = kind == BuildingKind.House ? 1 : 0;
            float roll = Hash(identity, 5303);
            switch (city)
            {
                case City.Paris:
                    return ((housing || kind == BuildingKind.Commercial) && roll < 0.85f ? 1 : 0, trim);
                case City.London:
                    if (!housing)
                        return (0, 0);
                    return (roll < 0.45f ? 2 : roll < 0.9f ? 3 : 0, 1);
                case City.SanFrancisco:
                    if (!housing || rows > 4 || roll >= 0.75f)
                        return (0, trim);
                    return (4, 2);
                case City.Istanbul:
                    if (era == Era.Masonry)
                    {
                        bool plastered = kind == BuildingKind.Commercial ? false
                                       : kind == BuildingKind.House ? true
                                       : Hash(identity, 5333) < 0.15f;
                        return (roll < 0.3f ? 7 : 8, plastered ? 1 : 0);
                    }
                    if (era == Era.Postwar)
                        return (9, trim);
                    if (!housing)
                        return (0, 0);
                    return (roll < 0.65f ? 5 : roll < 0.85f ? 6 : 0, trim);
                default:
                    return (0, 0);
            }
        }

        /// <summary>
        /// False only for shopfront ground on a kind other than residential or commercial.
        /// </summary>
        static bool DrawnStreet(ArenaBuilding building, Facade facade)
        {
            return facade.Ground != Shopfronts
                || building.Kind == BuildingKind.Residential
                || building.Kind == BuildingKind.Commercial;
        }

        /// <summary>
        /// Shop counting for shopfront ground, bay counting otherwise; StreetCell uses the same
        /// choice, so count and width always match.
        /// </summary>
        public static int StreetCells(Facade facade, float length)
        {
            return facade.Ground != Shopfronts ? facade.Bays(length) : facade.Shops(length);
        }

        public static float StreetCell(Facade facade, float length)
        {
            return facade.Ground != Shopfronts ? facade.BayWidth(length) : facade.ShopWidth(length);
        }

        /// <summary>
        /// Returns null when the wall is no longer than 2 × Pier + 0.5. Otherwise each cell's floor
        /// is the highest land above foot across pieces + 1 points spaced from the cell's start to
        /// its end, never below zero.
        /// </summary>
        public static float[] StreetFloors(HeightField terrain, Vector2 a, Vector2 b, float foot, Facade facade)
        {
            float length = (b - a).magnitude;
            if (length <= 2 * facade.Pier + 0.5f)
                return null;
            float cell = StreetCell(facade, length);
            var floors = new float[StreetCells(facade, length)];
            int pieces = 4 * CellPieces(cell);
            for (int i = 0; i < floors.Length; i++)
            {
                float floor = 0;
                for (int j = 0; j <= pieces; j++)
                {
                    var p = Vector2.Lerp(a, b, (facade.Pier + (i + (float)j / pieces) * cell) / length);
                    floor = Mathf.Max(floor, terrain.Sample(p.x, p.y) - foot);
                }
                floors[i] = floor;
            }
            return floors;
        }

        /// <summary>
        /// x maps to a cell count from Pier; 2.4 cells in reads cell 2, while with between it
        /// rounds to seam 2 and takes the higher of cells 1 and 2. Indices are clamped to the array
        /// ends.
        /// </summary>
        static float StreetFloor(float[] floors, Facade facade, float length, float x, bool between = false)
        {
            float cell = (x - facade.Pier) / StreetCell(facade, length);
            if (!between)
                return floors[Mathf.Clamp(Mathf.FloorToInt(cell), 0, floors.Length - 1)];
            int seam = Mathf.RoundToInt(cell);
            return Mathf.Max(floors[Mathf.Clamp(seam - 1, 0, floors.Length - 1)], floors[Mathf.Clamp(seam, 0, floors.Length - 1)]);
        }

        /// <summary>
        /// Lists (building index, wall, door cell, facade) for every wall holding a door; shelters
        /// are skipped.
        /// </summary>
        public static List<(int, int, int, Facade)> DoorsOf(ArenaData arena, City city, FacadeStyle style, float sidewalk)
        {
            var doorsOf = new List<(int, int, int, Facade)>();
            var streets = new SegmentGrid(arena.Roads, 32);
            for (int index = 0; index < arena.Buildings.Count; index++)
            {
                if (arena.Buildings[index].Kind == BuildingKind.Shelter)
                    continue;
                var facade = FacadeOf(arena, index, style, city);
                var doors = Doors(arena, index, facade, streets, sidewalk);
                if (doors == null)
                    continue;
                for (int wall = 0; wall < doors.Length; wall++)
                {
                    if (doors[wall] >= 0)
                        doorsOf.Add((index, wall, doors[wall], facade));
                }
            }
            return doorsOf;
        }

        /// <summary>
        /// Null for blank facades, religious or industrial kinds, shopfronts DrawnStreet rejects
        /// and podium buildings. Walls default to -1; street walls not shared with a neighbour get
        /// a door from CatchDrop length, and the longest of them gets one regardless, so a building
        /// with any such wall of positive length has a door.
        /// </summary>
        static int[] Doors(ArenaData arena, int index, Facade facade, SegmentGrid streets, float sidewalk)
        {
            var building = arena.Buildings[index];
            if (facade.Blank || building.Kind == BuildingKind.Religious || building.Kind == BuildingKind.Industrial
                || !DrawnStreet(building, facade) || Podiums(arena)[index] >= 0)
                return null;
            int identity = building.Seed != 0 ? building.Seed : index * 7919;
            var shared = PartyWalls(arena)[index];
            var doors = new int[building.Footprint.Count];
            int longest = -1;
            float longestLength = 0;
            for (int wall = 0; wall < doors.Length; wall++)
            {
                doors[wall] = -1;
                if (shared[wall] || !StreetWall(building, wall, streets, sidewalk, out _, out _, out _, out var length))
                    continue;
                if (length >= CatchDrop)
                    doors[wall] = DoorCell(facade, length, identity, wall);
                if (length > longestLength)
                {
                    longestLength = length;
                    longest = wall;
                }
            }
            if (longest >= 0 && doors[longest] < 0)
                doors[longest] = DoorCell(facade, longestLength, identity, longest);
            return doors;
        }

        /// <summary>
        /// The roll is fixed per building and wall through Hash(identity, 6007 + wall). Shops take
        /// a cell in the 30–70% range (5 shops, roll 0.5 → 2); garages take the first bay unless
        /// the roll is at least 0.5 and the bay count is odd; other ground takes the first or last
        /// bay.
        /// </summary>
        static int DoorCell(Facade facade, float length, int identity, int wall)
        {
            float roll = Hash(identity, 6007 + wall);
            if (facade.Ground == Shopfronts)
            {
                int shops = facade.Shops(length);
                return Mathf.Clamp(Mathf.FloorToInt(shops * (0.3f + 0.4f * roll)), 0, shops - 1);
            }
            int bays = facade.Bays(length);
            if (facade.Ground == Garages)
                return roll < 0.5f || (bays - 1) % 2 == 1 ? 0 : bays - 1;
            return roll < 0.5f ? 0 : bays - 1;
        }

        /// <summary>
        /// Door width, height and jamb margin by material; material 1 takes 62% of a shop width,
        /// capped at 2.6.
        /// </summary>
        static (float width, float height, float jamb) DoorSize(Facade facade, float length)
        {
            switch (facade.Material)
            {
                case 1:
                    return (Mathf.Min(facade.ShopWidth(length) * 0.62f, 2.6f), 3.4f, 0);
                case 2:
                case 3:
                    return (1.2f, 2.45f, 0.5f);
                case 4:
                    return (1, 2.3f, 0.35f);
                case 7:
                case 8:
                    return (1.6f, 3, 0.6f);
                default:
                    return (1.5f, 2.45f, 0.5f);
            }
        }

        /// <summary>
        /// Below 0.33 no stairs; otherwise about one step per 0.18 less one, held to 1–6: a rise of
        /// 0.9 gives 4 steps.
        /// </summary>
        public static int StairSteps(float rise)
        {
            return rise < 0.33f ? 0 : Mathf.Clamp(Mathf.RoundToInt(rise / 0.18f) - 1, 1, 6);
        }

        /// <summary>
        /// 0.45 plus 0.28 per step: 4 steps run 1.57 deep.
        /// </summary>
        public static float StairDepth(int steps)
        {
            return 0.45f + steps * 0.28f;
        }

        /// <summary>
        /// The step count is parsed from the model name after "Stairs", as StairSpots writes it;
        /// the middle sits half the depth out and (steps + 1) × 0.18 below the sill.
        /// </summary>
        public static Vector3 StairMiddle(CityProp flight)
        {
            int steps = int.Parse(flight.Model.Substring("Stairs".Length));
            return flight.Position + flight.Facing * (StairDepth(steps) / 2) + Vector3.down * ((steps + 1) * 0.18f);
        }

        /// <summary>
        /// Points from 0.7 every 1.2 while below depth + 0.5, pulled in to depth − 0.3: a 1.57
        /// flight gives 0.7 and 1.27.
        /// </summary>
        public static IEnumerable<Vector3> StairFootprint(CityProp flight)
        {
            float depth = StairDepth(int.Parse(flight.Model.Substring("Stairs".Length)));
            for (float d = 0.7f; d < depth + 0.5f; d += 1.2f)
                yield return flight.Position + flight.Facing * Mathf.Min(d, depth - 0.3f);
        }

        /// <summary>
        /// at is the door cell's centre; sill is 0.15 over the cell floor, or over the land held to
        /// the base when the wall is too short for StreetFloors; depth is the lowest ground at the
        /// centre and 1.08 either side.
        /// </summary>
        static (float at, float sill, float depth) DoorSill(ArenaData arena, ArenaBuilding building, Facade facade, Vector2 a, Vector2 b, int door)
        {
            float length = (b - a).magnitude;
            var along = (b - a) / length;
            float Ground(float x)
            {
                return Mathf.Max(building.Base, arena.Terrain.Sample(a.x + along.x * x, a.y + along.y * x));
            }
            float at = facade.Pier + (door + 0.5f) * StreetCell(facade, length);
            var floors = StreetFloors(arena.Terrain, a, b, building.Base, facade);
            float floor = floors != null ? building.Base + StreetFloor(floors, facade, length, at) : Ground(at);
            return (at, floor + 0.15f, Mathf.Min(Ground(at - 1.08f), Ground(at), Ground(at + 1.08f)));
        }

        /// <summary>
        /// Shelters, setback buildings and material 1 get no stairs; a flight goes wherever the
        /// sill stands high enough above the lowest ground at the door for StairSteps to give at
        /// least one step.
        /// </summary>
        public static List<CityProp> StairSpots(ArenaData arena, float sidewalk, City city, FacadeStyle style)
        {
            var props = new List<CityProp>();
            var streets = new SegmentGrid(arena.Roads, 32);
            for (int index = 0; index < arena.Buildings.Count; index++)
            {
                var building = arena.Buildings[index];
                if (building.Kind == BuildingKind.Shelter || Setback(arena, index) is not null)
                    continue;
                var facade = FacadeOf(arena, index, style, city);
                if (facade.Material == 1)
                    continue;
                var doors = Doors(arena, index, facade, streets, sidewalk);
                if (doors == null)
                    continue;
                var outline = building.Footprint;
                for (int wall = 0; wall < doors.Length; wall++)
                {
                    if (doors[wall] < 0)
                        continue;
                    var a = V(outline[wall]);
                    var b = V(outline[(wall + 1) % outline.Count]);
                    var point = DoorSill(arena, building, facade, a, b, doors[wall]);
                    float sill = point.sill;
                    float rise = point.depth;
                    int steps = StairSteps(sill - rise);
                    if (steps == 0)
                        continue;
                    var into = (b - a).normalized;
                    var sill0 = a + into * point.at;
                    // Placed at sill height on the door centre, facing along the wall direction
                    // turned a quarter (the same lateral Entrances uses), with the step count in
                    // the model name.
                    props.Add(new($"Stairs{steps}", new(sill0.x, sill, sill0.y),
                        new(into.y, 0f, -into.x), Breakables.Kind.Stairs, -1));
                }
            }
            return props;
        }

        /// <summary>
        /// Adds blocks to the part for thin piers between shops and, per door, a lintel, side posts
        /// for materials 2–4 and a threshold slab; podium buildings get none.
        /// </summary>
        static void Entrances(Part part, ArenaData arena, int index, IReadOnlyList<Point2> outline, SegmentGrid streets, float sidewalk)
        {
            if (Podiums(arena)[index] >= 0)
                return;
            var building = arena.Buildings[index];
            var facade = part.Facade;
            bool shops = facade.Ground == Shopfronts && DrawnStreet(building, facade);
            var shared = PartyWalls(arena)[index];
            for (int i = 0; i < outline.Count; i++)
            {
                int door = part.Doors?[i] ?? -1;
                bool shopFront = shops && !shared[i]
                              && StreetWall(building, i, streets, sidewalk, out _, out _, out _, out _);
                if (door < 0 && !shopFront)
                    continue;
                var a = V(outline[i]);
                var b = V(outline[(i + 1) % outline.Count]);
                float span = (b - a).magnitude;
                var along = (b - a) / span;
                var lateral = new Vector2(along.y, -along.x);
                // One reading of the land at every cell's sill keeps doors, shopfronts and
                // facade bands agreeing on the line they meet.
                float[] floors = StreetFloors(arena.Terrain, a, b, building.Base, facade);
                // The floor under a place on the wall, and the land there, above the base. A wall
                // too short to measure stands on the base.
                float Floor(float x, bool between) => floors == null ? 0f : StreetFloor(floors, facade, span, x, between);
                float Land(float x)
                {
                    var p = a + along * x;
                    return arena.Terrain.Sample(p.x, p.y) - building.Base;
                }
                if (shopFront)
                {
                    // A thin pier between shopfronts.
                    float shop = facade.ShopWidth(span);
                    // Shops + 1 piers, one at each end and each seam, from just under the land up
                    // to the seam's higher floor plus StoreHeight − 0.12.
                    for (int s = 0; s <= facade.Shops(span); s++)
                    {
                        float x = facade.Pier + s * shop;
                        Block(part, a, along, lateral, x - 0.16f, x + 0.16f, 0, 0.1f,
                            Land(x) - 0.05f, Floor(x, true) + facade.StoreHeight - 0.12f, building.Base);
                    }
                }
                if (door >= 0 && facade.Material != 1)
                {
                    float bay = facade.Ground == Shopfronts ? facade.ShopWidth(span) : facade.BayWidth(span);
                    // Same door centre as DoorSill, so blocks and any stair flight line up.
                    float x = facade.Pier + (door + 0.5f) * bay;
                    var leaf = DoorSize(facade, span);
                    float width = leaf.width, height = leaf.height, margin = leaf.jamb;
                    bool stair = facade.Material == 2 || facade.Material == 3;
                    bool ornate = facade.Material == 4;
                    float soffit = Floor(x, false);
                    // The lintel starts above the floor by door height, jamb margin and SlabLift.
                    float lintel = soffit + height + margin + SlabLift;
                    float clearance = stair ? 1f : ornate ? 0.5f : 0.9f;
                    float noggin = (width / 2 + 0.3f);
                    float foot = building.Base;
                    // Skipped for Pera facades; materials 2 and 3 get a SlabLift-thick lintel,
                    // others 0.12.
                    if (!facade.Pera) Block(part, a, along, lateral, x - noggin, x + noggin,
                        0, clearance, lintel, lintel + (stair ? SlabLift : 0.12f), foot);
                    if (stair || ornate)
                    {
                        foreach (int side in new[] { -1, 1 })
                        {
                            // Posts sit 0.12 inside each end of the lintel span and reach 0.32
                            // below it.
                            float c = x + side * (noggin - 0.12f);
                            Block(part, a, along, lateral, c - 0.07f, c + 0.07f,
                                0, clearance * 0.75f, lintel - 0.32f, lintel, foot);
                        }
                    }
                    var point = DoorSill(arena, building, facade, a, b, door);
                    // Same step test StairSpots applies; where a flight will stand, no slab is
                    // built.
                    if (StairSteps(point.sill - point.depth) > 0)
                        continue;
                    // The slab reaches 0.1 below the lowest of the floor and the land at both slab
                    // ends, and its top matches DoorSill's sill at 0.15 above the floor.
                    float bottom = Mathf.Min(soffit, Land(x - width / 2 - SlabLift), Land(x + width / 2 + SlabLift)) - 0.1f;
                    Block(part, a, along, lateral, x - width / 2 - SlabLift, x + width / 2 + SlabLift,
                        0, 0.45f, bottom, soffit + 0.15f, foot);
                    // Materials 2 and 3 get a second, narrower step on top of the slab.
                    if (stair)
                        Block(part, a, along, lateral, x - width / 2 - 0.1f, x + width / 2 + 0.1f,
                            0, 0.22f, soffit + 0.15f, soffit + 0.3f, foot);
                }
            }
        }

        /// <summary>
        /// The array is built once per arena under a lock; outside Istanbul every entry keeps Era's
        /// default value, and Istanbul buildings are aged from their shared-side flags and the
        /// world scale.
        /// </summary>
        public static Era EraOf(ArenaData arena, int index)
        {
            lock (EraTable)
            {
                if (!EraTable.TryGetValue(arena, out var eras))
                {
                    eras = new Era[arena.Buildings.Count];
                    if (CityOf(arena) == City.Istanbul)
                    {
                        var (left, right) = SharedSides(arena);
                        for (int i = 0; i < eras.Length; i++)
                            eras[i] = Age(arena.Buildings[i], i, left[i], right[i], arena.WorldScale);
                    }
                    EraTable.Add(arena, eras);
                }
                return eras[index];
            }
        }
    }
}
