/*
 * Places tree models on given spots and draws them in batches. Each spot is dropped to the ground,
 * skipped if low by the water, and given a model, size and yaw from its hash. It is then turned
 * until its canopy clears nearby colliders. Matrices are gathered per model, then PropBatches
 * builds the meshes with materials from MaterialsOf; when the arena tracks breakables, every tree
 * is also registered there. On seaside arenas a grove model goes first but gives way beside
 * streets.
 */
using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;
using Mesh = UnityEngine.Mesh;

namespace Cyviro
{
    /// <summary>
    /// Trees placed on the given spots, batched per model and registered as breakables.
    /// </summary>
    public sealed class Trees : MonoBehaviour
    {
        /// <summary>
        /// Meshes returned by PropBatches.Build, freed in OnDestroy.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Spots that passed the ground and water checks and were given a matrix.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>How much larger a tree stands in Berlin.</summary>
        const float BerlinCrowns = 1.5f;

        /// <summary>How much larger the trees stand where the grove model is in use.</summary>
        const float GroveCrowns = 1.15f;

        /// <summary>Below this share a spot takes the grove model; past it, one of the others.</summary>
        const float GroveRound = 0.85f;
        /// <summary>How far a grove trunk looks for a street beside it, metres.</summary>
        const float GroveReach = 4.5f;

        /// <summary>How much of its own colour a bark variant keeps against the main bark.</summary>
        const float MottleShare = 0.3f;

        public void Build(PrototypeArena arena, WorldLook look, IReadOnlyList<(Vector3 position, float hash)> spots)
        {
            var bark = arena.SharedMaterial(new Color(0.06f, 0.045f, 0.035f));
            var leaves = look.Foliage != null ? look.Foliage : arena.SharedMaterial(new Color(0.08f, 0.16f, 0.06f));
            var models = look.Trees;
            if (models.Length == 0)
            {
                return;
            }
            // Seaside arenas put the grove model first among the trees.
            var grove = Sea.In(arena.Arena) && models.Length > 0 && Resources.Load<GameObject>("CityProps/TreeGrove") != null;
            if (grove)
            {
                models = new GameObject[look.Trees.Length + 1];
                models[0] = Resources.Load<GameObject>("CityProps/TreeGrove");
                look.Trees.CopyTo(models, 1);
            }
            // One list of instance matrices per model, indexed like models.
            var batches = new List<Matrix4x4>[models.Length];
            for (var i = 0; i < models.Length; i++)
            {
                batches[i] = new List<Matrix4x4>();
            }
            // Each model's canopy offset, to turn a tree until its canopy hits nothing.
            var leans = System.Array.ConvertAll(models, Lean);
            var linden = ArenaWorld.InBerlin(arena.Arena);
            foreach (var spot in spots)
            {
                var position = spot.position;
                var luck = spot.hash;
                // A spot is dropped when PropBatches.Ground finds no ground for it within 2.5, or
                // when the ground is less than 1 above the water level.
                if (!PropBatches.Ground(position, out var ground, 2.5f))
                {
                    continue;
                }
                if (arena.Water != null && ground.y < arena.Water.Level + 1)
                {
                    continue;
                }
                // Model 0 is the grove or the first look tree, and every Berlin tree uses it.
                // Elsewhere, a hash at or past the threshold maps its share of the rest of the
                // range onto models 1 and up. With the grove, three others and hash 0.9: (0.05 /
                // 0.15) × 3 = 1, so model 2.
                var model = 0;
                if (!linden && models.Length != 1 && luck >= (grove ? GroveRound : 0.4f))
                {
                    model = 1 + Mathf.FloorToInt((luck - (grove ? GroveRound : 0.4f)) / (1 - (grove ? GroveRound : 0.4f)) * (models.Length - 1)) % (models.Length - 1);
                }
                // A grove trunk with roadway GroveReach away in any of eight directions takes
                // another model, picked from the hash.
                if (grove && model == 0 && OverStreet(arena.Arena, ground))
                {
                    model = 1 + Mathf.FloorToInt(luck * 997) % (models.Length - 1);
                }
                // Size is 0.8 to 1.25 from the fractional part of hash × 7.3, times 1.5 in Berlin
                // or 1.15 with the grove; hash 0.1 gives 0.73, so 1.1285 before the factor.
                var scale = linden ? Mathf.Lerp(0.8f, 1.25f, Mathf.Repeat(luck * 7.3f, 1)) * BerlinCrowns : Mathf.Lerp(0.8f, 1.25f, Mathf.Repeat(luck * 7.3f, 1)) * (grove ? GroveCrowns : 1);
                var rotation = Quaternion.Euler(0, Mathf.Repeat(luck * 4133, 360), 0);
                // Only canopies more than 0.5 off the trunk are turned. Each ray from 2.5 above
                // the ground that hits turns the tree 45°. If all eight hit, the yaw has gone a
                // full circle back to its start.
                for (var turn = 0; turn < 8 && leans[model].sqrMagnitude > 0.25f; turn++)
                {
                    var look2 = rotation * leans[model] * scale;
                    if (!Physics.Raycast(ground + Vector3.up * 2.5f, look2.normalized, look2.magnitude + 1))
                    {
                        break;
                    }
                    rotation *= Quaternion.Euler(0, 45, 0);
                }
                // Set 0.15 into the ground.
                batches[model].Add(Matrix4x4.TRS(ground - Vector3.up * 0.15f, rotation, Vector3.one * scale));
                Count++;
            }
            for (var model = 0; model < models.Length; model++)
            {
                if (models[model] == null || batches[model].Count == 0)
                {
                    continue;
                }
                var materialsOf = MaterialsOf(arena, models[model], leaves, bark);
                // A slot per matrix is passed to PropBatches.Build only when the arena tracks
                // breakables; entry i is then registered with matrix i.
                var instances = arena.Breakables != null ? new List<(Mesh mesh, int index, int subMesh)>[batches[model].Count] : null;
                meshes.AddRange(PropBatches.Build(
                    transform, models[model], batches[model], materialsOf, instances, GraphicsLayers.On(GraphicsLayers.Layer.Wind)));
                if (instances != null)
                {
                    for (var i = 0; i < batches[model].Count; i++)
                    {
                        arena.Breakables.Add(Breakables.Kind.Tree, batches[model][i], models[model], materialsOf, instances[i]);
                    }
                }
            }
        }

