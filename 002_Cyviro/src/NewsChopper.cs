/*
 * Puts a camera helicopter above the arena that picks a participant, or the flag, to follow, and
 * steers toward it each frame through a ChopperFlight. Join builds it from a model, repainting and
 * decorating it with rotor blurs, blinking lights, a searchlight with cookie and beam, and a
 * looping sound. Each Update asks Quarry for the target's position, velocity and a point ahead,
 * steps the flight with a camera-visibility flag and a safe height, then poses the model and
 * drives lights and sound. NewsDesk is separate: it queues typed news reports and decides which
 * one is read next and with which line.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// A news chopper that circles above the race or the flag and follows one participant at a time.
    /// It is cosmetic and local: it reports when its quarry outruns it or when it catches up again.
    public sealed class NewsChopper : MonoBehaviour
    {
        /// <summary>
        /// Turn rates are degrees per second, applied through Transform.Rotate scaled by the frame
        /// time; the distances are in world units.
        /// </summary>
        const float RotorTurn = 1250f;
        const float TailTurn = 3400f;
        const float Clearance = 12f;
        const float MostAbove = 70f;
        const float WithTheLeader = 240f;
        const float WaitAhead = 240f;
        const float WaitSeconds = 4.5f;
        const float StayWith = 8f;
        const float PoolBrightness = 1.6f;
        const float RotorRadius = 5.75f;

        static readonly int ColourId = Shader.PropertyToID("_Color");
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int StreaksId = Shader.PropertyToID("_Streaks");
        static readonly int ThroughId = Shader.PropertyToID("_Through");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Both events pass the followed participant id, which is -1 while the chopper is following
        /// the flag itself.
        /// </summary>
        public event Action<int> Outrun;
        public event Action<int> Caught;

        /// <summary>
        /// Meshes and materials created here, kept so OnDestroy can destroy them; the shared cookie
        /// texture is not added.
        /// </summary>
        readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        PrototypeArena arena;
        ChopperFlight flight;

        Transform rotor, tail, gimbal, cone;
        Light lamp;
        AudioSource sound;
        Renderer coneRenderer, beacon, strobe;

        Vector3 lastVelocity;
        Vector3 thrust;
        Vector3 heading = Vector3.forward;
        Vector3 ahead;
        /// <summary>
        /// lit, loud and arrived are 0 to 1 fades that restart from 0 after a jump; nextChoice,
        /// nextAhead and stayUntil are Time.time deadlines.
        /// </summary>
        float lit, loud, arrived, nextChoice, nextAhead, stayUntil;
        /// <summary>
        /// -1 means the flag is the quarry rather than a vehicle.
        /// </summary>
        int followed = -1;

        public static NewsChopper Join(PrototypeArena arena, IReadOnlyList<WorldLook> looks)
        {
            var mode = arena.Session.Rules.Mode;
            // Any other game mode gets no chopper, and a missing model also yields null, so
            // callers must handle a null result.
            if (mode != GameMode.Circuit && mode != GameMode.Drag && mode != GameMode.Sprint && mode != GameMode.FreeForAll)
                return null;
            var model = Resources.Load<GameObject>("CityProps/NewsChopper");
            if (model == null)
                return null;

            var body = Instantiate(model, arena.transform);
            body.name = "News chopper";
            var own = body.AddComponent<NewsChopper>();
            own.Build(arena, looks);
            return own;
        }

        void Build(PrototypeArena owner, IReadOnlyList<WorldLook> looks)
        {
            arena = owner;
            rotor = transform.Find("Rotor");
            tail = transform.Find("TailRotor");
            gimbal = transform.Find("Gimbal");

            var paint = StreetFurniture.Palette(arena, arena.Look);
            foreach (var part in GetComponentsInChildren<Renderer>())
            {
                var materials = part.sharedMaterials;
                // Materials whose name starts with "Glass" take the arena glass; every other slot
                // is repainted from the palette by its material name, with "Body" for an empty
                // slot.
                for (var m = 0; m < materials.Length; m++)
                    materials[m] = materials[m] != null && materials[m].name.StartsWith("Glass", StringComparison.Ordinal) ? arena.GlassMaterial : paint(materials[m] != null ? materials[m].name : "Body", true);
                part.sharedMaterials = materials;
                part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var disc = Disc();
            made.Add(disc);
            // One disc mesh serves both rotors; the tail disc is turned 90 degrees about Z so it
            // stands upright beside the tail.
            Blur(rotor, disc, new Vector3(RotorRadius, 1f, RotorRadius), Quaternion.identity);
            Blur(tail, disc, new Vector3(1.05f, 1f, 1.05f), Quaternion.Euler(0f, 0f, 90f));

            beacon = Blink("Beacon", new Color(1f, 0.08f, 0.06f), 0.34f);
            strobe = Blink("Strobe", Color.white, 0.3f);
            Lamp(looks);
            Sound();

            // This local shadows the field, so the initial position is taken from the local
            // participant's vehicle without choosing a quarry.
            var followed = arena.Vehicles[arena.LocalParticipant];
            // Starts 150 units ahead of the local vehicle, or at the arena origin without one, and
            // 56 units up.
            var sky = followed != null ? arena.SeenPosition(followed) + followed.transform.forward * 150f : arena.transform.position;
            flight = new ChopperFlight(sky + Vector3.up * 56f);
            transform.position = flight.Position;
        }

        /// The rotor blur: a unit disc of rings, faint toward the hub and brightest just inside the
        /// tip. One mesh serves both rotors; each is scaled to its own size.
        static Mesh Disc()
        {
            // The loop runs 0 to 56 inclusive, so the last spoke repeats the first at 2π and
            // closes the seam: 57 spokes of 5 rings give 285 vertices.
            const int sweeps = 56;
            // Ring radii in unit-disc terms; the first at 0.10 leaves a hole at the hub, and the
            // outer ring's colour has zero alpha so the rim fades out.
            var arc = new[] { 0.10f, 0.86f, 0.93f, 0.975f, 1f };
            var tint = new[]
            {
                new Color(0.5f, 0.45f, 0.7f, 0.02f), new Color(0.5f, 0.45f, 0.7f, 0.05f),
                new Color(1f, 0.16f, 0.52f, 0.12f), new Color(1f, 0.16f, 0.52f, 0.4f), new Color(1f, 0.16f, 0.52f, 0f),
            };
            var vertices = new List<Vector3>();
            var colours = new List<Color>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (var s = 0; s <= sweeps; s++)
            {
                var a = s * Mathf.PI * 2f / sweeps;
                for (var r = 0; r < arc.Length; r++)
                {
                    vertices.Add(new Vector3(Mathf.Cos(a) * arc[r], 0f, Mathf.Sin(a) * arc[r]));
                    colours.Add(tint[r]);
                    uvs.Add(new Vector2(0f, 0.5f));
                    // Each spoke except the last, and each ring except the outermost, starts one
                    // quad to the next spoke and next ring: 56 × 4 quads, 448 triangles.
                    if (s != sweeps && r != arc.Length - 1)
                    {
                        var i = s * arc.Length + r;
                        triangles.AddRange(new[] { i, i + arc.Length, i + 1, i + 1, i + arc.Length, i + arc.Length + 1 });
                    }
                }
            }
            var mesh = new Mesh { name = "Rotor blur" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Bounds are set by hand to span the unit radius in X and Z with a thin Y extent.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(2f, 0.1f, 2f));
            return mesh;
        }

        void Blur(Transform on, Mesh disc, Vector3 size, Quaternion turn)
        {
            // Without the rotor transform or a LightTrail material the blur is skipped and the
            // rotor spins unblurred.
            if (on == null || arena.Look.LightTrail == null)
                return;
            var go = new GameObject("Blur", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(on, false);
            go.transform.localRotation = turn;
            go.transform.localScale = size;
            go.GetComponent<MeshFilter>().sharedMesh = disc;

            // A per-chopper copy of the LightTrail material, registered in made so it is destroyed
            // with the chopper.
            var material = new Material(arena.Look.LightTrail) { name = "Rotor blur" };
            material.SetVector(BaseColorId, new Vector4(1f, 1f, 1f, 1f));
            made.Add(material);
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        Renderer Blink(string point, Color colour, float size)
        {
            var mount = transform.Find(point);
            // Returns null when the model has no such mount; Lights checks for that before
            // blinking.
            if (mount == null)
                return null;
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere primitive's collider is removed so the light cannot touch physics.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(mount, false);
            go.transform.localScale = Vector3.one * size;
            var part = go.GetComponent<Renderer>();
            part.sharedMaterial = arena.GlowMaterial(colour, 7f, 1f);
            part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return part;
        }

        /// The searchlight: a shadowless spot light with a soft cookie, mounted on the gimbal's beam
        /// point, plus a drawn cone using the first lamp cone material the world looks offer.
        void Lamp(IReadOnlyList<WorldLook> looks)
        {
            // Uses the gimbal's "Beam" child, falling back to the gimbal itself, or to the chopper
            // root when there is no gimbal.
            var aperture = gimbal != null ? gimbal.Find("Beam") : transform;
            lamp = new GameObject("Searchlight", typeof(Light)).GetComponent<Light>();
            lamp.transform.SetParent(aperture != null ? aperture : gimbal, false);
            lamp.type = LightType.Spot;
            lamp.color = new Color(0.84f, 0.93f, 1f);
            lamp.spotAngle = 18.9f;
            lamp.innerSpotAngle = 8.4f;
            lamp.range = 156.25f;
            lamp.cookie = Cookie();
            lamp.shadows = LightShadows.None;
            lamp.renderMode = LightRenderMode.ForcePixel;

            Material cone = null;
            foreach (var look in looks)
            {
                if (look != null && look.LampCone != null)
                {
                    cone = look.LampCone;
                    break;
                }
            }
            // Without any lamp cone material only the light is built; cone and coneRenderer stay
            // null and Lights skips the beam.
            if (cone == null)
                return;

            // The cone mesh and its material copy are registered in made for destruction.
            var mesh = StreetLights.Cone(20);
            var beam = new Material(cone) { name = "Searchlight beam" };
            beam.SetVector(ColourId, new Vector4(0.62f, 0.78f, 1f, 1f));
            beam.SetFloat(StrengthId, 0.09f);
            beam.SetFloat(StreaksId, 0.6f);
            beam.SetFloat(ThroughId, 1f);
            made.Add(mesh);
            made.Add(beam);

            this.cone = new GameObject("Searchlight beam", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            this.cone.SetParent(lamp.transform, false);
            this.cone.GetComponent<MeshFilter>().sharedMesh = mesh;
            coneRenderer = this.cone.GetComponent<MeshRenderer>();
            coneRenderer.sharedMaterial = beam;
            coneRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            coneRenderer.receiveShadows = false;
            coneRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            coneRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        /// The searchlight's cookie: bright through the middle and fading out well before its edge.
        static Texture2D cookie;

        /// <summary>
        /// Built once and cached in a static for all choppers, flagged DontSave and never destroyed
        /// by OnDestroy.
        /// </summary>
        static Texture2D Cookie()
        {
            if (cookie != null)
                return cookie;
            const int size = 128;
            cookie = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
            {
                name = "Searchlight",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Maps the pixel centre to -1..1 so radius is 0 at the middle and 1 at the edge
                // midpoints.
                var u = (x + 0.5f) / size * 2f - 1f;
                var v = (y + 0.5f) / size * 2f - 1f;
                var radius = Mathf.Sqrt(u * u + v * v);
                // Alpha is full up to radius 0.42 and smooth-fades to 0 by 0.98; the core term
                // adds a bright centre: radius 0 gives 255, radius 0.42 about 186, radius 0.98 or
                // more 0.
                var soft = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.98f, radius));
                var core = 0.72f + 0.28f * Mathf.Exp(-radius * radius / 0.05f);
                var a = (byte)Mathf.RoundToInt(Mathf.Clamp01(soft * core) * 255f);
                pixels[y * size + x] = new Color32(a, a, a, a);
            }
            cookie.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read or
            // edited afterwards.
            cookie.Apply(false, true);
            return cookie;
        }

        void Sound()
        {
            // A 3D looping source with linear rolloff from 30 to 430 units; it starts silent and
            // Update raises its volume.
            sound = gameObject.AddComponent<AudioSource>();
            sound.clip = ProceduralSounds.Chopper;
            sound.loop = true;
            sound.spatialBlend = 1f;
            sound.rolloffMode = AudioRolloffMode.Linear;
            sound.minDistance = 30f;
            sound.maxDistance = 430f;
            sound.dopplerLevel = 0.6f;
            sound.volume = 0f;
            sound.Play();
        }

        void Update()
        {
            // Frame time is capped at 0.05 s so a long hitch cannot fling the pose or fades; a
            // zero step, as when paused, does nothing.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f || flight == null)
                return;

            var quarry = Quarry();
            // Quarry runs first because it may call Retarget on the flight before the step.
            flight.Step(quarry, dt, Seen(), Height(quarry.Position.y));
            // Moved is read after Step; the new heading faces the quarry so the model regrows
            // already pointed at it.
            if (flight.Moved)
            {
                // After a jump the lights, sound and model size start again from nothing.
                lit = 0f;
                loud = 0f;
                arrived = 0f;
                lastVelocity = Vector3.zero;
                heading = Flat(quarry.Position - flight.Position).normalized;
            }
            // Outrun and Caught are read from the flight after every step and forwarded with the
            // current followed id.
            if (flight.Outrun)
                Outrun?.Invoke(followed);
            if (flight.Caught)
                Caught?.Invoke(followed);

            Pose(quarry, dt);
            Lights(dt);
            if (sound != null)
                sound.volume = loud = Mathf.MoveTowards(loud, 0.62f, dt / 1.2f);
        }

        ChopperFlight.Quarry Quarry()
        {
            if (Time.time >= nextChoice)
            {
                // A new quarry is considered at most once a second; in a race a switch also waits
                // until StayWith seconds have passed since the last one, otherwise it switches at
                // once.
                nextChoice = Time.time + 1f;
                var chosen = Choose();
                if (chosen != followed && (arena.Racing == null || Time.time >= stayUntil))
                {
                    followed = chosen;
                    stayUntil = Time.time + StayWith;
                    flight.Retarget();
                }
            }

            var vehicle = followed >= 0 ? arena.Vehicles[followed] : null;
            // With no vehicle, as while following the flag, the quarry is the flag position with
            // zero velocity.
            var position = vehicle != null ? arena.SeenPosition(vehicle) : arena.FlagPosition;
            var velocity = vehicle != null ? vehicle.Motor.Body.linearVelocity : Vector3.zero;
            // The point ahead is recomputed at most every half second and cached in ahead between
            // times.
            if (Time.time >= nextAhead)
            {
                nextAhead = Time.time + 0.5f;
                ahead = Ahead(position, velocity);
            }
            return new ChopperFlight.Quarry { Position = position, Velocity = velocity, Ahead = ahead };
        }

        /// In a race it follows the first participant still racing, unless the local player is
        /// still racing and far from that car, in which case it follows the local player. Otherwise
        /// it follows the flag carrier, the flag itself while it is charging or loose, or the local
        /// player.
        int Choose()
        {
            var session = arena.Session;
            var local = arena.LocalParticipant;
            if (arena.Racing != null)
            {
                // Starts from the local participant, so if everyone has finished the chopper stays
                // with the local player.
                var least = local;
                foreach (var id in arena.Racing.Order())
                {
                    if (!arena.Racing.Finished(id))
                    {
                        least = id;
                        break;
                    }
                }
                var nearest = arena.Vehicles[least];
                var own = arena.Vehicles[local];
                // The leader check is skipped when the local player has finished or either vehicle
                // is missing; if the local player leads, the distance is 0 and the leader is
                // returned.
                if (nearest != null && own != null && !arena.Racing.Finished(local)
                    && (nearest.transform.position - own.transform.position).sqrMagnitude >= WithTheLeader * WithTheLeader)
                {
                    return local;
                }
                return least;
            }
            var carrier = session.CarrierId;
            if (carrier.HasValue)
                return carrier.Value;
            // -1 makes Quarry follow the flag's position.
            return session.Flag == FlagPhase.Available || session.Flag == FlagPhase.Dropped ? -1 : local;
        }

        /// Where the quarry is heading: a point down the race route in a race, otherwise the
        /// nearest road top found ahead of it along its motion or toward its destination.
        Vector3 Ahead(Vector3 position, Vector3 velocity)
        {
            // Looks at least 240 units ahead, or 4.5 seconds of flat speed when that is farther:
            // 30 units/s gives 240, 60 units/s gives 270.
            var reach = Mathf.Max(WaitAhead, Flat(velocity).magnitude * WaitSeconds);
            if (arena.Racing != null && followed >= 0)
            {
                var route = arena.Racing.Route;
                var raced = (float)arena.Racing.Raced(followed) + reach;
                // On a looping route the distance wraps past the finish; on an open route it stops
                // at the end.
                var ahead = route.PointAt(route.Loop ? Mathf.Repeat(raced, route.Length) : Mathf.Min(raced, route.Length));
                return new Vector3(ahead.x, ahead.height, ahead.z);
            }
            // Aims along the motion when flat speed exceeds 4, otherwise toward the arena
            // destination.
            var fallback = Flat(velocity).magnitude > 4f ? Flat(velocity).normalized : Flat(arena.Destination - position).normalized;
            // Tries 15 probes, straight ahead first then 18 and 36 degrees each side, each at
            // full, three-quarter and one-and-a-quarter reach, taking the first where RoadTops
            // returns a height.
            foreach (var offset in new[] { 0, 18, -18, 36, -36 })
            {
                foreach (var near in new[] { 1f, 0.75f, 1.25f })
                {
                    var point = position + Quaternion.AngleAxis(offset, Vector3.up) * fallback * (reach * near);
                    var top = arena.RoadTops?.Top(point, point.y + 40f);
                    if (top != null)
                        return new Vector3(point.x, top.Value, point.z);
                }
            }
            // Reached when no probe finds a road or RoadTops is null, giving a straight point at
            // the original height.
            return position + fallback * reach;
        }

        bool Seen()
        {
            var camera = Camera.main;
            if (camera == null)
                return false;
            var at = camera.WorldToViewportPoint(flight.Position);
            // Counts as seen when in front of the camera and inside the viewport with a 10 percent
            // margin on each side.
            return at.z > 0f && at.x > -0.1f && at.x < 1.1f && at.y > -0.1f && at.y < 1.1f;
        }

        float Height(float road)
        {
            // Probes where the flight will be 0.9 s from now, so it climbs before reaching a tall
            // building.
            var ahead = flight.Position + flight.Velocity * 0.9f;
            var top = road + 36f;
            if (Physics.Raycast(new Vector3(ahead.x, road + 400f, ahead.z), Vector3.down, out var hit, 800f, -16577, QueryTriggerInteraction.Ignore))
                top = Mathf.Max(top, Mathf.Min(hit.point.y + Clearance, road + MostAbove));
            return top;
        }

        void Pose(ChopperFlight.Quarry quarry, float dt)
        {
            var velocity = flight.Velocity;
            // thrust is acceleration smoothed with a 5 per second exponential rate, so
            // single-frame spikes barely tilt the model.
            thrust = Vector3.Lerp(thrust, (velocity - lastVelocity) / dt, 1f - Mathf.Exp(-5f * dt));
            lastVelocity = velocity;

            var flat = Flat(velocity);
            // Above 16 units/s of flat speed the nose follows the motion; slower it turns toward
            // the quarry, and a flat vector shorter than 1 leaves the heading unchanged so
            // normalising never sees near-zero.
            var toward = flat.magnitude > 16f ? flat : Flat(quarry.Position - flight.Position);
            if (toward.sqrMagnitude > 1f)
                heading = Vector3.Slerp(heading, toward.normalized, 1f - Mathf.Exp(-2.4f * dt));

            // Pitch into the thrust and the speed, and bank into sideways thrust.
            var sideways = Vector3.Cross(Vector3.up, heading);
            // Degrees: 5 units/s² forward thrust gives 6, and 40 units/s flat speed adds 9.6, for
            // 15.6, within -16 to 24.
            var pitch = Mathf.Clamp(Vector3.Dot(thrust, heading) * 1.2f + Vector3.Dot(flat, heading) * 0.24f, -16f, 24f);
            var roll = Mathf.Clamp(-Vector3.Dot(thrust, sideways) * 1.8f, -32f, 32f);
            transform.SetPositionAndRotation(flight.Position, Quaternion.LookRotation(heading) * Quaternion.Euler(pitch, 0f, roll));

            // After a jump the model grows back from nothing.
            arrived = Mathf.MoveTowards(arrived, 1f, dt / 0.8f);
            transform.localScale = Vector3.one * arrived;

            if (rotor != null)
                rotor.Rotate(0f, RotorTurn * dt, 0f);
            if (tail != null)
                tail.Rotate(TailTurn * dt, 0f, 0f);
            if (gimbal != null)
                gimbal.rotation = Quaternion.LookRotation(flight.Lamp);
        }

        void Lights(float dt)
        {
            var now = Time.time;
            if (beacon != null)
                beacon.enabled = Mathf.Repeat(now, 1.1f) < 0.14f;
            if (strobe != null)
                strobe.enabled = Mathf.Repeat(now, 1.7f) < 0.05f || Mathf.Repeat(now - 0.2f, 1.7f) < 0.05f;

            lit = Mathf.MoveTowards(lit, 1f, dt / 1.4f);
            var aperture = lamp.transform.position;
            // Distance from the light to the spot the flight aims at, floored at 1 to keep
            // intensity above zero.
            var depth = Mathf.Max(1f, (flight.Spot - aperture).magnitude);
            var kept = 1f - Mathf.InverseLerp(100f, 150f, depth);
            // Multiplying by depth squared offsets distance falloff so the pool stays near equally
            // bright; kept fades it out between 100 and 150 units: depth 125 at full lit gives 1.6
            // × 15625 × 0.5 = 12500.
            lamp.intensity = PoolBrightness * depth * depth * kept * lit;

            if (cone == null)
                return;
            // The cone is scaled to the beam's radius at the spot and to its length, up to 150 metres.
            var radius = depth * Mathf.Tan(7f * Mathf.Deg2Rad);
            cone.localScale = new Vector3(radius, radius, Mathf.Min(depth, 150f));
            // The beam is hidden while the lamp is still near dark after a jump.
            coneRenderer.enabled = lit > 0.02f;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        void OnDestroy()
        {
            foreach (var asset in made)
            {
                // Destroys only the meshes and materials this chopper created; the model's own
                // assets and the shared cookie are left alone.
                if (asset != null)
                    Destroy(asset);
            }
        }
    }

    /// Queues news reports and picks the next one to read: stale reports are dropped unless they
    /// must be kept, the same kind is not repeated too soon, and heavier kinds go first.
    public sealed class NewsDesk
    {
        /// <summary>
        /// Seconds: a report older than Stale is dropped, Gap is added after each reading, and a
        /// kind must wait SameKind seconds before it is read again.
        /// </summary>
        public const double Stale = 5d;
        public const double Gap = 1.2d;
        public const double SameKind = 14d;

        readonly List<Waiting> waiting = new List<Waiting>();
        /// <summary>
        /// Time each kind was last read, for the SameKind spacing; turn counts readings per kind to
        /// rotate through its lines.
        /// </summary>
        readonly Dictionary<NewsKind, double> lastRead = new Dictionary<NewsKind, double>();
        readonly Dictionary<NewsKind, int> turn = new Dictionary<NewsKind, int>();
        double busyUntil;

        public void Report(NewsKind kind, double now, string who = "", string other = "") => waiting.Add(new Waiting(kind, who, other, now));

        /// <summary>
        /// Returns null while a reading plus its gap is still running, when nothing waits, or when
        /// every waiting kind was read too recently.
        /// </summary>
        public Item? Next(double now)
        {
            // Staleness is pruned before the busy check, so reports expire even while the desk is
            // talking.
            waiting.RemoveAll(line => now - line.At > Stale && !Keeps(line.Kind));

            if (now < busyUntil || waiting.Count == 0)
                return null;

            int chosen = -1;
            for (var i = 0; i < waiting.Count; i++)
            {
                var kind = waiting[i].Kind;
                // A kind is eligible if never read, read at least 14 s ago, or kept; among
                // eligible ones the highest weight wins, and the strict comparison keeps the
                // earliest queued on ties.
                if ((!lastRead.TryGetValue(kind, out var read) || now - read >= SameKind || Keeps(kind)) && (chosen < 0 || Weight(kind) > Weight(waiting[chosen].Kind)))
                    chosen = i;
            }
            if (chosen < 0)
                return null;

            var report = waiting[chosen];
            waiting.RemoveAt(chosen);
            lastRead[report.Kind] = now;

            var pool = NewsLines.Of(report.Kind);
            turn.TryGetValue(report.Kind, out var at);
            turn[report.Kind] = at + 1;
            // Lines rotate per kind: with a pool of three, successive readings use entries 0, 1,
            // 2, then 0 again.
            var (clip, voice, headline) = pool[at % pool.Length];

            return new Item(report.Kind, clip, voice, Loc.Format(headline, report.Who, report.Other));
        }

        /// <summary>
        /// The caller reports how long the chosen item takes to play; Next then waits that long
        /// plus Gap.
        /// </summary>
        public void Reading(double now, double seconds) => busyUntil = now + seconds + Gap;

        /// <summary>
        /// Kept kinds survive staleness and skip the SameKind wait, so they are read even if
        /// another of the same kind was just read.
        /// </summary>
        static bool Keeps(NewsKind kind)
        {
            switch (kind)
            {
                case NewsKind.FlagCaptured:
                case NewsKind.Winner:
                case NewsKind.SuddenDeath:
                case NewsKind.SignOff:
                case NewsKind.RaceStart:
                case NewsKind.FlagStart:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Higher weights are read first when several reports are eligible at once; unlisted kinds
        /// weigh 1.
        /// </summary>
        static int Weight(NewsKind kind)
        {
            switch (kind)
            {
                case NewsKind.FlagCaptured:
                case NewsKind.Winner:
                case NewsKind.SignOff:
                    return 5;
                case NewsKind.RaceStart:
                case NewsKind.FlagStart:
                case NewsKind.FinalLap:
                case NewsKind.SuddenDeath:
                    return 4;
                case NewsKind.FlagStolen:
                case NewsKind.FlagDropped:
                case NewsKind.Outrun:
                    return 3;
                case NewsKind.FlagTaken:
                case NewsKind.NewLeader:
                case NewsKind.Wanted:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// What Next hands back: the kind, the clip and voice from the line pool, and the formatted
        /// headline.
        /// </summary>
        public readonly struct Item
        {
            public readonly NewsKind Kind;
            public readonly string Clip, Voice, Headline;

            public Item(NewsKind kind, string clip, string voice, string headline)
            {
                Kind = kind;
                Clip = clip;
                Voice = voice;
                Headline = headline;
            }
        }

        /// <summary>
        /// A queued report with its names and the time it was reported, which Next compares against
        /// Stale.
        /// </summary>
        readonly struct Waiting
        {
            public readonly NewsKind Kind;
            public readonly string Who, Other;
            public readonly double At;

            public Waiting(NewsKind kind, string who, string other, double at)
            {
                Kind = kind;
                Who = who;
                Other = other;
                At = at;
            }
        }
    }
}
