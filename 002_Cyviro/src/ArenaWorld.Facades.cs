using System.Collections.Generic;
using UnityEngine;
using Cyviro.World;
using Object = UnityEngine.Object;

namespace Cyviro
{
    # nullable disable

    /// <summary>
    /// Detailing of an arena's buildings: the era and facade each building is given, the trim bands and
    /// ledges run along its walls, and the spots on its street walls where small props are hung.
    /// </summary>
    public static partial class ArenaWorld
    {
        /// <summary>
        /// For every building, the share of its outline that runs against another building's wall within the
        /// respect distance, and the mean of that share over the home and shop buildings within a block of
        /// its centre.
        /// </summary>
        public static (float[] Exposure, float[] Neighbourhood) SharedSides(ArenaData arena)
        {
            var city = arena.Buildings;
            float s = arena.WorldScale;
            // Two walls count as shared when a sample point on one lies closer than this to an
            // opposite-running wall of another building.
            float respect = 3f * s;
            float cell = 8f * s;

            // Each wall is entered in every grid cell its bounds touch, widened by the respect
            // distance, so a sample point only needs to look in its own cell to find every wall
            // within reach.
            var grid = new Dictionary<(int, int), List<(int building, Vector2 a, Vector2 b)>>();
            for (int b = 0; b < city.Count; b++)
            {
                var outline = city[b].Footprint;
                for (int i = 0; i < outline.Count; i++)
                {
                    var a0 = V(outline[i]);
                    // The outline is closed: the last point joins back to the first.
                    var a1 = V(outline[(i + 1) % outline.Count]);
                    for (int gx = Mathf.FloorToInt((Mathf.Min(a0.x, a1.x) - respect) / cell);
                        gx <= Mathf.FloorToInt((Mathf.Max(a0.x, a1.x) + respect) / cell); gx++)
                        for (int gy = Mathf.FloorToInt((Mathf.Min(a0.y, a1.y) - respect) / cell);
                            gy <= Mathf.FloorToInt((Mathf.Max(a0.y, a1.y) + respect) / cell); gy++)
                        {
                            if (!grid.TryGetValue((gx, gy), out var segments))
                                grid[(gx, gy)] = segments = new();
                            segments.Add((b, a0, a1));
                        }
                }
            }

            var outside = new float[city.Count];
            for (int b = 0; b < city.Count; b++)
            {
                var outline = city[b].Footprint;
                float covered = 0, total = 0;
                for (int i = 0; i < outline.Count; i++)
                {
                    var p = V(outline[i]);
                    var q = V(outline[(i + 1) % outline.Count]);
                    float known = (q - p).magnitude;
                    // Degenerate walls are skipped before the division below and add nothing to
                    // the total, so they neither raise nor lower the share.
                    if (known < 1e-4f) continue;
                    // Roughly one sample per world unit, at least one; a wall 2.5 units long at
                    // scale 1 gives 3 samples, each standing for a third of its length.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(known / s));
                    for (int p2 = 0; p2 < steps; p2++)
                    {
                        // Samples sit at the middle of each step, never on a corner, where the
                        // neighbouring wall of the same outline would meet it.
                        var along = Vector2.Lerp(p, q, (p2 + 0.5f) / steps);
                        if (!grid.TryGetValue((Mathf.FloorToInt(along.x / cell), Mathf.FloorToInt(along.y / cell)),
                                out var near))
                            continue;
                        foreach (var (building, a, c) in near)
                        {
                            // A building's own walls never count as shared.
                            if (building == b) continue;
                            if (Facing(along, (q - p) / known, a, c) >= respect) continue;
                            covered += known / steps;
                            // One facing wall is enough for a sample; stopping here keeps two
                            // close neighbours from counting the same stretch twice.
                            break;
                        }
                    }
                    total += known;
                }
                // An outline made only of degenerate walls has zero length and is given a share of
                // 0 rather than dividing by zero.
                outside[b] = total > 0 ? covered / total : 0;
            }

            // The neighbourhood value is the mean over the home and shop buildings whose centres lie
            // within a block of this one's centre.
            var centroids = new Vector2[city.Count];
            var blocks = new Dictionary<(int, int), List<int>>();
            // Blocks are a grid of cells one block wide; searching the 3 by 3 cells around a
            // centre covers every centre within one block of it.
            float block = Fabric * s;
            for (int b = 0; b < city.Count; b++)
            {
                foreach (var point in city[b].Footprint) centroids[b] += V(point);
                // The centre is the plain mean of the outline points; the Max keeps an empty
                // outline from dividing by zero.
                centroids[b] /= Mathf.Max(1, city[b].Footprint.Count);
                if (HomeOrShop(city[b].Kind))
                {
                    // Only home and shop buildings go into the blocks, so only they count towards
                    // any building's neighbourhood.
                    var cell2 = (Mathf.FloorToInt(centroids[b].x / block), Mathf.FloorToInt(centroids[b].y / block));
                    if (!blocks.TryGetValue(cell2, out var members)) blocks[cell2] = members = new();
                    members.Add(b);
                }
            }

            var shared = new float[city.Count];
            for (int b = 0; b < city.Count; b++)
            {
                int gx = Mathf.FloorToInt(centroids[b].x / block), gy = Mathf.FloorToInt(centroids[b].y / block);
                int count = 0;
                float facing = 0;
                for (int ox = gx - 1; ox <= gx + 1; ox++)
                for (int oy = gy - 1; oy <= gy + 1; oy++)
                {
                    if (!blocks.TryGetValue((ox, oy), out var members)) continue;
                    foreach (int other in members)
                    {
                        // The building itself lies within a block of its own centre, so its own
                        // share is part of its mean when it is a home or shop.
                        if ((centroids[other] - centroids[b]).sqrMagnitude >= block * block) continue;
                        facing += outside[other];
                        count++;
                    }
                }
                // A building with no home or shop buildings nearby gets 0.
                shared[b] = count > 0 ? facing / count : 0;
            }
            return (outside, shared);
        }

