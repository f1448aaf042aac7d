using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// Triangulation of polygon outlines in the x-z plane.
/// </summary>
public static class Polygon
{
    /// <summary>Ear clipping over a simple outline. Returns the outline's
    /// vertex indices, three per triangle; degenerate triangles in the
    /// remainder are skipped.</summary>
    public static int[] Triangulate(IReadOnlyList<Point2> outline)
    {
        // Fewer than three points cannot make a triangle, so the result is empty.
        if (outline == null || outline.Count < 3) return Array.Empty<int>();
        var remaining = new List<int>(outline.Count);
        for (int q = 0; q < outline.Count; q++) remaining.Add(q);
        var output = new List<int>((outline.Count - 2) * 3);
        while (remaining.Count > 3)
        {
            bool cut = false;
            for (int q = 0; q < remaining.Count && !cut; q++)
            {
                int prev = remaining[(q + remaining.Count - 1) % remaining.Count];
                int corner = remaining[q];
                int next = remaining[(q + 1) % remaining.Count];
                // Only convex corners are clipped, which means the outline must wind
                // anticlockwise. A clockwise outline finds no ear and goes straight to the fan.
                if (Turn(outline[prev], outline[corner], outline[next]) <= 1e-6f) continue;
                if (ContainsOther(outline, remaining, prev, corner, next)) continue;
                output.Add(prev); output.Add(corner); output.Add(next);
                remaining.RemoveAt(q);
                cut = true;
            }
            // When no ear is found, the loop stops instead of spinning, and what remains is
            // fanned.
            if (!cut) break;            // a non-simple ring; the cut stops here
        }
        // The remainder is fanned from its first vertex.
        for (int q = 1; q + 1 < remaining.Count; q++)
            if (Math.Abs(Turn(outline[remaining[0]], outline[remaining[q]], outline[remaining[q + 1]])) > 1e-5f)
            {
                // Near-collinear fan triangles with area at or under the tolerance are left out,
                // so the output can hold fewer than n - 2 triangles.
                output.Add(remaining[0]); output.Add(remaining[q]); output.Add(remaining[q + 1]);
            }
        return output.ToArray();
    }

    /// <summary>Positive when a, b, c walk anticlockwise in the x-z plane.</summary>
    public static float Turn(Point2 a, Point2 b, Point2 c) => (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);

    /// <summary>True when another remaining vertex lies inside the ear
    /// triangle.</summary>
    static bool ContainsOther(IReadOnlyList<Point2> outline, List<int> remaining, int a, int b, int c)
    {
        foreach (int other in remaining)
        {
            if (other == a || other == b || other == c) continue;
            Point2 p = outline[other];
            // Points on the ear's edges count as inside, so a vertex touching the ear blocks it.
            if (Turn(outline[a], outline[b], p) >= 0 && Turn(outline[b], outline[c], p) >= 0 && Turn(outline[c], outline[a], p) >= 0)
                return true;
        }
        return false;
    }
}
