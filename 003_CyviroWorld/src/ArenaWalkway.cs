using System;
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>A mapped footway: a sidewalk, a crossing over a street or a traffic island.</summary>
public sealed class ArenaWalkway
{
    public WalkwayKind Kind { get; }
    /// <summary>The map's layer: 0 on the ground, above or below otherwise.</summary>
    public int Layer { get; }
    /// <summary>How a crossing is controlled; Unknown for other walkways.</summary>
    public CrossingControl Crossing { get; }
    public IReadOnlyList<Point2> Points { get; }

    public ArenaWalkway(WalkwayKind kind, int layer, CrossingControl crossing, IReadOnlyList<Point2> points)
    {
        if (points == null || points.Count < 2)
        {
            throw new ArgumentException("A walkway needs at least two points.", nameof(points));
        }

        Kind = kind;
        Layer = layer;
        Crossing = crossing;
        Points = points;
    }
}
