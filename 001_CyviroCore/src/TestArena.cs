using System;
using System.Collections.Generic;

namespace Cyviro.Core
{
    /// <summary>
    /// The Practice arena is a real street track rather than a bare square, so a solo driver can
    /// learn it: a square grid of junctions with a two-way road between every pair of neighbours.
    /// </summary>
    public static class TestArena
    {
        /// <summary>
        /// A <paramref name="side"/> × <paramref name="side"/> grid of junctions, centred on the
        /// origin, <paramref name="spacing"/> apart.
        /// </summary>
        public static RoadGraph Grid(int side = 5, float spacing = 45f)
        {
            // Bounds keep the grid between 4 and 256 junctions; a non-finite, zero or negative
            // spacing would make a degenerate track.
            if (side < 2 || side > 16 || !MatchRules.IsFinite(spacing) || spacing <= 0f)
                throw new ArgumentOutOfRangeException();

            var nodes = new List<RoadNode>();
            var edges = new List<RoadEdge>();
            // Half the grid's span, so junctions sit symmetric about the origin: side 5 and
            // spacing 45 give centre 90, so rows and columns run from -90 to 90.
            float centre = (side - 1) * spacing / 2f;

            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                    nodes.Add(new RoadNode(i * spacing - centre, j * spacing - centre, 0f, 0));

            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                {
                    // Row-major index, matching the order the nodes were added above; RoadEdge
                    // ends rely on this numbering.
                    int here = j * side + i;
                    // Right along the row, up the column — one of each direction at every block.
                    if (i + 1 < side)
                    {
                        // Each road is a pair of one-way edges, one per direction, so a two-way
                        // street is two entries.
                        edges.Add(new RoadEdge(here, here + 1, spacing));
                        edges.Add(new RoadEdge(here + 1, here, spacing));
                    }
                    if (j + 1 < side)
                    {
                        edges.Add(new RoadEdge(here, here + side, spacing));
                        edges.Add(new RoadEdge(here + side, here, spacing));
                    }
                }

            return new RoadGraph(nodes, edges);
        }
    }
}
