using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>
        /// One road's drivable surface: its centreline path, and across every path point a row of
        /// columns at the given offsets, the outermost two being the skirts past the tarmac.
        /// Points, drape and held flags are stored row by row.
        /// </summary>
        public sealed class StreetSurface
        {
            public ArenaRoad Road;
            public List<Vector3> Path;
            public bool[] OnGround;
            /// <summary>Flat distance along the path at each row.</summary>
            public float[] Along;
            /// <summary>Offset of each column across the road, left to right.</summary>
            public float[] Offsets;
            public Vector3[] Points;
            public float[] Drape;
            public bool[] Held;
            /// <summary>How far each side of the tarmac reaches at each row.</summary>
            public float[] Left, Right;
            /// <summary>Whether the surface stops at a junction plate at its start or end, and
            /// whether that plate joins it end to end with another street.</summary>
            public bool PlateAtStart, PlateAtEnd, JoinAtStart, JoinAtEnd;
            /// <summary>The plates an end is held to, when a street is cut between two.</summary>
            public JunctionPlate AnchoredStart, AnchoredEnd;
            /// <summary>The flat level a raised street is laid at.</summary>
            public float Top;

            public int Columns => Offsets.Length;

            public Vector3 At(int section, int column) => Points[section * Columns + column];

            public float DrapeAt(int section, int column) => Drape[section * Columns + column];
        }
    }
}
