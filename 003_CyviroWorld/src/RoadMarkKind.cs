namespace Cyviro.World;

/// <summary>What a road mark is; written to the arena file by its lower-case name.</summary>
public enum RoadMarkKind
{
    Crossing,
    Signals,
    Stop,
    GiveWay
}
