using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>The player's home: a garage on the lot with a bay for every car they own, a lift
    /// under the driven one, and strip lights everywhere. Owns its bounds for the minimap, the
    /// camera framing around it, and moving the driven car in and out, so the arena only decides
    /// when.</summary>
    public sealed class HomeGarage : MonoBehaviour, ILaunchPad
    {
        const int Bars = 7;
        const float BarInset = 0.45f;
        const float LampRange = 8f;
        const float LampIntensity = 2.6f;
        const float UnderglowRange = 4f;
        const float UnderglowIntensity = 9f;
        const float PadWide = 2.9f, PadLong = 5.6f;
        static readonly int DropId = Shader.PropertyToID("_Drop");

        static readonly Color Forecourt = new Color(0.20f, 0.195f, 0.21f);

        readonly List<Material> made = new List<Material>();
        readonly List<Renderer> shellParts = new List<Renderer>();
        readonly List<Renderer> arches = new List<Renderer>();
        readonly List<(Renderer part, float glow)> accentTubes = new List<(Renderer part, float glow)>();
        readonly List<(Renderer part, float glow)> accentGlows = new List<(Renderer part, float glow)>();
        readonly List<Renderer> strips = new List<Renderer>();
        readonly List<Renderer> backLights = new List<Renderer>();
        readonly List<Light> lamps = new List<Light>();
        readonly Dictionary<(Color, float), Material> glass = new Dictionary<(Color, float), Material>();
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();

        // Each bay's curtain of bars under its arch, lifted while that bay is looked at or
        // while its car has arrived in the driven one.
        Transform[][] curtains;
        Transform[] stands;
        string[] dressed;
        float[] lifted;

        Renderer floorPart;
        GarageDecor.LightMode lampMode;

        const float RoofSign = 1.5f, WallSign = 1f;
        const float CornerIn = 1.2f, CornerOut = 0.6f;
        const string Props = "GarageProps/Prefabs/";
        Transform wall, roofSign, leftCorner, rightCorner;
        int wallFor = -1, signFor = -1, leftFor = -1, rightFor = -1;
        Color wallColour, signColour;

        const float Fascia = 0.55f, Column = 0.4f, Overhang = 0.9f;

        VehicleActor car;
        bool framing, held;
        float began = -1f;

        void Bays(GarageData data)
        {
            var tall = 3.05f;
            int count = lot.BayCount;
            curtains = new Transform[count][];
            stands = new Transform[count];
            dressed = new string[count];
            lifted = new float[count];
            for (int bay = 0; bay < count; bay++)
            {
                var across = lot.BayOffset(bay);
                var arch = Neon("Bay arch", NeonTubes.Arch(new Vector2(3.7f, tall - 0.2f) * 100f, 45f, 14f, 11 + bay));
                arch.transform.localPosition = new Vector3(across - 1.85f, 0f, 0.12f);
                arches.Add(arch);

                var bayFloor = BayFloor(bay);
                var pad = Neon("Bay pad", NeonTubes.Arch(new Vector2(PadWide, PadLong) * 100f, 55f, 9f, 3 + bay));
                pad.transform.localRotation = Quaternion.Euler(90f, 180f, 0f);
                pad.transform.localPosition = new Vector3(across + 1.45f, 0.03f, bayFloor.z + 2.8f);
                accentTubes.Add((pad, LampIntensity));

                strips.Add(Box("Bay strip", new Vector3(across, tall + 0.5f, -4.2f), new Vector3(0.16f, 0.05f, 5.88f), null, false).GetComponent<Renderer>());
                backLights.Add(Box("Bay back light", new Vector3(across, 2.232f, -8.38f), new Vector3(2.64f, 0.05f, 0.04f), null, false).GetComponent<Renderer>());

                var lampObject = new GameObject("Bay light");
                var lamp = lampObject.AddComponent<Light>();
                lampObject.transform.SetParent(transform, false);
                lampObject.transform.localPosition = new Vector3(across, 3.1f, -4.2f);
                lamp.type = LightType.Point;
                lamp.range = LampRange;
                lamp.intensity = LampIntensity;
                lamp.shadows = LightShadows.None;
                lamps.Add(lamp);

                curtains[bay] = new Transform[Bars];
                for (int b = 0; b < Bars; b++)
                {
                    var bar = Box("Curtain bar", new Vector3(across, Rest(b), -0.05f), new Vector3(3.5f, 0.025f, 0.02f), null, false);
                    curtains[bay][b] = bar.transform;
                    accentGlows.Add((bar.GetComponent<Renderer>(), 1.6f));
                }

                stands[bay] = new GameObject("Bay stand").transform;
                stands[bay].SetParent(transform, false);
                stands[bay].localPosition = bayFloor;
                if (bay != DrivenBay) Show(bay, Kept(bay));
            }
        }

        /// <summary>Where bar <paramref name="bar"/> hangs while the curtain is down, counting
        /// up from the lowest bar.</summary>
        static float Rest(int bar)
        {
            var bottom = 0.35f;
            // The seven bars are spread evenly from 0.35 m up to 2.8 m, 2.45 / 6 ≈ 0.41 m apart.
            // Bar 0 is the lowest.
            return bottom + bar * 2.45f / (Bars - 1);
        }

        void Curtains()
        {
            var tall = 3.05f;
            for (int bay = 0; bay < curtains.Length; bay++)
            {
                // The driven bay opens only after Begin has set the start time. Any bay opens
                // while it is the one being shown.
                var seen = (bay == DrivenBay && began >= 0f) || bay == Showing;
                var toward = lifted[bay];
                // The fill runs on unscaled time, so a full lift or drop takes 1.2 seconds even
                // while the game is paused or slowed.
                lifted[bay] = Mathf.MoveTowards(toward, seen ? 1f : 0f, Time.unscaledDeltaTime / 1.2f);
                // Once the curtain has settled at 0 or 1, MoveTowards returns the same value and
                // the bars are left alone that frame.
                if (lifted[bay] == toward) continue;

                var bars = curtains[bay];
                for (int b = 0; b < bars.Length; b++)
                {
                    // Bars rise top-first: the highest bar (b = Bars - 1) starts at once, and each
                    // lower one starts 0.06 of the lift later. The 1.4 factor lets even the lowest
                    // bar (delay 0.36) reach the top before lifted hits 1, since 1.4 - 0.36 =
                    // 1.04.
                    var reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(lifted[bay] * 1.4f - (Bars - 1 - b) * 0.06f));
                    var bar = bars[b];
                    bar.localPosition = new Vector3(bar.localPosition.x,
                        Mathf.Lerp(Rest(b), tall - 0.04f, reach), bar.localPosition.z);
                    // A bar that has fully reached the top is hidden, so a lifted curtain leaves
                    // no stacked bars under the arch.
                    bar.gameObject.SetActive(reach < 1f);
                }
            }
        }

        /// <summary>Re-dress a bay: its player's own id and colours, so a friend crossing over
        /// finds the same car they have at home rather than ours in its place.</summary>
        public void Dress(int bay, string id, CarBuild build)
        {
            if (bay < 0 || bay >= stands.Length) return;
            // The key holds every build field that changes the look, so a repeat call with the
            // same car and dress is a no-op and does not rebuild the showpiece.
            string key = $"{id}|{build.Paint}|{build.Underglow}|{build.Finish}|{build.Pattern}|{build.Decal}|{build.Rim}|{build.Glow}|{build.Plate}|{build.Stance}";
            // The driven bay is never the clone's while the player's own car is standing in it.
            if (bay == DrivenBay && CarHome) key = "";
            // This comparison is why Dress can be called every frame without destroying and
            // re-creating the car.
            if (dressed[bay] == key) return;
            dressed[bay] = key;
            Show(bay, key == "" ? null : build);
        }

        /// <summary>The car the player has dressed for this bay, or null for the deck's: an arch
        /// must never be cleared for a car the player never bought.</summary>
        static CarBuild Kept(int bay)
        {
            var data = Garage.Data;
            return string.IsNullOrEmpty(data.Bays[bay]) ? null : data.Build(data.Bays[bay]);
        }

        void Undress()
        {
            for (int bay = 0; bay < dressed.Length; bay++)
                if (dressed[bay] != null)
                {
                    dressed[bay] = null;
                    // The driven bay goes back to empty, not to a kept car, because the player's
                    // own vehicle fills it.
                    Show(bay, bay == DrivenBay ? null : Kept(bay));
                }
        }

        /// <summary>True while the driven car is standing in its own bay, or has not arrived
        /// yet: otherwise there would be two cars there.</summary>
        bool CarHome
        {
            // The car counts as home within 3 m of its bay floor. Before Begin has given a car, it
            // counts as home only while began is unset.
            get { return car != null ? Vector3.Distance(car.transform.position, transform.TransformPoint(BayFloor(DrivenBay))) < 3f : began < 0f; }
        }

        void Show(int bay, CarBuild build)
        {
            var stand = stands[bay];
            // Children are destroyed back to front, so indexing stays valid while the loop runs.
            for (int i = stand.childCount - 1; i >= 0; i--) Destroy(stand.GetChild(i).gameObject);

            var database = VehicleDatabase.Load();
            var id = build?.Car;
            var entry = string.IsNullOrEmpty(id) || database == null ? null : database.Find(id);
            // An empty id, a missing database or an unknown car leaves the stand empty. This is
            // how null builds clear a bay.
            if (entry == null) return;

            var materials = new Dictionary<Renderer, Material[]>();
            var car = CarShowpiece.Put(entry, stand, materials, out var bounds);
            if (car == null) return;

            // The build stores its enum choices as ints and casts them back here. Out-of-range
            // values pass straight through to the styling calls.
            var underglow = (UnderglowPreset)build.Underglow;
            var owner = this.owner.ColorOf(this.owner.LocalParticipant);
            var accent = VehicleStyling.Accent(underglow, owner);
            CarShowpiece.Paint(this.owner, car, id, materials, build.Paint, (PaintFinish)build.Finish,
                (CarPattern)build.Pattern, (CarDecal)build.Decal, accent, made, (RimFinish)build.Rim);

            var glow = new Renderer[2];
            var lamps = new Light[1];
            CarShowpiece.Underglow(car, stand, bounds, glow, lamps, 4f);
            // With underglow off, the colour is fully transparent. Lamps and glow are still made,
            // just dark.
            var color = underglow == UnderglowPreset.Off ? Color.clear : VehicleStyling.UnderglowColor(underglow, owner);
            CarShowpiece.Light(this.owner, glow, lamps, color, UnderglowIntensity);
            CarShowpiece.Dress(this.owner, car, build, glow, lamps, color, UnderglowIntensity, made);
        }

        void Shell(GameObject part) { shellParts.Add(part.GetComponent<Renderer>()); }

        /// <summary>Re-skin the whole garage from its saved decor: materials, lamp colour and
        /// mode, and the wall, sign and corner dressing where those changed.</summary>
        public void Decorate(DecorBuild decor)
        {
            // Each saved index is clamped into its table, so stale or corrupt decor picks the
            // nearest valid entry instead of throwing.
            var style = GarageDecor.Styles[Mathf.Clamp(decor.Style, 0, GarageDecor.Styles.Length - 1)];
            var tint = GarageDecor.Tints[Mathf.Clamp(decor.Tint, 0, GarageDecor.Tints.Length - 1)];
            var floor = GarageDecor.Floors[Mathf.Clamp(decor.Floor, 0, GarageDecor.Floors.Length - 1)];
            var lights = GarageDecor.Lamps[Mathf.Clamp(decor.Lights, 0, GarageDecor.Lamps.Length - 1)];

            var shell = owner.SharedMaterial(style.Shell);
            foreach (var part in shellParts) part.sharedMaterial = shell;
            floorPart.sharedMaterial = owner.SharedMaterial(floor.Item2);

            // Glass caches materials by colour and strength, so repeated Decorate calls reuse
            // materials instead of making new ones.
            foreach (var arch in arches) arch.sharedMaterial = Glass(tint.Arch, 3.6f);
            foreach (var tube in accentTubes) tube.part.sharedMaterial = Glass(tint.Accent, tube.glow);
            foreach (var glow in accentGlows) glow.part.sharedMaterial = owner.GlowMaterial(tint.Accent, glow.glow, 0.3f);

            // A lamp preset with no colour of its own follows the tint's accent.
            var lightColour = lights.Colour ?? tint.Accent;
            foreach (var strip in strips) strip.sharedMaterial = owner.GlowMaterial(lightColour, 2.2f, 0.3f);
            foreach (var lamp in this.lamps) lamp.color = lightColour;
            lampMode = lights.Mode;

            var wall = (GarageDecor.Wall)Mathf.Clamp(decor.Wall, 0, GarageDecor.WallNames.Length - 1);
            foreach (var part in backLights)
            {
                part.sharedMaterial = owner.GlowMaterial(tint.Arch, 2f, 0.3f);
                // The back-light bars show only for the stripes wall. Their material is still set
                // every time, so switching to stripes later needs no rebuild.
                part.enabled = wall == GarageDecor.Wall.Stripes;
            }
            // The wall and sign are rebuilt only when their kind or colour changed. The -1
            // starting values force a build on the first Decorate.
            if (wallFor != (int)wall || wallColour != tint.Accent) BuildWall(wall, tint.Accent);
            if (signFor != decor.Sign || signColour != tint.Arch) BuildSign(decor.Sign, tint.Arch);
            // The assignment inside the call records the chosen props before the corner is built.
            // Side +1 is left and -1 is right, which mirrors the x of each piece.
            if (leftFor != decor.PropsLeft) leftCorner = BuildCorner(leftCorner, GarageDecor.Corner(GarageDecor.Slot.PropsLeft, leftFor = decor.PropsLeft), +1);
            if (rightFor != decor.PropsRight) rightCorner = BuildCorner(rightCorner, GarageDecor.Corner(GarageDecor.Slot.PropsRight, rightFor = decor.PropsRight), -1);
        }

        /// <summary>The dressing on the back wall, one set per bay: a neon sign or a tool
        /// board, depending on the chosen kind.</summary>
        void BuildWall(GarageDecor.Wall kind, Color accent)
        {
            wallFor = (int)kind;
            wallColour = accent;
            // The previous dressing is destroyed before the new one is made, so only one wall set
            // exists at a time.
            if (wall != null) Destroy(wall.gameObject);
            wall = new GameObject("Back wall dressing").transform;
            wall.SetParent(transform, false);

            var face = -8.38f;                          // just inside the inner wall
            var signs = new[] { NeonGlyphs.Kind.Flag, NeonGlyphs.Kind.Star, NeonGlyphs.Kind.Car };
            for (int bay = 0; bay < lot.BayCount; bay++)
            {
                var across = lot.BayOffset(bay);
                if (kind == GarageDecor.Wall.Signs)
                    Sign(wall, signs[bay % signs.Length], new Vector3(across, 2.16f, face + 0.05f), WallSign, accent, 3f);

                // For the stripes kind nothing is built here; the back lights stand in for it.
                if (kind != GarageDecor.Wall.Tools) continue;
                // A pegboard with tools on it.
                Box("Tool board", new Vector3(across, 1.75f, face + 0.03f), new Vector3(1.6f, 0.9f, 0.04f), owner.SharedMaterial(new Color(0.05f, 0.05f, 0.06f)), false).transform.SetParent(wall, true);
                var names = new[] { "WrenchLarge", "WrenchMedium", "Hammer", "Screwdriver" };
                for (int i = 0; i < names.Length; i++)
                    Prop(wall, names[i], new Vector3(across - 0.5f + i * 0.33f, 1.5f, face + 0.09f), 0f, 90f, 2f);
            }
        }

        /// <summary>One roof sign over the door, shared by every bay.</summary>
        void BuildSign(int choice, Color colour)
        {
            signFor = choice;
            signColour = colour;
            if (roofSign != null) Destroy(roofSign.gameObject);
            roofSign = new GameObject("Roof sign").transform;
            roofSign.SetParent(transform, false);

            var kind = GarageDecor.Signs[Mathf.Clamp(choice, 0, GarageDecor.Signs.Length - 1)].Item2;
            // A sign entry with no kind leaves the roof sign empty but still present, so the next
            // change destroys it cleanly.
            if (kind != null) Sign(roofSign, kind.Value, new Vector3(0f, 4.75f, -0.6f), RoofSign, colour, 3.5f);
        }

        /// <summary>One picture, upright and facing the front, scaled to the asked height and
        /// centred on <paramref name="middle"/>.</summary>
        void Sign(Transform under, NeonGlyphs.Kind kind, Vector3 middle, float tall, Color colour, float glow)
        {
            var mesh = NeonTubes.Sign(kind);
            if (mesh == null) return;
            var part = new GameObject("Sign " + kind.ToString());
            part.transform.SetParent(under, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Glass(colour, glow);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var size = mesh.bounds.size;
            // The 0.001 floor stops a flat mesh from dividing by zero.
            var scale = tall / Mathf.Max(0.001f, size.y);
            part.transform.localScale = Vector3.one * scale;
            // The bounds centre is scaled and taken away, so the picture's middle lands on the
            // asked point whatever the mesh pivot is.
            part.transform.localPosition = middle - mesh.bounds.center * scale;
        }

        /// <summary>A cluster of props stood in a back corner of the garage, mirrored for the
        /// side it is on. Dressing only: the props lose their colliders.</summary>
        Transform BuildCorner(Transform was, GarageDecor.Props props, int side)
        {
            if (was != null) Destroy(was.gameObject);
            var corner = new GameObject("Corner").transform;
            corner.SetParent(transform, false);
            // Corners sit 1.2 m in from each side wall and just in front of the back wall at -7.8.
            corner.localPosition = new Vector3(side * (lot.Width / 2f - CornerIn), 0f, -7.8f);
            foreach (var (prefab, spot, turn) in props.Pieces)
                Prop(corner, prefab, new Vector3(-side * spot.x, spot.y, spot.z), turn);
            return corner;
        }

        void Prop(Transform under, string name, Vector3 spot, float turn, float tilt = 0f, float scale = 1)
        {
            var asset = Resources.Load<GameObject>(Props + name);
            if (asset == null) return;
            var part = Instantiate(asset, under).transform;
            part.localScale *= scale;
            // The tilt turns the prop about x first and the turn then spins it about y. The
            // prefab's own rotation is kept underneath.
            part.localRotation = Quaternion.Euler(0f, turn, 0f) * Quaternion.Euler(tilt, 0f, 0f) * asset.transform.localRotation;
            // Colliders are removed, so props never block cars or camera casts.
            foreach (var collider in part.GetComponentsInChildren<Collider>(true)) Destroy(collider);
            var parts = part.GetComponentsInChildren<Renderer>(true);
            foreach (var piece in parts)
            {
                var materials = piece.sharedMaterials;
                for (int i = 0; i < materials.Length; i++) materials[i] = owner.CarTextured(materials[i]);
                piece.sharedMaterials = materials;
                // Props are moved to the default layer, so none of them stays on layer 6, which
                // the ground and camera casts leave out.
                piece.gameObject.layer = 0;
            }

            var bounds = Box(under, parts);
            // An untilted prop that is clearly deeper than it is wide is turned to lie along
            // the wall instead of sticking out from it.
            if (tilt == 0f && bounds.size.z > bounds.size.x * 1.15f)
            {
                part.localRotation = Quaternion.Euler(0f, 90f, 0f) * part.localRotation;
                // The bounds are measured again after the quarter turn, since the width and depth
                // have swapped.
                bounds = Box(under, parts);
            }
            // Squared to its bounds: pivots are everywhere in this pack, so a prop may not
            // already rest on the ground, or be centred on where it was asked to be.
            part.localPosition += new Vector3(spot.x - bounds.center.x, spot.y - bounds.min.y, spot.z - bounds.center.z);
        }

        static Bounds Box(Transform space, Renderer[] renderers)
        {
            // With no renderers the box stays empty at the origin, so a prop with nothing to draw
            // is moved by its asked spot only.
            var built = new Bounds();
            bool any = false;
            foreach (var renderer in renderers)
            {
                // Each world box's eight corners, carried into the given space.
                var world = renderer.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var far = space.InverseTransformPoint(world.center + Vector3.Scale(world.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the box. Encapsulating into a default Bounds would
                    // always take in the origin.
                    if (any) built.Encapsulate(far); else built = new Bounds(far, Vector3.zero);
                    any = true;
                }
            }
            return built;
        }

        void Lamps()
        {
            for (int i = 0; i < lamps.Count; i++)
            {
                var time = Time.unscaledTime;
                // Breathe swings 0.1 to 1.0 for every lamp together. Chase peaks at 1.0 with a 2.1
                // rad phase step per lamp, so the peaks sweep across the bays. Cubing the sine
                // keeps each peak short.
                var beat = lampMode == GarageDecor.LightMode.Breathe ? 0.55f + 0.45f * Mathf.Sin(time * 1.6f)
                    : lampMode == GarageDecor.LightMode.Chase ? 0.25f + 0.75f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(time * 2.2f - i * 2.1f)), 3f)
                    : 1f;
                lamps[i].intensity = LampIntensity * beat;
            }
        }

        /// <summary>True once the sink has finished and the car is below the garage floor.</summary>
        public bool Down => liftBegan >= 0f && Time.unscaledTime - liftBegan >= LiftFor * 2f;

        const float SlideFor = 0.7f, SinkFor = 1.9f;
        const float LiftDepth = 3.4f;
        const float ClosesAt = 2f;
        const float PitWide = 2.7f, PitLong = 5.4f;
        const float LiftFor = 1.2f;

        float liftBegan = -1f;
        float liftDrop;
        Pose liftFrom, liftTo;
        Material pit;
        Renderer pitPart, pitMask;
        bool liftLocked, liftClosing;

        /// <summary>The cruising car is home: from where it stands it slides onto its bay's lift,
        /// then sinks under the floor. Once per visit; without a car there is nothing to take.</summary>
        public void TakeDown()
        {
            if (liftBegan >= 0f || car == null) return;
            liftFrom = new Pose(car.transform.position, car.transform.rotation);
            liftTo = Parking;
            liftLocked = liftClosing = false;
            liftBegan = Time.unscaledTime;
        }

        /// <summary>Move the car down under the uprights. Position only: the chassis is never
        /// told it moved, so this is free and cannot feed back into the drivetrain.</summary>
        void Lifting()
        {
            if (liftBegan < 0f || car == null) return;
            var elapsed = Time.unscaledTime - liftBegan;
            // The sink starts only after the slide. For example, at 1.65 s fell = 0.5, so the drop
            // is 3.4 × 0.25 = 0.85 m.
            var fell = Mathf.Clamp01((elapsed - SlideFor) / SinkFor);
            liftDrop = LiftDepth * fell * fell;     // eases in
            var slid = Mathf.SmoothStep(0f, 1f, elapsed / SlideFor);
            car.transform.SetPositionAndRotation(
                Vector3.Lerp(liftFrom.position, liftTo.position, slid) + Vector3.down * liftDrop,
                Quaternion.Slerp(liftFrom.rotation, liftTo.rotation, slid));

            // Into the pit: only once it has settled onto the plate, and nothing under it to show.
            if (pit != null)
            {
                // The pit is shown from the end of the slide until Down. Its material follows the
                // current drop.
                pitPart.enabled = pitMask.enabled = elapsed >= SlideFor && !Down;
                pit.SetFloat(DropId, liftDrop);
            }

            // The flag makes the landing feedback fire once per lift.
            if (elapsed >= SlideFor && !liftLocked) { liftLocked = true; Locked(); }

            // Once it has sunk far enough, flash and cover the screen.
            if (elapsed < ClosesAt || liftClosing) return;
            liftClosing = true;
            ScreenFx.Flash(0.5f, 0f);
            ScreenFx.Cover();
        }

        /// <summary>The car has seated on the lift: a flash, sparks at the clamps and a hiss,
        /// so the driver can see it has landed.</summary>
        void Locked()
        {
            // Flash now and fade over the slide's length.
            ScreenFx.Flash(0f, SlideFor);

            var feedback = owner.Feedback;
            if (feedback == null) return;

            // Sparks at the four corners of the pit.
            var eye = transform.TransformPoint(BayFloor(DrivenBay)) + Vector3.up * 0.05f;
            // The sparks go at the four pit corners, ±1.35 m across and ±2.7 m along the facing.
            foreach (var across in new[] { -1f, 1f })
                foreach (var ahead in new[] { -1f, 1f })
                    feedback.Sparks(eye + lot.Across * (across * PitWide / 2f) + lot.Facing * (ahead * PitLong / 2f),
                        0.35f, default, 1.2f);

            feedback.PlayCueAt(eye, ProceduralSounds.Impact, 0.9f, 0.6f);
            feedback.PlayCueAt(eye, ProceduralSounds.TurboBlowOff, 0.6f, 0.7f);
        }

        (Vector3 eye, Vector3 look) LiftShot()
        {
            var car = transform.TransformPoint(BayFloor(DrivenBay));
            // The lift camera follows half the drop, so the car sinks in frame without the view
            // plunging with it.
            return (lot.BayDoor(DrivenBay) + lot.Facing * 3.6f - lot.Across * 0.8f + Vector3.up * PitWide,
                    car + Vector3.up * (0.4f - liftDrop * 0.5f));
        }

        PrototypeArena owner;
        GarageSite.Lot lot;

        /// <summary>Where to put the car: the driven bay's floor, raised to the car's height,
        /// square with the garage.</summary>
        public Pose Parking { get; private set; }

        /// <summary>How to drive a car out of its bay: the route across the forecourt, the lane
        /// it joins, and roughly where the road edge is (so it is not met with a penalty
        /// mid-lane). The lot knows all of this.</summary>
        public (Vector3[], float, float) WayOut { get; private set; }

        public int DrivenBay { get; private set; }
        /// <summary>
        /// Ready needs Begin to have run and the driven bay's curtain to be fully up.
        /// </summary>
        public bool Ready => began >= 0f && lifted[DrivenBay] >= 1f;

        /// <summary>Where the start camera is held while the player is at home: out past the
        /// lot's edge, looking back in at the driven bay.</summary>
        public (Vector3 eye, Vector3 look) StreetShot { get; private set; }

        /// <summary>Which bay the camera is to look at instead of the driven one, or null for
        /// none; set only for the viewing overview.</summary>
        public int? Showing { get; set; }

        /// <summary>The overview shows the whole garage from the street rather than down one
        /// bay.</summary>
        public bool Overview { get; set; }

        public static HomeGarage Build(PrototypeArena arena, GarageSite.Lot lot, Transform parent)
        {
            var home = new GameObject("Home garage").AddComponent<HomeGarage>();
            home.transform.SetParent(parent, false);
            // Resting on whatever ground is outside, not wherever the owned land was taken:
            // the lot is the authored plot, and this is the only place that looks at the map.
            lot = lot.Raised(Ground(lot) + 0.05f);
            home.transform.SetPositionAndRotation(lot.Door, lot.Rotation);
            home.owner = arena;
            home.lot = lot;
            var data = Garage.Data;
            var driven = data.BayOf(VehicleChoice.Id);
            // A driven car that has a bay uses it. Otherwise the saved driven index is clamped to
            // the lot's bays.
            home.DrivenBay = driven >= 0 ? driven : Mathf.Clamp(data.Driven, 0, lot.BayCount - 1);

            // Assemble must come before Decorate: Decorate paints shellParts, floorPart and the
            // lamps that these calls fill in.
            home.Assemble();
            home.BuildForecourt();
            home.Bays(data);
            home.Decorate(data.Decor);

            var mine = home.DrivenBay;
            home.Parking = new Pose(
                home.transform.TransformPoint(home.BayFloor(mine)) + Vector3.up * 0.55f,
                lot.Rotation);

            // Out through the bay door, into the bay's lane, then along the road.
            home.WayOut = (new[]
            {
                lot.BayDoor(mine) + lot.Facing * 2f,
                lot.BayLane(mine),
                lot.BayLane(mine) + lot.Heading * 12f,
            }, 4.5f, 3.5f);

            home.StreetShot = home.Shot(mine);
            // held is set so the next Update that wants no shot clears the camera frame rather
            // than leaving it on the street shot.
            home.framing = home.held = true;
            ChaseCamera.Framed = home.StreetShot;
            return home;
        }

        /// <summary>The solid ground wherever the lot was carved out: the forecourt has to
        /// meet it rather than hang over the pond, and the garage should not have to know
        /// which map it landed on to find that out.</summary>
        static float Ground(GarageSite.Lot lot)
        {
            // Transforms are synced first, so colliders moved this frame are in place for the
            // casts.
            Physics.SyncTransforms();
            // At least the door height less 5 cm. A 5 × 5 grid of casts covers the lot, taking the
            // highest hit below door + 2 m and leaving out layer 6 and triggers.
            float at = lot.Door.y - 0.05f;
            for (int across = -2; across <= 2; across++)
                for (int deep = 0; deep <= 4; deep++)
                    foreach (var hit in Physics.RaycastAll(
                        lot.Door + lot.Across * (across * lot.Width / 4.2f)
                                 - lot.Facing * (deep * 8.4f / 4.2f + 0.1f) + Vector3.up * 20f,
                        Vector3.down, 40f, ~(1 << 6), QueryTriggerInteraction.Ignore))
                        if (hit.point.y < lot.Door.y + 2f) at = Mathf.Max(at, hit.point.y);
            return at;
        }

        /// <summary>Is a point somewhere inside the deck's walls? The minimap asks this every
        /// frame.</summary>
        public bool Holds(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            // The inside runs from 1.5 m behind the door to the back wall's face, and across the
            // lot width.
            return local.z < -1.5f && local.z > -8.4f && Mathf.Abs(local.x) < lot.Width / 2f;
        }

        /// <summary>Any bay's floor, as inside-local: the pad you stand a car on, and the
        /// centre the stand, ramp and installs are fitted around.</summary>
        Vector3 BayFloor(int bay) { return new Vector3(lot.BayOffset(bay), 0f, -3.6f); }

        void Assemble()
        {
            var width = lot.Width;
            // Left unpainted here: Decorate dresses the shell.
            Material shellMaterial = null;

            floorPart = Box("Floor", new Vector3(0f, -0.6f, -4.35f), new Vector3(width + 0.6f, 1.2f, 8.7f), shellMaterial).GetComponent<Renderer>();
            Shell(Box("Back wall", new Vector3(0f, 1.3f, -8.55f), new Vector3(width + 0.6f, 4.6f, 0.3f), shellMaterial));
            Shell(Box("Left wall", new Vector3(-width / 2f - 0.15f, 1.3f, -4.35f), new Vector3(0.3f, 4.6f, 8.7f), shellMaterial));
            Shell(Box("Right wall", new Vector3(width / 2f + 0.15f, 1.3f, -4.35f), new Vector3(0.3f, 4.6f, 8.7f), shellMaterial));
            Shell(Box("Roof", new Vector3(0f, 3.75f, -3.9f), new Vector3(width + 0.8f, 0.3f, 9.6f), shellMaterial));
            Shell(Box("Front", new Vector3(0f, 3.325f, -0.15f), new Vector3(width + 0.6f, 0.55f, 0.3f), shellMaterial));

            // Pillars between the bays, each with a light strip down its face.
            float tall = 3.05f;
            for (int i = 1; i < lot.BayCount; i++)
            {
                var offset = lot.BayOffset(i) - 2.2f;
                Shell(Box("Column", new Vector3(offset, tall / 2f, -0.2f), new Vector3(0.4f, tall, 0.4f), shellMaterial));
                accentGlows.Add((Box("Column light", new Vector3(offset, tall / 2f, 0.01f), new Vector3(0.05f, tall - 0.3f, 0.03f), shellMaterial, false).GetComponent<Renderer>(), 2.4f));
            }

            // Roof line trim right across the front: the thing that reads as a garage from
            // the road.
            var points = new System.Collections.Generic.List<Vector2>();
            for (int i = 0; i <= 40; i++) points.Add(new Vector2((width + 0.6f) * 100f * i / 40f, 0f));
            var roofTrim = Neon("Roof edge", NeonTubes.Strokes(new System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> { points }, 12f, 3, "Roof edge"));
            roofTrim.transform.localPosition = new Vector3(-(width + 0.6f) / 2f, 3.52f, 0.78f);
            accentTubes.Add((roofTrim, 3.2f));
        }

        /// <summary>One sloped slab from the garage floor to the road just past the lot's edge;
        /// a downhill one runs a little further so it tucks under the road.</summary>
        void BuildForecourt()
        {
            var reach = Vector3.Dot(lot.Edge - lot.Door, lot.Facing) + 1f;
            var road = lot.Door + lot.Facing * reach;
            var rise = RoadAt(road) - lot.Door.y;
            var start = Vector3.zero;
            var end = new Vector3(0f, rise, reach);
            // A downhill slab is run 0.8 m further along its own slope, so its end tucks under the
            // road.
            if (rise < 0f) end += (end - start).normalized * 0.8f;
            var slope = Quaternion.LookRotation(end - start, Vector3.up);
            // The box is moved down half its 0.4 m thickness along the slope's up, so its top face
            // runs from the door to the road.
            Box("Forecourt", (start + end) / 2f - slope * Vector3.up * 0.2f,
                new Vector3(lot.Width + 0.6f, 0.4f, Vector3.Distance(start, end)),
                owner.SharedMaterial(Forecourt)).transform.localRotation = slope;
        }

        /// <summary>The road height under a point: the highest solid surface that is not this
        /// garage, or the terrain's height where nothing is hit.</summary>
        float RoadAt(Vector3 at)
        {
            Physics.SyncTransforms();
            var hits = Physics.RaycastAll(at + Vector3.up * 8f, Vector3.down, 16f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float top = float.MinValue;
            foreach (var hit in hits)
                if (!hit.collider.transform.IsChildOf(transform)) top = Mathf.Max(top, hit.point.y);
            // With no hit at all it falls back to the terrain, and then to the point's own height.
            return top > float.MinValue ? top : (ArenaWorld.GroundAt(owner.Arena.Terrain, at.x, at.z) ?? at.y);
        }

        (Vector3, Vector3) Shot(int bay)
        {
            float reach = Vector3.Dot(lot.Edge - lot.Door, lot.Facing) + lot.Street * Fascia + RoofSign;
            var height = lot.BayDoor(bay) + Vector3.up * 1.9f;
            // Run past the garage so the garage and its neon fill the frame: the shot is OF
            // the garage, not a car at its door.
            var eye = height + lot.Facing * reach + lot.Across * (lot.BayOffset(bay) * -0.35f);

            // Never through a wall: if the run past the garage ends in rock further on,
            // stop short of it, so the camera never ends up inside it.
            var ray = eye - height;
            // Hits on the garage itself do not shorten the shot. The camera stays at least 4 m out
            // and 0.6 m short of anything else.
            if (Physics.SphereCast(height, 0.4f, ray.normalized, out var hit, ray.magnitude, ~(1 << 6), QueryTriggerInteraction.Ignore)
                && !hit.collider.transform.IsChildOf(transform))
                eye = height + ray.normalized * Mathf.Max(4f, hit.distance - 0.6f);

            // Looking back in through the door and across the garage.
            var look = lot.BayDoor(bay) - lot.Facing * LampIntensity + Vector3.up * 1.1f + lot.Across * 2.2f;
            return (eye, look);
        }

        /// <summary>The driven car has arrived: its bay's curtain lifts for it.</summary>
        public void Begin(VehicleActor actor)
        {
            if (began >= 0f || actor == null) return;
            // Begin records the start once; a second call, or a null actor, is ignored.
            began = Time.time;
            car = actor;
        }

        void Update()
        {
            Curtains();
            Lamps();
            Lifting();

            // Hold the street shot until the car is clearly out past the lot's edge.
            if (framing)
            {
                // Framing ends for good once the car is past the lot edge plus the roof sign
                // margin, or if a started car is lost.
                framing = (began < 0f || car != null)
                    && (car == null || Vector3.Dot(car.transform.position - lot.Door, lot.Facing)
                       <= Vector3.Dot(lot.Edge - lot.Door, lot.Facing) + RoofSign);
            }
            // Outside the viewing modes any friend-dressed bays go back to their own cars.
            if (Showing == null && !Overview) Undress();

            // With no shot wanted the open camera takes over rather than freezing the last frame.
            var shot = liftBegan >= 0f && !Down
                ? LiftShot()
                : Showing != null ? BayShot(Showing.Value)
                : Overview ? OverviewShot() : framing ? StreetShot : ((Vector3, Vector3)?)null;
            // The camera is written only while a shot is wanted, or once on the frame it stops
            // wanting one, so other camera owners are not overwritten every frame.
            if (shot != null || held) ChaseCamera.Framed = shot;
            held = shot != null;
        }

        /// <summary>Pull well back down the deck and square-on to the whole of it: the
        /// viewing overview, showing off the garage rather than any one car.</summary>
        (Vector3, Vector3) OverviewShot()
        {
            return (lot.Door + lot.Facing * (Vector3.Dot(lot.Edge - lot.Door, lot.Facing) + lot.Street * Column + 2f) + Vector3.up * LiftDepth,
                    lot.Door - lot.Facing * 3.5f + Vector3.up * 2.2f + lot.Across * 3.2f);
        }

        /// <summary>From open ground just past the door, looking back in and across the bay:
        /// the car, the spotlight and the lift read together, and nothing of the street to
        /// one side or other shows round the curtain.</summary>
        (Vector3, Vector3) BayShot(int bay)
        {
            var car = transform.TransformPoint(BayFloor(bay));
            return (lot.BayDoor(bay) + lot.Facing * PadLong - lot.Across * 0.8f + Vector3.up * 1.6f,
                    car + Vector3.up * 0.5f + lot.Across * 1.1f);
        }

        Renderer Neon(string title, Mesh pixels)
        {
            var tubes = NeonTubes.InMetres(pixels);
            meshes.Add(tubes);
            var rim = new GameObject(title);
            rim.transform.SetParent(transform, false);
            rim.AddComponent<MeshFilter>().sharedMesh = tubes;
            var renderer = rim.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return renderer;
        }

        /// <summary>A glowing tube material, cached per colour and strength; without the tube
        /// shader it falls back to the shared glow material.</summary>
        Material Glass(Color colour, float glow)
        {
            if (glass.TryGetValue((colour, glow), out var shared)) return shared;
            var asset = Resources.Load<Shader>("Shaders/NeonTube");
            // Without the shader the glow fallback is cached too, so the load is not retried for
            // that key.
            if (asset == null) return glass[(colour, glow)] = owner.GlowMaterial(colour, glow, 0.3f);
            var material = new Material(asset) { name = "Neon tube" };
            // Linear colour times strength gives an HDR value, for example 0.5 × 3.6 = 1.8, so
            // bloom can pick it up.
            var hot = colour.linear * glow;
            material.SetVector("_Color", new Vector4(hot.r, hot.g, hot.b, 1f));
            materials.Add(material);
            return glass[(colour, glow)] = material;
        }

        /// <summary>A solid box, centred at <paramref name="local"/> (local space), sized in local metres.</summary>
        GameObject Box(string title, Vector3 local, Vector3 size, Material material, bool solid = true)
        {
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = title;
            slab.transform.SetParent(transform, false);
            slab.transform.localPosition = local;
            slab.transform.localScale = size;
            var renderer = slab.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            // Decorations cast no shadow and have no collider.
            renderer.shadowCastingMode = solid ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            // Destroy is deferred, so the collider still exists for the rest of this frame.
            if (!solid) Destroy(slab.GetComponent<Collider>());
            return slab;
        }

        void OnDestroy()
        {
            // The camera frame is let go only if this garage was the one holding it.
            if (held) ChaseCamera.Framed = null;
            ScreenFx.Uncover();
            // The meshes and materials this garage made are destroyed with it. Shared materials
            // from the arena are left alone.
            foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
            foreach (var material in materials) if (material != null) Destroy(material);
            foreach (var material in made) if (material != null) Destroy(material);
        }

    }
}
