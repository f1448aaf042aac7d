using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// Every terrain vertex's height becomes the height of the street nearest to it,
/// and every road, building and node the height of its surroundings.
///
/// Nothing in the package places itself by the relief: the heightfield is
/// sampled at a lot's or a thoroughfare's centre and that is taken as its
/// level, so a site between two roads, or with none under it, keeps its own
/// noise and ends up above or below where it reads, and a second road slopes
/// whatever its own measurements say because the first one drew the relief to
/// it. Levelling the relief once over the whole package removes those
/// dependencies instead of documenting them: every answer is measured on the
/// same shape, and a road's level is what the shape is at its own rows rather
/// than what they declared.
/// </summary>
public static class StreetLevels
{
    /// <summary>How far past a road's edge the relief is held to it, in metres.</summary>
    private const float Hold = 2f;

    /// <summary>
    /// The over-relaxation factor: how far each round reaches past the mean of
    /// the neighbours it has. At two or above, the rounds no longer settle.
    /// </summary>
    private const double Relax = 1.9;

    /// <summary>Where the relief stops moving, in metres per round.</summary>
    private const double Settled = 0.002;

    /// <summary>The most rounds spent, whether or not it has settled.</summary>
    private const int Rounds = 3000;

    private static readonly ConditionalWeakTable<ArenaData, object> Done = new();

    /// <summary>
    /// Applies the street network to an arena's relief, at most once for an
    /// instance: every reactor instantiates from the very same array, so a
    /// second run would relieve again from where the first one left off.
    /// </summary>
    public static void Apply(ArenaData arena, Func<ArenaRoad, int, float, float>? levels = null)
    {
        // The roads must not be levelled twice either: Road.Level writes into the shared arena, so
        // this guard covers both the terrain and the roads.
        if (arena is null || arena.Roads.Count == 0
            || Done.TryGetValue(arena, out _))
        {
            return;
        }

        Done.Add(arena, new());

        // Without levels supplied, roads take the profile's own heights, the same source
        // StreetField measures against.
        levels ??= StreetProfile.For(arena).HeightAt;

        var terrain = arena.Terrain;

        if (terrain is not null)
        {
            var field = Displacement(arena, levels, terrain);

            for (var i = 0; i < field.Length; i++)
            {
                // The heights are displaced and not overwritten, so the terrain's own detail
                // survives under the smooth correction.
                terrain.Heights[i] += (float)field[i];
            }

            // What stands on the relief stands on what it should read; the
            // breadth of a footprint keeps the measured foot from its centre's
            // depression.
            for (var i = 0; i < arena.Buildings.Count; i++)
            {
                var building = arena.Buildings[i];
                double x = 0, z = 0;

                foreach (var corner in building.Footprint)
                {
                    x += corner.X;
                    z += corner.Z;
                }

                // Each building moves by the displacement at the average of its corners, so its
                // base and top rise or fall together.
                var lift = (float)Sample(field, terrain, x / building.Footprint.Count, z / building.Footprint.Count);

                arena.Buildings[i] = new ArenaBuilding(building.Base + lift, building.Top + lift, building.Footprint, building.Levels, building.Seed, building.Kind);
            }

            for (var i = 0; i < arena.Islands.Count; i++)
            {
                var island = arena.Islands[i];
                var lift = (float)Sample(field, terrain, island.X, island.Z);

                arena.Islands[i] = new RoundaboutIsland(island.X, island.Z, island.Radius, island.Height + lift, island.SlopeX, island.SlopeZ);
            }

            if (arena.Graph is { } graph)
            {
                var nodes = new List<RoadNode>(graph.Nodes.Count);

                foreach (var node in graph.Nodes)
                {
                    nodes.Add(new RoadNode(node.X, node.Z, node.Height + (float)Sample(field, terrain, node.X, node.Z), node.Layer));
                }

                arena.Graph = new RoadGraph(nodes, graph.Edges);
            }
        }

        foreach (var road in arena.Roads)
        {
            var last = road.Points.Count - 1;

            for (var i = 0; i <= last; i++)
            {
                // Every vertex gets the level at the start of its own segment. The last vertex has
                // no segment of its own, so it takes the end of the one before it.
                road.Level(i, i < last
                    ? levels(road, i, 0f)
                    : levels(road, last - 1, 1f));
            }
        }
    }

