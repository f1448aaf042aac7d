using System;
using System.Collections.Generic;

namespace Cyviro.Core {
    /// <summary>The point on a road where the hordes cut a carrier off.
    /// MP: Deterministic.</summary>
    public static class Interception {
        /// <summary>Earliest waypoint index along the carrier's route that
        /// the hunters reach at least <paramref name="margin"/> seconds
        /// before the carrier, or -1 when there is none.
        /// <paramref name="hunterDistances"/> holds the hunters' road
        /// distance to every node of the graph. An index in
        /// <paramref name="taken"/> is skipped, and so are its
        /// neighbours.</summary>
        public static int FirstReachable(RoadGraph graph, IReadOnlyList<int> carrierRoute,
                                         float carrierSpeed, IReadOnlyList<float> hunterDistances,
                                         float hunterSpeed, float margin, ICollection<int> taken = null) {
            // NaN fails the > 0 test, so this throws on NaN, zero, negative or infinite speeds.
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            if (!(carrierSpeed > 0f) || !(hunterSpeed > 0f) || float.IsInfinity(carrierSpeed) || float.IsInfinity(hunterSpeed))
                throw new ArgumentOutOfRangeException(nameof(carrierSpeed));
            // The distance list must cover every node; a mismatch or missing input means no
            // interception rather than an error.
            if (carrierRoute == null || hunterDistances == null || hunterDistances.Count != graph.Nodes.Count)
                return -1;
            float elapsed = 0f;
            // Starts at 1: the route's first node is where the carrier already is, and elapsed is
            // the carrier's road length to node i.
            for (int i = 1; i < carrierRoute.Count; i++) {
                elapsed += Length(graph, carrierRoute[i - 1], carrierRoute[i]);
                // Skipping i-1, i and i+1 keeps a new cut-off at least two waypoints away from one
                // already taken.
                if (taken != null && (taken.Contains(i - 1) || taken.Contains(i) || taken.Contains(i + 1))) continue;
                float fromHunters = hunterDistances[carrierRoute[i]];
                // Hunters win a node when they arrive margin seconds early: 100 m at 20 m/s plus 1
                // s margin = 6 s beats a carrier taking 8 s. An unreachable node is infinite and
                // never wins.
                if (!float.IsInfinity(fromHunters) && fromHunters / hunterSpeed + margin <= elapsed / carrierSpeed)
                    return i;
            }
            return -1;
        }

        private static float Length(RoadGraph graph, int from, int to) {
            foreach (RoadEdge edge in graph.Outgoing(from))
                if (edge.To == to) return edge.Length;
            // Throws when two consecutive route nodes have no edge between them.
            throw new ArgumentException("Carrier route must follow graph edges.");
        }
    }
}
