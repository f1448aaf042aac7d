using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// The same road the game builds from, laid out the same way: every road
/// piece's rising cross-section (the road, its sidewalks, the gutters at
/// their back and the kerbs between) referenced to that piece's own centre-line
/// and to its height at that point, answering for any ground level whether it
/// is on the road, over a sidewalk, or off the street altogether.
///
/// One is for an arena, obtained with <see cref="For"/>. Measuring from the
/// piece rather than from a whole row of points is what keeps a relief
/// reaching its full height at a corner whose two pieces leave that corner at
/// different heights, and keeps a declared rise (a ramp, an embankment)
/// reaching that height at its far end.
///
/// The piece building claims is the one whose level the relief reaches, not
/// the piece it is closest to: at a bend the two differ, and reading the bend
/// as the building's own road cuts its front off.
///
/// Kept in walking distance rather than scanning the arena: a sample is made
/// for every block and every lot, and the long roads are long precisely
/// because the neighbourhood is open, so a full scan was the multiplier.
/// </summary>
public sealed class StreetField
{
    /// <summary>How far, past a sidewalk's edge, the level is still measured from the agreement with its real owner.</summary>
    public const float Apron = 1f;

    /// <summary>Closer than this to its own owner, the level cannot be anything else's: it is measured once, from the roads.</summary>
    private const float Close = 1.5f;

    /// <summary>...and at least this close to be measured from all of them, so measured and relieved land meet where they claim it is the same.</summary>
    private const float Apart = 2.5f;

    /// <summary>Side, in metres, of the square cells the roads are binned into.</summary>
    private const float Cell = 16f;

    /// <summary>
    /// One field per arena instance, held weakly so a discarded arena frees its field with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ArenaData, StreetField> Made = new();

    // The candidates of a query are gathered once and measured in full; this
    // buffer is who they are.
    [ThreadStatic] private static List<(ArenaRoad Road, Piece Piece, float Distance, float T)>? nearest;

    /// <summary>The profile every road is measured against.</summary>
    public StreetProfile Profile { get; }

    /// <summary>The field of that arena, built once on first ask.</summary>
    public static StreetField For(ArenaData arena)
    {
        if (Made.TryGetValue(arena, out var field))
        {
            return field;
        }

        // The field is built before it is added, so a constructor that throws leaves nothing
        // cached and the next ask builds again.
        field = Made.GetValue(arena, a => new StreetField(a));

        return field;
    }

    /// <summary>One road piece's centre-line, and its rising cross-section.</summary>
    public readonly struct Piece
    {
        /// <summary>The road the piece belongs to, for its profile and its width.</summary>
        public readonly ArenaRoad Road;

        /// <summary>Which segment it is, counted from the beginning.</summary>
        public readonly int Segment;

        /// <summary>Its two ends, the vertex at either side of the segment.</summary>
        public readonly float AX, AZ, BX, BZ;

        /// <summary>Half the road's surface: where the sidewalk begins.</summary>
        public readonly float Half;

        public Piece(ArenaRoad road, int segment)
        {
            Road = road;
            Segment = segment;

            // A segment index runs from zero to one less than the point count, so the piece always
            // reads a real vertex at both ends.
            var a = road.Points[segment];
            var b = road.Points[segment + 1];
            AX = a.X; AZ = a.Z; BX = b.X; BZ = b.Z;
            Half = road.Width / 2f;
        }

        /// <summary>
        /// How far the point is from the piece, and the fraction of the piece
        /// that is nearest to it.
        /// </summary>
        public float Distance(float x, float z, out float t)
        {
            var dx = BX - AX;
            var dz = BZ - AZ;
            var length = dx * dx + dz * dz;

            // A piece shorter than a thousandth of a metre is treated as a point: t is zero and
            // the distance is measured from its first end.
            t = length > 1e-6f
                ? Math.Max(0, Math.Min(1, ((x - AX) * dx + (z - AZ) * dz) / length))
                : 0;

            var cx = AX + dx * t - x;
            var cz = AZ + dz * t - z;

            // Example: a piece from (0,0) to (10,0) and the point (4,3) give t = 0.4 and a
            // distance of 3.
            return (float)Math.Sqrt(cx * cx + cz * cz);
        }
    }

    private readonly Dictionary<(int, int), List<Piece>> cells = new();

