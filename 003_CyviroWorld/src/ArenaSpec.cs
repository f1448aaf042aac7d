/*
 * Holds the validated, read-only inputs for building one arena: name, geographic bounds, cell
 * size, street fitting, world scale and an optional destination distance. The constructor checks
 * the ranges and throws on bad input.
 */
using System;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>The build inputs for one arena.</summary>
public sealed class ArenaSpec
{
    public string Name { get; }
    public GeoBounds Bounds { get; }
    public float CellSize { get; }
    public bool FitStreetsToBuildings { get; }
    public float WorldScale { get; }

    /// <summary>The design's shortest-path budget.</summary>
    public float? DestinationDistance { get; }

    public ArenaSpec(string name, GeoBounds bounds, float cellSize = 4f,
                     bool fitStreetsToBuildings = true, float worldScale = 1f,
                     float? destinationDistance = null)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Arena needs a name.", nameof(name));
        // The negated comparisons also reject NaN; cell size must lie between 1 and 20 inclusive.
        if (!(cellSize >= 1f && cellSize <= 20f)) throw new ArgumentOutOfRangeException(nameof(cellSize));
        // World scale must lie between 0.5 and 3 inclusive.
        if (!(worldScale >= 0.5f && worldScale <= 3f)) throw new ArgumentOutOfRangeException(nameof(worldScale));
        // Null leaves the distance unset; any given value must be above zero.
        if (destinationDistance is not null && !(destinationDistance > 0))
            throw new ArgumentOutOfRangeException(nameof(destinationDistance));
        Name = name;
        // Bounds is stored without any check.
        Bounds = bounds;
        CellSize = cellSize;
        FitStreetsToBuildings = fitStreetsToBuildings;
        WorldScale = worldScale;
        DestinationDistance = destinationDistance;
    }
}