        private static bool HomeOrShop(BuildingKind kind) => kind is BuildingKind.House or BuildingKind.Commercial
            or BuildingKind.Residential or BuildingKind.Civic;

        /// <summary>
        /// The distance from a point on a wall to another wall, when that wall runs roughly opposite to this
        /// one, the point projects onto it, and it does not lie behind this wall; infinite otherwise.
        /// </summary>
        private static float Facing(Vector2 p, Vector2 along, Vector2 a, Vector2 b)
        {
            var side = b - a;
            float width = side.magnitude;
            // The other wall must run within about 37 degrees of exactly opposite (cosine below
            // -0.8); walls running the same way, such as the next segment of the same row, are
            // ignored.
            if (width < 1e-4f || Vector2.Dot(along, side) > -0.8f * width) return float.PositiveInfinity;
            float t = Vector2.Dot(p - a, side) / (width * width);
            // A point that projects past either end of the other wall is not covered by it.
            if (t < 0 || t > 1) return float.PositiveInfinity;
            var foot = a + side * t - p;
            // The foot must lie on the outward side of this wall, with a 0.1 tolerance, so a wall
            // behind this one does not count.
            if (Vector2.Dot(foot, new Vector2(along.y, -along.x)) < -0.1f) return float.PositiveInfinity;
            return foot.magnitude;
        }

        /// <summary>
        /// The era of a home, shop or civic building, from its storey count, its floor area, how much of its
        /// outline it shares with neighbours and a roll seeded by the building.
        /// </summary>
        private static Era Age(ArenaBuilding building, int index, float shared, float fabric, float scale)
        {
            var kind = building.Kind;
            if (!HomeOrShop(kind)) return Era.City;
            // Without a tagged storey count, rows are estimated from the height in world units
            // divided by the storey height; a 12 unit building at scale 1 with a storey of 3
            // counts as 4.
            float rows = building.Levels > 0 ? building.Levels : (building.Top - building.Base) / scale / Storey;
            if (rows < 2) return Era.City;
            // Tall or large buildings skip the roll: civic ones are City, the rest Postwar.
            if (rows >= 9f || Area(building.Footprint) / (scale * scale) > LargestOld)
                return kind == BuildingKind.Civic ? Era.City : Era.Postwar;

            // The same fallback seed as FacadeOf and FacadeSpots, so a building without a seed
            // still rolls the same way each time.
            float luck = Hash(building.Seed != 0 ? building.Seed : index * 7919, 8237);
            // A dense, well-shared neighbourhood of low buildings is mostly Masonry: 75% Masonry,
            // 17% Postwar, 8% City.
            if (fabric >= 0.45f && shared >= 0.25f && rows <= TallestRow)
                return luck < 0.75f ? Era.Masonry : luck < 0.92f ? Era.Postwar : Era.City;
            // An isolated building or thin neighbourhood is never Masonry; only those of 4 or more
            // rows can be Postwar, with an 80% chance.
            if (shared < 0.15f || fabric < 0.3f) return rows >= 4 && luck < 0.8f ? Era.Postwar : Era.City;
            return luck < 0.45f ? Era.Masonry : luck < 0.85f ? Era.Postwar : Era.City;
        }