    private StreetField(ArenaData arena)
    {
        Profile = StreetProfile.For(arena);

        foreach (var road in arena.Roads)
        {
            for (var segment = 0; segment < road.Segments.Count; segment++)
            {
                // Bridges, tunnels and any other structure are never binned, so no query ever
                // measures a level from them.
                if (road.Segments[segment] != RoadStructure.Surface)
                {
                    continue;
                }

                var piece = new Piece(road, segment);
                // A piece is binned into every cell its sidewalk and apron could touch. Example: a
                // 7 m road has a reach of 3.5 + 1 = 4.5 m past its centre-line.
                var reach = piece.Half + Apron;

                // The loops cover the piece's bounding box widened by the reach, so a long
                // diagonal piece also lands in cells it never comes near; the distance test in
                // Near removes those.
                for (var column = Key(Math.Min(piece.AX, piece.BX) - reach); column <= Key(Math.Max(piece.AX, piece.BX) + reach); column++)
                for (var row = Key(Math.Min(piece.AZ, piece.BZ) - reach); row <= Key(Math.Max(piece.AZ, piece.BZ) + reach); row++)
                {
                    if (!this.cells.TryGetValue((column, row), out var cell))
                    {
                        this.cells[(column, row)] = cell = new List<Piece>();
                    }

                    cell.Add(piece);
                }
            }
        }
    }

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right cell: -0.5 / 16 falls in
    /// cell -1, not cell 0.
    /// </summary>
    private static int Key(float value) => (int)Math.Floor(value / Cell);

    /// <summary>Every road piece that can reach within <paramref name="reach"/> of the point, gathered once for the whole query.</summary>
    public void Near(float x, float z, float reach, List<Piece> into)
    {
        // The list is cleared, not appended to, so a caller can reuse one buffer from query to
        // query.
        into.Clear();

        for (var column = Key(x - reach); column <= Key(x + reach); column++)
        for (var row = Key(z - reach); row <= Key(z + reach); row++)
        {
            if (!this.cells.TryGetValue((column, row), out var cell))
            {
                continue;
            }

            foreach (var piece in cell)
            {
                // Far enough off that even its shoulder cannot be at the point.
                if (piece.Distance(x, z, out _) >= piece.Half + Apron + reach)
                {
                    continue;
                }

                var wanted = false;

                foreach (var kept in into)
                {
                    // A piece that crosses several cells is met once in each of them, so a road
                    // and segment already kept are skipped.
                    if (ReferenceEquals(kept.Road, piece.Road) && kept.Segment == piece.Segment)
                    {
                        wanted = true;
                        break;
                    }
                }

                if (!wanted)
                {
                    into.Add(piece);
                }
            }
        }
    }

    /// <summary>
    /// How deep, between 0 and 1, a point is over this road: zero off its
    /// sidewalk, one where the level is what every road has there. Measured
    /// from the piece, with the profile's flanks easing in and out, so the
    /// weight gives way to what is nearer without a seam being left anywhere.
    /// </summary>
    private static float Depth(float distance, float half)
    {
        // The weight runs out at the outer edge of the apron. Example: with a half of 3 m it is
        // zero from 4 m out.
        var f = distance / (half + Apron);

        if (f >= 1f)
        {
            return 0f;
        }

        // The flanks themselves are not the level, only the way into it, so
        // the weight grows more slowly than them.
        var v = 1 - f * f;

        // At the centre-line this is 1. Halfway out, f = 0.5 gives (0.75)² ≈ 0.56. It falls to
        // zero with a zero slope, so nothing steps at the edge.
        return v * v;
    }

    /// <summary>
    /// Every road's nearest piece to the point, each road once.
    /// </summary>
    private static void Nearest(
        float x,
        float z,
        List<Piece> near)
    {
        // The buffer is per thread, so concurrent queries do not share it. It is only valid until
        // the next call on the same thread.
        nearest ??= new();
        nearest.Clear();

        foreach (var piece in near)
        {
            var distance = piece.Distance(x, z, out var t);
            var slot = -1;

            for (var i = 0; i < nearest.Count; i++)
            {
                if (ReferenceEquals(nearest[i].Road, piece.Road))
                {
                    slot = i;
                    break;
                }
            }

            // Each road keeps only its closest piece, so a road passing a point twice counts once,
            // at its nearer pass.
            if (slot < 0)
            {
                nearest.Add((piece.Road, piece, distance, t));
            }
            else if (distance < nearest[slot].Distance)
            {
                nearest[slot] = (piece.Road, piece, distance, t);
            }
        }
    }

