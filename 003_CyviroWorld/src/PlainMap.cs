using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;

namespace Cyviro.World;

/// <summary>
/// Simplifies a finished arena's road network. Underpasses are brought up to
/// the ground, dangling road ends and small isolated clusters are pruned, and
/// the road graph is rebuilt over what remains.
/// </summary>
public static class PlainMap
{
    private const double LevelReach = 30d;
    private const double EdgeNear = 15d;
    private const double EdgeShort = 30d;
    private const double LoneMost = 120d;
    private const double RampReach = 60d;

    /// <summary>Whether the pass runs.</summary>
    public static bool On = true;

    /// <summary>What the pass changed on the last load.</summary>
    public static (int sites, int pruned, int dropped, double sentence) Last { get; private set; }

    /// <summary>The tenth-unit grid key that identifies a point.</summary>
    private static (long, long) Key(double x, double z) =>
        ((long)Math.Round(x * 10), (long)Math.Round(z * 10));

    /// <summary>Flat length of a point list between two indices.</summary>
    internal static double jd(List<Point3> points, int from, int to)
    {
        double total = 0;
        for (int q = from; q < to; q++) total += RoadNetwork.Flat(points[q], points[q + 1]);
        return total;
    }

    /// <summary>
    /// Runs the surfacing pass before pruning, so pruning measures and trims roads at their final
    /// heights. Does nothing when switched off, on a null arena or on an arena with no roads, and
    /// Last then keeps its earlier value.
    /// </summary>
    public static void Apply(ArenaData arena)
    {
        if (!On || arena == null || arena.Roads.Count == 0) return;
        int sites = Surface(arena);
        var (pruned, dropped, sentence) = Prune(arena);
        Last = (sites, pruned, dropped, sentence);
    }

    /// <summary>
    /// Brings underpasses up to the ground. Tunnel points, and ground points
    /// lying near a portal, take the terrain height; tunnel segments become
    /// surface. Returns the number of underpasses raised.
    /// </summary>
    static int Surface(ArenaData arena)
    {
        // An underpass is a road below ground or one carrying a tunnel segment.
        static bool Under(ArenaRoad road) =>
            road.Layer < 0 || road.Segments.Contains(RoadStructure.Tunnel);
        // A point counts as tunnel when either segment beside it is a tunnel. On a below-ground
        // road every point counts.
        static bool Tunnel(ArenaRoad road, int q) =>
            road.Layer < 0 || q > 0 && road.Segments[q - 1] == RoadStructure.Tunnel
                || q < road.Points.Count - 1 && road.Segments[q] == RoadStructure.Tunnel;

        if (!arena.Roads.Any(Under)) return 0;
        var portals = new List<Point3>();
        foreach (var road in arena.Roads)
            if (Under(road))
                for (int q = 0; q < road.Points.Count; q++)
                {
                    bool arrives = q > 0 && (road.Layer < 0 || road.Segments[q - 1] == RoadStructure.Tunnel);
                    bool leaves = q < road.Points.Count - 1 && (road.Layer < 0 || road.Segments[q] == RoadStructure.Tunnel);
                    // A portal is a point where tunnel meets non-tunnel. It is also either end of
                    // a below-ground road, since such a road surfaces at both ends.
                    if (arrives != leaves || road.Layer < 0 && (q == 0 || q == road.Points.Count - 1))
                        portals.Add(road.Points[q]);
                }
        // Ground points away from any portal; the height sample is inverse
        // distance over the nearby ones.
        var ground = new List<Point3>();
        // Compares squared distance against 3600, so "near" means within 60 units of a portal
        // (RampReach).
        bool Near(float x, float z) => portals.Exists(p => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) < 3600);
        float SampleTerrain(float x, float z, float fallback)
        {
            // Real terrain wins when present. Otherwise the height comes from surface road points
            // within 30 units, weighted by one over squared distance. The 0.01 floor keeps a point
            // lying exactly on a sample from dividing by zero.
            if (arena.Terrain != null) return arena.Terrain.Sample(x, z);
            double sum = 0, weight = 0;
            foreach (var p in ground)
            {
                double dx = p.X - x, dz = p.Z - z, d2 = dx * dx + dz * dz;
                if (d2 > 30.0 * 30.0) continue;
                double w = 1.0 / Math.Max(d2, 0.01);
                sum += w * p.Y; weight += w;
            }
            // With no ground point within reach, the original height is kept.
            return weight > 0 ? (float)(sum / weight) : fallback;
        }
        // Nodes below ground, and ground nodes near a portal, are resampled and put on layer 0.
        // All other nodes are returned unchanged.
        RoadNode SampleNode(RoadNode node) =>
            node.Layer >= 0 && !(node.Layer == 0 && Near(node.X, node.Z))
                ? node : new RoadNode(node.X, node.Z, SampleTerrain(node.X, node.Z, node.Height), 0);