        /// <summary>
        /// A building's facade: floor height, bay and shopfront height from the city's style scaled by the era,
        /// varied by the building's identity. Offices, apartment blocks and civic buildings taller than their cap
        /// may turn to a glass front, and industrial, parking and warehouse buildings get a blank one. Other
        /// fronts are dressed with the city's materials where the city or the identity calls for it.
        /// </summary>
        public static Facade FacadeOf(ArenaBuilding building, int identity, FacadeStyle style,
            City city = City.Other, Era era = Era.City)
        {
            float h = Hash(identity, 7);
            float b = Hash(identity, 31);
            float rows = building.Top - building.Base;
            var kind = building.Kind;
            bool office = kind == BuildingKind.Office;
            float scaleCap = office ? CatchDrop
                : kind is BuildingKind.Residential or BuildingKind.Civic ? style.TowerHeight * 2f
                : float.MaxValue;
            // A glass front needs both a building taller than the cap and a roll under 0.85 for
            // offices or 0.65 otherwise; other kinds have no cap and never turn glass.
            bool modern = rows > scaleCap && h < (office ? 0.85f : 0.65f);
            bool blank = kind is BuildingKind.Industrial or BuildingKind.Shelter;

            var (floor, bay, store) = era switch
            {
                Era.Masonry => (style.FloorHeight * MasonryFloor, style.Bay * MasonryBay,
                    style.StoreHeight * MasonryStore),
                Era.Postwar => (style.FloorHeight * 0.9f, style.Bay * PostwarBay, style.StoreHeight),
                _ => (style.FloorHeight, style.Bay, style.StoreHeight),
            };
            // The shopfront height is rounded to a tenth, so 4.27 becomes 4.3.
            store = Mathf.Round(store * 10f) / 10f;

            var basic = new Facade(floor * Mathf.Lerp(0.95f, 1.1f, h),
                modern ? 1.7f : bay * Mathf.Lerp(0.85f, 1.2f, b), modern ? 0.35f : 0.8f,
                store, modern, blank, 0, 0);
            // && binds tighter than ||: a glass, blank or ruined front is never dressed, and a
            // front in no named city is dressed only when its identity is listed in Limestone.
            if (city == City.Other && !Limestone.Contains(identity) || modern || blank
                || kind == BuildingKind.Infill)
                return basic;
            var (materials, curation) = Dress(building, identity, city, basic.Rows(rows), era);
            return new Facade(basic.FloorHeight, basic.Bay, basic.Pier, basic.StoreHeight, modern, blank,
                materials, curation);
        }

        public static Facade FacadeOf(ArenaData arena, int index, FacadeStyle style, City city)
        {
            var building = arena.Buildings[index];
            // A building with no seed falls back to its index times 7919, matching Age and
            // FacadeSpots; outside a named city the era is always City.
            return FacadeOf(building, building.Seed != 0 ? building.Seed : index * 7919, style, city,
                city == City.Other ? Era.City : EraOf(arena, index));
        }

        /// <summary>
        /// The first row of windows that clears the foot of the walls, where the ground lifts the walls above
        /// the building's base.
        /// </summary>
        private static int FirstRow(ArenaData arena, int index, Facade facade)
        {
            float wall = WallsFrom(arena, index), top = arena.Buildings[index].Base;
            // Zero when the walls start at or below the base.
            return wall > top ? facade.FirstClear(wall - top) : 0;
        }

