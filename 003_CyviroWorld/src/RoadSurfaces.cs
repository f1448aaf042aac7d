using System;
using System.Collections.Generic;

namespace Cyviro.World;

/// <summary>
/// What a road is made of, where the map says so — and, where it does not, what the roads
/// around it are made of.
///
/// A road without a surface tag takes the verdict of a vote over samples of the tagged roads
/// near it: each sample counts by its length, less when it is of another class of road, and
/// fades with distance. A surface wins only with a clear share of the vote; if the near vote
/// settles nothing a wider one is asked, else the road is asphalt.
/// </summary>
public static class RoadSurfaces
{
    private const float SampleStep = 10f;
    private const float VoteReach = 150f;
    private const float VoteSpread = 60f;
    private const float WideReach = 400f;
    private const float WideSpread = 160f;
    private const float Cell = 50f;

    /// <summary>
    /// The winning surface needs at least 60% of the total weight; for example, 5 out of 8 (62.5%)
    /// wins, 4 out of 7 (57%) does not.
    /// </summary>
    private const double VoteShare = 0.6;
    /// <summary>
    /// A sample from another road class weighs a quarter of one from the same class.
    /// </summary>
    private const double OtherClass = 0.25;

    /// <summary>What an OpenStreetMap surface tag says, if it names one a road is made of.</summary>
    public static RoadSurface FromTag(string? tag)
    {
        if (string.IsNullOrEmpty(tag)) return RoadSurface.Unknown;
        // Compounds like "asphalt:lanes"; the part before the colon is the material.
        string first = tag.Split(';')[0].Trim();
        int colon = first.IndexOf(':');
        switch (colon < 0 ? first : first.Substring(0, colon))
        {
            case "asphalt":
            case "paved":
            case "chipseal":
                return RoadSurface.Asphalt;
            case "concrete":
                return RoadSurface.Concrete;
            case "brick":
            case "paving_stones":
            case "bricks":
                return RoadSurface.Paving;
            case "stone":
            case "sett":
            case "cobblestone":
            case "unhewn_cobblestone":
                return RoadSurface.Sett;
            default:
                return RoadSurface.Unknown;
        }
    }

    public static bool Stones(RoadSurface surface)
        => surface == RoadSurface.Paving || surface == RoadSurface.Sett;

    /// <summary>The surface of every road of the arena: its own where tagged, else the vote's.</summary>
    public static Dictionary<ArenaRoad, RoadSurface> Resolve(ArenaData arena)
    {
        // A scale of zero or less falls back to 1, so the cell size and reach never collapse to
        // zero.
        float scale = arena.WorldScale > 0f ? arena.WorldScale : 1f;
        float cell = Cell * scale;
        var surfaces = new Dictionary<ArenaRoad, RoadSurface>();
        var grid = new Dictionary<(int, int), List<Sample>>();
        var samples = new List<Sample>[arena.Roads.Count];
        for (int i = 0; i < arena.Roads.Count; i++)
        {
            var road = arena.Roads[i];
            samples[i] = Samples(road, SampleStep * scale);
            // Untagged roads are sampled but kept out of the grid, so they never vote for one
            // another.
            if (road.Surface == RoadSurface.Unknown) continue;
            surfaces[road] = road.Surface;
            foreach (var sample in samples[i])
            {
                var key = ((int)Math.Floor(sample.X / cell), (int)Math.Floor(sample.Z / cell));
                if (!grid.TryGetValue(key, out var list))
                    grid[key] = list = new List<Sample>();
                list.Add(sample);
            }
        }
        for (int i = 0; i < arena.Roads.Count; i++)
        {
            var road = arena.Roads[i];
            if (road.Surface != RoadSurface.Unknown) continue;
            // The near vote goes first; only when it has no clear winner does the wider vote
            // count. If both fail the road becomes Asphalt.
            surfaces[road] = Vote(samples[i], grid, cell, VoteReach * scale, VoteSpread * scale)
                ?? Vote(samples[i], grid, cell, WideReach * scale, WideSpread * scale)
                ?? RoadSurface.Asphalt;
        }
        return surfaces;
    }

