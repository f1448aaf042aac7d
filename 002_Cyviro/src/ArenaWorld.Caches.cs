using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        // What has been worked out for each arena, kept as long as the arena itself lives.
        private static readonly ConditionalWeakTable<ArenaData, List<StreetSurface>> Surfaces
            = new ConditionalWeakTable<ArenaData, List<StreetSurface>>();
        private static readonly ConditionalWeakTable<ArenaData, List<JunctionPlate>> Plates
            = new ConditionalWeakTable<ArenaData, List<JunctionPlate>>();
        private static readonly ConditionalWeakTable<ArenaData, Dictionary<(int, int), List<(Vector3 A, Vector3 B, float Half)>>> Roadways
            = new ConditionalWeakTable<ArenaData, Dictionary<(int, int), List<(Vector3 A, Vector3 B, float Half)>>>();
        /// <summary>The arenas whose ground has already been shaped to their streets.</summary>
        private static readonly ConditionalWeakTable<ArenaData, object> Banked = new ConditionalWeakTable<ArenaData, object>();
        private static readonly ConditionalWeakTable<ArenaData, Stacking> Stackings = new ConditionalWeakTable<ArenaData, Stacking>();
        private static readonly ConditionalWeakTable<ArenaData, List<bool[]>> Parties = new ConditionalWeakTable<ArenaData, List<bool[]>>();
        private static readonly ConditionalWeakTable<ArenaData, Era[]> EraTable = new ConditionalWeakTable<ArenaData, Era[]>();

        /// <summary>The seeds of buildings rebuilt in the landmark's limestone.</summary>
        private static readonly HashSet<int> Limestone = new HashSet<int>();

        // Where the named places stand.
        private static readonly GeoPoint ShibuyaSpot = new GeoPoint(35.6595, 139.7005);
        private static readonly GeoPoint TimesSquareSpot = new GeoPoint(40.7580, -73.9855);
        private static readonly GeoPoint GateSpot = new GeoPoint(52.51628, 13.37770);

        /// <summary>
        /// The gate's six walls between its five passages, across the gate from its middle: left
        /// and right edge, half the depth and the height up to the soffit over the passages. The
        /// middle passage is the widest.
        /// </summary>
        private static readonly (float Left, float Right, float HalfDeep, float Height)[] GateWalls =
        {
            (-16.75f, -14.65f, 5.5f, 13.4f), (-10.85f, -8.75f, 5.5f, 13.4f), (-4.95f, -2.85f, 5.5f, 13.4f),
            (2.85f, 4.95f, 5.5f, 13.4f), (8.75f, 10.85f, 5.5f, 13.4f), (14.65f, 16.75f, 5.5f, 13.4f),
        };

        /// <summary>A gatehouse: its width along the gate, height and depth.</summary>
        private static readonly Vector3 HouseSize = new Vector3(HouseTo - HouseFrom - 3f, 11f, 13f);

        /// <summary>The facade style of a look that names none.</summary>
        private static readonly FacadeStyle DefaultStyle = new FacadeStyle();
    }
}