        /// <summary>
        /// True when any of eight points, 45° apart and GroveReach from the trunk, lies in a
        /// roadway.
        /// </summary>
        static bool OverStreet(ArenaData arena, Vector3 trunk)
        {
            for (var step = 0; step < 8; step++)
            {
                var bearing = step * Mathf.PI / 4;
                if (ArenaWorld.InRoadway(arena, trunk + new Vector3(Mathf.Cos(bearing), 0, Mathf.Sin(bearing)) * GroveReach, 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>How far a model's canopy centre sits sideways from its trunk, metres.</summary>
        static Vector3 Lean(GameObject model)
        {
            // Only the first MeshFilter on the model or its children counts; a null model or
            // missing mesh gives zero, so those trees are never turned.
            var filter = model != null ? model.GetComponentInChildren<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null)
            {
                return Vector3.zero;
            }
            // The bounds centre goes to world space through the filter's transform, then into the
            // model root's space; height is dropped.
            var centre = model.transform.InverseTransformPoint(filter.transform.TransformPoint(filter.sharedMesh.bounds.center));
            return new Vector3(centre.x, 0, centre.z);
        }

        static System.Func<string, Material> MaterialsOf(PrototypeArena arena, GameObject model, Material leaves, Material bark)
        {
            // Colours by material name across all renderers; a name seen again keeps the later
            // colour.
            var colours = new Dictionary<string, Color>();
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material != null)
                    {
                        colours[material.name] = material.color;
                    }
                }
            }
            var own = new Dictionary<string, Material>();
            foreach (var pair in colours)
            {
                Color colour;
                // Names starting with "bark", other than "bark" itself, keep 30% of their own
                // colour against the "bark" colour when the model has one.
                if (pair.Key != "bark" && pair.Key.StartsWith("bark") && colours.TryGetValue("bark", out var fromThe))
                {
                    colour = Color.Lerp(fromThe, pair.Value, MottleShare);
                }
                else
                {
                    colour = pair.Value;
                }
                // Canopy names share the leaves material and exactly "Bark" takes the shared bark;
                // any other name, lowercase "bark" included, gets the arena's shared material of
                // its colour.
                own[pair.Key] = Leafy(pair.Key) ? leaves : pair.Key == "Bark" ? bark : arena.SharedMaterial(colour);
            }
            // Names the model lacks fall back to bark.
            return name => own.TryGetValue(name, out var material) ? material : bark;
        }

        /// <summary>Material names that mean the canopy.</summary>
        public static bool Leafy(string name) =>
            name == "Leaves" || name == "foliage" || name == "underside" || name == "leaf" || name == "leafShade";

        /// <summary>
        /// Frees only the meshes; the materials come from the arena or the look.
        /// </summary>
        void OnDestroy()
        {
            foreach (var mesh in meshes)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }
        }
    }
}
