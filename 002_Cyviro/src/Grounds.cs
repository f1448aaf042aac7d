/*
 * Turns the arena's ground cover into three global shader maps and dresses the ground with props
 * and parked cars. Paint samples a GroundCover into byte grids and uploads them as linear
 * textures. The instance that painted last owns the shader globals until it is destroyed. Build
 * places each ground piece, batches the meshes and registers breakables. Park then groups the
 * parked cars by body and paint, so each group shares materials and one batch. Textures and
 * batched meshes made here are destroyed with the component.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Cyviro.World;

namespace Cyviro
{
    /// The cover maps (`CityGround.hlsl`) and the ground pieces dressed from them.
    public sealed class Grounds : MonoBehaviour
    {
        static readonly int
            CoverA = Shader.PropertyToID("_CityCoverA"),
            CoverB = Shader.PropertyToID("_CityCoverB"),
            CoverC = Shader.PropertyToID("_CityCoverC"),
            CoverRect = Shader.PropertyToID("_CityCoverRect"),
            CoverOn = Shader.PropertyToID("_CityCover");

        public GroundCover Cover { get; private set; }
        public int Count { get; private set; }
        public int Parked { get; private set; }
        public List<(string model, Matrix4x4 pose)> Placed { get; } = new List<(string, Matrix4x4)>();
        /// The parked cars that can be pushed about, or null when they stay fixed.
        public ParkedCars ParkedCars { get; private set; }

        static Grounds showing;

        Texture2D first, second, third;
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        readonly Dictionary<GameObject, Bounds> extents = new Dictionary<GameObject, Bounds>();

        /// Writes all three maps and returns the cover.
        public GroundCover Paint(ArenaData arena, float sidewalk)
        {
            Cover = new GroundCover(arena, sidewalk);
            int cells = Cover.Columns * Cover.Rows;
            byte[] first = new byte[cells * 4];    // street, building, green, car park: all signed field distance
            byte[] second = new byte[cells * 4];   // pavement, path, bay heading, bay phase
            byte[] third = new byte[cells * 2];    // gap between the facades on two sides, and the water
            for (int i = 0; i < cells; i++)
            {
                // Each field is clamped into its own range before packing. For the street
                // distance, -2..16, a value of 7 becomes 128, and anything past 16 saturates at
                // 255.
                first[i * 4] = Pack(Cover.Street[i], -2f, 16f);
                first[i * 4 + 1] = Pack(Cover.Building[i], -2f, 16f);
                first[i * 4 + 2] = Pack(Cover.Green[i], -8f, 8f);
                first[i * 4 + 3] = Pack(Cover.Parking[i], -8f, 8f);
                second[i * 4] = Pack(Cover.Hard[i], -8f, 8f);
                second[i * 4 + 1] = Pack(Cover.Path[i], -2f, 8f);
                second[i * 4 + 2] = Pack(Cover.BayAngle[i], 0f, Mathf.PI);
                second[i * 4 + 3] = Pack(Cover.BayPhase[i], 0f, 17.8f);
                third[i * 2] = Pack(Cover.Gap[i], -2f, 30f);
                third[i * 2 + 1] = Pack(Cover.Water[i], -8f, 8f);
            }

            this.first = Texture(first, TextureFormat.RGBA32, "Ground cover: streets, buildings, green, car parks");
            this.second = Texture(second, TextureFormat.RGBA32, "Ground cover: squares, paths, bays");
            this.third = Texture(third, TextureFormat.RG16, "Ground cover: gap to the facades, water");
            Shader.SetGlobalTexture(CoverA, this.first);
            Shader.SetGlobalTexture(CoverB, this.second);
            Shader.SetGlobalTexture(CoverC, this.third);
            // The rect holds the map's lower-left corner and one over its size, so a shader gets
            // uv = (world - corner) * scale. The corner sits half a cell before the first sample,
            // so world origin + i * spacing lands on (i + 0.5) / Columns, the centre of texel i.
            Shader.SetGlobalVector(CoverRect, new Vector4(
                Cover.OriginX - Cover.Spacing / 2f, Cover.OriginZ - Cover.Spacing / 2f,
                1f / (Cover.Spacing * Cover.Columns), 1f / (Cover.Spacing * Cover.Rows)));
            Shader.SetGlobalFloat(CoverOn, 1f);
            showing = this;
            return Cover;
        }

        public void Build(PrototypeArena arena, WorldLook look, IReadOnlyList<ArenaWorld.GroundPiece> pieces,
            IReadOnlyList<ArenaWorld.ParkedCar> cars)
        {
            var coloured = StreetFurniture.Palette(arena, look);
            System.Func<string, Material> SharedFor = s => coloured(s, true);
            var placed = new List<(GameObject model, Matrix4x4 pose)>();
            var kinds = new List<(Breakables.Kind kind, float height)>();
            foreach (var piece in pieces)
            {
                var model = Model(piece.Model, look);
                // Pieces with no model, or with no ground found under them, are dropped before
                // anything is added, so placed, kinds and Placed stay index-aligned.
                if (model == null || !PropBatches.Ground(piece.Position, out Vector3 standing, 2.5f)) continue;
                var spin = Quaternion.LookRotation(piece.Facing, Vector3.up) * Quaternion.AngleAxis(piece.Tilt, Vector3.forward);
                bool boundary = IsBoundary(piece.Kind);
                // Hedges, walls and railings are sunk 6 cm and registered with a height of 1.8;
                // other kinds get 0.
                var pose = Matrix4x4.TRS(standing - Vector3.up * (boundary ? 0.06f : 0f), spin, Vector3.one);
                placed.Add((model, pose));
                kinds.Add((piece.Kind, boundary ? 1.8f : 0f));
                Placed.Add((piece.Model, pose));
            }

            if (placed.Count > 0)
            {
                // Per-instance part lists are only gathered when there is a breakables system to
                // receive them, and whole[i] belongs to placed[i].
                var whole = arena.Breakables != null ? new List<(UnityEngine.Mesh mesh, int slot, int part)>[placed.Count] : null;
                meshes.AddRange(PropBatches.Build(transform, placed, SharedFor, whole, false, "Grounds"));
                if (whole != null)
                    for (int i = 0; i < placed.Count; i++)
                        arena.Breakables.Add(kinds[i].kind, placed[i].pose, placed[i].model, SharedFor, whole[i], -1, kinds[i].height);
            }
            Count = placed.Count;
            Park(arena, look, cars);
        }

        static bool IsBoundary(Breakables.Kind kind) =>
            kind == Breakables.Kind.Hedge || kind == Breakables.Kind.Wall || kind == Breakables.Kind.Railing;

        GameObject Model(string name, WorldLook look)
        {
            // Null results are cached too, so a missing prop is looked up only once.
            if (models.TryGetValue(name, out var cached)) return cached;
            var furniture = look.Furniture;
            const int BenchSpare = 0, BinSpare = 1;   // StreetFurniture orders the bench first, then the bin
            // Bench and Bin come from the look's furniture array and are null when that array is
            // missing or too short. Every other name loads from CityProps in Resources.
            return models[name] = name == "Bench" ? furniture != null && furniture.Length > BenchSpare ? furniture[BenchSpare] : null
                : name == "Bin" ? furniture != null && furniture.Length > BinSpare ? furniture[BinSpare] : null
                : Resources.Load<GameObject>("CityProps/" + name);
        }

        void Park(PrototypeArena arena, WorldLook look, IReadOnlyList<ArenaWorld.ParkedCar> cars)
        {
            var bodies = look.TrafficModels;
            if (bodies == null || bodies.Length == 0 || cars.Count == 0) return;

            var database = VehicleDatabase.Load();
            var liveries = database != null ? database.TrafficPaints : null;
            var dark = arena.SharedMaterial(new Color(0.04f, 0.04f, 0.045f));
            var trim = arena.CarShared(new Color(0.03f, 0.03f, 0.035f));
            var rim = arena.CarShared(new Color(0.4f, 0.41f, 0.45f));
            var root = new GameObject("Parked cars").transform;
            root.SetParent(transform, false);
            // When ParkedCars.Movable is off, the cars are static batches with colliders only, and
            // ParkedCars stays null.
            ParkedCars = ParkedCars.Movable ? root.gameObject.AddComponent<ParkedCars>() : null;
            bool shadows = ContactShadows.For(look);
            // Grouping by body and paint index lets each group share one material set and one
            // batch.
            foreach (var group in cars.GroupBy(c => (c.Model, c.Paint)))
            {
                var model = bodies[group.Key.Model % bodies.Length];
                if (model == null) continue;
                var paint = arena.PaintMaterial(Traffic.Paints[group.Key.Paint % Traffic.Paints.Length]);
                // Without liveries the trim stands in. A body with its own livery always takes the
                // first entry, and the others cycle by paint index.
                var livery = liveries == null || liveries.Length == 0 ? trim
                    : arena.CarTextured(liveries[TrafficCar.OwnLivery(model.name) ? 0 : group.Key.Paint % liveries.Length]);

                System.Func<string, Material> SharedFor = PartName =>
                    VehicleDatabase.IsPalette(PartName) ? livery
                        : PartName == "Paint" ? paint
                        : PartName == "Glass" ? arena.GlassMaterial
                        : PartName == "Rim" ? rim
                        : PartName == "Headlight" || PartName == "BrakeLight" ? dark : trim;
                if (!extents.TryGetValue(model, out Bounds raw))
                    extents[model] = raw = Extent(model);
                var profile = TrafficCar.ProfileOf(model.name, raw.size);
                float mass = TrafficCar.MassOf(profile) * 1.2f;

                var poses = new List<Matrix4x4>();
                var bodies2 = new List<Rigidbody>();
                foreach (var parked in group)
                {
                    // A car with no ground under it is skipped before anything is created, so
                    // poses and bodies2 gain one entry per kept car and stay aligned.
                    if (!PropBatches.Ground(parked.Position, out Vector3 standing, 2.5f)) continue;
                    var pose = Matrix4x4.TRS(standing, OnGround(standing, Quaternion.LookRotation(parked.Facing, Vector3.up), raw), Vector3.one);
                    poses.Add(pose);

                    var spot = new GameObject("Parked car") { layer = 7 };
                    var placed = spot.transform;
                    placed.SetParent(root, false);
                    placed.SetPositionAndRotation(standing, pose.rotation);
                    var box = spot.AddComponent<BoxCollider>();
                    /// The body only, a little narrower and shorter than the model.
                    box.center = new Vector3(raw.center.x, (raw.max.y + 0.02f) / 2f, raw.center.z);
                    // The box spans from 2 cm above the model origin to the top of the bounds.
                    // With a top of 1.5 it is centred at 0.76 and 1.48 tall. It is 95% as wide and
                    // 97% as long as the bounds.
                    box.size = new Vector3(raw.size.x * 0.95f, raw.max.y - 0.02f, raw.size.z * 0.97f);
                    if (shadows) ContactShadows.Attach(spot.transform, 0, new Vector2(box.size.x / 2 + 0.4f, box.size.z / 2 + 0.5f), look.ContactShadow);
                    if (ParkedCars != null) bodies2.Add(ParkedCars.Add(spot, mass, model, SharedFor));
                }
                if (poses.Count == 0) continue;
                var parts = ParkedCars != null ? new List<(Mesh mesh, int slot, int part)>[poses.Count] : null;
                foreach (var mesh in PropBatches.Build(transform, model, poses, SharedFor, parts, false))
                {
                    // Only static batches give up their CPU-side copy after upload; with movable
                    // cars the meshes stay readable.
                    if (parts == null) mesh.UploadMeshData(true);
                    meshes.Add(mesh);
                }
                // parts[i] is filled for poses[i], and that matches bodies2[i] because both were
                // added in the same pass.
                if (parts != null) for (int i = 0; i < bodies2.Count; i++) ParkedCars.Drawn(bodies2[i], parts[i]);
                Parked += poses.Count;
            }
        }

        /// Lays the body on the shoulder: the pitch of its run and the roll across it, with the heading
        /// kept. A mesh that has already been merged cannot be tilted, and the ground is not level.
        static Quaternion OnGround(Vector3 standing, Quaternion facing, Bounds bounds)
        {
            // The samples sit at 80% of the half-length fore and aft, and at 80% of the half-width
            // to either side.
            var fore = facing * Vector3.forward * (bounds.extents.z * 0.8f);
            var side = facing * Vector3.right * (bounds.extents.x * 0.8f);
            if (!PropBatches.Ground(standing + fore, out Vector3 front, 0.6f)
                || !PropBatches.Ground(standing - fore, out Vector3 rear, 0.6f)
                || !PropBatches.Ground(standing + side, out Vector3 right, 0.6f)
                || !PropBatches.Ground(standing - side, out Vector3 left, 0.6f)) return facing;
            // The cross product of the two spans gives the slope's normal. It is flipped upward if
            // the sample order made it point down.
            var normal = Vector3.Cross(front - rear, right - left).normalized;
            if (normal.y < 0f) normal = -normal;
            // A normal with y above 0.9, a slope of under about 26 degrees, is accepted. Forward
            // is projected onto that slope, so the heading stays. Steeper ground, or any failed
            // sample, leaves the car level.
            return normal.y > 0.9f ? Quaternion.LookRotation(Vector3.ProjectOnPlane(facing * Vector3.forward, normal), normal) : facing;
        }

        /// The bounds of every mesh in the model, in the model's own space.
        static Bounds Extent(GameObject model)
        {
            // Starting from a zero-size box 0.7 up means the result always contains that point,
            // even for a model with no meshes.
            var all = new Bounds(Vector3.up * 0.7f, Vector3.zero);
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var size = filter.sharedMesh.bounds;
                var local = PropBatches.RelativeTo(model.transform, filter.transform);
                // The three low bits of c pick min or max on x, y and z, which covers all eight
                // corners of the mesh's box in model space.
                for (int c = 0; c < 8; c++)
                    all.Encapsulate(local.MultiplyPoint3x4(new Vector3(
                        (c & 1) == 0 ? size.min.x : size.max.x, (c & 2) == 0 ? size.min.y : size.max.y, (c & 4) == 0 ? size.min.z : size.max.z)));
            }
            return all;
        }

        /// Maps `value` from `min`..`max` onto a byte.
        static byte Pack(float value, float min, float max) =>
            (byte)Mathf.Clamp(Mathf.RoundToInt((value - min) / (max - min) * 255f), 0, 255);

        Texture2D Texture(byte[] data, TextureFormat format, string label)
        {
            // The texture is linear, has no mipmaps and is clamped at the edges. Apply with its
            // second argument true frees the CPU copy, so these maps can't be read back or
            // repainted.
            var texture = new Texture2D(Cover.Columns, Cover.Rows, format, false, true) { name = label };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixelData(data, 0);
            texture.Apply(false, true);
            return texture;
        }

        void OnDestroy()
        {
            // Only the painter still bound globally switches the cover off, so a Grounds that
            // painted later is not undone.
            if (showing == this) { Shader.SetGlobalFloat(CoverOn, 0f); showing = null; }
            if (first != null) Destroy(first);
            if (second != null) Destroy(second);
            if (third != null) Destroy(third);
            foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
        }
    }
}
