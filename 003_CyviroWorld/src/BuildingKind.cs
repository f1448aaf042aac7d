namespace Cyviro.World;

/// <summary>What a building is used for; written to the arena file as its number.</summary>
public enum BuildingKind
{
    Unknown = 0,
    Residential,
    House,
    Commercial,
    Office,
    Industrial,
    Civic,
    Religious,
    Shelter,
    Infill
}
