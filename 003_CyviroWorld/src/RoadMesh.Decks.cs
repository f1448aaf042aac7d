/*
 * Records, per road link, strips near the ends where it meets a ground-layer link at nearly the
 * same height, and a bounding box per link, then reads them back when heights are sampled. Deck
 * fills rampTops, deckJoins, deckEnds and decks. OnDeckJoin and UnderDeck read those lists, so
 * Deck has to run first for them to find anything. BuildFeet takes the lowest mesh height under
 * each building outline from the triangles already in Chunks and Grounds. The remaining predicates
 * classify a Clipper polygon against nearby asphalt, sidewalk, walkways, cuttings and junction
 * forks by inflating it by Pocket and intersecting, and Despiked trims narrow spikes that lie off
 * the asphalt.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Cyviro.World
{
    public sealed partial class RoadMesh
    {
        /// <summary>
        /// The two ends are checked separately. `end` is `from` or `to`, so every window below is
        /// clamped to the [from, to] span. For from 0, to 50 and the to-end, the one-metre window
        /// is [49, 50].
        /// </summary>
        private void Deck(RoadNetwork.Link link, int index, double from, double to)
        {
            // An end counts when another layer-0 link at the node has a height within 4 of this
            // link's under-height there.
            foreach (var (node, end) in new[] { (link.From, from), (link.To, to) })
                if (node.Ends.Exists(other => !ReferenceEquals(other.Link, link) && other.Link.Layer == 0 && Math.Abs(network.LinkAt(other.Link, node.X, node.Z) - network.UnderAt(link, node.X, node.Z)) < 4))
                {
                    // The strip is widened by 0.3 on each side beyond the lane profiles. A strip
                    // with fewer than 3 points encloses no area, so it is not kept.
                    var top = Strip(Frames(link, Math.Max(from, end - 1), Math.Min(to, end + 1)), f => -Profile(link.HalfRight, f.Item1) - 0.3, f => Profile(link.HalfLeft, f.Item1) + 0.3);
                    if (top.Count >= 3)
                        rampTops.Add((top, Clipper.GetBounds(top), index));

                    // The join strip reaches 16 along the link, which matches the falloff distance
                    // in OnDeckJoin. Its stored offset is the surface height at the node minus the
                    // under-height, or zero when Surface finds nothing.
                    var join = Strip(Frames(link, Math.Max(from, end - 16), Math.Min(to, end + 16)), f => -Profile(link.HalfRight, f.Item1) - 0.3, f => Profile(link.HalfLeft, f.Item1) + 0.3);
                    if (join.Count >= 3)
                        deckJoins.Add((join, Clipper.GetBounds(join), index, node, (network.Surface(node.X, node.Z, out var surface, null) ? surface : network.UnderAt(link, node.X, node.Z)) - network.UnderAt(link, node.X, node.Z)));

                    // Clear returns frames from the node inward, stopping where another ground
                    // link's end line crosses at the same height. At least two frames are needed
                    // to make a strip.
                    var sides = Clear(link, node, from, to, end);
                    if (sides.Count >= 2)
                    {
                        var cleared = Strip(sides, f => -Profile(link.HalfRight, f.Item1) - 0.3, f => Profile(link.HalfLeft, f.Item1) + 0.3);
                        if (cleared.Count >= 3)
                            rampTops.Add((cleared, Clipper.GetBounds(cleared), index));
                    }

                    // Unlike the other strips, this one uses the bare profile width with no 0.3
                    // margin.
                    var endStrip = Strip(Frames(link, Math.Max(from, end - 6), Math.Min(to, end + 6)), f => -Profile(link.HalfRight, f.Item1), f => Profile(link.HalfLeft, f.Item1));
                    if (endStrip.Count >= 3)
                        deckEnds.Add((endStrip, Clipper.GetBounds(endStrip)));
                }

            // A link reaches this point once for each call, so its bounding box is added only the
            // first time.
            if (decks.Exists(deck => ReferenceEquals(deck.Item1, link)))
                return;

            var minX = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxZ = double.MinValue;
            foreach (var p in link.Line)
            {
                minX = Math.Min(minX, p.X);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxZ = Math.Max(maxZ, p.Z);
            }
            decks.Add((link, minX, minZ, maxX, maxZ));
        }

        /// <summary>
        /// Frames within 16 of the end are ordered so the list starts at the node. For a to-end
        /// this means reversing, and the second reverse restores the original order. If from equals
        /// to, neither reverse happens.
        /// </summary>
        private List<(double, double, double, double, double)> Clear(RoadNetwork.Link link, RoadNetwork.Node node, double from, double to, double end)
        {
            var sides = Frames(link, Math.Max(from, end - 16), Math.Min(to, end + 16));
            if (end != from)
                sides.Reverse();
            // A frame breaks the run when it lies within 0.1 of the straight line between another
            // layer-0 link's first and last points and both under-heights agree within 0.05.
            var broke = sides.FindIndex(f => network.Links.Exists(other => other.Layer == 0 && !ReferenceEquals(other, link)
                && RoadNetwork.Distance(f.Item2, f.Item3, other.Line[0].X, other.Line[0].Z, other.Line[other.Line.Count - 1].X, other.Line[other.Line.Count - 1].Z, out _) < 0.1 && Math.Abs(network.UnderAt(link, f.Item2, f.Item3) - network.UnderSurface(other, link)) < 0.05));
            // That frame and every frame after it are dropped, so only the stretch before the
            // first crossing remains.
            if (broke >= 0)
                sides.RemoveRange(broke, sides.Count - broke);
            if (end != from)
                sides.Reverse();
            return sides;
        }

        /// <summary>
        /// Takes p in Clipper integer units. The first join polygon that contains p, counting its
        /// edge, decides the result, and later joins are not tried.
        /// </summary>
        private bool OnDeckJoin(Point64 p, out float level)
        {
            level = 0;
            foreach (var (path, bounds, index, node, endLevel) in deckJoins)
            {
                // The cheap bounds test runs before the polygon test.
                if (p.X < bounds.left || p.X > bounds.right || p.Y < bounds.top || p.Y > bounds.bottom || Clipper.PointInPolygon(p, path) == PointInPolygonResult.IsOutside)
                    continue;
                // No join level where a lane's asphalt already covers the point.
                foreach (var (shadow, shadowBounds) in asphalt)
                    if (p.X >= shadowBounds.left && p.X <= shadowBounds.right && p.Y >= shadowBounds.top && p.Y <= shadowBounds.bottom && Clipper.PointInPolygon(p, shadow) != PointInPolygonResult.IsOutside)
                        return false;
                // Converts p back to world units to measure its distance from the node.
                var mx = p.X / Scale;
                var mz = p.Y / Scale;
                // Smoothstep from the end level at the node down to nothing 16 m away from it.
                var u = Math.Min(1, Math.Sqrt((mx - node.X) * (mx - node.X) + (mz - node.Z) * (mz - node.Z)) / 16);
                // For example, at 8 from the node u is 0.5 and the smoothstep is 0.5, so an end
                // offset of 2 adds 1 to the link's under-height. At 16 or more the offset adds
                // nothing.
                level = network.UnderAt(network.Links[index], mx, mz) + endLevel * (float)(1 - u * u * (3 - 2 * u));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lowers `height` to 0.1 below any deck whose line passes within reach of (x, z), and
        /// returns it unchanged when no deck qualifies.
        /// </summary>
        private float UnderDeck(double x, double z, double cell, float height)
        {
            foreach (var (walk, minX, minZ, maxX, maxZ) in decks)
            {
                // With width 8 and cell 2, reach is 4 + 3 = 7.
                var reach = walk.Width / 2 + 1.5 * cell;
                if (x < minX - reach || x > maxX + reach || z < minZ - reach || z > maxZ + reach)
                    continue;

                // The nearest part of the deck within reach: its bounding box reaches along the whole slope,
                // so a body that happened to pass near its top corner was walked as well.
                var line = walk.Line;
                // On an equal distance the earlier segment wins, because the test is strictly less
                // than.
                var near = double.MaxValue;
                var belongs = false;
                for (var i = 0; i + 1 < line.Count; i++)
                {
                    var d = RoadNetwork.Distance(x, z, line[i].X, line[i].Z, line[i + 1].X, line[i + 1].Z, out var t);
                    if (d < near)
                    {
                        near = d;
                        // The deck is skipped when the closest spot is on the first segment with t
                        // not above 0, or on the last segment with t not below 1.
                        belongs = (i > 0 || t > 0) && (i + 2 < line.Count || t < 1);
                    }
                }
                if (!belongs || near > reach)
                    continue;

                var under = network.UnderAt(walk, x, z);
                // The height from `below` is used when At finds one, and the deck's own
                // under-height otherwise.
                height = Math.Min(height, (float)((At(below, x, z, under, out var wanted) ? wanted : under) - 0.1));
            }
            return height;
        }

        /// <summary>
        /// Fills BuildingFeet with one entry per building. An entry stays NaN when no asphalt,
        /// sidewalk or ground triangle reaches any cell near that outline.
        /// </summary>
        public void BuildFeet(ArenaData arena)
        {
            BuildingFeet = new float[arena.Buildings.Count];
            if (arena.Buildings.Count == 0)
                return;

            // The cells around the outlines the mesh may answer from.
            var wanted = new HashSet<(int x, int z)>();
            // Ceiling(1.5) gives a skirt of 2 cells, so each outline sample collects a 5 by 5
            // block of cells. The sample (10.4, -3.2) falls in cell (10, -4) and pulls in x 8 to
            // 12 and z -6 to -2.
            var skirt = (int)Math.Ceiling(1.5);
            foreach (var building in arena.Buildings)
                foreach (var (x, z) in OutlinePoints(building.Footprint))
                {
                    var ix = FootOf(x);
                    var iz = FootOf(z);
                    for (var dx = -skirt; dx <= skirt; dx++)
                        for (var dz = -skirt; dz <= skirt; dz++)
                            wanted.Add((ix + dx, iz + dz));
                }

            var lowest = new Dictionary<(int x, int z), float>();
            // Each triangle is reduced to its lowest vertex height and spread over every wanted
            // cell its bounding box covers. A trailing group of fewer than three indices is
            // ignored.
            void Lay(Piece piece)
            {
                for (var t = 0; t + 2 < piece.Triangles.Count; t += 3)
                {
                    var a = piece.Vertices[piece.Triangles[t]];
                    var b = piece.Vertices[piece.Triangles[t + 1]];
                    var c = piece.Vertices[piece.Triangles[t + 2]];
                    var minCellX = FootOf(Math.Min(a.X, Math.Min(b.X, c.X)));
                    var maxCellX = FootOf(Math.Max(a.X, Math.Max(b.X, c.X)));
                    var minCellZ = FootOf(Math.Min(a.Z, Math.Min(b.Z, c.Z)));
                    var maxCellZ = FootOf(Math.Max(a.Z, Math.Max(b.Z, c.Z)));
                    var level = (float)Math.Min(a.Y, Math.Min(b.Y, c.Y));
                    for (var cx = minCellX; cx <= maxCellX; cx++)
                        for (var cz = minCellZ; cz <= maxCellZ; cz++)
                            if (wanted.Contains((cx, cz)))
                                lowest[(cx, cz)] = lowest.TryGetValue((cx, cz), out var earlier) ? Math.Min(earlier, level) : level;
                }
            }
            foreach (var chunk in Chunks)
            {
                Lay(chunk.Asphalt);
                Lay(chunk.Sidewalk);
            }
            foreach (var chunk in Grounds)
                Lay(chunk.Ground);

            for (var i = 0; i < arena.Buildings.Count; i++)
            {
                // Starting from NaN, `!(level >= found)` is true for the first level found,
                // because comparisons with NaN are false. After that it keeps only lower levels.
                var found = float.NaN;
                foreach (var (x, z) in OutlinePoints(arena.Buildings[i].Footprint))
                {
                    var ix = FootOf(x);
                    var iz = FootOf(z);
                    for (var dx = -skirt; dx <= skirt; dx++)
                        for (var dz = -skirt; dz <= skirt; dz++)
                            if (lowest.TryGetValue((ix + dx, iz + dz), out var level) && !(level >= found))
                                found = level;
                }
                BuildingFeet[i] = found;
            }
        }

        /// <summary>
        /// Maps a coordinate to 1-unit cells by flooring, so -0.2 falls in cell -1.
        /// </summary>
        private static int FootOf(double v) => (int)Math.Floor(v / 1.0);

        // Along an outline in small steps: the triangles answer at their cells, and the ring between
        // corners must be asked about as well as the corners.
        private static IEnumerable<(double x, double z)> OutlinePoints(IReadOnlyList<Point2> outline)
        {
            // The modulo closes the ring with an edge from the last point back to the first. Each
            // edge yields its start point but not its end, so no corner is repeated.
            for (var i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                var dx = b.X - a.X;
                var dz = b.Z - a.Z;
                var length = Math.Sqrt(dx * dx + dz * dz);
                // An edge of length 2.5 gives 3 steps, at 0, 1/3 and 2/3 of the way along. A
                // zero-length edge still yields its start point.
                var steps = Math.Max(1, (int)Math.Ceiling(length / 1.0));
                for (var s = 0; s < steps; s++)
                    yield return (a.X + dx * s / steps, a.Z + dz * s / steps);
            }
        }

        /// <summary>
        /// True as soon as the polygon, grown by Pocket, overlaps any asphalt or sidewalk polygon
        /// whose bounds lie within 100 units of its own.
        /// </summary>
        private bool Touches(Path64 path)
        {
            var bounds = Clipper.GetBounds(path);
            var wall = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
            foreach (var surface in new[] { asphalt, sidewalk })
                foreach (var (shadow, b) in surface)
                    if (b.left <= bounds.right + 100 && bounds.left <= b.right + 100 && b.top <= bounds.bottom + 100 && bounds.top <= b.bottom + 100 && Clipper.Intersect(wall, new Paths64 { shadow }, FillRule.NonZero).Count > 0)
                        return true;
            return false;
        }

        /// <summary>
        /// A polygon is an island only if it passes every test in turn: a minimum area, enough
        /// breadth, contact with a nearby walkway, at least half its outline next to walkways, and
        /// StandsLevel.
        /// </summary>
        private bool IsIsland(Path64 path, Paths64 walks)
        {
            var area = Math.Abs(Clipper.Area(path)) / 1_000_000;
            if (area < 1)
                return false;

            double perimeter = 0;
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                perimeter += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y)) / Scale;
            }
            // Area over half the perimeter measures breadth. A 10 by 2 rectangle gives 20 / 12,
            // about 1.67, and a long thin strip comes out near its width.
            if (area / (perimeter / 2) < 0.4)
                return false;

            var bounds = Clipper.GetBounds(path);
            var walkIn = new Paths64();
            foreach (var walk in walks)
            {
                var wb = Clipper.GetBounds(walk);
                if (wb.left <= bounds.right + 100 && bounds.left <= wb.right + 100 && wb.top <= bounds.bottom + 100 && bounds.top <= wb.bottom + 100)
                    walkIn.Add(walk);
            }
            if (walkIn.Count == 0)
                return false;
            // The polygon, grown by Pocket, has to actually overlap a nearby walkway, not just sit
            // inside its padded bounds.
            if (Clipper.Intersect(Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon), walkIn, FillRule.NonZero).Count == 0)
                return false;
            // Each edge counts by its midpoint, weighted by its length, against walkways grown by
            // PocketMost.
            var walled = Clipper.InflatePaths(walkIn, PocketMost, JoinType.Miter, EndType.Polygon);
            double held = 0, total = 0;
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                var length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y));
                total += length;
                var mid = new Point64((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                if (walled.Exists(w => Clipper.PointInPolygon(mid, w) != PointInPolygonResult.IsOutside))
                    held += length;
            }
            return total > 0 && held / total >= 0.5 && StandsLevel(path);
        }

        /// <summary>
        /// Returns area over half the perimeter, divided by Scale, as used by Bridge and Fork. A
        /// polygon with no perimeter gives 0.
        /// </summary>
        private static double Breadth(Path64 path)
        {
            double length = 0;
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                length += Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y));
            }
            return length > 0 ? Math.Abs(Clipper.Area(path)) / (length / 2) / Scale : 0;
        }

        /// <summary>
        /// True when the polygon, grown by Pocket, overlaps any cutting whose bounds Touch its own.
        /// </summary>
        private bool AtCutting(Path64 path)
        {
            var bounds = Clipper.GetBounds(path);
            var wall = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);

            foreach (var (cut, cb) in cuttings)
                if (Touch(bounds, cb) && Clipper.Intersect(wall, new Paths64 { cut }, FillRule.NonZero).Count > 0)
                    return true;
            return false;
        }

        // A thin sliver held between at least two walkways that reach past the asphalt around it.
        private bool Bridge(Path64 path, Paths64 walks)
        {
            // Only thin slivers of a minimum size qualify, with breadth under 1.5 and scaled area
            // at least 1.
            if (Breadth(path) >= 1.5 || Math.Abs(Clipper.Area(path)) / 1_000_000 < 1)
                return false;

            var bounds = Clipper.GetBounds(path);
            var wall = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
            // The sliver itself and the asphalt around it count as paved, so walkway overlap that
            // falls on pavement does not make a bank.
            var paved = new Paths64 { path };
            foreach (var (shadow, shadowBounds) in asphalt)
                if (Touch(bounds, shadowBounds))
                    paved.Add(shadow);

            var banks = new Paths64();
            foreach (var walk in walks)
                if (Touch(bounds, Clipper.GetBounds(walk)))
                {
                    var overlap = Clipper.Intersect(wall, new Paths64 { walk }, FillRule.NonZero);
                    // A walkway is a bank only if more than 0.01 of its overlap with the grown
                    // sliver lies off the pavement.
                    if (overlap.Count > 0 && Area(Clipper.Difference(overlap, paved, FillRule.NonZero)) / 1_000_000 > 0.01)
                        banks.Add(walk);
                }
            if (banks.Count < 2)
                return false;

            // Only the unpaved parts of the banks are grown by PocketMost. At least 40 percent of
            // the outline length has to fall inside them.
            var walled = Clipper.InflatePaths(Clipper.Difference(banks, paved, FillRule.NonZero), PocketMost, JoinType.Miter, EndType.Polygon);
            double held = 0, total = 0;
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                var length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y));
                total += length;
                var mid = new Point64((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                if (walled.Exists(w => Clipper.PointInPolygon(mid, w) != PointInPolygonResult.IsOutside))
                    held += length;
            }
            return total > 0 && held / total >= 0.4;
        }

        // A paved piece between the asphalt of two ground links that part at the same junction arm.
        private bool Fork(Path64 path)
        {
            // Fork pieces must have scaled area of at least 4 and breadth of at least 1.
            if (Math.Abs(Clipper.Area(path)) / 1_000_000 < 4 || Breadth(path) < 1)
                return false;

            // The set of (arm link, parting link) index pairs, both on layer 0, is built on the
            // first call that gets past the size checks and reused afterwards.
            if (forks == null)
            {
                forks = new HashSet<(int, int)>();
                foreach (var area in network.Junctions)
                    foreach (var arm in area.Arms)
                        foreach (var parting in arm.Parting)
                            if (arm.Link.Layer == 0 && parting.Layer == 0)
                                forks.Add((network.Links.IndexOf(arm.Link), network.Links.IndexOf(parting)));
            }
            if (forks.Count == 0)
                return false;

            var bounds = Clipper.GetBounds(path);
            var wall = Clipper.InflatePaths(new Paths64 { path }, Pocket, JoinType.Miter, EndType.Polygon);
            var touched = new HashSet<int>();
            // The index in owners runs parallel to the index in asphalt.
            for (var i = 0; i < asphalt.Count; i++)
            {
                var (shadow, shadowBounds) = asphalt[i];
                if (!Touch(bounds, shadowBounds))
                    continue;
                var overlap = Clipper.Intersect(wall, new Paths64 { shadow }, FillRule.NonZero);
                if (overlap.Count == 0)
                    continue;
                // An owner index past the link list is not a link. Overlapping more than 0.5 of
                // such asphalt rules the piece out, while a smaller overlap is ignored.
                if (owners[i] >= network.Links.Count)
                {
                    if (Math.Abs(Area(overlap)) / 1_000_000 > 0.5)
                        return false;
                }
                else
                    touched.Add(owners[i]);
            }

            // Both orders of each pair are tried, so an arm and its parting link match whichever
            // of them was touched first.
            foreach (var first in touched)
                foreach (var second in touched)
                    if (first != second && forks.Contains((first, second)))
                        return true;
            return false;
        }

        // Narrow spikes that an opening removes and that lie mostly off the asphalt are cut away.
        private Paths64 Despiked(Paths64 paths)
        {
            // Empty input, and input with nothing to drop, come back as the same instance.
            if (paths.Count == 0)
                return paths;

            double spike = 400;
            // Shrinking by 400 and growing back by 400 removes anything narrower than about 800
            // units. The difference from the input is those spikes.
            var opened = Clipper.InflatePaths(Clipper.InflatePaths(paths, -spike, JoinType.Round, EndType.Polygon), spike, JoinType.Round, EndType.Polygon);
            var spikes = Clipper.Difference(paths, opened, FillRule.NonZero);
            if (spikes.Count == 0)
                return paths;

            var dropped = new Paths64();
            // A spike is cut only if its orientation is positive, its scaled area is at least
            // 0.25, and at least 70 percent of its outline lies off the asphalt.
            foreach (var piece in spikes)
                if (Clipper.IsPositive(piece) && Math.Abs(Clipper.Area(piece)) / 1_000_000 >= 0.25 && OffAsphalt(piece) >= 0.7)
                    dropped.Add(piece);
            if (dropped.Count == 0)
                return paths;

            // Stores the count of dropped spikes in Gates under this key, replacing any earlier
            // value.
            Gates["P5 ring spikes into the ground dropped"] = dropped.Count;
            // The dropped pieces are grown by PlainNear before subtracting, so the cut goes
            // slightly past each spike.
            return Clipper.Difference(paths, Clipper.InflatePaths(dropped, PlainNear, JoinType.Miter, EndType.Polygon), FillRule.NonZero);
        }

        // The share of the outline's length that lies outside the nearby asphalt.
        private double OffAsphalt(Path64 path)
        {
            var bounds = Clipper.GetBounds(path);
            var near = new Paths64();
            foreach (var (shadow, b) in asphalt)
                if (b.left <= bounds.right + 200 && bounds.left <= b.right + 200 && b.top <= bounds.bottom + 200 && bounds.top <= b.bottom + 200)
                    near.Add(shadow);
            // With no asphalt within 200 units, the whole outline counts as off.
            if (near.Count == 0)
                return 1;

            // Asphalt grown by Pocket counts as covering. Each edge is judged by its midpoint and
            // weighted by its length.
            var covered = Clipper.InflatePaths(near, Pocket, JoinType.Miter, EndType.Polygon);
            double off = 0, total = 0;
            for (var i = 0; i < path.Count; i++)
            {
                var a = path[i];
                var b = path[(i + 1) % path.Count];
                var length = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (b.Y - a.Y));
                total += length;
                var mid = new Point64((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                if (!covered.Exists(w => Clipper.PointInPolygon(mid, w) != PointInPolygonResult.IsOutside))
                    off += length;
            }
            // A degenerate outline with zero length reports 0, not 1.
            return total > 0 ? off / total : 0;
        }
    }
}
