/*
 * Holds a railway polyline with its gauge and track count, and the constructor enforces the
 * ranges: at least two points, a gauge from 300 to 3000 inclusive, and 1 to 4 tracks.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>A railway line.</summary>
public sealed class ArenaRail
{
    /// <summary>Track gauge in millimetres.</summary>
    public int Gauge { get; }
    /// <summary>How many parallel tracks the map says.</summary>
    public int Tracks { get; }
    public IReadOnlyList<Point2> Points { get; }

    public ArenaRail(int gauge, int tracks, IReadOnlyList<Point2> points)
    {
        if (points == null || points.Count < 2)
        {
            throw new ArgumentException("A track needs at least two points.", nameof(points));
        }

        // For example, a gauge of 1435 passes, while 250 throws ArgumentOutOfRangeException.
        if (gauge < 300 || gauge > 3000)
        {
            throw new ArgumentOutOfRangeException(nameof(gauge));
        }

        if (tracks < 1 || tracks > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(tracks));
        }

        Gauge = gauge;
        Tracks = tracks;
        Points = points;
    }
}
