/*
 * Turns placement spots into batched dressing props under this object. Each spot picks a prefab
 * from the look's dressing kit by its index and is placed by position and facing, with x scaled by
 * its width. The whole list goes to the prop batcher, and the meshes it returns are kept so they
 * are destroyed along with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    public sealed class BuildingDressing : MonoBehaviour
    {
        public int Count { get; private set; }

        readonly List<Mesh> meshes = new();

        public void Build(PrototypeArena arena, WorldLook look,
            IReadOnlyList<(Vector3 position, Vector3 forward, int which, float width)> spots)
        {
            GameObject[] kit = look.Dressing;
            Func<string, bool, Material> coloured = StreetFurniture.Palette(arena, look);
            List<(GameObject, Matrix4x4)> items = new();
            foreach ((Vector3 position, Vector3 forward, int which, float width) in spots)
            {
                // A spot whose index runs past the kit or lands on an empty slot is skipped, so
                // Count can end up lower than the number of spots.
                if (which >= kit.Length || kit[which] == null) { continue; }
                items.Add((kit[which],
                    Matrix4x4.TRS(position, Quaternion.LookRotation(forward, Vector3.up),
                        new Vector3(width, 1f, 1f))));
            }
            Count = items.Count;
            meshes.AddRange(PropBatches.Build(transform, items, name => coloured(name, true), null, false, "Dressing"));
            // Passing true to UploadMeshData drops the CPU copy of each batched mesh, so these
            // meshes can no longer be read back from script.
            foreach (Mesh mesh in meshes) { mesh.UploadMeshData(true); }
        }

        void OnDestroy()
        {
            foreach (Mesh mesh in meshes) { if (mesh != null) { Destroy(mesh); } }
        }
    }
}
