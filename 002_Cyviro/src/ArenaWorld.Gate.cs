using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The street furniture and garden clutter an arena is dressed in
    /// beyond its props: lamps, bins and benches by the paths, cars left in
    /// the parking. Everything is placed afterwards and deterministically,
    /// against the same rasters the ground was painted from, so the furniture
    /// always agrees with what the ground shows.
    /// </summary>
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Lamps and benches along the park paths, alternating sides, and now
        /// and then a bin beside a bench: only on green ground, clear of the
        /// path itself, the streets, the buildings and the water, and not
        /// crowding what already stands.
        /// </summary>
        static void ParkPieces(ArenaData arena, GroundCover cover,
            Dictionary<(int, int), List<Vector3>> taken, System.Random random, List<GroundPiece> pieces)
        {
            float Next() => (float)random.NextDouble();

            // The side flips on every attempt and carries across paths and across the lamp and
            // bench passes, including attempts later rejected. Changing that shifts which side
            // everything lands on.
            int side = 1;
            foreach (ArenaPath path in arena.Paths)
            {
                var line = path.Points.Select(p => new Vector3(p.X, 0f, p.Z)).ToList();
                float length = 0f;
                for (int i = 0; i + 1 < line.Count; i++)
                    length += (line[i + 1] - line[i]).magnitude;

                // Lamps every 26 m from 8 m in, benches every BenchEvery from 21 m in.
                foreach (var (every, first, bench) in new[] { (26f, 8f, false), (BenchEvery, 21f, true) })
                {
                    // Nothing is placed in the last 4 m of a path. A path shorter than first + 4 m
                    // gets nothing from that pass.
                    for (float at = first; at < length - 4f; at += every)
                    {
                        var (point, segment) = Along(line, at);
                        var direction = Flat(line[Mathf.Min(segment + 1, line.Count - 1)] - line[segment]).normalized;
                        // A zero-length segment gives a zero direction, which has no outward side,
                        // so the spot is skipped.
                        if (direction.sqrMagnitude < 0.5f)
                            continue;
                        side = -side;
                        var outward = new Vector3(direction.z, 0f, -direction.x) * side;
                        // Benches sit 0.95 m past the path edge and lamps 0.6 m.
                        var spot = point + outward * (path.Width / 2f + (bench ? 0.95f : 0.6f));
                        // Each spot must pass every ground-cover test and keep a 1.4 m clearance
                        // from what is already taken.
                        if (cover.Sample(cover.Green, spot.x, spot.z) < 0.3f
                            || cover.Sample(cover.Path, spot.x, spot.z) < 0.15f
                            || cover.Sample(cover.Street, spot.x, spot.z) < 1f
                            || cover.Sample(cover.Building, spot.x, spot.z) < 1.5f
                            || cover.Sample(cover.Water, spot.x, spot.z) > -0.5f
                            || Crowded(taken, spot, spot, 1.4f))
                            continue;
                        pieces.Add(bench
                            ? new GroundPiece("Bench", Grounded(arena, spot), -outward, Breakables.Kind.Bench, 0f)
                            : new GroundPiece("ParkLamp", Grounded(arena, spot), -outward, Breakables.Kind.Post, 0f));
                        Take(taken, spot);

                        // Only benches can get a bin, and only about 40% of them (a roll of 0.4 or
                        // less).
                        if (!bench || Next() > 0.4f)
                            continue;
                        var binSpot = spot + direction * 1.4f;
                        if (cover.Sample(cover.Water, binSpot.x, binSpot.z) > -0.5f
                            || Crowded(taken, binSpot, binSpot, 0.8f))
                            continue;
                        pieces.Add(new GroundPiece("Bin", Grounded(arena, binSpot), -outward, Breakables.Kind.Bin, 0f));
                        Take(taken, binSpot);
                    }
                }
            }
        }

        /// <summary>
        /// Cars in the parking areas, bay by bay on the layout the ground was
        /// painted with (two rows of bays to a 17.8 m aisle), about half of the
        /// bays filled; and a parking sign at the corner nearest the street of
        /// every area with six bays or more.
        /// </summary>
        static void CarParks(ArenaData arena, GroundCover cover,
            Dictionary<(int, int), List<Vector3>> taken, System.Random random, int carModels, int paints,
            List<GroundPiece> pieces, List<ParkedCar> cars)
        {
            float Next() => (float)random.NextDouble();

            foreach (ArenaArea area in arena.Areas.Where(area => area.Kind == AreaKind.Parking))
            {
                IReadOnlyList<Point2> outline = area.Outline;
                float middleX = outline.Average(p => p.X);
                float middleZ = outline.Average(p => p.Z);
                var (angle, offset) = GroundCover.BayLayout(outline);
                var along = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var across = new Vector3(-along.z, 0f, along.x);
                float minAlong = outline.Min(p => p.X * along.x + p.Z * along.z);
                float maxAlong = outline.Max(p => p.X * along.x + p.Z * along.z);
                float minAcross = outline.Min(p => p.X * across.x + p.Z * across.z);
                float maxAcross = outline.Max(p => p.X * across.x + p.Z * across.z);

                int bays = 0;
                // Rows start one before the floor so bays straddling minAcross are still tried.
                // The aisle repeats every 17.8 m.
                for (int row = Mathf.FloorToInt((minAcross - offset) / 17.8f) - 1; offset + row * 17.8f < maxAcross; row++)
                {
                    // The shifts 2.7 and 15.1 (about 17.8 - 2.7) place the two bay rows
                    // symmetrically in each period, facing opposite ways.
                    foreach (var (shift, facing) in new[] { (2.7f, -1f), (15.099999f, 1f) })
                    {
                        float x = offset + row * 17.8f + shift;
                        // Bays are 2.7 m wide along the aisle, and a bay's centre is at (slot +
                        // 0.5) * 2.7. For example, slot 3 is centred at 9.45 m.
                        for (int slot = Mathf.FloorToInt(minAlong / 2.7f); (slot + 0.5f) * 2.7f < maxAlong; slot++)
                        {
                            var centre = along * ((slot + 0.5f) * 2.7f) + across * x;
                            if (!InBay(cover, centre, along, across))
                                continue;
                            // Bays are counted whether or not a car is placed, so the sign depends
                            // on the layout alone and not on the random fill.
                            bays++;
                            // The checks short-circuit, so a random number is drawn only while
                            // under MaximumParked with models available. Reordering these checks
                            // changes every later draw and the whole deterministic layout.
                            if (cars.Count >= MaximumParked || carModels == 0 || Next() > 0.5f
                                || Crowded(taken, centre, centre, 1.6f))
                                continue;
                            // Mostly nosed in, now and then reversed, never quite square.
                            var heading = across * (facing * (Next() < 0.75f ? 1 : -1));
                            heading = Quaternion.Euler(0f, (Next() - 0.5f) * 5f, 0f) * heading;
                            var jitter = along * ((Next() - 0.5f) * 0.25f) + across * ((Next() - 0.5f) * 0.3f);
                            // Max(1, paints) keeps the bound positive, so a paint count of zero or
                            // less always yields paint 0.
                            cars.Add(new ParkedCar(random.Next(carModels), random.Next(Mathf.Max(1, paints)),
                                Grounded(arena, centre + jitter), heading));
                            Take(taken, centre);
                        }
                    }
                }

                if (bays < 6)
                    continue;
                // The outline vertex with the lowest street sample is taken as the corner nearest
                // the street.
                var corner = outline.OrderBy(p => cover.Sample(cover.Street, p.X, p.Z)).First();
                var inward = new Vector3(middleX - corner.X, 0f, middleZ - corner.Z).normalized;
                // The sign is stepped 1.2 m inward from that corner toward the vertex average so
                // that it stands inside the area.
                var sign = new Vector3(corner.X, 0f, corner.Z) + inward * 1.2f;
                if (cover.Sample(cover.Street, sign.x, sign.z) < 0.2f
                    || cover.Sample(cover.Building, sign.x, sign.z) < 0.5f
                    || Crowded(taken, sign, sign, 1f))
                    continue;
                pieces.Add(new GroundPiece("ParkingSign", Grounded(arena, sign), -inward, Breakables.Kind.Post, 0f));
                Take(taken, sign);
            }
        }

        /// <summary>Whether a car fits the bay: its four corners and middle all on parking, clear of streets, buildings and paths.</summary>
        static bool InBay(GroundCover cover, Vector3 centre, Vector3 along, Vector3 across)
        {
            foreach (var (u, v) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f), (0f, 0f) })
            {
                var p = centre + along * (u * 1.1f) + across * (v * 2.4f);
                if (cover.Sample(cover.Parking, p.x, p.z) < 0.25f
                    || cover.Sample(cover.Street, p.x, p.z) < 0.3f
                    || cover.Sample(cover.Building, p.x, p.z) < 0.4f
                    || cover.Sample(cover.Path, p.x, p.z) < 0.2f)
                    return false;
            }
            return true;
        }

        /// <summary>The point this far along a line, flat, and the segment it is on; past the end, the last point.</summary>
        static (Vector3, int) Along(List<Vector3> line, float distance)
        {
            for (int i = 0; i + 1 < line.Count; i++)
            {
                float length = Flat(line[i + 1] - line[i]).magnitude;
                if (distance <= length)
                    return (Vector3.Lerp(line[i], line[i + 1], length > 0f ? distance / length : 0f), i);
                distance -= length;
            }
            // Past the end, the last point is returned on the last segment. A single-point line
            // gives segment 0, and an empty line throws.
            return (line[line.Count - 1], Math.Max(0, line.Count - 2));
        }

        /// <summary>A weighted pick: the choice whose share the roll falls in, else the last.</summary>
        static string Pick((string, float)[] choices, float roll)
        {
            foreach (var (choice, weight) in choices)
            {
                if (roll < weight)
                    return choice;
                roll -= weight;
            }
            // A roll beyond the total weight falls to the last choice. An empty array throws.
            return choices[choices.Length - 1].Item1;
        }

        /// <summary>
        /// Each graph edge's road half-width, from the traced road segment
        /// nearest its middle; 3.5 m where none is near.
        /// </summary>
        public static float[] HalfWidths(ArenaData arena)
        {
            RoadGraph graph = arena.Graph;
            var halfWidths = new float[graph.Edges.Count];
            var grid = new SegmentGrid(arena.Roads, 32f);
            var near = new List<(Vector3, Vector3, float, RoadStructure, ArenaRoad)>();
            for (int e = 0; e < halfWidths.Length; e++)
            {
                RoadEdge edge = graph.Edges[e];
                RoadNode from = graph.Nodes[edge.From];
                RoadNode to = graph.Nodes[edge.To];
                var middle = new Vector3((from.X + to.X) / 2f, (from.Height + to.Height) / 2f, (from.Z + to.Z) / 2f);
                grid.Nearby(middle, 2f, null, near);
                float best = float.MaxValue;
                // The 3.5 m default stays when no traced segment lies within 2 m of the edge's
                // middle.
                halfWidths[e] = 3.5f;
                foreach (var (start, end, halfWidth, _, _) in near)
                {
                    var run = end - start;
                    run.y = 0f;
                    // A segment with almost no horizontal length is treated as its start point,
                    // and t is clamped so the nearest point stays on the segment.
                    float t = run.sqrMagnitude < 1e-06f ? 0f
                        : Mathf.Clamp01(Vector3.Dot(middle - start, run) / run.sqrMagnitude);
                    var off = middle - (start + run * t);
                    // Distance is measured flat, so height differences between the edge and the
                    // road never change which segment wins.
                    off.y = 0f;
                    if (off.sqrMagnitude < best)
                    {
                        best = off.sqrMagnitude;
                        halfWidths[e] = halfWidth;
                    }
                }
            }
            return halfWidths;
        }

        /// <summary>The building the gate stands in, in the Berlin arena only; -1 elsewhere.</summary>
        static int GateOf(ArenaData arena)
        {
            // Only the arena named BerlinGate has a gate. Every other arena returns -1.
            if (arena.Name != BerlinGate)
                return -1;
            // The fixed gate spot is projected into this arena's local frame with its own origin
            // and scale before the footprint test.
            Point2 spot = new GeoProjection(arena.Origin, arena.WorldScale).ToLocal(GateSpot);
            for (int i = 0; i < arena.Buildings.Count; i++)
            {
                if (Inside(arena.Buildings[i].Footprint, spot))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds the gate's site and clears it: the buildings under the gate
        /// and where the gatehouses go are taken out, those on the square in
        /// front of it cut down to its eaves. Null where the arena has no gate.
        /// </summary>
        public static GateSite? TakeGate(ArenaData arena)
        {
            if (arena == null)
                return null;
            int gate = GateOf(arena);
            if (gate < 0)
                return null;
            GateSite site = SiteOf(arena.Buildings[gate].Footprint);
            float halfLong = GateHalfLong * arena.WorldScale;
            float halfDeep = GateHalfDeep * arena.WorldScale;
            // Walk backwards, because RemoveAt shifts every later index; Rebuilt also writes back
            // by index, so a forward walk would skip or rewrite the wrong building.
            for (int i = arena.Buildings.Count - 1; i >= 0; i--)
            {
                var footprint = arena.Buildings[i].Footprint;
                float ax = 0f, az = 0f;
                foreach (var p in footprint) { ax += p.X; az += p.Z; }
                // Buildings are tested by their vertex centroid relative to the gate's middle, on
                // the site's axes.
                var centroid = new Vector2(ax / footprint.Count, az / footprint.Count) - site.Middle;
                float along = Mathf.Abs(Vector2.Dot(centroid, site.Along));
                float front = Vector2.Dot(centroid, site.Front);
                // The gatehouse band runs along the gate on either side (absolute along) and only
                // on the front side, out to 29 m, scaled by WorldScale.
                bool house = along > 16f * arena.WorldScale && along < HouseTo * arena.WorldScale
                    && front > 0f && front < 29f * arena.WorldScale;
                // Buildings under the gate or in a gatehouse band are removed. Buildings on the
                // square in front of the gate are cut down and kept.
                if ((along <= halfLong && Mathf.Abs(front) <= halfDeep) || house)
                    arena.Buildings.RemoveAt(i);
                else if (along < SquareWide * arena.WorldScale && front > 0f && front < SquareLong * arena.WorldScale)
                    Rebuilt(arena, i);
            }
            return site;
        }

        /// <summary>A building on the square, in limestone and no higher than the square's eaves.</summary>
        static void Rebuilt(ArenaData arena, int index)
        {
            ArenaBuilding building = arena.Buildings[index];
            // The seed is recorded in Limestone before the building is replaced.
            Limestone.Add(building.Seed);
            // Min keeps the eaves from ever raising a building that is already lower.
            float eaves = Mathf.Min(building.Top, building.Base + SquareEaves * arena.WorldScale);
            arena.Buildings[index] = new ArenaBuilding(building.Base, eaves, building.Footprint,
                Mathf.Min(building.Levels, 7f), building.Seed, BuildingKind.Civic);
        }

        static GateSite SiteOf(IReadOnlyList<Cyviro.World.Point2> outline)
        {
            float ax = 0f, az = 0f;
            foreach (var p in outline) { ax += p.X; az += p.Z; }
            ax /= outline.Count; az /= outline.Count;
            // The footprint's long axis: take the principal direction of the
            // block and its perpendicular.
            float sxx = 0f, szz = 0f, sxz = 0f;
            foreach (var p in outline)
            {
                float dx = p.X - ax, dz = p.Z - az;
                sxx += dx * dx; szz += dz * dz; sxz += dx * dz;
            }
            // Half of atan2 over the second moments gives the footprint's principal axis. For
            // example, points spread only along x give sxz = 0 and sxx > szz, so the angle is 0
            // and along is (1, 0).
            float angle = 0.5f * Mathf.Atan2(2f * sxz, sxx - szz);
            var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // The axis sign is arbitrary, so front is flipped to point east (positive x). Without
            // that, the gate and the cleared square could land on either side.
            var front = new Vector2(along.y, -along.x);
            // Front is the east one.
            if (front.x < 0f) front = -front;
            // The middle of the footprint's box on those axes.
            float minAlong = float.MaxValue, maxAlong = float.MinValue;
            float minFront = float.MaxValue, maxFront = float.MinValue;
            foreach (var p in outline)
            {
                var v = new Vector2(p.X, p.Z);
                float a = Vector2.Dot(v, along), f = Vector2.Dot(v, front);
                minAlong = Mathf.Min(minAlong, a); maxAlong = Mathf.Max(maxAlong, a);
                minFront = Mathf.Min(minFront, f); maxFront = Mathf.Max(maxFront, f);
            }
            // The middle is the centre of the box on the principal axes, not the vertex centroid,
            // so extra vertices along one wall do not pull it aside.
            var middle = along * ((minAlong + maxAlong) / 2f) + front * ((minFront + maxFront) / 2f);
            return new GateSite(middle, along, front);
        }

        /// <summary>
        /// Stands the gate prop on its site in the landmark stone, with
        /// colliders for its walls and its top, a gatehouse each side, and
        /// floodlights on it where the look has headlights.
        /// </summary>
        public static void StandGate(PrototypeArena owner, WorldLook look, GateSite site, Transform parent)
        {
            var asset = Resources.Load<GameObject>("CityProps/BrandenburgGate");
            if (asset == null)
                return;
            var arena = owner.Arena;
            // Where no ground height is found, 0 is used.
            float y = GroundAt(arena.Terrain, site.Middle.x, site.Middle.y) ?? 0f;
            var position = new Vector3(site.Middle.x, y, site.Middle.y);
            PropBatches.Ground(position, out position, 8f);
            var rotation = Quaternion.LookRotation(new Vector3(site.Front.x, 0f, site.Front.y), Vector3.up);
            var gate = UnityEngine.Object.Instantiate(asset, position, rotation, parent);
            gate.name = "Brandenburg Gate";
            gate.transform.localScale = Vector3.one * arena.WorldScale;
            // The landmark stone, else the look's body material.
            var stone = owner.LandmarkStone()
                ?? (look != null ? StreetFurniture.Palette(owner, look)("Body", true) : null);
            // Every renderer shares one material. If there is no landmark stone and no look, that
            // material is null.
            foreach (var renderer in gate.GetComponentsInChildren<Renderer>())
                renderer.sharedMaterial = stone;
            // One collider is added per wall, so the openings between walls stay passable.
            foreach (var (left, right, halfDeep, height) in GateWalls)
            {
                var opening = gate.AddComponent<BoxCollider>();
                opening.center = new Vector3((left + right) / 2f, height / 2f, 0f);
                opening.size = new Vector3(right - left, height, halfDeep * 2f);
            }
            var soffit = gate.AddComponent<BoxCollider>();
            soffit.center = new Vector3(0f, 19.6f, 0f);
            soffit.size = new Vector3(33.5f, 12.4f, ShoreRail);

            // The gatehouses, one each side.
            foreach (int side in new[] { -1, 1 })
            {
                Gatehouse(owner, stone,
                    site.Middle + site.Along * (side * HouseAlong * arena.WorldScale)
                        + site.Front * (HouseFront * arena.WorldScale), rotation, parent);
            }
            // Breakables are cleared over the gate's scaled box, extended 9 m along its forward
            // axis.
            owner.Breakables?.Clear(position, rotation,
                new Vector3(GateHalfLong, 8f, GateHalfDeep) * arena.WorldScale + Vector3.forward * 9f);

            // Floodlights are added only when the look has headlights on.
            if (look == null || look.HeadlightIntensity <= 0f)
                return;
            foreach (int side in new[] { -1, 1 })
            {
                Floodlight(gate.transform, new Vector3(0f, 1.2f, side * 30f),
                    new Vector3(0f, ShoreRail, 0f), 110f, 90f, 60f);
                Floodlight(gate.transform, new Vector3(0f, OpeningRoadReach, side * 16f),
                    new Vector3(0f, 23f, 0f), 70f, 45f, 30f);
            }
        }

        static void Gatehouse(PrototypeArena owner, Material stone, Vector2 middle,
            Quaternion facing, Transform parent)
        {
            var arena = owner.Arena;
            var asset = Resources.Load<GameObject>("CityProps/Torhaus");
            if (asset == null)
                return;
            var position = new Vector3(middle.x, GroundAt(arena.Terrain, middle.x, middle.y) ?? 0f,
                middle.y);
            PropBatches.Ground(position, out position, 8f);
            var house = UnityEngine.Object.Instantiate(asset, position, facing, parent);
            house.name = "Gatehouse";
            house.transform.localScale = Vector3.one * arena.WorldScale;
            foreach (var renderer in house.GetComponentsInChildren<Renderer>())
                renderer.sharedMaterial = stone;
            var box = house.AddComponent<BoxCollider>();
            box.center = Vector3.up * (HouseSize.y / 2f);
            box.size = HouseSize;
            // The clearance is the house's half size plus 1.5 m on each side, scaled, with the
            // full height kept.
            owner.Breakables?.Clear(position, facing,
                (HouseSize / 2f + new Vector3(1.5f, HouseSize.y / 2f, 1.5f)) * arena.WorldScale);
        }

        /// <summary>
        /// A spot lamp on the gate, aimed at a point on it, casting no shadows.
        /// </summary>
        static void Floodlight(Transform gate, Vector3 at, Vector3 aim, float angle,
            float range, float intensity)
        {
            var lamp = new GameObject("Gate floodlight");
            lamp.transform.SetParent(gate, false);
            lamp.transform.localPosition = at;
            // The aim is given in the gate's local space and converted to world space before
            // LookAt.
            lamp.transform.LookAt(gate.TransformPoint(aim));
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Spot;
            light.spotAngle = angle;
            // The inner cone is 55% of the outer cone, so the beam edge is soft.
            light.innerSpotAngle = angle * 0.55f;
            light.range = range;
            light.intensity = intensity;
            light.color = new Color(1f, 0.83f, 0.6f); // tungsten
            light.shadows = LightShadows.None;
        }
    }
}
