using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// A road's centreline sampled at most <paramref name="spacing"/> apart, every sample at
        /// the street profile's smoothed height. For each sample: whether it lies on a ground
        /// segment, whether it was put in between the road's own points (and so may be thinned
        /// away again), and which segment it lies on.
        /// </summary>
        static List<Vector3> SmoothPath(ArenaRoad road, StreetProfile profile, float spacing,
            out bool[] onGround, out bool[] scooped, out int[] strand)
        {
            var path = new List<Vector3>();
            var ground = new List<bool>();
            var between = new List<bool>();
            var segments = new List<int>();
            for (int s = 0; s < road.Segments.Count; s++)
            {
                Vector3 a = Position(road.Points[s]), b = Position(road.Points[s + 1]);
                int pieces = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a).magnitude / spacing));
                // The last segment also takes its end point; the others leave it to the next.
                int last = s + 1 == road.Segments.Count ? pieces : pieces - 1;
                for (int k = 0; k <= last; k++)
                {
                    float t = k / (float)pieces;
                    Vector3 point = Vector3.Lerp(a, b, t);
                    point.y = profile.HeightAt(road, s, t);
                    path.Add(point);
                    ground.Add(road.Segments[s] == RoadStructure.Surface);
                    between.Add(k > 0 && k < pieces);
                    segments.Add(s);
                }
            }
            onGround = ground.ToArray();
            scooped = between.ToArray();
            strand = segments.ToArray();
            return path;
        }

        /// <summary>
        /// Drops the put-in rows of a surface that lie within ThinTolerance of a straight run
        /// between the rows kept either side, so long straight stretches carry few rows. The
        /// road's own points, and rows that are held, draped otherwise or change ground, stay.
        /// </summary>
        static StreetSurface Thin(StreetSurface surface, bool[] scooped)
        {
            int rows = surface.Path.Count, columns = surface.Columns;
            // Whether every row strictly between from and to lies on the straight run between them.
            bool Straight(int from, int to)
            {
                float span = surface.Along[to] - surface.Along[from];
                if (span < 1e-4f) return false;
                for (int row = from + 1; row < to; row++)
                {
                    if (surface.OnGround[row] != surface.OnGround[from] || surface.OnGround[row] != surface.OnGround[to]) return false;
                    float t = (surface.Along[row] - surface.Along[from]) / span;
                    for (int c = 0; c < columns; c++)
                    {
                        int index = row * columns + c;
                        if (surface.Held[index]) return false;
                        if ((surface.At(row, c) - Vector3.Lerp(surface.At(from, c), surface.At(to, c), t)).magnitude > ThinTolerance) return false;
                        if (Mathf.Abs(surface.DrapeAt(row, c) - Mathf.Lerp(surface.DrapeAt(from, c), surface.DrapeAt(to, c), t)) > ThinTolerance) return false;
                    }
                }
                return true;
            }
            var keep = new List<int> { 0 };
            for (int row = 1; row < rows; row++)
            {
                // A put-in row goes when the run from the last kept row on to the next row stays
                // straight without it.
                if (row + 1 < rows && scooped[row] && Straight(keep[keep.Count - 1], row + 1)) continue;
                keep.Add(row);
            }
            if (keep.Count == rows) return surface;

            var points = new Vector3[keep.Count * columns];
            var drape = new float[keep.Count * columns];
            var held = new bool[keep.Count * columns];
            var path = new List<Vector3>(keep.Count);
            var onGround = new bool[keep.Count];
            var along = new float[keep.Count];
            var left = new float[keep.Count];
            var right = new float[keep.Count];
            for (int k = 0; k < keep.Count; k++)
            {
                int row = keep[k];
                path.Add(surface.Path[row]);
                onGround[k] = surface.OnGround[row];
                along[k] = surface.Along[row];
                left[k] = surface.Left[row];
                right[k] = surface.Right[row];
                System.Array.Copy(surface.Points, row * columns, points, k * columns, columns);
                System.Array.Copy(surface.Drape, row * columns, drape, k * columns, columns);
                System.Array.Copy(surface.Held, row * columns, held, k * columns, columns);
            }
            return new StreetSurface
            {
                Road = surface.Road, Path = path, OnGround = onGround, Along = along, Offsets = surface.Offsets,
                Points = points, Drape = drape, Held = held, Left = left, Right = right,
                PlateAtStart = surface.PlateAtStart, PlateAtEnd = surface.PlateAtEnd,
                JoinAtStart = surface.JoinAtStart, JoinAtEnd = surface.JoinAtEnd,
                AnchoredStart = surface.AnchoredStart, AnchoredEnd = surface.AnchoredEnd, Top = surface.Top
            };
        }

        /// <summary>Whether a section and the next both run straight across, so one quad can
        /// span the tarmac between them.</summary>
        static bool Abreast(StreetSurface surface, int section)
        {
            int last = surface.Columns - 2;
            foreach (int row in new[] { section, section + 1 })
            {
                Vector3 from = surface.At(row, 1), to = surface.At(row, last);
                float span = Flat(to - from).sqrMagnitude;
                if (span < 1e-6f) return false;
                for (int c = 2; c < last; c++)
                {
                    Vector3 point = surface.At(row, c);
                    float t = Vector3.Dot(Flat(point - from), Flat(to - from)) / span;
                    if ((point - Vector3.Lerp(from, to, t)).magnitude > ThinTolerance) return false;
                }
            }
            return true;
        }

        /// <summary>The middle of every junction of three or more arms, binned by cells
        /// JunctionFade wide.</summary>
        static Dictionary<(int, int), List<Vector2>> JunctionPoints(ArenaData arena)
        {
            var cells = new Dictionary<(int, int), List<Vector2>>();
            foreach (Junction junction in Junctions(arena))
            {
                var key = (Mathf.FloorToInt(junction.At.x / JunctionFade), Mathf.FloorToInt(junction.At.z / JunctionFade));
                if (!cells.TryGetValue(key, out List<Vector2> list)) cells[key] = list = new List<Vector2>();
                list.Add(new Vector2(junction.At.x, junction.At.z));
            }
            return cells;
        }

        /// <summary>
        /// How near the point is to a junction: 1 within JunctionFull of one, easing to 0 at
        /// JunctionFade away.
        /// </summary>
        static float Nearness(Dictionary<(int, int), List<Vector2>> junctions, Vector3 point)
        {
            int x = Mathf.FloorToInt(point.x / JunctionFade), z = Mathf.FloorToInt(point.z / JunctionFade);
            float nearest = float.PositiveInfinity;
            // The cells are as wide as the fade, so any junction that counts lies in the point's
            // cell or one of its eight neighbours.
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (junctions.TryGetValue((x + dx, z + dz), out List<Vector2> list))
                        foreach (Vector2 at in list)
                            nearest = Mathf.Min(nearest, (at - new Vector2(point.x, point.z)).magnitude);
            if (nearest >= JunctionFade) return 0f;
            return 1f - Mathf.SmoothStep(0f, 1f, (nearest - JunctionFull) / (JunctionFade - JunctionFull));
        }

        /// <summary>Whether the point stands over a hole cut in the ground for a tunnel, where
        /// the tunnel lies open to the sky.</summary>
        static bool TunnelOpening(HeightField terrain, Vector3 point)
        {
            int column = Mathf.FloorToInt((point.x - terrain.OriginX) / terrain.CellSize);
            int row = Mathf.FloorToInt((point.z - terrain.OriginZ) / terrain.CellSize);
            if (column < 0 || row < 0 || column >= terrain.Columns - 1 || row >= terrain.Rows - 1) return false;
            return terrain.Holes[row * (terrain.Columns - 1) + column];
        }

        /// <summary>Whether the point lies in one of the arena's waters.</summary>
        static bool InWater(ArenaData arena, Vector3 point)
        {
            foreach (ArenaArea area in arena.Areas)
                if (area.Kind == AreaKind.Water && Inside(area.Outline, new Point2(point.x, point.z))) return true;
            return false;
        }
    }
}
