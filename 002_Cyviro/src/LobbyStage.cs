/*
 * Builds a bright studio room far below the city the first time it is shown, then switches it on
 * and off as a whole. While it shows, its own camera and post-processing volume take over, the
 * world's fog, ambient light and reflection-probe settings are saved and replaced, and the city's
 * directional lights and chase camera are turned off; hiding it puts all of these back. SetSeat
 * places a car on a seat's stand only when what should be shown there changes, and relights the
 * seat's bay only when its state changes. Update sways the camera and pulses the bays still
 * searching, and OnDestroy restores the world and frees every material, mesh and profile the stage
 * made.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// Where the group waits: a studio room made of the shop's own walls, floor, ceiling,
    /// sign, tool wall and tyre rack. A soft light sits over each seat. When a seat is
    /// taken its car stands there under a spot, and when the seat is ready the stand
    /// glows — that is how everyone sees who is in and who is still choosing.
    ///
    /// The room is bright and clean on purpose: it is where people look at cars, so the
    /// cars are the brightest thing in it.
    ///
    /// Reflections: one realtime reflection probe over the cars, and a mirror strip under
    /// them.
    public sealed class LobbyStage : MonoBehaviour
    {
        /// <summary>
        /// LightBay maps each state to a colour and a strength: Ready is brightest (strips 2.6,
        /// lamp 4.5), Seated is middling (1.8, 3), and Searching is dimmest (1.2) with a lamp that
        /// Update pulses.
        /// </summary>
        public enum Bay { Searching, Seated, Ready }

        /// How many seats there are.
        public const int Seats = 4;

        // The room sits far away and below, with the city's sun off, so it can never be
        // confused with a street.
        static readonly Vector3 RoomAt = new Vector3(0f, -2400f, -60f);

        /// The parts the room is made from — the shop's own pieces.
        static readonly string[] RoomPieces =
        {
            "StudioFloor", "StudioWalls", "StudioCeiling", "StudioSign",
            "StudioToolWall", "StudioTyreRack"
        };

        /// Distance between seats.
        const float Spacing = 3.25f;

        /// Depth of the row, in metres.
        const float Row = 3f;

        /// How far each car is turned off square toward the camera.
        const float Turn = 14f;

        /// Each seat's glowing bay on the floor.
        const float BayLength = 5f;
        /// <summary>
        /// Width of a bay across the car; the bay's long sides sit at plus and minus half of this.
        /// </summary>
        const float BayWidth = 2.6f;

        /// <summary>
        /// Width of the bay's edge strips, and also the lobby camera's near clip plane.
        /// </summary>
        const float Strip = 0.05f;

        /// <summary>
        /// The lobby camera's field of view, in degrees.
        /// </summary>
        const float Lens = 48f;

        /// How far the camera sways, in degrees, and over how many seconds.
        const float Drift = 1.6f;
        /// <summary>
        /// Sway follows Drift times sin(2πt / 18), so it swings between -1.6 and +1.6 degrees once
        /// every 18 seconds; Drift is also the Searching lamp's resting brightness.
        /// </summary>
        const float DriftSeconds = 18f;

        /// The light cards around the room: their layer, brightness and size.
        const int CardLayer = 28;
        /// <summary>
        /// Brightness handed to the card's glow material.
        /// </summary>
        const float CardGlow = 2.6f;
        /// <summary>
        /// Height of the card centres above the floor.
        /// </summary>
        const float CardMiddle = 3.2f;
        /// <summary>
        /// Card height, also used as the mirror material's _Streak value.
        /// </summary>
        const float CardTall = 1.4f;
        /// <summary>
        /// Card thickness, also the height of each bay strip.
        /// </summary>
        const float CardThick = 0.02f;

        /// Where the room's camera watches from, and what it watches.
        static readonly Vector3 CameraAt = new Vector3(0f, 2.9f, -7.7f);
        /// <summary>
        /// Both points are local to the room's root and are turned into world points every frame,
        /// so moving the root moves the shot with it.
        /// </summary>
        static readonly Vector3 Aim = new Vector3(0f, 1.1f, 3f);

        /// Kept low so the lamps and signs carry the room.
        static readonly Color Ambient = new Color(0.07f, 0.06f, 0.11f);
        /// <summary>
        /// Searching cyan and Seated pink are the same colours as the room's neon lights in Lamps.
        /// </summary>
        static readonly Color SearchingGlow = new Color(0f, 0.94f, 1f);
        static readonly Color SeatedGlow = new Color(1f, 0.16f, 0.52f);
        static readonly Color ReadyGlow = new Color(0.22f, 1f, 0.08f);

        /// <summary>
        /// The seat transforms, made in Build; until then every entry is null, which TagAt checks.
        /// </summary>
        readonly Transform[] stands = new Transform[Seats];
        /// <summary>
        /// The car now standing on each seat, or null when the seat is empty.
        /// </summary>
        readonly Transform[] cars = new Transform[Seats];
        /// <summary>
        /// Height used for each seat's tag: 1.2 with no car, otherwise the car's bounds height, at
        /// least 0.8.
        /// </summary>
        readonly float[] roofs = new float[Seats];
        /// <summary>
        /// What each seat is showing, compared with a new key in SetSeat so the car is rebuilt only
        /// when something in it changes.
        /// </summary>
        readonly (string id, int paint, PaintFinish finish, CarPattern pattern, CarDecal decal, RimFinish rim, Color glow)[] showing =
            new (string, int, PaintFinish, CarPattern, CarDecal, RimFinish, Color)[Seats];
        /// <summary>
        /// Current state of each bay, so LightBay runs only on a change.
        /// </summary>
        readonly Bay[] bays = new Bay[Seats];
        /// <summary>
        /// The four edge strips that outline each seat's bay.
        /// </summary>
        readonly List<Renderer>[] strips = new List<Renderer>[Seats];
        /// <summary>
        /// The low point light inside each bay.
        /// </summary>
        readonly Light[] floorLights = new Light[Seats];
        /// <summary>
        /// Materials made while painting each seat's car; they belong to the stage and are
        /// destroyed when the car changes or the stage goes.
        /// </summary>
        readonly List<Material>[] made = new List<Material>[Seats];
        /// <summary>
        /// Only the directional lights this stage turned off, so hiding the room turns back on just
        /// those.
        /// </summary>
        readonly List<Light> suns = new List<Light>();

        /// <summary>
        /// The owner that supplies the look, palette and materials; it may be null, and most uses
        /// check for that.
        /// </summary>
        PrototypeArena arena;
        Transform set;
        /// The room alone, no cars: the lamps, the glowing bays and their floor lights.
        Transform room;
        Camera view;
        /// <summary>
        /// The city's chase camera, turned off while the room shows and on again when it hides.
        /// </summary>
        Camera city;
        Volume volume;
        ReflectionProbe probe;
        Material floorMaterial;
        Material mirrorMaterial;
        Mesh mirrorMesh;
        bool shown;
        /// The world's render settings while the room shows, put back when it goes.
        (bool fog, AmbientMode ambientMode, Color ambientLight, bool realtimeProbes) kept;

        public Camera View { get { return view; } }

        public bool Shown { get { return shown; } }

        /// <summary>
        /// Build reads the owner's look, palette and materials, so call this before the first Show.
        /// </summary>
        public void Initialize(PrototypeArena owner) { arena = owner; }

        /// Where a body's tag stands, above its roof.
        public Vector3 TagAt(int seat)
        {
            // Before the room is built there are no stands, so the tag goes to the origin.
            if (stands[seat] == null) return Vector3.zero;
            // With no car the roof is 1.2, so the tag stands 1.55 m above the stand.
            return stands[seat].position + Vector3.up * (roofs[seat] + 0.35f);
        }

        /// Show the stage or put it away. Called only while playing.
        public void Show(bool on)
        {
            // Repeat calls do nothing, so a second Show(true) cannot save the room's own settings
            // over the world's.
            if (on == shown) return;

            // The room is built on the first showing only; hiding before that finds no room and
            // stops.
            if (on && set == null) Build();
            if (set == null) return;

            shown = on;
            room.gameObject.SetActive(on);

            view.enabled = on;
            volume.enabled = on;

            if (on)
            {
                city = arena != null && arena.ChaseCamera != null
                    ? arena.ChaseCamera.GetComponent<Camera>()
                    : null;

                // Saved before anything is changed, so hiding restores exactly these values.
                kept = (RenderSettings.fog, RenderSettings.ambientMode, RenderSettings.ambientLight,
                    QualitySettings.realtimeReflectionProbes);

                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Ambient;
                // Makes the new flat ambient colour take effect at once.
                DynamicGI.UpdateEnvironment();

                suns.Clear();
                // Only enabled directional lights are turned off and remembered, so lights that
                // were already off stay off after the room hides.
                foreach (var sun in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (sun.type != LightType.Directional || !sun.enabled) continue;
                    sun.enabled = false;
                    suns.Add(sun);
                }

                if (city != null) city.enabled = false;

                // Realtime probes must be allowed for the probe to render; it renders once here
                // because it refreshes only when asked.
                QualitySettings.realtimeReflectionProbes = true;
                if (probe != null) probe.RenderProbe();
            }
            else
            {
                QualitySettings.realtimeReflectionProbes = kept.realtimeProbes;
                RenderSettings.fog = kept.fog;
                RenderSettings.ambientMode = kept.ambientMode;
                RenderSettings.ambientLight = kept.ambientLight;
                DynamicGI.UpdateEnvironment();

                // A light may have been destroyed while the room showed, so each is checked before
                // it is turned back on.
                foreach (var sun in suns) if (sun != null) sun.enabled = true;
                suns.Clear();

                if (city != null) city.enabled = true;
                city = null;
            }
        }

        /// Sit a body in a seat — or clear the seat — and light its bay.
        public void SetSeat(int seat, VehicleEntry entry, int paint, PaintFinish finish,
                            CarPattern pattern, CarDecal decal, Color accent,
                            RimFinish rim, Color underglow, Bay bay)
        {
            // Calls for a seat out of range, or before the room is built, are ignored.
            if (seat < 0 || seat >= Seats || set == null) return;

            // The tuple compares field by field, colours included; accent is not part of it, so a
            // change of accent alone does not repaint the car.
            var key = (entry != null ? entry.Id : null, paint, finish, pattern, decal, rim, underglow);
            if (!key.Equals(showing[seat])) PutCar(seat, entry, paint, finish, pattern, decal, accent, rim, underglow, key);

            // An unchanged state leaves the bay's material and lamp as they are.
            if (bay != bays[seat]) LightBay(seat, bay);
        }

        /// The camera sways slowly about the cars, and the bays still searching pulse.
        void Update()
        {
            if (!shown || view == null) return;

            // Unscaled time keeps the sway and pulse moving even when the game's time scale is
            // zero.
            float time = Time.unscaledTime;
            float sway = Drift * Mathf.Sin(time * Mathf.PI * 2f / DriftSeconds);
            var aim = set.TransformPoint(Aim);
            // Turns the camera's offset from the aim point about the world up axis; at t = 4.5 s
            // the sine is 1, so the camera is turned 1.6 degrees.
            view.transform.position = aim + Quaternion.Euler(0f, sway, 0f) * (set.TransformPoint(CameraAt) - aim);
            view.transform.LookAt(aim);

            for (int i = 0; i < Seats; i++)
            {
                // Only Searching bays pulse, at 1.6 + 1.2 sin(2.4t + i), so between 0.4 and 2.8;
                // adding the seat index shifts each seat's phase so they do not pulse together.
                if (floorLights[i] != null && bays[i] == Bay.Searching)
                    floorLights[i].intensity = Drift + 1.2f * Mathf.Sin(time * 2.4f + i);
            }
        }

        void OnDestroy()
        {
            // Puts the world's settings, lights and chase camera back before the room is
            // destroyed.
            if (shown) Show(false);
            if (set != null) Destroy(set.gameObject);

            // Frees the paint materials made for every seat.
            foreach (var bag in made) if (bag != null) foreach (var m in bag) Destroy(m);

            if (floorMaterial != null) Destroy(floorMaterial);
            if (mirrorMaterial != null) Destroy(mirrorMaterial);
            if (mirrorMesh != null) Destroy(mirrorMesh);

            // The profile from StudioProfile and its effects are destroyed here along with the
            // stage.
            if (volume != null && volume.sharedProfile != null)
            {
                foreach (var effect in volume.sharedProfile.components) Destroy(effect);
                Destroy(volume.sharedProfile);
            }
        }

        // -------------------------------------------------------------------------

        void Build()
        {
            // Everything in the room hangs under this root, placed at RoomAt, so every position
            // below is local to it.
            set = new GameObject("Lobby").transform;
            set.SetParent(transform, false);
            set.SetPositionAndRotation(RoomAt, Quaternion.identity);

            room = new GameObject("Room").transform;
            room.SetParent(set, false);

            // Either may be null; each use below falls back when it is.
            var look = arena != null ? arena.Look : null;
            var pick = look != null && arena != null ? StreetFurniture.Palette(arena, look) : null;

            if (look != null && look.PropMaterial != null)
            {
                // A copy, so raising its smoothness does not change the city's props.
                floorMaterial = new Material(look.PropMaterial) { name = "Lobby floor" };
                if (floorMaterial.HasProperty("_Smoothness")) floorMaterial.SetFloat("_Smoothness", 0.84f);
            }

            // The floor material must exist before the pieces are made, since Piece puts it on
            // their floor slots.
            foreach (var name in RoomPieces) Piece(name, pick);
            Lamps();
            Mirror(look);
            Reflections();
            LightCards();

            for (int i = 0; i < Seats; i++)
            {
                var pad = new GameObject($"Seat {i + 1}").transform;
                pad.SetParent(room, false);
                // Seats sit evenly about the middle: x = (i - 1.5) × 3.25, so -4.875, -1.625,
                // 1.625 and 4.875, all 3 m deep.
                pad.localPosition = new Vector3((i - (Seats - 1) / 2f) * Spacing, 0f, Row);
                // 180 degrees turns each car to face the camera, and the extra 14 angles it toward
                // the lens.
                pad.localRotation = Quaternion.Euler(0f, 180f + Turn, 0f);
                stands[i] = pad;

                roofs[i] = 1.2f;
                made[i] = new List<Material>();
                BayOf(i);

                bays[i] = (Bay)(-1);
                // Every seat starts Searching, with its lamp at Drift until Update begins the
                // pulse.
                LightBay(i, Bay.Searching);
            }

            // Made under the room's root at CameraAt; Update moves it every frame while the room
            // shows.
            view = new GameObject("Lobby camera", typeof(Camera)).GetComponent<Camera>();
            view.transform.SetParent(set, false);
            view.transform.localPosition = CameraAt;
            view.transform.LookAt(set.TransformPoint(Aim));
            view.targetTexture = null;

            view.fieldOfView = Lens;
            view.nearClipPlane = Strip;
            view.farClipPlane = 60f;
            // A depth of 10 draws this camera after cameras with lower depth.
            view.depth = 10f;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = Color.black;
            // The camera sees layers 0 and 29, where the room's pieces, mirror and bay strips sit;
            // the light cards on layer 28 are left out, so only the probe sees them.
            view.cullingMask = 1 << 0 | 1 << 29;

            volume = new GameObject("Lobby look", typeof(Volume)).GetComponent<Volume>();
            volume.transform.SetParent(set, false);
            // This camera reads volumes only from layer 30, which is where this volume sits.
            volume.gameObject.layer = 30;
            volume.isGlobal = true;
            volume.priority = 100f;
            volume.sharedProfile = GaragePreview.StudioProfile();

            var data = view.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.volumeLayerMask = 1 << 30;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.renderShadows = true;
            data.requiresColorOption = CameraOverrideOption.On;
            data.requiresDepthOption = CameraOverrideOption.On;

            // The room is built hidden; Show turns on the camera, volume and room together.
            view.enabled = false;
            volume.enabled = false;
            room.gameObject.SetActive(false);
        }

        // -------------------------------------------------------------------------
        // Scenery.

        void Piece(string name, System.Func<string, bool, Material> palette)
        {
            // A piece with no prefab under Resources/Studio is skipped.
            var prefab = Resources.Load<GameObject>("Studio/" + name);
            if (prefab == null) return;

            var piece = Instantiate(prefab, room, false).transform;
            piece.name = name;

            foreach (var graphic in piece.GetComponentsInChildren<Renderer>(true))
            {
                // Layer 29 puts every piece in view of both the lobby camera and the reflection
                // probe.
                graphic.gameObject.layer = 29;
                graphic.shadowCastingMode = ShadowCastingMode.On;
                graphic.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

                var props = graphic.sharedMaterials;
                for (int i = 0; i < props.Length; i++)
                {
                    // An empty slot counts as Body; a Floor slot takes the lobby floor when there
                    // is one, otherwise the palette is asked for Body in its place, and with no
                    // palette the slot gets a flat dark shared colour.
                    var source = props[i] != null ? props[i].name : "Body";
                    props[i] = source == "Floor" && floorMaterial != null
                        ? floorMaterial
                        : palette != null
                            ? palette(source == "Floor" ? "Body" : source, true)
                            : arena.SharedMaterial(new Color(.1f, .09f, .16f));
                }

                graphic.sharedMaterials = props;
            }
        }

        /// The room's own light: a key over each seat casting the shadow that grounds it,
        /// a fill from either side, a wash from the back, and a warm key behind the camera.
        void Lamps()
        {
            for (int i = 0; i < Seats; i++)
            {
                var x = (i - (Seats - 1) / 2f) * Spacing;
                // A key over each seat's x, 4.9 m up, aimed at the seat 0.5 m above the floor:
                // brightness 26, reach 9 m, cone 64 degrees with a 34 degree core.
                var key = Lamp(new Vector3(x, 4.9f, 2.1f), new Vector3(x, .5f, 3f),
                    new Color(1f, .97f, .93f), 26f, 9f, 64f, 34f);
                // Only these keys cast shadows; every other lamp is made without.
                key.shadows = LightShadows.Soft;
                key.shadowStrength = 0.8f;
            }

            Lamp(new Vector3(-7.5f, 2.9f, -4f), new Vector3(-2f, .6f, 3f),
                new Color(.93f, .95f, 1f), 14f, 14f, 70f, 30f);

            Lamp(new Vector3(7.5f, 2.9f, -4f), new Vector3(2f, .6f, 3f),
                new Color(.93f, .95f, 1f), 14f, 14f, 70f, 30f);

            Lamp(new Vector3(0f, 3.2f, 6.2f), new Vector3(0f, .6f, 3f),
                new Color(.72f, .84f, 1f), 20f, 12f, 90f, 40f);

            // Behind the camera, never in its view.
            Lamp(new Vector3(0f, 3.4f, -6.8f), new Vector3(0f, .6f, 3f),
                new Color(1f, .96f, .92f), 7f, 14f, 80f, 50f);

            var cyan = new Color(0f, .94f, 1f);
            var pink = new Color(1f, .16f, .52f);
            // Point lights in the bay colours: one low in the back, one high on each side wall.
            Glow(new Vector3(0f, .6f, 7.4f), cyan, 2.5f, 7f);
            Glow(new Vector3(-9.3f, 4.2f, 0f), pink, 2f, 7f);
            Glow(new Vector3(9.3f, 4.2f, 0f), pink, 2f, 7f);
        }

        /// <summary>
        /// The room sits at its root's origin, so room-local positions here are also root-local;
        /// the target is made a world point because LookAt takes one.
        /// </summary>
        Light Lamp(Vector3 at, Vector3 target, Color colour, float intensity, float range, float angle, float inner)
        {
            var lamp = new GameObject("Lobby lamp", typeof(Light)).GetComponent<Light>();
            lamp.transform.SetParent(room, false);
            lamp.transform.localPosition = at;
            lamp.type = LightType.Spot;
            lamp.color = colour;
            lamp.intensity = intensity;
            lamp.range = range;
            lamp.spotAngle = angle;
            lamp.innerSpotAngle = inner;
            lamp.shadows = LightShadows.None;

            lamp.transform.LookAt(set.TransformPoint(target));
            return lamp;
        }

        Light Glow(Vector3 at, Color colour, float intensity, float range)
        {
            var light = new GameObject("Lobby neon", typeof(Light)).GetComponent<Light>();
            light.transform.SetParent(room, false);
            light.transform.localPosition = at;
            light.type = LightType.Point;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            return light;
        }

        // -------------------------------------------------------------------------
        // The bays: strips that mark each one on the floor, and a low light inside it.

        void BayOf(int seat)
        {
            // Strips and light are children of the stand, so they turn with the seat's 14 degree
            // angle.
            var stand = stands[seat];

            void Side(Vector3 at, Vector3 size)
            {
                var strip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the strips take no part in physics.
                Destroy(strip.GetComponent<Collider>());
                strip.name = "Bay";
                strip.layer = 29;
                strip.transform.SetParent(stand, false);
                strip.transform.localPosition = at;
                strip.transform.localScale = size;

                var draw = strip.GetComponent<MeshRenderer>();
                draw.shadowCastingMode = ShadowCastingMode.Off;
                draw.receiveShadows = false;
                strips[seat].Add(draw);
            }

            strips[seat] = new List<Renderer>();
            // The long sides run 5 m at x = ±1.3; the ends are 2.65 m wide so they cover the
            // corners; all sit 0.012 m above the floor.
            Side(new Vector3(-BayWidth / 2f, .012f, 0f), new Vector3(Strip, CardThick, BayLength));
            Side(new Vector3(BayWidth / 2f, .012f, 0f), new Vector3(Strip, CardThick, BayLength));
            Side(new Vector3(0f, .012f, -BayLength / 2f), new Vector3(BayWidth + Strip, CardThick, Strip));
            Side(new Vector3(0f, .012f, BayLength / 2f), new Vector3(BayWidth + Strip, CardThick, Strip));

            // Colour and strength are left to LightBay, which runs right after the seat is built.
            floorLights[seat] = new GameObject("Bay light", typeof(Light)).GetComponent<Light>();
            floorLights[seat].transform.SetParent(stand, false);
            floorLights[seat].transform.localPosition = new Vector3(0f, .35f, 0f);
            floorLights[seat].type = LightType.Point;
            floorLights[seat].range = 4.5f;
            floorLights[seat].shadows = LightShadows.None;
        }

        void LightBay(int seat, Bay bay)
        {
            bays[seat] = bay;

            // Any state not Ready or Seated is lit as Searching.
            var glow = bay == Bay.Ready ? ReadyGlow : bay == Bay.Seated ? SeatedGlow : SearchingGlow;

            float intensity = bay == Bay.Ready ? 2.6f : bay == Bay.Seated ? 1.8f : 1.2f;

            // With no owner there is no material, so the strips keep what they have while the lamp
            // still changes.
            var material = arena != null
                ? arena.GlowMaterial(glow, intensity, 1f)
                : null;

            foreach (var strip in strips[seat]) if (strip != null && material != null) strip.sharedMaterial = material;

            var lamp = floorLights[seat];
            if (lamp == null) return;

            lamp.color = glow;
            // Searching starts at Drift, and Update then pulses it.
            lamp.intensity = bay == Bay.Ready ? 4.5f : bay == Bay.Seated ? 3f : Drift;
        }

        // -------------------------------------------------------------------------
        // Cars.

        void PutCar(int seat, VehicleEntry entry, int paint, PaintFinish finish, CarPattern pattern,
                    CarDecal decal, Color accent, RimFinish rim, Color underglow,
                    (string, int, PaintFinish, CarPattern, CarDecal, RimFinish, Color) key)
        {
            // The key is stored first, so an empty seat or a failed put is not tried again until
            // the key changes.
            showing[seat] = key;

            // The old car and its paint materials go before a new one is put.
            if (cars[seat] != null) Destroy(cars[seat].gameObject);
            cars[seat] = null;

            foreach (var graphic in made[seat]) Destroy(graphic);
            made[seat].Clear();
            roofs[seat] = 1.2f;

            // A null entry leaves the seat empty, with the roof back at 1.2.
            if (entry == null || arena == null) return;

            var borrowed = new Dictionary<Renderer, Material[]>();
            // Put fills the borrowed map with each renderer's materials, and Paint reads that same
            // map, so both must see it.
            Transform car = cars[seat] = CarShowpiece.Put(entry, stands[seat], borrowed, out var bounds);
            if (car == null) return;
            // A floor of 0.8 keeps the tag from sinking into a very low or flat car.
            roofs[seat] = Mathf.Max(bounds.size.y, .8f);

            CarShowpiece.Paint(arena, car, entry.Id, borrowed, paint, finish, pattern, decal, accent, made[seat], rim);

            // A colour with zero alpha means no underglow.
            if (underglow.a <= 0f) return;

            // Underglow fills these two renderers and one light, and Light then colours them.
            var under = new Renderer[2];
            var beam = new Light[1];
            CarShowpiece.Underglow(car, stands[seat], bounds, under, beam, 4.5f);
            CarShowpiece.Light(arena, under, beam, underglow, 13f);
        }

        // -------------------------------------------------------------------------

        /// A mirror sheet across the floor under the cars, so every seat reads on a
        /// glossy floor.
        void Mirror(WorldLook look)
        {
            // Takes the shader from the look's road mirror when there is one, otherwise finds it
            // by name; with neither there is no mirror.
            var shader = look != null && look.RoadMirror != null ? look.RoadMirror.shader : Shader.Find("Cyviro/WetRoad");
            if (shader == null) return;

            // A copy, so the settings below do not change the road's own mirror.
            mirrorMaterial = look != null && look.RoadMirror != null
                ? new Material(look.RoadMirror)
                : new Material(shader);
            mirrorMaterial.name = "Lobby floor mirror";
            mirrorMaterial.SetFloat("_Strength", .65f);
            mirrorMaterial.SetFloat("_Wet", 1f);
            mirrorMaterial.SetFloat("_Gloss", .025f);
            mirrorMaterial.SetFloat("_Streak", CardTall);

            // Across the room under the cars, just above the shop's own floor.
            var halfW = 9.95f;
            var halfL = 7.95f;
            mirrorMesh = new Mesh { name = "Lobby floor mirror" };
            mirrorMesh.SetVertices(new List<Vector3>
            {
                new Vector3(-halfW, .004f, -halfL),
                new Vector3(-halfW, .004f, halfL),
                new Vector3(halfW, .004f, halfL),
                new Vector3(halfW, .004f, -halfL)
            });

            mirrorMesh.SetUVs(0, new List<Vector4>
                {
                    new Vector4(0, 0, 4, 0),
                    new Vector4(0, 16, 4, 0),
                    new Vector4(0, 16, 4, 0),
                    new Vector4(0, 0, 4, 0)
                });

            // Always wet.
            var everywhere = new Vector4(0, 999, 0, 0);
            mirrorMesh.SetUVs(1, new List<Vector4> { everywhere, everywhere, everywhere, everywhere });

            // Two triangles wound clockwise seen from above, so the face and its recalculated
            // normals point up.
            mirrorMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mirrorMesh.RecalculateNormals();
            mirrorMesh.RecalculateBounds();

            // Layer 29 puts the mirror in view of the lobby camera and the probe.
            var holder = new GameObject("Floor mirror", typeof(MeshFilter), typeof(MeshRenderer))
            {
                layer = 29
            };

            holder.transform.SetParent(room, false);

            holder.GetComponent<MeshFilter>().sharedMesh = mirrorMesh;
            var draw = holder.GetComponent<MeshRenderer>();
            draw.sharedMaterial = mirrorMaterial;
            draw.shadowCastingMode = ShadowCastingMode.Off;
            draw.receiveShadows = false;
        }

        /// A probe over the cars so paint, chrome and glass reflect the room. It renders
        /// only when asked, which is when the room opens.
        void Reflections()
        {
            // Placed 1.2 m above the room's floor, in the middle of the row of seats.
            probe = new GameObject("Lobby reflections", typeof(ReflectionProbe)).GetComponent<ReflectionProbe>();
            probe.transform.SetParent(room, false);
            probe.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            probe.mode = ReflectionProbeMode.Realtime;
            // With scripted refresh the probe renders only when Show calls RenderProbe, so it does
            // not follow later changes in the room.
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.NoTimeSlicing;

            // The box spans the room, about 20 by 16 m, from just under the floor to about 6.1 m
            // up; box projection lines reflections up with those walls.
            probe.size = new Vector3(20, 6.2f, 16);
            probe.center = new Vector3(0f, 1.8f, 0f);
            probe.boxProjection = true;
            probe.resolution = 256;
            probe.hdr = true;
            probe.importance = 10;

            // The room and the light cards.
            probe.cullingMask = 1 << CardLayer | 1 << 29;
            probe.clearFlags = ReflectionProbeClearFlags.SolidColor;
            probe.backgroundColor = Color.black;
            probe.nearClipPlane = .1f;
            probe.farClipPlane = 30f;
        }

        /// Glowing panels along the front and the sides, for the paint to reflect.
        void LightCards()
        {
            // One shared white material for every card.
            var glow = arena != null ? arena.GlowMaterial(Color.white, CardGlow, 1f) : null;

            void Card(Vector3 at, Vector3 size)
            {
                var card = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(card.GetComponent<Collider>());
                card.name = "Light card";
                card.layer = CardLayer;
                card.transform.SetParent(room, false);
                card.transform.localPosition = at;
                card.transform.localScale = size;

                var draw = card.GetComponent<MeshRenderer>();
                draw.sharedMaterial = glow;
                draw.shadowCastingMode = ShadowCastingMode.Off;
                draw.receiveShadows = false;
            }

            // Without a glow material no cards are made.
            if (glow == null) return;

            // A 16 m card across the front at the camera's depth, and a 13 m card down each side
            // wall.
            Card(new Vector3(0f, CardMiddle, -7.7f), new Vector3(16f, CardTall, CardThick));
            Card(new Vector3(-9.7f, CardMiddle, 0f), new Vector3(CardThick, CardTall, 13f));
            Card(new Vector3(9.7f, CardMiddle, 0f), new Vector3(CardThick, CardTall, 13f));
        }
    }
}
