using Cyviro.Core;

namespace Cyviro.World;

/// <summary>A free-standing source point that is not part of the road graph.</summary>
public readonly struct ArenaPoint
{
    public readonly PointKind Kind;
    public readonly float X;
    public readonly float Z;

    /// <summary>
    /// No checks: any kind and coordinates are accepted.
    /// </summary>
    public ArenaPoint(PointKind kind, float x, float z)
    {
        Kind = kind;
        X = x;
        Z = z;
    }
}