        /// <summary>
        /// The depth of the cornice band, whether a second band runs under it, and whether sill ledges run
        /// along the street walls.
        /// </summary>
        private static (float Sill, bool Datestone, bool Diapered) TrimOf(City city, Facade facade) =>
            facade.Pera ? (0.5f, true, true)
            : facade.Material == 9 ? (0.15f, false, false)
            : city switch
        {
            City.Paris => (0.42f, true, true),
            City.London => (0.35f, true, true),
            City.SanFrancisco => (0.6f, true, false),
            City.Istanbul => (0.25f, false, false),
            _ => (0.3f, false, false),
        };

        private static void Relief(Part part, ArenaData arena, int index, IReadOnlyList<Point2> outline,
            float wallTop, RoofPlan roof, City city, SegmentGrid streets, float sidewalk)
        {
            var building = arena.Buildings[index];
            var facade = part.Facade;
            float height = building.Top - building.Base;
            // Nothing is trimmed on glass, blank or ruined fronts, or on buildings lower than a
            // shopfront and one floor.
            if (facade.Glass || facade.Blank || height < facade.StoreHeight + facade.FloorHeight
                || building.Kind == BuildingKind.Infill) return;

            // Party walls take no trim.
            var parties = PartyWalls(arena);
            var exposed = new float[outline.Count];
            // A side value of 1 means the wall takes trim and 0 means it does not; Trim and its
            // corner steps read only this.
            for (int i = 0; i < exposed.Length; i++) exposed[i] = parties[index][i] ? 0 : 1;
            var trim = TrimOf(city, facade);
            // Under a hipped roof the top bands are left off.
            bool hipped = roof != null && roof.Style == RoofStyle.Hipped;
            if (!hipped)
            {
                // The cornice spans 0.1 to 0.55 below the wall top; the second band sits directly
                // below it, from 0.55 to 0.78, at 0.4 of the depth.
                Trim(part, outline, wallTop - 0.55f, wallTop - 0.1f, trim.Sill, exposed);
                if (trim.Datestone)
                    Trim(part, outline, wallTop - 0.78f, wallTop - 0.55f, trim.Sill * 0.4f, exposed);
            }
            // Under a hipped roof this band rises to 0.3 below the top, taking the place left by
            // the missing cornice.
            if (facade.Pera) Trim(part, outline, wallTop - 1.2f,
                wallTop - (hipped ? 0.3f : 0.78f), OuterTilt, exposed);

            int first = FirstRow(arena, index, facade);
            bool raised = Podiums(arena)[index] >= 0; // a building on a podium gets no band over its shopfront
            var stands = new float[outline.Count];   // exposed walls standing on nearly level ground
            // The loop does not run for a building on a podium, so all its sides stay 0 and the
            // shopfront band below is drawn on no wall.
            for (int i = 0; i < outline.Count && !raised; i++)
            {
                var p = outline[i];
                var q = outline[(i + 1) % outline.Count];
                float dp = arena.Terrain.Sample(p.X, p.Z) - building.Base;
                float dq = arena.Terrain.Sample(q.X, q.Z) - building.Base;
                // Both ends must lie within 0.35 of each other and under 0.9 above the base; on a
                // slope the band would float or sink into the ground.
                stands[i] = exposed[i] > 0 && Mathf.Abs(dp - dq) < 0.35f && Mathf.Max(dp, dq) < 0.9f ? 1 : 0;
            }
            var (drop, rise, depth) = facade.Pera ? (0.1f, 0.24f, 0.22f)
                : (OuterTilt, 0.16f, 0.12f);
            Trim(part, outline, building.Base + facade.StoreHeight - drop,
                building.Base + facade.StoreHeight + rise, depth, stands);
            if (!trim.Diapered) return;
            var courses = facade.Rows(wallTop - building.Base);
            // A sill ledge under every row that clears the ground, along the street walls only.
            for (int i = 0; i < outline.Count; i++)
            {
                if (!StreetWall(building, i, streets, sidewalk,
                        out var start, out var along, out _, out float length)) continue;
                var p = outline[i];
                var q = outline[(i + 1) % outline.Count];
                // The higher ground at the two ends decides which rows clear it.
                float corner = Mathf.Max(arena.Terrain.Sample(p.X, p.Z), arena.Terrain.Sample(q.X, q.Z)) - building.Base;
                for (int row = first; row < courses; row++)
                {
                    if (!facade.Clear(row, corner)) continue;
                    float y = building.Base + facade.Sill(row);
                    // The ledge runs from one pier in from the start to one pier short of the end
                    // of the street wall.
                    Ledge(part, new(p.X, p.Z), new(q.X, q.Z),
                        facade.Pier, length - facade.Pier,
                        y - LineLift, y, 0.1f);
                }
            }
        }

