using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.World;

/// <summary>Neon Island, Cyviro — an artificial island: ring roads, avenues and streets, water all round.</summary>
public sealed class NeonIsland : DesignedPlace
{
    /// <summary>Its radius at the waterline.</summary>
    public const double Radius = 92d;

    /// <summary>Rim Road's middle.</summary>
    public const double Rim = 66d;

    /// <summary>The middle crossings' offset from each axis: thirty-six either way.</summary>
    public const double Cross = 36d;

    /// <summary>Crown Circle's radius.</summary>
    public const double Crown = 13d;

    public override string Name => "Neon Island, Cyviro";
    public override GeoPoint Origin => new(35.6, -31.4);
    public override (double, double) Half => new(104d, 104d);
    public override float DestinationDistance => 120f;
    protected override double Ground(double x, double z) => 0d;

    // Neon Island has:
    // - Crown Circle, the roundabout at the middle, with a park and a fountain inside it
    // - North, South, East and West Avenue, from Crown Circle out to Rim Road
    // - Rim Road, the ring road
    // - Four streets crossing the middle, and four Pier Lanes running out from Rim Road
    // - Buildings in two bands, flags at the crossings and ball drops on Rim Road
    protected override void Draw()
    {
        Road("Crown Circle", "tertiary", 9d, Arc(0d, 0d, Crown, 0d, 360d, 16), Joins.Everywhere, "junction", "roundabout");

        Road("North Avenue", "secondary", 11d, (0d, Crown), (0d, Rim));
        Road("South Avenue", "secondary", 11d, (0d, -Crown), (0d, -Rim));
        Road("East Avenue", "secondary", 11d, (Crown, 0d), (Rim, 0d));
        Road("West Avenue", "secondary", 11d, (-Crown, 0d), (-Rim, 0d));
        Road("Rim Road", "secondary", 11d, Arc(0d, 0d, Rim, 0d, 360d, 32), Joins.Everywhere);

        // Thirty-six squared plus this squared is 66 squared, 1296 plus 3060 making 4356, so the
        // crossing streets end exactly on Rim Road's middle line.
        double square = Math.Sqrt(3060d);

        // The middle crossings.
        foreach (double offset in new[] { -Cross, Cross })
        {
            Road(offset < 0 ? "Glow Street" : "Volt Street", "tertiary", 9d, (offset, -square), (offset, square));
            Road(offset < 0 ? "Arc Street" : "Neon Street", "tertiary", 9d, (-square, offset), (square, offset));
        }

        // The pier lanes, running out from Rim Road on the diagonals.
        foreach (double degrees in new[] { 45d, 135d, 225d, 315d })
        {
            double angle = degrees * Math.PI / 180d;
            // Each lane runs from Rim Road out to 86, six metres short of the waterline.
            Road("Pier Lane", "residential", 8d, (Rim * Math.Cos(angle), Rim * Math.Sin(angle)), (86d * Math.Cos(angle), 86d * Math.Sin(angle)));
        }

        Area("leisure", "park", Circle(0, 0, 7.5, 24)); // the middle park
        Area("amenity", "fountain", Circle(0, 0, 3.5, 16)); // and the fountain in the middle of the park

        var random = new Random(28);

        double Random(double low, double high) => low + random.NextDouble() * (high - low);

        // The inner band's height falls away from about 62 metres at the middle toward 16 plus
        // noise at the rim; 62 stops short of Rim Road at 66.
        Blocks(0d, 62d, r => 16d + 46d * Math.Exp(-r / 30d) + Random(0d, 18d), 1); // the inner buildings, tallest at the middle
        // The outer band, 70 to 90, lies between Rim Road and the waterline at 92.
        Blocks(70d, 90d, r => Random(7d, 13d), 2); // the outer buildings

        // The flags: four at the crossings.
        foreach (double x in new[] { -Cross, Cross })
            foreach (double y in new[] { -Cross, Cross })
                Flag(x, y);

        // Four on the axes.
        foreach (var (x, y) in new[] { (0d, Cross), (0d, -Cross), (Cross, 0d), (-Cross, 0d) })
            Flag(x, y);

        // Eight at the crossing streets' ends.
        foreach (double x in new[] { -Cross, Cross })
            foreach (int s in new[] { -1, 1 })
            {
                // These eight flags are the crossing streets' ends, all on Rim Road at radius 66.
                Flag(x, s * square);
                Flag(s * square, x);
            }

        // Ball drops where the avenues meet Rim Road.
        foreach (var (x, y) in new[] { (0d, Rim), (0d, -Rim), (Rim, 0d), (-Rim, 0d) })
            Drop(x, y);
    }

    private void Blocks(double inner, double outer, Func<double, double> height, int seed)
    {
        var random = new Random(seed);

        var cells = new List<(double X, double Z)>(); // a grid, three metres apart, across the block's outline

        // The grid spans the whole square round the outer radius; cells outside the band are
        // rejected only at the corner check below.
        for (double X = -outer; X <= outer; X += 3)
            for (double Z = -outer; Z <= outer; Z += 3)
                cells.Add((X, Z));

        // Cells are visited in random order; at each, the largest building that fits inside the band
        // and stays clear of what is already there is placed.
        foreach (var (x, z) in cells.OrderBy(_ => random.Next()))
            foreach (var side in new[] { 16d, 13d, 10d, 8d, 6.5 })
            {
                var (west, north, east, south) = (x - side / 2, z - side / 2, x + side / 2, z + side / 2);

                var radii = new[]
                {
                    Math.Sqrt(west * west + north * north), Math.Sqrt(east * east + north * north),
                    Math.Sqrt(west * west + south * south), Math.Sqrt(east * east + south * south),
                }.Select(c => c).ToArray();

                // A square is kept only if all four corners lie inside the band and it stands two
                // metres clear of what is already placed; otherwise the next smaller size is
                // tried.
                if (radii.Min() < inner || radii.Max() > outer || !Clear(west, north, east, south, 2d))
                    continue;

                // Height is taken from the cell's distance to the middle, not from its corners.
                Building(west, north, east, south, height(Math.Sqrt(x * x + z * z)));
                // Only the largest size that fits is placed at each cell; when none fits the cell
                // is left empty.
                break;
            }
    }

    // A circle's outline, one point per segment.
    private static (double X, double Z)[] Circle(double cx, double cz, double radius, int segments) =>
        Arc(cx, cz, radius, 0, 360, segments).Take(segments).ToArray();
}