    static List<Sample> Samples(ArenaRoad road, float step)
    {
        var samples = new List<Sample>();
        int group = Group(road.Kind);
        for (int i = 0; i + 1 < road.Points.Count; i++)
        {
            var a = road.Points[i];
            var b = road.Points[i + 1];
            float length = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
            // Segments of zero length give no samples, which also keeps step division from making
            // a zero count.
            if (length <= 0f) continue;
            // At least one sample per segment. Each sample carries an equal share of the length,
            // e.g. 25 m with a 10 m step gives 2 samples of 12.5 m at 1/4 and 3/4.
            int count = Math.Max(1, (int)Math.Floor(length / step));
            for (int j = 0; j < count; j++)
            {
                float t = (j + 0.5f) / count;
                samples.Add(new Sample(a.X + (b.X - a.X) * t, a.Z + (b.Z - a.Z) * t,
                    length / count, group, road.Surface));
            }
        }
        return samples;
    }

    static RoadSurface? Vote(List<Sample> road, Dictionary<(int, int), List<Sample>> grid,
        float cell, float reach, float spread)
    {
        if (road.Count == 0) return null;
        var weight = new double[Enum.GetValues(typeof(RoadSurface)).Length];
        // Cells to search on each side of the sample: 150 / 50 gives 3, a 7×7 block. The distance
        // test below trims that block to a circle.
        int span = (int)Math.Ceiling(reach / cell);
        // Every sample of a road carries the same group, so the first one gives it.
        int group = road[0].Group;
        foreach (var sample in road)
        {
            int cx = (int)Math.Floor(sample.X / cell);
            int cz = (int)Math.Floor(sample.Z / cell);
            for (int x = cx - span; x <= cx + span; x++)
                for (int z = cz - span; z <= cz + span; z++)
                {
                    if (!grid.TryGetValue((x, z), out var near)) continue;
                    foreach (var other in near)
                    {
                        double dx = other.X - sample.X;
                        double dz = other.Z - sample.Z;
                        double d2 = dx * dx + dz * dz;
                        if (d2 > reach * reach) continue;
                        weight[(int)other.Surface] += other.Length
                            * (other.Group == group ? 1.0 : OtherClass)
                            * Math.Exp(-0.5 * d2 / (spread * spread));
                    }
                }
        }
        double total = 0.0;
        int best = 0;
        // Starts at 1, so the surface with value 0 is neither counted nor chosen; with all weights
        // 0 the vote returns null.
        for (int i = 1; i < weight.Length; i++)
        {
            total += weight[i];
            if (weight[i] > weight[best]) best = i;
        }
        // Fails when the total is zero or NaN, so nothing but a real share can win.
        if (!(total > 0.0) || !(weight[best] >= VoteShare * total)) return null;
        return (RoadSurface)best;
    }

    /// <summary>Main roads, minor roads and pedestrian streets vote as three classes.</summary>
    static int Group(string kind)
    {
        // Any kind not listed, including unknown kinds, votes as a minor road.
        switch (kind)
        {
            case "motorway":
            case "tertiary":
            case "trunk":
            case "primary":
            case "secondary":
            case "motorway_link":
            case "tertiary_link":
            case "trunk_link":
            case "primary_link":
            case "secondary_link":
                return 0;
            case "pedestrian":
                return 2;
            default:
                return 1;
        }
    }

    readonly struct Sample
    {
        public readonly float X;
        public readonly float Z;
        public readonly float Length;
        public readonly int Group;
        public readonly RoadSurface Surface;

        public Sample(float x, float z, float length, int group, RoadSurface surface)
        {
            X = x;
            Z = z;
            Length = length;
            Group = group;
            Surface = surface;
        }
    }
}
