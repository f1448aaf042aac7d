/*
 * Builds kerb lines along street surfaces and the building meshes of an arena. Curbs splits each
 * street's grounded path into runs, also at points where another street's end lands on it (found
 * by Cuts), and makes a pair of opposite-running sides per run. It then chains sides into
 * polylines, turning round junction plates or taking the neighbouring side at a shared node, trims
 * overlaps where streets meet using Meeting, and removes reversals with Unspike. Key rounds
 * positions so that ends which nearly coincide match in dictionaries. BuildBuildings gathers each
 * building's walls, storeys, roofs and facade parts into meshes per 160 m tile, using InfillSteps
 * to stagger overlapping infill buildings and Foot to find how low walls must reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>Closed and open kerb lines traced along the grounded runs of every street surface, turning
        /// round junction plates and meeting the next street at a node.</summary>
        private static List<Curb> Curbs(List<StreetSurface> surfaces, List<JunctionPlate> plates)
        {
            // Cuts must come first: a cut at (surface, index) both ends a run below and gives the
            // node where the sides ending there meet the other street.
            Dictionary<(StreetSurface, int), (long, long)> cuts = Cuts(surfaces);
            var sides = new List<Kerbside>();
            foreach (StreetSurface surface in surfaces)
            {
                int count = surface.Path.Count;
                int start = -1;
                for (int i = 0; i < count; i++)
                {
                    // A step from i to i+1 counts only when both points are on the ground, so the
                    // last index is never grounded and any open run closes there with To = count -
                    // 1.
                    bool grounded = i + 1 < count && surface.OnGround[i] && surface.OnGround[i + 1];
                    // A run also closes at a cut even while still grounded; the line after then
                    // reopens at the same i, so the street is split into two runs that share the
                    // cut index.
                    if (start >= 0 && (!grounded || cuts.ContainsKey((surface, i))))
                    {
                        var forward = new Kerbside { Surface = surface, From = start, To = i, Way = 1 };
                        // Each run gives two sides that trace the same indices in opposite
                        // directions, linked as twins; the node walk uses the twin to find where a
                        // side came from.
                        var backward = new Kerbside { Surface = surface, From = i, To = start, Way = -1, Twin = forward };
                        forward.Twin = backward;
                        sides.Add(forward);
                        sides.Add(backward);
                        start = -1;
                    }
                    if (grounded && start < 0) start = i;
                }
            }

            // Plate corners that carry a road, keyed by rounded position, so a side whose end
            // lands on such a corner is known to arrive at that plate.
            var arrivals = new Dictionary<(long, long), (JunctionPlate plate, int corner)>();
            foreach (JunctionPlate plate in plates)
                for (int i = 0; i < plate.Outline.Count; i++)
                    if (plate.Roads[i] != null) arrivals[Key(plate.Outline[i])] = (plate, i);

            // Sides keyed by their start, so a walk round a plate can find the side leaving from a
            // corner; if two sides start at the same key, the later one wins.
            var departures = new Dictionary<(long, long), Kerbside>();
            foreach (Kerbside side in sides) departures[Key(side.Start)] = side;

            var nodes = new Dictionary<(long, long), List<Kerbside>>();
            foreach (Kerbside side in sides)
            {
                if (arrivals.TryGetValue(Key(side.End), out var arrival))
                {
                    side.Plate = arrival.plate;
                    side.Arrival = arrival.corner;
                }
                else side.Node = cuts.TryGetValue((side.Surface, side.To), out var cut) ? cut : Key(side.Surface.Path[side.To]);
                side.Angle = Leaving(side);
            }
            foreach (Kerbside side in sides)
            {
                if (side.Twin.Plate != null) continue;
                // A side starts where its twin ends, so grouping each side under its twin's node
                // lists, per node, every side leaving it; sides whose twin arrives at a plate are
                // left out.
                if (!nodes.TryGetValue(side.Twin.Node, out List<Kerbside> list)) nodes[side.Twin.Node] = list = new List<Kerbside>();
                list.Add(side);
            }
            // Ordering the leaving sides by heading lets the walk below take the neighbour one
            // step lower in angle, wrapping round the list.
            foreach (List<Kerbside> list in nodes.Values) list.Sort((a, b) => a.Angle.CompareTo(b.Angle));

            var curbs = new List<Curb>();
            foreach (Kerbside first in sides)
            {
                if (first.Used) continue;
                var curb = new Curb();
                Kerbside side = first;
                (Vector3 at, Vector3 along)? trim = null;
                (Vector3 at, Vector3 along)? closing = null;
                while (true)
                {
                    side.Used = true;
                    StreetSurface surface = side.Surface;
                    int begin = curb.Points.Count;
                    // Points are emitted from From towards To; while a trim from the previous
                    // meeting is set, points not past it by more than MeetSlack along the outbound
                    // direction are skipped, except the side's last point.
                    for (int k = side.From; ; k += side.Way)
                    {
                        Vector3 point = surface.At(k, side.Column);
                        if (trim == null || k == side.To || !(Vector3.Dot(Flat(point - trim.Value.at), trim.Value.along) <= MeetSlack))
                        {
                            trim = null;
                            // The last point of a side is first marked not walked; the plate or
                            // node branch below sets its flag once the next side is known.
                            curb.Add(point, k != side.To && Walked(side, k), surface, k, side.Way > 0 ? -1 : 1, null, -1);
                            if (k == side.To) break;
                        }
                    }

                    Kerbside next = null;
                    int last = curb.Points.Count - 1;
                    if (side.Plate != null)
                    {
                        JunctionPlate plate = side.Plate;
                        int corners = plate.Outline.Count;
                        var skipped = new List<int>();
                        for (int step = 1; step < corners && next == null; step++)
                        {
                            // Corners are tried backwards from the arrival corner, e.g. with 6
                            // corners and arrival 1 the order is 0, 5, 4, 3, 2; corners with no
                            // road or no departing side are kept as plate points on the kerb.
                            int corner = (side.Arrival - step + corners) % corners;
                            if (plate.Roads[corner] != null && departures.TryGetValue(Key(plate.Outline[corner]), out Kerbside found)) next = found;
                            else skipped.Add(corner);
                        }
                        // With no departing side at any corner the kerb stops here as an open
                        // line.
                        if (next == null) break;
                        bool walked = HasSidewalks(surface.Road) || HasSidewalks(next.Surface.Road);
                        // The arrival point is tagged with the plate and corner as well as the
                        // street index, and takes a sidewalk flag that holds if either street has
                        // sidewalks.
                        curb.From[last] = (surface, side.To, side.Way > 0 ? -1 : 1, plate, side.Arrival);
                        curb.Walked[last] = walked;
                        foreach (int corner in skipped) curb.Add(plate.Outline[corner], walked, null, -1, 0, plate, corner);
                    }
                    else
                    {
                        List<Kerbside> around = nodes[side.Node];
                        // The next side is the one before the incoming side's twin in angle order;
                        // if the twin is the only side at the node, the walk turns back along the
                        // same run.
                        next = around[(around.IndexOf(side.Twin) - 1 + around.Count) % around.Count];
                        // A turn-back is never walked; otherwise both the last step of this side
                        // and the first step of the next one must have full sidewalk width.
                        curb.Walked[last] = next != side.Twin && Walked(side, side.To - side.Way) && Walked(next, next.From);
                        if (next != side.Twin)
                        {
                            (Vector3, Vector3, Vector3)? meeting = Meeting(side, next);
                            if (meeting.HasValue)
                            {
                                (Vector3 at, Vector3 inbound, Vector3 outbound) = meeting.Value;
                                // Points of this side that lie at or beyond the meeting point
                                // along the inbound direction are dropped from the end, stopping
                                // once only the side's last point is left.
                                while (curb.Points.Count - 1 > begin && Vector3.Dot(Flat(curb.Points[curb.Points.Count - 2] - at), inbound) >= -.01f)
                                {
                                    curb.Points.RemoveAt(curb.Points.Count - 2);
                                    curb.Walked.RemoveAt(curb.Walked.Count - 2);
                                    curb.From.RemoveAt(curb.From.Count - 2);
                                }
                                // The side's last point is moved onto the meeting, and the
                                // outbound direction is kept to trim the next side's leading
                                // points, or as the closing data when the next side is the first.
                                curb.Points[curb.Points.Count - 1] = at;
                                if (next == first) closing = (at, outbound);
                                else trim = (at, outbound);
                            }
                        }
                    }

                    if (next == first)
                    {
                        curb.Closed = true;
                        if (closing == null) break;
                        // Closing a loop: the first point is always dropped, and further leading
                        // points while they sit behind the closing meeting and more than 3 points
                        // remain.
                        do
                        {
                            curb.Points.RemoveAt(0);
                            curb.Walked.RemoveAt(0);
                            curb.From.RemoveAt(0);
                        }
                        while (curb.Points.Count > 3 && Vector3.Dot(Flat(curb.Points[0] - closing.Value.at), closing.Value.along) <= MeetSlack);
                        break;
                    }
                    // Reaching a side already traced by another kerb ends this one as an open
                    // line.
                    if (next.Used) break;
                    side = next;
                }
                // Reversals are removed before the three-point minimum is applied, so a kerb can
                // be dropped by that cleanup.
                Unspike(curb);
                if (curb.Points.Count >= 3) curbs.Add(curb);
            }
            return curbs;
        }

        /// <summary>Where the grounded end of one street lands on the middle of another road's street: that
        /// street's nearest interior point within 1.5 m, keyed to the end's position.</summary>
        private static Dictionary<(StreetSurface, int), (long, long)> Cuts(List<StreetSurface> surfaces)
        {
            (int, int) Cell(Vector3 at) => (Mathf.FloorToInt(at.x / 4f), Mathf.FloorToInt(at.z / 4f));

            // Interior grounded points (indices 1 to Count - 2) are bucketed into 4 m cells; a 1.5
            // m search from any point then only needs the 3 by 3 cells around it.
            var cuts = new Dictionary<(StreetSurface, int), (long, long)>();
            var grid = new Dictionary<(int, int), List<(StreetSurface, int)>>();
            foreach (StreetSurface surface in surfaces)
            {
                for (int i = 1; i + 1 < surface.Path.Count; i++)
                {
                    if (!surface.OnGround[i]) continue;
                    (int, int) cell = Cell(surface.Path[i]);
                    if (!grid.TryGetValue(cell, out List<(StreetSurface, int)> list)) grid[cell] = list = new List<(StreetSurface, int)>();
                    list.Add((surface, i));
                }
            }
            foreach (StreetSurface surface in surfaces)
            {
                List<Vector3> path = surface.Path;
                // Only the two ends of each street are tested, and only when they lie on the
                // ground.
                foreach (int end in new[] { 0, path.Count - 1 })
                {
                    if (!surface.OnGround[end]) continue;
                    Vector3 point = path[end];
                    (int cellX, int cellZ) = Cell(point);
                    (StreetSurface, int) best = (null, -1);
                    // The search starts at 1.5 m, so only a point strictly closer than that can
                    // become the best match.
                    float nearest = 1.5f;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((cellX + dx, cellZ + dz), out List<(StreetSurface, int)> list)) continue;
                            foreach ((StreetSurface other, int index) in list)
                            {
                                // Points of the same surface or the same road never count.
                                if (other == surface || other.Road == surface.Road) continue;
                                // A street whose own first or last point is within 1.5 m is
                                // skipped, so an end meeting another street's end is left to the
                                // node joining rather than made a cut.
                                if (Flat(other.Path[0] - point).magnitude < 1.5f || Flat(other.Path[other.Path.Count - 1] - point).magnitude < 1.5f) continue;
                                float distance = Flat(other.Path[index] - point).magnitude;
                                if (distance < nearest)
                                {
                                    nearest = distance;
                                    best = (other, index);
                                }
                            }
                        }
                    }
                    // The first end to claim an interior point keeps it; a later end landing on
                    // the same point adds nothing.
                    if (best.Item1 != null && !cuts.ContainsKey(best)) cuts[best] = Key(point);
                }
            }
            return cuts;
        }

        /// <summary>Drops short doubling-back points from a kerb line, a few passes at most.</summary>
        private static void Unspike(Curb curb)
        {
            List<Vector3> points = curb.Points;
            // At most 4 passes, since removing a point can make its neighbours a new reversal.
            for (int pass = 0; pass < 4; pass++)
            {
                bool changed = false;
                for (int i = 0; i < points.Count && points.Count > 3; i++)
                {
                    // An open kerb keeps its two endpoints; a closed one checks every point with
                    // wrap-around neighbours.
                    if (!curb.Closed && (i == 0 || i == points.Count - 1)) continue;
                    Vector3 before = Flat(points[i] - points[(i + points.Count - 1) % points.Count]);
                    Vector3 after = Flat(points[(i + 1) % points.Count] - points[i]);
                    // A point is removed only when both its segments have length, the shorter is
                    // at most 2 m, and the direction reverses (cosine at most -0.9, a turn of
                    // about 154 degrees or more); Walked and From are removed too so the three
                    // lists stay aligned.
                    if (before.sqrMagnitude < 1e-6f || after.sqrMagnitude < 1e-6f
                        || Mathf.Min(before.magnitude, after.magnitude) > 2f
                        || Vector3.Dot(before.normalized, after.normalized) > -.9f) continue;
                    points.RemoveAt(i);
                    curb.Walked.RemoveAt(i);
                    curb.From.RemoveAt(i);
                    changed = true;
                    i--;
                }
                if (!changed) break;
            }
        }

        /// <summary>
        /// Positions are compared by x and z only, scaled by Fabric and rounded, so points that
        /// round to the same pair are treated as one place whatever their height.
        /// </summary>
        private static (long, long) Key(Vector3 point)
            => ((long)Math.Round(point.x * Fabric), (long)Math.Round(point.z * Fabric));

        /// <summary>Whether the kerb side has full sidewalk width on both ends of the step from k.</summary>
        private static bool Walked(Kerbside side, int k)
        {
            StreetSurface surface = side.Surface;
            int next = k + side.Way;
            // No sidewalks on the road, or a step running off either end of the path, is never
            // walked.
            if (!HasSidewalks(surface.Road) || next < 0 || next >= surface.Path.Count) return false;
            // A side counts as walked only where the edge width reaches half the road width less
            // MeetSlack, e.g. a 12 m road needs 6 m less MeetSlack at both ends of the step.
            float edge = surface.Road.Width / 2f - MeetSlack;
            // Forward sides read the left edge widths and backward sides the right ones.
            float[] widths = side.Way > 0 ? surface.Left : surface.Right;
            return widths[k] >= edge && widths[next] >= edge;
        }

        /// <summary>The heading a kerb side leaves its start on, read over its first 4 m.</summary>
        private static float Leaving(Kerbside side)
        {
            List<Vector3> path = side.Surface.Path;
            Vector3 start = path[side.From];
            int k = side.From;
            while (k != side.To && Flat(path[k] - start).magnitude < 4f) k += side.Way;
            Vector3 direction = Flat(path[k] - start);
            return Mathf.Atan2(direction.z, direction.x);
        }

        /// <summary>Where one kerb side's end and the next side's start meet when both are run on straight,
        /// with the two directions; null where they don't meet near enough or at the same level.</summary>
        private static (Vector3, Vector3, Vector3)? Meeting(Kerbside side, Kerbside next)
        {
            StreetSurface surface = side.Surface;
            Vector3 end = side.End;
            Vector3 start = next.Start;
            Vector3 back = end;
            Vector3 ahead = start;
            // Both directions are read over about 3 m: back from the side's end and ahead from the
            // next side's start, each stopping at the side's far index.
            for (int k = side.To - side.Way; k != side.From - side.Way && Flat(end - back).magnitude < 3f; k -= side.Way)
                back = surface.At(k, side.Column);
            for (int k = next.From + next.Way; k != next.To + next.Way && Flat(ahead - start).magnitude < 3f; k += next.Way)
                ahead = next.Surface.At(k, next.Column);
            Vector3 inbound = Flat(end - back).normalized;
            Vector3 outbound = Flat(ahead - start).normalized;
            Vector3? meet = Meet(end, inbound, start, outbound, out float s, out float t);
            // The reach works out to the wider road's width, e.g. 8 m and 12 m roads give 12 m for
            // both s and t.
            float reach = 2f * Mathf.Max(surface.Road.Width, next.Surface.Road.Width) / 2f;
            if (!meet.HasValue || Mathf.Abs(s) > reach || Mathf.Abs(t) > reach) return null;
            // Pairs with s above zero and t below zero are rejected, and so are ends more than 1 m
            // apart in height.
            if ((s > 0f && t < 0f) || Mathf.Abs(end.y - start.y) > 1f) return null;
            Vector3 at = meet.Value;
            // Meet's result gets the average height of the two ends.
            at.y = (end.y + start.y) / 2f;
            return (at, inbound, outbound);
        }

        private static void BuildBuildings(ArenaData arena, Transform parent, Material[] tones, bool coordinates, bool crowns, float sidewalk, float[] feet = null)
        {
            var meshes = new Dictionary<(int, int), MeshData>();
            var railings = new Dictionary<(int, int), MeshData>();
            int[] steps = InfillSteps(arena.Buildings);
            City city = CityOf(arena);
            FacadeStyle style = FacadeStyle.From(tones.Length != 0 ? tones[0] : null);
            bool facades = coordinates && !crowns && GraphicsLayers.On(GraphicsLayers.Layer.Facades);
            SegmentGrid segments = facades ? new SegmentGrid(arena.Roads, 32f) : null;
            for (int i = 0; i < arena.Buildings.Count; i++)
            {
                ArenaBuilding building = arena.Buildings[i];
                bool infill = building.Kind == BuildingKind.Infill;
                // Infill footprints are inset by 5 cm plus their step, falling back to the full
                // footprint when Inset returns null.
                IReadOnlyList<Point2> footprint = infill
                    ? Inset(building.Footprint, .05f + steps[i] * InfillStep) ?? building.Footprint
                    : building.Footprint;
                (int, int) tile = ((int)Math.Floor(footprint[0].X / 160f), (int)Math.Floor(footprint[0].Z / 160f));
                if (!meshes.TryGetValue(tile, out MeshData mesh)) meshes[tile] = mesh = new MeshData(tones.Length, coordinates, coordinates);
                if (facades && !railings.ContainsKey(tile)) railings[tile] = new MeshData(1, true, false);
                // A zero seed is replaced by the index times 7919; the tone formula keeps the
                // result in range for negative seeds, e.g. seed -5 with 3 tones gives 1.
                int seed = building.Seed != 0 ? building.Seed : i * 7919;
                int tone = (seed % tones.Length + tones.Length) % tones.Length;
                Facade facade = FacadeOf(arena, i, style, facades ? city : default(City));
                var part = new Part(mesh, building.Seed != 0 ? building.Seed % 997 : i % 997, (int)building.Kind, tone, coordinates, facade,
                    facades ? railings[tile] : null, facades && !infill ? Doors(arena, i, facade, segments, sidewalk) : null);
                // Infill tops drop by 10 cm plus the same step as the inset, so overlapping infill
                // shells sit at different offsets.
                float top = infill ? building.Top - .1f - steps[i] * InfillStep : building.Top;
                float height = top - building.Base;
                float walls = WallsFrom(arena, i);
                float foot = Foot(arena.Terrain, footprint);
                // A supplied foot height, less the slab lift, is used when it is lower than the
                // ground under the footprint.
                if (feet != null && i < feet.Length && feet[i] - SlabLift < foot) foot = feet[i] - SlabLift;
                // Walls below the base are added only when storeys start at or below the base and
                // the ground lies more than 5 cm lower.
                if (walls <= building.Base && foot < building.Base - .05f)
                    Walls(part, footprint, foot, building.Base, foot - building.Base, height, null, false, false);
                List<Point2> setback = Setback(arena, i);
                RoofPlan roof = setback == null && !infill ? PlanRoof(arena, i, city, crowns) : null;
                // Four cases: parapet roof, pitched roof, flat roof with no setback, or a setback
                // tower on a podium; a setback or an infill building never gets a planned roof.
                if (roof != null && roof.Style == RoofStyle.Parapet)
                {
                    // With a parapet, storeys and facade parts run 1.1 m above the roof top.
                    Storeys(part, arena, i, footprint, walls, top + 1.1f, height + 1.1f);
                    Parapet(part, footprint, top, roof);
                    Rooftop(part, footprint, top, seed, building.Kind);
                    if (facades)
                    {
                        Relief(part, arena, i, footprint, top + 1.1f, roof, city, segments, sidewalk);
                        Project(part, arena, i, footprint, top + 1.1f, roof, city, segments, sidewalk);
                        Entrances(part, arena, i, footprint, segments, sidewalk);
                    }
                }
                else if (roof != null)
                {
                    Storeys(part, arena, i, footprint, walls, top, height);
                    PitchedRoof(part, footprint, top, roof);
                    if (facades)
                    {
                        Relief(part, arena, i, footprint, top, roof, city, segments, sidewalk);
                        Project(part, arena, i, footprint, top, roof, city, segments, sidewalk);
                        Entrances(part, arena, i, footprint, segments, sidewalk);
                    }
                }
                else if (setback == null)
                {
                    Storeys(part, arena, i, footprint, walls, top, height);
                    if (facades && !infill)
                    {
                        Relief(part, arena, i, footprint, top, null, city, segments, sidewalk);
                        Project(part, arena, i, footprint, top, null, city, segments, sidewalk);
                        Entrances(part, arena, i, footprint, segments, sidewalk);
                    }
                    Roof(part, footprint, top);
                    if (!Carries(arena, i) && (!crowns || !Crown(part, footprint, top, height, seed, building.Kind)))
                        Rooftop(part, footprint, top, seed, building.Kind);
                }
                else
                {
                    // With a setback, storeys rise to the podium on the full footprint and the
                    // setback outline continues to the top; if storeys start at or above the
                    // podium height, only the setback outline is built.
                    float podium = building.Base + PodiumHeight;
                    if (walls < podium)
                    {
                        Storeys(part, arena, i, footprint, walls, podium, PodiumHeight);
                        Roof(part, footprint, podium);
                        Walls(part, setback, podium, building.Top, PodiumHeight, height, null, false, false);
                    }
                    else
                    {
                        Storeys(part, arena, i, setback, walls, building.Top, height);
                    }
                    Roof(part, setback, building.Top);
                    if (!crowns || !Crown(part, setback, building.Top, height, seed, building.Kind))
                        Rooftop(part, setback, building.Top, seed, building.Kind);
                }
            }
            foreach (KeyValuePair<(int, int), MeshData> pair in meshes)
                Spawn($"Buildings {pair.Key.Item1},{pair.Key.Item2}", parent, pair.Value, tones, true, false, null);
            Screens(arena, parent);
            // The railing material is only created when at least one tile has a railing mesh, and
            // empty railing meshes are never spawned.
            Material railing = railings.Count > 0 ? RailingMaterial() : null;
            if (railing == null) return;
            foreach (KeyValuePair<(int, int), MeshData> pair in railings)
            {
                if (pair.Value.Vertices.Count > 0)
                    Spawn($"Railings {pair.Key.Item1},{pair.Key.Item2}", parent, pair.Value, new[] { railing }, false, false, null);
            }
        }

        /// <summary>For each infill building, the lowest step no overlapping infill building before it already uses.</summary>
        private static int[] InfillSteps(IReadOnlyList<ArenaBuilding> buildings)
        {
            var steps = new int[buildings.Count];
            var grid = new Dictionary<(int, int), List<(Rect, int)>>();
            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i].Kind != BuildingKind.Infill) continue;
                IReadOnlyList<Point2> footprint = buildings[i].Footprint;
                Rect bounds = Rect.MinMaxRect(footprint.Min(p => p.X), footprint.Min(p => p.Z), footprint.Max(p => p.X), footprint.Max(p => p.Z));
                var cells = new List<(int, int)>();
                // Infill bounds are bucketed into cells CatchDrop wide so only nearby earlier
                // buildings are compared.
                for (int x = Mathf.FloorToInt(bounds.xMin / CatchDrop); x <= Mathf.FloorToInt(bounds.xMax / CatchDrop); x++)
                    for (int z = Mathf.FloorToInt(bounds.yMin / CatchDrop); z <= Mathf.FloorToInt(bounds.yMax / CatchDrop); z++)
                        cells.Add((x, z));
                // Steps of earlier infill buildings whose bounds overlap are collected and the
                // lowest free step taken, e.g. overlaps using 0 and 1 give 2; the bounds are then
                // filed under every cell they cover.
                var taken = new HashSet<int>();
                foreach ((int, int) cell in cells)
                {
                    if (!grid.TryGetValue(cell, out List<(Rect, int)> list)) continue;
                    foreach ((Rect other, int step) in list)
                        if (other.Overlaps(bounds)) taken.Add(step);
                }
                while (taken.Contains(steps[i])) steps[i]++;
                foreach ((int, int) cell in cells)
                {
                    if (!grid.TryGetValue(cell, out List<(Rect, int)> list)) grid[cell] = list = new List<(Rect, int)>();
                    list.Add((bounds, steps[i]));
                }
            }
            return steps;
        }

        /// <summary>The lowest ground under an outline's corners and edge midpoints, settled by the slab lift.</summary>
        private static float Foot(HeightField terrain, IReadOnlyList<Point2> outline)
        {
            // Each corner and the midpoint of the edge to the next corner are sampled, wrapping
            // from the last corner to the first.
            float lowest = float.PositiveInfinity;
            for (int i = 0; i < outline.Count; i++)
            {
                Point2 a = outline[i];
                Point2 b = outline[(i + 1) % outline.Count];
                lowest = Mathf.Min(lowest, Mathf.Min(terrain.Sample(a.X, a.Z), terrain.Sample((a.X + b.X) / 2f, (a.Z + b.Z) / 2f)));
            }
            // The lowest sample is lowered by the slab lift, matching the lift taken off supplied
            // foot heights in BuildBuildings.
            return lowest - SlabLift;
        }
    }
}
