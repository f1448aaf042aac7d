namespace Cyviro.World;

/// <summary>How large an arena a match needs, from its number of cars.</summary>
public enum ArenaSize
{
    Small,
    Medium,
    Large
}
