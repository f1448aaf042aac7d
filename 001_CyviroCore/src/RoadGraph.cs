/*
 * Holds a road network and answers route and distance queries over it with Dijkstra's search. The
 * constructor copies the nodes and edges, checks every edge and groups the edges by their start
 * node; FindRoute and Distances both run the private Search over those groups. Search reads only
 * edge lengths, never node positions. Its working arrays and heap are kept per thread and reused
 * between calls, so one search on a thread overwrites the buffers of the one before.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyviro.Core
{
    public readonly struct RoadNode
    {
        // X and Z are the map's own axes, metres.
        public readonly float X;
        public readonly float Height;
        public readonly float Z;
        public readonly int Layer;

        /// <summary>
        /// Only coordinates that pass MatchRules.IsFinite are accepted; Layer is stored as given.
        /// </summary>
        public RoadNode(float x, float z, float height = 0f, int layer = 0)
        {
            if (!MatchRules.IsFinite(x) || !MatchRules.IsFinite(z) || !MatchRules.IsFinite(height))
            {
                throw new ArgumentOutOfRangeException(nameof(x));
            }
            X = x;
            Z = z;
            Height = height;
            Layer = layer;
        }
    }

    // One directed stretch of road. A two-way road is two of these.
    public readonly struct RoadEdge
    {
        public readonly int From;
        public readonly int To;
        public readonly float Length;

        /// <summary>
        /// Only the length is checked here; whether From and To are real nodes is checked by
        /// RoadGraph.
        /// </summary>
        public RoadEdge(int from, int to, float length)
        {
            if (!MatchRules.IsFinite(length) || length <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            From = from;
            To = to;
            Length = length;
        }
    }

    // A road network of nodes and directed edges, with shortest routes and
    // distances found by Dijkstra's search.
    public sealed class RoadGraph
    {
        // The scratch the search reuses is kept per thread.
        [ThreadStatic]
        private static int[] scratchPrevious;
        /// <summary>
        /// A thread-static field starts null on every thread and is never set by an initializer
        /// there, so Scratch and Search create each buffer on first use; searches on different
        /// threads never share buffers.
        /// </summary>
        [ThreadStatic]
        private static float[] scratchCost;
        [ThreadStatic]
        private static bool[] scratchSettled;
        [ThreadStatic]
        private static List<(float Cost, int Node)> scratchHeap;

        public ReadOnlyCollection<RoadNode> Nodes { get; }
        public ReadOnlyCollection<RoadEdge> Edges { get; }
        /// <summary>
        /// Indexed by node: each list holds the edges that start at that node, built once in the
        /// constructor.
        /// </summary>
        private readonly List<RoadEdge>[] outgoing;

        public RoadGraph(IEnumerable<RoadNode> nodes, IEnumerable<RoadEdge> edges)
        {
            if (nodes == null || edges == null)
            {
                throw new ArgumentNullException();
            }
            // Copying the inputs means later changes to the caller's collections do not reach the
            // graph.
            Nodes = new List<RoadNode>(nodes).AsReadOnly();
            Edges = new List<RoadEdge>(edges).AsReadOnly();
            if (Nodes.Count < 1)
            {
                throw new ArgumentException("A graph requires nodes.", nameof(nodes));
            }
            outgoing = new List<RoadEdge>[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++)
            {
                outgoing[i] = new List<RoadEdge>();
            }

            var seen = new HashSet<(int, int)>();
            foreach (RoadEdge edge in Edges)
            {
                CheckNode(edge.From);
                CheckNode(edge.To);
                // A default(RoadEdge) bypasses the constructor and has length 0, so the length is
                // checked again here. Self-loops and a second edge with the same From and To are
                // rejected, while the reverse direction counts as a different edge.
                if (edge.From == edge.To || !MatchRules.IsFinite(edge.Length) || edge.Length <= 0f
                    || !seen.Add((edge.From, edge.To)))
                {
                    throw new ArgumentException("Invalid or duplicate edge.", nameof(edges));
                }
                outgoing[edge.From].Add(edge);
            }
        }

        public IReadOnlyList<RoadEdge> Outgoing(int node)
        {
            CheckNode(node);
            return outgoing[node];
        }

        /// <summary>
        /// Returns the nodes from `from` to `to`, both included. When from equals to, the route is
        /// that single node with distance 0. When `to` cannot be reached, the route is empty and
        /// distance is positive infinity. `from` is checked inside Search.
        /// </summary>
        public int[] FindRoute(int from, int to, out float distance)
        {
            CheckNode(to);
            int[] previous = Scratch(ref scratchPrevious, Nodes.Count);
            float[] cost = Search(from, to, previous, Scratch(ref scratchCost, Nodes.Count));
            distance = cost[to];
            if (float.IsPositiveInfinity(distance))
            {
                return Array.Empty<int>();
            }
            var list = new List<int>();
            // Search leaves `from` with a previous of -1, so this walk back from `to` ends there;
            // the nodes come out in reverse order.
            for (int node = to; node >= 0; node = previous[node])
            {
                list.Add(node);
            }
            list.Reverse();
            return list.ToArray();
        }

        public float[] Distances(int from, float limit = float.PositiveInfinity)
        {
            // The cost array is new on every call because it is returned; a scratch array would be
            // overwritten by the next search on this thread.
            return Search(from, -1, Scratch(ref scratchPrevious, Nodes.Count), new float[Nodes.Count], limit);
        }

        public bool IsStronglyConnected()
        {
            var incoming = new List<int>[Nodes.Count];
            for (int i = 0; i < Nodes.Count; i++)
            {
                incoming[i] = new List<int>();
            }
            foreach (RoadEdge edge in Edges)
            {
                incoming[edge.To].Add(edge.From);
            }
            // Node 0 reaching every node along the edges, and every node reaching node 0 (node 0
            // reaching all along the reversed edges), together mean every node can reach every
            // other.
            return Reaches(i => outgoing[i].ConvertAll(edge => edge.To)) && Reaches(i => incoming[i]);
        }

        private bool Reaches(Func<int, List<int>> neighbours)
        {
            var seen = new bool[Nodes.Count];
            var stack = new Stack<int>();
            stack.Push(0);
            seen[0] = true;
            int count = 1;
            while (stack.Count > 0)
            {
                foreach (int next in neighbours(stack.Pop()))
                {
                    if (seen[next])
                    {
                        continue;
                    }
                    seen[next] = true;
                    count++;
                    stack.Push(next);
                }
            }
            return count == Nodes.Count;
        }

        // Dijkstra's search from one node, stopping at stopAt when it is
        // settled, or once distances pass the limit. With a limit, nodes not
        // settled are reported as unreachable.
        private float[] Search(int from, int stopAt, int[] previous, float[] cost,
            float limit = float.PositiveInfinity)
        {
            CheckNode(from);
            int count = Nodes.Count;
            bool[] settled = Scratch(ref scratchSettled, count);
            for (int i = 0; i < count; i++)
            {
                cost[i] = float.PositiveInfinity;
                previous[i] = -1;
                settled[i] = false;
            }
            cost[from] = 0f;

            var heap = scratchHeap ?? (scratchHeap = new List<(float, int)>());
            heap.Clear();
            Push(heap, (0f, from));
            while (heap.Count > 0)
            {
                var (distance, node) = Pop(heap);
                // The heap may hold several entries for one node; only the one whose distance
                // matches the current cost counts. Example: with 0→1 of 5, 0→2 of 2 and 2→1 of 2,
                // node 1 is pushed at 5 and then at 4; (4,1) settles it and (5,1) is skipped.
                if (settled[node] || distance > cost[node])
                {
                    continue;
                }
                // The stop node is left unsettled, but its cost is already final because it came
                // off the heap with the smallest distance. On the limit, costs for nodes not yet
                // settled are still filled in and are cleared below.
                if (node == stopAt || distance > limit)
                {
                    break;
                }
                settled[node] = true;
                foreach (RoadEdge edge in outgoing[node])
                {
                    float candidate = cost[node] + edge.Length;
                    if (candidate >= cost[edge.To])
                    {
                        continue;
                    }
                    cost[edge.To] = candidate;
                    previous[edge.To] = node;
                    Push(heap, (candidate, edge.To));
                }
            }

            // Without a limit, every reachable node is settled before the heap empties, so no
            // clearing is needed.
            if (!float.IsPositiveInfinity(limit))
            {
                for (int i = 0; i < count; i++)
                {
                    if (!settled[i])
                    {
                        cost[i] = float.PositiveInfinity;
                    }
                }
            }
            return cost;
        }

        // Scratch only grows; every caller fills the arrays it reads, so
        // whatever an earlier, larger graph left behind is never seen.
        private static T[] Scratch<T>(ref T[] kept, int size)
        {
            // Only a larger graph makes a new array; a smaller one reuses the longer array and
            // reads just its first `size` entries.
            return kept != null && kept.Length >= size ? kept : kept = new T[size];
        }

        // A binary heap ordered by distance, then by node, so equal distances
        // come out in the same order on every run.
        private static bool Before((float, int) a, (float, int) b)
        {
            return a.Item1 < b.Item1 || a.Item1 == b.Item1 && a.Item2 < b.Item2;
        }

        private static void Push(List<(float Cost, int Node)> heap, (float Cost, int Node) item)
        {
            heap.Add(item);
            int i = heap.Count - 1;
            while (i > 0)
            {
                // In the array layout, the children of i sit at 2i+1 and 2i+2, so for i of 5 or 6
                // the parent is 2.
                int parent = (i - 1) / 2;
                if (!Before(heap[i], heap[parent]))
                {
                    break;
                }
                (heap[i], heap[parent]) = (heap[parent], heap[i]);
                i = parent;
            }
        }

        private static (float Cost, int Node) Pop(List<(float Cost, int Node)> heap)
        {
            var first = heap[0];
            // The last entry takes the root's place and then sinks past any child that Before
            // ranks ahead of it, until neither child does.
            heap[0] = heap[heap.Count - 1];
            heap.RemoveAt(heap.Count - 1);
            int i = 0;
            while (true)
            {
                int child = i * 2 + 1;
                int other = child + 1;
                int best = i;
                if (child < heap.Count && Before(heap[child], heap[best]))
                {
                    best = child;
                }
                if (other < heap.Count && Before(heap[other], heap[best]))
                {
                    best = other;
                }
                if (best == i)
                {
                    break;
                }
                (heap[i], heap[best]) = (heap[best], heap[i]);
                i = best;
            }
            return first;
        }

        private void CheckNode(int id)
        {
            if (id < 0 || id >= Nodes.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(id));
            }
        }
    }
}
