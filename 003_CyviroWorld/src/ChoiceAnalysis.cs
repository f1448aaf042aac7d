using System;
using System.Linq;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// Measures route choice between objectives: how many ways out of the start bring the goal
/// nearer and lead on to it within a fair detour of the shortest route. Writes its measures
/// into the arena's quality dictionary beside <see cref="ArenaAnalysis"/>'s.
/// </summary>
public static class ChoiceAnalysis
{
    // A route counts as a choice when it is at most this much longer than the shortest.
    public const float Detour = 1.25f;

    public static void Analyse(ArenaData arena)
    {
        var graph = arena.Graph;
        var nodes = arena.ObjectiveNodes ?? Array.Empty<int>();
        // Distances to a goal are searched on the graph with every edge turned round, so one-way
        // streets count only the way they can be driven.
        var reversed = new RoadGraph(graph.Nodes, graph.Edges.Select(e => new RoadEdge(e.To, e.From, e.Length)));
        int pairs = 0, choices = 0, open = 0;
        foreach (int to in nodes)
        {
            var toGoal = reversed.Distances(to);
            foreach (int from in nodes)
            {
                if (from == to || float.IsInfinity(toGoal[from])) continue;
                float limit = toGoal[from] * Detour;
                // A way counts when it brings the goal nearer and stays within the detour.
                int ways = graph.Outgoing(from).Count(e => toGoal[e.To] < toGoal[from] && e.Length + toGoal[e.To] <= limit);
                pairs++;
                choices += ways;
                if (ways >= 2) open++;
            }
        }

        arena.Quality["route_choices"] = pairs == 0 ? 0f : (float)choices / pairs;
        arena.Quality["route_choice_share"] = pairs == 0 ? 0f : (float)open / pairs;
    }
}
