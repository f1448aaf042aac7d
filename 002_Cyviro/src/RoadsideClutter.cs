using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro {
    // Solid roadside clutter - traffic cones, water barriers and billboard
    // props - placed at the spots it is given. When the arena tracks
    // breakables, every prop is registered as one.
    //
    // Per prop type the prefab mesh is batched across all its instances.
    // The billboard's board face gets a shared marked poster material, and
    // every other face keeps the street palette.
    public sealed class RoadsideClutter : MonoBehaviour {
        const string Cone      = "TrafficCone";
        const string Barrier   = "WaterBarrier";
        const string Billboard = "RoadBillboard";

        // The material name of a billboard's board face.
        const string BoardFace = "L_ffa31f";

        // How many clutter instances were placed.
        public int Count { get; private set; }

        // Every mesh built here, so their buffers are freed with the clutter.
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Only meshes built here are destroyed; the prefab assets and shared meshes they came from
        /// are left alone.
        /// </summary>
        void OnDestroy() {
            foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
        }

        public void Build(PrototypeArena arena, WorldLook look,
                          IReadOnlyList<(Vector3 at, Vector3 facing, Breakables.Kind kind)> spots) {
            // Every face except the board face is styled through this palette lookup, so the props
            // match the street furniture.
            var coloured = StreetFurniture.Palette(arena, look);
            Material marked = arena.MarkedMaterial(new Color(1f, 0.64f, 0.12f),
                                                   look.CarLightGlow * 0.9f,
                                                   new Vector4(0.5f, 0.5f, 0.45f, 0.22f));
            // The poster is one deliberate custom face, so it stays outside
            // the palette.
            Func<string, Material> styled = name => name == BoardFace
                ? marked : coloured(name, true);

            // A prefab that fails to load stays in the table as null, and its spots are skipped
            // below instead of throwing.
            var prefabs = new Dictionary<Breakables.Kind, GameObject> {
                { Breakables.Kind.Cone,      Resources.Load<GameObject>($"CityProps/{Cone}")      },
                { Breakables.Kind.Barrier,   Resources.Load<GameObject>($"CityProps/{Barrier}")   },
                { Breakables.Kind.Billboard, Resources.Load<GameObject>($"CityProps/{Billboard}") },
            };
            // The instance matrices are gathered per prop type first so the
            // whole type batches together.
            var placed = new Dictionary<Breakables.Kind, List<Matrix4x4>>();
            foreach ((Vector3 at, Vector3 facing, Breakables.Kind kind) in spots) {
                // Spots of a kind with no prefab entry, or whose prefab failed to load, are
                // dropped and not counted.
                if (!prefabs.TryGetValue(kind, out GameObject prefab) || prefab == null) continue;
                // Seat the prop on the ground below its spot; a spot with
                // no ground is skipped.
                if (!PropBatches.Ground(at, out Vector3 ground)) continue;
                if (!placed.TryGetValue(kind, out var list))
                    placed[kind] = list = new List<Matrix4x4>();
                list.Add(Matrix4x4.TRS(ground,
                    Quaternion.LookRotation(facing, Vector3.up), Vector3.one));
                // Count only grows for spots that were seated on the ground, so it can be lower
                // than the number of spots given.
                Count++;
            }
            // Only kinds with at least one seated instance reach here, so no batch is built for an
            // empty list.
            foreach (var entry in placed) {
                GameObject prefab = prefabs[entry.Key];
                // Only when the arena tracks breakables are the
                // per-instance mesh ranges collected.
                var seats = arena.Breakables != null
                    ? new List<(Mesh, int, int)>[entry.Value.Count] : null;
                // When seats is not null, each of its slots is filled with the mesh ranges of one
                // instance, in the same order as the matrices.
                var builds = PropBatches.Build(transform, prefab, entry.Value, styled,
                    seats, false);
                // The batch meshes are owned here from now on, so OnDestroy can free them.
                meshes.AddRange(builds);
                // Instance i is registered with matrix i and seats[i], so the two lists must keep
                // the same order.
                if (seats != null)
                    for (int i = 0; i < entry.Value.Count; i++)
                        arena.Breakables.Add(entry.Key, entry.Value[i], prefab, styled, seats[i]);
            }
        }

    }
}
