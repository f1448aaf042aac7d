/*
 * Holds a polyline of at least two points with a positive width; the constructor throws
 * ArgumentException for too few points and ArgumentOutOfRangeException for a width of zero or
 * less.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>A polyline with a width.</summary>
public sealed class ArenaPath
{
    public float Width { get; }
    public IReadOnlyList<Point2> Points { get; }

    public ArenaPath(float width, IReadOnlyList<Point2> points)
    {
        if (points == null || points.Count < 2)
        {
            throw new ArgumentException("A path needs at least two points.", nameof(points));
        }

        if (width <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        Width = width;
        Points = points;
    }
}
