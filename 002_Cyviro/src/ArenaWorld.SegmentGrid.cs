using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// Every road segment of an arena binned by square cells, for questions about which roads
        /// pass near a point. A segment goes into every cell its box, padded by its half width,
        /// touches, so a query need only read the cells around its own reach.
        /// </summary>
        private sealed class SegmentGrid
        {
            private readonly float cell;
            private readonly List<(Vector3 A, Vector3 B, float Half, RoadStructure Kind, ArenaRoad Road)> segments
                = new List<(Vector3, Vector3, float, RoadStructure, ArenaRoad)>();
            private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();
            /// <summary>The query each segment was last seen by, so a segment filed in several
            /// cells is visited once per query.</summary>
            private int[] seen = new int[0];
            private int query;

            public SegmentGrid(IReadOnlyList<ArenaRoad> roads, float cell)
            {
                this.cell = cell;
                foreach (ArenaRoad road in roads)
                {
                    float half = road.Width / 2f;
                    for (int i = 0; i + 1 < road.Points.Count; i++)
                    {
                        Vector3 a = Position(road.Points[i]), b = Position(road.Points[i + 1]);
                        int index = segments.Count;
                        segments.Add((a, b, half, road.Segments[i], road));
                        foreach ((int, int) key in Keys(Mathf.Min(a.x, b.x) - half, Mathf.Max(a.x, b.x) + half,
                                     Mathf.Min(a.z, b.z) - half, Mathf.Max(a.z, b.z) + half))
                        {
                            if (!cells.TryGetValue(key, out List<int> list)) cells[key] = list = new List<int>();
                            list.Add(index);
                        }
                    }
                }
                seen = new int[segments.Count];
            }

            private IEnumerable<(int, int)> Keys(float minX, float maxX, float minZ, float maxZ)
            {
                for (int x = Mathf.FloorToInt(minX / cell); x <= Mathf.FloorToInt(maxX / cell); x++)
                    for (int z = Mathf.FloorToInt(minZ / cell); z <= Mathf.FloorToInt(maxZ / cell); z++)
                        yield return (x, z);
            }

            /// <summary>Every segment filed within <paramref name="reach"/> of the point, once each.</summary>
            private IEnumerable<int> Around(float x, float z, float reach)
            {
                reach = Mathf.Max(0f, reach);
                int stamp = ++query;
                foreach ((int, int) key in Keys(x - reach, x + reach, z - reach, z + reach))
                {
                    if (!cells.TryGetValue(key, out List<int> list)) continue;
                    foreach (int index in list)
                    {
                        if (seen[index] == stamp) continue;
                        seen[index] = stamp;
                        yield return index;
                    }
                }
            }

            /// <summary>Flat distance from the point to the segment's centreline, with the
            /// nearest point on it (at the line's own height) and how far along it lies.</summary>
            private float Distance(int index, float x, float z, out Vector3 nearest, out float t)
            {
                var (a, b, _, _, _) = segments[index];
                Vector3 run = Flat(b - a);
                // A segment with almost no length is measured from its start.
                t = run.sqrMagnitude < 1e-6f ? 0f
                    : Mathf.Clamp01(((x - a.x) * run.x + (z - a.z) * run.z) / run.sqrMagnitude);
                nearest = Vector3.Lerp(a, b, t);
                return new Vector2(nearest.x - x, nearest.z - z).magnitude;
            }

            /// <summary>
            /// Whether the point lies within <paramref name="margin"/> of the edge of any road but
            /// <paramref name="except"/> (any road at all when it is null). A negative margin asks
            /// for the point to be that far inside the tarmac. Tunnels run under the ground and
            /// never count.
            /// </summary>
            public bool Near(Vector3 at, ArenaRoad except, float margin)
            {
                foreach (int index in Around(at.x, at.z, margin))
                {
                    var segment = segments[index];
                    if (segment.Road == except || segment.Kind == RoadStructure.Tunnel) continue;
                    if (Distance(index, at.x, at.z, out _, out _) <= segment.Half + margin) return true;
                }
                return false;
            }

            /// <summary>
            /// The road crossing this one at the point: a segment of another road at ground level
            /// whose tarmac comes within <paramref name="reach"/> of it and which does not run
            /// alongside <paramref name="heading"/>. The nearest such road, or null.
            /// </summary>
            public ArenaRoad CrossingRoad(Vector3 at, Vector3 heading, ArenaRoad road, float reach)
            {
                Vector3 along = Flat(heading).normalized;
                ArenaRoad found = null;
                float best = float.PositiveInfinity;
                foreach (int index in Around(at.x, at.z, reach))
                {
                    var segment = segments[index];
                    if (segment.Road == road || segment.Kind != RoadStructure.Surface) continue;
                    Vector3 run = Flat(segment.B - segment.A);
                    // A road carrying straight on from this one is no crossing.
                    if (run.sqrMagnitude > 1e-6f && Mathf.Abs(Vector3.Dot(run.normalized, along)) >= Parallel) continue;
                    float distance = Distance(index, at.x, at.z, out _, out _) - segment.Half;
                    if (distance > reach || distance >= best) continue;
                    best = distance;
                    found = segment.Road;
                }
                return found;
            }

            public bool Crossed(Vector3 at, Vector3 along, ArenaRoad road, float reach)
                => CrossingRoad(at, along, road, reach) != null;

            /// <summary>Whether any other road, whichever way it runs, passes within
            /// <paramref name="reach"/> of the point; tunnels under it aside.</summary>
            public bool Crosses(Vector3 at, ArenaRoad road, float reach)
            {
                foreach (int index in Around(at.x, at.z, reach))
                {
                    var segment = segments[index];
                    if (segment.Road == road || segment.Kind == RoadStructure.Tunnel) continue;
                    if (Distance(index, at.x, at.z, out _, out _) <= segment.Half + reach) return true;
                }
                return false;
            }

            /// <summary>Every segment but <paramref name="except"/>'s whose tarmac comes within
            /// <paramref name="reach"/> of the point, replacing what the list held.</summary>
            public void Nearby(Vector3 at, float reach, ArenaRoad except,
                List<(Vector3 A, Vector3 B, float Half, RoadStructure Kind, ArenaRoad Road)> into)
            {
                into.Clear();
                foreach (int index in Around(at.x, at.z, reach))
                {
                    var segment = segments[index];
                    if (except != null && segment.Road == except) continue;
                    if (Distance(index, at.x, at.z, out _, out _) <= segment.Half + reach) into.Add(segment);
                }
            }

            /// <summary>
            /// The nearest point on the centreline of a road whose tarmac comes within
            /// <paramref name="reach"/>, with that road's half width and its direction there.
            /// False where no road is that close; tunnels never count.
            /// </summary>
            public bool Nearest(Vector3 at, float reach, out Vector3 nearest, out float offset, out Vector3 direction)
            {
                nearest = at;
                offset = 0f;
                direction = Vector3.forward;
                float best = float.PositiveInfinity;
                foreach (int index in Around(at.x, at.z, reach))
                {
                    var segment = segments[index];
                    if (segment.Kind == RoadStructure.Tunnel) continue;
                    float distance = Distance(index, at.x, at.z, out Vector3 point, out _);
                    if (distance - segment.Half > reach || distance >= best) continue;
                    best = distance;
                    nearest = point;
                    offset = segment.Half;
                    Vector3 run = Flat(segment.B - segment.A);
                    direction = run.sqrMagnitude > 1e-6f ? run.normalized : Vector3.forward;
                }
                return !float.IsPositiveInfinity(best);
            }

            /// <summary>Whether some road, of any structure, runs over the point.</summary>
            public bool Passes(float x, float z)
            {
                foreach (int index in Around(x, z, 0f))
                    if (Distance(index, x, z, out _, out _) <= segments[index].Half) return true;
                return false;
            }

            /// <summary>The height of the nearest ground-level street whose tarmac comes within
            /// <paramref name="reach"/> of the point, or null where there is none.</summary>
            public float? StreetLevel(Vector3 at, float reach)
            {
                float? level = null;
                float best = float.PositiveInfinity;
                foreach (int index in Around(at.x, at.z, reach))
                {
                    var segment = segments[index];
                    if (segment.Kind != RoadStructure.Surface) continue;
                    float distance = Distance(index, at.x, at.z, out Vector3 point, out _);
                    if (distance - segment.Half > reach || distance >= best) continue;
                    best = distance;
                    level = point.y;
                }
                return level;
            }

            /// <summary>The height of the lowest tunnel whose tube comes within
            /// <paramref name="reach"/> of the point; NaN where there is none.</summary>
            public float TunnelHeight(float x, float z, float reach)
            {
                float lowest = float.NaN;
                foreach (int index in Around(x, z, reach))
                {
                    var segment = segments[index];
                    if (segment.Kind != RoadStructure.Tunnel) continue;
                    if (Distance(index, x, z, out Vector3 point, out _) > segment.Half + reach) continue;
                    if (float.IsNaN(lowest) || point.y < lowest) lowest = point.y;
                }
                return lowest;
            }
        }
    }
}