        /// <summary>
        /// A horizontal band along every wall whose side is set. Where the neighbouring wall carries the band
        /// too, the end is stepped out or in by the depth according to the turn at that corner, so adjacent
        /// bands meet.
        /// </summary>
        private static void Trim(Part part, IReadOnlyList<Point2> outline, float y0, float y1, float depth, float[] sides)
        {
            int n = outline.Count;
            float Turn(Vector2 c, Vector2 d) => c.x * d.y - c.y * d.x;
            for (int i = 0; i < n; i++)
            {
                if (sides[i] <= 0) continue;
                var before = V(outline[(i + n - 1) % n]);
                var a = V(outline[i]);
                var b = V(outline[(i + 1) % n]);
                var after = V(outline[(i + 2) % n]);
                float width = (b - a).magnitude;
                if (width < SlabLift) continue; // a fragment too small to carry a band
                // At a corner turning one way the band's start is pulled back by the depth and at
                // the other it is pushed out, so the two bands' outer faces meet; where the next
                // wall takes no band the end stays flush.
                float from = sides[(i + n - 1) % n] > 0 ? (Turn(a - before, b - a) > 0 ? -depth : depth) : 0;
                float to = width + (sides[(i + 1) % n] > 0 ? (Turn(b - a, after - b) > 0 ? depth : -depth) : 0);
                Ledge(part, a, b, from, to, y0, y1, depth);
            }
        }

        /// <summary>
        /// A box along the wall from p to q, between the given distances along it and the given heights,
        /// standing out from the wall by the depth: its underside, front, top and two ends.
        /// </summary>
        private static void Ledge(Part part, Vector2 p, Vector2 q, float from, float to,
            float y0, float y1, float depth)
        {
            // Boxes shorter than 0.3 are dropped, which also drops those left with nothing once
            // their ends are pulled in at corners.
            if (to - from < 0.3f) return;
            var along = (q - p).normalized;
            // The away side is the right-hand normal of p to q; the box stands out on that side.
            var away = new Vector2(along.y, -along.x);
            var near = p + along * from;
            var far = p + along * to;
            var nFar = far + away * depth;
            var nNear = near + away * depth;
            var mesh = part.Mesh;
            void Face(Vector2 v0, float h0, Vector2 v1, float h1, Vector2 v2, float h2, Vector2 v3, float h3, Vector3 facing)
            {
                int verts = mesh.Vertices.Count;
                mesh.Vertices.Add(new(v0.x, h0, v0.y));
                mesh.Vertices.Add(new(v1.x, h1, v1.y));
                mesh.Vertices.Add(new(v2.x, h2, v2.y));
                mesh.Vertices.Add(new(v3.x, h3, v3.y));
                // Every vertex gets a surface entry, so the vertex and surface lists stay the same
                // length.
                for (int v = 0; v < 4; v++) Surface(part, 5);
                mesh.Quad(part.Tone, verts, verts + 1, verts + 2, verts + 3, facing);
            }
            var outward = new Vector3(away.x, 0, away.y);
            var forward = new Vector3(along.x, 0, along.y);
            Face(near, y0, far, y0, nFar, y0, nNear, y0, Vector3.down);
            Face(nNear, y0, nFar, y0, nFar, y1, nNear, y1, outward);
            Face(near, y1, far, y1, nFar, y1, nNear, y1, Vector3.up);
            Face(near, y0, nNear, y0, nNear, y1, near, y1, -forward);
            Face(far, y0, nFar, y0, nFar, y1, far, y1, forward);
        }

