using System;
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    // The street furniture, rooftop fixtures and renovation covers an arena is dressed with. Which pieces
    // go where depends on the city the arena stands in, and the same arena always gets the same pieces.
    public static partial class ArenaWorld
    {
        // The street furniture for an arena's junctions and roads, chosen by the city it stands in.
        // Protected kinds keep their distance from one another and from the taken points.
        public static List<CityProp> CityPropSpots(ArenaData arena, float sidewalk, IEnumerable<Vector3> taken, City city, bool plannedSigns = false, bool daytime = false)
        {
            Cyviro.World.Junction plannedAt = default;
            bool newYork = InNewYork(arena);
            bool berlin = InBerlin(arena);
            bool tokyo = InTokyo(arena);
            var spots = new List<CityProp>();
            // The seed depends on the city alone, so an arena gets the same furniture every time
            // for a given city.
            var random = new System.Random(7717 + (int)city);
            var grid = new SegmentGrid(arena.Roads, 32f);
            var occupied = new Dictionary<(int, int), List<(Vector3 At, float Radius)>>();
            var lastOf = new Dictionary<string, List<Vector3>>();
            // The spacing each protected model keeps, recorded as it is asked for.
            var protect = new Dictionary<string, float>();
            float Unit() => (float)random.NextDouble();
            // Cells are 8 units wide.
            (int, int) CellOf(Vector3 at) => (Mathf.FloorToInt(at.x / 8f), Mathf.FloorToInt(at.z / 8f));
            void Protect(Vector3 at, float room)
            {
                if (!occupied.TryGetValue(CellOf(at), out var taken)) occupied[CellOf(at)] = taken = new List<(Vector3 At, float Radius)>();
                taken.Add((at, room));
            }
            // True when no prop already placed stands within its own room plus this one's of the spot.
            bool Free(Vector3 at, float room)
            {
                // The extra 4 on each side reaches neighbours whose own room can stretch into this
                // spot, so a stored prop with a larger radius isn't missed.
                for (int x = Mathf.FloorToInt((at.x - room - 4f) / 8f); x <= Mathf.FloorToInt((at.x + room + 4f) / 8f); x++)
                    for (int z = Mathf.FloorToInt((at.z - room - 4f) / 8f); z <= Mathf.FloorToInt((at.z + room + 4f) / 8f); z++)
                    {
                        // Empty cells hold no list and are skipped rather than created.
                        if (!occupied.TryGetValue((x, z), out var taken)) continue;
                        foreach ((Vector3 position, float radius) in taken)
                        {
                            // Distances are taken flat, ignoring height. Touching exactly at the
                            // sum of both rooms counts as free.
                            if (Flat(position - at).sqrMagnitude < (room + radius) * (room + radius)) return false;
                        }
                    }
                return true;
            }
            // True when every earlier copy of the model is at least the given distance away; the
            // distance is kept for the final pass.
            bool Protected(string model, Vector3 at, float distance)
            {
                protect[model] = distance;
                // A model never placed before is far from everything.
                return !lastOf.TryGetValue(model, out var placed) || placed.TrueForAll(p => Flat(p - at).magnitude >= distance);
            }
            bool Put(string model, Vector3 at, Vector3 facing, Breakables.Kind? kind, float room, ArenaRoad road = null, int run = -1)
            {
                // The spot must keep 0.6 clear of the given road, must not be inside any road edge
                // (the -0.05 lets it sit just at the kerb), and must not crowd earlier props.
                if (grid.Near(at, road, 0.6f) || grid.Near(at, null, -0.05f) || !Free(at, room)) return false;
                // The spot is occupied before the copy is recorded, so a later copy of any model
                // sees it.
                Protect(at, room);
                if (!lastOf.TryGetValue(model, out var placed)) lastOf[model] = placed = new List<Vector3>();
                placed.Add(at);
                spots.Add(new CityProp(model, at, facing, kind, run));
                return true;
            }
            // A fire alarm post just off the corner, spaced like the hydrants.
            void FireBox(Vector3 corner, Vector3 away)
            {
                if (Protected("FireBox", corner, 40)) Put("FireBox", corner + away * 0.2f, away, Breakables.Kind.Post, 0.5f);
            }
            // Taken points are protected first, so nothing protected can crowd them.
            foreach (Vector3 point in taken) Protect(point, 1.1f);
            // Corners sit 55% of the way across the sidewalk, but no closer than 0.6. With no
            // sidewalk they sit 1.1 out from the kerb line.
            float inner = sidewalk > 0 ? Mathf.Max(0.6f, sidewalk * 0.55f) : 1.1f;
            float outer = sidewalk > 0 ? 0.45f : 0.7f;
            // Left-hand traffic puts a junction's signs on the other kerb.
            bool drivesLeft = city == City.London;
            foreach (Junction junction in Junctions(arena))
            {
                bool namedCorner = false;
                foreach ((Vector3 corner, Vector3 away, int quadrant) in Corners(junction, inner))
                {
                    if (!namedCorner && (city == City.SanFrancisco || city == City.Istanbul || tokyo))
                    {
                        // One street-name sign per junction, on the first corner that takes it.
                        namedCorner = Put(city == City.Istanbul ? "NameSignBlue" : "NameSignGreen", corner, away, Breakables.Kind.Post, 0.5f);
                    }
                    else if (city == City.London)
                    {
                        // A telephone box at a main junction, a pillar box where none stands near, else a fire box.
                        if (junction.Main && Unit() < 0.1f && Protected("PhoneBox", corner, 150))
                            Put("PhoneBox", corner + away * -0.4f, away, Breakables.Kind.Block, 1.1f);
                        else if (Unit() < 0.12f && Protected("PillarBox", corner, SquareWide))
                            Put("PillarBox", corner, away, Breakables.Kind.Post, 0.6f);
                        else if (Unit() < 0.25f)
                            FireBox(corner, away);
                    }
                    else if (city == City.Paris)
                    {
                        // A Morris column at main junctions, a rare Wallace fountain, else a fire box.
                        if (junction.Main && Unit() < 0.14f && Protected("MorrisColumn", corner, 160))
                            Put("MorrisColumn", corner + away * -0.5f, away, Breakables.Kind.Block, 1.3f);
                        else if (Unit() < 0.04f && Protected("WallaceFountain", corner, 350))
                            Put("WallaceFountain", corner, away, Breakables.Kind.Block, 1f);
                        else if (Unit() < 0.25f)
                            FireBox(corner, away);
                    }
                    else if (newYork)
                    {
                        if (daytime && junction.Main && Unit() < 0.12f && Protected("HotDogCart", corner, SquareWide))
                            Put("HotDogCart", corner + away * -0.4f, away, Breakables.Kind.Block, 1.3f);
                        else if (junction.Main && Unit() < 0.1f && Protected("Payphone", corner, 140))
                            Put("Payphone", corner + away * -0.3f, away, Breakables.Kind.Post, 0.7f);
                        else if (Unit() < 0.08f && Protected("SteamStack", corner, 160))
                            Put("SteamStack", corner + away * 0.3f, away, Breakables.Kind.Post, 0.6f);
                        else if (Unit() < 0.2f && Protected("FireHydrant", corner, 40))
                            Put("FireHydrant", corner + away * 0.2f, away, Breakables.Kind.Post, 0.5f);
                    }
                    else if (berlin)
                    {
                        if (junction.Main && Unit() < 0.14f && Protected("MorrisColumn", corner, 160))
                            Put("MorrisColumn", corner + away * -0.5f, away, Breakables.Kind.Block, 1.3f);
                        else if (junction.Main && Unit() < 0.08f && Protected("UBahnSign", corner, 260))
                            Put("UBahnSign", corner + away * -0.2f, away, Breakables.Kind.Post, 0.5f);
                        else if (Unit() < 0.25f)
                            FireBox(corner, away);
                    }
                    else if (tokyo)
                    {
                        if (Unit() < 0.16f && Protected("VendingMachine", corner, 45))
                            Put("VendingMachine", corner + away * -0.5f, away, Breakables.Kind.Block, 0.9f);
                    }
                    else if (city == City.Istanbul && daytime && junction.Main && Unit() < 0.12f && Protected("SimitCart", corner, 90))
                        Put("SimitCart", corner + away * -0.3f, away, Breakables.Kind.Block, 1.2f);
                    // A floor box at any corner, whatever else stands there.
                    if (Unit() < 0.06f && Protected("ElectricBox", corner, SquareWide))
                        Put("ElectricBox", corner + away * -0.6f, away, Breakables.Kind.Block, 0.9f);
                }
                foreach ((Vector3 arm, ArenaRoad road, float half) in junction.Arms)
                {
                    bool main = MainStreet(road);
                    // The kerb beside the arm on the side traffic keeps to, clear of the widest crossing road.
                    var away = -arm;
                    Vector3 aside = new Vector3(away.z, 0f, -away.x) * (drivesLeft ? -1 : 1);
                    var baseHalf = 0f;
                    // The sign stands back past the widest crossing arm, so it clears that road's
                    // carriageway.
                    foreach ((_, var other, var otherHalf) in junction.Arms) if (other != road) baseHalf = Mathf.Max(baseHalf, otherHalf);
                    // Sign corners sit 3.5 metres down the arm and just off the kerb on the
                    // traffic side.
                    var junctionCorner = junction.At + arm * (baseHalf + 3.5f) + aside * (half + outer);
                    junctionCorner.y = junction.At.y;
                    if (city == City.London)
                    {
                        // A Belisha beacon pair on either side of a main street's crossing.
                        if (main && Unit() < 0.3f)
                        {
                            var crossing = junction.At + arm * (baseHalf + 6f);
                            var across = new Vector3(arm.z, 0f, -arm.x);
                            Put("BelishaBeacon", crossing + across * (half + outer), -across, Breakables.Kind.Post, 0.4f);
                            Put("BelishaBeacon", crossing - across * (half + outer), across, Breakables.Kind.Post, 0.4f);
                        }
                        // London arms get beacons only, never stop or yield signs.
                        continue;
                    }
                    // Only side streets are signed.
                    if (main) continue;
                    // A quiet San Francisco junction is an all-way stop; elsewhere a main junction draws a
                    // yield or a stop sign.
                    var planARule = city == City.SanFrancisco && !junction.Busy;
                    // A roll is drawn only when it will be used, which keeps the random sequence
                    // identical between runs.
                    var roll = !planARule && junction.Main ? Unit() : 0f;
                    // On main junctions, 60% of rolls give a yield sign and the rest a stop sign.
                    // Other junctions get no sign unless the all-way stop applies.
                    var installation = planARule ? "SignStop" : junction.Main ? roll < 0.6f ? "SignYield" : "SignStop" : null;
                    if (plannedSigns)
                    {
                        // What the junction's plan asks for on this arm, probed down the arm rather than at
                        // the junction's own centre.
                        var probe = junction.At + arm * 10f;
                        // Planned signs replace the rolled ones entirely. A junction absent from
                        // the plan gets no sign.
                        installation = JunctionPlan.TryFind(arena, junction.At.x, junction.At.z, out plannedAt)
                            ? JunctionPlan.ArmTowards(plannedAt, probe.x, probe.z)?.Rule switch
                            {
                                ArmRule.Stop => "SignStop",
                                ArmRule.Yield => "SignYield",
                                // Any other rule gets no sign.
                                _ => null,
                            } : null;
                    }
                    if (installation != null)
                        Put(installation, junctionCorner, arm, Breakables.Kind.Post, 0.4f, road);
                }
            }
            // The roads' own furniture, on straight segments only.
            var nextPole = 0;
            foreach (var road in arena.Roads)
            {
                // Narrow and service roads carry no road furniture. Each road still draws its
                // randomness only once it passes this check.
                if (road.Width < 6 || road.Kind == "service") continue;
                bool main = MainStreet(road), pedestrian = road.Kind == "pedestrian";
                // Side streets in these cities carry a line of utility poles.
                bool direction = !main && !pedestrian && (city == City.SanFrancisco || city == City.Istanbul || tokyo);
                var half = road.Width / 2;
                var side = Unit() < 0.5f ? 1 : -1;
                var lastPole = -1;
                Vector3? last = null;
                var walked = 0f;
                // Each run starts at its own offset down the road.
                var shore = ShoreRail * Unit();
                var beyond = SquareWide + CatchMargin * Unit();
                var gardens = 10f * Unit();
                var bollards = 6f * Unit();
                for (var p = 0; p + 1 < road.Points.Count; p++)
                {
                    var a = Position(road.Points[p]);
                    var b = Position(road.Points[p + 1]);
                    var length = Flat(b - a).magnitude;
                    // A curved segment carries nothing and breaks the pole line; the runs' positions
                    // on it are passed over, not put at the next segment's start.
                    if (road.Segments[p] != RoadStructure.Surface || length < 0.001f)
                    {
                        walked += length; last = null;
                        while (shore < walked) shore += 50;
                        while (beyond < walked) beyond += 350;
                        while (gardens < walked) gardens += 30;
                        while (bollards < walked) bollards += 10;
                        continue;
                    }
                    var along = Flat(b - a) / length;
                    var facing = new Vector3(-along.z, 0, along.x);
                    // Utility poles every fifty metres along one kerb, not across a crossing road.
                    while (direction && shore <= walked + length)
                    {
                        // The run positions are distances along the whole road, so they are
                        // shifted back by the length already walked.
                        var at = Vector3.Lerp(a, b, (shore - walked) / length);
                        if (grid.Crossed(at, along, road, 10f))
                            last = null;
                        else
                        {
                            // A pole far from the last one, or after a break, starts a new line.
                            var to = at + facing * (side * (half + outer));
                            // A gap of more than 70 metres starts a new pole index, so the wires
                            // only join poles that stand in one line.
                            if (last == null || Flat(to - last.Value).magnitude > 70) lastPole = nextPole++;
                            var hit = Put("UtilityPole", to, -facing * side, Breakables.Kind.Pole, 0.5f, road, lastPole);
                            // A pole that failed to place breaks the line, just as a crossing
                            // does.
                            if (hit) last = to;
                            else last = null;
                        }
                        shore += 50;
                    }
                    // Speed limit signs every 350 metres along main streets.
                    while (main && city != City.London && beyond <= walked + length)
                    {
                        var at = Vector3.Lerp(a, b, (beyond - walked) / length);
                        if (!grid.Crossed(at, along, road, ShoreRail))
                        {
                            var shoreFace = new Vector3(along.z, 0, -along.x);
                            Put("SignSpeed", at + shoreFace * (half + outer), -along, Breakables.Kind.Post, 0.4f, road);
                        }
                        beyond += 350;
                    }
                    // Planters on pedestrian streets, switching kerbs every thirty metres.
                    while (pedestrian && gardens <= walked + length)
                    {
                        var at = Vector3.Lerp(a, b, (gardens - walked) / length);
                        if (!grid.Crossed(at, along, road, 8))
                        {
                            // The kerb flips every 30 metres of road distance. For example, 0 to
                            // 29 is one side and 30 to 59 is the other.
                            var kerb = Mathf.FloorToInt(gardens / 30) % 2 == 0 ? 1 : -1;
                            Put("Planter", at + facing * (kerb * (half + inner)), facing * (-kerb), Breakables.Kind.Block, 1f, road);
                        }
                        gardens += 30;
                    }
                    // Bollard pairs on both kerbs of a pedestrian street, except in San Francisco.
                    while (pedestrian && city != City.SanFrancisco && bollards <= walked + length)
                    {
                        var at = Vector3.Lerp(a, b, (bollards - walked) / length);
                        // Only half of the 10 metre slots get bollards, and each placed slot puts
                        // one bollard on both kerbs.
                        if (Unit() >= 0.5f && !grid.Crossed(at, along, road, 6))
                            foreach (var pair in new[] { -1, 1 })
                                Put("Bollard", at + facing * (pair * (half + outer)), facing * (-pair), Breakables.Kind.Bollard, 0.3f, road);
                        bollards += 10;
                    }
                    // Walked advances on straight segments here, and on curved ones earlier, so
                    // the run offsets stay in road distance.
                    walked += length;
                }
            }
            // Protected kinds were only recorded as they were placed. This final pass drops any
            // that sit closer to an occupied point than the larger of the two radii.
            spots.RemoveAll(spot => protect.TryGetValue(spot.Model, out var radius)
                && occupied[CellOf(spot.Position)].Exists(other => other.At != spot.Position && Flat(other.At - spot.Position).magnitude < Mathf.Max(radius, other.Radius)));
            return spots;
        }

        // Chimneys, water tanks and solar heaters on the roofs of the buildings that carry them, by city.
        public static List<CityProp> RoofPropSpots(ArenaData arena, City city, bool crowns)
        {
            var spots = new List<CityProp>();
            if (InTokyo(arena)) return spots;
            // Each building rolls from its own seed.
            System.Random random = null;
            float Unit() => (float)random.NextDouble();
            for (var i = 0; i < arena.Buildings.Count; i++)
            {
                var building = arena.Buildings[i];
                var kind = building.Kind;
                // Only retail, commercial and recreation buildings carry roof props. Buildings
                // that carry something else are skipped.
                if (kind is not (BuildingKind.Commercial or BuildingKind.Civic) || Carries(arena, i)) continue;
                // Buildings without a seed fall back to their index, so the same building always
                // rolls the same pieces.
                var seed = building.Seed != 0 ? building.Seed : i * 7919;
                random = new System.Random(seed ^ 739982445);
                var height = building.Top - building.Base;
                // A tall building's roof belongs to its crown.
                if (crowns && height >= 30) continue;
                var roof = Setback(arena, i) ?? building.Footprint;
                var area = Area(roof);
                // Roofs under 45 square metres stay bare.
                if (area < 45) continue;
                var wanted = new List<(string Model, float Reach)>();
                switch (city)
                {
                    case City.Istanbul:
                        if (EraOf(arena, i) == Era.Masonry)
                        {
                            if (Unit() < 0.6f) wanted.Add(("Chimney", 0.7f));
                            if (area > 140 && Unit() < 0.4f) wanted.Add(("Chimney", 0.7f));
                            if (Unit() < 0.15f) wanted.Add(("WaterTank", 0.6f));
                        }
                        else
                        {
                            if (Unit() < 0.4f) wanted.Add(("SolarHeater", 1.2f));
                            if (area > 160 && Unit() < 0.3f) wanted.Add(("SolarHeater", 1.2f));
                            if (Unit() < 0.25f) wanted.Add(("WaterTank", 0.6f));
                        }
                        break;
                    case City.Paris:
                    case City.London:
                        if (Unit() < 0.65f) wanted.Add(("Chimney", 0.7f));
                        if (area > 120 && Unit() < 0.5f) wanted.Add(("Chimney", 0.7f));
                        break;
                    case City.SanFrancisco:
                        if (height > 14 && Unit() < 0.1f) wanted.Add(("WaterTank", 0.6f));
                        break;
                }
                if (wanted.Count == 0) continue;
                var plan = PlanRoof(arena, i, city, crowns);
                // Without a plan, or with a parapet, the roof is treated as flat.
                if (plan != null && plan.Style != RoofStyle.Parapet)
                {
                    // A pitched roof takes only chimneys, seated along its ridge.
                    var ridge = plan.Peak;
                    foreach (var (model, _) in wanted)
                    {
                        if (model != "Chimney") continue;
                        // A ridge segment is picked at random. The last point wraps around to the
                        // first.
                        var k = random.Next(ridge.Count);
                        var from = ridge[k];
                        var to = ridge[(k + 1) % ridge.Count];
                        // Chimneys stay in the middle 60% of the ridge segment and sit 0.35 below
                        // the peak.
                        var t = 0.2f + 0.6f * Unit();
                        var at = new Vector3(from.X + (to.X - from.X) * t, plan.PeakHeight - 0.35f, from.Z + (to.Z - from.Z) * t);
                        var run = new Vector3(to.X - from.X, 0, to.Z - from.Z);
                        // A degenerate ridge segment falls back to facing forward instead of
                        // normalising a zero vector.
                        spots.Add(new CityProp(model, at, run.sqrMagnitude > 0.0001f ? run.normalized : Vector3.forward, null, -1));
                    }
                }
                else
                {
                    // A flat roof: each piece gets a few tries at a clear spot inside the outline, away
                    // from the rooftop boxes and the pieces already placed.
                    var boxes = new List<(Vector2 At, float Radius)>();
                    foreach (var (box, _) in RooftopBoxes(roof, seed, kind))
                        boxes.Add((new Vector2((box[0].X + box[2].X) / 2, (box[0].Z + box[2].Z) / 2), Mathf.Max(box[2].X - box[0].X, box[2].Z - box[0].Z) / 2 + 0.4f));
                    float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                    foreach (var point in roof)
                    {
                        minX = Mathf.Min(minX, point.X);
                        maxX = Mathf.Max(maxX, point.X);
                        minZ = Mathf.Min(minZ, point.Z);
                        maxZ = Mathf.Max(maxZ, point.Z);
                    }
                    // Pieces face along the first footprint edge, turned by a random quarter turn.
                    var facing = new Vector3(roof[1].X - roof[0].X, 0, roof[1].Z - roof[0].Z).normalized;
                    foreach (var (model, reach) in wanted)
                    {
                        // After ten misses the piece is dropped, not forced.
                        for (var attempt = 0; attempt < 10; attempt++)
                        {
                            var at = new Vector2(Mathf.Lerp(minX, maxX, Unit()), Mathf.Lerp(minZ, maxZ, Unit()));
                            var inside = Inside(roof, new Point2(at.x, at.y));
                            // Eight probes at the piece's reach plus 0.5 must also fall inside, so
                            // the whole piece clears the roof edge.
                            for (var k = 0; k < 8 && inside; k++)
                            {
                                var angle = k * Mathf.PI / 4;
                                inside = Inside(roof, new Point2(at.x + Mathf.Cos(angle) * (reach + 0.5f), at.y + Mathf.Sin(angle) * (reach + 0.5f)));
                            }
                            if (!inside || boxes.Exists(other => (other.At - at).magnitude < other.Radius + reach)) continue;
                            // Placed pieces join the obstacles, so later pieces keep clear of
                            // them.
                            boxes.Add((at, reach));
                            // Solar heaters all face the same fixed direction, whatever the roof's
                            // orientation.
                            var direction = model == "SolarHeater" ? Vector3.back : Quaternion.Euler(0f, 90 * random.Next(4), 0f) * facing;
                            spots.Add(new CityProp(model, new Vector3(at.x, building.Top, at.y), direction, null, -1));
                            break;
                        }
                    }
                }
            }
            return spots;
        }

        // The dressing a designed arena asks for, at the yaw each carries and on the terrain if there is one.
        public static List<CityProp> DesignedPropSpots(ArenaData arena)
        {
            var spots = new List<CityProp>(arena.Dressing.Count);
            foreach (var prop in arena.Dressing)
            {
                // Yaw is in degrees, clockwise from +Z. For example, yaw 90 faces +X.
                var yaw = prop.Yaw * Mathf.Deg2Rad;
                // Without terrain, dressing sits at height zero.
                var ground = arena.Terrain != null ? arena.Terrain.Sample(prop.X, prop.Z) : 0f;
                spots.Add(new CityProp(prop.Model, new Vector3(prop.X, ground, prop.Z), new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw)), DressingKind(prop.Model), -1));
            }
            return spots;
        }

        // The breakable kind of a designed dressing model, if it has one.
        private static Breakables.Kind? DressingKind(string model) => model switch
        {
            "TrafficCone" => Breakables.Kind.Cone,
            "WaterBarrier" => Breakables.Kind.Barrier,
            "RoadBillboard" => Breakables.Kind.Billboard,
            _ => null,
        };

        // A footprint edge long enough to be a wall, with a road just beyond the sidewalk in front of it.
        private static bool StreetWall(ArenaBuilding building, int i, SegmentGrid grid, float sidewalk, out Vector3 start, out Vector3 along, out Vector3 outward, out float length)
        {
            var footprint = building.Footprint;
            var a = footprint[i];
            var b = footprint[(i + 1) % footprint.Count];
            along = new Vector3(b.X - a.X, 0, b.Z - a.Z);
            length = along.magnitude;
            start = new Vector3(a.X, building.Base, a.Z);
            outward = Vector3.zero;
            // Walls under 6 metres are rejected before the division, so a zero-length edge never
            // divides by zero.
            if (length < 6) return false;
            along /= length;
            outward = new Vector3(along.z, 0, -along.x);
            // The probe lies 2.5 metres beyond the sidewalk (at least 1 metre) in front of the
            // wall's midpoint. Only a road within 2 metres of that point counts.
            return grid.Near(start + along * (length / 2) + outward * (Mathf.Max(sidewalk, 1) + 2.5f), null, 2f);
        }

        // A place on the wall is open to the street when the street in front of it is at the wall's own
        // level, or when there is no street level to compare with.
        private static bool AtStreetLevel(SegmentGrid grid, Vector3 onWall, Vector3 outward, float sidewalk)
        {
            // The street level is sampled 1.2 metres out from the wall, within the sidewalk plus 2
            // metres.
            var there = grid.StreetLevel(onWall + outward * 1.2f, Mathf.Max(sidewalk, 1) + 2);
            // A gap in height under 0.6 counts as the same level.
            return there == null || Mathf.Abs(there.Value - onWall.y) < 0.6f;
        }

        // Whether a wall is under renovation: a long enough wall on a tall enough building of a kind that
        // takes it, picked by a hash of the building and the wall alone so the choice never moves.
        private static bool Renovated(ArenaBuilding building, int identity, int wall, float length)
            => length >= 10 && building.Top - building.Base >= 8
                && building.Kind is not BuildingKind.Civic
                && (((uint)(identity * 73856093 ^ wall * 19349663)
                % 1000) < 33);

        // The sites an arena's renovated street walls are covered at, and the pose each cover stands at.
        public static List<(Vector3 At, Vector3 Outward, StreetFurniture.Piece Piece, bool AskingPrice)> RenovationSpots(ArenaData arena, float sidewalk, IEnumerable<Vector3> taken = null)
        {
            var placed = taken != null ? new List<Vector3>(taken) : new List<Vector3>();
            var spots = new List<(Vector3 At, Vector3 Outward, StreetFurniture.Piece Piece, bool AskingPrice)>();
            // Narrower sidewalks leave no room for the covers, so nothing is placed.
            if (sidewalk < 2.2f) return spots;
            var grid = new SegmentGrid(arena.Roads, 32f);
            var drives = Podiums(arena);
            for (var i = 0; i < arena.Buildings.Count; i++)
            {
                // Buildings with a podium drive are never covered.
                if (drives[i] >= 0) continue;
                var building = arena.Buildings[i];
                var identity = building.Seed != 0 ? building.Seed : i * 7919;
                for (var w = 0; w < building.Footprint.Count; w++)
                {
                    if (!StreetWall(building, w, grid, sidewalk, out var start, out var along, out var outward, out var length)) continue;
                    if (!Renovated(building, identity, w, length)) continue;
                    // At most three four-metre sections, with 0.8 left free at each end. A 10
                    // metre wall gives floor(8.4 / 4) = 2 sections.
                    var sections = Mathf.Min(3, Mathf.FloorToInt((length - 1.6f) / 4));
                    // This centres the sections on the wall. With length 10 and two sections,
                    // first = (10 - 8) / 2 + 2 = 3, so the centres fall at 3 and 7.
                    var first = (length - sections * 4) / 2 + 2;
                    bool inbound = true;
                    // Every section centre must face a street at the wall's level. If one fails,
                    // the whole wall is skipped.
                    for (var s = 0; s < sections && inbound; s++)
                        inbound = AtStreetLevel(grid, start + along * (first + s * 4), outward, sidewalk);
                    for (var s = 0; s < sections && inbound; s++)
                        // A section in front of which a roadway runs would stand its cover in the road.
                        inbound &= !InRoadway(arena, start + along * (first + s * 4) + outward * 2.1f, 0f);
                    if (!inbound) continue;
                    // The run of sections, with a little margin either side, must be clear of anything
                    // already standing against the wall.
                    var runStart = first - 2 - 0.3f;
                    // The run ends half a section past the last centre plus margin. For three
                    // sections, first = (length - 12) / 2 + 2, and the last centre sits at first +
                    // 8, so the run ends at first + 10.3.
                    var runEnd = first + (sections - 0.5f) * 4 + 0.3f;
                    // A stand is in the way when it lies along the run (between runStart and
                    // runEnd measured down the wall) and within 2.4 metres out from it, allowing
                    // 0.2 behind the wall line.
                    if (placed.Exists(t => { var d = t - start; var u = Vector3.Dot(d, along); var o = Vector3.Dot(d, outward); return u > runStart && u < runEnd && o > -0.2f && o < 1.6f + 0.8f; })) continue;
                    for (var s = 0; s < sections; s++)
                    {
                        // Each section gets a scaffold out from the wall and a hoarding in front of it.
                        var center = start + along * (first + s * 4);
                        spots.Add((center + outward * 1.02f, outward, StreetFurniture.Piece.Scaffold, false));
                        spots.Add((center + outward * 0.4f, outward, StreetFurniture.Piece.Hoarding, false));
                    }
                }
            }
            return spots;
        }

        // Which building kinds have storefronts.
        private static bool Storefronts(BuildingKind kind) => kind is BuildingKind.Commercial;
    }
}
