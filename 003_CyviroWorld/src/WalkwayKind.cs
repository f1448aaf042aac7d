namespace Cyviro.World;

/// <summary>What a mapped footway is; written to the arena file by its lower-case name.</summary>
public enum WalkwayKind
{
    Sidewalk,
    Crossing,
    Island,
    Path
}
