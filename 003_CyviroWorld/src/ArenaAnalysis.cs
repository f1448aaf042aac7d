/*
 * Scores an arena's road graph and writes the results into the arena's Quality dictionary. Analyse
 * measures road length, junctions, cycles, interior dead ends and grid coverage per square
 * kilometre, maps each measure to a 0–1 score, and blends them into a 0–100 total. It also stores
 * a typical distance between objectives from DestinationDistance, then runs ChoiceAnalysis.Analyse
 * on the same arena last. UsableShare and Clamp01 are helpers for Analyse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;

namespace Cyviro.World;

public static class ArenaAnalysis
{
    /// <summary>
    /// Fraction into the sorted objective-pair distances that DestinationDistance picks.
    /// </summary>
    public const float DestinationPercentile = 0.27f;
    /// <summary>
    /// Distances in metres: a coverage cell counts as usable when its centre lies within
    /// UsableReach of a road.
    /// </summary>
    public const float UsableReach = 40f, CoverageCell = 20f;
    /// <summary>
    /// Per-km² values at which the density, intersection and loop scores reach 1.
    /// </summary>
    const float DensityTarget = 18f, IntersectionTarget = 80f, LoopTarget = 40f;

    /// Fills the arena's quality dictionary.
    public static void Analyse(ArenaData arena)
    {
        if (arena?.Graph == null)
            throw new ArgumentException("Analysis needs an arena with a road graph.", nameof(arena));
        var graph = arena.Graph;
        var quality = arena.Quality;
        // Arena area in km², floored at 1e-6 so the divisions below never divide by zero; 2000 m
        // by 1500 m gives 3.0.
        double bounds = Math.Max(1e-6, (arena.MaxX - arena.MinX) / 1000.0
                                       * ((arena.MaxZ - arena.MinZ) / 1000.0));
        double aceKm = 0.0;
        int edgeCount = 0;
        foreach (var edge in graph.Edges)
            if (edge.From < edge.To) { aceKm += edge.Length; edgeCount++; }
        int nodeCount = graph.Nodes.Count;
        // Cycle rank, edges minus nodes plus one, as for a connected graph; clamped so a forest
        // gives 0.
        int loops = Math.Max(0, edgeCount - nodeCount + 1);
        int junctions = 0, interiorNodes = 0, interiorDeadEnds = 0;
        for (int node = 0; node < nodeCount; node++)
        {
            int exits = graph.Outgoing(node).Count;
            if (exits >= 3) ++junctions;
            var point = graph.Nodes[node];
            bool interior = point.X > arena.MinX + 30 && point.X < arena.MaxX - 30
                            && point.Z > arena.MinZ + 30 && point.Z < arena.MaxZ - 30;
            // Nodes with exactly two exits are pass-through points, so the ratio compares dead
            // ends only with junctions and ends lying more than 30 m inside the bounds.
            if (interior && exits != 2)
            {
                ++interiorNodes;
                if (exits == 1) ++interiorDeadEnds;
            }
        }
        double density = aceKm / 1000.0 / bounds;
        double intersections = junctions / bounds;
        double loopDensity = loops / bounds;
        double interiorDeadEndRatio = (double)interiorDeadEnds / Math.Max(1, interiorNodes);
        // A missing component_share is treated as a fully connected graph.
        float largestShare = quality.TryGetValue("component_share", out var share) ? share : 1f;
        double usableArea = UsableShare(arena);

        var scores = new SortedDictionary<string, double>(StringComparer.Ordinal)
        {
            ["score_density"] = Clamp01(density / DensityTarget),
            ["score_intersections"] = Clamp01(intersections / IntersectionTarget),
            ["score_loops"] = Clamp01(loopDensity / LoopTarget),
            ["score_dead_ends"] = Clamp01(1.0 - (interiorDeadEndRatio - 0.20) / 0.40),
            ["score_connectivity"] = Clamp01((largestShare - 0.60) / 0.35),
            ["score_usable_area"] = Clamp01((usableArea - 0.40) / 0.50),
        };
        // The weights sum to 1.0, so the total stays between 0 and 100.
        double total = 100.0 * (0.20 * scores["score_density"] + 0.20 * scores["score_intersections"]
                                + 0.20 * scores["score_loops"] + 0.15 * scores["score_dead_ends"]
                                + 0.10 * scores["score_connectivity"]
                                + 0.15 * scores["score_usable_area"]);

        quality["area_km2"] = (float)bounds;
        quality["network_km"] = (float)(aceKm / 1000.0);
        quality["road_density_km_km2"] = (float)density;
        quality["intersections_km2"] = (float)intersections;
        quality["loops"] = loops;
        quality["loops_km2"] = (float)loopDensity;
        quality["interior_dead_end_ratio"] = (float)interiorDeadEndRatio;
        quality["usable_area"] = (float)usableArea;
        foreach (var pair in scores) quality[pair.Key] = (float)pair.Value;
        quality["quality_score"] = (float)total;
        quality["destination_min_m"] = DestinationDistance(arena);
        // Runs only after every key above has been written.
        ChoiceAnalysis.Analyse(arena);
    }

    /// The 27th percentile of the shortest distances between objectives, rounded to 5 m.
    public static float DestinationDistance(ArenaData arena)
    {
        var nodes = arena.ObjectiveNodes;
        // Capacity for every ordered pair; each pair is measured in both directions.
        var pairs = new List<float>(nodes.Length * Math.Max(0, nodes.Length - 1));
        foreach (var from in nodes)
        {
            var distances = arena.Graph.Distances(from, float.PositiveInfinity);
            foreach (var to in nodes)
                if (to != from && !float.IsInfinity(distances[to])) pairs.Add(distances[to]);
        }
        // With fewer than two objectives, or none reachable from another, the result is 0.
        if (pairs.Count == 0) return 0f;
        pairs.Sort();
        // With 11 distances the index is (int)(0.27 × 10) = 2; a value of 437 m becomes 435 m.
        return (float)(Math.Round(pairs[(int)(DestinationPercentile * (pairs.Count - 1))] / 5f) * 5f);
    }

    /// <summary>
    /// Fraction of 20 m grid cells whose centres lie within 40 m of some road, from 0 to 1.
    /// </summary>
    static double UsableShare(ArenaData arena)
    {
        int columns = Math.Max(1, (int)Math.Ceiling((arena.MaxX - arena.MinX) / CoverageCell));
        int rows = Math.Max(1, (int)Math.Ceiling((arena.MaxZ - arena.MinZ) / CoverageCell));
        var covered = new bool[columns * rows];
        // Two cells either side, enough to reach every centre within 40 m of a sample.
        int radius = (int)Math.Ceiling(UsableReach / CoverageCell);
        var graph = arena.Graph;
        foreach (var edge in graph.Edges)
        {
            // Unlike the length sum, an edge whose From equals its To is still sampled.
            if (edge.From > edge.To) continue;
            var from = graph.Nodes[edge.From];
            var to = graph.Nodes[edge.To];
            double edgeLength = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Z - from.Z) * (to.Z - from.Z));
            // Samples at most 10 m apart, ends included: a 25 m edge gives 3 steps and samples at
            // 0, 8.3, 16.7 and 25 m.
            int steps = Math.Max(1, (int)Math.Ceiling(edgeLength / 10.0));
            for (int step = 0; step <= steps; ++step)
            {
                double x = from.X + (to.X - from.X) * step / (double)steps;
                double z = from.Z + (to.Z - from.Z) * step / (double)steps;
                int cellX = (int)Math.Floor((x - arena.MinX) / CoverageCell);
                int cellZ = (int)Math.Floor((z - arena.MinZ) / CoverageCell);
                for (int row = cellZ - radius; row <= cellZ + radius; ++row)
                    for (int column = cellX - radius; column <= cellX + radius; ++column)
                    {
                        // Neighbouring cells outside the grid are skipped.
                        if (row < 0 || column < 0 || row >= rows || column >= columns) continue;
                        double cx = arena.MinX + (column + 0.5) * CoverageCell;
                        double cz = arena.MinZ + (row + 0.5) * CoverageCell;
                        double distance = Math.Sqrt((cx - x) * (cx - x) + (cz - z) * (cz - z));
                        if (distance <= UsableReach) covered[row * columns + column] = true;
                    }
            }
        }
        return covered.Count(cell => cell) / (double)covered.Length;
    }

    static double Clamp01(double value) => value < 0 ? 0 : (value > 1 ? 1 : value);
}
