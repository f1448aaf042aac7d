using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// The ground that sidewalks and lawns are laid on: every terrain vertex a
/// road's surface does not cover is told where that road goes and what it is
/// cut into.
///
/// This levels vertex by vertex the same way <see cref="StreetLevels"/> drapes
/// the road itself: road pieces are stamped and weighted by their distance,
/// terrain holes are left alone, and it runs once, before anything is sampled
/// onto the ground — foundations, lot platforms and the visual meshes all read
/// the terrain. Vertices near bridges and tunnels are left as they are.
/// </summary>
public static class StreetGround
{
    /// <summary>How far around the surface a terrain vertex is still shaped, in metres.</summary>
    public const float Blend = 3f;

    /// <summary>How wide a sidewalk is, in metres.</summary>
    public const float Sidewalk = 2.6f;

    /// <summary>Every kind that is laid with sidewalks at all.</summary>
    private static readonly HashSet<string> SidewalkKinds = new(StringComparer.Ordinal)
    {
        "residential", "living_street", "unclassified", "road",
        "tertiary", "secondary", "primary", "trunk",
    };

    /// <summary>Whether a kind has sidewalks at all.</summary>
    public static bool HasSidewalks(string kind) => kind is not null && SidewalkKinds.Contains(kind);

    /// <summary>The arenas this has already been shaped for, so a second reactor does not level them again.</summary>
    private static readonly ConditionalWeakTable<ArenaData, object> Done = new();

    /// <summary>
    /// Shapes the ground of an arena around its roads, at most once. Does
    /// nothing to one with neither roads nor terrain.
    /// </summary>
    public static void Flatten(ArenaData arena)
    {
        // Every reactor runs this, in whatever order it reaches it, before
        // anything is built: whichever one touches the arena first is the one
        // that settles what its levels are.
        StreetLevels.Apply(arena);

        // The levels are applied first, even for an arena with no terrain. Roads and nodes still
        // take their levels when there is nothing to flatten.
        if (arena?.Terrain is not { } terrain || arena.Roads.Count == 0
            || Done.TryGetValue(arena, out _))
        {
            return;
        }

        // The arena is marked before shaping starts, so a second call never shapes the heights
        // twice, even if this run throws partway through.
        Done.Add(arena, new());

        // The field remembers every road piece next to it, so what a vertex
        // asks of its neighbours is not asked of the whole arena each time.
        var field = StreetField.For(arena);
        // Example: a 1 m cell gives a reach of 3.6 m past the road's half-width, and the Blend
        // adds 3 m more.
        var reach = terrain.CellSize + Sidewalk;
        var size = terrain.Heights.Length;

        var near = new bool[size];
        var kept = new bool[size];

        foreach (var road in arena.Roads)
        {
            var half = road.Width / 2f + reach + Blend;

            for (var i = 0; i < road.Segments.Count; i++)
            {
                var surface = road.Segments[i] == RoadStructure.Surface;

                Cells(terrain, road.Points[i], road.Points[i + 1], half, (index, _, _) =>
                {
                    if (surface)
                    {
                        near[index] = true;
                    }
                    else
                    {
                        // A vertex near any bridge or tunnel segment is kept as it is, even if
                        // some surface road also reaches it.
                        kept[index] = true;
                    }
                });
            }
        }

        var pieces = new List<StreetField.Piece>();

        for (var r = 0; r < terrain.Rows; r++)
        for (var c = 0; c < terrain.Columns; c++)
        {
            var i = r * terrain.Columns + c;

            if (!near[i] || kept[i] || TouchesHole(terrain, c, r))
            {
                continue;
            }

            // Every piece that could reach here is told before its own steps
            // are walked: the field gathered them once for the whole query.
            field.Near(terrain.X(c), terrain.Z(r), reach + Blend, pieces);

            float weight = 0f, distance = float.PositiveInfinity;
            StreetField.Piece? claim = null;

            foreach (var piece in pieces)
            {
                var d = piece.Distance(terrain.X(c), terrain.Z(r), out _);
                // Full weight within the half-width plus the reach, then a linear fall to zero
                // over Blend. Example: 1.5 m past that line gives a weight of 0.5.
                var f = d <= piece.Half + reach
                    ? 1f
                    : 1f - (d - piece.Half - reach) / Blend;

                if (f <= 0f)
                {
                    continue;
                }

                // Two roads with the same weight: the nearer one speaks for
                // the ground.
                if (f > weight + 1e-4f || (Math.Abs(f - weight) <= 1e-4f && d < distance))
                {
                    weight = f;
                    distance = d;
                    claim = piece;
                }
            }

            if (claim is not { } road)
            {
                continue;
            }

            // Shaped ground is stepped down a little below the level it is
            // measured at.
            var shaped = field.GroundAt(terrain.X(c), terrain.Z(r), pieces, road, terrain.CellSize) - 0.05f;

            // A weight of 1 sets the height outright; smaller weights move it part of the way.
            // Example: a weight of 0.5 from 10 toward 12 gives 11.
            terrain.Heights[i] += (shaped - terrain.Heights[i]) * weight;
        }
    }

