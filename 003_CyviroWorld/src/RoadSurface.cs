namespace Cyviro.World;

/// <summary>
/// A road's paving. The values run on from Unknown = 0 without gaps, since votes are tallied in
/// an array indexed by them.
/// </summary>
public enum RoadSurface
{
    Unknown = 0,
    Asphalt,
    Concrete,
    Paving,
    Sett
}
