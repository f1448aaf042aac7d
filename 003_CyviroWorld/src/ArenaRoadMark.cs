namespace Cyviro.World;

/// <summary>A point mark on a street: a crossing, traffic signals, a stop or give-way line.</summary>
public readonly struct ArenaRoadMark
{
    public readonly RoadMarkKind Kind;
    public readonly CrossingControl Control;
    public readonly float X;
    public readonly float Z;

    public ArenaRoadMark(RoadMarkKind kind, CrossingControl control, float x, float z)
    {
        Kind = kind;
        Control = control;
        X = x;
        Z = z;
    }
}