        /// <summary>
        /// Spots on the buildings' street walls: air-conditioning units (and in Istanbul the odd satellite dish)
        /// under the window rows of the lower walls and of a setback tower, wall lanterns between the shopfronts
        /// of a building open at street level, and a sconce beside the door of the others.
        /// </summary>
        public static List<CityProp> FacadeSpots(ArenaData arena, float sidewalk, City city, FacadeStyle style)
        {
            var spots = new List<CityProp>();
            var roads = new SegmentGrid(arena.Roads, 32);
            // The chance of a unit under each window bay.
            float units = city switch
            {
                City.Istanbul => 0.2f,
                City.SanFrancisco => 0.05f,
                City.Paris => 0.035f,
                City.London => 0.025f,
                _ => 0.07f,
            };

            for (int b = 0; b < arena.Buildings.Count; b++)
            {
                var building = arena.Buildings[b];
                var kind = building.Kind;
                if (kind is BuildingKind.Industrial or BuildingKind.Shelter or BuildingKind.Infill) continue;
                int seed = building.Seed != 0 ? building.Seed : b * 7919;

                var facade = FacadeOf(arena, b, style, city);
                if (facade.Glass) continue; // a glass front carries nothing

                // Seeded from the building, so props fall in the same spots on every build; every
                // roll below comes from this one sequence in a fixed order.
                var random = new System.Random(seed ^ 0x7F4A7C15);
                bool homes = kind is BuildingKind.House or BuildingKind.Commercial or BuildingKind.Residential;
                float Next() => (float)random.NextDouble();
                float Rise(Vector3 at)
                    => Mathf.Max(0, arena.Terrain.Sample(at.x, at.z) - building.Base);

                int rows = facade.Rows(building.Top - building.Base);
                int first = FirstRow(arena, b, facade);

                // With a setback tower, the lower walls reach only the podium's rows and the tower's walls
                // take the rows above it.
                var setback = Setback(arena, b);
                // With a setback, the lower wall hangs units only up to the podium's rows and the
                // tower takes rows from the first above the podium.
                int lowRows = setback != null ? Mathf.Min(rows, facade.Rows(PodiumHeight)) : rows;
                int firstUp = Mathf.Max(first, facade.FirstClear(PodiumHeight));
                bool ground = facade.Ground == 0 && kind != BuildingKind.Commercial && kind != BuildingKind.Religious
                    && Podiums(arena)[b] < 0;
                float stoop = ground && setback == null ? 0.1f : 0f;
                // A building open at street level gets lanterns and never needs doors.
                int[] doors = ground ? null : Doors(arena, b, facade, roads, sidewalk);

                for (int i = 0; i < building.Footprint.Count; i++)
                {
                    if (!StreetWall(building, i, roads, sidewalk,
                            out var start, out var along, out var outward, out float length)) continue;
                    var projection = ProjectionOf(arena, b, i, facade, city, roads, sidewalk);

                    void Hang(Vector3 from, float wall, int lowest, int highest, bool atStreet)
                    {
                        int bays = facade.Bays(wall);
                        float bay = facade.BayWidth(wall);
                        for (int row = lowest; row < highest; row++)
                        for (int k = 0; k < bays; k++)
                        {
                            float roll = Next();
                            // A roll above 0.97 on an Istanbul home is a dish regardless of the
                            // unit chance; other buildings get units at 0.6 times the chance.
                            bool dish = city == City.Istanbul && homes && roll > 0.97f;
                            if (!dish && roll > units * (homes ? 1f : 0.6f)) continue;
                            if (projection != null && projection.Covers(row, k)) continue;
                            // Units sit at the middle of their bay, jittered by up to 15% of a bay
                            // either way.
                            var at = from + along * (facade.Pier + (k + 0.5f + (Next() - 0.5f) * 0.3f) * bay);
                            // On the street wall a unit is dropped when its row does not clear the
                            // ground under it; tower rows are above the podium and skip the check.
                            if (atStreet && !facade.Clear(row, Rise(at))) continue;
                            at.y = building.Base + facade.Sill(row) - (dish ? 0.2f : 0.45f);
                            spots.Add(new CityProp(dish ? "SatelliteDish" : "AcUnit", at + outward * 0.02f,
                                outward, null, -1));
                        }
                    }

                    Hang(start, length, first, lowRows, true);
                    if (setback != null && TowerWall(setback, i, along, building.Base,
                            out var towerStart, out float towerLength))
                        Hang(towerStart, towerLength, firstUp, rows, false);

                    var floors = StreetFloors(arena.Terrain, new Vector2(start.x, start.z),
                        new Vector2(start.x + along.x * length, start.z + along.z * length), building.Base, facade);
                    float Floor(Vector3 at, float offset, bool between)
                        => floors == null ? Rise(at) : StreetFloor(floors, facade, length, offset, between);

                    if (ground)
                    {
                        // lanterns between the shopfronts
                        for (int shop = 1; shop < facade.Shops(length); shop++)
                        {
                            // Civic buildings get a lantern at 35% of the shopfront joins, others
                            // at 18%.
                            if (Next() > (kind == BuildingKind.Civic ? 0.35f : 0.18f)) continue;
                            float offset = facade.Pier + shop * facade.ShopWidth(length);
                            var lamp = start + along * offset;
                            if (!AtStreetLevel(roads, lamp + Vector3.up * Rise(lamp), outward, sidewalk)) continue;
                            lamp.y += Floor(lamp, offset, true) + 2.75f;
                            // Lanterns that would sit within 0.6 of the roof line are skipped.
                            if (lamp.y > building.Top - 0.6f) continue;
                            spots.Add(new CityProp("WallLantern", lamp + outward * (0.02f + stoop), outward, null, -1));
                        }
                    }
                    else if (doors != null && doors[i] >= 0 && Next() < 0.7f)
                    {
                        // a sconce beside the door
                        float doorWidth = DoorSize(facade, length).Item1;
                        float centre = facade.Pier + (doors[i] + 0.5f) * facade.BayWidth(length);
                        // The sconce sits 0.35 beyond the door's edge on its far side, 2.1 above
                        // the floor.
                        var sconce = start + along * (centre + doorWidth / 2f + 0.35f);
                        bool street = AtStreetLevel(roads, sconce + Vector3.up * Rise(sconce), outward, sidewalk);
                        sconce.y += Floor(sconce, centre, false);
                        if (street && sconce.y + 2.1f < building.Top - 0.6f)
                            spots.Add(new CityProp("WallSconce", sconce + Vector3.up * 2.1f + outward * 0.02f,
                                outward, null, -1));
                    }
                }
            }
            return spots;
        }