    /// <summary>
    /// The level a road keeps at a point that may be over it, another of them,
    /// or over neither: the piece's own cross-section is exact on the road and
    /// over a flat sidewalk, and the roads' agreement is what is left off the
    /// asphalt, so where a relief turns a corner a street's level does not end
    /// at the line the relief's level ran out at.
    /// </summary>
    public float LevelAt(ArenaRoad road, float x, float z, float centreX, float centreZ, float own, List<Piece> near, out float share)
    {
        // The road's own cross-section is read first, and share starts from what the profile
        // reports.
        var profile = this.Profile.Tabled(road, x, z, centreX, centreZ, own, out share);

        Nearest(x, z, near);

        var keep = 1f;
        float sum = 0, weight = 0;

        foreach (var (other, piece, distance, t) in nearest!)
        {
            if (ReferenceEquals(other, road))
            {
                // The road's own weight never drops below 0.001. Even right at the edge of its
                // sidewalk it keeps a say, so the blend below cannot divide by zero.
                keep = Math.Max(Depth(distance, piece.Half), 0.001f);

                continue;
            }

            var depth = Depth(distance, piece.Half);

            if (depth <= 0f)
            {
                continue;
            }

            var level = Level(other, piece, t, x, z);

            // The other road's own measured level stands where it agrees with
            // this one's, so its kerb still meets it cleanly.
            depth *= 1 - StreetProfile.Smooth((Math.Abs(level - profile) - Close) / 1f);

            if (depth <= 0f)
            {
                continue;
            }

            sum += depth * level;
            weight += depth;
        }

        if (weight <= 0f)
        {
            return profile;
        }

        // Share only ever grows here: the other roads' portion of the blend is reported when it
        // exceeds what the profile gave.
        share = Math.Max(share, weight / (keep + weight));

        // Example: keep 0.5 and one other road at depth 0.5 and level 10 over a profile of 8 give
        // (4 + 5) / 1 = 9.
        return (keep * profile + sum) / (keep + weight);
    }

    /// <summary>One road's level where the point is over it, whatever else it is over too.</summary>
    private float Level(ArenaRoad road, Piece piece, float t, float x, float z) =>
        Profile.Tabled(
            road,
            x,
            z,
            piece.AX + (piece.BX - piece.AX) * t,
            piece.AZ + (piece.BZ - piece.AZ) * t,
            Profile.HeightAt(road, piece.Segment, t),
            out _);

    /// <summary>
    /// What the ground must be at a point for every road to be agreed at its
    /// own: this one's level where it is over it with no other to answer to,
    /// where it is over several of them, and over none of them.
    /// </summary>
    /// <remarks>
    /// Other roads are reached out to a bank past their own sidewalk.
    /// </remarks>
    public float GroundAt(float x, float z, List<Piece> near, Piece claim, float bank)
    {
        Nearest(x, z, near);

        // Other roads count out to bank metres past their apron, but they lay claim to the point
        // only within the apron itself.
        var roads = new List<(ArenaRoad Road, Piece Piece, float T, bool Claims)>();

        foreach (var (road, piece, distance, t) in nearest!)
        {
            if (distance < piece.Half + Apron + bank)
            {
                roads.Add((road, piece, t, distance < piece.Half + Apron));
            }
        }

        // The lowest answer wins, so where roads overlap the ground is never raised above any of
        // them.
        var level = float.PositiveInfinity;
        var claims = false;

        // The road measured where it has no asphalt under it only defines the
        // relief's foot once no asphalt of it remains within the reach: where
        // the hollow of one carriageway lies inside another's, the bottom
        // between the two is the hollow's, and handing back its own level
        // unshaped leaves its banks standing where its fall had to be smoothed.
        foreach (var road in roads)
        {
            if (road.Claims)
            {
                claims = true;

                level = Math.Min(
                    level,
                    this.LevelAt(
                        road.Road,
                        x,
                        z,
                        road.Piece.AX + (road.Piece.BX - road.Piece.AX) * road.T,
                        road.Piece.AZ + (road.Piece.BZ - road.Piece.AZ) * road.T,
                        Profile.HeightAt(road.Road, road.Piece.Segment, road.T),
                        near,
                        out _));
            }
        }

        // When no road claims the point, the piece chosen by the caller supplies the level,
        // measured at that piece's own nearest fraction.
        if (!claims)
        {
            claim.Distance(x, z, out var t);
            level = Level(claim.Road, claim, t, x, z);
        }

        // Over a sidewalk no road owns the relief takes the level of the
        // road whose sidewalk it is over, so a hollow whose bank laps one level
        // becomes ground of that level, instead of the other's beneath a bank
        // left standing at the seam two metres over the sidewalk laid for it.
        foreach (var road in roads)
        {
            // Roads that only reach the point through their bank come last. They can lower the
            // level but never raise it.
            if (!road.Claims)
            {
                level = Math.Min(level, Level(road.Road, road.Piece, road.T, x, z));
            }
        }

        return level;
    }
}
