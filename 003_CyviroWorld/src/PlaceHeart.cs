#nullable enable
using System.Collections.Generic;
using Cyviro.Core;

namespace Cyviro.World
{
    /// <summary>
    /// The heart of a few well-known arenas: the road node nearest the listed
    /// landmark coordinates.
    /// </summary>
    public static class PlaceHeart
    {
        /// <summary>
        /// Keys must match the arena name exactly, including the comma and city; any other name
        /// gets -1.
        /// </summary>
        private static readonly Dictionary<string, GeoPoint> Hearts = new Dictionary<string, GeoPoint>
            {
                ["Times Square, New York"] = new GeoPoint(40.758, -73.9855),
                ["Brandenburg Gate, Berlin"] = new GeoPoint(52.5163, 13.3777),
                ["Shibuya Crossing, Tokyo"] = new GeoPoint(35.6595, 139.7005)
            };

        /// <summary>The road node with outgoing edges nearest the arena's heart, or -1 if the arena has none listed.</summary>
        public static int Node(ArenaData arena)
            {
                if (arena?.Graph == null || arena.Graph.Nodes.Count == 0)
                    return -1;
                if (!Hearts.TryGetValue(arena.Name ?? "", out GeoPoint heart))
                    return -1;
                // The heart is projected with the arena's own origin and scale so it shares the
                // graph's X/Z space.
                Point2 point = new GeoProjection(arena.Origin, arena.WorldScale).ToLocal(heart);
                int nearest = -1;
                float bestD = float.MaxValue;
                for (int i = 0; i < arena.Graph.Nodes.Count; i++)
                    {
                        // Nodes with no outgoing edges are skipped so the start is always a node
                        // that can be left; if no node has edges the result is still -1.
                        if (arena.Graph.Outgoing(i).Count == 0)
                            continue;
                        float dx = arena.Graph.Nodes[i].X - point.X, dz = arena.Graph.Nodes[i].Z - point.Z;
                        // Squared distance keeps the same ordering as true distance without a
                        // square root; on a tie the lower index wins because only a strictly
                        // smaller d replaces it.
                        float d = dx * dx + dz * dz;
                        if (d < bestD) { bestD = d; nearest = i; }
                    }
                return nearest;
            }
    }
}
