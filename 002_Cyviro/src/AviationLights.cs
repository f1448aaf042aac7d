/*
 * Builds one combined mesh of small cubes on the roofs of the arena's tall buildings and attaches
 * it to this object. Build walks every building, skips infill and short ones, picks up to about
 * four spaced footprint points per building, pulls each toward the footprint centre and drops a
 * cube there. Each cube's vertices carry its building's blink phase in the first UV channel for
 * the material to read. OnDestroy releases the mesh that Build created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The aviation lights on the tall buildings: small cubes near the roof corners,
    /// each building with its own blink phase.
    /// </summary>
    public sealed class AviationLights : MonoBehaviour
    {
        /// <summary>
        /// Lights placed so far; it also caps Build at 4000 cubes.
        /// </summary>
        public int Count { get; private set; }
        private const float Size = 0.70f;
        private const float Inset = 0.70f;
        private UnityEngine.Mesh mesh;

        /// <summary>
        /// Skips walls (the infill between buildings) and anything shorter than minHeight from base
        /// to top. Stops adding lights once Count reaches 4000, so a later building may get fewer
        /// corners or none.
        /// </summary>
        public void Build(Cyviro.World.ArenaData arena, Material material, float minHeight)
        {
            var vertices = new List<Vector3>();
            var phases = new List<Vector2>();
            var triangles = new List<int>();
            // Fixed seed, so the same arena with the same building order gets the same phases
            // every run.
            var rng = new System.Random(911);
            foreach (Cyviro.World.ArenaBuilding building in arena.Buildings)
            {
                if (building.Top - building.Base < minHeight || building.Kind == Cyviro.World.BuildingKind.Infill)
                {
                    continue;
                }
                IReadOnlyList<Cyviro.World.Point2> foot = building.Footprint;
                // The centre is the mean of the footprint points, not the area centroid.
                float cx = 0f, cz = 0f;
                foreach (Cyviro.World.Point2 p in foot)
                {
                    cx += p.X;
                    cz += p.Z;
                }
                var centre = new Vector3(cx / foot.Count, building.Top, cz / foot.Count);
                // One phase per building, from 0 to 1, shared by all its cubes so a building's
                // lights blink together.
                float phase = (float)rng.NextDouble();
                // Spreads lights around the outline: 4 points give step 1 and all four corners, 8
                // points give step 2 and indices 0, 2, 4, 6, and 10 points give step 2 and five
                // lights.
                int step = Mathf.Max(1, foot.Count / 4);
                for (int i = 0; i < foot.Count && Count < 4000; i += step)
                {
                    var corner = new Vector3(foot[i].X, building.Top, foot[i].Z);
                    Vector3 pull = centre - corner;
                    pull.y = 0f;
                    // Moves the point inward on the flat by 0.70 or half its distance to the
                    // centre, whichever is less, so a narrow roof keeps the cube on it, then lifts
                    // it half a cube so the cube sits on the roof.
                    corner += pull.normalized * Mathf.Min(Inset, pull.magnitude * 0.5f) + Vector3.up * Size / 2f;
                    Cube(vertices, phases, triangles, corner, phase);
                    Count++;
                }
            }
            // With nothing placed, no mesh, filter or renderer is made.
            if (Count == 0)
            {
                return;
            }
            mesh = new UnityEngine.Mesh { name = "Aviation lights", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            // The shader reads each cube's phase from UV0.x.
            mesh.SetUVs(0, phases);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        private static void Cube(List<Vector3> vertices, List<Vector2> phases, List<int> triangles,
            Vector3 centre, float phase)
        {
            // The bits of i choose the corner: bit 0 for x, bit 1 for y, bit 2 for z, so vertex 0
            // is the lowest corner and vertex 7 the highest.
            int first = vertices.Count;
            for (int i = 0; i < 8; i++)
            {
                vertices.Add(centre + new Vector3((i & 1) == 0 ? -Size / 2f : Size / 2f,
                    (i & 2) == 0 ? -Size / 2f : Size / 2f, (i & 4) == 0 ? -Size / 2f : Size / 2f));
                phases.Add(new Vector2(phase, 0f));
            }
            // Six faces of four vertex indices each; each quad becomes the triangles (a, b, c) and
            // (a, c, d).
            int[] sides = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int side = 0; side < 24; side += 4)
            {
                triangles.Add(first + sides[side]);
                triangles.Add(first + sides[side + 1]);
                triangles.Add(first + sides[side + 2]);
                triangles.Add(first + sides[side]);
                triangles.Add(first + sides[side + 2]);
                triangles.Add(first + sides[side + 3]);
            }
        }

        /// <summary>
        /// The mesh was made at runtime and belongs to this component, so it is destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null)
            {
                Destroy(mesh);
            }
        }
    }
}
