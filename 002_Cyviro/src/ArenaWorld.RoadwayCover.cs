using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        private sealed partial class RoadwayCover
        {
            /// <summary>
            /// The height of triangle abc over the point, or null where the point lies outside it
            /// in the ground plane.
            /// </summary>
            public static float? Height(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                float area = Orient(a, b, c);
                // A triangle with no area in plan covers nothing.
                if (Mathf.Abs(area) < 1e-9f || !Inside(p, a, b, c)) return null;
                // Barycentric weights from the sub-triangle areas opposite each corner.
                float u = Orient(p, b, c) / area, v = Orient(a, p, c) / area;
                return a.y * u + b.y * v + c.y * (1f - u - v);
            }

            /// <summary>Whether the point lies in triangle abc in the ground plane, either way round.</summary>
            public static bool Inside(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                float d1 = Orient(a, b, p), d2 = Orient(b, c, p), d3 = Orient(c, a, p);
                // All on one side, with a hair of slack so points on a shared edge fall in both.
                return d1 >= -1e-6f && d2 >= -1e-6f && d3 >= -1e-6f || d1 <= 1e-6f && d2 <= 1e-6f && d3 <= 1e-6f;
            }
        }
    }
}
