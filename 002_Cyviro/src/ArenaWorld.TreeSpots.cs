/*
 * Places trees and breakable roadside props around an arena, and picks roof shapes for its
 * buildings. TreeSpots builds its list in a fixed order: street trees along wide roads first, then
 * roundabout islands, then a jittered grid over open ground weighted by CoveredShare and AreaAt,
 * then optional mapped trees merged through MapSpots and MakeRoom. Water is filtered out last.
 * RoadsideClutterSpots walks the roads the same way, but places cones, billboards and barriers.
 * PlanRoof chooses a style per city from a hash of the building seed, and uses the per-arena
 * PartyWalls cache to keep roof slopes off shared walls. Hip builds the hipped geometry that
 * PlanRoof also falls back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Link and seam helpers for building lookup.
    /// </summary>
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Mapped points of one kind, pushed off the nearest road
        /// to its edge and turned to face it.
        /// </summary>
        static List<(Vector3 At, Vector3 Face, bool OnRoad)> MapSpots(
            ArenaData arena, SegmentGrid grid, PointKind kind, float edge)
        {
            // Each point of the requested kind starts at terrain height; points with no road found
            // within 6 units are kept as they are, with a zero facing and OnRoad false.
            var spots = new List<(Vector3, Vector3, bool)>();
            foreach (var name in arena.Points)
            {
                if (name.Kind != kind) continue;
                Vector3 spot = new Vector3(name.X, arena.Terrain.Sample(name.X, name.Z), name.Z);
                if (!grid.Nearest(spot, 6f, out Vector3 nearest, out float offset, out Vector3 direction))
                {
                    spots.Add((spot, Vector3.zero, false));
                    continue;
                }
                Vector3 push = Flat(spot - nearest);
                // A point lying exactly on the road line has no push direction, so the road
                // direction turned a quarter turn stands in for it.
                Vector3 outward = push.sqrMagnitude > 1e-6f ? push.normalized : new Vector3(direction.z, 0, -direction.x);
                // Only points inside offset + edge are moved; e.g. offset 4 and edge 1.8 move a
                // point 2 units out to 5.8 units along outward, while a point already 7 units out
                // keeps its x and z.
                if (push.magnitude < offset + edge)
                    spot = nearest + outward * (offset + edge);
                // Height comes from the nearest road point even for unmoved points, and Face
                // points back toward the road.
                spot.y = nearest.y;
                spots.Add((spot, -outward, true));
            }
            return spots;
        }

        /// <summary>
        /// Drop rules standing too close to a mapped spot; the street
        /// rows go as well when most mapped spots lie on a road.
        /// </summary>
        static void MakeRoom<T>(List<T> rules, System.Func<T, Vector3> at, int street,
            List<(Vector3 At, Vector3 Face, bool OnRoad)> mapped, float clear)
        {
            // With no mapped points nothing is removed, not even the street rows.
            if (mapped.Count == 0) return;
            // This relies on the first street entries of rules being the street trees, as
            // TreeSpots builds them; e.g. street 40 drops all 40 once 20 or more mapped points
            // were near a road.
            if (mapped.Count((spot) => spot.OnRoad) >= street * 0.5f) rules.RemoveRange(0, street);
            // Buckets are clear units wide, so any mapped point within clear of a rule lies in the
            // rule's cell or one of its eight neighbours, which is all the lookup below checks.
            var cells = new Dictionary<(int, int), List<Vector3>>();
            foreach (var spot in mapped)
            {
                var key = (Mathf.FloorToInt(spot.At.x / clear), Mathf.FloorToInt(spot.At.z / clear));
                if (!cells.TryGetValue(key, out var near)) cells[key] = near = new List<Vector3>();
                near.Add(spot.At);
            }
            rules.RemoveAll((rule) =>
            {
                Vector3 p = at(rule);
                int cx = Mathf.FloorToInt(p.x / clear), cz = Mathf.FloorToInt(p.z / clear);
                for (int gx = cx - 1; gx <= cx + 1; gx++)
                for (int gz = cz - 1; gz <= cz + 1; gz++)
                {
                    if (!cells.TryGetValue((gx, gz), out var near)) continue;
                    // Distance is measured flat, ignoring height.
                    if (near.Any((other) => Flat(other - p).sqrMagnitude < clear * clear)) return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Tree spots: along both kerbs of wide roads, in a ring and
        /// the middle of roundabout islands, and on a jittered grid
        /// over open ground away from the roads.
        /// </summary>
        public static List<(Vector3 At, float Size)> TreeSpots(
            ArenaData arena, float spacing, float sidewalk, float openShare,
            GroundCover cover = null, bool mapped = false)
        {
            var spots = new List<(Vector3 At, float Size)>();
            var grid = new SegmentGrid(arena.Roads, 32f);
            // Fixed seed: the same inputs give the same draws, but every draw below depends on the
            // order of the ones before, so adding or reordering a draw shifts every later spot.
            var random = new System.Random(4127);
            foreach (var road in arena.Roads)
            {
                // Roads narrower than 6 units get no kerb trees.
                if (road.Width < 6f) continue;
                // Distance from the road centre to the tree line, e.g. width 10 with sidewalk 3
                // gives 5 + 2.4 = 7.4; with no sidewalk 1.8 is used.
                float band = road.Width / 2f + (sidewalk > 0 ? sidewalk - 0.6f : 1.8f);
                // next is the arc length of the next tree and along the length walked before the
                // current segment; both carry over between segments, so spacing continues evenly
                // through bends.
                float next = spacing * 0.5f + 5f, along = 0f;
                for (int i = 0; i + 1 < road.Points.Count; i++)
                {
                    Vector3 a = Position(road.Points[i]), b = Position(road.Points[i + 1]);
                    float run = Flat(b - a).magnitude;
                    // Skipped positions still advance next through the loop step, so the remaining
                    // trees keep their spacing.
                    for (; next <= along + run; next += spacing)
                    {
                        // A junction stretch's end square sits on the
                        // kerb a tree would stand on.
                        if (road.Segments[i] != RoadStructure.Surface || run < 0.001f) continue;
                        Vector3 at = Vector3.Lerp(a, b, (next - along) / run);
                        Vector3 tangent = Flat(b - a).normalized;
                        // When the grid reports a crossing within 8 units, both sides of this
                        // position are skipped.
                        if (grid.Crossed(at, tangent, road, 8f)) continue;
                        foreach (int side in new[] { -1, 1 })
                        {
                            // The tangent turned a quarter turn, times side and band, puts one
                            // tree on each kerb.
                            Vector3 tree = at + new Vector3(tangent.z, 0, -tangent.x) * (side * band);
                            // About one in five kerb trees is left out; when that draw already
                            // skips the tree, Near is not called and no size is drawn.
                            if ((float)random.NextDouble() < 0.2f || grid.Near(tree, road, 1.5f)) continue;
                            spots.Add((tree, (float)random.NextDouble()));
                        }
                    }
                    along += run;
                }
            }
            // Marks how many leading entries are street trees; MakeRoom may remove exactly that
            // range.
            int street = spots.Count;
            foreach (var island in arena.Islands)
            {
                // Roughly one tree per 3.5 units of radius, held to 3..9; e.g. radius 14 gives 4
                // and radius 40 gives 9.
                int count = Mathf.Clamp(Mathf.RoundToInt(island.Radius / 3.5f), 3, 9);
                for (int i = 0; i < count; i++)
                {
                    // Even angular steps, each pushed forward by up to 0.3 of a step.
                    float angle = (i + (float)random.NextDouble() * 0.3f) * 2f * Mathf.PI / count;
                    float x = island.X + Mathf.Cos(angle) * island.Radius * 0.55f;
                    float z = island.Z + Mathf.Sin(angle) * island.Radius * 0.55f;
                    // Ring trees sit at 0.55 of the radius, lifted 0.15 plus 45% of a lift of
                    // radius × 0.06 capped at 1.2; the centre tree below gets the full lift.
                    spots.Add((new Vector3(x, island.HeightAt(x, z) + 0.15f
                        + Mathf.Min(1.2f, island.Radius * 0.06f) * 0.45f, z), (float)random.NextDouble()));
                }
                if (island.Radius > 9f)
                    spots.Add((new Vector3(island.X, island.Height + 0.15f
                        + Mathf.Min(1.2f, island.Radius * 0.06f), island.Z), (float)random.NextDouble()));
            }
            // Grid of ShoreRail steps, starting half a step inside the arena bounds.
            for (float x = arena.MinX + ShoreRail * 0.5f; x < arena.MaxX - ShoreRail * 0.5f; x += ShoreRail)
            for (float z = arena.MinZ + ShoreRail * 0.5f; z < arena.MaxZ - ShoreRail * 0.5f; z += ShoreRail)
            {
                // Jitter of up to ±4 units on each axis.
                float jx = ((float)random.NextDouble() - 0.5f) * 8f;
                float jz = ((float)random.NextDouble() - 0.5f) * 8f;
                // All four draws happen before any test, so each cell uses the same four draws
                // whichever earlier cells were rejected.
                float share = (float)random.NextDouble();
                float size = (float)random.NextDouble();
                // A point is kept when share does not exceed the chance; without ground cover the
                // chance is simply openShare.
                if (share > (cover == null ? openShare : CoveredShare(arena, cover, x + jx, z + jz, openShare))) continue;
                Vector3 at = new Vector3(x + jx, 0, z + jz);
                at.y = arena.Terrain.Sample(at.x, at.z);
                // Open-ground trees stay at least sidewalk + 3 away from roads, as the grid
                // reports them.
                if (grid.Near(at, null, sidewalk + 3f)) continue;
                spots.Add((at, size));
            }
            if (mapped)
            {
                // Mapped trees are pushed to the same kerb offset term that band uses for street
                // trees.
                var mappedTrees = MapSpots(arena, grid, PointKind.Tree, sidewalk > 0 ? sidewalk - 0.6f : 1.8f);
                // Generated spots within half a spacing of a mapped tree are cleared, and the
                // street rows may go entirely.
                MakeRoom(spots, (spot) => spot.At, street, mappedTrees, spacing * 0.5f);
                // Mapped trees take their size from a hash of the position rounded to tenths, so a
                // given spot always gets the same size whatever the random sequence did.
                spots.AddRange(mappedTrees.Select((spot) => (spot.At,
                    Hash(Mathf.RoundToInt(spot.At.x * 10f) * 7919 + Mathf.RoundToInt(spot.At.z * 10f), 4127))));
            }
            // Run last so that street, island, open and mapped trees are all kept out of water.
            spots.RemoveAll((spot) => InWater(arena, spot.At));
            return spots;
        }

        /// <summary>
        /// Chance of a tree on open ground at a spot: none on parking,
        /// hard ground, paths, narrow gaps or by water; otherwise by
        /// whether the ground is green and which landscaped area it
        /// lies in.
        /// </summary>
        static float CoveredShare(ArenaData arena, GroundCover cover, float x, float z, float openShare)
        {
            // Any one of these five cover tests sets the chance to zero before greenness or area
            // is looked at.
            if (cover.Sample(cover.Parking, x, z) > -1.5f || cover.Sample(cover.Hard, x, z) > -1f
                || cover.Sample(cover.Path, x, z) < 1.5f || cover.Sample(cover.Gap, x, z) < GardenGap
                || cover.Sample(cover.Water, x, z) > -3f) return 0f;
            // Arenas where Sea.In holds double the chance in most cases below.
            int bunching = Sea.In(arena) ? 2 : 1;
            // Ground that is not green gets openShare, or 2.5 times it with bunching, capped at 1;
            // e.g. 0.1 becomes 0.1 or 0.25.
            if (cover.Sample(cover.Green, x, z) < 1f) return Mathf.Min(1f, openShare * (bunching > 1 ? 2.5f : 1f));
            // A null area falls to the default case.
            switch (AreaAt(arena, x, z))
            {
                case AreaKind.Garden: return 0f;
                case AreaKind.Grass: return 0f;
                // With openShare 0.1: a park gives 0.6, a square 0.15 or 0.3 with bunching, and
                // other ground 0.3 or 0.6; only the square result has no cap at 1.
                case AreaKind.Park: return Mathf.Min(1f, openShare * 6f);
                case AreaKind.Square: return openShare * 1.5f * bunching;
                default: return Mathf.Min(1f, openShare * 3f * bunching);
            }
        }

        /// <summary>The landscaped parcel at a spot, smallest box first.</summary>
        public static AreaKind? AreaAt(ArenaData arena, float x, float z)
        {
            // Each area is first tested against its bounding box; the box area serves as the size
            // measure, and an area whose box is not smaller than the best found so far is skipped,
            // so on ties the earlier area wins.
            AreaKind? result = null;
            float best = float.MaxValue;
            foreach (var area in arena.Areas)
            {
                var outline = area.Outline;
                float lowX = float.MaxValue, highX = float.MinValue, lowZ = float.MaxValue, highZ = float.MinValue;
                foreach (var p in outline)
                {
                    lowX = Mathf.Min(lowX, p.X); highX = Mathf.Max(highX, p.X);
                    lowZ = Mathf.Min(lowZ, p.Z); highZ = Mathf.Max(highZ, p.Z);
                }
                float measure = (highX - lowX) * (highZ - lowZ);
                if (x < lowX || x > highX || z < lowZ || z > highZ || measure >= best) continue;
                bool inside = false;
                // Even-odd ray test: each edge that straddles z and crosses at an x to the right
                // of the point flips inside.
                for (int i = 0, previous = outline.Count - 1; i < outline.Count; previous = i++)
                    if (outline[i].Z > z != outline[previous].Z > z
                        && x < (outline[previous].X - outline[i].X) * (z - outline[i].Z)
                            / (outline[previous].Z - outline[i].Z) + outline[i].X) inside = !inside;
                if (inside) { result = area.Kind; best = measure; }
            }
            return result;
        }

        /// <summary>
        /// Roadside props: cones where a road is crossed, and along
        /// straight stretches billboards, barrier pairs or cone rows,
        /// alternating sides.
        /// </summary>
        public static List<(Vector3 At, Vector3 Face, Breakables.Kind Kind)> RoadsideClutterSpots(
            ArenaData arena, float spacing = 36f, float sidewalk = 2f)
        {
            var spots = new List<(Vector3, Vector3, Breakables.Kind)>();
            var grid = new SegmentGrid(arena.Roads, 32f);
            var random = new System.Random(8819);
            // Shorthand for one uniform draw in [0, 1) from the seeded generator.
            float Next() { return (float)random.NextDouble(); }
            // side flips at every position and is never reset, so alternation runs across road
            // ends and skipped positions too.
            int side = 1;
            foreach (var road in arena.Roads)
            {
                if (road.Width < 6f) continue;
                // Props sit just past half the width: 0.35 beyond it with a sidewalk, 0.6 without.
                float kerb = road.Width / 2f + (sidewalk > 0 ? 0.35f : 0.6f);
                float along = 0f, next = spacing * 0.4f;
                for (int i = 0; i + 1 < road.Points.Count; i++)
                {
                    Vector3 a = Position(road.Points[i]), b = Position(road.Points[i + 1]);
                    float run = Flat(b - a).magnitude;
                    // Non-surface and zero-length segments get no props, but their length still
                    // counts toward along.
                    if (road.Segments[i] != RoadStructure.Surface || run < 0.001f)
                    {
                        along += run;
                        continue;
                    }
                    Vector3 tangent = Flat(b - a).normalized;
                    Vector3 across = new Vector3(tangent.z, 0, -tangent.x);
                    for (; next <= along + run; next += spacing)
                    {
                        Vector3 at = Vector3.Lerp(a, b, (next - along) / run);
                        side = -side;
                        Vector3 outward = across * side;
                        // Near a crossing, two or three cones step 0.25 further out each and
                        // spread 1.4 apart, centred on the position; e.g. three cones sit at -1.4,
                        // 0 and 1.4 along the road.
                        if (grid.Crossed(at, tangent, road, 10f))
                        {
                            int count = Next() < 0.6f ? 3 : 2;
                            for (int c = 0; c < count; c++)
                            {
                                Vector3 cone = at + outward * (kerb + c * 0.25f) + tangent * (c * 1.4f - (count - 1) * 0.7f);
                                if (!grid.Near(cone, road, 1.2f)) spots.Add((cone, -outward, Breakables.Kind.Cone));
                            }
                        }
                        else if (Next() < 0.55f)
                        {
                            if (Next() < 0.28f)
                            {
                                Vector3 board = at + outward * kerb;
                                // Billboards and barriers face along the road, while cones face
                                // back toward it.
                                if (!grid.Near(board, road, 1.2f)) spots.Add((board, tangent, Breakables.Kind.Billboard));
                            }
                            else if (Next() < 0.42f)
                            {
                                Vector3 first = at + outward * kerb - tangent * 0.85f;
                                Vector3 second = at + outward * kerb + tangent * 0.85f;
                                if (!grid.Near(first, road, 1.2f)) spots.Add((first, tangent, Breakables.Kind.Barrier));
                                if (!grid.Near(second, road, 1.2f)) spots.Add((second, tangent, Breakables.Kind.Barrier));
                            }
                        }
                        else
                        {
                            // Three cones 1.5 apart along the road, all at the kerb line.
                            for (int c = 0; c < 3; c++)
                            {
                                Vector3 cone = at + outward * kerb + tangent * ((c - 1) * 1.5f);
                                if (!grid.Near(cone, road, 1.2f)) spots.Add((cone, -outward, Breakables.Kind.Cone));
                            }
                        }
                    }
                    along += run;
                }
            }
            // Filtered after placement so that no prop stands in water.
            spots.RemoveAll((spot) => InWater(arena, spot.Item1));
            return spots;
        }

        /// <summary>
        /// The roof a building gets in a city: hipped, mansard or a
        /// parapet ring; null where it keeps its flat top.
        /// </summary>
        public static RoofPlan PlanRoof(ArenaData arena, int index, City city, bool crowns)
        {
            // With the roof layer disabled, every building keeps its flat top.
            if (!GraphicsLayers.On(GraphicsLayers.Layer.Roofs)) return null;
            var building = arena.Buildings[index];
            // A zero seed is replaced by index × 7919, so pick still differs between buildings.
            int seed = building.Seed != 0 ? building.Seed : index * 7919;
            var kind = building.Kind;
            float height = building.Top - building.Base;
            // These kinds, crowned buildings, and buildings that carry another or have a setback
            // all stay flat.
            if (crowns || kind == BuildingKind.Industrial || kind == BuildingKind.Civic || kind == BuildingKind.Office
                || kind == BuildingKind.Religious
                || Carries(arena, index) || Setback(arena, index) != null) return null;
            float area = Area(building.Footprint);
            // Footprints under 30 or over RoofLargest in area stay flat.
            if (area < 30f || area > RoofLargest) return null;
            bool low = kind == BuildingKind.House || kind == BuildingKind.Residential;
            // One hash value drives every city threshold below, so the choice is repeatable per
            // building.
            float pick = Hash(seed, 811);
            RoofStyle style = RoofStyle.Flat;
            float surface = 0f, pitch = 0f;
            // e.g. in London a residential block 20 high with pick 0.6 gets a parapet, and with
            // pick 0.3 it gets a 35° hipped roof.
            switch (city)
            {
                case City.Paris:
                    if (kind == BuildingKind.House) { style = RoofStyle.Hipped; surface = 1f; pitch = 35f; }
                    else if (height >= 12f && pick < 0.85f) { style = RoofStyle.Mansard; surface = 2f; }
                    break;
                case City.London:
                    if (low && height <= 26f)
                    {
                        if (pick < 0.55f) { style = RoofStyle.Hipped; surface = 1f; pitch = 35f; }
                        else style = pick < 0.8f ? RoofStyle.Parapet : RoofStyle.Flat;
                    }
                    else style = pick < 0.5f ? RoofStyle.Parapet : RoofStyle.Flat;
                    break;
                case City.Istanbul:
                    // Istanbul masonry buildings may be hipped at any height up to the later
                    // limit; other eras need to be low and at most 36 high.
                    if (EraOf(arena, index) == Era.Masonry)
                    {
                        if (pick < 0.45f) { style = RoofStyle.Hipped; surface = 3f; pitch = 26f; }
                        else style = pick < 0.8f ? RoofStyle.Parapet : RoofStyle.Flat;
                    }
                    else if (low && height <= 36f && pick < 0.55f) { style = RoofStyle.Hipped; surface = 3f; pitch = 26f; }
                    break;
                case City.SanFrancisco:
                    // San Francisco buildings over 30 high stay flat.
                    if (height > 30f) break;
                    if (pick < 0.62f) style = RoofStyle.Parapet;
                    else if (pick < 0.8f && low) { style = RoofStyle.Hipped; surface = 1f; pitch = 30f; }
                    break;
                default:
                    if (kind == BuildingKind.House && pick < 0.5f) { style = RoofStyle.Hipped; surface = 3f; pitch = 28f; }
                    break;
            }
            // Parapets are allowed at any height; pitched styles only up to PitchedTallest.
            if (style == RoofStyle.Flat || (style != RoofStyle.Parapet && height > PitchedTallest)) return null;

            var outline = building.Footprint;
            // Shared edges get slope 0, so no roof face rises from a party wall; open counts the
            // free edges.
            bool[] party = PartyWalls(arena)[index];
            var slopes = new float[outline.Count];
            int open = 0;
            for (int i = 0; i < slopes.Length; i++)
            {
                slopes[i] = party[i] ? 0f : 1f;
                if (!party[i]) open++;
            }
            // A pitched roof needs at least one free edge to slope from; a parapet does not.
            if (style != RoofStyle.Parapet && open == 0) return null;

            var plan = new RoofPlan { Style = style, Surface = surface, Pitch = pitch, Slopes = slopes };
            switch (style)
            {
                case RoofStyle.Parapet:
                    // The parapet ring is the outline inset 0.3 on all edges, and eaves and peak
                    // both sit at the building top; a failed inset leaves the building flat.
                    plan.Peak = Offset(outline, 0.3f, null);
                    if (plan.Peak == null) return null;
                    plan.Eaves = new List<Point2>(outline);
                    plan.EavesHeight = plan.PeakHeight = building.Top;
                    return plan;
                case RoofStyle.Mansard:
                    plan.Eaves = new List<Point2>(outline);
                    plan.EavesHeight = building.Top;
                    // If the mansard break inset fails or encloses under 12 square units, a 28°
                    // hip is used instead, and that may itself return null.
                    plan.Break = Offset(outline, MansardIn, slopes);
                    if (plan.Break == null || Area(plan.Break) < 12f)
                        return Hip(outline, building.Top, plan, 2f, 28f, slopes);
                    // The upper part rises at 16° over an inset of up to 6; e.g. inset 4 puts the
                    // peak about 1.15 above the break, while an inset of 0.6 or less leaves the
                    // top flat at the break.
                    plan.BreakHeight = building.Top + 3.5f;
                    float inset = LargestInset(plan.Break, 6f, slopes);
                    plan.Peak = inset > 0.6f ? Offset(plan.Break, inset, slopes) : plan.Break;
                    plan.PeakHeight = plan.BreakHeight + (inset > 0.6f ? inset * Mathf.Tan(16f * Mathf.Deg2Rad) : 0f);
                    return plan;
                default:
                    return Hip(outline, building.Top, plan, surface, pitch, slopes);
            }
        }

        /// <summary>
        /// A hipped roof over the outline, with a small overhang
        /// where the outline can be pushed out; null when too narrow.
        /// </summary>
        static RoofPlan Hip(IReadOnlyList<Point2> outline, float top, RoofPlan plan,
            float surface, float pitch, float[] slopes)
        {
            // A negative offset pushes the eaves 0.35 out on the sloped edges; if that fails, the
            // bare outline is used with no overhang.
            var eaves = Offset(outline, -0.35f, slopes);
            float overhang = eaves != null ? 0.35f : 0f;
            if (eaves == null) eaves = new List<Point2>(outline);
            // Insets under 1.2 are too narrow for a hip and give null, which PlanRoof passes on as
            // a flat roof.
            float inset = LargestInset(eaves, 7f, slopes);
            if (inset < 1.2f) return null;
            float rise = Mathf.Tan(pitch * Mathf.Deg2Rad);
            plan.Style = RoofStyle.Hipped;
            plan.Surface = surface;
            plan.Pitch = pitch;
            plan.Eaves = eaves;
            // The eaves drop by overhang × rise so the slope still meets the wall top; e.g. at 35°
            // the rise is about 0.70, the eaves sit 0.245 below the top, and an inset of 5 puts
            // the peak 3.5 above the eaves.
            plan.EavesHeight = top - overhang * rise;
            plan.Peak = Offset(eaves, inset, slopes);
            plan.PeakHeight = plan.EavesHeight + inset * rise;
            return plan;
        }

        /// <summary>
        /// Which edges of each footprint touch another building,
        /// cached per arena. Edges are binned into a coarse grid and
        /// each edge is sampled at three points just outside it.
        /// </summary>
        public static List<bool[]> PartyWalls(ArenaData arena)
        {
            // The lock covers the lookup and the full computation, so concurrent callers for one
            // arena wait and share one result.
            lock (Parties)
            {
            if (Parties.TryGetValue(arena, out var existing)) return existing;

            // A building standing on another shares no wall with it.
            var from = new float[arena.Buildings.Count];
            // Over(upper, lower) holds when upper's walls start above its base and lower's top
            // reaches no higher than that start plus MeetSlack; such pairs are ignored in both
            // orders.
            for (int i = 0; i < from.Length; i++) from[i] = WallsFrom(arena, i);
            bool Over(int upper, int lower) { return from[upper] > arena.Buildings[upper].Base && arena.Buildings[lower].Top <= from[upper] + MeetSlack; }

            // Tile is the bucket size, Near the distance at which a sample counts as touching an
            // edge, and Close how far outside the edge samples are taken.
            const float Tile = 12f, Near = 0.6f, Close = 0.25f;
            var cells = new Dictionary<(int, int), List<(int Building, Vector2 A, Vector2 B)>>();
            // Each edge goes into every cell its box, grown by Near, touches, so a sample only
            // needs to look in its own cell.
            for (int b = 0; b < arena.Buildings.Count; b++)
            {
                var outline = arena.Buildings[b].Footprint;
                for (int e = 0; e < outline.Count; e++)
                {
                    Vector2 a = V(outline[e]), b2 = V(outline[(e + 1) % outline.Count]);
                    for (int cx = Mathf.FloorToInt((Mathf.Min(a.x, b2.x) - Near) / Tile);
                         cx <= Mathf.FloorToInt((Mathf.Max(a.x, b2.x) + Near) / Tile); cx++)
                    for (int cz = Mathf.FloorToInt((Mathf.Min(a.y, b2.y) - Near) / Tile);
                         cz <= Mathf.FloorToInt((Mathf.Max(a.y, b2.y) + Near) / Tile); cz++)
                    {
                        if (!cells.TryGetValue((cx, cz), out var near)) cells[(cx, cz)] = near = new List<(int, Vector2, Vector2)>();
                        near.Add((b, a, b2));
                    }
                }
            }

            var shared = new List<bool[]>(arena.Buildings.Count);
            for (int b = 0; b < arena.Buildings.Count; b++)
            {
                var outline = arena.Buildings[b].Footprint;
                var flags = new bool[outline.Count];
                for (int e = 0; e < outline.Count; e++)
                {
                    Vector2 a = V(outline[e]), b2 = V(outline[(e + 1) % outline.Count]);
                    float length = (b2 - a).magnitude;
                    // Edges shorter than 0.5 always stay unshared.
                    if (length < 0.5f) continue;
                    // Unit normal of the edge, taken as its outward side; samples sit Close along
                    // it.
                    Vector2 outward = new Vector2(b2.y - a.y, a.x - b2.x) / length;
                    int deep = 0;
                    // Samples are taken at fractions SlabLift, 0.5 and 0.8 along the edge.
                    foreach (float t in new[] { SlabLift, 0.5f, 0.8f })
                    {
                        Vector2 sample = Vector2.Lerp(a, b2, t) + outward * Close;
                        if (!cells.TryGetValue((Mathf.FloorToInt(sample.x / Tile),
                            Mathf.FloorToInt(sample.y / Tile)), out var near)) continue;
                        foreach (var (other, c, d) in near)
                        {
                            if (other == b || Over(b, other) || Over(other, b)) continue;
                            Vector2 ab = d - c;
                            float along = Mathf.Clamp01(Vector2.Dot(sample - c, ab)
                                / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                            // Each sample counts at most once, and an edge is shared when at least
                            // two of its three samples touch another building's edge.
                            if ((c + ab * along - sample).magnitude <= Near) { deep++; break; }
                        }
                    }
                    flags[e] = deep >= 2;
                }
                shared.Add(flags);
            }
            // Cached per arena object; changes to its buildings after this point are not picked
            // up.
            Parties.Add(arena, shared);
            return shared;
            }
        }
    }
}
