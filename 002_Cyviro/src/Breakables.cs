/*
 * Keeps a list of breakable street props and, on each physics step, finds any moving car whose box
 * overlaps one and breaks it. Props are filed in a ten-metre grid by the point where a car meets
 * them, so Check only looks at the cells around each car. Break slows and turns the car and hides
 * the prop's vertices in the shared batch meshes. It then hands off to Topple, LaunchTumble or
 * Shatter, which spawn loose physics pieces through Copy and Add. Update ages those pieces and
 * removes them, shrinking the ones still in view.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    // Things along the kerb that give when a car meets them: a tree, a lamp post, a traffic cone, a
    // barrier, a hoarding. A car that hits one loses a share of its speed and is turned a little. The
    // prop's own geometry is hidden and a physical copy of its model falls, tumbles or shatters away.
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class Breakables : MonoBehaviour
    {
        // How much of the car's speed being hit takes off, per prop.
        public const float TreeLoss = 0.35f;
        public const float LampLoss = 0.2f;
        public const float BarrierLoss = 0.08f;
        public const float ConeLoss = 0.02f;
        public const float BillboardLoss = 0.05f;

        // A car has to be moving to break anything.
        private const float MinSpeed = 0.5f;

        // Radians per second of yaw given to the car, per unit of speed lost and of how far to the side it hit.
        private const float Yaw = 2.5f;

        /// <summary>
        /// Edge of a square grid cell in metres; Key floors x and z by it, so a point at (25, 0,
        /// -3) files under (2, -1).
        /// </summary>
        private const float CellSize = 10f;

        // Props closer than this to one that breaks go with it.
        private const float Together = 0.6f;

        // How far aside of the car's path a toppled prop falls, in degrees.
        private const float FallAside = 50f;

        // How fast a falling prop tips, per metre per second of the car's speed over its height.
        private const float Tip = 0.4f;
        /// <summary>
        /// Bounds in radians per second on the starting tip speed of a toppled prop, whatever the
        /// car's speed or the prop's height.
        /// </summary>
        private const float TipLeast = 0.6f;
        private const float TipMost = 3f;

        // How long a toppled prop lies before it may be dropped.
        private const float LieSeconds = 8f;

        // How long a thrown prop lies before it may be dropped.
        private const float ThrownSeconds = 5f;

        // How much longer a piece still in view is kept before it shrinks away.
        private const float InSight = 20f;
        private const float ShrinkSeconds = 1f;

        /// <summary>
        /// Most loose pieces kept at once; Add destroys the oldest when a new one would pass this.
        /// </summary>
        private const int MaxPieces = 40;

        // Kilograms per cubic metre of a copy's outline, and the bounds its mass is kept within.
        private const float Density = 60f;
        private const float Lightest = 3f;
        private const float Heaviest = 600f;
        /// <summary>
        /// Layer given to every part of a loose piece.
        /// </summary>
        private const int CarLayer = 6;

        // Stones a flight of stairs breaks into, and their size.
        private const int Shards = 10;
        private const float ShardSize = 0.45f;

        // Per kind: how far it reaches out from where it is met, the share of speed it takes, and whether it falls.
        private static readonly (float Half, float Impact, bool Falls)[] Kinds =
        {
            (0.35f, 0.35f, true),  // Tree
            (0.18f, 0.2f, true),   // Lamp
            (0.22f, 0.02f, false), // Cone
            (0.45f, 0.08f, false), // Barrier
            (0.8f, 0.05f, false),  // Billboard
            (0.8f, 0.1f, false),   // Bench
            (0.36f, 0.03f, false), // Bin
            (0.9f, 0.06f, false),  // Bike rack
            (1.6f, 0.16f, true),   // Shelter
            (1.1f, 0.2f, true),    // Kiosk
            (0.2f, 0.2f, true),    // Signal
            (0.3f, 0.06f, false),  // Hydrant
            (1.5f, 0.12f, true),   // Scaffold
            (1.4f, 0.07f, true),   // Hoarding
            (0.12f, 0.06f, true),  // Post
            (0.16f, 0.1f, false),  // Bollard
            (0.22f, 0.35f, true),  // Pole
            (0.6f, 0.16f, true),   // Block
            (0.4f, 0.1f, true),    // Hedge
            (0.25f, 0.18f, true),  // Wall
            (0.18f, 0.05f, true),  // Railing
            (0.45f, 0.03f, false), // Shrub
            (0.9f, 0.25f, false),  // Stairs
        };

        /// <summary>
        /// Profiler timers for the whole physics-step pass, for hiding vertices, and for spawning
        /// copies.
        /// </summary>
        private static readonly ProfilerMarker Marker = new ProfilerMarker("Cyviro.Props");
        private static readonly ProfilerMarker HideMarker = new ProfilerMarker("Cyviro.Props.Hide");
        private static readonly ProfilerMarker CopyMarker = new ProfilerMarker("Cyviro.Props.Copy");

        /// <summary>
        /// Props registered, broken or not; props are only ever appended, never removed.
        /// </summary>
        public int Count => props.Count;
        /// <summary>
        /// Counts props broken by a car through Break, including those carried along by a
        /// neighbour; Clear does not add to it.
        /// </summary>
        public int BrokenCount { get; private set; }

        // Each that is still standing where it was built.
        public IEnumerable<(Kind Kind, Vector3 At)> Standing
        {
            get
            {
                // Reads the live list lazily; Base is the pose's position, not the meet point.
                foreach (var b in props)
                    if (!b.Broken) yield return (b.Kind, b.Base);
            }
        }

        // What broke, where it was met, and the body that broke it. Raised on the physics step.
        public event Action<Kind, Vector3, Rigidbody> Broke;

        /// <summary>
        /// Shared physics material of loose pieces, made on first use in Add and destroyed in
        /// OnDestroy.
        /// </summary>
        PhysicsMaterial debris;
        PrototypeArena arena;
        Mesh shard;
        /// <summary>
        /// Grid buckets hold indexes into this list, and those indexes stay valid because props are
        /// only appended.
        /// </summary>
        readonly List<Prop> props = new List<Prop>();
        /// <summary>
        /// Grid cell to the indexes of the props whose meet point lies in it.
        /// </summary>
        readonly Dictionary<(int X, int Z), List<int>> grid = new Dictionary<(int, int), List<int>>();
        /// <summary>
        /// Per body, its box in the body's own frame, worked out on its first check and reused from
        /// then on.
        /// </summary>
        readonly Dictionary<Rigidbody, Bounds> boxes = new Dictionary<Rigidbody, Bounds>();
        /// <summary>
        /// Live loose pieces in spawn order, oldest first.
        /// </summary>
        readonly List<Piece> pieces = new List<Piece>();

        // Per model: the extent of everything it draws, in its own frame.
        readonly Dictionary<GameObject, Bounds> outlines = new Dictionary<GameObject, Bounds>();

        // Per model: its vertices near the ground, worked out once per model rather than per copy.
        readonly Dictionary<GameObject, List<Vector3>> feet = new Dictionary<GameObject, List<Vector3>>();

        // Reusable collider lists.
        readonly List<Collider> found = new List<Collider>();
        /// <summary>
        /// Colliders of the cars gathered by IgnoreCars.
        /// </summary>
        readonly List<Collider> cars = new List<Collider>();
        /// <summary>
        /// Scratch list each car's colliders are read into, both in IgnoreCars and for the given
        /// car in LetThrough.
        /// </summary>
        readonly List<Collider> some = new List<Collider>();

        // Per mesh: its vertices as last written, so hiding a range does not read them back each time.
        readonly Dictionary<Mesh, List<Vector3>> read = new Dictionary<Mesh, List<Vector3>>();
        /// <summary>
        /// Fixed seed, so the same sequence of shatters lays out stones the same way each run.
        /// </summary>
        readonly System.Random random = new System.Random(19);

        void Awake()
        {
            // The arena supplies the vehicles, traffic, parked cars and street lights used below;
            // RequireComponent puts it on the same object.
            arena = GetComponent<PrototypeArena>();
        }

        /// <summary>
        /// Registers a prop to be checked. ranges are the slices of batch meshes that draw it,
        /// which Hide collapses; with none the prop is ignored. meet, when given, is where a car
        /// meets it, and halfLength stretches that point into a segment along the pose's flattened
        /// x axis. lamp is a street-light index put out when it falls, or -1.
        /// </summary>
        public void Add(Kind kind, Matrix4x4 pose, GameObject model, Func<string, Material> materials, List<(Mesh Mesh, int Start, int Count)> ranges, int lamp = -1, float halfLength = 0, Vector3? meet = null)
        {
            if (ranges == null || ranges.Count == 0) return;
            // Keyed on the point where the car meets it rather than where the thing stands.
            var cell = Key(meet ?? pose.GetColumn(3));
            if (!grid.TryGetValue(cell, out var bucket)) grid[cell] = bucket = new List<int>();
            // The index the prop is about to take in props.
            bucket.Add(props.Count);
            props.Add(new Prop
            {
                Kind = kind,
                Pose = pose,
                Base = pose.GetColumn(3),
                Meet = meet ?? (Vector3)pose.GetColumn(3),

                // Half its length along the ground, for a prop that is met anywhere along it. Zero for a
                // prop that stands alone.
                Span = halfLength > 0 ? Vector3.ProjectOnPlane(pose.GetColumn(0), Vector3.up).normalized * halfLength
                     : Vector3.zero,
                Model = model,
                Materials = materials,
                Ranges = ranges,
                Lamp = lamp,
            });
        }

        /// <summary>
        /// Cell of a point by x and z only; height plays no part.
        /// </summary>
        static (int X, int Z) Key(Vector3 at)
            => (Mathf.FloorToInt(at.x / CellSize), Mathf.FloorToInt(at.z / CellSize));

        /// <summary>
        /// Breaks every standing prop whose meet point lies within an oriented box, with no car
        /// involved. Vertices are hidden and lamps put out, but no loose copy is made, Broke is not
        /// raised and BrokenCount is unchanged.
        /// </summary>
        public void Clear(Vector3 centre, Quaternion rotation, Vector3 halfExtents)
        {
            var inverse = Quaternion.Inverse(rotation);
            foreach (var prop in props)
            {
                if (prop.Broken) continue;
                // Meet point in the box's own frame, so each axis can be compared with its
                // half-extent.
                var local = inverse * (prop.Meet - centre);
                if (Mathf.Abs(local.x) > halfExtents.x || Mathf.Abs(local.y) > halfExtents.y || Mathf.Abs(local.z) > halfExtents.z) continue;

                prop.Broken = true;
                Hide(prop);
                if (prop.Lamp >= 0 && arena.StreetLights != null) arena.StreetLights.Extinguish(prop.Lamp);
            }
        }

        /// <summary>
        /// Checks the player's vehicles, active traffic cars while traffic is on, and free parked
        /// cars; nothing is checked while no props are registered.
        /// </summary>
        void FixedUpdate()
        {
            if (props.Count == 0) return;
            using (Marker.Auto())
            {
                foreach (var vehicle in arena.Vehicles)
                    Check(vehicle.Motor.Body);

                if (arena.Traffic != null && arena.Traffic.On)
                {
                    var traffic = arena.Traffic.Cars;
                    for (var i = 0; i < traffic.Count; i++)
                        if (traffic[i].gameObject.activeSelf) Check(traffic[i].Body);
                }

                if (arena.Grounds != null && arena.Grounds.ParkedCars != null)
                {
                    var parked = arena.Grounds.ParkedCars.Free;
                    for (var i = 0; i < parked.Count; i++)
                        Check(parked[i]);
                }
            }
        }

        /// <summary>
        /// Breaks every standing prop within reach of one moving body. Bodies under 0.5 m/s, and
        /// bodies whose box is empty, break nothing.
        /// </summary>
        void Check(Rigidbody body)
        {
            if (body == null || body.linearVelocity.sqrMagnitude < MinSpeed * MinSpeed) return;
            if (!boxes.TryGetValue(body, out var box)) boxes[body] = box = VehicleActor.BodyBox(body, Vector3.zero);
            if (box.size == Vector3.zero) return;

            var half = box.extents;
            var centre = body.position + body.rotation * box.center;
            // Scan radius in metres around the box centre, used only to pick grid cells; the exact
            // test follows in the body's frame.
            var reach = Mathf.Max(half.x, half.z) + 2.3f;
            var inverse = Quaternion.Inverse(body.rotation);
            // Scans every cell the square from centre - reach to centre + reach touches: for a car
            // at x = 9 with reach 4 that is cells 0 and 1.
            for (var x = Mathf.FloorToInt((centre.x - reach) / CellSize); x <= Mathf.FloorToInt((centre.x + reach) / CellSize); x++)
            {
                for (var z = Mathf.FloorToInt((centre.z - reach) / CellSize); z <= Mathf.FloorToInt((centre.z + reach) / CellSize); z++)
                {
                    if (!grid.TryGetValue((x, z), out var bucket)) continue;
                    foreach (var index in bucket)
                    {
                        var prop = props[index];
                        if (prop.Broken) continue;

                        // A prop with a span is met at its point nearest the car.
                        var at = prop.Meet;
                        if (prop.Span != Vector3.zero)
                            at += prop.Span * Mathf.Clamp(Vector3.Dot(centre - prop.Meet, prop.Span) / prop.Span.sqrMagnitude, -1f, 1f);

                        // Point in the car's frame. A hit needs it within the box grown by the
                        // prop's Half across and along, and between 1.5 m below the box bottom and
                        // 0.5 m above its top.
                        var local = inverse * (at - centre);
                        var propHalf = Kinds[(int)prop.Kind].Half;
                        if (Mathf.Abs(local.x) > half.x + propHalf || Mathf.Abs(local.z) > half.z + propHalf
                            || local.y < -half.y - 1.5f || local.y > half.y + 0.5f) continue;

                        // Side is the meet point's offset across the car over its half-width: -1
                        // at the left edge, +1 at the right, and past that for props met beyond
                        // the box edge.
                        Break(prop, body, local.x / Mathf.Max(half.x, 0.01f));
                    }
                }
            }
        }

        /// <summary>
        /// Breaks one prop: it slows and turns the car, hides the prop, spawns its loose pieces and
        /// raises Broke. It then breaks any standing neighbour within Together, with the same body
        /// and side, so a cluster goes at once.
        /// </summary>
        void Break(Prop prop, Rigidbody body, float side)
        {
            prop.Broken = true;
            BrokenCount++;
            var velocity = body.linearVelocity;
            var impact = Kinds[(int)prop.Kind].Impact;
            // Yaw grows with the prop's impact and with how far off-centre it was met; a tree met
            // at the right edge gives 2.5 × 0.35 × 1 = 0.875 rad/s.
            var turn = Yaw * impact * Mathf.Clamp(side, -1f, 1f);
            if (DriveTrace.Traces(body))
                DriveTrace.Note($"broke a {prop.Kind} at ({prop.Meet.x:F1}, {prop.Meet.z:F1}), its foot {prop.Meet.y - body.position.y:F2} m off the car's origin: {impact:P0} of the speed taken at once, a turn of {turn:F2} rad/s");

            // Only horizontal speed is cut, so a car at 20 m/s that hits a tree keeps 13 m/s and
            // all of its vertical speed.
            body.linearVelocity = new Vector3(velocity.x * (1f - impact), velocity.y, velocity.z * (1f - impact));
            body.angularVelocity += body.rotation * Vector3.up * turn;
            Hide(prop);

            // The way pieces go is the horizontal velocity, or the car's flattened forward when
            // that velocity is below 0.1 m/s.
            var flat = Vector3.ProjectOnPlane(velocity, Vector3.up);
            var direction = flat.sqrMagnitude > 0.01f ? flat.normalized
                          : Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;
            if (prop.Kind == Kind.Stairs)
            {
                Shatter(prop, direction, velocity);
            }
            else if (Kinds[(int)prop.Kind].Falls)
            {
                // Turned 50 degrees off the path, toward the side the car met it on.
                var fall = Quaternion.AngleAxis(side < 0f ? -FallAside : FallAside, Vector3.up) * direction;
                if (prop.Span != Vector3.zero)
                {
                    // A long prop falls square to its length, to the side the car was going.
                    var across = Vector3.Cross(Vector3.up, prop.Span).normalized;
                    fall = Vector3.Dot(across, direction) >= 0f ? across : -across;
                }
                Topple(prop, fall, flat.magnitude);
                // Only falling kinds put their lamp out here.
                if (prop.Lamp >= 0 && arena.StreetLights != null) arena.StreetLights.Extinguish(prop.Lamp);
            }
            else
            {
                LaunchTumble(prop, direction, velocity, side);
            }

            Broke?.Invoke(prop.Kind, prop.Meet, body);

            // Near reads the 3×3 cells around the meet point, which holds every prop within
            // Together since that is far below CellSize. The prop itself is skipped because Broken
            // was already set.
            foreach (var other in Near(prop.Meet))
            {
                if (other.Broken) continue;
                if (Vector3.ProjectOnPlane(other.Meet - prop.Meet, Vector3.up).sqrMagnitude < Together * Together)
                    Break(other, body, side);
            }
        }

        /// <summary>
        /// Yields every prop filed in the cell of a point and in the eight cells around it, broken
        /// or not.
        /// </summary>
        IEnumerable<Prop> Near(Vector3 at)
        {
            var (x, z) = Key(at);
            for (var gx = x - 1; gx <= x + 1; gx++)
                for (var gz = z - 1; gz <= z + 1; gz++)
                    if (grid.TryGetValue((gx, gz), out var bucket))
                        foreach (var index in bucket)
                            yield return props[index];
        }

        // Collapses the prop's vertex ranges onto a single point, so it no longer draws.
        void Hide(Prop prop)
        {
            using (HideMarker.Auto())
            {
                foreach (var (mesh, start, count) in prop.Ranges)
                {
                    if (mesh == null) continue;
                    // The first hide of a mesh reads its vertices; later hides edit the cached
                    // list, which always holds what was last written.
                    if (!read.TryGetValue(mesh, out var vertices))
                    {
                        read[mesh] = vertices = new List<Vector3>(mesh.vertexCount);
                        mesh.GetVertices(vertices);
                    }
                    // A range past the end of the mesh is left as it is.
                    if (start + count > vertices.Count) continue;

                    // Every vertex of the range takes the first one's position, so all its
                    // triangles have zero area and draw nothing.
                    var first = vertices[start];
                    for (var i = start; i < start + count; i++)
                        vertices[i] = first;
                    // Writes the whole list back and keeps the mesh bounds as they were.
                    mesh.SetVertices(vertices, 0, vertices.Count, MeshUpdateFlags.DontRecalculateBounds);
                }
            }
        }

        /// <summary>
        /// Spawns a copy hinged at its foot and already swinging down about the hinge in the fall
        /// direction.
        /// </summary>
        void Topple(Prop prop, Vector3 direction, float speed)
        {
            using (CopyMarker.Auto())
            {
                var name = prop.Kind == Kind.Tree ? "Falling tree"
                         : prop.Kind == Kind.Lamp ? "Falling street light"
                         : "Falling " + prop.Kind;
                var piece = Copy(prop, name, LieSeconds);
                if (piece == null) return;

                var outline = Outline(prop.Model);
                // Height of the model's top above its origin, scaled; at least 0.5 m so the tip
                // speed stays bounded for flat models.
                var height = Mathf.Max(outline.max.y * prop.Pose.lossyScale.y, 0.5f);
                // With direction along +z this gives +x, and a positive turn about +x carries the
                // top toward +z.
                var axis = Vector3.Cross(Vector3.up, direction).normalized;
                // Hinge on the ground at the edge of the foot facing the fall, so the prop pivots
                // on that edge.
                var hinge = prop.Base + direction * Reach(prop, direction);

                var joint = piece.Body.gameObject.AddComponent<HingeJoint>();
                joint.anchor = piece.Body.transform.InverseTransformPoint(hinge);
                joint.axis = piece.Body.transform.InverseTransformDirection(axis);

                // Tip speed is 0.4 × speed / height, clamped to 0.6–3 rad/s; a car at 15 m/s
                // toppling a 5 m tree gives 1.2 rad/s.
                var spin = axis * Mathf.Clamp(speed * Tip / height, TipLeast, TipMost);
                piece.Body.angularVelocity = spin;
                // Sets the velocity a point at the outline's centre has when turning about the
                // hinge, so the body and the joint start in agreement.
                piece.Body.linearVelocity = Vector3.Cross(spin, piece.Body.transform.TransformPoint(outline.center) - hinge);
            }
        }

        // How far the prop's foot reaches out along a direction from where it stands.
        float Reach(Prop prop, Vector3 direction)
        {
            // The foot is every vertex of the model's readable meshes in its lowest tenth of
            // height, or lowest 0.1 m when that is more. It is found once per model, in the
            // model's frame.
            if (!feet.TryGetValue(prop.Model, out var foot))
            {
                feet[prop.Model] = foot = new List<Vector3>();
                var outline = Outline(prop.Model);
                var top = outline.min.y + Mathf.Max(outline.size.y * 0.1f, 0.1f);
                var vertices = new List<Vector3>();
                foreach (var filter in prop.Model.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                    var relative = PropBatches.RelativeTo(prop.Model.transform, filter.transform);
                    filter.sharedMesh.GetVertices(vertices);
                    foreach (var vertex in vertices)
                    {
                        var point = relative.MultiplyPoint3x4(vertex);
                        if (point.y <= top) foot.Add(point);
                    }
                }
            }

            var reach = 0f;
            foreach (var point in foot)
                reach = Mathf.Max(reach, Vector3.Dot(Vector3.ProjectOnPlane(prop.Pose.MultiplyVector(point), Vector3.up), direction));
            return reach;
        }

        /// <summary>
        /// Throws a copy ahead and up, spinning end over end. Cones go higher and faster: a car at
        /// 10 m/s throws a cone at 8 m/s and other kinds at 5.5 m/s, and below 6 m/s the car counts
        /// as 6.
        /// </summary>
        void LaunchTumble(Prop prop, Vector3 direction, Vector3 carVelocity, float side)
        {
            using (CopyMarker.Auto())
            {
                var name = prop.Kind == Kind.Cone ? "Tumbling cone"
                         : prop.Kind == Kind.Barrier ? "Tumbling barrier"
                         : "Tumbling " + prop.Kind;
                var piece = Copy(prop, name, ThrownSeconds);
                if (piece == null) return;

                var speed = Mathf.Max(carVelocity.magnitude, 6f);
                var throwDirection = (direction
                    + Vector3.up * (prop.Kind == Kind.Cone ? 0.55f : 0.35f)
                    + Vector3.Cross(Vector3.up, direction) * (side * 0.4f)).normalized;
                piece.Body.linearVelocity = throwDirection * (speed * (prop.Kind == Kind.Cone ? 0.8f : 0.55f));
                // Spins about the horizontal axis square to the throw at up to 8 rad/s, plus a yaw
                // of twice side.
                piece.Body.angularVelocity = Vector3.Cross(Vector3.up, throwDirection).normalized * Mathf.Min(speed * 0.4f, 8f)
                                           + Vector3.up * (side * 2f);
            }
        }

        /// <summary>
        /// Scatters ten stair stones from the meet point instead of copying the model. Each is the
        /// shared cube mesh, scaled at random, painted with the prop's Body material, and lies 3.5
        /// seconds.
        /// </summary>
        void Shatter(Prop prop, Vector3 direction, Vector3 carVelocity)
        {
            float Next() => (float)random.NextDouble();

            using (CopyMarker.Auto())
            {
                if (shard == null) shard = Shard();
                var material = prop.Materials("Body");
                var speed = Mathf.Max(carVelocity.magnitude, 6f);
                var across = Vector3.Cross(Vector3.up, direction);
                for (var i = 0; i < Shards; i++)
                {
                    var stone = new GameObject("Stair stone", typeof(MeshFilter), typeof(MeshRenderer));
                    stone.transform.SetParent(transform, false);
                    stone.GetComponent<MeshFilter>().sharedMesh = shard;
                    var renderer = stone.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;

                    // Each stone's size is 0.4–1.0, 0.3–0.8 and 0.4–1.0 of ShardSize on its three
                    // axes, so the largest is 0.45 × 0.36 × 0.45 m.
                    var size = new Vector3(Next() * 0.6f + 0.4f, Next() * 0.5f + 0.3f, Next() * 0.6f + 0.4f) * ShardSize;
                    stone.transform.SetPositionAndRotation(
                        prop.Meet + across * ((Next() - 0.5f) * 1.8f) + Vector3.up * (0.2f + Next() * 0.8f),
                        Quaternion.Euler(Next() * 360f, Next() * 360f, Next() * 360f));
                    stone.transform.localScale = size;

                    // A unit outline, so mass comes from the stone's own scale: 0.45 × 0.36 × 0.45
                    // × 60 ≈ 4.4 kg, and smaller stones rise to the 3 kg floor.
                    var piece = Add(stone, 3.5f, new Bounds(Vector3.zero, Vector3.one));
                    var flight = (direction * (0.4f + 0.5f * Next())
                                + Vector3.up * (0.35f + 0.4f * Next())
                                + across * ((Next() - 0.5f) * 0.9f)).normalized;
                    // Between 0.35 and 0.65 of the car's speed, counting that speed as at least 6
                    // m/s.
                    piece.Body.linearVelocity = flight * speed * (0.35f + 0.3f * Next());
                    piece.Body.angularVelocity = Random3() * (3f + 4f * Next());
                }
            }
        }

        /// <summary>
        /// Makes a loose physics copy of the prop's model at its pose, or returns null when the
        /// prop has no model; lie is how long it lies before Update may remove it.
        /// </summary>
        Piece Copy(Prop prop, string name, float lie)
        {
            if (prop.Model == null) return null;

            var copy = Instantiate(prop.Model, transform);
            copy.name = name;
            // Switched on in case the model and its renderers are kept off.
            copy.SetActive(true);
            foreach (var renderer in copy.GetComponentsInChildren<MeshRenderer>())
            {
                renderer.enabled = true;
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i] != null ? materials[i].name : "";
                    // A lamp's light goes out with it.
                    materials[i] = prop.Materials(prop.Kind == Kind.Lamp && material == "Lamp" || material.StartsWith("L_") ? "" : material);
                }
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            foreach (var collider in copy.GetComponentsInChildren<Collider>())
                DestroyImmediate(collider);

            // Set 2 cm above its base.
            copy.transform.SetPositionAndRotation(prop.Base + Vector3.up * 0.02f, prop.Pose.rotation);
            copy.transform.localScale = prop.Pose.lossyScale;
            // Mass comes from the model's cached outline, scaled by the copy's scale.
            return Add(copy, lie, Outline(prop.Model));
        }

        /// <summary>
        /// Turns a spawned object into a loose piece. It gets a collider per mesh, a rigidbody and
        /// the cars' colliders ignored, and is added at the end of pieces.
        /// </summary>
        Piece Add(GameObject copy, float lie, Bounds outline)
        {
            if (pieces.Count >= MaxPieces)
            {
                if (pieces[0].Body != null) Destroy(pieces[0].Body.gameObject);
                pieces.RemoveAt(0);
            }
            if (debris == null)
                debris = new PhysicsMaterial("Broken prop") { dynamicFriction = 0.6f, staticFriction = 0.7f, bounciness = 0.05f };

            found.Clear();
            foreach (var filter in copy.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;

                var size = mesh.bounds.size;
                Collider collider;
                // An unreadable mesh cannot be hulled, and one thinner than 2 cm would give a flat
                // hull, so either gets a box of the mesh bounds at least 5 cm a side.
                if (!mesh.isReadable || Mathf.Min(size.x, Mathf.Min(size.y, size.z)) < 0.02f)
                {
                    var box = filter.gameObject.AddComponent<BoxCollider>();
                    box.center = mesh.bounds.center;
                    box.size = Vector3.Max(size, Vector3.one * 0.05f);
                    collider = box;
                }
                else
                {
                    var hull = filter.gameObject.AddComponent<MeshCollider>();
                    hull.convex = true;
                    hull.sharedMesh = mesh;
                    collider = hull;
                }
                collider.sharedMaterial = debris;
                found.Add(collider);
            }
            foreach (var part in copy.GetComponentsInChildren<Transform>())
                part.gameObject.layer = CarLayer;

            var body = copy.AddComponent<Rigidbody>();
            var extent = Vector3.Scale(outline.size, copy.transform.lossyScale);
            // Mass is the outline volume at 60 kg per cubic metre, kept within 3 to 600 kg; a 1 ×
            // 6 × 1 m tree weighs 360 kg.
            body.mass = Mathf.Clamp(extent.x * extent.y * extent.z * Density, Lightest, Heaviest);
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.angularDamping = 0.5f;
            // Only the colliders just added are passed on.
            IgnoreCars(found);

            var piece = new Piece
            {
                Body = body,
                Renderers = copy.GetComponentsInChildren<Renderer>(),
                Scale = copy.transform.localScale,
                Lie = lie,
            };
            pieces.Add(piece);
            return piece;
        }

        /// <summary>
        /// Gathers the colliders of the player's vehicles and of every traffic car. It then turns
        /// off collision between each given collider and each gathered one that is enabled and
        /// active. Parked cars are not gathered.
        /// </summary>
        void IgnoreCars(List<Collider> shapes)
        {
            cars.Clear();
            foreach (var vehicle in arena.Vehicles)
            {
                if (vehicle == null || vehicle.Motor == null || vehicle.Motor.Body == null) continue;
                vehicle.Motor.Body.GetComponentsInChildren(some);
                cars.AddRange(some);
            }
            if (arena.Traffic != null)
            {
                // All traffic cars are gathered here, whether or not traffic is on.
                foreach (var car in arena.Traffic.Cars)
                {
                    car.GetComponentsInChildren(some);
                    cars.AddRange(some);
                }
            }
            foreach (var shape in shapes)
                foreach (var car in cars)
                    if (car != null && car.enabled && car.gameObject.activeInHierarchy)
                        Physics.IgnoreCollision(shape, car);
        }

        /// <summary>
        /// Whether a body is one of the live loose pieces, by a linear search over at most
        /// MaxPieces.
        /// </summary>
        public bool Holds(Rigidbody body)
        {
            if (body == null) return false;
            foreach (var piece in pieces)
                if (piece.Body == body) return true;
            return false;
        }

        /// <summary>
        /// Turns off collision between every enabled collider of the live pieces and every enabled
        /// collider of the given car; pieces spawned later are not covered by this call.
        /// </summary>
        public void LetThrough(Rigidbody car)
        {
            car.GetComponentsInChildren(some);
            foreach (var piece in pieces)
            {
                if (piece.Body == null) continue;
                piece.Body.GetComponentsInChildren(found);
                foreach (var shape in found)
                {
                    if (!shape.enabled) continue;
                    foreach (var carShape in some)
                        if (carShape.enabled) Physics.IgnoreCollision(shape, carShape);
                }
            }
        }

        Bounds Outline(GameObject model)
        {
            // Extent of a model in its own frame, cached per model. It joins the eight corners of
            // each mesh's bounds, inactive children included, carried into the model's frame. A
            // model with no mesh gets a 1 m cube resting on its origin.
            if (outlines.TryGetValue(model, out var outline)) return outline;

            var any = false;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var relative = PropBatches.RelativeTo(model.transform, filter.transform);
                var bounds = filter.sharedMesh.bounds;
                for (var corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner pick −1 or +1 for x, y and z, so corners 0 to 7
                    // cover every sign combination.
                    var sign = new Vector3(corner & 1, corner >> 1 & 1, corner >> 2 & 1) * 2f - Vector3.one;
                    var point = relative.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, sign));
                    if (any)
                    {
                        outline.Encapsulate(point);
                    }
                    else
                    {
                        outline = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                }
            }
            return outlines[model] = any ? outline : new Bounds(Vector3.up * 0.5f, Vector3.one);
        }

        /// <summary>
        /// A random direction of length one, used as a stone's spin axis.
        /// </summary>
        Vector3 Random3()
            => new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f).normalized;

        // A unit cube, stone-coloured, for the pieces of a flight of stairs.
        static Mesh Shard()
        {
            var corners = new Vector3[8];
            for (var i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);

            var faces = new[]
            {
                new[] { 0, 2, 3, 1 },
                new[] { 4, 5, 7, 6 },
                new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 },
                new[] { 0, 4, 6, 2 },
                new[] { 1, 3, 7, 5 },
            };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Each face gets its own four vertices, so RecalculateNormals gives every face a flat
            // normal and the cube keeps hard edges.
            foreach (var face in faces)
            {
                var start = vertices.Count;
                foreach (var corner in face) vertices.Add(corners[corner]);
                // Two triangles per quad, fanned from its first vertex.
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            var stone = new Color32(166, 159, 146, 255);
            var mesh = new Mesh { name = "Stair stone" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Stone colour is carried as vertex colour on every vertex.
            mesh.SetColors(vertices.ConvertAll(_ => stone));
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Destroys only the mesh and material this component made itself; pieces are children of
        /// its transform.
        /// </summary>
        void OnDestroy()
        {
            if (shard != null) Destroy(shard);
            if (debris != null) Destroy(debris);
        }

        /// <summary>
        /// Ages each piece and removes it once its lie is over. A piece no camera sees goes at
        /// once; one in view is kept InSight more seconds, then shrinks over ShrinkSeconds. A
        /// toppled tree kept in view lies until 28 s, shrinks to nothing by 29 s and is then
        /// destroyed; one out of view at 8 s goes then.
        /// </summary>
        void Update()
        {
            // Runs backwards so RemoveAt does not skip the next piece.
            for (var i = pieces.Count - 1; i >= 0; i--)
            {
                var piece = pieces[i];
                // A piece whose object was destroyed, by Add's eviction or otherwise, is dropped
                // from the list.
                if (piece.Body == null)
                {
                    pieces.RemoveAt(i);
                    continue;
                }

                piece.Age += Time.deltaTime;
                // Shrunk is −1 until shrinking starts, then runs from 0 to 1.
                if (piece.Shrunk >= 0f)
                {
                    piece.Shrunk += Time.deltaTime / ShrinkSeconds;
                    piece.Body.transform.localScale = piece.Scale * Mathf.Max(0f, 1f - piece.Shrunk);
                    if (piece.Shrunk < 1f) continue;
                }
                else
                {
                    if (piece.Age < piece.Lie) continue;
                    if (Seen(piece))
                    {
                        // In view it is kept a while longer, then shrinks away rather than vanishing.
                        if (piece.Age < piece.Lie + InSight) continue;
                        // Frozen and without colliders while it shrinks, so a shrinking piece
                        // neither falls nor is hit.
                        piece.Body.isKinematic = true;
                        foreach (var collider in piece.Body.GetComponentsInChildren<Collider>())
                            collider.enabled = false;
                        piece.Shrunk = 0f;
                        continue;
                    }
                }

                Destroy(piece.Body.gameObject);
                pieces.RemoveAt(i);
            }
        }

        /// <summary>
        /// True when any renderer of the piece is visible to some camera.
        /// </summary>
        static bool Seen(Piece piece)
        {
            foreach (var renderer in piece.Renderers)
                if (renderer != null && renderer.isVisible) return true;
            return false;
        }

        /// <summary>
        /// One registered prop and whether it has broken; Broken is set once and never cleared.
        /// </summary>
        sealed class Prop
        {
            public Kind Kind;
            public Matrix4x4 Pose;
            public Vector3 Base;
            /// <summary>
            /// Where a car meets it; also its grid key and the centre of its span.
            /// </summary>
            public Vector3 Meet;
            /// <summary>
            /// Half-length vector along the ground, from the meet point to either end; zero for a
            /// prop that stands alone.
            /// </summary>
            public Vector3 Span;
            public GameObject Model;
            public Func<string, Material> Materials;
            /// <summary>
            /// Slices of shared meshes that draw it, collapsed by Hide.
            /// </summary>
            public List<(Mesh Mesh, int Start, int Count)> Ranges;
            public bool Broken;
            /// <summary>
            /// Street-light index, or -1 for none.
            /// </summary>
            public int Lamp = -1;
        }

        /// <summary>
        /// One loose physics object spawned by Copy or Shatter, tracked until Update destroys it.
        /// </summary>
        sealed class Piece
        {
            public Rigidbody Body;
            public Renderer[] Renderers;
            /// <summary>
            /// Local scale at spawn, which shrinking scales down from.
            /// </summary>
            public Vector3 Scale;
            public float Age;
            /// <summary>
            /// Seconds before it may be removed.
            /// </summary>
            public float Lie;
            public float Shrunk = -1f;
        }

        /// <summary>
        /// Values index the Kinds table, so the enum and the table must list the same kinds in the
        /// same order.
        /// </summary>
        public enum Kind
        {
            Tree,
            Lamp,
            Cone,
            Barrier,
            Billboard,
            Bench,
            Bin,
            BikeRack,
            Shelter,
            Kiosk,
            Signal,
            Hydrant,
            Scaffold,
            Hoarding,
            Post,
            Bollard,
            Pole,
            Block,
            Hedge,
            Wall,
            Railing,
            Shrub,
            Stairs,
        }
    }
}
