using System;

namespace Cyviro.World;

/// <summary>Neon Boulevard, Cyviro — the grid where the play goes down. Everything is laid out by hand.</summary>
public sealed class HitballBoulevard : DesignedPlace
{
    /// <summary>Roadway width.</summary>
    public const double Width = 13.9;

    /// <summary>How far out each wall's plane is, past the roadway.</summary>
    public const double Front = 13.333333015441895;

    public const double Barrier = 126.66666412353516;

    /// <summary>The crossing avenues' flags.</summary>
    public const double Cross = 145d;

    /// <summary>The boulevard's end caps, beyond the crossings.</summary>
    public const double End = 200d;

    /// <summary>Back-street separation from the boulevard.</summary>
    public const double Back = 50d;

    public override string Name => "Neon Boulevard, Cyviro";
    public override GeoPoint Origin => new(35.2, -30.8);
    public override (double, double) Half => (80d, 215d);
    public override float DestinationDistance => 150f;

    protected override double Ground(double x, double z) => 0d;

    // Neon Boulevard: one straight road with a back street on each side, a crossing at each end
    // and an end street beyond each crossing, rows of buildings along both sides and a flag at
    // each crossing.

    protected override void Draw()
    {
        Road("Neon Boulevard", "primary", Width, (0d, -End), (0d, End));

        // Back streets sit fifty metres either side of the centre line, crossings at 145 and end
        // streets at 200, mirrored north and south.
        foreach (double sign in new[] { -1.0, 1.0 })
        {
            Road(sign < 0 ? "West Back Street" : "East Back Street", "tertiary", 9d, (sign * Back, -End), (sign * Back, End));
            Road(sign < 0 ? "South Cross" : "North Cross", "secondary", 11d, (-Back, sign * Cross), (Back, sign * Cross));
            Road(sign < 0 ? "South End" : "North End", "tertiary", 9d, (-Back, sign * End), (Back, sign * End));
        }

        // The rows' own seed.
        var random = new Random(11);

        // Every draw comes from the seeded generator, so the same rows and heights come out on
        // every run as long as the calls stay in this order.
        double Random(double low, double high) => low + random.NextDouble() * (high - low);

        double rowInner = 136.125;
        double rowStart = -rowInner;

        double Off = 42.375;
        double Back1 = 8.6875;

        foreach (double sign in new[] { -1.0, 1.0 })
        {
            // The one-metre margin keeps a sliver under a metre from becoming its own building at
            // the row's end.
            for (double start = rowStart; start < rowInner - 1d; )
            {
                // Each building runs thirteen to twenty-four metres along the row, cut short at
                // the row's end, so the last one may be shorter than thirteen.
                var end = Math.Min(rowInner, start + Random(13d, 24d));
                // West rows run from minus Off to minus Front and east rows from Front to Off, so
                // each row starts at the wall plane, past the roadway.
                var nearZ = sign < 0 ? -Off : Front;
                var farZ = sign < 0 ? -Front : Off;
                Building(nearZ, start, farZ, end, Random(40d, 90d));
                start = end;
            }

            // The level stretch in front of each wall.
            double near = sign * Back1;
            double Bf = sign * Front;
            Area("place", "square", new[]
            {
                (Math.Min(near, Bf), -rowInner),
                (Math.Max(near, Bf), -rowInner),
                (Math.Max(near, Bf), rowInner),
                (Math.Min(near, Bf), rowInner),
            });
        }

        // Fill is called after the rows and still draws from the same generator, so adding or
        // removing a row building shifts every later height.
        Fill(-Half.Item1 + 2d, -Half.Item2 + 2d, Half.Item1 - 2d, Half.Item2 - 2d, 12d, 30d, 3d, 5, (x, z) => 22d + Random(0d, 34d), 2d);

        // The flags: three across each crossing.
        foreach (double x in new[] { -Back, 0d, Back })
            foreach (double z in new[] { -Cross, Cross })
                Flag(x, z);

        // The ball starts at the middle of the south crossing, on the boulevard's centre line,
        // between the two southern flags.
        Drop(0d, -Cross);
    }
}
