/*
 * Feature types that an arena is assembled from, each validating its own input in its constructor.
 * ArenaRoad copies its points into a private array; Level then edits that array in place, and
 * Reshape swaps in a new line together with its structures. ArenaBuilding and ArenaProp are fixed
 * once built. RoundaboutIsland also answers height queries on a tilted plane.
 */
namespace Cyviro.World;

using System.Collections.Generic;
using Cyviro.Core;

public sealed class ArenaRoad
{
    public string Kind { get; }
    public string Name { get; }
    public int Layer { get; }
    public float Width { get; }
    /// <summary>
    /// Always holds a Point3[] copy made here or in Reshape, which Level depends on when it casts.
    /// </summary>
    public IReadOnlyList<Point3> Points { get; private set; }
    public IReadOnlyList<RoadStructure> Segments { get; private set; }
    public bool OneWay { get; internal set; } = false;
    public int Lanes { get; internal set; } = 0;
    public RoadSurface Surface { get; internal set; } = RoadSurface.Unknown;

    public ArenaRoad(
        string kind,
        string name,
        int layer,
        float width,
        IReadOnlyList<Point3> points,
        IReadOnlyList<RoadStructure> segments,
        bool oneWay = false,
        int lanes = 0,
        RoadSurface surface = RoadSurface.Unknown)
    {
        // There must be one structure per segment; for example, 4 points need exactly 3 segments.
        if (points == null || points.Count < 2 ||
            segments == null || segments.Count != points.Count - 1)
        {
            throw new System.ArgumentException(
                "A road needs at least two points and one structure per segment.");
        }
        if (width <= 0f)
        {
            throw new System.ArgumentOutOfRangeException(nameof(width));
        }
        // Null kind and name are stored as empty strings.
        Kind = kind ?? "";
        Name = name ?? "";
        Layer = layer;
        Width = width;
        // The copy keeps later changes to the caller's list from reaching the road, and it gives
        // Level an array it can write to.
        var copy = new Point3[points.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            copy[i] = points[i];
        }
        Points = copy;
        // The constructor stores the segments list as given, while Reshape copies it into a new
        // List.
        Segments = segments;
        OneWay = oneWay;
        Lanes = lanes;
        Surface = surface;
    }

    /// <summary>Pins one point of the line to a height.</summary>
    internal void Level(int point, float y)
    {
        // Only the height changes and X and Z are kept. An index outside the line throws
        // IndexOutOfRangeException.
        var points = (Point3[])Points;
        points[point] = new Point3(points[point].X, y, points[point].Z);
    }

    /// <summary>Swaps in a new line and its structures.</summary>
    internal void Reshape(IReadOnlyList<Point3> points, IReadOnlyList<RoadStructure> segments)
    {
        // Reshape applies the same checks as the constructor, so a road always keeps one structure
        // per segment.
        if (points == null || points.Count < 2 ||
            segments == null || segments.Count != points.Count - 1)
        {
            throw new System.ArgumentException(
                "A road needs at least two points and one structure per segment.");
        }
        var copy = new Point3[points.Count];
        for (int i = 0; i < copy.Length; i++)
        {
            copy[i] = points[i];
        }
        Points = copy;
        Segments = new List<RoadStructure>(segments);
    }
}

public sealed class ArenaBuilding
{
    public float Base { get; }
    public float Top { get; }
    public IReadOnlyList<Point2> Footprint { get; }

    /// <summary>Authored building height in levels; 0 when the map gave none.</summary>
    public float Levels { get; }

    public int Seed { get; }

    public BuildingKind Kind { get; }

    public ArenaBuilding(
        float @base,
        float top,
        IReadOnlyList<Point2> footprint,
        float levels = 0f,
        int seed = 0,
        BuildingKind kind = BuildingKind.Unknown)
    {
        if (footprint == null || footprint.Count < 3)
        {
            throw new System.ArgumentException(
                "A footprint needs at least three points.", nameof(footprint));
        }
        // Top must be strictly above base, so a building of zero height is rejected.
        if (top <= @base)
        {
            throw new System.ArgumentOutOfRangeException(nameof(top));
        }

        // A levels value of zero is allowed and means the map gave no level count.
        if (levels < 0f)
        {
            throw new System.ArgumentOutOfRangeException(nameof(levels));
        }

        Base = @base;
        Top = top;
        Footprint = footprint;
        Levels = levels;
        Seed = seed;
        Kind = kind;
    }
}

/// <summary>A fixed prop placed by model name.</summary>
public readonly struct ArenaProp
{
    public readonly string Model;
    public readonly float X;
    public readonly float Z;
    public readonly float Yaw;

    public ArenaProp(string model, float x, float z, float yaw)
    {
        // Rejecting spaces keeps the model a single field on an ArenaFormat dressing line.
        if (string.IsNullOrWhiteSpace(model) || model.Contains(" "))
        {
            throw new System.ArgumentException(
                "A prop needs a model name without spaces.", nameof(model));
        }

        Model = model;
        X = x;
        Z = z;
        Yaw = yaw;
    }
}

public readonly struct RoundaboutIsland
{
    public readonly float X;
    public readonly float Z;
    public readonly float Radius;
    public readonly float Height;
    public readonly float SlopeX;
    public readonly float SlopeZ;

    public RoundaboutIsland(
        float x,
        float z,
        float radius,
        float height,
        float slopeX = 0f,
        float slopeZ = 0f)
    {
        X = x;
        Z = z;
        Radius = radius;
        Height = height;
        SlopeX = slopeX;
        SlopeZ = slopeZ;
    }

    public float HeightAt(float x, float z)
    {
        // This is a plane through the centre, and the radius is not used. For example, with a
        // height of 10 and SlopeX 0.5, a point 2 units along x from the centre gives 11.
        return Height + SlopeX * (x - X) + SlopeZ * (z - Z);
    }
}
