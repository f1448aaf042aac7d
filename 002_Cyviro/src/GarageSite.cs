/*
 * Searches an arena's ground-level roads for places to put a garage and for a roadside start pad.
 * Both searches turn each road's points into a polyline with cumulative plan distances and walk it
 * in fixed steps. At each step PointAt checks that a chord is nearly straight and Surface checks
 * that the segments it spans are plain roadway; each candidate is then scored and the lowest score
 * is kept. FindLot passes each straight stop to Try for both sides of the road, which checks the
 * ground and the buildings under the shell and builds a Lot. Find scores a pad with a gentle run
 * of road ahead and returns a Spot, while the polygon helpers test building outlines against the
 * shell and footway quads.
 */
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>Works out where the garage can go: a straight stretch of quiet road at ground
    /// level, with near-level ground beside it and no large or protected building in the way.</summary>
    public static class GarageSite
    {
        /// <summary>Width of one bay.</summary>
        public const float BayWidth = 4.4f;
        /// <summary>Inside depth and height of the shell, and the thickness of its walls.</summary>
        public const float Depth = 8.4f, Height = 3.6f, Wall = 0.3f;
        /// <summary>
        /// MaxSlope limits the spread of ground heights under the shell, and MaxStep limits the gap
        /// between the highest of them and the road.
        /// </summary>
        private const float Setback = 0.9f, MaxSlope = 1.1f, MaxStep = 0.9f;
        /// <summary>
        /// Plan area above which a building blocks a lot instead of being removed.
        /// </summary>
        private const float LargestRemoved = 380f;
        /// <summary>
        /// Distance kept from each end of a road, the length of straight run ahead of a Spot, the
        /// spacing of sampled stops, and the largest rise per unit of run for a Spot.
        /// </summary>
        private const float JunctionClear = 8f, Launch = 24f, SampleStep = 4f, MaxGrade = 0.12f;

        /// <summary>Width of a row of bays.</summary>
        public static float WidthOf(int bays) { return BayWidth * bays; }

        /// <summary>A frontage where the garage meets the road, and the buildings that must go
        /// to fit it.</summary>
        public readonly struct Lot
        {
            /// <summary>
            /// Door sits on the frontage edge at floor height; Facing points from the shell towards
            /// the road; Lane is the point on the road in front of the door; Heading runs along the
            /// road; Edge is the kerb.
            /// </summary>
            public readonly Vector3 Door, Facing, Lane, Heading, Edge;
            public readonly float Street;          // width of the road
            /// <summary>
            /// Indices into arena.Buildings, highest first.
            /// </summary>
            public readonly int[] Removed;         // arena buildings to take down
            /// <summary>
            /// Lower is better; FindLot keeps the lowest.
            /// </summary>
            public readonly float Score;
            public readonly int BayCount;

            public Lot(Vector3 door, Vector3 facing, Vector3 lane, Vector3 heading, Vector3 edge, float street,
                int[] removed, float score, int bays)
            {
                Door = door; Facing = facing; Lane = lane; Heading = heading; Edge = edge;
                Street = street; Removed = removed; Score = score; BayCount = bays;
            }
            /// <summary>
            /// Width of the bay row only, without the walls.
            /// </summary>
            public float Width => GarageSite.WidthOf(BayCount);
            /// <summary>
            /// Turns the shell so its forward axis faces the road.
            /// </summary>
            public Quaternion Rotation => Quaternion.LookRotation(Facing, Vector3.up);

            /// <summary>A copy with the door set to the given floor height.</summary>
            public Lot Raised(float floor) =>
                new Lot(new Vector3(Door.x, floor, Door.z), Facing, Lane, Heading, Edge, Street, Removed, Score, BayCount);

            /// <summary>
            /// Points to the right of Facing on the ground plane; the bays are spread along it.
            /// </summary>
            public Vector3 Across => Vector3.Cross(Vector3.up, Facing);
            /// <summary>How far a bay is from the middle of the row, across the front.</summary>
            public float BayOffset(int bay) => (bay - (BayCount - 1) / 2f) * BayWidth;
            /// <summary>The door and the lane of one bay.</summary>
            public Vector3 BayDoor(int bay) => Door + Across * BayOffset(bay);
            /// <summary>
            /// Shifts the lane point by the same offset as BayDoor, so each bay has its own point
            /// on the road; with 3 bays the offsets are -4.4, 0 and 4.4, and with 2 bays they are
            /// -2.2 and 2.2, keeping the row centred.
            /// </summary>
            public Vector3 BayLane(int bay) => Lane + Across * BayOffset(bay);
        }

        /// <summary>A pad at the roadside with a straight, gentle run of road ahead of it.</summary>
        public readonly struct Spot
        {
            /// <summary>
            /// Pad is the point on the road where the run starts, moved towards the right of
            /// Heading on wider roads; Heading points along the run.
            /// </summary>
            public readonly Vector3 Pad, Heading;
            public readonly float Width;          // of the road
            public readonly float Score;

            public Spot(Vector3 pad, Vector3 heading, float width, float score)
            { Pad = pad; Heading = heading; Width = width; Score = score; }
            /// <summary>
            /// Turns a placed object to face along the run.
            /// </summary>
            public Quaternion Rotation => Quaternion.LookRotation(Heading, Vector3.up);
        }

        /// <summary>The best-scoring lot within reach, or null where the arena has no terrain
        /// or nothing fits.</summary>
        public static Lot? FindLot(ArenaData arena, Vector2 near, float sidewalk, int bays = 3, float reach = 280f)
        {
            // Terrain is required because every candidate samples the ground under the shell.
            if (arena == null || arena.Terrain == null) return null;
            var boxes = new Rect[arena.Buildings.Count];
            // Axis-aligned boxes of every footprint, built once per call, let Try skip far
            // buildings before the exact polygon tests.
            for (int i = 0; i < boxes.Length; i++) boxes[i] = Bounds(arena.Buildings[i].Footprint);
            // Half the chord that must be straight: half the row plus one wall and a metre, so 6.6
            // + 0.3 + 1 = 7.9 for 3 bays.
            float half = WidthOf(bays) / 2f + Wall + 1f;
            Lot? best = null;

            foreach (var road in arena.Roads)
            {
                float quiet = Quietness(road.Kind);
                // Skips motorways and trunk roads, roads off the ground layer, and roads with
                // fewer than two points.
                if (quiet < 0f || road.Layer != 0 || road.Points.Count < 2) continue;

                var points = new Vector3[road.Points.Count];
                var along = new float[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = At(road.Points[i]);
                    // Distance is measured in plan, ignoring height, so along[i] is how far point
                    // i lies from the start.
                    if (i > 0) along[i] = along[i - 1] + Flat(points[i] - points[i - 1]).magnitude;
                }
                float length = along[points.Length - 1];

                // Stops keep JunctionClear plus half from each end so the chord stays on this
                // road; with 3 bays they run from 15.9 to length minus 15.9 in steps of 4, and a
                // road shorter than 31.8 gives none.
                for (float stop = JunctionClear + half; stop <= length - JunctionClear - half; stop += SampleStep)
                {
                    Vector3 on = PointAt(points, along, stop, out int beside);
                    // Compares squared distances, which avoids a square root.
                    if (new Vector2(on.x - near.x, on.z - near.y).sqrMagnitude > reach * reach) continue;
                    Vector3 back = PointAt(points, along, stop - half, out int k);
                    Vector3 across = Flat(PointAt(points, along, stop + half, out int j) - back);
                    // The chord between the points half behind and half ahead must be at least 96%
                    // of the straight 2 × half; for 3 bays that is 15.17 of 15.8.
                    if (across.magnitude < 1.92f * half) continue;   // a bend: 2 is straight
                    // k and j are the segments holding the chord's ends, so every segment the
                    // chord spans must be plain roadway.
                    if (!Surface(road, k, j)) continue;

                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Side -1 and side 1 try the left and the right of the chord.
                        var lot = Try(arena, boxes, road, on, across.normalized, side, sidewalk, near, quiet, bays);
                        // Only a strictly lower score replaces the best, so ties keep the earlier
                        // lot.
                        if (lot != null && (best == null || lot.Value.Score < best.Value.Score)) best = lot;
                    }
                }
            }
            return best;
        }

        private static Lot? Try(ArenaData arena, Rect[] boxes, ArenaRoad road, Vector3 on, Vector3 along,
            int side, float sidewalk, Vector2 near, float quiet, int bays)
        {
            // Cross(up, along) scaled by side: side 1 points to the right of travel and side -1 to
            // the left.
            Vector3 outward = new Vector3(along.z, 0f, -along.x) * side;
            // From the road centre out: the kerb at half the road width, the frontage edge past
            // the sidewalk plus 0.9, and the shell's centre half its depth plus 0.15 beyond that.
            Vector3 kerb = on + outward * (road.Width / 2f);
            Vector3 edge = kerb + outward * (sidewalk + 0.9f);
            Vector3 door = edge + outward * (Depth / 2f + 0.15f);
            Vector3 across = Vector3.Cross(Vector3.up, outward);
            // Half the shell's width with both walls, and half its depth plus 0.6; for 3 bays
            // these are 7.2 and 4.8.
            float units = WidthOf(bays) / 2f + Wall + Wall, shed = Depth / 2f + 0.6f;

            // The ground under the shell must be near level, clear of roadway and near the road's height.
            float min = float.MaxValue, max = float.MinValue;
            const float s = 3.8f;
            // For 3 bays, ceil(7.2 / 3.8) = 2, so the grid is 5 points across (-7.2, -3.6, 0, 3.6,
            // 7.2) by 3 deep (-4.8, 0, 4.8), 15 samples in all.
            int samples = Mathf.CeilToInt(units / s);
            for (int y = -samples; y <= samples; y++)
                for (int x = -1; x <= 1; x++)
                {
                    Vector3 p = door + across * (y * units / samples) + outward * (x * shed);
                    float? g = ArenaWorld.GroundAt(arena.Terrain, p.x, p.z);
                    // Any sample off the terrain rejects this side.
                    if (g == null) return null;
                    min = Mathf.Min(min, g.Value); max = Mathf.Max(max, g.Value);
                    if (ArenaWorld.InRoadway(arena, new Vector3(p.x, g.Value, p.z), 0.6f)) return null;
                }
            // The floor is later set just above the highest sample, so drop measures how far that
            // floor sits from the road at this stop.
            float drop = Mathf.Abs(max - on.y);
            // Rejects the side when the samples spread by more than 1.1, or when the highest one
            // is more than 0.9 above or below the road.
            if (max - min > MaxSlope || drop > MaxStep) return null;

            // Buildings the shell would stand on: small ordinary ones can be removed.
            float span = Mathf.Max(20f, units + 8f);
            // A square of half-side max(20, units + 8) around the shell centre, 40 by 40 for 3
            // bays, matched against the bounding boxes.
            var area = new Rect(door.x - span, door.z - span, span * 2f, span * 2f);
            var gone = new List<int>();
            float gonePlan = 0f;
            var front = Corners(door, across, outward, units, shed);
            // The footway quad spans kerb to edge with 0.2 to spare on each side, across the same
            // width as the shell.
            var footprint = Corners((kerb + edge) / 2f, across, outward, units,
                Vector3.Distance(kerb, edge) / 2f + 0.2f);
            for (int i = 0; i < boxes.Length; i++)
            {
                if (!boxes[i].Overlaps(area)) continue;
                ArenaBuilding b = arena.Buildings[i];
                // The footway must stay clear, so any building on it rejects the side whatever its
                // size.
                if (Overlaps(b.Footprint, footprint)) return null;   // a building on the footway
                if (!Overlaps(b.Footprint, front)) continue;
                // Only buildings touching the shell get this far; each is weighed by its plan
                // area.
                float area2 = Area(b.Footprint);
                // Large buildings, and religious and civic ones (churches, stations), block the lot
                // instead of being removed.
                if (area2 > LargestRemoved || b.Kind == BuildingKind.Religious || b.Kind == BuildingKind.Civic) return null;
                // The count and the summed area of the removed buildings both feed the score.
                gone.Add(i); gonePlan += area2;
            }

            // Example: 100 from the edge to near on a residential road (0), one removed building
            // of 200 (30 + 10), a spread of 0.5 (4) and a drop of 0.2 (5) scores 149; each step of
            // quietness costs as much as 15 more distance.
            float score = new Vector2(edge.x - near.x, edge.z - near.y).magnitude + quiet * 15f +
                gone.Count * 30 + gonePlan * 0.05f + (max - min) * 8f + drop * 25f;
            // On roads 7 wide or more, the lane point moves outward from the centreline by a
            // quarter of the width, capped at Height: 3 on a 12 road and 3.6 on a 20 road.
            // Narrower roads use the centreline.
            Vector3 mouth = on + outward * (road.Width >= 7f ? Mathf.Min(road.Width * 0.25f, Height) : 0f);
            Vector3 lane = Vector3.Cross(Vector3.up, -outward);
            // Descending order, so removing these buildings one at a time from a list in this
            // order leaves the indices still to come unchanged.
            gone.Sort((a, b) => b.CompareTo(a));
            // Door is the frontage edge at the highest sample plus 0.05, facing back towards the
            // road, with the kerb as Edge.
            return new Lot(new Vector3(edge.x, max + 0.05f, edge.z), -outward, mouth, lane, kerb,
                road.Width, gone.ToArray(), score, bays);
        }

        /// <summary>
        /// Returns the corners in the ground plane in order round the rectangle, which InsideQuad's
        /// sign test relies on.
        /// </summary>
        private static Vector2[] Corners(Vector3 centre, Vector3 across, Vector3 outward, float halfWidth, float halfDepth)
        {
            var c = new Vector2(centre.x, centre.z);
            var a = new Vector2(across.x, across.z) * halfWidth;
            var o = new Vector2(outward.x, outward.z) * halfDepth;
            return new[] { c - a - o, c + a - o, c + a + o, c - a + o };
        }

        /// <summary>
        /// Axis-aligned box of the outline in x and z.
        /// </summary>
        private static Rect Bounds(IReadOnlyList<Point2> outline)
        {
            float minX = float.MaxValue, minZ = minX, maxX = float.MinValue, maxZ = maxX;
            foreach (var p in outline) { minX = Mathf.Min(minX, p.X); maxX = Mathf.Max(maxX, p.X); minZ = Mathf.Min(minZ, p.Z); maxZ = Mathf.Max(maxZ, p.Z); }
            return Rect.MinMaxRect(minX, minZ, maxX, maxZ);
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes either winding give a positive area.
        /// </summary>
        private static float Area(IReadOnlyList<Point2> outline)
        {
            float sum = 0f;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i]; var b = outline[(i + 1) % outline.Count];
                sum += a.X * b.Z - b.X * a.Z;
            }
            return Mathf.Abs(sum) / 2f;
        }

        /// <summary>Edges cross, or one region lies inside the other.</summary>
        public static bool Overlaps(IReadOnlyList<Point2> outline, Vector2[] quad)
        {
            // A quad corner inside the outline catches a quad lying within the building.
            foreach (var c in quad) if (Inside(outline, c)) return true;
            for (int i = 0; i < outline.Count; i++)
            {
                var a = new Vector2(outline[i].X, outline[i].Z);
                // An outline vertex inside the quad catches a building lying within the quad.
                if (InsideQuad(quad, a)) return true;
                var b = new Vector2(outline[(i + 1) % outline.Count].X, outline[(i + 1) % outline.Count].Z);
                // Otherwise two edges must cross properly; Cross ignores edges that only touch or
                // lie along each other.
                for (int j = 0; j < 4; j++) if (Cross(a, b, quad[j], quad[(j + 1) % 4])) return true;
            }
            return false;
        }

        private static bool Inside(IReadOnlyList<Point2> outline, Vector2 point)
        {
            bool inside = false;
            // Even-odd ray cast towards +x: each edge that straddles the point's height and lies
            // to its right flips the result.
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                var a = outline[i]; var b = outline[j];
                // The straddle test also ensures b.Z differs from a.Z, so the division is never by
                // zero.
                if ((a.Z > point.y) != (b.Z > point.y) &&
                    point.x < (b.X - a.X) * (point.y - a.Z) / (b.Z - a.Z) + a.X) inside = !inside;
            }
            return inside;
        }

        private static bool InsideQuad(Vector2[] quad, Vector2 point)
        {
            // The point is inside when no edge puts it on the opposite side from the others; zero
            // sides are not counted, so points on the boundary count as inside, for either
            // winding.
            int pos = 0, neg = 0;
            for (int i = 0; i < 4; i++)
            {
                var a = quad[i]; var b = quad[(i + 1) % 4];
                float s = (b.x - a.x) * (point.y - a.y) - (b.y - a.y) * (point.x - a.x);
                if (s > 0f) pos++; else if (s < 0f) neg++;
            }
            return pos == 0 || neg == 0;
        }

        private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);
            // Proper crossing only: each segment's ends must lie strictly on opposite sides of the
            // other segment.
            return Side(a, b, c) * Side(a, b, d) < 0f && Side(c, d, a) * Side(c, d, b) < 0f;
        }

        /// <summary>The best roadside spot within reach, or null where nothing on the arena
        /// qualifies.</summary>
        public static Spot? Find(ArenaData arena, Vector2 near, float reach = 280f)
        {
            // Unlike FindLot, this search does not sample the terrain.
            if (arena == null) return null;
            Spot? best = null;

            foreach (var road in arena.Roads)
            {
                float quiet = Quietness(road.Kind);
                if (quiet < 0f || road.Layer != 0 || road.Points.Count < 2) continue;

                var points = new Vector3[road.Points.Count];
                var along = new float[points.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = At(road.Points[i]);
                    if (i > 0) along[i] = along[i - 1] + Flat(points[i] - points[i - 1]).magnitude;
                }
                float length = along[points.Length - 1];
                // A road shorter than 40 is skipped outright.
                if (length < 40f) continue;

                // Stops leave 8 at the start and 8 + 24 at the end, so the run of 24 ahead stays
                // on the road.
                for (float stop = JunctionClear; stop <= length - JunctionClear - Launch; stop += SampleStep)
                for (int dir = -1; dir <= 1; dir += 2)   // each way along this one
                {
                    // dir 1 measures from the start and runs forward; dir -1 measures from the far
                    // end and runs back, so a stop of 10 on a 100 road gives at = 90 and far = 66.
                    float at = dir > 0 ? stop : length - stop, far = at + dir * Launch;
                    Vector3 on = PointAt(points, along, at, out int beside);
                    float distance = new Vector2(on.x - near.x, on.z - near.y).magnitude;
                    if (distance > reach) continue;

                    Vector3 beyond = PointAt(points, along, far, out int k);
                    Vector3 across = Flat(beyond - on);
                    // The 24 run must cover at least 23.04 in a straight line.
                    if (across.magnitude < Launch * 0.96f) continue;   // ran into a bend
                    Vector3 heading = across.normalized;

                    float bank = Mathf.Abs(beyond.y - on.y) / Launch;
                    // bank is rise over run: a height change above 2.88 over 24 exceeds 0.12 and
                    // is rejected.
                    if (bank > MaxGrade) continue;

                    float score = distance + quiet * 15f + bank * 60f;
                    // Candidates that cannot beat the best are dropped before the segment check.
                    if (best != null && score >= best.Value.Score) continue;
                    // With dir -1 the far segment comes before the stop's segment, so the range is
                    // put in order first.
                    if (!Surface(road, Mathf.Min(beside, k), Mathf.Max(beside, k))) continue;

                    // The pad moves towards the right of the heading by the same width rule as a
                    // Lot's lane point.
                    Vector3 mouth = on + Vector3.Cross(Vector3.up, heading) *
                                    (road.Width >= 7f ? Mathf.Min(road.Width * 0.25f, Height) : 0f);
                    best = new Spot(mouth, heading, road.Width, score);
                }
            }
            return best;
        }

        /// <summary>The point on the polyline, and which segment it lies in.</summary>
        private static Vector3 PointAt(Vector3[] points, float[] along, float distance, out int segment)
        {
            int at = System.Array.BinarySearch(along, distance);
            if (at < 0) at = ~at;
            // BinarySearch gives an exact match or the complement of the first larger entry; one
            // less is the segment, clamped to the first or last. Example: along 0, 10, 25 and
            // distance 12 give segment 1 and t = 2/15.
            segment = Mathf.Clamp(at - 1, 0, points.Length - 2);
            float span = along[segment + 1] - along[segment];
            // A zero-length segment uses its start point, and Vector3.Lerp clamps t, so a distance
            // past the end returns the last point.
            return Vector3.Lerp(points[segment], points[segment + 1],
                span > 0f ? (distance - along[segment]) / span : 0f);
        }

        /// <summary>True where every segment in the range is plain roadway.</summary>
        private static bool Surface(ArenaRoad road, int from, int to)
        {
            // Segments is indexed by segment, and the range includes both ends.
            for (int i = from; i <= to; i++) if (road.Segments[i] != RoadStructure.Surface) return false;
            return true;
        }

        /// <summary>
        /// Drops height so that lengths and chords are measured in plan.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Busier kinds give higher numbers, each step worth 15 of distance in a score; -1 marks
        /// kinds that are never used, and unlisted kinds count as 2.
        /// </summary>
        private static float Quietness(string kind)
        {
            switch (kind)
            {
                case "residential": case "living_street": case "unclassified": return 0f;
                case "service": case "tertiary": case "tertiary_link": return 1f;
                case "road": return 2f;
                case "secondary": case "secondary_link": return 3f;
                case "primary": case "primary_link": return 6f;
                case "trunk": case "trunk_link": case "motorway": case "motorway_link": return -1f;    // never a site
                default: return 2f;
            }
        }

        private static Vector3 At(Point3 point) => new Vector3(point.X, point.Y, point.Z);
    }
}
