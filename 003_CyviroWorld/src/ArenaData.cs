/*
 * Mutable container for one arena, filled section by section by ArenaFormat.Read and serialized by
 * ArenaFormat.Write. The collection properties are get-only and start empty, so callers add to
 * them rather than replace them. The node-index arrays start empty, not null. Quality uses ordinal
 * key order, so Write emits its entries in the same order every time.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Cyviro.Core;

namespace Cyviro.World;

public sealed class ArenaData
{
    /// <summary>
    /// Newest format version: Write always stamps this value, and Read accepts any version from 1
    /// up to it.
    /// </summary>
    public const int FormatVersion = 6;

    public int GeneratorVersion { get; set; }
    public GeoPoint Origin { get; set; }
    public float BaseElevation { get; set; }
    public float MinX { get; set; }
    public float MinZ { get; set; }
    public float MaxX { get; set; }
    public float MaxZ { get; set; }
    public RoadGraph Graph { get; set; }
    public HeightField Terrain { get; set; }

    public string Name { get; set; } = "";
    public float WorldScale { get; set; } = 1f;
    public List<string> Sources { get; } = [];
    public string Attribution { get; set; } = "";
    public List<ArenaRoad> Roads { get; } = [];
    public List<ArenaWalkway> Walkways { get; } = [];
    public List<ArenaRoadMark> Marks { get; } = [];
    public List<ArenaBuilding> Buildings { get; } = [];
    public List<RoundaboutIsland> Islands { get; } = [];
    public List<ArenaArea> Areas { get; } = [];
    public List<ArenaPath> Paths { get; } = [];
    public List<ArenaPoint> Points { get; } = [];
    public List<ArenaRail> Rails { get; } = [];
    public int[] SpawnNodes { get; set; } = Array.Empty<int>();
    public int[] ObjectiveNodes { get; set; } = Array.Empty<int>();
    public int[] DropNodes { get; set; } = Array.Empty<int>();
    public List<ArenaProp> Dressing { get; } = [];
    public SortedDictionary<string, float> Quality { get; } =
        new(StringComparer.Ordinal);
}
