using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Builds a loaded arena's structures and street surfaces on top of the
    /// already-built terrain.
    /// </summary>
    public static partial class ArenaWorld
    {
        static void BuildStructures(ArenaData arena, Transform parent, Material concrete, List<UnityEngine.Object> owned,
            Func<float, float, float, float> surface = null)
        {
            MeshData roadwork = new MeshData();
            SegmentGrid segments = new SegmentGrid(arena.Roads, 32f);
            StreetField field = surface == null ? StreetField.For(arena) : null;
            List<StreetField.Piece> pieces = new List<StreetField.Piece>();

            foreach (ArenaRoad road in arena.Roads)
            {
                // Each pass covers one maximal run of equal non-ground segments. Ground segments
                // are stepped over one at a time.
                for (int start = 0; start < road.Segments.Count;)
                {
                    RoadStructure kind = road.Segments[start];
                    if (kind == RoadStructure.Surface) { start++; continue; }

                    int end = start;
                    while (end < road.Segments.Count && road.Segments[end] == kind) end++;

                    List<Vector3> path = new List<Vector3>();
                    // The loop runs through index end inclusive. That takes the first point past
                    // the run, so the slab meets the segment that follows; this assumes Points
                    // holds one more entry than Segments.
                    for (int i = start; i <= end; i++) path.Add(Position(road.Points[i]));
                    List<Vector3> centre = new List<Vector3>(path);
                    // The centre list is copied before Extend runs, so the rails, walls and roof
                    // cover only the structure's own points while the floor reaches on past each
                    // end.
                    Extend(path, road, start, end, arena.Terrain);
                    float half = road.Width / 2f;

                    // The floor only gets the flared underside when no surface is given. With a
                    // surface, the road surface there is left to the caller.
                    if (surface == null) Slab(roadwork, path, -half - 0.5f, half + 0.5f, -0.8f, 0f, 1.6f, 1.6f);

                    if (kind == RoadStructure.Bridge)
                    {
                        Slab(roadwork, centre, -half - 0.8f, -half - 0.5f, 0f, 1.2f, 0f, 0f);
                        Slab(roadwork, centre, half + 0.5f, half + 0.8f, 0f, 1.2f, 0f, 0f);
                        // Setting start to end jumps to the first segment after the run. Neither
                        // branch ever increments start past end.
                        start = end;
                        continue;
                    }

                    // Example: half 4 with cell 2 gives outer = 4.5 + 1.4144 + 0.25 = 6.16. The
                    // extra cell * 0.7072 is half a cell diagonal, so the wall still covers a
                    // terrain hole whose centre lies just past the roadway.
                    float outer = half + 0.5f + arena.Terrain.CellSize * 0.7072f + 0.25f;
                    float wall = outer - half - 0.5f;
                    List<Vector3> inside = Resample(centre, 2f);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // The two walls are cut into parts wherever TunnelOpening holds at a
                        // resampled point. Each wall spans from the roadway edge at half + 0.5 out
                        // to outer on its own side.
                        foreach (List<Vector3> part in WallParts(inside, side * (half + 0.5f + wall / 2f), p => TunnelOpening(arena.Terrain, p)))
                            Slab(roadwork, part, side < 0f ? -outer : half + 0.5f, side < 0f ? -half - 0.5f : outer,
                                -0.8f, TunnelClearance, 0f, 0f, (p, s) => Under(field, pieces, road, p, s, outer, surface));
                    }
                    // The roof is sunk as a whole, not only at its top corners, so it drops onto
                    // the ground above while keeping its thickness from TunnelClearance to 6.2.
                    Slab(roadwork, inside, -outer, outer, TunnelClearance, 6.2f, 0f, 0f, (p, s) => Under(field, pieces, road, p, s, outer, surface), true);
                    start = end;
                }
            }

            if (roadwork.Vertices.Count > 0)
                Spawn("Bridges and tunnels", parent, roadwork, new[] { concrete }, true);
        }

        /// <summary>How far a tunnel's top slab drops to find ground under it.</summary>
        static float Under(StreetField field, List<StreetField.Piece> pieces, ArenaRoad tunnel,
            Vector3 at, Vector3 side, float outer, Func<float, float, float, float> surface = null)
        {
            Vector3 across = Flat(side).normalized, along = new Vector3(-across.z, 0f, across.x);
            float ground = float.PositiveInfinity;
            for (int i = -3; i <= 3; i++)
                foreach (float forward in new[] { -1f, 0f, 1f })
                {
                    // The grid is seven points across the full outer width, at thirds of the outer
                    // half either side, by three points a unit apart along the road. The lowest
                    // ground found anywhere in it wins.
                    Vector3 under = at + across * (outer * i / 3f) + along * forward;
                    if (surface != null)
                    {
                        float terrain = surface(under.x, under.z, at.y + TunnelClearance);
                        // NaN means the surface has no value at that point. Ground less than two
                        // units above the slab is treated as the slab's own level and ignored.
                        if (!float.IsNaN(terrain) && terrain >= at.y + 2f) ground = Mathf.Min(ground, terrain);
                        continue;
                    }

                    field.Near(under.x, under.z, 0f, pieces);
                    foreach (StreetField.Piece piece in pieces)
                    {
                        // The tunnel's own road is skipped because its surface would always read
                        // as ground right over the slab. Pieces more than a unit past their half
                        // width are also skipped.
                        if (piece.Road == tunnel || piece.Distance(under.x, under.z, out float t) >= piece.Half + 1f) continue;
                        float level = field.LevelAt(piece.Road, under.x, under.z,
                            piece.AX + (piece.BX - piece.AX) * t, piece.AZ + (piece.BZ - piece.AZ) * t,
                            field.Profile.HeightAt(piece.Road, piece.Segment, t), pieces, out _);
                        if (level >= at.y + 2f) ground = Mathf.Min(ground, level);
                    }
                }
            // When nothing stands at least two units above the slab within the sampled grid, the
            // slab keeps its full height.
            if (float.IsPositiveInfinity(ground)) return 0f;

            const float ceiling = 6.2f;
            // Example: ground 9.0 and slab 2.0 away from a surface give deck = 9.0 - 0.05 - 0.1 -
            // 2.0 = 6.85. That is above the 6.2 ceiling, so the clamp returns 0 and the slab stays
            // where it is.
            float deck = ground - (surface == null ? 0.05f : 0f) - 0.1f - at.y;   // how far above the slab the ground stands
            // Over a surface the ceiling is the one being dropped, so the span has to keep
            // enough of its walls above it to stand on.
            float floor = surface == null ? 3.5f : 3f;
            // Ground too close above a draped column gives it nothing to rest on.
            if (surface != null && deck < floor + 0.6f) return Buried;
            // The drop is at least zero, so the slab is never raised. Off a surface it is at most
            // 6.2 - 3.5 - 0.6 = 2.1 units, and over a surface at most 6.2 - 3 - 0.6 = 2.6. Either
            // way the walls keep that much height above the floor.
            return Mathf.Clamp(ceiling - deck, 0f, ceiling - floor - 0.6f);
        }

        /// <summary>
        /// Continues the centreline onto the road beyond each end, past any hole in
        /// the ground there, so the floor and walls overlap the ground they meet
        /// instead of stopping at its edge.
        /// </summary>
        static void Extend(List<Vector3> path, ArenaRoad road, int first, int last, HeightField terrain)
        {
            Vector3 inner = path[0], innerNext = path[path.Count - 1];
            // At the very first or last point there is no neighbouring road point. The direction
            // is instead mirrored from the path's own first or last step, which needs at least two
            // path points.
            Vector3 before = first > 0 ? Position(road.Points[first - 1]) : inner - (path[1] - inner);
            Vector3 after = last < road.Points.Count - 1
                ? Position(road.Points[last + 1]) : innerNext + (innerNext - path[path.Count - 2]);

            // Onward yields points moving away from the opening, so the list is reversed before it
            // goes in front of the path, keeping the order along the road.
            path.InsertRange(0, Onward(inner, before, terrain, road.Width / 2f).Reverse());
            path.AddRange(Onward(innerNext, after, terrain, road.Width / 2f));
        }

        /// <summary>
        /// Steps from the opening towards <paramref name="toward"/> one cell at a
        /// time, past the holes ahead and two cells more.
        /// </summary>
        static IEnumerable<Vector3> Onward(Vector3 from, Vector3 toward, HeightField terrain, float half)
        {
            Vector3 heading = Flat(toward - from).normalized;
            // Two points at the same flat spot give no direction, so forward is used to keep the
            // walk finite and defined.
            if (heading == Vector3.zero) heading = Vector3.forward;
            Vector3 self = from;
            // The walk always covers at least two cells, even when no hole lies ahead.
            float limit = OpeningPast(terrain, self, heading, half) + 2f * terrain.CellSize;

            for (float covered = 0f; covered < limit; covered += terrain.CellSize)
            {
                from += heading * terrain.CellSize;
                yield return from;
            }
        }

        /// <summary>
        /// How far along <paramref name="direction"/> from <paramref name="end"/>
        /// the terrain's holes reach within the road's width, or zero when there
        /// are none ahead.
        /// </summary>
        static float OpeningPast(HeightField terrain, Vector3 end, Vector3 direction, float half)
        {
            float cell = terrain.CellSize;
            float reach = 0f;
            float width = half + 0.5f + cell * 0.7072f;
            // Holes is indexed per cell with Columns - 1 cells to a row. Both ranges are clamped
            // to valid cells, which is why the upper bounds use columns - 1 and Rows - 2.
            int columns = terrain.Columns - 1;

            int loX = Math.Max(0, (int)Math.Floor((end.x - width - terrain.OriginX) / cell) - 1);
            int hiX = Math.Min(columns - 1, (int)Math.Floor((end.x + width - terrain.OriginX) / cell) + 1);
            int loZ = Math.Max(0, (int)Math.Floor((end.z - width - terrain.OriginZ) / cell) - 1);
            int hiZ = Math.Min(terrain.Rows - 2, (int)Math.Floor((end.z + width - terrain.OriginZ) / cell) + 1);

            for (int j = loZ; j <= hiZ; j++)
                for (int i = loX; i <= hiX; i++)
                {
                    if (!terrain.Holes[j * columns + i]) continue;
                    float along = terrain.X(i) + cell * .5f - end.x;
                    float aside = terrain.Z(j) + cell * .5f - end.z;
                    float ahead = along * direction.x + aside * direction.z;
                    // Only holes strictly ahead count, and only those within width of the line of
                    // travel. The cross product gives the sideways distance because direction is a
                    // unit vector with no y part.
                    if (ahead <= 0f || Mathf.Abs(along * direction.z - aside * direction.x) > width) continue;
                    // Reach is measured to the far side of the hole by adding half a cell
                    // diagonal.
                    reach = Mathf.Max(reach, ahead + cell * 0.7072f);
                }
            return reach;
        }

        /// <summary>
        /// Cross-section of a solid slab along <paramref name="path"/>: two parallel
        /// faces joined at each end. The bottom corners may be pushed out by
        /// <paramref name="flare"/>; <paramref name="endFlare"/> brings each end
        /// down to the bottom over that distance. <paramref name="sink"/> lowers the
        /// top corners by the returned amount, or the whole slice with
        /// <paramref name="sinkWhole"/>.
        /// </summary>
        static void Slab(MeshData mesh, List<Vector3> path, float left, float right,
            float bottom, float top, float flare = 0f, float endFlare = 0f,
            Func<Vector3, Vector3, float> sink = null, bool sinkWhole = false)
        {
            Vector2[] outline =
            {
                new Vector2(left - flare, bottom), new Vector2(left, top),
                new Vector2(right, top), new Vector2(right + flare, bottom)
            };

            if (endFlare > 0f)
            {
                // The path is copied so the caller's list is not changed when the extra slices are
                // inserted.
                path = new List<Vector3>(path);
                // Two slices are added at endFlare in from each end. Only the outermost slices are
                // pulled down to the bottom, so the ends slope over that distance.
                path.Insert(1, path[0] + Flat(path[1] - path[0]).normalized * endFlare);
                path.Insert(path.Count - 1, path[path.Count - 1] - Flat(path[path.Count - 1] - path[path.Count - 2]).normalized * endFlare);
            }

            int firstVertex = mesh.Vertices.Count;
            for (int slice = 0; slice < path.Count; slice++)
            {
                Vector3 side = Side(path, slice);
                bool flared = endFlare > 0f && (slice == 0 || slice == path.Count - 1);
                float drop = sink != null ? sink(path[slice], side) : 0f;
                for (int i = 0; i < outline.Length; i++)
                {
                    float height = flared ? bottom : outline[i].y;
                    if (sinkWhole) height -= drop;
                    else if (i == 1 || i == 2) height = Mathf.Max(bottom, height - drop);
                    mesh.Vertices.Add(path[slice] + side * outline[i].x + Vector3.up * height);
                }
            }

            for (int slice = 0; slice + 1 < path.Count; slice++)
                for (int c = 0; c < 4; c++)
                {
                    int a = firstVertex + slice * 4 + c, b = firstVertex + slice * 4 + (c + 1) % 4;
                    int a2 = a + 4, b2 = b + 4;
                    // Outward runs from the slab's middle to the face's midpoint. It is passed to
                    // Quad as the facing direction.
                    Vector3 outward = (mesh.Vertices[a] + mesh.Vertices[b]) / 2f
                        - (path[slice] + Vector3.up * (bottom + top) / 2f + Side(path, slice) * (left + right) / 2f);
                    mesh.Quad(0, a, b, b2, a2, outward);
                }

            Vector3 forward = path[path.Count - 1] - path[0];
            // The end caps use the overall start-to-end direction. A curved path therefore still
            // gets its caps facing away from the slab.
            mesh.Quad(0, firstVertex, firstVertex + 1, firstVertex + 2, firstVertex + 3, -forward);
            int end = firstVertex + (path.Count - 1) * 4;
            mesh.Quad(0, end, end + 1, end + 2, end + 3, forward);
        }

        /// <summary>
        /// Builds and remembers the arena's roadway grid ahead of the first query.
        /// </summary>
        public static void PrepareRoadways(ArenaData arena)
        {
            // The query point is not used here; the call only fills the cached grid.
            InRoadway(arena, Vector3.zero);
        }

        /// <summary>
        /// Whether <paramref name="point"/> lies on a ground stretch of any road:
        /// within its half width plus up to two units of <paramref name="reach"/>,
        /// and within three units of its height.
        /// </summary>
        public static bool InRoadway(ArenaData arena, Vector3 point, float reach = 0f)
        {
            // The grid is built once per arena and cached in Roadways. Changes to the roads after
            // the first call are not picked up.
            if (!Roadways.TryGetValue(arena, out Dictionary<(int, int), List<(Vector3 A, Vector3 B, float Half)>> grid))
            {
                grid = new Dictionary<(int, int), List<(Vector3, Vector3, float)>>();
                StreetProfile profile = StreetProfile.For(arena);
                foreach (ArenaRoad road in arena.Roads)
                {
                    List<Vector3> path = SmoothPath(road, profile, 2.4f, out bool[] ground, out _, out _);
                    float half = road.Width / 2f;
                    for (int p = 0; p + 1 < path.Count; p++)
                    {
                        // A segment is kept if either end is on the ground, so the grid covers the
                        // edges of ground stretches.
                        if (!ground[p] && !ground[p + 1]) continue;
                        Vector3 a = path[p], b = path[p + 1];
                        // Cells are 16 units wide. The segment's box is padded by half plus 2 so
                        // the largest reach a query can use is covered.
                        for (int x = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - half - 2f) / 16f);
                             x <= Mathf.FloorToInt((Mathf.Max(a.x, b.x) + half + 2f) / 16f); x++)
                            for (int z = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - half - 2f) / 16f);
                                 z <= Mathf.FloorToInt((Mathf.Max(a.z, b.z) + half + 2f) / 16f); z++)
                            {
                                if (!grid.TryGetValue((x, z), out List<(Vector3, Vector3, float)> segments))
                                    grid[(x, z)] = segments = new List<(Vector3, Vector3, float)>();
                                segments.Add((a, b, half));
                            }
                    }
                }
                Roadways.Add(arena, grid);
            }

            // Only the point's own cell is searched. This works because segments were registered
            // into every cell within their padded reach.
            if (!grid.TryGetValue((Mathf.FloorToInt(point.x / 16f), Mathf.FloorToInt(point.z / 16f)), out List<(Vector3 A, Vector3 B, float Half)> near))
                return false;

            foreach ((Vector3 A, Vector3 B, float H) in near)
            {
                Vector3 ab = Flat(B - A);
                // A segment with almost no length is treated as a point at its start, avoiding a
                // division by zero.
                float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(Flat(point - A), ab) / ab.sqrMagnitude);
                if (Flat(point - (A + ab * t)).magnitude < H + Mathf.Min(reach, 2f)
                    && Mathf.Abs(point.y - Mathf.Lerp(A.y, B.y, t)) < 3f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds and remembers one surface per road, with the plates laid at its
        /// junctions; later calls get the arena's own copy.
        /// </summary>
        public static List<StreetSurface> StreetSurfaces(ArenaData arena)
        {
            if (Surfaces.TryGetValue(arena, out List<StreetSurface> cached)) return cached;
            // Flatten runs before the field is read so that the surfaces are built on the
            // flattened ground.
            StreetGround.Flatten(arena);

            StreetField field = StreetField.For(arena);
            HeightField terrain = arena.Terrain;
            SegmentGrid grid = new SegmentGrid(arena.Roads, 32f);
            Dictionary<(int, int), List<Vector2>> junctions = JunctionPoints(arena);
            List<StreetSurface> surfaces = new List<StreetSurface>();
            foreach (ArenaRoad road in arena.Roads)
                surfaces.Add(Surface(road, field, terrain, grid, junctions));
            // The ground is pushed under every surface before the plates are laid. The plates then
            // work from the adjusted terrain.
            foreach (StreetSurface surface in surfaces) PushGroundUnder(surface, terrain);
            List<JunctionPlate> plates = new List<JunctionPlate>();
            surfaces = PlateJunctions(arena, field.Profile, terrain, surfaces, plates);
            Plates.Add(arena, plates);
            // Plates and surfaces are stored only after a full build. A second call for the same
            // arena returns the cached list.
            Surfaces.Add(arena, surfaces);
            return surfaces;
        }

        static StreetSurface Surface(ArenaRoad road, StreetField field, HeightField terrain,
            SegmentGrid grid, Dictionary<(int, int), List<Vector2>> junctions)
        {
            List<Vector3> path = SmoothPath(road, field.Profile, 1.2f, out bool[] onGround,
                out bool[] scooped, out int[] strand);
            int spines = path.Count;

            float[] along = new float[spines];
            for (int i = 1; i < spines; i++) along[i] = along[i - 1] + Flat(path[i] - path[i - 1]).magnitude;

            float[] level = new float[spines];
            for (int i = 0; i < spines; i++) level[i] = path[i].y;

            float half = road.Width / 2f;
            // A road with any stretch on the ground gets enough bands for its camber;
            // others keep two.
            int running = onGround.Contains(true)
                ? Mathf.Max(4, Mathf.CeilToInt(road.Width / 2.2f) + 1) : 2;

            // One skirt strip a unit past each edge of the tarmac.
            float[] offsets = new float[running + 2];
            // Example: width 8 gives running = max(4, ceil(3.64) + 1) = 5. The offsets are then
            // -5, -4, -2, 0, 2, 4 and 5.
            offsets[0] = -(half + 1f);
            for (int i = 0; i < running; i++) offsets[i + 1] = -half + road.Width * i / (running - 1);
            offsets[running + 1] = half + 1f;
            int columns = offsets.Length;

            // How far each side may reach before a neighbouring road's tarmac.
            (float[] LeftReach, float[] RightReach) beside = Beside(road, path, onGround, half, grid, junctions);
            float[] leftReach = beside.LeftReach, rightReach = beside.RightReach;

            Vector3[] spread = new Vector3[spines * columns];
            bool[] collapsed = new bool[spines * columns];
            for (int column = 0; column < columns; column++)
            {
                Vector3 before = Vector3.zero;
                for (int spine = 0; spine < spines; spine++)
                {
                    Vector3 wanted = path[spine] + Side(path, spine) * Spread(offsets[column], half, leftReach[spine], rightReach[spine]);
                    // A point that would not move on along the road collapses onto the
                    // last one that did, so the strip never doubles back under itself.
                    if (spine > 0 && Vector3.Dot(Flat(wanted - before), Heading(path, spine)) < .05f)
                    {
                        wanted = before;
                        collapsed[spine * columns + column] = true;
                    }
                    else before = wanted;
                    spread[spine * columns + column] = wanted;
                }
            }

            // Where a run of collapsed points starts, the surface folds over.
            List<Vector3> pivots = new List<Vector3>();
            // The scan starts at the second spine so there is always a spine before each point to
            // compare with.
            for (int i = columns; i < spines * columns; i++)
            {
                if (collapsed[i] && !collapsed[i - columns]) pivots.Add(spread[i]);
            }

            Vector3[] points = new Vector3[spines * columns];
            float[] drape = new float[spines * columns];
            bool[] held = new bool[spines * columns];
            // The nearest point on this road's ground segments beside the given one.
            Vector2 Across(Vector3 where, int segment)
            {
                float bestDistance = float.PositiveInfinity;
                Vector2 join = new Vector2(where.x, where.z);
                for (int s = Mathf.Max(0, segment - 1); s <= Mathf.Min(road.Segments.Count - 1, segment + 1); s++)
                {
                    if (road.Segments[s] != RoadStructure.Surface) continue;
                    StreetField.Piece piece = new StreetField.Piece(road, s);
                    float distance = piece.Distance(where.x, where.z, out float t);
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    join = new Vector2(piece.AX + (piece.BX - piece.AX) * t,
                        piece.AZ + (piece.BZ - piece.AZ) * t);
                }
                return join;
            }

            int mid = (columns - 1) / 2;
            void Lean(int index, int inside)
            {
                // A collapsed point is never leaned, because it must stay on the point it
                // collapsed onto.
                if (index >= columns && collapsed[index]) return;
                // Capped at a rise of 0.08 per unit across from the strip inside.
                float drop = .08f * Flat(points[index] - points[inside]).magnitude;
                float wanted = Mathf.Clamp(points[index].y, points[inside].y - drop, points[inside].y + drop);
                if (Mathf.Abs(wanted - points[index].y) < MeetSlack) return;
                points[index].y = wanted;
                held[index] = true;
            }

            float Own(int me, Vector3 where)
            {
                // The level is lowered by 0.05 and raised by 0.03, the same adjustment applied to
                // LevelAt's result further down, so both heights share one datum.
                float ownLevel = level[me] - 0.05f + 0.03f;
                if (pivots.Count == 0) return ownLevel;
                float nearest = float.PositiveInfinity;
                foreach (Vector3 pivot in pivots) nearest = Mathf.Min(nearest, Flat(where - pivot).sqrMagnitude);
                float reach = half * 1f;
                if (nearest >= reach * reach) return ownLevel;
                // Near a fold, blend towards the levels of the spines around the point.
                float blend = half + 1f + 2f;
                float sum = 0f, total = 0f;
                for (int other = 0; other < spines; other++)
                {
                    float apart = Flat(path[other] - where).sqrMagnitude;
                    if (apart >= blend * blend) continue;
                    float falloff = 1f - Mathf.Sqrt(apart) / blend;
                    falloff *= falloff;
                    sum += falloff * level[other];
                    total += falloff;
                }
                if (total <= 0f) return ownLevel;
                // Full blend is reached at a fold and none at half a road width from it, on a
                // smooth step.
                return Mathf.Lerp(ownLevel, sum / total - 0.05f + 0.03f,
                    Mathf.SmoothStep(1f, 0f, Mathf.Sqrt(nearest) / reach));
            }

            List<StreetField.Piece> nearby = new List<StreetField.Piece>();
            float reach0 = 2f * half + 1f;

            for (int spine = 0; spine < spines; spine++)
            {
                if (onGround[spine]) field.Near(path[spine].x, path[spine].z, reach0, nearby);

                for (int column = 0; column < columns; column++)
                {
                    int index = spine * columns + column;
                    Vector3 point = spread[index];
                    // A collapsed point takes the height of the one it collapsed onto.
                    if (collapsed[index] && spine > 0) { points[index] = points[index - columns]; drape[index] = drape[index - columns]; held[index] = held[index - columns]; continue; }
                    float ownLevel = Own(spine, point);
                    float height;
                    if (!onGround[spine])
                    {
                        height = path[spine].y;
                        drape[index] = 1f;
                    }
                    else if (column == 0 || column == columns - 1)
                    {
                        // The skirts follow the terrain, within two units of the road's level.
                        float? ground = GroundAt(terrain, point.x, point.z);
                        // Where the terrain has no height at a skirt point, the skirt takes the
                        // road's own level.
                        height = ground == null ? ownLevel : Mathf.Clamp(ground.Value - 0.02f, ownLevel - 2f, ownLevel + 2f);
                        drape[index] = 1f;
                    }
                    else
                    {
                        Vector2 join = Across(point, strand[spine]);
                        height = field.LevelAt(road, point.x, point.z, join.x, join.y,
                            ownLevel + 0.05f - 0.03f, nearby, out drape[index]) - 0.05f + 0.03f;
                    }
                    points[index] = new Vector3(point.x, height, point.z);
                }

                if (!onGround[spine]) continue;
                // Lean works outward from the middle strip, so each strip is capped against the
                // one already settled inside it.
                for (int column = mid + 1; column < columns - 1; column++) Lean(spine * columns + column, spine * columns + column - 1);
                for (int column = mid - 1; column >= 1; column--) Lean(spine * columns + column, spine * columns + column + 1);
            }

            // The feet are evened after all rows are set, because averaging reads heights from
            // both earlier and later rows.
            EvenFeet(points, collapsed, onGround, along, columns);

            StreetSurface surface = new StreetSurface
            {
                Road = road, Path = path, OnGround = onGround, Along = along, Offsets = offsets,
                Points = points, Drape = drape, Held = held,
                Left = leftReach, Right = rightReach
            };
            return Thin(surface, scooped);
        }

        /// <summary>
        /// Evens the outer feet of each ground row against those within four units
        /// along the road, never raising a foot and keeping it within two units of
        /// the strip beside it. Collapsed points are left where they are.
        /// </summary>
        static void EvenFeet(Vector3[] points, bool[] collapsed, bool[] onGround, float[] along, int columns)
        {
            int rows = along.Length;
            float[] outer = new float[rows];
            float[] meeting = new float[rows];

            void Level(int side, int other)
            {
                for (int row = 0; row < rows; row++) outer[row] = points[row * columns + side].y;
                for (int row = 0; row < rows; row++)
                {
                    int index = row * columns + side;
                    if (!onGround[row] || collapsed[index]) continue;

                    float sum = 0f, total = 0f;
                    for (int i = row; i >= 0 && along[row] - along[i] <= 4f; i--)
                        if (onGround[i] && !collapsed[i * columns + side]) { sum += outer[i]; total++; }
                    for (int i = row + 1; i < rows && along[i] - along[row] <= 4f; i++)
                        if (onGround[i] && !collapsed[i * columns + side]) { sum += outer[i]; total++; }

                    float beyond = points[row * columns + other].y;
                    // Total is at least one, since the row counts itself. The min means a foot is
                    // only ever lowered.
                    meeting[row] = Mathf.Min(outer[row], Mathf.Clamp(sum / total, beyond - 2f, beyond + 2f));
                }

                // Results are written only after every row is computed, so the averages use the
                // heights from before leveling.
                for (int row = 0; row < rows; row++) if (onGround[row] && !collapsed[row * columns + side]) points[row * columns + side].y = meeting[row];
            }

            Level(0, 1);
            Level(columns - 1, columns - 2);
        }

        /// <summary>
        /// How far each side of the road may reach at each spine before it meets a
        /// parallel ground road alongside; eased back in along the road.
        /// </summary>
        static (float[] LeftReach, float[] RightReach) Beside(ArenaRoad road, List<Vector3> path,
            bool[] onGround, float half, SegmentGrid grid,
            Dictionary<(int, int), List<Vector2>> junctions)
        {
            int count = path.Count;
            float[] right = new float[count], left = new float[count];
            for (int column = 0; column < count; column++) right[column] = left[column] = half;

            List<(Vector3 A, Vector3 B, float Half, RoadStructure Kind, ArenaRoad Road)> nearby = new List<(Vector3, Vector3, float, RoadStructure, ArenaRoad)>();
            for (int spine = 0; spine < count; spine++)
            {
                if (!onGround[spine]) continue;
                // Left alone where a junction is near.
                float press = 1f - Nearness(junctions, path[spine]);
                // At full nearness to a junction no pressing happens, and the reach stays at half.
                if (press <= 0f) continue;

                Vector3 heading = Heading(path, spine), across = Side(path, spine);
                grid.Nearby(path[spine], half + 0.6f, road, nearby);
                foreach ((Vector3 A, Vector3 B, float otherHalf, RoadStructure kind, ArenaRoad _) in nearby)
                {
                    if (!Alongside(A, B, kind, heading)) continue;

                    Vector3 ab = Flat(B - A);
                    float t = Vector3.Dot(Flat(path[spine] - A), ab) / ab.sqrMagnitude;
                    // Only neighbours whose segment lies beside this spine, strictly between its
                    // ends, count.
                    if (t <= 0f || t >= 1f) continue;

                    // Signed distance across this road to the neighbour's centreline.
                    float dist = Vector3.Dot(Flat(A + ab * t - path[spine]), across);
                    float clearance = Mathf.Abs(dist);
                    if (clearance >= half + otherHalf + 0.6f) continue;
                    // The gap is shared by the two roads in proportion to their widths.
                    float reach = Mathf.Max(2.5f, clearance * half / (half + otherHalf) - .3f);
                    float standing = Mathf.Lerp(half, Mathf.Min(half, reach), press);
                    if (dist > 0f) right[spine] = Mathf.Min(right[spine], standing);
                    else left[spine] = Mathf.Min(left[spine], standing);
                }
            }

            // A cut-back reach widens again by at most a quarter unit per unit along the road.
            void Ease(float[] reach)
            {
                // The forward and backward passes together limit how fast reach can grow in both
                // directions.
                for (int i = 1; i < count; i++)
                    reach[i] = Mathf.Min(reach[i], reach[i - 1] + 0.25f * Flat(path[i] - path[i - 1]).magnitude);
                for (int i = count - 2; i >= 0; i--)
                    reach[i] = Mathf.Min(reach[i], reach[i + 1] + 0.25f * Flat(path[i + 1] - path[i]).magnitude);
            }
            Ease(left);
            Ease(right);
            return (left, right);
        }

        /// <summary>
        /// A neighbour the tarmac should press against: a ground segment running
        /// nearly parallel to <paramref name="heading"/>.
        /// </summary>
        static bool Alongside(Vector3 aWorld, Vector3 bWorld, RoadStructure kind, Vector3 heading)
            => kind == RoadStructure.Surface && Flat(bWorld - aWorld).sqrMagnitude > .0001f &&
               Mathf.Abs(Vector3.Dot(Flat(bWorld - aWorld).normalized, heading)) >= .9f;

        /// <summary>
        /// Where a side's reach is cut short, offsets on the tarmac are scaled down
        /// to it and the skirt sits just beyond it.
        /// </summary>
        static float Spread(float offset, float half, float left, float right)
        {
            float reach = offset < 0f ? left : right;
            if (reach >= half) return offset;
            float sign = Mathf.Sign(offset), magnitude = Mathf.Abs(offset);
            // Tarmac offsets are scaled proportionally. Skirt offsets sit 0.3 past the cut reach
            // instead of a full unit.
            return sign * (magnitude <= half + 0.0001f ? magnitude * reach / half
                : reach + Mathf.Min(1f, 0.3f));
        }
    }
}
