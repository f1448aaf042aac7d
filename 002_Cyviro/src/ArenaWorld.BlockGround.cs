/*
 * Builds the ground meshes under city blocks from a terrain height grid, and marks the grid points
 * near tunnel and bridge road stretches. BuildBlockGround walks the grid in square chunks of
 * ChunkCells cells. A cell that no sidewalk outline crosses becomes one quad. A crossed cell is
 * cut along the chord pieces that Chords files per cell, split into polygons by Pieces,
 * triangulated by EarClip and classed through Sample. Each chunk fills a drawn mesh and a second
 * shape mesh, which is left out where the ground is covered. Vertices are shared through per-chunk
 * index caches and the millimetre-keyed lookup in Vertex.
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
        /// Working state for one chunk, reset at the start of each chunk and passed by ref to the
        /// vertex helpers so they can add to its meshes and lookups.
        /// </summary>
        struct Chunk
        {
            /// <summary>
            /// Row and Column are the grid indices of the chunk's first cell. Width counts its
            /// cells across, and is fewer than ChunkCells only at the far edge.
            /// </summary>
            public int Row;
            public int Column;
            public int Width;
            /// <summary>
            /// Mesh receives every piece that is drawn. Shape receives only the pieces judged
            /// solid, and is handed to Spawn as its last argument.
            /// </summary>
            public MeshData Mesh;
            public MeshData Shape;
            /// <summary>
            /// These three arrays hold one entry per grid point of the chunk, (Width+1) by
            /// (height+1). SunkAt starts at -1 for every entry.
            /// </summary>
            public int[] SunkAt;
            public Vector3[] Held;
            public bool[] HeldDone;
            /// <summary>
            /// Position lookups for non-grid points, keyed by millimetre-rounded coordinates, one
            /// for each of the two meshes.
            /// </summary>
            public Dictionary<(long, long, long), int> Drawn;
            public Dictionary<(long, long, long), int> Solid;
        }

        /// Grid cells within reach of road stretches, one mask per kind of structure.
        static (bool[] tunnels, bool[] bridges) Structures(ArenaData arena, HeightField terrain)
        {
            // Both masks index grid points, not cells, as row*columns+column.
            int columns = terrain.Columns;
            int rows = terrain.Rows;
            bool[] tunnels = new bool[columns * rows];
            bool[] bridges = new bool[columns * rows];
            foreach (ArenaRoad road in arena.Roads)
            {
                for (int s = 0; s < road.Segments.Count; s++)
                {
                    RoadStructure structure = road.Segments[s];
                    // Surface stretches mark nothing, and each other structure marks only its own
                    // mask.
                    if (structure == RoadStructure.Surface)
                        continue;
                    bool[] mask = structure == RoadStructure.Tunnel ? tunnels : bridges;
                    Point3 from = road.Points[s];
                    Point3 to = road.Points[s + 1];
                    // A grid point counts if it lies within half the road width plus six units of
                    // the stretch. For example, a width of 8 gives a reach of 10.
                    float reach = road.Width / 2f + 6f;
                    // The scan is limited to the stretch's bounding box widened by reach and
                    // clamped to the grid, so only nearby points are tested.
                    int minColumn = Math.Max(0, Mathf.FloorToInt((Mathf.Min(from.X, to.X) - reach - terrain.OriginX) / terrain.CellSize));
                    int maxColumn = Math.Min(columns - 1, Mathf.CeilToInt((Mathf.Max(from.X, to.X) + reach - terrain.OriginX) / terrain.CellSize));
                    int minRow = Math.Max(0, Mathf.FloorToInt((Mathf.Min(from.Z, to.Z) - reach - terrain.OriginZ) / terrain.CellSize));
                    int maxRow = Math.Min(rows - 1, Mathf.CeilToInt((Mathf.Max(from.Z, to.Z) + reach - terrain.OriginZ) / terrain.CellSize));
                    float dx = to.X - from.X;
                    float dz = to.Z - from.Z;
                    float lengthSq = dx * dx + dz * dz;
                    for (int row = minRow; row <= maxRow; row++)
                    {
                        for (int column = minColumn; column <= maxColumn; column++)
                        {
                            float x = terrain.X(column);
                            float z = terrain.Z(row);
                            // The point is projected onto the stretch, with t clamped to the
                            // segment's ends. A stretch of near-zero length measures from its
                            // start point.
                            float t = lengthSq > 1e-06f ? Mathf.Clamp01(((x - from.X) * dx + (z - from.Z) * dz) / lengthSq) : 0f;
                            float ox = from.X + dx * t - x;
                            float oz = from.Z + dz * t - z;
                            // The test compares squared distances in the X/Z plane, so heights
                            // play no part.
                            if (ox * ox + oz * oz <= reach * reach)
                                mask[row * columns + column] = true;
                        }
                    }
                }
            }
            return (tunnels, bridges);
        }

        /// Sets the outer edge points of a street on the ground, no more than two units from their inner neighbours.
        static void Redrape(StreetSurface surface, HeightField terrain)
        {
            int columns = surface.Columns;
            for (int row = 0; row < surface.Path.Count; row++)
            {
                // Only rows flagged as on the ground are adjusted, and other rows keep their edge
                // heights.
                if (!surface.OnGround[row])
                    continue;
                // Each pair is an edge column and its inner neighbour: the first column paired
                // with the second, and the last paired with the one before it.
                foreach ((int edge, int inner) in new[] { (0, 1), (columns - 1, columns - 2) })
                {
                    int index = row * columns + edge;
                    Vector3 point = surface.Points[index];
                    float innerY = surface.Points[row * columns + inner].y;
                    float? ground = GroundAt(terrain, point.x, point.z);
                    // The edge sits 0.02 below the ground, held within two units of its inner
                    // neighbour. For example, inner y 5 and ground 9 give 8.98, clamped to 7. With
                    // no ground height the edge takes the inner neighbour's height.
                    point.y = ground.HasValue ? Mathf.Clamp(ground.Value - 0.02f, innerY - 2f, innerY + 2f) : innerY;
                    surface.Points[index] = point;
                }
            }
        }

        static void BuildBlockGround(HeightField terrain, SidewalkSet walks, Transform parent, Material material, bool smooth)
        {
            // Chords are keyed by cell index row*(columns-1)+column, the same indexing that Holes
            // uses below.
            Dictionary<int, List<Chord>> chords = Chords(terrain, walks.Bounds);
            int columns = terrain.Columns;
            int rows = terrain.Rows;
            float size = terrain.CellSize;
            Chunk chunk = default;
            // The loops run over cells, of which there are one fewer than grid points on each
            // axis. For example, 70 columns with ChunkCells 32 give chunks at 0, 32 and 64, with
            // widths 32, 32 and 5.
            for (chunk.Row = 0; chunk.Row < rows - 1; chunk.Row += ChunkCells)
            {
                for (chunk.Column = 0; chunk.Column < columns - 1; chunk.Column += ChunkCells)
                {
                    chunk.Width = Math.Min(ChunkCells, columns - 1 - chunk.Column);
                    int height = Math.Min(ChunkCells, rows - 1 - chunk.Row);
                    chunk.Mesh = new MeshData(1, false, false);
                    chunk.Shape = new MeshData(1, false, false);
                    int count = (chunk.Width + 1) * (height + 1);
                    // meshAt and shapeAt cache the vertex index of each chunk grid point in each
                    // mesh, with -1 meaning not yet made. This lets neighbouring cells share
                    // corner vertices.
                    int[] meshAt = new int[count];
                    int[] shapeAt = new int[count];
                    chunk.SunkAt = new int[count];
                    chunk.Held = new Vector3[count];
                    chunk.HeldDone = new bool[count];
                    for (int n = 0; n < count; n++)
                        meshAt[n] = shapeAt[n] = chunk.SunkAt[n] = -1;
                    chunk.Drawn = new Dictionary<(long, long, long), int>();
                    chunk.Solid = new Dictionary<(long, long, long), int>();
                    for (int row = chunk.Row; row < chunk.Row + height; row++)
                    {
                        for (int column = chunk.Column; column < chunk.Column + chunk.Width; column++)
                        {
                            // Cells flagged as holes produce no ground at all.
                            if (terrain.Holes[row * (columns - 1) + column])
                                continue;
                            float x = terrain.X(column);
                            float z = terrain.Z(row);
                            (int, int)[] grid = { (column, row), (column + 1, row), (column + 1, row + 1), (column, row + 1) };
                            Vector3[] corners =
                            {
                                new Vector3(x, terrain.Height(column, row), z),
                                new Vector3(x + size, terrain.Height(column + 1, row), z),
                                new Vector3(x + size, terrain.Height(column + 1, row + 1), z + size),
                                new Vector3(x, terrain.Height(column, row + 1), z + size),
                            };
                            if (!chords.TryGetValue(row * (columns - 1) + column, out List<Chord> crossing))
                            {
                                Vector3 middle = (corners[0] + corners[2]) / 2f;
                                // Because && binds tighter than ||, a whole cell is solid when its
                                // centre is near neither the cover nor the top, or when Covered is
                                // false for it.
                                if (!walks.Cover.Near(middle) && !walks.NearTop(middle) || !Covered(terrain, walks, middle))
                                {
                                    // A solid uncrossed cell becomes a quad in both meshes, built
                                    // from cached grid vertices.
                                    Cell(chunk.Mesh,
                                        GridVertex(terrain, walks, meshAt, chunk.Mesh, column, row, ref chunk),
                                        GridVertex(terrain, walks, meshAt, chunk.Mesh, column, row + 1, ref chunk),
                                        GridVertex(terrain, walks, meshAt, chunk.Mesh, column + 1, row + 1, ref chunk),
                                        GridVertex(terrain, walks, meshAt, chunk.Mesh, column + 1, row, ref chunk));
                                    Cell(chunk.Shape,
                                        GridVertex(terrain, walks, shapeAt, chunk.Shape, column, row, ref chunk),
                                        GridVertex(terrain, walks, shapeAt, chunk.Shape, column, row + 1, ref chunk),
                                        GridVertex(terrain, walks, shapeAt, chunk.Shape, column + 1, row + 1, ref chunk),
                                        GridVertex(terrain, walks, shapeAt, chunk.Shape, column + 1, row, ref chunk));
                                }
                                else
                                {
                                    // Otherwise the cell is drawn only, from sunk vertices, and
                                    // adds nothing to Shape.
                                    Cell(chunk.Mesh,
                                        SunkVertex(terrain, walks, column, row, ref chunk),
                                        SunkVertex(terrain, walks, column, row + 1, ref chunk),
                                        SunkVertex(terrain, walks, column + 1, row + 1, ref chunk),
                                        SunkVertex(terrain, walks, column + 1, row, ref chunk));
                                }
                                continue;
                            }

                            List<List<Vector3>> pieces = Pieces(corners, crossing, size);
                            if (pieces == null)
                            {
                                // When the chords do not split the cell into a valid tiling, the
                                // whole cell is handed to Unsplit instead.
                                Unsplit(terrain, walks, corners, ref chunk);
                                continue;
                            }
                            foreach (List<Vector3> piece in pieces)
                            {
                                List<int> triangles = EarClip(piece);
                                // Polygons that yield no triangles are dropped.
                                if (triangles.Count == 0)
                                    continue;
                                // Each piece is classed as a whole by testing one interior point,
                                // the centre of its largest triangle.
                                bool solid = !Covered(terrain, walks, Sample(piece, triangles));
                                int[] drawnAt = new int[piece.Count];
                                int[] solidAt = new int[piece.Count];
                                for (int p = 0; p < piece.Count; p++)
                                {
                                    // Corner points are copied unchanged from corners by Pieces,
                                    // so an exact match here finds them. Matched corners reuse the
                                    // grid vertices shared with neighbouring cells.
                                    int corner = Array.IndexOf(corners, piece[p]);
                                    if (corner >= 0)
                                    {
                                        (int cornerColumn, int cornerRow) = grid[corner];
                                        drawnAt[p] = solid
                                            ? GridVertex(terrain, walks, meshAt, chunk.Mesh, cornerColumn, cornerRow, ref chunk)
                                            : SunkVertex(terrain, walks, cornerColumn, cornerRow, ref chunk);
                                        if (solid)
                                            solidAt[p] = GridVertex(terrain, walks, shapeAt, chunk.Shape, cornerColumn, cornerRow, ref chunk);
                                    }
                                    else
                                    {
                                        // Points on chords go through Seat and are deduplicated by
                                        // position, so both pieces on either side of a chord share
                                        // them.
                                        Vector3 seated = Seat(terrain, walks, piece[p]);
                                        drawnAt[p] = Vertex(chunk.Mesh, chunk.Drawn, seated);
                                        if (solid)
                                            solidAt[p] = Vertex(chunk.Shape, chunk.Solid, seated);
                                    }
                                }
                                // triangles holds index triples into the piece, mapped here to
                                // mesh indices.
                                for (int t = 0; t < triangles.Count; t += 3)
                                {
                                    chunk.Mesh.Triangle(0, drawnAt[triangles[t]], drawnAt[triangles[t + 1]], drawnAt[triangles[t + 2]], Vector3.up);
                                    if (solid)
                                        chunk.Shape.Triangle(0, solidAt[triangles[t]], solidAt[triangles[t + 1]], solidAt[triangles[t + 2]], Vector3.up);
                                }
                            }
                        }
                    }
                    // A chunk that is all holes spawns nothing. The flag passed with it says
                    // whether any solid shape was built.
                    if (chunk.Mesh.Vertices.Count > 0)
                    {
                        Spawn(string.Format("Ground {0},{1}", chunk.Column / ChunkCells, chunk.Row / ChunkCells), parent, chunk.Mesh,
                            new[] { material }, chunk.Shape.Vertices.Count > 0, smooth, chunk.Shape);
                    }
                }
            }
        }

        /// One vertex per millimetre-rounded position.
        static int Vertex(MeshData mesh, Dictionary<(long, long, long), int> made, Vector3 point)
        {
            (long, long, long) key = ((long)Math.Round(point.x * 1000f), (long)Math.Round(point.y * 1000f), (long)Math.Round(point.z * 1000f));
            // Points that round to the same millimetre share one vertex, and the first position
            // stored is kept. For example, x values of 1.2344 and 1.2336 both give the key 1234.
            if (made.TryGetValue(key, out int index))
                return index;
            made[key] = index = mesh.Vertices.Count;
            mesh.Vertices.Add(point);
            return index;
        }

        /// The outlines cut at every grid line they cross, filed by the cell each piece runs through.
        static Dictionary<int, List<Chord>> Chords(HeightField terrain, List<List<Vector3>> bounds)
        {
            var cells = new Dictionary<int, List<Chord>>();
            float size = terrain.CellSize;
            float x0 = terrain.OriginX;
            float z0 = terrain.OriginZ;
            int across = terrain.Columns - 1;
            int down = terrain.Rows - 1;

            // OffLines nudges both horizontal coordinates off the grid lines and leaves y as it
            // is.
            Vector3 OffLines(Vector3 p)
            {
                return new Vector3(OffLine(p.x, x0), p.y, OffLine(p.z, z0));
            }

            float OffLine(float value, float origin)
            {
                // A value within 0.001 of a grid line is moved to 0.002 from it, on the side it
                // already lies on, or above when exactly on the line. For example, with size 4 and
                // origin 0, 7.9995 becomes 7.998. Outline corners therefore never sit on a line,
                // so the line crossings found below are never ambiguous.
                float line = origin + Mathf.Round((value - origin) / size) * size;
                if (!(Mathf.Abs(value - line) < 0.001f))
                    return value;
                return line + (value >= line ? 0.002f : -0.002f);
            }

            void Crossings(float begin, float finish, float origin, List<float> into)
            {
                if (Mathf.Abs(finish - begin) < 1e-09f)
                    return;
                int first = Mathf.FloorToInt((Mathf.Min(begin, finish) - origin) / size) + 1;
                int last = Mathf.CeilToInt((Mathf.Max(begin, finish) - origin) / size) - 1;
                for (int line = first; line <= last; line++)
                    into.Add((origin + line * size - begin) / (finish - begin));
            }

            void File(Chord chord)
            {
                if (chord.Points.Count < 2)
                    return;
                // The midpoint of the first step places the chord. That step lies between two
                // crossings, so it falls inside a single cell.
                Vector3 middle = (chord.Points[0] + chord.Points[1]) / 2f;
                int column = Mathf.FloorToInt((middle.x - x0) / size);
                int row = Mathf.FloorToInt((middle.z - z0) / size);
                // Chords outside the grid are dropped.
                if (column < 0 || row < 0 || column >= across || row >= down)
                    return;
                float left = x0 + column * size;
                float bottom = z0 + row * size;
                // In and Out place the chord's ends on the cell rim, which Pieces uses to order
                // them.
                chord.In = AroundCell(chord.Points[0], left, bottom, size);
                chord.Out = AroundCell(chord.Points[chord.Points.Count - 1], left, bottom, size);
                int cell = row * across + column;
                if (!cells.TryGetValue(cell, out List<Chord> list))
                    cells[cell] = list = new List<Chord>();
                list.Add(chord);
            }

            var ring = new List<(Vector3 point, bool crossing)>();
            var cuts = new List<float>();
            foreach (List<Vector3> bound in bounds)
            {
                ring.Clear();
                int count = bound.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector3 from = OffLines(bound[i]);
                    Vector3 to = OffLines(bound[(i + 1) % count]);
                    // The ring holds each outline corner, followed by that edge's crossings in
                    // order of distance along the edge. Crossings from both axes are merged by the
                    // sort.
                    ring.Add((from, false));
                    cuts.Clear();
                    Crossings(from.x, to.x, x0, cuts);
                    Crossings(from.z, to.z, z0, cuts);
                    cuts.Sort();
                    foreach (float t in cuts)
                        ring.Add((Vector3.Lerp(from, to, t), true));
                }
                int start = ring.FindIndex(entry => entry.crossing);
                // An outline that crosses no grid line lies inside one cell and files no chord.
                if (start < 0)
                    continue;
                Chord current = null;
                // The walk starts at a crossing and runs one step past the full loop to return to
                // it, so the last chord is closed. The check q < ring.Count stops a new chord from
                // being opened there.
                for (int q = 0; q <= ring.Count; q++)
                {
                    (Vector3 point, bool crossing) = ring[(start + q) % ring.Count];
                    if (current != null)
                    {
                        // Points too close in X/Z to the previous one are skipped. A chord that
                        // ends up with fewer than two points is not filed.
                        if (Flat(point - current.Points[current.Points.Count - 1]).sqrMagnitude > 1e-10f)
                            current.Points.Add(point);
                        if (crossing)
                        {
                            File(current);
                            current = null;
                        }
                    }
                    if (crossing && q < ring.Count)
                    {
                        current = new Chord();
                        current.Points.Add(point);
                    }
                }
            }
            return cells;
        }

        /// Position on a cell's rim, counter-clockwise from its lower left corner: 0 to 4, one per side.
        static float AroundCell(Vector3 p, float left, float bottom, float size)
        {
            // u and v are the point's fractions across and up the cell. The side nearest the point
            // decides which quarter of the 0 to 4 range it gets, with ties going to bottom, then
            // right, then top. For example, u 1 and v 0.5 give 1.5.
            float u = (p.x - left) / size;
            float v = (p.z - bottom) / size;
            float toBottom = Mathf.Abs(v);
            float toRight = Mathf.Abs(1f - u);
            float toTop = Mathf.Abs(1f - v);
            float toLeft = Mathf.Abs(u);
            float nearest = Mathf.Min(Mathf.Min(toBottom, toRight), Mathf.Min(toTop, toLeft));
            if (nearest == toBottom)
                return Mathf.Clamp01(u);
            if (nearest == toRight)
                return 1f + Mathf.Clamp01(v);
            if (nearest == toTop)
                return 2f + Mathf.Clamp01(1f - u);
            return 3f + Mathf.Clamp01(1f - v);
        }

        /// The polygons a cell falls into along its chords, or null where they do not tile the cell.
        static List<List<Vector3>> Pieces(Vector3[] corners, List<Chord> chords, float size)
        {
            // Corner j becomes node j, with index -1-j. Each chord adds an entry node at In and an
            // exit node at Out. Sorting all of them by rim position gives the cell's outline in
            // order.
            var nodes = new List<(float at, int index, bool entry)>();
            for (int j = 0; j < 4; j++)
                nodes.Add((j, -1 - j, false));
            for (int k = 0; k < chords.Count; k++)
            {
                nodes.Add((chords[k].In, k, true));
                nodes.Add((chords[k].Out, k, false));
            }
            nodes.Sort((a, b) => a.at.CompareTo(b.at));

            Vector3 Position(int node)
            {
                if (nodes[node].index >= 0)
                {
                    List<Vector3> points = chords[nodes[node].index].Points;
                    if (!nodes[node].entry)
                        return points[points.Count - 1];
                    return points[0];
                }
                return corners[-1 - nodes[node].index];
            }

            int count = nodes.Count;
            int[] entryAt = new int[chords.Count];
            int[] exitAt = new int[chords.Count];
            for (int m = 0; m < count; m++)
            {
                if (nodes[m].index >= 0)
                    (nodes[m].entry ? entryAt : exitAt)[nodes[m].index] = m;
            }
            bool[] used = new bool[count];
            var pieces = new List<List<Vector3>>();
            float total = 0f;
            // Each walk starts from an unused node and follows the rim counter-clockwise. When it
            // reaches a chord end it runs along that chord to the other end, forwards from entry
            // to exit or backwards from exit to entry, and resumes on the rim from there. The walk
            // closes when it returns to its start.
            for (int n = 0; n < count; n++)
            {
                if (used[n])
                    continue;
                var piece = new List<Vector3>();
                int current = n;
                do
                {
                    // Visiting a node twice, or growing past 64 points per node, means the chords
                    // do not form a clean cut, so the whole cell falls back.
                    if (used[current] || piece.Count > 64 * count)
                        return null;
                    used[current] = true;
                    piece.Add(Position(current));
                    int next = (current + 1) % count;
                    (float _, int chord, bool entering) = nodes[next];
                    if (chord >= 0)
                    {
                        List<Vector3> along = chords[chord].Points;
                        if (entering)
                        {
                            for (int v = 0; v < along.Count - 1; v++)
                                piece.Add(along[v]);
                            next = exitAt[chord];
                        }
                        else
                        {
                            for (int w = along.Count - 1; w > 0; w--)
                                piece.Add(along[w]);
                            next = entryAt[chord];
                        }
                    }
                    current = next;
                } while (current != n);
                float area = Area(piece);
                // A piece wound clockwise also means an invalid cut.
                if (area < -0.0001f)
                    return null;
                total += area;
                pieces.Add(piece);
            }
            // The pieces must add up to the cell's area, within a MeetSlack share of it, or the
            // split is rejected.
            if (!(Mathf.Abs(total - size * size) < MeetSlack * size * size))
                return null;
            return pieces;
        }

        /// Signed area in the ground plane, positive counter-clockwise.
        static float Area(List<Vector3> polygon)
        {
            float sum = 0f;
            // This is the shoelace sum over each edge from j to i, using x and z. The
            // counter-clockwise corners of a cell give plus size squared.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                sum += polygon[j].x * polygon[i].z - polygon[i].x * polygon[j].z;
            return sum / 2f;
        }

        /// <summary>
        /// The polygon is triangulated by ear clipping and returned as index triples into it. It
        /// expects counter-clockwise winding. If no ear can be cut it stops, so a clockwise or
        /// degenerate polygon can give a partial or empty result.
        /// </summary>
        static List<int> EarClip(List<Vector3> polygon)
        {
            var triangles = new List<int>();
            var left = new List<int>();
            for (int c = 0; c < polygon.Count; c++)
                left.Add(c);
            while (left.Count > 3)
            {
                bool clipped = false;
                for (int e = 0; e < left.Count && !clipped; e++)
                {
                    int prev = left[(e + left.Count - 1) % left.Count];
                    int ear = left[e];
                    int next = left[(e + 1) % left.Count];
                    // Only convex corners, turning counter-clockwise by more than the tolerance,
                    // can be ears.
                    if (!(Orient(polygon[prev], polygon[ear], polygon[next]) <= 1e-07f))
                    {
                        bool blocked = false;
                        for (int j = 0; j < left.Count && !blocked; j++)
                        {
                            int k = left[j];
                            // Vertices at the same position as the ear's own corners are ignored,
                            // so repeated points cannot block an ear.
                            if (k != prev && k != ear && k != next
                                && polygon[k] != polygon[prev] && polygon[k] != polygon[ear] && polygon[k] != polygon[next])
                                blocked = InTriangle(polygon[k], polygon[prev], polygon[ear], polygon[next]);
                        }
                        if (!blocked)
                        {
                            triangles.Add(prev);
                            triangles.Add(ear);
                            triangles.Add(next);
                            left.RemoveAt(e);
                            clipped = true;
                        }
                    }
                }
                if (!clipped)
                    break;
            }
            // The last three vertices are kept only if they still form a counter-clockwise
            // triangle.
            if (left.Count == 3 && Orient(polygon[left[0]], polygon[left[1]], polygon[left[2]]) > 1e-07f)
                triangles.AddRange(left);
            return triangles;
        }

        /// <summary>
        /// The value is twice the signed triangle area in X/Z. It is positive when a, b and c turn
        /// counter-clockwise.
        /// </summary>
        static float Orient(Vector3 a, Vector3 b, Vector3 c)
        {
            return (b.x - a.x) * (c.z - a.z) - (b.z - a.z) * (c.x - a.x);
        }

        static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // This is true inside or on the edges, within a small tolerance, for a
            // counter-clockwise triangle.
            return Orient(a, b, p) >= -1e-07f && Orient(b, c, p) >= -1e-07f && Orient(c, a, p) >= -1e-07f;
        }

        /// The centre of a piece's largest triangle.
        static Vector3 Sample(List<Vector3> piece, List<int> triangles)
        {
            int best = 0;
            float most = float.MinValue;
            // Orient gives twice the area, which is enough for comparing sizes. On ties the first
            // triangle is kept. Callers pass at least one triangle.
            for (int c = 0; c < triangles.Count; c += 3)
            {
                float area = Orient(piece[triangles[c]], piece[triangles[c + 1]], piece[triangles[c + 2]]);
                if (!(area <= most))
                {
                    most = area;
                    best = c;
                }
            }
            return (piece[triangles[best]] + piece[triangles[best + 1]] + piece[triangles[best + 2]]) / 3f;
        }
    }
}