        /// <summary>
        /// A wall of the setback tower, at the given height, when it is at least 6 long and runs the same way
        /// as the street wall below it.
        /// </summary>
        private static bool TowerWall(IReadOnlyList<Point2> tower, int i, Vector3 along, float y,
            out Vector3 start, out float length)
        {
            var a = tower[i];
            var b = tower[(i + 1) % tower.Count];
            var wall = new Vector3(b.X - a.X, 0, b.Z - a.Z);
            start = new(a.X, y, a.Z);
            length = wall.magnitude;
            // Only tower walls running the same way as the street wall below take units, and only
            // those 6 or more long.
            return length >= 6 && Vector3.Dot(wall, along) > 0;
        }

        /// <summary>Whether a road is a primary, secondary, tertiary or trunk road.</summary>
        private static bool MainStreet(ArenaRoad road)
            => road != null && (road.Kind.StartsWith("primary") || road.Kind.StartsWith("secondary")
                || road.Kind.StartsWith("tertiary") || road.Kind.StartsWith("trunk"));

        /// <summary>How far a piece of street furniture reaches out from where it stands.</summary>
        private static float Reach(StreetFurniture.Piece piece) => piece switch
        {
            StreetFurniture.Piece.Signal or StreetFurniture.Piece.Hydrant => SlabLift,
            StreetFurniture.Piece.Shelter => 0.9f,
            StreetFurniture.Piece.Kiosk => 0.7f,
            StreetFurniture.Piece.Bench or StreetFurniture.Piece.BikeRack => 0.4f,
            _ => 0.3f,
        };
    }
}
