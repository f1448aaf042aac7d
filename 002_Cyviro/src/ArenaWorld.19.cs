using System.Collections.Generic;
using Breakables;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        private sealed partial class Scatter
        {
            /// <summary>True when no prop already placed stands within its own room plus this one's of the spot.</summary>
            internal bool Free(Vector3 at, float room)
            {
                // Cells are 8 units wide. The extra 4 on each side reaches neighbours whose own
                // room can stretch into this spot, so a stored prop with a larger radius isn't
                // missed.
                int firstX = Mathf.FloorToInt((at.x - room - 4f) / 8f);
                int lastX = Mathf.FloorToInt((at.x + room + 4f) / 8f);
                int firstZ = Mathf.FloorToInt((at.z - room - 4f) / 8f);
                int lastZ = Mathf.FloorToInt((at.z + room + 4f) / 8f);
                for (int x = firstX; x <= lastX; x++)
                {
                    for (int z = firstZ; z <= lastZ; z++)
                    {
                        // Empty cells hold no list and are skipped rather than created.
                        if (!occupied.TryGetValue((x, z), out List<(Vector3, float)> taken)) continue;
                        foreach ((Vector3 position, float radius) in taken)
                        {
                            float reach = room + radius;
                            // Distances are taken flat, ignoring height. Touching exactly at the
                            // sum of both rooms counts as free.
                            if (Flat(position - at).sqrMagnitude < reach * reach) return false;
                        }
                    }
                }
                return true;
            }

            internal float Roll()
            {
                return (float)random.NextDouble();
            }

            /// <summary>True when every earlier copy of the model is at least the given distance away.</summary>
            internal bool FarFrom(string model, Vector3 at, float distance)
            {
                // A model never placed before is far from everything.
                if (!lastOf.TryGetValue(model, out List<Vector3> placed)) return true;
                return placed.TrueForAll(p => Flat(p - at).magnitude >= distance);
            }

            internal bool Place(string model, Vector3 at, Vector3 facing, Kind? kind, float room, Cyviro.World.ArenaRoad road = null, int run = -1)
            {
                // The spot must keep 0.6 clear of the given road, must not be inside any road edge
                // (the -0.05 lets it sit just at the kerb), and must not crowd earlier props.
                if (grid.Near(at, road, 0.6f) || grid.Near(at, null, -0.05f) || !Free(at, room)) return false;
                // The spot is occupied before the copy is recorded, so a later copy of any model
                // sees it.
                Occupy(at, room);
                if (!lastOf.TryGetValue(model, out List<Vector3> placed))
                {
                    placed = new List<Vector3>();
                    lastOf[model] = placed;
                }
                placed.Add(at);
                spots.Add(new CityProp(model, at, facing, kind, run));
                return true;
            }

            /// <summary>Three bollards across a corner, set a little out along the facing.</summary>
            internal void Bollards(Vector3 corner, Vector3 facing)
            {
                // A perpendicular in the ground plane. For facing (0,0,1), side is (1,0,0).
                Vector3 side = new Vector3(facing.z, 0f, -facing.x);
                for (int i = -1; i <= 1; i++)
                    Place("Bollard", corner + side * (MansardIn * i) + facing * 0.3f, facing, Kind.Bollard, 0.3f);
            }

            internal bool InRoad(CityProp spot)
            {
                return InRoadway(arena, spot.Position, 0.3f);
            }
        }

        public enum BuildStage
        {
            Roads,
            Ground,
            Everything,
        }

        public enum City
        {
            Other,
            SanFrancisco,
            Paris,
            London,
            Istanbul,
        }

        public enum Era
        {
            City,
            Masonry,
            Postwar,
        }

        public enum Projection
        {
            None,
            Bay,
            Cikma,
            Balconies,
            Slabs,
        }

        public enum RoofStyle
        {
            Flat,
            Parapet,
            Hipped,
            Mansard,
        }
    }
}