    /// <summary>Calls back with every vertex a road's segment can reach, and how far it is from the segment.</summary>
    private static void Cells(
        HeightField terrain,
        Point3 a,
        Point3 b,
        float reach,
        Action<int, float, float> visit)
    {
        var c0 = Grid(Math.Min(a.X, b.X) - reach, terrain.OriginX, terrain.CellSize, terrain.Columns, down: true);
        var c1 = Grid(Math.Max(a.X, b.X) + reach, terrain.OriginX, terrain.CellSize, terrain.Columns, down: false);
        var r0 = Grid(Math.Min(a.Z, b.Z) - reach, terrain.OriginZ, terrain.CellSize, terrain.Rows, down: true);
        var r1 = Grid(Math.Max(a.Z, b.Z) + reach, terrain.OriginZ, terrain.CellSize, terrain.Rows, down: false);

        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        var length = dx * dx + dz * dz;

        for (var r = r0; r <= r1; r++)
        for (var c = c0; c <= c1; c++)
        {
            var t = length > 1e-6f
                ? Math.Max(0, Math.Min(1, ((terrain.X(c) - a.X) * dx + (terrain.Z(r) - a.Z) * dz) / length))
                : 0;

            var ex = a.X + dx * t - terrain.X(c);
            var ez = a.Z + dz * t - terrain.Z(r);
            var distance = (float)Math.Sqrt(ex * ex + ez * ez);

            if (distance < reach)
            {
                visit(r * terrain.Columns + c, distance, t);
            }
        }
    }

    /// <summary>The cell-edge index of a world coordinate, clamped to the grid; the reach only ever rounds outward.</summary>
    private static int Grid(float value, float origin, float cell, int count, bool down)
    {
        var f = (value - origin) / cell;

        // Grid indices are clamped to the grid, so a road running off the edge of the terrain only
        // visits the vertices that exist.
        return Math.Max(0, Math.Min(count - 1, (int)(down ? Math.Floor(f) : Math.Ceiling(f))));
    }

    /// <summary>Whether a vertex belongs only to void the height walk never touched: its level would be the flat fallback's, not the ground's.</summary>
    private static bool TouchesHole(HeightField terrain, int c, int r)
    {
        for (var dr = -1; dr <= 0; dr++)
        for (var dc = -1; dc <= 0; dc++)
        {
            var qc = c + dc;
            var qr = r + dr;

            // The hole grid has one entry per cell, columns - 1 wide. A vertex checks the up to
            // four cells it is a corner of.
            if (qc >= 0 && qr >= 0 && qc < terrain.Columns - 1 && qr < terrain.Rows - 1
                && terrain.Holes[qr * (terrain.Columns - 1) + qc])
            {
                return true;
            }
        }

        return false;
    }
}
