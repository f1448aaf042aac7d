using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Street furniture loaded from Resources and baked into one batch per model,
    /// with sagging wires strung between neighbouring poles of the same run.
    /// </summary>
    public sealed class CityProps : MonoBehaviour
    {
        public const string Folder = "CityProps/";

        /// <summary>
        /// Half the width of a staircase, in metres, handed to the breakables for
        /// stair props.
        /// </summary>
        const float StairHalf = 0.95f;

        readonly List<Mesh> meshes = new List<Mesh>();
        readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

        /// <summary>
        /// The model and world pose of every street prop the last Build placed.
        /// </summary>
        public List<(string model, Matrix4x4 pose)> Placed { get; } = new List<(string, Matrix4x4)>();

        /// <summary>Props placed.</summary>
        public int Count { get; private set; }

        /// <summary>
        /// Wire spans between neighbouring poles: both pole positions and the range of
        /// wire vertices the span owns.
        /// </summary>
        readonly List<(Vector3 a, Vector3 b, int first, int count)> spans = new List<(Vector3, Vector3, int, int)>();
        Mesh wires;
        List<Vector3> wireVertices;
        Breakables breakables;

        /// <summary>Wire spans strung between one pole and the next.</summary>
        public int WireSpans => spans.Count;

        const float WireRadius = 0.028f, WireSag = 0.035f, WireReach = 45f;
        const int WireSegments = 8, WireSides = 3;

        public GameObject Model(string name)
        {
            if (!models.TryGetValue(name, out GameObject cached))
            {
                // A failed load is cached as null too, so a missing model is not loaded again on
                // each call.
                models[name] = cached = Resources.Load<GameObject>(Folder + name);
            }
            return cached;
        }

        /// <summary>
        /// Each call adds to Placed, spans and meshes without clearing them, and it subscribes to
        /// Broke again.
        /// </summary>
        public void Build(PrototypeArena arena, WorldLook look,
                          IReadOnlyList<ArenaWorld.CityProp> street, IReadOnlyList<ArenaWorld.CityProp> roofs,
                          bool grounded = true)
        {
            System.Func<string, bool, Material> coloured = StreetFurniture.Palette(arena, look);
            // Every material is looked up through the palette with its second argument true.
            System.Func<string, Material> material = name => coloured(name, true);

            // Street level collects as world matrices, with each prop's breakable kind
            // and, for poles, the run they belong to.
            List<(GameObject, Matrix4x4)> placed = new List<(GameObject, Matrix4x4)>();
            List<Breakables.Kind> kinds = new List<Breakables.Kind>();
            List<Vector3?> stairMiddles = new List<Vector3?>();
            List<(Matrix4x4 pose, int run, GameObject model)> poles = new List<(Matrix4x4, int, GameObject)>();
            foreach (ArenaWorld.CityProp prop in street)
            {
                GameObject model = Model(prop.Model);
                if (model == null)
                {
                    continue;
                }

                Vector3 pos = prop.Position;
                // When grounded, the prop is moved onto the ground found within 2.5 m. With no
                // ground, it is dropped and gets no entry in Placed, kinds or poles.
                if (grounded && !PropBatches.Ground(prop.Position, out pos, 2.5f))
                {
                    // Nothing to stand on within reach.
                    continue;
                }

                Matrix4x4 pose = Matrix4x4.TRS(pos, Quaternion.LookRotation(prop.Facing, Vector3.up), Vector3.one);

                placed.Add((model, pose));
                // Props with no kind are registered as Post.
                kinds.Add(prop.Kind.GetValueOrDefault(Breakables.Kind.Post));
                // For a prop with no kind, the default of the enum is compared with Stairs.
                stairMiddles.Add(prop.Kind.GetValueOrDefault() == Breakables.Kind.Stairs ? (Vector3?)ArenaWorld.StairMiddle(prop) : null);
                Placed.Add((prop.Model, pose));

                if (prop.Run >= 0)
                {
                    poles.Add((pose, prop.Run, model));
                }
            }

            if (placed.Count > 0)
            {
                // The expected lists are created only when the arena has breakables. PropBatches
                // fills one list per placed prop, in the same order as placed.
                List<(Mesh, int, int)>[] expected = arena.Breakables != null
                    ? new List<(Mesh, int, int)>[placed.Count] : null;

                meshes.AddRange(PropBatches.Build(transform, placed, material, expected, false, "City props"));

                if (expected != null)
                {
                    // kinds, stairMiddles and placed are filled in step, so index i names the same
                    // prop in all three.
                    for (int i = 0; i < placed.Count; i++)
                    {
                        arena.Breakables.Add(kinds[i], placed[i].Item2, placed[i].Item1, material,
                            expected[i], halfLength: stairMiddles[i] != null ? StairHalf : 0f,
                            meet: stairMiddles[i]);
                    }
                }
            }

            // Overhead props, skipped while the arena is unseen.
            List<(GameObject, Matrix4x4)> over = new List<(GameObject, Matrix4x4)>();
            // While the arena is Unseen, roof props are neither loaded nor placed, and Count
            // leaves them out.
            IReadOnlyList<ArenaWorld.CityProp> overhead = PrototypeArena.Unseen ? System.Array.Empty<ArenaWorld.CityProp>() : roofs;
            foreach (ArenaWorld.CityProp prop in overhead)
            {
                GameObject model = Model(prop.Model);
                if (model == null)
                {
                    continue;
                }

                over.Add((model, Matrix4x4.TRS(prop.Position,
                    Quaternion.LookRotation(prop.Facing, Vector3.up), Vector3.one)));
            }

            if (over.Count > 0)
            {
                foreach (Mesh mesh in PropBatches.Build(transform, over, material, null, false, "Roof props"))
                {
                    // UploadMeshData(true) frees the CPU copy of roof meshes. Street meshes keep
                    // theirs.
                    mesh.UploadMeshData(true);
                    meshes.Add(mesh);
                }
            }

            Count = placed.Count + over.Count;

            // Wires run after placement, so poles holds only the props that were actually
            // grounded.
            BuildWires(arena, poles);

            // Listen for broken poles so their wires can drop.
            breakables = arena.Breakables;
            if (breakables != null)
            {
                breakables.Broke += OnBroke;
            }
        }

        void BuildWires(PrototypeArena arena, List<(Matrix4x4 pose, int run, GameObject model)> poles)
        {
            // A span needs at least two poles.
            if (poles.Count < 2)
            {
                return;
            }

            // How the conductors hang, from the model itself. Local to the pole, so the
            // pole's pose carries them.
            List<Vector3> offsets = new List<Vector3>();
            // The attachment points come from the first pole's model alone, so every pole is taken
            // to share that layout of Wire0, Wire1 and so on.
            GameObject any = poles[0].model;
            // The search stops at the first missing index, so any gap in the numbering ends it.
            for (int i = 0; ; i++)
            {
                Transform wire = PropBatches.Find(any.transform, "Wire" + i);
                if (wire == null)
                {
                    break;
                }
                offsets.Add(PropBatches.RelativeTo(any.transform, wire).GetColumn(3));
            }

            if (offsets.Count == 0)
            {
                return;
            }

            // One sagging tube per attachment point for each span between neighbouring
            // poles of the same run.
            wireVertices = new List<Vector3>();
            List<int> indices = new List<int>();
            // Only neighbours in list order are joined, so the poles of one run must follow each
            // other in the street list.
            for (int i = 0; i + 1 < poles.Count; i++)
            {
                (Matrix4x4 from, int fromRun, _) = poles[i];
                (Matrix4x4 to, int toRun, _) = poles[i + 1];
                if (fromRun != toRun)
                {
                    continue;
                }

                Vector3 a = from.GetColumn(3), b = to.GetColumn(3);
                // Neighbours more than 45 m apart get no wire.
                if (Vector3.Distance(a, b) > WireReach)
                {
                    continue;
                }

                // The span records its own range of vertices, so a later break can flatten that
                // range alone.
                int first = wireVertices.Count;
                foreach (Vector3 offset in offsets)
                {
                    Tube(wireVertices, indices, from.MultiplyPoint3x4(offset), to.MultiplyPoint3x4(offset), WireSag);
                }
                spans.Add((a, b, first, wireVertices.Count - first));
            }

            if (spans.Count == 0)
            {
                return;
            }

            // UInt32 indices let the wire mesh pass 65535 vertices. Each tube adds 27 vertices,
            // from 9 rings of 3.
            wires = new Mesh { name = "Wires", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            wires.SetVertices(wireVertices);
            wires.SetTriangles(indices, 0);
            wires.RecalculateNormals();
            wires.RecalculateBounds();
            meshes.Add(wires);

            GameObject wireObject = new GameObject("Wires", typeof(MeshFilter), typeof(MeshRenderer));
            wireObject.transform.SetParent(transform, false);
            wireObject.GetComponent<MeshFilter>().sharedMesh = wires;

            MeshRenderer rendered = wireObject.GetComponent<MeshRenderer>();
            rendered.sharedMaterial = arena.SharedMaterial(new Color(0.045f, 0.047f, 0.05f));
            // Wires cast no shadows.
            rendered.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>A triangular prism from one point to another, its middle sagging.</summary>
        public static void Tube(List<Vector3> vertices, List<int> triangles, Vector3 from, Vector3 to, float sag,
            float radius = WireRadius)
        {
            float length = Vector3.Distance(from, to);
            Vector3 along = (to - from).normalized;
            Vector3 across = Vector3.Cross(Vector3.up, along).normalized;
            // A wire running straight up or down has no horizontal normal, so world right is used
            // as the side axis.
            if (across.sqrMagnitude < 0.5f)
            {
                across = Vector3.right;
            }
            // With along and across both of unit length and at right angles, down is of unit
            // length too.
            Vector3 down = Vector3.Cross(along, across);

            int first = vertices.Count;
            for (int s = 0; s <= WireSegments; s++)
            {
                float t = (float)s / WireSegments;

                // Parabolic sag, deepest at the middle of the span.
                Vector3 centre = Vector3.Lerp(from, to, t) + Vector3.down * (length * sag * 4f * t * (1f - t));
                for (int i = 0; i < WireSides; i++)
                {
                    float angle = Mathf.PI * 2f * i / WireSides;
                    vertices.Add(centre + (across * Mathf.Cos(angle) + down * Mathf.Sin(angle)) * radius);
                }
            }

            for (int s = 0; s < WireSegments; s++)
            {
                for (int i = 0; i < WireSides; i++)
                {
                    int a = first + s * WireSides + i;
                    int b = first + s * WireSides + (i + 1) % WireSides;
                    // Two triangles join each side of one ring to the matching side of the next.
                    // The modulo closes the prism.
                    triangles.AddRange(new[] { a, a + WireSides, b, b, a + WireSides, b + WireSides });
                }
            }
        }

        void OnBroke(Breakables.Kind kind, Vector3 foot, Rigidbody body)
        {
            // wires is null when no span was built, so there is nothing to drop.
            if (kind != Breakables.Kind.Pole || wires == null)
            {
                return;
            }

            // Every span with an end at the broken pole collapses onto its first vertex.
            bool changed = false;
            foreach ((Vector3 a, Vector3 b, int first, int count) in spans)
            {
                // An end counts as at the pole when it lies within √2 m of the foot on the ground
                // plane, with height ignored. This can drop spans at more than one pole.
                if (Flat(a - foot).sqrMagnitude > 2f &&
                    Flat(b - foot).sqrMagnitude > 2f)
                {
                    continue;
                }

                Vector3 at = wireVertices[first];
                for (int v = first; v < first + count; v++)
                {
                    // All vertices are moved onto one point. This collapses the triangles so the
                    // span disappears while the index buffer stays the same.
                    wireVertices[v] = at;
                }
                changed = true;
            }

            if (changed)
            {
                wires.SetVertices(wireVertices);
            }
        }

        static Vector3 Flat(Vector3 value) => new Vector3(value.x, 0f, value.z);

        void OnDestroy()
        {
            if (breakables != null)
            {
                // Unsubscribing here keeps Breakables from calling into a destroyed component.
                breakables.Broke -= OnBroke;
            }
            foreach (Mesh mesh in meshes)
            {
                if (mesh != null)
                {
                    // Runtime meshes are not freed with their GameObjects, so each one is
                    // destroyed here.
                    Destroy(mesh);
                }
            }
        }
    }

    /// <summary>
    /// A cheap ground-shadow box parented under the car, so it tilts with the body.
    /// </summary>
    public static class ContactShadows
    {
        const float Below = 2.2f, Above = 0.35f;

        /// <summary>
        /// One box is shared by every car. Each car sets its size through localScale.
        /// </summary>
        static Mesh box;

        /// <summary>
        /// Whether a feature's World Look carries a ground-shadow blob and the layer is on.
        /// </summary>
        public static bool For(WorldLook look) => look != null && look.ContactShadow != null && GraphicsLayers.On(GraphicsLayers.Layer.ContactShadows);

        /// <summary>
        /// Attach the shadow box as a child of the car, its centre at ground height and
        /// scaled to the chassis half size. Creates its own mesh renderer.
        /// </summary>
        public static void Attach(Transform car, float ground, Vector2 halfSize, Material material)
        {
            GameObject shadow = new GameObject("Contact shadow", typeof(MeshFilter), typeof(MeshRenderer));
            shadow.transform.SetParent(car, false);
            shadow.transform.localPosition = new Vector3(0f, ground, 0f);
            // The box spans −1 to 1 on x and z, so scaling by the half size gives the chassis
            // footprint.
            shadow.transform.localScale = new Vector3(halfSize.x, 1f, halfSize.y);
            shadow.GetComponent<MeshFilter>().sharedMesh = Box();

            MeshRenderer rendered = shadow.GetComponent<MeshRenderer>();
            rendered.sharedMaterial = material;
            rendered.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendered.receiveShadows = false;
            rendered.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rendered.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        static Mesh Box()
        {
            if (box != null)
            {
                return box;
            }

            box = new Mesh { name = "Contact shadow box" };
            Vector3[] vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the x, y and z side. y runs from 2.2 below the
                // centre to 0.35 above it.
                vertices[i] = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -Below : Above,
                    (i & 4) == 0 ? -1f : 1f);
            }
            box.vertices = vertices;

            // The faces run in pairs: the two y faces, then x, then z.
            box.triangles = new int[]
            {
                0, 3, 1, 0, 2, 3,
                4, 7, 6, 4, 5, 7,
                0, 6, 2, 0, 4, 6,
                1, 7, 5, 1, 3, 7,
                0, 5, 4, 0, 1, 5,
                2, 7, 3, 2, 6, 7,
            };
            box.RecalculateBounds();
            return box;
        }
    }
}
