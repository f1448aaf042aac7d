using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Cyviro
{
    /// <summary>Models the mapped city from its serialised shape.</summary>
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Walls around an outline from one height to another. Each edge is cut
        /// into quads that carry facade coordinates: the distance along the wall,
        /// the height above the building's base, the ground recess, corner flags
        /// and, on a street wall, the floor heights of its cells.
        /// </summary>
        private static void Walls(Part part, IReadOnlyList<Point2> outline, float from, float to, float up,
            float height, HeightField ground = null, bool bare = false, bool street = false)
        {
            var mesh = part.Mesh;
            // Corners are only needed for facade coordinates; corners stays null otherwise and is
            // only read inside the Coordinates branch.
            var corners = part.Coordinates ? Corners(outline) : null;
            for (var index = 0; index < outline.Count; index++)
            {
                var an = outline[index];
                var bn = outline[(index + 1) % outline.Count];
                var length = Mathf.Sqrt((bn.X - an.X) * (bn.X - an.X) + (bn.Z - an.Z) * (bn.Z - an.Z));
                var faced = ground != null && part.Coordinates;
                var floors = faced && street ? StreetFloors(ground, V(an), V(bn), from, part.Facade) : null;
                var cuts = WallCuts(part.Facade, length, faced, floors != null);
                var cell = floors != null ? StreetCell(part.Facade, length) : 0f;
                // The outward normal is the edge direction turned a quarter turn in the XZ plane.
                // Which side it points to depends on the winding of the outline.
                var outward = new Vector3(bn.Z - an.Z, 0f, an.X - bn.X);
                for (var slice = 0; slice + 1 < cuts.Count; slice++)
                {
                    // A zero-length edge (repeated point) maps every cut to k0 = 0 and k1 = 1
                    // instead of dividing by zero, so the quad still spans the whole degenerate
                    // edge.
                    var k0 = length > 0.0001f ? cuts[slice] / length : 0f;
                    var k1 = length > 0.0001f ? cuts[slice + 1] / length : 1f;
                    var aa = new Vector2(an.X + (bn.X - an.X) * k0, an.Z + (bn.Z - an.Z) * k0);
                    var ab = new Vector2(an.X + (bn.X - an.X) * k1, an.Z + (bn.Z - an.Z) * k1);
                    var quad = mesh.Vertices.Count;
                    mesh.Vertices.Add(new Vector3(aa.x, from, aa.y));
                    mesh.Vertices.Add(new Vector3(aa.x, to, aa.y));
                    mesh.Vertices.Add(new Vector3(ab.x, to, ab.y));
                    mesh.Vertices.Add(new Vector3(ab.x, from, ab.y));
                    if (part.Coordinates)
                    {
                        var recessA = ground != null ? Mathf.Max(0f, ground.Sample(aa.x, aa.y) - from) : 0f;
                        var recessB = ground != null ? Mathf.Max(0f, ground.Sample(ab.x, ab.y) - from) : 0f;
                        var cell0 = Vector4.zero;
                        // The cell's own floor and its two neighbours', with the cell index in .w.
                        if (floors != null)
                        {
                            var at = (cuts[slice] + cuts[slice + 1]) / 2f;
                            // The cell index is counted from the end of the first pier, so a slice
                            // lying inside a pier clamps to cell 0 or to the last cell rather than
                            // going out of range.
                            var index0 = Mathf.Clamp(Mathf.FloorToInt((at - part.Facade.Pier) / cell), 0, floors.Length - 1);
                            // A pier slice takes the highest of its cell's floor and the two
                            // ground recesses, so the pier's floor line is never below the ground
                            // at either of its ends.
                            var pierAt = at < part.Facade.Pier || at > length - part.Facade.Pier;
                            // Every floor value is stored plus one, so a stored zero stands apart
                            // from a real floor at height zero.
                            cell0 = new Vector4(1f + (pierAt ? Mathf.Max(new[] { floors[index0], recessA, recessB }) : floors[index0]),
                                1f + floors[Mathf.Max(index0 - 1, 0)], 1f + floors[Mathf.Min(index0 + 1, floors.Length - 1)], index0);
                        }
                        var originA = up;
                        // Facade heights are measured from the building's base, not from world
                        // height: the bottom edge sits at `up` and the top edge at `up` plus the
                        // slice's own height.
                        var originB = up + to - from;
                        var grid = part.Facade.Grid(length, height, ground != null && part.Doors != null
                            ? part.Doors[index] : -1);
                        // A bare slice overrides the grid's fourth component with a fixed value
                        // chosen by the facade's glass flag.
                        if (bare) grid.w = part.Facade.Glass ? 1000 : 0;
                        var identity = index
                            + 10000 * ((corners[index] ? 0 : 1) + (corners[(index + 1) % outline.Count] ? 0 : 2));
                        mesh.Coordinates(new Vector4(length * k0, originA, length, height),
                            new Vector4(part.Seed, 1f + recessA, identity, part.Kind), grid, cell0);
                        mesh.Coordinates(new Vector4(length * k0, originB, length, height),
                            new Vector4(part.Seed, 1f + recessA, identity, part.Kind), grid, cell0);
                        mesh.Coordinates(new Vector4(length * k1, originB, length, height),
                            new Vector4(part.Seed, 1f + recessB, identity, part.Kind), grid, cell0);
                        mesh.Coordinates(new Vector4(length * k1, originA, length, height),
                            new Vector4(part.Seed, 1f + recessB, identity, part.Kind), grid, cell0);
                    }
                    // The quad's vertices run bottom-start, top-start, top-end, bottom-end,
                    // matching the four coordinate calls above.
                    mesh.Quad(part.Tone, quad, quad + 1, quad + 2, quad + 3, outward);
                }
            }
        }

        /// <summary>
        /// Which corners of a footprint turn the same way as the whole ring by
        /// more than 30 degrees. Each corner skips repeated points to find the
        /// edges before and after it.
        /// </summary>
        public static bool[] Corners(IReadOnlyList<Point2> outline)
        {
            var count = outline.Count;
            var turning = 0f;
            for (int i = 0, prev = count - 1; i < count; prev = i++)
                turning += outline[prev].X * outline[i].Z - outline[i].X * outline[prev].Z;
            var concave = new bool[count];
            for (var index = 0; index < count; index++)
            {
                var point = V(outline[index]);
                var before = Vector2.zero;
                var after = Vector2.zero;
                // Stepping back past points closer than 0.001 units lets duplicated vertices still
                // find a real edge. A ring whose points all coincide leaves the vectors at zero,
                // and that corner is never flagged.
                for (var back = 1; back < count && before.sqrMagnitude < 0.000001f; back++)
                    before = point - V(outline[(index - back + count) % count]);
                for (var forward = 1; forward < count && after.sqrMagnitude < 0.000001f; forward++)
                    after = V(outline[(index + forward) % count]) - point;
                // A corner counts only if its cross product has the same sign as the ring's
                // winding and it bends by more than 30 degrees. Both conditions must hold.
                concave[index] = (before.x * after.y - before.y * after.x) * turning > 0f && Vector2.Angle(before, after) > 30f;
            }
            return concave;
        }

        /// <summary>
        /// Every point a wall is cut at, along its own length: a wall off the
        /// ground is one piece, a grounded wall is cut every 4 metres, and a
        /// street wall is cut at the pieces of each of its cells between the
        /// piers at its two ends.
        /// </summary>
        private static List<float> WallCuts(Facade facade, float length, bool grounded, bool cells)
        {
            var cuts = new List<float> { 0f };
            if (!grounded) { cuts.Add(length); return cuts; }
            // A grounded edge of 10 metres gives ceil(2.5) = 3 pieces and cuts at 0, 3.33, 6.67
            // and 10. A zero-length edge still yields one piece.
            if (!cells) { var pieces = Mathf.Max(1, Mathf.CeilToInt(length / 4f)); for (var k = 1; k <= pieces; k++) cuts.Add(length * k / pieces); return cuts; }
            var width = StreetCell(facade, length);
            var count = StreetCells(facade, length);
            var perCell = CellPieces(width);
            for (var cell = 0; cell < count; cell++)
                for (var piece = 0; piece < perCell; piece++)
                    cuts.Add(facade.Pier + (cell + (float)piece / perCell) * width);
            // The closing pier and the wall end are added after the cells. Any gap between the
            // last cell and the far pier becomes a single slice.
            cuts.Add(length - facade.Pier);
            cuts.Add(length);
            return cuts;
        }

        // A street cell is cut into pieces of at most 4 metres.
        private static int CellPieces(float width) => Mathf.Max(1, Mathf.CeilToInt(width / 4f - 0.0001f));

        /// <summary>
        /// Walls for one slice of a building. A slice starting at the building's
        /// base faces the street over the terrain. A higher slice is first drawn
        /// bare up to its first clear storey, and the rest above that is drawn
        /// as plain storeys.
        /// </summary>
        private static void Storeys(Part part, ArenaData arena, int index, IReadOnlyList<Point2> outline,
            float from, float to, float height)
        {
            var building = arena.Buildings[index];
            // Any slice that starts at or below the base is drawn from the base with the terrain,
            // so its bottom follows the ground.
            if (from <= building.Base)
            {
                Walls(part, outline, building.Base, to, 0f, height, arena.Terrain, false,
                    DrawnStreet(building, part.Facade));
                return;
            }
            // Storeys below the first clear storey above `from` are drawn bare, with no ground and
            // no street cells.
            var clear = part.Facade.FirstClear(from - building.Base);
            var below = Mathf.Min(to, building.Base + part.Facade.Floor(clear));
            // A bare slice's facade height starts no lower than the store height, so it never
            // reads as a ground-floor shopfront.
            if (below > from) Walls(part, outline, from, below, Mathf.Max(from - building.Base, part.Facade.StoreHeight), height,
                null, true);
            // If the bare slice covered the whole range, `from` reaches `to` and the plain slice
            // is skipped.
            from = Mathf.Max(from, below);
            if (to > from) Walls(part, outline, from, to, from - building.Base, height, null, false);
        }

        private static Stacking StackingOf(ArenaData arena)
        {
            // The cache is shared across threads. The lookup and the insert happen under the same
            // lock, so each arena's stacking is built at most once.
            lock (Stackings)
            {
                if (Stackings.TryGetValue(arena, out var cached)) return cached;
                var stacking = new Stacking { On = ArenaBuilder.Podiums(arena.Buildings, arena.WorldScale), Carries = new bool[arena.Buildings.Count] };
                // Carries is the reverse of On: it marks every building with at least one other
                // building standing on it.
                foreach (var beneath in stacking.On) if (beneath >= 0) stacking.Carries[beneath] = true;
                Stackings.Add(arena, stacking);
                return stacking;
            }
        }

        /// <summary>
        /// Which building each one stands on, or -1 for the ground.
        /// </summary>
        public static int[] Podiums(ArenaData arena) => StackingOf(arena).On;

        /// <summary>
        /// The height a building's walls begin at: its own base on the
        /// ground, or the top of the building it stands on.
        /// </summary>
        public static float WallsFrom(ArenaData arena, int index)
        {
            var beneath = StackingOf(arena).On[index];
            return beneath < 0 ? arena.Buildings[index].Base : arena.Buildings[beneath].Top;
        }

        /// <summary>
        /// Whether anything stands on a building's roof.
        /// </summary>
        private static bool Carries(ArenaData arena, int index) => StackingOf(arena).Carries[index];

        /// <summary>
        /// A flat roof over an outline at one height, triangulated and facing up.
        /// </summary>
        private static void Roof(Part part, IReadOnlyList<Point2> outline, float top)
        {
            var mesh = part.Mesh;
            var first = mesh.Vertices.Count;
            foreach (var corner in outline)
            {
                mesh.Vertices.Add(new Vector3(corner.X, top, corner.Z));
                if (part.Coordinates) mesh.Coordinates(Vector4.zero, new Vector4(part.Seed, 0f, 0f, part.Kind));
            }
            var triangles = Polygon.Triangulate(outline);
            // The triangulation indexes the outline's corners, offset by the first vertex added
            // here.
            for (var corner = 0; corner < triangles.Length; corner += 3)
                mesh.Triangle(part.Tone, first + triangles[corner], first + triangles[corner + 1],
                    first + triangles[corner + 2], UnityEngine.Vector3.up);
        }

        /// <summary>
        /// The footprint carried above the low levels: an inset of the
        /// building's own footprint, picked from its seed, or null where it
        /// carries none.
        /// </summary>
        public static List<Point2> Setback(ArenaData arena, int index)
        {
            var building = arena.Buildings[index];
            // A building something stands on sets nothing back.
            if (Carries(arena, index)) return null;
            // A seed of zero falls back to the index times 7919, so unseeded buildings still
            // differ from one another.
            var identity = building.Seed != 0 ? building.Seed : index * 7919;
            return Setback(building, identity);
        }

        /// <summary>The setback of a tall, convex building wide enough to carry
        /// one, picked for three seeds out of five; null for any other.</summary>
        private static List<Point2> Setback(ArenaBuilding building, int identity)
        {
            if (building.Kind == BuildingKind.Shelter)
                return null;
            // The level count decides when it is known; otherwise a height above 45 is used.
            var tall = building.Levels > 0 ? building.Levels >= 10 : building.Top - building.Base > 45f;
            // Only identities whose absolute value modulo 5 is 0, 1 or 2 get a setback, which is
            // three in five.
            if (!tall || Mathf.Abs(identity) % 5 >= 3 || building.Top - building.Base < 23.6f)
                return null;
            var outline = building.Footprint;
            for (var index = 0; index < outline.Count; index++)
                if (Polygon.Turn(outline[(index + outline.Count - 1) % outline.Count], outline[index],
                        outline[(index + 1) % outline.Count]) < -0.001f)
                    return null;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var corner in outline)
            {
                minX = Mathf.Min(minX, corner.X);
                maxX = Mathf.Max(maxX, corner.X);
                minZ = Mathf.Min(minZ, corner.Z);
                maxZ = Mathf.Max(maxZ, corner.Z);
            }
            // Only a footprint at least as wide as the ramp along its narrower
            // side carries one.
            if (Mathf.Min(maxX - minX, maxZ - minZ) < ShoreRamp) return null;
            // The inset is 12 per cent of the narrower side, clamped to 3 to 5. A 30-metre side
            // gives 3.6; a 20-metre side gives 2.4, clamped to 3.
            return Inset(outline, Mathf.Clamp(Mathf.Min(maxX - minX, maxZ - minZ) * 0.12f, 3f, 5f));
        }

        /// <summary>A footprint with every side moved in by the same amount,
        /// each corner kept where its two moved sides meet. Null where two
        /// neighbouring sides run nearly parallel, or where the inset keeps no
        /// more than 30 per cent of the footprint's area.</summary>
        private static List<Point2> Inset(IReadOnlyList<Point2> outline, float inset)
        {
            var result = new List<Point2>(outline.Count);
            for (var index = 0; index < outline.Count; index++)
            {
                var previous = outline[(index + outline.Count - 1) % outline.Count];
                var current = outline[index];
                var next = outline[(index + 1) % outline.Count];
                var before = new Vector2(current.X - previous.X, current.Z - previous.Z).normalized;
                var after = new Vector2(next.X - current.X, next.Z - current.Z).normalized;
                var normalBefore = new Vector2(-before.y, before.x);
                // The normals are the edge directions turned left, so the sides move inward only
                // for a ring of the winding the footprints use.
                var normalAfter = new Vector2(-after.y, after.x);
                var pointBefore = new Vector2(previous.X, previous.Z) + normalBefore * inset;
                var pointAfter = new Vector2(current.X, current.Z) + normalAfter * inset;
                var denominator = before.x * after.y - before.y * after.x;
                // Nearly parallel neighbouring sides have no stable crossing point, so the whole
                // inset is abandoned.
                if (Mathf.Abs(denominator) < 0.001f) return null;
                var t = ((pointAfter.x - pointBefore.x) * after.y - (pointAfter.y - pointBefore.y) * after.x)
                    / denominator;
                // Each new corner is where the moved previous side meets the moved next side.
                var cross = pointBefore + before * t;
                result.Add(new Point2(cross.x, cross.y));
            }
            // Insets that collapse or flip often keep little area. Those keeping 30 per cent or
            // less are rejected.
            return Area(result) > 0.3f * Area(outline) ? result : null;
        }

        /// <summary>A stepped crown of two or three inset plates on a tall,
        /// convex roof, each plate lower than the one beneath it. Returns
        /// whether any plate was drawn.</summary>
        private static bool Crown(Part part, IReadOnlyList<Point2> roof, float top, float height, int identity, BuildingKind kind)
        {
            if (height < 30f || kind == BuildingKind.Shelter || kind == BuildingKind.House
                || Area(roof) < 150f)
                return false;
            for (var index = 0; index < roof.Count; index++)
                if (Polygon.Turn(roof[(index + roof.Count - 1) % roof.Count], roof[index], roof[(index + 1) % roof.Count]) < -0.001f)
                    return false;
            // An even identity gives 2 plates and an odd one gives 3.
            var plates = 2 + Mathf.Abs(identity) % 2;
            var outline = roof;
            var floor = top;
            var roofHeight = height;
            for (var plate = 0; plate < plates; plate++)
            {
                var next = Inset(outline, 2.5f);
                // Stacking stops early once an inset fails or shrinks below PlateReach in area.
                if (next == null || Area(next) < PlateReach) break;
                // Each plate is thinner than the one before: plate n is 5 × (1 − SlabLift × n)
                // high.
                var slab = 5f * (1f - SlabLift * plate);
                Walls(part, next, floor, floor + slab, roofHeight, roofHeight + slab);
                Roof(part, next, floor + slab);
                outline = next;
                floor += slab;
                roofHeight += slab;
            }
            // The floor has risen above the top only if at least one plate was drawn.
            return floor > top;
        }

        /// <summary>Plant and stair-room boxes standing on a roof, each drawn
        /// as four walls and a top.</summary>
        private static void Rooftop(Part part, IReadOnlyList<Point2> roof, float top, int identity, BuildingKind kind)
        {
            var mesh = part.Mesh;
            foreach (var box in RooftopBoxes(roof, identity, kind))
            {
                var corners = box.Item1;
                var rise = box.Item2;
                var first = mesh.Vertices.Count;
                // Bottom corners take indices first to first+3 and top corners first+4 to first+7.
                // The quads below depend on this order.
                foreach (var corner in corners) { mesh.Vertices.Add(new Vector3(corner.X, top, corner.Z)); Plain(part); }
                foreach (var corner in corners) { mesh.Vertices.Add(new Vector3(corner.X, top + rise, corner.Z)); Plain(part); }
                for (var side = 0; side < 4; side++)
                {
                    var bottom = first + side;
                    var next = first + (side + 1) % 4;
                    var outward = new Vector3(corners[(side + 1) % 4].Z - corners[side].Z, 0f,
                        corners[side].X - corners[(side + 1) % 4].X);
                    mesh.Quad(part.Tone, bottom, bottom + 4, next + 4, next, outward);
                }
                mesh.Quad(part.Tone, first + 4, first + 5, first + 6, first + 7, UnityEngine.Vector3.up);
            }
        }

        /// <summary>The plant and stair-room boxes a roof carries, placed from
        /// the building's seed alone: each box gets up to six tries to land
        /// with all four corners inside the roof.</summary>
        private static List<(Point2[], float)> RooftopBoxes(IReadOnlyList<Point2> roof, int identity, BuildingKind kind)
        {
            var boxes = new List<(Point2[], float)>();
            if (kind == BuildingKind.Shelter || kind == BuildingKind.House
                || Area(roof) < SquareWide) return boxes;
            // Seeding from the identity places the same boxes on every load.
            var random = new System.Random(identity);
            float Next() => (float)random.NextDouble();
            // Boxes are placed within the roof's bounds.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var corner in roof)
            {
                minX = Mathf.Min(minX, corner.X);
                maxX = Mathf.Max(maxX, corner.X);
                minZ = Mathf.Min(minZ, corner.Z);
                maxZ = Mathf.Max(maxZ, corner.Z);
            }
            // One or two boxes, or up to three on roofs over 700 in area.
            var count = 1 + random.Next(Area(roof) > 700f ? 3 : 2);
            for (var box = 0; box < count; box++)
            {
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    var halfX = 1.2f + 1.6f * Next();
                    var halfZ = 1f + MansardIn * Next();
                    var height = 1.4f + 2f * Next();
                    var x = Mathf.Lerp(minX, maxX, Next());
                    var z = Mathf.Lerp(minZ, maxZ, Next());
                    var offsets = new[]
                        { new Point2(x - halfX, z - halfZ), new Point2(x + halfX, z - halfZ),
                          new Point2(x + halfX, z + halfZ), new Point2(x - halfX, z + halfZ) };
                    // A try whose corners fall outside the roof is discarded. After six failed
                    // tries the box is left out.
                    if (!System.Array.TrueForAll(offsets, corner => Inside(roof, corner))) continue;
                    boxes.Add((offsets, height));
                    break;
                }
            }
            return boxes;
        }

        /// <summary>Plain coordinates for one vertex of a feature with no
        /// facade: only its seed and kind.</summary>
        private static void Plain(Part part)
        {
            if (part.Coordinates)
                part.Mesh.Coordinates(Vector4.zero, new Vector4(part.Seed, 0f, 0f, part.Kind));
        }

        private static float Area(IReadOnlyList<Point2> outline)
        {
            var area = 0f;
            for (int i = 0, prev = outline.Count - 1; i < outline.Count; prev = i++)
                area += outline[prev].X * outline[i].Z
                    - outline[i].X * outline[prev].Z;
            // The absolute value makes the area independent of winding.
            return Mathf.Abs(area / 2f);
        }

        /// <summary>Even-odd ray casting, the same rule
        /// <see cref="Cyviro.World.Polygon"/> uses elsewhere in the city.</summary>
        private static bool Inside(IReadOnlyList<Point2> polygon, Point2 point)
        {
            var inside = false;
            for (int i = 0, prev = polygon.Count - 1; i < polygon.Count; prev = i++)
            {
                if ((polygon[i].Z > point.Z) != (polygon[prev].Z > point.Z)
                    && point.X < (polygon[prev].X - polygon[i].X) * (point.Z - polygon[i].Z)
                    / (polygon[prev].Z - polygon[i].Z) + polygon[i].X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Which of the cities the maps know this arena is really of,
        /// by proximity to its origin; anything further is not one of them.</summary>
        public static City CityOf(ArenaData arena)
        {
            var origin = arena.Origin;
            var known = new (City City, double Latitude, double Longitude)[]
            {
                (City.SanFrancisco, 37.77, -122.43),
                (City.Paris, 48.86, 2.34),
                (City.London, 51.5, -0.13),
                (City.Istanbul, 41.03, 29.03),
            };
            foreach (var candidate in known)
                if (System.Math.Abs(origin.Latitude - candidate.Latitude) < 0.6
                    && System.Math.Abs(origin.Longitude - candidate.Longitude) < 0.8)
                    return candidate.City;
            return City.Other;
        }

        /// <summary>Midtown Manhattan, known by where it stands.</summary>
        public static bool InNewYork(ArenaData arena)
            => System.Math.Abs(arena.Origin.Latitude - 40.73) < 0.3 && System.Math.Abs(arena.Origin.Longitude + 73.99) < 0.4;

        /// <summary>Central Berlin, known by where it stands.</summary>
        public static bool InBerlin(ArenaData arena)
            => System.Math.Abs(arena.Origin.Latitude - 52.52) < 0.3 && System.Math.Abs(arena.Origin.Longitude - 13.4) < 0.5;

        /// <summary>Central Tokyo.</summary>
        public static bool InTokyo(ArenaData arena)
            => System.Math.Abs(arena.Origin.Latitude - 35.68) < 0.4 && System.Math.Abs(arena.Origin.Longitude - 139.7) < 0.5;

        /// <summary>Every point where three or more plain road arms meet, with
        /// its arms sorted around it and the junctions in a fixed order.</summary>
        private static List<Junction> Junctions(ArenaData arena)
        {
            var joins = new Dictionary<(long, long), Junction>();
            foreach (var road in arena.Roads)
                for (var index = 0; index < road.Points.Count; index++)
                {
                    var point = Position(road.Points[index]);
                    // Points are merged on a 0.1-unit grid, so road ends that meet within rounding
                    // share one junction.
                    var key = ((long)Mathf.Round(point.x * 10f), (long)Mathf.Round(point.z * 10f));
                    if (!joins.TryGetValue(key, out var junction))
                        joins[key] = junction = new Junction { At = point };
                    // Every plain run leaving the shared point, in either
                    // direction.
                    foreach (var forward in new[] { -1, 1 })
                    {
                        // Segment index − 1 leads backward and segment index leads forward. Only
                        // plain segments form arms.
                        var neighbour = forward < 0 ? index - 1 : index;
                        if (neighbour < 0 || neighbour >= road.Segments.Count
                            || road.Segments[neighbour] != RoadStructure.Surface) continue;
                        // Judge the arm's course by where it stands 8 metres
                        // along rather than on the adjacent span alone.
                        var at = index;
                        var end = point;
                        while (at + forward >= 0 && at + forward < road.Points.Count
                               && Flat(end - point).magnitude < 8f) end = Position(road.Points[at += forward]);
                        var toward = Flat(end - point);
                        // Arms shorter than half a metre give no usable direction and are skipped.
                        if (toward.sqrMagnitude <= 0.25f) continue;
                        // Each arm keeps its road's half-width, which sets the corner's offset
                        // from the junction.
                        junction.Arms.Add((toward.normalized, road, road.Width / 2));
                    }
                }
            var found = new List<Junction>();
            foreach (var junction in joins.Values)
                if (junction.Arms.Count >= 3)
                {
                    // Corners are found between consecutive arms, so they have
                    // to be consecutive arms around the point, not arms in the
                    // order the roads happened to be stored.
                    junction.Arms.Sort((a, b) => Mathf.Atan2(a.Item1.z, a.Item1.x)
                                                 .CompareTo(Mathf.Atan2(b.Item1.z, b.Item1.x)));
                    found.Add(junction);
                }
            // The dictionary's order is not stable, so the junctions are sorted
            // by position for every load to agree.
            found.Sort((a, b) => a.At.x != b.At.x ? a.At.x.CompareTo(b.At.x) : a.At.z.CompareTo(b.At.z));
            return found;
        }

        private static IEnumerable<(Vector3 Corner, Vector3 Outward, int Arm)> Corners(Junction junction, float back)
        {
            var arms = junction.Arms;
            for (var index = 0; index < arms.Count; index++)
            {
                var (toward, run, offset) = arms[index];
                var (onward, conjoined, side) = arms[(index + 1) % arms.Count];
                // Angle swept from this arm to the next, clockwise seen from
                // overhead; a corner is drawn only between 35 and 165 degrees.
                var turn = Vector3.SignedAngle(toward, onward, Vector3.down);
                // The angle is folded into 0 to 360, so arms that are far apart are still compared
                // in one turning direction.
                if (turn < 0) turn += 360f;
                if (turn < 35f || turn > 165f) continue;
                // Outward perpendiculars flanking each arm, each set back from
                // its own half-width.
                var first = new Vector3(-toward.z, 0f, toward.x);
                // The two perpendiculars point into the wedge between the arms, one on each arm's
                // side.
                var second = new Vector3(onward.z, 0f, -onward.x);
                var a = junction.At + first * (offset + back);
                var b = junction.At + second * (side + back);
                var determinant = toward.x * onward.z - toward.z * onward.x;
                // Parallel arms have no crossing point.
                if (Mathf.Abs(determinant) < 0.001f) continue;
                var t = ((b.x - a.x) * onward.z - (b.z - a.z) * onward.x) / determinant;
                // The corner is where the two set-back lines, parallel to the arms, cross.
                var corner = a + toward * t;
                // A corner further than PlateReach from the junction is dropped.
                if (Flat(corner - junction.At).magnitude > PlateReach) continue;
                // The returned outward direction points from the corner back to the junction.
                yield return (corner, Flat(junction.At - corner).normalized, index);
            }
        }

    }
}
