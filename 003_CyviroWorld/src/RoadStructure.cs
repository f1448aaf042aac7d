namespace Cyviro.World;

/// <summary>
/// What carries a stretch of road. The default is the plain road on the ground; the arena file
/// writes S, B and T.
/// </summary>
public enum RoadStructure
{
    Surface = 0,
    Bridge,
    Tunnel
}
