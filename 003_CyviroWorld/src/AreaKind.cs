namespace Cyviro.World;

/// <summary>What an open area of the map is; written to the arena file by its lower-case name.</summary>
public enum AreaKind
{
    Park,
    Garden,
    Playground,
    Pitch,
    Court,
    Grass,
    Cemetery,
    Wood,
    Parking,
    Square,
    Water
}