    /// <summary>
    /// How far the relief must move, in metres, so that every road's cross-
    /// section holds to its level: the road's own measured shape wherever its
    /// strip reaches, and everywhere else relaxed smoothly between them.
    /// </summary>
    private static double[] Displacement(ArenaData arena, Func<ArenaRoad, int, float, float> profile, HeightField terrain)
    {
        var columns = terrain.Columns;
        var rows = terrain.Rows;
        var stamped = new double[columns * rows];
        var graded = new bool[columns * rows];
        var half = new double[columns * rows];

        foreach (var road in arena.Roads)
        {
            var reach = road.Width / 2f + Hold;

            for (var i = 0; i < road.Segments.Count; i++)
            {
                if (road.Segments[i] != RoadStructure.Surface)
                {
                    continue;
                }

                var a = road.Points[i];
                var b = road.Points[i + 1];
                double dx = b.X - a.X;
                double dz = b.Z - a.Z;
                var length = dx * dx + dz * dz;

                var c0 = Math.Max(0, (int)Math.Floor((Math.Min(a.X, b.X) - reach - terrain.OriginX) / terrain.CellSize));
                var c1 = Math.Min(columns - 1, (int)Math.Ceiling((Math.Max(a.X, b.X) + reach - terrain.OriginX) / terrain.CellSize));
                var r0 = Math.Max(0, (int)Math.Floor((Math.Min(a.Z, b.Z) - reach - terrain.OriginZ) / terrain.CellSize));
                var r1 = Math.Min(rows - 1, (int)Math.Ceiling((Math.Max(a.Z, b.Z) + reach - terrain.OriginZ) / terrain.CellSize));

                for (var r = r0; r <= r1; r++)
                for (var c = c0; c <= c1; c++)
                {
                    double x = terrain.X(c);
                    double z = terrain.Z(r);
                    var t = length > 1e-9
                        ? Math.Max(0, Math.Min(1, ((x - a.X) * dx + (z - a.Z) * dz) / length))
                        : 0;

                    var ex = a.X + dx * t - x;
                    var ez = a.Z + dz * t - z;
                    var distance = Math.Sqrt(ex * ex + ez * ez);

                    if (distance > reach)
                    {
                        continue;
                    }

                    var j = r * columns + c;
                    var near = reach - distance;

                    // Where two roads' strips overlap, the vertex is stamped by the road it lies
                    // furthest inside of.
                    if (!graded[j] || near > half[j])
                    {
                        graded[j] = true;
                        half[j] = near;
                        // The stamp is the difference between the profile's level and the road's
                        // declared height at that point, a displacement rather than a height.
                        stamped[j] = profile(road, i, (float)t)
                            - (a.Y + (b.Y - a.Y) * t);
                    }
                }
            }
        }

        // The flood fill marks the cells it reaches in a copy. The graded cells are still needed
        // to know which cells stay fixed during relaxation.
        var fixedCell = (bool[])graded.Clone();
        var seeds = new List<int>();

        for (var j = 0; j < graded.Length; j++)
        {
            if (graded[j])
            {
                seeds.Add(j);
            }
        }

        // With no road surface on the grid, the displacement is all zeros and nothing moves.
        if (seeds.Count == 0)
        {
            return stamped;
        }

        // The rest of the grid starts out at the nearest road's value,
        // spreading outward from every road.
        while (seeds.Count > 0)
        {
            var step = new List<int>();

            foreach (var j in seeds)
            {
                var r = j / columns;
                var c = j % columns;

                foreach (var (qr, qc) in new[] { (r - 1, c), (r + 1, c), (r, c - 1), (r, c + 1) })
                {
                    if (qr < 0 || qr >= rows || qc < 0 || qc >= columns)
                    {
                        continue;
                    }

                    var k = qr * columns + qc;

                    if (!fixedCell[k])
                    {
                        fixedCell[k] = true;
                        stamped[k] = stamped[j];
                        step.Add(k);
                    }
                }
            }

            seeds = step;
        }

        for (var round = 0; round < Rounds; round++)
        {
            double largest = 0;

            for (var r = 0; r < rows; r++)
            for (var c = 0; c < columns; c++)
            {
                var k = r * columns + c;

                // Stamped cells stay fixed: they are the boundary the relaxation fills in between.
                if (graded[k])
                {
                    continue;
                }

                double sum = 0;
                var neighbours = 0;

                if (r > 0) { sum += stamped[k - columns]; neighbours++; }
                if (r + 1 < rows) { sum += stamped[k + columns]; neighbours++; }
                if (c > 0) { sum += stamped[k - 1]; neighbours++; }
                if (c + 1 < columns) { sum += stamped[k + 1]; neighbours++; }

                // Edge cells average over the fewer neighbours they have, so the border acts as a
                // free edge, not a zero.
                var change = Relax * (sum / neighbours - stamped[k]);

                stamped[k] += change;
                largest = Math.Max(largest, Math.Abs(change));
            }

            // The rounds stop once no cell moves by 2 mm; otherwise they end after 3000 rounds and
            // keep whatever they reached.
            if (largest < Settled)
            {
                break;
            }
        }

        return stamped;
    }

    /// <summary>The field under a horizontal point, bilinearly as the terrain itself is read.</summary>
    private static double Sample(double[] field, HeightField terrain, double x, double z)
    {
        // Clamping just short of the last row and column keeps the index one cell inside, so k +
        // Columns + 1 always exists.
        var gx = Math.Max(0, Math.Min(terrain.Columns - 1.0001, (x - terrain.OriginX) / terrain.CellSize));
        var gz = Math.Max(0, Math.Min(terrain.Rows - 1.0001, (z - terrain.OriginZ) / terrain.CellSize));
        var c = (int)gx;
        var r = (int)gz;
        var fx = gx - c;
        var fz = gz - r;
        var k = r * terrain.Columns + c;
        var low = field[k] + (field[k + 1] - field[k]) * fx;
        var high = field[k + terrain.Columns] + (field[k + terrain.Columns + 1] - field[k + terrain.Columns]) * fx;

        return low + (high - low) * fz;
    }
}
