using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// The tops of an arena's street surfaces and junction plates, on the ground or raised,
        /// for finding the road under a point and how wide it is there.
        /// </summary>
        public sealed class RoadTops
        {
            private readonly Dictionary<(int, int), List<(Vector3 A, Vector3 B, Vector3 C, Vector3 D, float Width)>> stretches
                = new Dictionary<(int, int), List<(Vector3, Vector3, Vector3, Vector3, float)>>();
            private readonly Dictionary<(int, int), List<(JunctionPlate Plate, float Width)>> plates
                = new Dictionary<(int, int), List<(JunctionPlate, float)>>();

            public RoadTops(ArenaData arena)
            {
                foreach (StreetSurface surface in StreetSurfaces(arena))
                {
                    int columns = surface.Columns;
                    // The tarmac runs from column 1 to column columns - 2; the skirts beyond are
                    // ground.
                    for (int row = 0; row + 1 < surface.Path.Count; row++)
                    {
                        Vector3 a = surface.At(row, 1), b = surface.At(row, columns - 2);
                        Vector3 c = surface.At(row + 1, columns - 2), d = surface.At(row + 1, 1);
                        foreach (var cell in RoadwayCover.Cells(
                                     Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)),
                                     Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z)), Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z))))
                        {
                            if (!stretches.TryGetValue(cell, out var list)) stretches[cell] = list = new List<(Vector3, Vector3, Vector3, Vector3, float)>();
                            list.Add((a, b, c, d, surface.Road.Width));
                        }
                    }
                }
                foreach (JunctionPlate plate in JunctionPlates(arena))
                {
                    // A plate is as wide as the widest road meeting on it.
                    float width = 0f;
                    foreach (ArenaRoad road in plate.Roads) if (road != null) width = Mathf.Max(width, road.Width);
                    float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                    foreach (Vector3 point in plate.Outline)
                    {
                        minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                        minZ = Mathf.Min(minZ, point.z); maxZ = Mathf.Max(maxZ, point.z);
                    }
                    foreach (var cell in RoadwayCover.Cells(minX, maxX, minZ, maxZ))
                    {
                        if (!plates.TryGetValue(cell, out var list)) plates[cell] = list = new List<(JunctionPlate, float)>();
                        list.Add((plate, width));
                    }
                }
            }

            /// <summary>
            /// Every road top over the point, with the width of its road.
            /// </summary>
            private IEnumerable<(float Height, float Width)> Over(Vector3 point)
            {
                var cell = RoadwayCover.CellOf(point);
                if (stretches.TryGetValue(cell, out var list))
                    foreach (var stretch in list)
                    {
                        float? height = RoadwayCover.Height(point, stretch.A, stretch.B, stretch.C)
                                        ?? RoadwayCover.Height(point, stretch.A, stretch.C, stretch.D);
                        if (height.HasValue) yield return (height.Value, stretch.Width);
                    }
                if (plates.TryGetValue(cell, out var fans))
                    foreach (var (plate, width) in fans)
                        if (plate.LevelAt(point.x, point.z) is float level) yield return (level, width);
            }

            /// <summary>The highest road top under the point no higher than
            /// <paramref name="ceiling"/>, or null where no road lies under it.</summary>
            public float? Top(Vector3 point, float ceiling)
            {
                float? best = null;
                foreach (var (height, _) in Over(point))
                    if (height <= ceiling && (!best.HasValue || height > best.Value)) best = height;
                return best;
            }

            /// <summary>The width of the road whose top lies nearest the point's height there, or
            /// zero off the roads.</summary>
            public float Width(Vector3 at)
            {
                float width = 0f, nearest = float.PositiveInfinity;
                foreach (var (height, wide) in Over(at))
                {
                    if (Mathf.Abs(height - at.y) >= nearest) continue;
                    nearest = Mathf.Abs(height - at.y);
                    width = wide;
                }
                return width;
            }
        }
    }
}
