/*
 * Replaces the places where street surfaces meet with junction plates and returns the pieces of
 * street left between them. PlateJunctions finds path points that coincide with a road point,
 * groups the arms leaving them by position, and plates crossings of three or more arms before
 * end-to-end pairs. While plating it records on each street the stretches the plates cover, so it
 * can slice out what remains. Plate cuts each arm back, builds an outline from the arms' cut ends
 * and their rounded or pointed corners, checks that the outline winds once round the centre, and
 * fills it with shrinking rings joined by Stitch and closed by a fan. Heights on a plate come from
 * Blend, which mixes each arm's Read height by how far the point lies off that arm; Follow, Run
 * and Turn supply corner points and angles.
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
        /// Lays a plate over every point where streets meet and returns the streets cut back to
        /// where the plates end. Junctions of three or more arms are plated first; pairs of streets
        /// meeting end to end follow and stop short of the plates already laid.
        /// </summary>
        private static List<StreetSurface> PlateJunctions(ArenaData arena, StreetProfile profile, HeightField terrain, List<StreetSurface> surfaces, List<JunctionPlate> plates)
        {
            // Every street end, keyed to a tenth of a metre.
            var at = new Dictionary<(long, long), List<Arm>>();
            // spot maps each key to the road point's position with y set to zero; a later road
            // point in the same tenth-metre cell overwrites an earlier one.
            var spot = new Dictionary<(long, long), Vector3>();
            for (int i = 0; i < surfaces.Count; i++)
                foreach (var p in (IEnumerable<Point3>)surfaces[i].Road.Points)
                {
                    // Rounding x and z times ten puts nearby points into the same cell; for
                    // example, x values of 12.31 and 12.34 both give 123.
                    var k = ((long)Math.Round(p.X * 10f), (long)Math.Round(p.Z * 10f));
                    spot[k] = new Vector3(p.X, 0f, p.Z);
                }

            for (int i = 0; i < surfaces.Count; i++)
            {
                var surface = surfaces[i];
                var path = surface.Path;
                for (int need = 0; need < path.Count; need++)
                {
                    var key = ((long)Math.Round(path[need].x * 10f), (long)Math.Round(path[need].z * 10f));
                    if (!spot.TryGetValue(key, out var node)) continue;
                    var toward = Flat(path[need] - node);
                    // The key only groups points to a tenth of a metre, so a path point counts as
                    // a junction only when it also lies within 0.01 of the stored road point.
                    if (toward.sqrMagnitude > 1e-4f) continue;
                    // One arm per direction leaving the point: way -1 looks back along the path
                    // and +1 forward, so a point inside a path gives two arms and a path end gives
                    // one.
                    foreach (int way in new[] { -1, 1 })
                    {
                        int from = need + way;
                        // Both the junction point and its neighbour in that direction must be on
                        // the ground, or that direction adds no arm.
                        if (from < 0 || from >= path.Count || !surface.OnGround[need] || !surface.OnGround[from]) continue;
                        if (!at.TryGetValue(key, out var arms)) at[key] = arms = new List<Arm>();
                        arms.Add(new Arm { Surface = i, Section = need, Way = way, Along = surface.Along[need], Half = surface.Road.Width / 2 });
                    }
                }
            }

            // Where each road meets a junction, split by whether three or more arms meet there.
            var crossings = new Dictionary<int, List<float>>();
            var pairs = new Dictionary<int, List<float>>();
            foreach (var entry in at)
            {
                // A group that is not a meeting, such as the two arms a road has at one of its own
                // interior points, gives no marks.
                if (!StreetsMeet(surfaces, entry.Value)) continue;
                foreach (var arm in entry.Value)
                {
                    // crossings and pairs hold, per surface index, the Along positions of its
                    // junctions of each kind; Plate uses them to keep each arm short of halfway to
                    // the next such junction.
                    var marks = entry.Value.Count >= 3 ? crossings : pairs;
                    if (!marks.TryGetValue(arm.Surface, out var list)) marks[arm.Surface] = list = new List<float>();
                    list.Add(arm.Along);
                }
            }

            // Stretches of each road a plate covers, where each plate ends along it, and where the
            // end-to-end joins end.
            var covered = new Dictionary<int, List<(float, float)>>();
            var taken = new Dictionary<int, List<float>>();
            var joins = new Dictionary<int, List<float>>();
            float height = 0f;
            // Crossings are plated in the first pass and pairs in the second, so pair plates can
            // read the crossing cut ends in taken and stop before them.
            foreach (bool crossing in new[] { true, false })
            {
                foreach (var entry in at)
                {
                    var arms = entry.Value;
                    var centre = spot[entry.Key];
                    if (!StreetsMeet(surfaces, arms) || (arms.Count >= 3) != crossing) continue;
                    // A crossing for which profile.OnTable gives no height is skipped; a pair
                    // there takes the height of its first arm's path point instead.
                    if (profile.OnTable(centre.x, centre.z, centre.x, centre.z, out height))
                        centre.y = height;
                    else
                    {
                        if (crossing) continue;
                        centre.y = surfaces[arms[0].Surface].Path[arms[0].Section].y;
                    }

                    // Crossings pass no taken list because no plate is laid before them; pairs
                    // pass taken so their arms are held back from the plates already laid.
                    var plate = crossing ? Plate(surfaces, crossings, null, arms, centre) : Plate(surfaces, pairs, taken, arms, centre);
                    if (plate == null) continue;
                    plates.Add(plate);
                    foreach (var arm in arms)
                    {
                        if (!covered.TryGetValue(arm.Surface, out var spans)) covered[arm.Surface] = spans = new List<(float, float)>();
                        // The span runs from the junction out to the cut end, padded by 0.001 on
                        // the junction side; for example, Way +1, Along 20 and Cut 4 give (19.999,
                        // 24).
                        spans.Add(arm.Way > 0 ? (arm.Along - 0.001f, arm.Along + arm.Cut) : (arm.Along - arm.Cut, arm.Along + 0.001f));
                        // Every plate's cut ends go into taken; only pair plates also go into
                        // joins, which later flag slice ends that sit on an end-to-end join.
                        foreach (var marks in crossing ? new[] { taken } : new[] { taken, joins })
                        {
                            if (!marks.TryGetValue(arm.Surface, out var list)) marks[arm.Surface] = list = new List<float>();
                            list.Add(arm.Along + arm.Way * arm.Cut);
                        }
                    }
                    LayGround(terrain, plate);
                    Drape(terrain, plate);
                }
            }

            // What is left of each road between the plates.
            var kept = new List<StreetSurface>();
            for (int s = 0; s < surfaces.Count; s++)
            {
                var surface = surfaces[s];
                // A surface with no covered span is kept whole; any covered surface also has taken
                // marks, since both are filled in the same loop.
                if (!covered.TryGetValue(s, out var spans))
                {
                    kept.Add(surface);
                    continue;
                }
                // Sorting spans by start lets one cursor walk the road once, and overlapping spans
                // merge because the cursor only moves forward.
                spans.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                float start = surface.Along[0];
                float finish = surface.Along[surface.Along.Length - 1];
                float cursor = start;
                var ends = taken[s];
                var joined = joins.TryGetValue(s, out var list) ? list : new List<float>();
                // A slice end counts as meeting a plate or a join when it lies within MeetSlack of
                // a recorded cut end.
                bool AtPlate(float along) => ends.Exists(mark => Mathf.Abs(mark - along) < MeetSlack);
                bool AtJoin(float along) => joined.Exists(mark => Mathf.Abs(mark - along) < MeetSlack);
                foreach (var (begin, end) in spans)
                {
                    // A gap of 0.05 or less before a span is dropped rather than kept as a sliver.
                    // For example, spans (10,14) and (30,34) on a road from 0 to 40 give slices
                    // 0–10, 14–30 and 34–40.
                    if (begin - cursor > 0.05f)
                        kept.Add(Slice(surface, cursor, Mathf.Min(begin, finish), AtPlate(cursor), AtPlate(begin), AtJoin(cursor), AtJoin(begin)));
                    cursor = Mathf.Max(cursor, end);
                }
                // The tail after the last span is kept only if it is longer than 0.5; its far end
                // is the road's own end, so it is never flagged as a plate or join end.
                if (finish - cursor > 0.5f)
                    kept.Add(Slice(surface, cursor, finish, AtPlate(cursor), false, AtJoin(cursor), false));
            }

            // Ground is pushed only when there is terrain and at least one plate, and only under
            // kept pieces that NearPlate reports close to a plate.
            if (terrain != null && plates.Count > 0)
                foreach (var surface in kept)
                    if (NearPlate(surface, plates))
                        PushGroundUnder(surface, terrain);
            return kept;
        }

        /// <summary>
        /// Three or more arms always meet; two meet only when they belong to different roads.
        /// </summary>
        private static bool StreetsMeet(List<StreetSurface> surfaces, List<Arm> arms)
        {
            // && binds tighter than ||, so this reads as three or more arms, or exactly two whose
            // Road objects differ by reference; a single arm never meets.
            return arms.Count >= 3 || arms.Count == 2 && !ReferenceEquals(surfaces[arms[0].Surface].Road, surfaces[arms[1].Surface].Road);
        }

        /// <summary>
        /// Shapes the plate over one junction: cuts every arm back as far as its corners need, runs
        /// the outline along the cut ends and round the corners, and fills it with rings stitched
        /// from the outline in to the centre. Returns null when the outline does not wind once
        /// round the centre.
        /// </summary>
        private static JunctionPlate Plate(List<StreetSurface> surfaces, Dictionary<int, List<float>> stops, Dictionary<int, List<float>> taken, List<Arm> arms, Vector3 centre)
        {
            foreach (var arm in arms)
            {
                var surface = surfaces[arm.Surface];
                // Reach starts at PlateReach but never exceeds the road's remaining length in the
                // arm's direction.
                float reach = Mathf.Min(PlateReach, arm.Way > 0 ? surface.Along[surface.Along.Length - 1] - arm.Along : arm.Along - surface.Along[0]);
                // Never past halfway to the next junction along the road.
                if (stops.TryGetValue(arm.Surface, out var marks))
                    foreach (float mark in marks)
                    {
                        // mine is the signed distance from this junction to the mark, positive out
                        // along the arm; the junction's own mark, near zero, fails the MeetSlack
                        // test. A junction 10 further along limits reach to 5.
                        float mine = (mark - arm.Along) * arm.Way;
                        if (mine > MeetSlack) reach = Mathf.Min(reach, mine / 2);
                    }
                // Never into a plate already laid.
                if (taken != null && taken.TryGetValue(arm.Surface, out var metres))
                    foreach (float mark in metres)
                    {
                        float mine = (mark - arm.Along) * arm.Way;
                        // A plate end just behind the junction (within MeetSlack) or ahead of it
                        // limits reach to its distance, clamped at zero, so an arm that already
                        // starts inside a plate gets no reach.
                        if (mine > -MeetSlack) reach = Mathf.Min(reach, Mathf.Max(0, mine));
                    }
                // Most is the ceiling that every later cut of this arm must keep.
                arm.Most = reach;
                // The outward direction is measured to a point 1 to 6 metres along the arm rather
                // than at the junction itself, where it would be zero.
                var preview = Section(surface, arm.Along + arm.Way * Mathf.Clamp(reach, 1f, 6f));
                arm.Out = Flat(preview.Item1 - centre).normalized;
                arm.Angle = Mathf.Atan2(arm.Out.z, arm.Out.x);
                // The starting cut is half the road width plus 0.5, limited by reach; a width of 8
                // with reach 10 gives 4.5.
                arm.Cut = Mathf.Min(reach, 0.5f + arm.Half);
            }
            // Counter-clockwise looking down, starting from the most westerly arm.
            arms.Sort((a, b) => a.Angle.CompareTo(b.Angle));

            // The cut the corner between every pair of neighbouring arms needs.
            for (int j = 0; j < arms.Count; j++)
            {
                var a = arms[j];
                var b = arms[(j + 1) % arms.Count];
                // gap is the counter-clockwise turn from this arm to the next in sorted order;
                // with two arms each pair is visited twice, once per side.
                float gap = Turn(a.Out, b.Out);
                if (gap >= 170f) continue; // straight on through
                // A corner that Corner cannot solve abandons the whole plate.
                if (!Corner(centre, a, b, a.Half, b.Half, out float u, out float v)) return null;
                // For a 90-degree gap with half-widths 3 and 4, pinch is 3 / tan 45° = 3.
                float pinch = Mathf.Min(a.Half, b.Half) / Mathf.Tan(gap * Mathf.Deg2Rad / 2);
                // Cuts only grow here and never pass Most; u 2 with pinch 3 asks for 5.5, which a
                // Most of 5 holds to 5.
                a.Cut = Mathf.Max(a.Cut, Mathf.Min(a.Most, u + pinch + 0.5f));
                b.Cut = Mathf.Max(b.Cut, Mathf.Min(b.Most, v + pinch + 0.5f));
            }

            // Two arms: the centre moves to halfway between their cut ends.
            if (arms.Count == 2)
            {
                // Section's Item1 is the point at the given along position; the centre moves to
                // the middle of the two cut ends but keeps the height found earlier.
                var first = Section(surfaces[arms[0].Surface], arms[0].Along + arms[0].Way * arms[0].Cut).Item1;
                var second = Section(surfaces[arms[1].Surface], arms[1].Along + arms[1].Way * arms[1].Cut).Item1;
                centre = new Vector3((first.x + second.x) / 2, centre.y, (first.z + second.z) / 2);
            }

            // Where every arm stops: its kerbs, its feet and its columns across the cut.
            foreach (var arm in arms)
            {
                var street = surfaces[arm.Surface];
                float along = arm.Along + arm.Way * arm.Cut;
                var edge = Section(street, along);
                // Item2/Item3 and Item4/Item5 are swapped by Way, so Right, Left and their feet
                // follow the arm's outward direction rather than the path's.
                arm.Right = arm.Way > 0 ? edge.Item3 : edge.Item2;
                arm.Left = arm.Way > 0 ? edge.Item2 : edge.Item3;
                arm.RightFoot = arm.Way > 0 ? edge.Item5 : edge.Item4;
                arm.LeftFoot = arm.Way > 0 ? edge.Item4 : edge.Item5;
                // Out is recomputed from the final cut end and the possibly moved centre.
                arm.Out = Flat(edge.Item1 - centre).normalized;
                var (segment, share) = Between(street, along);
                // Across holds the cross section at the cut end for columns 1 to Columns-2. It is
                // reversed for forward arms to match the Right/Left swap, and the outline walks it
                // from index 0, paired with RightFoot, to the last point, paired with LeftFoot.
                arm.Across = new List<Vector3>();
                for (int column = 1; column < street.Columns - 1; column++)
                    arm.Across.Add(Vector3.Lerp(street.At(segment, column), street.At(segment + 1, column), share));
                if (arm.Way > 0) arm.Across.Reverse();
                // First and Last bound the path segments Read may search: from the junction to the
                // cut end, in whichever direction the arm runs.
                arm.First = Between(street, arm.Way > 0 ? arm.Along : arm.Along - arm.Cut).Item1;
                arm.Last = Between(street, arm.Way > 0 ? arm.Along + arm.Cut : arm.Along).Item1;
            }

            // Each arm's height fades out before it reaches the other arms' cut ends.
            foreach (var arm in arms)
            {
                // Starting cap for admit; with no nearer point, the fade length is 0.9 of it.
                float admit = 4.4444447f;
                foreach (var other in arms)
                {
                    if (other == arm) continue;
                    foreach (var point in other.Across)
                        admit = Mathf.Min(admit, Read(surfaces[arm.Surface], arm, centre, point).Distance);
                }
                // Fade is 0.9 of the nearest distance from this arm to any other arm's cut-end
                // cross section, but at least 0.5; a nearest distance of 3 gives 2.7.
                arm.Fade = Mathf.Max(0.5f, 0.9f * admit);
            }

            var plate = new JunctionPlate { Centre = centre };
            var ends = new List<bool>();
            // Roof gives every corner point and inner ring point its height from the blended arm
            // heights.
            float Roof(Vector3 p) => Blend(surfaces, arms, centre, p);
            bool Closes(Vector3 p, Vector3 q)
            {
                // A new outline point is accepted only if, seen from the centre, it turns
                // counter-clockwise from the last point by less than 179.999 degrees and lies more
                // than 0.02 from it.
                return Turn(p - centre, q - centre) < 179.999f && Flat(q - p).sqrMagnitude > 0.0004f;
            }
            void DropLast()
            {
                int last = plate.Outline.Count - 1;
                plate.Outline.RemoveAt(last);
                plate.Feet.RemoveAt(last);
                plate.Aproned.RemoveAt(last);
                plate.Roads.RemoveAt(last);
                ends.RemoveAt(last);
            }
            // A corner point (end false) that would not close on the last point is dropped. An arm
            // point pops trailing corner points until it closes, or is added anyway once the last
            // point is itself an arm point, so arm cut ends take priority over corner points.
            void Rim(Vector3 point, Vector3 foot, bool aproned, bool end, ArenaRoad road = null)
            {
                while (plate.Outline.Count > 0 && !Closes(plate.Outline[plate.Outline.Count - 1], point))
                {
                    if (!end) return;
                    if (ends[ends.Count - 1]) break;
                    DropLast();
                }
                plate.Outline.Add(point);
                plate.Feet.Add(foot);
                plate.Aproned.Add(aproned);
                plate.Roads.Add(road);
                ends.Add(end);
            }
            // The outline visits each arm's cut end and then the corner to the next arm in sorted
            // order, so it goes round counter-clockwise.
            for (int n = 0; n < arms.Count; n++)
            {
                var a = arms[n];
                var b = arms[(n + 1) % arms.Count];
                int last = a.Across.Count - 1;
                for (int v = 0; v <= last; v++)
                {
                    var across = v == 0 ? a.RightFoot : v == last ? a.LeftFoot : a.Across[v];
                    // Only the last point of each cut end is marked aproned; the end points take
                    // the kerb feet, and inner points serve as their own feet.
                    Rim(a.Across[v], across, v == last, true, surfaces[a.Surface].Road);
                }

                var corner = new List<(Vector3, Vector3)>();
                float gap = Turn(a.Out, b.Out);
                // A nearly straight pass between opposite ends of the same surface follows that
                // road's own kerb; any other nearly straight gap is bridged by a straight run
                // between kerbs.
                if (gap >= 170f && a.Surface == b.Surface && a.Way == -b.Way) Follow(corner, surfaces[a.Surface], a, b);
                else if (gap >= 170f) Run(corner, a.Left, b.Right);
                else
                {
                    // Where the two kerb lines cross is the inside of the turn; the corner is
                    // rounded with a circle meeting both kerbs tangentially, or left pointed where
                    // the circle would be too small.
                    var meeting = Meet(a.Left, a.Out, b.Right, b.Out, out float going, out float returning);
                    // Meet must find the crossing and both of its parameters must be below -0.05;
                    // otherwise the plate is abandoned.
                    if (!meeting.HasValue || going > -0.05f || returning > -0.05f) return null;
                    float half = gap * Mathf.Deg2Rad / 2;
                    // A circle of radius r touching both kerbs meets them r / tan(half) from the
                    // crossing, so the radius keeps those points within 98% of the shorter kerb
                    // length and never exceeds the narrower half-width. At 90 degrees with 4 and 5
                    // available this gives 3.92, and half-widths of 3 then give 3.
                    float radius = Mathf.Min(Mathf.Min(a.Half, b.Half), Mathf.Min(-going, -returning) * Mathf.Tan(half) * 0.98f);
                    if (radius < SlabLift)
                    {
                        // Pointed corner: straight runs into and out of the crossing, whose foot
                        // is pushed out along the bisector by 1 / sin(half), at most 3; a
                        // 60-degree gap gives 2.
                        Run(corner, a.Left, meeting.Value);
                        float distance = Mathf.Min(1 / Mathf.Sin(half), 3);
                        corner.Add((meeting.Value, Foot(meeting.Value + (a.Out + b.Out).normalized * distance)));
                        Run(corner, meeting.Value, b.Right);
                    }
                    else
                    {
                        // cut is the tangent distance from the crossing, and steer is the circle's
                        // centre, r / sin(half) along the bisector; for radius 3 at 90 degrees
                        // these are 3 and about 4.24.
                        float cut = radius / Mathf.Tan(half);
                        var start = meeting.Value + a.Out * cut;
                        var end = meeting.Value + b.Out * cut;
                        var steer = meeting.Value + (a.Out + b.Out).normalized * (radius / Mathf.Sin(half));
                        Run(corner, a.Left, start);
                        var st = Flat(start - steer);
                        var en = Flat(end - steer);
                        // The arc gets one point per 3 degrees of turn or less, with at least two
                        // steps; each foot sits add nearer the circle's centre, where add is 0.8
                        // of the radius capped at 1.
                        int steps = Mathf.Max(2, Mathf.CeilToInt(Vector3.Angle(st, en) / 3f));
                        var add = Mathf.Min(1, radius * 0.8f);
                        for (int step = 0; step <= steps; step++)
                        {
                            var bend = Vector3.Slerp(st, en, step / (float)steps).normalized;
                            corner.Add((Flat(steer + bend * radius), Foot(steer + bend * (radius - add))));
                        }
                        Run(corner, end, b.Right);
                    }
                }

                // Corner points are lifted to the blended height, marked aproned, and carry no
                // road.
                foreach (var (point, foot) in corner) Rim(new Vector3(point.x, Roof(point), point.z), foot, true, false, null);
            }

            // Trailing corner points that would not close back onto the first outline point are
            // removed; an arm point at the end stops this.
            while (plate.Outline.Count > 1 && !ends[ends.Count - 1] && !Closes(plate.Outline[plate.Outline.Count - 1], plate.Outline[0]))
                DropLast();

            // The outline must wind once round the centre, always turning the same way.
            int count = plate.Outline.Count;
            float winding = 0f;
            for (int k = 0; k < count; k++)
            {
                var here = plate.Outline[k] - centre;
                var next = plate.Outline[(k + 1) % count] - centre;
                float turn = Mathf.Atan2(here.x * next.z - here.z * next.x, here.x * next.x + here.z * next.z);
                // Every step must turn counter-clockwise by more than 1e-5 radians, so any
                // backward step or repeated point rejects the plate; the total must then be 2π
                // within MeetSlack.
                if (turn <= 1e-5f) return null;
                winding += turn;
            }
            if (count < 3 || Mathf.Abs(winding - 2 * Mathf.PI) > MeetSlack) return null;

            // Inside[0] is the centre; outline points take indices 0 to count-1 and inside points
            // follow, so the centre's index is count.
            float middle = Roof(centre);
            float extent = 0f;
            foreach (var point in plate.Outline)
                extent = Mathf.Max(extent, Flat(point - centre).magnitude);
            plate.Inside.Add(new Vector3(centre.x, middle, centre.z));

            // Rings shrunk towards the centre, each stitched to the one outside it by bearing.
            var triangles = new List<int>();
            var outer = new List<int>();
            var bearings = new List<float>();
            for (int k = 0; k < count; k++)
            {
                outer.Add(k);
                bearings.Add(plate.Bearing(plate.Outline[k]));
            }
            int rings = 1;
            float depth = 0.75f;
            // Rings sit at depths 0.75, 3, 6, 9 and so on while they stay more than 1.5 inside the
            // extent; an extent of 8 gives rings at 0.75, 3 and 6, and rings ends at 4, counting
            // the outline.
            while (depth < extent - 1.5f)
            {
                // Each ring is the outline scaled towards the centre by share; at depth 3 with
                // extent 8, every point moves to 0.625 of its distance.
                float share = 1f - depth / extent;
                Vector3 Shrunk(int i) => centre + Flat(plate.Outline[i % count] - centre) * share;
                // Spacing widens with depth from 0.6 up to 2.5; the sample count is the ring
                // length over that spacing, clamped with 6 and the outline's point count as
                // bounds.
                float spacing = Mathf.Clamp(depth * 0.8f + 0.3f, 0.6f, 2.5f);
                float length = 0f;
                for (int k = 0; k < count; k++)
                    length += Flat(plate.Outline[(k + 1) % count] - plate.Outline[k]).magnitude * share;
                int samples = Mathf.Clamp(Mathf.CeilToInt(length / spacing), 6, count);
                var inner = new List<int>();
                var innerBearings = new List<float>();
                int segment = 0;
                float walked = 0f;
                // Samples are evenly spaced by length; the walk stops at segment count-1, which
                // Shrunk's wrap-round makes the closing edge back to point 0.
                for (int k = 0; k < samples; k++)
                {
                    float target = length * k / samples;
                    while (segment < count - 1 && walked + Flat(Shrunk(segment + 1) - Shrunk(segment)).magnitude < target)
                    {
                        walked += Flat(Shrunk(segment + 1) - Shrunk(segment)).magnitude;
                        segment++;
                    }
                    float step = Flat(Shrunk(segment + 1) - Shrunk(segment)).magnitude;
                    var point = Vector3.Lerp(Shrunk(segment), Shrunk(segment + 1), step > 1e-6f ? Mathf.Clamp01((target - walked) / step) : 0f);
                    // Each sample's index is count plus its position in Inside, which is where it
                    // is about to be appended.
                    inner.Add(count + plate.Inside.Count);
                    innerBearings.Add(plate.Bearing(point));
                    plate.Inside.Add(new Vector3(point.x, Roof(point), point.z));
                }
                // After stitching, the new ring becomes the outer ring for the next pass.
                Stitch(triangles, outer, bearings, inner, innerBearings);
                outer = inner;
                bearings = innerBearings;
                rings++;
                depth += depth < 3f ? 2.25f : 3f;
            }
            // The innermost ring closes as a fan on the centre.
            for (int k = 0; k < outer.Count; k++)
                triangles.AddRange(new[] { count, outer[k], outer[(k + 1) % outer.Count] });
            plate.Rings = rings;
            plate.Triangles = triangles.ToArray();
            return plate;
        }

        /// <summary>
        /// Joins two rings with triangles, always advancing along whichever ring's next point
        /// comes first by bearing.
        /// </summary>
        private static void Stitch(List<int> triangles, List<int> outer, List<float> outerBearings, List<int> inner, List<float> innerBearings)
        {
            // The two rings are merged like two sorted lists: each step emits one triangle and
            // advances whichever ring has the smaller next bearing, with ties going to the inner
            // ring. 2π stands in as the bearing past each ring's last point, so the wrap-round
            // triangle back to index 0 comes last, and every call adds inner.Count plus
            // outer.Count triangles.
            int inside = 0;
            int outside = 0;
            int innerCount = inner.Count;
            int outerCount = outer.Count;
            while (inside < innerCount || outside < outerCount)
            {
                float nextInner = inside + 1 < innerCount ? innerBearings[inside + 1] : 2 * Mathf.PI;
                float nextOuter = outside + 1 < outerCount ? outerBearings[outside + 1] : 2 * Mathf.PI;
                if (inside < innerCount && (outside >= outerCount || nextInner <= nextOuter))
                {
                    triangles.AddRange(new[] { inner[inside], outer[outside % outerCount], inner[(inside + 1) % innerCount] });
                    inside++;
                }
                else
                {
                    triangles.AddRange(new[] { inner[inside % innerCount], outer[outside], outer[(outside + 1) % outerCount] });
                    outside++;
                }
            }
        }

        /// <summary>
        /// Height at a point of the plate: every arm's own height there, weighted by how far the
        /// point lies off that arm.
        /// </summary>
        private static float Blend(List<StreetSurface> surfaces, List<Arm> arms, Vector3 centre, Vector3 point)
        {
            float sum = 0f;
            float weights = 0f;
            foreach (var arm in arms)
            {
                var (height, distance) = Read(surfaces[arm.Surface], arm, centre, point);
                // The weight is 1 on the arm, 0 at or past its Fade, and smooth in between; at
                // half the Fade it is 0.5.
                float weight = distance <= 0f ? 1f : distance >= arm.Fade ? 0f : Mathf.SmoothStep(1f, 0f, distance / arm.Fade);
                // The small extra term keeps the weights above zero, so a point past every arm's
                // Fade still gets a height, leaning towards the nearest arms, instead of dividing
                // by zero.
                weight += 0.001f / (1f + distance * distance);
                sum += weight * height;
                weights += weight;
            }
            return sum / weights;
        }

        /// <summary>
        /// An arm's height at a point, read across its columns at the nearest stretch of its path
        /// and carried on by the edge slope past its kerbs, and how far the point lies off the arm.
        /// </summary>
        private static (float Height, float Distance) Read(StreetSurface surface, Arm arm, Vector3 centre, Vector3 point)
        {
            // The search starts at the segment under the point's projection onto the arm, clamped
            // between the junction and the cut end.
            int near = Between(surface, arm.Along + arm.Way * Mathf.Clamp(Vector3.Dot(Flat(point - centre), arm.Out), 0f, arm.Cut)).Item1;
            // Only segments within four of that start, and between First and Last, are searched
            // for the nearest point on the path.
            int low = Mathf.Max(arm.First, near - 4);
            int high = Mathf.Min(arm.Last, near + 4);
            int k = low;
            float t = 0f;
            // Column reads a column's cross-section point at the segment k and fraction t found
            // below; LerpUnclamped lets t fall outside 0 to 1.
            Vector3 Column(int index) => Vector3.LerpUnclamped(surface.At(k, index), surface.At(k + 1, index), t);

            float best = float.MaxValue;
            for (int s = low; s <= high; s++)
            {
                var here = surface.Path[s];
                var next = surface.Path[s + 1];
                var run = Flat(next - here);
                float w = run.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(Flat(point - here), run) / run.sqrMagnitude) : 0f;
                float d = Flat(point - Vector3.Lerp(here, next, w)).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    k = s;
                    t = w;
                }
            }
            // Past either end of the arm the last stretch carries on.
            var stretch = Flat(surface.Path[k + 1] - surface.Path[k]);
            if (stretch.sqrMagnitude > 1e-8f)
            {
                float z = Vector3.Dot(Flat(point - surface.Path[k]), stretch) / stretch.sqrMagnitude;
                // Beyond the arm's first or last segment, t takes the unclamped projection, so the
                // cross section extends along that segment's line.
                if (k == arm.First && z < 0f || k == arm.Last && z > 1f) t = z;
            }

            int columns = surface.Columns;
            var first = Column(1);
            var last = Column(columns - 2);
            var across = Flat(last - first);
            float span = across.sqrMagnitude;
            // behind is how far the point lies back past the centre, against the arm's direction;
            // it counts as distance off the arm.
            float behind = Mathf.Max(0f, -Vector3.Dot(Flat(point - centre), arm.Out));
            if (span < 1e-6f) return (first.y, behind);
            // along runs from the first kerb column (0) to the last (1); distance also takes in
            // the metres past either kerb.
            float along = Vector3.Dot(Flat(point - first), across) / span;
            float distance = Mathf.Max(behind, Mathf.Max(-along, along - 1f) * Mathf.Sqrt(span));
            if (along <= 0f || along >= 1f)
            {
                var edge = along <= 0f ? first : last;
                var inner = Column(along <= 0f ? 2 : columns - 3);
                float position = Vector3.Dot(Flat(inner - first), across) / span;
                int side = along <= 0f ? 0 : 1;
                // Outside the kerbs the height carries on the slope between the kerb column and
                // the next column inward. With that column at 0.2 across and 0.02 higher, the
                // slope is 0.1, so at along -0.1 the height is 0.01 below the kerb.
                float slope = Mathf.Abs(position - side) > 1e-4f ? (inner.y - edge.y) / (position - side) : 0f;
                return (edge.y + slope * (along - side), distance);
            }
            var previous = first;
            float previousAlong = 0f;
            // Between the kerbs the height is interpolated linearly between the two columns whose
            // across positions bracket the point.
            for (int column = 2; column <= columns - 2; column++)
            {
                var current = Column(column);
                float at = Vector3.Dot(Flat(current - first), across) / span;
                if (along <= at)
                    return (Mathf.Lerp(previous.y, current.y, at > previousAlong + 1e-6f ? (along - previousAlong) / (at - previousAlong) : 0f), distance);
                previous = current;
                previousAlong = at;
            }
            return (last.y, distance);
        }

        /// <summary>
        /// The kerb of one road between two of its own cut ends, as outline points with their feet.
        /// </summary>
        private static void Follow(List<(Vector3, Vector3)> corner, StreetSurface surface, Arm a, Arm b)
        {
            float from = a.Along + a.Way * a.Cut;
            float to = b.Along + b.Way * b.Cut;
            // Kerb and foot columns depend on a's direction: columns 1 and 0 for forward arms, and
            // the last two for backward ones.
            int kerb = a.Way > 0 ? 1 : surface.Columns - 2;
            int foot = a.Way > 0 ? 0 : surface.Columns - 1;
            for (int count = surface.Along.Length, n = 0; n < count; n++)
            {
                // Path points are visited from a's cut end towards b's and kept only when more
                // than 0.05 inside both, so the cut-end points already in the outline are not
                // repeated.
                int index = from < to ? n : count - 1 - n;
                float along = surface.Along[index];
                if (along > Mathf.Min(from, to) + 0.05f && along < Mathf.Max(from, to) - 0.05f)
                    corner.Add((Flat(surface.At(index, kerb)), Foot(surface.At(index, foot))));
            }
        }

        /// <summary>
        /// Points every three metres or less along a straight line, ends excluded, each with its
        /// foot a metre to the right.
        /// </summary>
        private static void Run(List<(Vector3, Vector3)> corner, Vector3 from, Vector3 to)
        {
            var line = Flat(to - from);
            float length = line.magnitude;
            if (length < 0.001f) return;
            var side = new Vector3(line.z, 0f, -line.x) / length;
            // With pieces = ceil(length / 3) there are pieces-1 interior points; a 7 m line gives
            // 3 pieces and points at 7/3 and 14/3.
            int pieces = Mathf.CeilToInt(length / 3f);
            for (int n = 1; n < pieces; n++)
            {
                var point = Flat(from + line * ((float)n / pieces));
                corner.Add((point, Foot(point + side * 1f)));
            }
        }

        /// <summary>
        /// Counter-clockwise turn from one direction to another looking down, in degrees over
        /// (0, 360].
        /// </summary>
        private static float Turn(Vector3 from, Vector3 to)
        {
            float angle = Mathf.Atan2(from.x * to.z - from.z * to.x, from.x * to.x + from.z * to.z) * Mathf.Rad2Deg;
            // Atan2 gives at most 180 degrees either way, so negative or zero angles gain 360 and
            // identical directions count as a full turn; +x to +z gives 90, while +z to +x gives
            // 270.
            return angle > 0f ? angle : angle + 360f;
        }
    }
}
