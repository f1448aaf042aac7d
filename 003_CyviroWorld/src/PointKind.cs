namespace Cyviro.World;

/// <summary>What a free-standing map point is; written to the arena file by its lower-case name.</summary>
public enum PointKind
{
    Tree,
    Lamp
}
