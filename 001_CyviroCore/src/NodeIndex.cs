/*
 * Finds the road-graph node nearest to a 3D point, or the nearest few, using a uniform grid laid
 * over the X/Z plane. The constructor copies each node's coordinates into parallel arrays, picks a
 * cell size and packs node indices by cell into one array with per-cell offsets. Queries walk
 * square rings of cells outward from the query's cell and stop once no unvisited ring can beat
 * what has been found. Distances are squared, with height differences scaled by HeightWeight. The
 * list-filling overload reuses one buffer held by the instance, so each call overwrites what the
 * previous call gathered.
 */
using System;
using System.Collections.Generic;

namespace Cyviro.Core
{
    public sealed class NodeIndex
    {
        /// <summary>
        /// Height gaps are multiplied by this before squaring, so a height difference of 1 costs as
        /// much as 3 units of horizontal distance.
        /// </summary>
        public const float HeightWeight = 3f;
        /// <summary>
        /// Taken off each ring's distance bound so float rounding at a cell edge can't prune a ring
        /// whose nodes sit right at that bound.
        /// </summary>
        private const float EdgeSlack = 0.01f;

        /// <summary>
        /// Filled once in the constructor and indexed by node number, so queries read these copies
        /// rather than the graph.
        /// </summary>
        private readonly float[] xs, heights, zs;
        /// <summary>
        /// Grid origin: the smallest node X and Z, so column and row 0 start at the lowest node.
        /// </summary>
        private readonly double minX;
        private readonly double minZ;
        private readonly double cell;
        private readonly int columns;
        private readonly int rows;
        /// <summary>
        /// Prefix-sum offsets of length columns*rows+1: the nodes in cell c are
        /// cellNodes[cellStart[c]] up to, but not including, cellNodes[cellStart[c+1]].
        /// </summary>
        private readonly int[] cellStart;
        private readonly int[] cellNodes;
        /// <summary>
        /// Kept sorted by distance, then by node index, and never longer than the requested count.
        /// </summary>
        private readonly List<(float Distance, int Node)> closest = new List<(float Distance, int Node)>();
        public RoadGraph Graph { get; }

        public NodeIndex(RoadGraph graph, float cellSize = 32f)
        {
            Graph = graph ?? throw new ArgumentNullException(nameof(graph));
            // The cell size must be finite and positive.
            if (!MatchRules.IsFinite(cellSize) || cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));
            var count = graph.Nodes.Count;
            xs = new float[count]; heights = new float[count]; zs = new float[count];

            var maxX = double.NegativeInfinity;
            var maxZ = double.NegativeInfinity;
            minX = minZ = double.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var node = graph.Nodes[i];
                xs[i] = node.X; heights[i] = node.Height; zs[i] = node.Z;
                minX = Math.Min(minX, node.X); maxX = Math.Max(maxX, node.X);
                minZ = Math.Min(minZ, node.Z); maxZ = Math.Max(maxZ, node.Z);
            }

            // Cells are widened on large maps, so the grid never has many more cells than nodes.
            var area = (maxX - minX) * (maxZ - minZ);
            // Example: 100 nodes over 1000 by 1000 gives sqrt(1e6 / 416), about 49, so cells grow
            // from 32 to 49 and the grid is 21 by 21.
            cell = Math.Max(cellSize, Math.Sqrt(area / (4 * count + 16)));
            // The +1 gives the node at maxX its own column; a span of 64 with cells of 32 makes 3
            // columns.
            columns = (int)Math.Floor((maxX - minX) / cell) + 1;
            rows = (int)Math.Floor((maxZ - minZ) / cell) + 1;