        // Ground samples are collected before any road is rewritten. This keeps them at their
        // original heights whatever order the roads come in.
        foreach (var road in arena.Roads)
            if (road.Layer == 0)
                for (int q = 0; q < road.Points.Count; q++)
                    if (!Tunnel(road, q) && !Near(road.Points[q].X, road.Points[q].Z))
                        ground.Add(road.Points[q]);
        // Underpasses and ground roads touching a portal are resampled and
        // rebuilt with their tunnel segments turned to surface.
        int zeroed = 0;
        for (int at = 0; at < arena.Roads.Count; at++)
        {
            var road = arena.Roads[at];
            bool underpass = Under(road);
            // Elevated roads are left alone. Only underpasses and layer-0 roads can change here.
            if (!underpass && road.Layer != 0) continue;
            var points = new List<Point3>(road.Points);
            var segments = new List<RoadStructure>(road.Segments);
            bool moved = false;
            for (int q = 0; q < points.Count; q++)
                if (underpass && Tunnel(road, q) || road.Layer == 0 && Near(points[q].X, points[q].Z))
                {
                    points[q] = new Point3(points[q].X, SampleTerrain(points[q].X, points[q].Z, points[q].Y), points[q].Z);
                    moved = true;
                }
            if (underpass || moved)
            {
                var surface = segments.Select(s => s == RoadStructure.Tunnel ? RoadStructure.Surface : s).ToList();
                // The road is replaced, not edited in place, because its points and segments are
                // new lists. A negative layer is raised to 0.
                arena.Roads[at] = new ArenaRoad(road.Kind, road.Name, road.Layer < 0 ? 0 : road.Layer, road.Width,
                    points, surface, road.OneWay, road.Lanes, road.Surface);
                if (underpass) zeroed++;
            }
        }
        // The graph keeps its edges and node order, so node indices held elsewhere stay valid.
        if (arena.Graph != null)
            arena.Graph = new RoadGraph(arena.Graph.Nodes.Select(SampleNode).ToList(), arena.Graph.Edges);
        return zeroed;
    }

    /// <summary>
    /// Trims dangling road ends back to their first junction, drops roads
    /// left without one and clusters too short overall, then rebuilds the
    /// graph. Returns the roads removed, the roads trimmed and the length
    /// taken away.
    /// </summary>
    static (int pruned, int dropped, double sentence) Prune(ArenaData arena)
    {
        var roads = arena.Roads.Select(road => new List<Point3>(road.Points)).ToList();
        var masks = arena.Roads.Select(road => new List<RoadStructure>(road.Segments)).ToList();
        // Records every point key present before pruning. PruneGraph uses this to tell nodes that
        // lost their road from nodes that never had one.
        var before = new HashSet<(long, long)>(roads.SelectMany(points => points.Select(p => Key(p.X, p.Z))));
        var uses = new Dictionary<(long, long), int>();
        void Count(int r, int sign)
        {
            foreach (var key in roads[r].Select(p => Key(p.X, p.Z)).Distinct())
                uses[key] = uses.TryGetValue(key, out int previous) ? previous + sign : sign;
        }
        for (int r = 0; r < roads.Count; r++) Count(r, 1);
        // A key is a junction only when two or more live roads touch it.
        bool Shared((long, long) key) => uses.TryGetValue(key, out int v) && v > 1;
        bool Near(Point3 p) =>
            p.X - arena.MinX < EdgeNear || arena.MaxX - p.X < EdgeNear
            || p.Z - arena.MinZ < EdgeNear || arena.MaxZ - p.Z < EdgeNear;
        double Sum(int r) => jd(roads[r], 0, roads[r].Count - 1);
        var edited = new HashSet<int>();

        // The pass runs to a fixed point, since each removal can strand the
        // other end of a neighbouring road.
        var dead = new bool[roads.Count];
        bool moved = true;
        while (moved)
        {
            moved = false;
            for (int r = 0; r < roads.Count; r++)
            {
                if (dead[r]) continue;
                var k = Key(roads[r][0].X, roads[r][0].Z);
                var kk = Key(roads[r][roads[r].Count - 1].X, roads[r][roads[r].Count - 1].Z);
                // A road whose ends share a key is left to the cluster step.
                if (k == kk) continue;               // a loop has no stranded end
                foreach (bool front in new[] { true, false })
                {
                    var p = front ? roads[r][0] : roads[r][roads[r].Count - 1];
                    if (Shared(Key(p.X, p.Z))) continue;
                    int at = -1;
                    // Searches from the free end inward for the first shared point. If none is
                    // found, the whole road dangles.
                    for (int q = 1; q < roads[r].Count; q++)        // first junction
                    {
                        int i = front ? q : roads[r].Count - 1 - q;
                        if (Shared(Key(roads[r][i].X, roads[r][i].Z))) { at = i; break; }
                    }
                    double len = at < 0 ? jd(roads[r], 0, roads[r].Count - 1)
                        : front ? jd(roads[r], 0, at) : jd(roads[r], at, roads[r].Count - 1);
                    // A long end leaving through the arena edge is kept.
                    if (Near(p) && len >= 30) continue;
                    // Counts are withdrawn before the cut and re-added after it, so the road's
                    // uses always match its current points.
                    Count(r, -1);
                    // Removes the whole road when it has no junction or when fewer than two points
                    // would remain. The break skips the other end, since the road is now gone.
                    if (at < 0 || (front ? roads[r].Count - at : at + 1) < 2) { dead[r] = true; moved = true; break; }
                    if (front) { roads[r].RemoveRange(0, at); masks[r].RemoveRange(0, at); }
                    else { roads[r].RemoveRange(at + 1, roads[r].Count - at - 1); masks[r].RemoveRange(at, masks[r].Count - at); }
                    Count(r, 1);
                    edited.Add(r); moved = true;
                }
            }
        }

        // Roads sharing a point form a cluster; a cluster whose total length
        // stays under LoneMost is dropped whole.
        var at2 = new Dictionary<(long, long), List<int>>();
        for (int r = 0; r < roads.Count; r++)
            if (!dead[r])
                foreach (var key in roads[r].Select(p => Key(p.X, p.Z)).Distinct())
                {
                    // Maps each key to the live roads touching it. This is used for a
                    // breadth-first walk over clusters.
                    if (!at2.TryGetValue(key, out var list)) at2[key] = list = new List<int>();
                    list.Add(r);
                }
        var seen = new bool[roads.Count];
        for (int r0 = 0; r0 < roads.Count; r0++)
        {
            if (dead[r0] || seen[r0]) continue;
            var part = new List<int> { r0 };
            seen[r0] = true;
            for (int at3 = 0; at3 < part.Count; at3++)
                foreach (var p in roads[part[at3]])
                    foreach (int next in at2[Key(p.X, p.Z)])
                        if (!seen[next])
                        {
                            seen[next] = true;
                            part.Add(next);
                        }
            // Measures length on the trimmed roads. For example, two roads of 50 and 60 units (110
            // total) are both dropped, since 110 is under 120.
            if (part.Sum(Sum) < LoneMost) foreach (int r in part) dead[r] = true;
        }
        double sentence = 0;
        for (int r = 0; r < roads.Count; r++)
            sentence += jd(new List<Point3>(arena.Roads[r].Points), 0, arena.Roads[r].Points.Count - 1) - (dead[r] ? 0.0 : Sum(r));
        int removed = dead.Count(d => d);
        // When nothing changed, the roads and graph are left untouched.
        if (removed == 0 && edited.Count == 0) return (0, 0, 0.0);
        var survived = new List<ArenaRoad>();
        for (int r = 0; r < roads.Count; r++)
        {
            if (dead[r]) continue;
            var road = arena.Roads[r];
            if (edited.Contains(r))
            {
                // Only trimmed roads are reshaped. The others keep their original objects.
                road.Reshape(roads[r], masks[r]);
            }
            survived.Add(road);
        }
        arena.Roads.Clear(); arena.Roads.AddRange(survived);
        if (arena.Graph != null) PruneGraph(arena, before, new HashSet<(long, long)>(survived.SelectMany(road => road.Points.Select(p => Key(p.X, p.Z)))));
        return (removed, edited.Count, sentence);
    }

    /// <summary>
    /// Keeps the nodes that still lie on a surviving road, or never lay on
    /// one, then only the largest strongly connected part of them, renumbered.
    /// The arena's node markers are remapped onto the result.
    /// </summary>
    static void PruneGraph(ArenaData arena, HashSet<(long, long)> before, HashSet<(long, long)> on)
    {
        // A node that never lay on a road point is kept, so off-road nodes survive pruning.
        bool Retained(RoadNode node) =>
            !before.Contains(Key(node.X, node.Z)) || on.Contains(Key(node.X, node.Z));

        var nodes = arena.Graph.Nodes;
        var keep = nodes.Select(Retained).ToArray();
        var edges = arena.Graph.Edges
            .Where(e => keep[e.From] && keep[e.To]).ToList();
        // Only the largest strongly connected part remains, so every kept node can reach every
        // other one along the directed edges.
        var core = LargestStrongPart(nodes.Count, edges, keep);
        var index = new int[nodes.Count]; var left = new List<RoadNode>();
        for (int n = 0; n < nodes.Count; n++) { index[n] = core[n] ? left.Count : -1; if (core[n]) left.Add(nodes[n]); }
        arena.Graph = new RoadGraph(left,
            edges.Where(e => core[e.From] && core[e.To])
                .Select(e => new RoadEdge(index[e.From], index[e.To], e.Length)).ToList());
        arena.SpawnNodes = Remap(arena.SpawnNodes);
        // Objective markers whose node is gone are dropped rather than moved.
        arena.ObjectiveNodes = arena.ObjectiveNodes.Where(i => i >= 0 && i < index.Length && index[i] >= 0).Select(i => index[i]).ToArray();
        arena.DropNodes = Remap(arena.DropNodes);

        // Maps a marker list onto the rebuilt graph. A marker whose node is
        // gone moves to the nearest surviving node no other marker holds.
        int[] Remap(int[] list)
        {
            var map = new List<int>();
            foreach (int old in list)
            {
                if (old < 0 || old >= index.Length) continue;
                // Duplicate markers that land on the same node collapse to one.
                if (index[old] >= 0) { if (!map.Contains(index[old])) map.Add(index[old]); continue; }
                int nearest = -1; double best = double.MaxValue;
                for (int n = 0; n < left.Count; n++)
                {
                    // A candidate is skipped when another marker in the list already sits on it
                    // after remapping. This stops a moved marker from taking a node held by a
                    // later survivor.
                    if (map.Contains(n) || list.Any(i => i >= 0 && i < index.Length && index[i] == n)) continue;
                    double dx = left[n].X - nodes[old].X, dz = left[n].Z - nodes[old].Z, d = dx * dx + dz * dz;
                    if (d < best) { nearest = n; best = d; }
                }
                if (nearest >= 0) map.Add(nearest);
            }
            return map.ToArray();
        }
    }

    /// <summary>
    /// Marks the nodes of the largest strongly connected part among the kept
    /// nodes.
    /// </summary>
    static bool[] LargestStrongPart(int count, List<RoadEdge> edges, bool[] keep)
    {
        var forward = new List<int>[count]; var reverse = new List<int>[count];
        for (int n = 0; n < count; n++) { forward[n] = new List<int>(); reverse[n] = new List<int>(); }
        foreach (var e in edges) { forward[e.From].Add(e.To); reverse[e.To].Add(e.From); }
        // First pass of Kosaraju's method. An iterative depth-first search records nodes in
        // finishing order, which avoids recursion depth limits on large graphs.
        var order = new List<int>(); var seen = new bool[count];
        for (int s = 0; s < count; s++)
        {
            if (seen[s] || !keep[s]) continue;
            var stack = new Stack<(int node, int next)>();
            stack.Push((s, 0)); seen[s] = true;
            while (stack.Count > 0)
            {
                var (n, next) = stack.Pop();
                if (next < forward[n].Count)
                {
                    stack.Push((n, next + 1));
                    int to = forward[n][next];
                    if (!seen[to])
                    {
                        seen[to] = true;
                        stack.Push((to, 0));
                    }
                }
                else order.Add(n);
            }
        }
        var part = new int[count];
        for (int n = 0; n < count; n++) part[n] = -1;
        var sizes = new List<int>();
        // Second pass. Walking the reverse graph in decreasing finish order labels one strongly
        // connected part per start.
        for (int o = order.Count - 1; o >= 0; o--)
        {
            int r = order[o];
            if (part[r] >= 0) continue;
            int label = sizes.Count, size = 0;
            var stack = new Stack<int>(); stack.Push(r); part[r] = label;
            while (stack.Count > 0)
            {
                int n = stack.Pop(); size++;
                foreach (int p in reverse[n])
                    if (part[p] < 0 && keep[p])
                    {
                        part[p] = label;
                        stack.Push(p);
                    }
            }
            sizes.Add(size);
        }
        // Ties go to the part found first. With no kept nodes, nothing is marked.
        int largest = sizes.Count == 0 ? -1 : sizes.IndexOf(sizes.Max());
        return part.Select(p => p == largest && largest >= 0).ToArray();
    }
}