            // Nodes grouped by cell, packed into one array with an offset for each cell.
            cellStart = new int[columns * rows + 1];
            var cellOf = new int[count];
            for (var i = 0; i < count; i++)
            {
                // Clamped so rounding at the far edge can't produce a column or row past the last.
                var column = Math.Min(columns - 1, (int)Math.Floor((xs[i] - minX) / cell));
                var row = Math.Min(rows - 1, (int)Math.Floor((zs[i] - minZ) / cell));
                cellOf[i] = row * columns + column;
                // Counts go into the next cell's slot so the prefix sum below turns them into
                // start offsets; counts [2,0,1] become [0,2,2,3].
                cellStart[cellOf[i] + 1]++;
            }
            for (var i = 0; i < columns * rows; i++) cellStart[i + 1] += cellStart[i];
            cellNodes = new int[count];
            // A copy serves as write cursors so cellStart keeps its offsets; since i rises, each
            // cell lists its nodes in ascending order.
            var fill = (int[])cellStart.Clone();
            for (var i = 0; i < count; i++) cellNodes[fill[cellOf[i]]++] = i;
        }

        /// <summary>
        /// Returns the nearest node by weighted squared distance, with ties going to the lower node
        /// index.
        /// </summary>
        public int Nearest(float x, float y, float z)
        {
            // Non-finite input can't be placed in a cell, so it falls back to a full scan.
            if (!MatchRules.IsFinite(x) || !MatchRules.IsFinite(y) || !MatchRules.IsFinite(z)) return Scan(x, y, z);
            var column = Math.Floor((x - minX) / cell);
            var row = Math.Floor((z - minZ) / cell);
            // A query more than two cells outside the grid is scanned directly; within that margin
            // the centre may lie off-grid, and cells outside the grid are skipped below.
            if (column < -2 || row < -2 || column > columns + 1 || row > rows + 1) return Scan(x, y, z);
            var centerColumn = (int)column;
            var centerRow = (int)row;

            var best = -1;
            var bestDistance = float.PositiveInfinity;
            // The largest cell distance from the centre to any grid edge, so the final ring
            // reaches every cell.
            var limit = Math.Max(Math.Max(centerColumn, columns - 1 - centerColumn),
                Math.Max(centerRow, rows - 1 - centerRow));
            for (var ring = 0; ring <= limit; ring++)
            {
                // A node in an unvisited ring is at least (ring - 1) cells away.
                var bound = (ring - 1) * cell - EdgeSlack;
                // Rings 0 and 1 are always searched. The height term only adds to a distance, so
                // the horizontal bound holds; with cells of 32, ring 3 stops the search once the
                // best squared distance is below about 4095.
                if (ring > 1 && bound * bound > bestDistance) break;
                for (var row2 = centerRow - ring; row2 <= centerRow + ring; row2++)
                {
                    if (row2 < 0 || row2 >= rows) continue;
                    var edge = row2 == centerRow - ring || row2 == centerRow + ring;
                    // Top and bottom rows of a ring take every column; other rows take only the
                    // two side columns, stepping 2*ring. Ring 0 counts as an edge row, so its step
                    // is 1, never 0.
                    for (var column2 = centerColumn - ring; column2 <= centerColumn + ring; column2 += edge ? 1 : 2 * ring)
                    {
                        if (column2 < 0 || column2 >= columns) continue;
                        var index = row2 * columns + column2;
                        for (var i = cellStart[index]; i < cellStart[index + 1]; i++)
                        {
                            var node = cellNodes[i];
                            var candidate = Distance(node, x, y, z);
                            if (candidate < bestDistance || (candidate == bestDistance && node < best))
                            {
                                bestDistance = candidate;
                                best = node;
                            }
                        }
                    }
                }
            }
            // When no cell yields a node, Scan decides.
            return best < 0 ? Scan(x, y, z) : best;
        }

        // The same query for the nearest few nodes, closest first, ties going to the lower node.
        public void Nearest(float x, float y, float z, int count, List<int> nearest)
        {
            // Both lists are cleared first, so a count of 0 or less returns an empty list.
            nearest.Clear();
            closest.Clear();
            if (count <= 0) return;
            var column = Math.Floor((x - minX) / cell);
            var row = Math.Floor((z - minZ) / cell);
            if (!MatchRules.IsFinite(x) || !MatchRules.IsFinite(y) || !MatchRules.IsFinite(z)
                || column < -2 || row < -2 || column > columns + 1 || row > rows + 1)
            {
                // Non-finite or far-off queries rank every node through Keep, so the ordering
                // matches the grid path.
                for (var i = 0; i < xs.Length; i++) Keep(Distance(i, x, y, z), i, count);
            }
            else
            {
                var centerColumn = (int)column;
                var centerRow = (int)row;
                var limit = Math.Max(Math.Max(centerColumn, columns - 1 - centerColumn),
                    Math.Max(centerRow, rows - 1 - centerRow));
                for (var ring = 0; ring <= limit; ring++)
                {
                    var bound = (ring - 1) * cell - EdgeSlack;
                    // Pruning starts only once count nodes are held, and compares against the
                    // worst of them.
                    if (ring > 1 && closest.Count == count && bound * bound > closest[count - 1].Distance) break;
                    for (var row2 = centerRow - ring; row2 <= centerRow + ring; row2++)
                    {
                        if (row2 < 0 || row2 >= rows) continue;
                        var edge = row2 == centerRow - ring || row2 == centerRow + ring;
                        for (var column2 = centerColumn - ring; column2 <= centerColumn + ring; column2 += edge ? 1 : 2 * ring)
                        {
                            if (column2 < 0 || column2 >= columns) continue;
                            var index = row2 * columns + column2;
                            for (var i = cellStart[index]; i < cellStart[index + 1]; i++)
                                Keep(Distance(cellNodes[i], x, y, z), cellNodes[i], count);
                        }
                    }
                }
            }
            // Copies into the caller's list, closest first.
            foreach (var (_, node) in closest) nearest.Add(node);
        }

        /// <summary>
        /// Bounded insertion sort. Example: count 2 and [(4,7),(9,2)]; Keep(9,1) moves ahead of
        /// (9,2) on the lower index, then (9,2) is dropped.
        /// </summary>
        private void Keep(float distance, int node, int count)
        {
            // NaN becomes infinity so every comparison below stays ordered.
            if (float.IsNaN(distance)) distance = float.PositiveInfinity;
            if (closest.Count == count)
            {
                var last = closest[count - 1];
                if (distance > last.Distance || (distance == last.Distance && node > last.Node)) return;
            }
            var at = closest.Count;
            while (at > 0 && (distance < closest[at - 1].Distance || (distance == closest[at - 1].Distance && node < closest[at - 1].Node))) at--;
            closest.Insert(at, (distance, node));
            if (closest.Count > count) closest.RemoveAt(count);
        }

        /// <summary>
        /// Linear search. A tie keeps the earlier, lower index; NaN never wins; returns 0 when no
        /// node beats infinity.
        /// </summary>
        public int Scan(float x, float y, float z)
        {
            var best = 0;
            var bestDistance = float.PositiveInfinity;
            for (var i = 0; i < xs.Length; i++)
            {
                var candidate = Distance(i, x, y, z);
                if (candidate < bestDistance)
                {
                    bestDistance = candidate;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Squared distance is enough for comparing and skips a square root.
        /// </summary>
        private float Distance(int node, float x, float y, float z)
        {
            var dx = xs[node] - x;
            var dy = (heights[node] - y) * HeightWeight;
            var dz = zs[node] - z;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
