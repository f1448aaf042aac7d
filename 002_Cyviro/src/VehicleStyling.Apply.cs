using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Laying a car's styling on it: the paint's finish and livery on its hull materials, the
    /// rims and tyres, the underglow, the number plate and the stance. The showroom stages do it
    /// through CarShowpiece; a car in the arena through Apply.
    /// </summary>
    public static partial class VehicleStyling
    {
        /// <summary>The hull materials the car's paint sits in: palette ones and the plain paint.</summary>
        const string PaintName = "Paint";

        const float UnderglowLamp = 6f, UnderglowRange = 3.5f;

        /// <summary>
        /// What a car in the arena wears: the driver's own worn loadout on the local car, with
        /// its garage build's stance; the loadout the match hands out on every other car.
        /// </summary>
        public static void Apply(VehicleActor vehicle, PrototypeArena arena, bool human)
        {
            if (vehicle == null || arena == null) return;
            Loadout worn = human ? Loadout.Worn() : arena.LoadoutOf(vehicle.ParticipantId).Checked();
            Dress(vehicle, arena, human, (UnderglowPreset)worn.Underglow, (PaintFinish)worn.Finish, (CarPattern)worn.Pattern,
                (CarDecal)worn.Decal, (RimFinish)worn.Rim, (GlowMotion)worn.Glow, (PlateStyle)worn.Plate,
                human ? (CarStance)Garage.Driven.Stance : CarStance.Stock);
        }

        /// <summary>The local car in the menu's choices, before they are kept: the rest of its look as worn.</summary>
        public static void Apply(VehicleActor vehicle, PrototypeArena arena, UnderglowPreset underglow, PaintFinish finish, CarPattern pattern, CarDecal decal)
        {
            if (vehicle == null || arena == null) return;
            Loadout worn = Loadout.Worn();
            Dress(vehicle, arena, true, underglow, finish, pattern, decal,
                (RimFinish)worn.Rim, (GlowMotion)worn.Glow, (PlateStyle)worn.Plate, (CarStance)Garage.Driven.Stance);
        }

        static void Dress(VehicleActor vehicle, PrototypeArena arena, bool human, UnderglowPreset underglow, PaintFinish finish,
            CarPattern pattern, CarDecal decal, RimFinish rim, GlowMotion motion, PlateStyle plate, CarStance stance)
        {
            Styled styled = vehicle.GetComponent<Styled>();
            if (styled == null) styled = vehicle.gameObject.AddComponent<Styled>();
            // Whatever an earlier call laid on comes off first, so styling twice is styling once.
            styled.Undress();

            // The model VehiclePresentation put in; a car without one is styled on its own parts,
            // and never lowered, since its root is the body the physics moves.
            Transform model = vehicle.transform.Find("Model");
            Transform frame = model != null ? model : vehicle.transform;
            int id = vehicle.ParticipantId;
            Color paint = arena.ColorOf(id);
            Color accent = Accent(underglow, paint);
            string group = human ? VehicleChoice.Entry?.Group : null;
            // The presentation gives a model's plain "Paint" slots the arena's shared paint of
            // the car's colour, which carries no name of its own: that one is hull too.
            Material flat = arena.PaintMaterial(paint);
            bool Hull(Material m) => m != null && (PaintBox(m.name).HasValue || m == flat);

            var renderers = new List<Renderer>();
            var hulls = new List<Renderer>();
            foreach (Renderer part in frame.GetComponentsInChildren<Renderer>(true))
            {
                // Plates and tubes an earlier call laid on may still stand till the frame ends.
                if (part == null || !part.enabled || part.name == "Plate" || part.name == "Underglow") continue;
                renderers.Add(part);
                if (Array.Exists(part.sharedMaterials, Hull)) hulls.Add(part);
            }
            Bounds body = BodyBox(frame, hulls);
            float gloss = arena.Look != null ? arena.Look.PaintGloss : 0.65f;
            foreach (Renderer part in hulls)
            {
                Material[] own = part.sharedMaterials;
                Material[] worn = (Material[])own.Clone();
                for (int m = 0; m < worn.Length; m++)
                {
                    if (!Hull(worn[m])) continue;
                    var painted = new Material(worn[m]) { name = worn[m].name };
                    ApplyFinish(painted, finish, gloss);
                    ApplyFrame(painted, part, frame, body);
                    ApplyLivery(painted, pattern, decal, accent);
                    ApplyTyre(painted, part, group);
                    ApplyRim(painted, rim, accent);
                    styled.Made.Add(painted);
                    worn[m] = painted;
                }
                styled.Own[part] = own;
                part.sharedMaterials = worn;
            }

            if (model != null)
            {
                styled.Lowered = Drop(stance);
                model.localPosition += Vector3.up * styled.Lowered;
                styled.Model = model;
            }

            string name = human ? PlayerName.Current : "P" + (id + 1);
            int seed = (human ? VehicleChoice.Id.Length * 997 + VehicleChoice.Paint : id * 7919) & int.MaxValue;
            Plate(arena, frame, BodyBox(frame, renderers), PlateText(plate, name, seed), styled.Made);

            Color glow = UnderglowColor(underglow, paint);
            if (model == null)
            {
                // The box car has its underglow strips built in: they take the preset's colour.
                foreach (Renderer strip in renderers)
                {
                    if (!strip.name.StartsWith("Underglow ", StringComparison.Ordinal)) continue;
                    styled.Own[strip] = strip.sharedMaterials;
                    strip.sharedMaterial = arena.GlowMaterial(glow.a > 0f ? glow : Color.black,
                        glow.a > 0f && arena.Look != null ? arena.Look.UnderglowGlow * 0.5f : 0f, 1f);
                }
                return;
            }
            if (glow.a <= 0f) return;
            // Two tubes under every car, laid in the car's own space with the model's foot as the
            // stand; the driver's own car also casts its light on the road.
            var tubes = new Renderer[2];
            var lamps = new Light[human ? 1 : 0];
            CarShowpiece.Underglow(vehicle.transform, model, BodyBox(vehicle.transform, hulls.Count > 0 ? hulls : renderers),
                tubes, lamps, UnderglowRange);
            foreach (Renderer tube in tubes) if (tube != null) styled.Parts.Add(tube.gameObject);
            foreach (Light lamp in lamps) if (lamp != null) styled.Parts.Add(lamp.gameObject);
            CarShowpiece.Light(arena, tubes, lamps, glow, UnderglowLamp);
            if (motion == GlowMotion.Steady) return;
            UnderglowMotion moving = vehicle.gameObject.AddComponent<UnderglowMotion>();
            moving.Motion = motion;
            moving.Colour = glow;
            moving.Glow = arena.Look != null ? arena.Look.UnderglowGlow : 2.2f;
            moving.Intensity = UnderglowLamp;
            moving.Tubes = tubes;
            moving.Lamps = lamps;
            styled.Motion = moving;
        }

        /// <summary>
        /// The part of a material's texture the paint covers, in UV, for a hull material: a
        /// palette (its whole sheet is swapped for the chosen paint) or the plain paint. Null for
        /// glass, lamps, trim and anything else the livery leaves alone.
        /// </summary>
        public static Rect? PaintBox(string materialName)
        {
            if (string.IsNullOrEmpty(materialName)) return null;
            // A copy keeps its source's name with " (Instance)" after it.
            string name = materialName.Replace(" (Instance)", "");
            if (VehicleDatabase.IsPalette(name) || name == PaintName) return new Rect(0f, 0f, 1f, 1f);
            return null;
        }

        /// <summary>
        /// The box the given renderers fill, in the car's space: what the livery and the plate
        /// are laid against. An empty box at the car's origin when there are none.
        /// </summary>
        public static Bounds BodyBox(Transform car, IEnumerable<Renderer> renderers)
        {
            var box = new Bounds();
            bool any = false;
            foreach (Renderer part in renderers)
            {
                if (part == null) continue;
                Bounds world = part.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 at = car.InverseTransformPoint(world.center + Vector3.Scale(world.extents,
                        new Vector3((corner & 1) * 2 - 1, ((corner >> 1) & 1) * 2 - 1, ((corner >> 2) & 1) * 2 - 1)));
                    if (any) box.Encapsulate(at);
                    else { box = new Bounds(at, Vector3.zero); any = true; }
                }
            }
            return box;
        }

        /// <summary>
        /// The finish as the paint shader reads it: how smooth and how metallic, from the look's
        /// own paint gloss; the finishes past Carbon also move, by their number in _Finish.
        /// </summary>
        public static void ApplyFinish(Material material, PaintFinish finish, float gloss)
        {
            (float smooth, float metal) = finish switch
            {
                PaintFinish.Gloss => (Mathf.Max(gloss, 0.9f), 0.05f),
                PaintFinish.Matte => (gloss * 0.15f, 0f),
                PaintFinish.Metallic => (Mathf.Lerp(gloss, 1f, 0.4f), 0.85f),
                PaintFinish.Satin => (gloss * 0.6f, 0.2f),
                PaintFinish.Pearl => (Mathf.Lerp(gloss, 1f, 0.6f), 0.35f),
                PaintFinish.Candy => (0.96f, 0.5f),
                PaintFinish.Chrome => (0.98f, 1f),
                PaintFinish.Brushed => (gloss * 0.8f, 0.9f),
                PaintFinish.Carbon => (Mathf.Lerp(gloss, 1f, 0.5f), 0.25f),
                PaintFinish.Default => (gloss, 0.1f),
                // The moving finishes lie under a clear coat.
                _ => (Mathf.Lerp(gloss, 1f, 0.7f), 0.4f),
            };
            material.SetFloat("_Smoothness", smooth);
            material.SetFloat("_Metallic", metal);
            material.SetFloat("_Finish", (int)finish);
        }

        /// <summary>
        /// The car's body box in the renderer's own space, so a stripe runs nose to tail on every
        /// part of the hull whatever its mesh: _FrameMin and _FrameSize.
        /// </summary>
        public static void ApplyFrame(Material material, Renderer renderer, Transform car, Bounds body)
        {
            Matrix4x4 toPart = renderer.transform.worldToLocalMatrix * car.localToWorldMatrix;
            var box = new Bounds();
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 at = toPart.MultiplyPoint3x4(body.center + Vector3.Scale(body.extents,
                    new Vector3((corner & 1) * 2 - 1, ((corner >> 1) & 1) * 2 - 1, ((corner >> 2) & 1) * 2 - 1)));
                if (corner == 0) box = new Bounds(at, Vector3.zero); else box.Encapsulate(at);
            }
            material.SetVector("_FrameMin", box.min);
            material.SetVector("_FrameSize", box.size);
        }

        /// <summary>The pattern and decal laid over the paint, drawn in the accent colour.</summary>
        public static void ApplyLivery(Material material, CarPattern pattern, CarDecal decal, Color accent)
        {
            material.SetFloat("_Pattern", (int)pattern);
            material.SetFloat("_Decal", (int)decal);
            material.SetColor("_Accent", accent);
        }

        /// <summary>
        /// The tyre walls where the renderer is a wheel: slicks on a racing car, a chunky tread off
        /// road, a road tread on the rest; 0 (no tyre) on the body.
        /// </summary>
        public static void ApplyTyre(Material material, Renderer renderer, string group)
        {
            bool wheel = false;
            for (Transform part = renderer.transform; part != null && !wheel; part = part.parent)
            {
                if (part.name == "Model") break;
                wheel = part.name.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0
                    || part.name.IndexOf("Tyre", StringComparison.OrdinalIgnoreCase) >= 0
                    || part.name.IndexOf("Tire", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            string kind = group ?? "";
            float tread = !wheel ? 0f
                : kind.StartsWith("Racing", StringComparison.OrdinalIgnoreCase) ? 2f
                : kind.IndexOf("Off", StringComparison.OrdinalIgnoreCase) >= 0 || kind.IndexOf("Truck", StringComparison.OrdinalIgnoreCase) >= 0 ? 3f
                : 1f;
            material.SetFloat("_Tyre", tread);
        }

        /// <summary>The rims' colour, shine and glow: the stock grey alloy unless another finish is worn.</summary>
        public static void ApplyRim(Material material, RimFinish rim, Color accent)
        {
            (Color colour, float metal, float glow) = rim switch
            {
                RimFinish.Chrome => (new Color(0.9f, 0.92f, 0.95f), 1f, 0f),
                RimFinish.GlossBlack => (new Color(0.03f, 0.03f, 0.035f), 0.3f, 0f),
                RimFinish.Gold => (new Color(1f, 0.76f, 0.3f), 1f, 0f),
                RimFinish.Gunmetal => (new Color(0.24f, 0.25f, 0.28f), 0.9f, 0f),
                RimFinish.Neon => (accent, 0.2f, 2f),
                _ => (new Color(0.45f, 0.47f, 0.52f), 0.7f, 0f),
            };
            material.SetColor("_RimColor", colour);
            material.SetFloat("_RimMetal", metal);
            material.SetFloat("_RimGlow", glow);
        }

        /// <summary>How far a stance moves the body from where it stands stock, in metres (up is positive).</summary>
        public static float Drop(CarStance stance) => stance switch
        {
            CarStance.Low => -0.04f,
            CarStance.Slammed => -0.09f,
            CarStance.Lifted => 0.07f,
            _ => 0f,
        };

        /// <summary>
        /// What a plate reads: nothing, the driver's name, the game's, or a registration drawn
        /// from the seed, so one car always shows the same one. At most eight characters.
        /// </summary>
        public static string PlateText(PlateStyle style, string name, int seed)
        {
            switch (style)
            {
                case PlateStyle.Name:
                    var kept = new System.Text.StringBuilder();
                    foreach (char c in (name ?? "").ToUpperInvariant())
                        if (Glyph(c) != null && (c != ' ' || kept.Length > 0) && kept.Length < 8) kept.Append(c);
                    return kept.ToString().TrimEnd();
                case PlateStyle.Cyviro: return "CYVIRO";
                case PlateStyle.Number:
                    var random = new System.Random(seed);
                    char Letter() => (char)('A' + random.Next(26));
                    return string.Concat(Letter(), Letter(), random.Next(100, 1000).ToString(), " ", Letter(), Letter());
                default: return "";
            }
        }

        /// <summary>
        /// A number plate front and back of the body, reading the text; nothing for an empty one.
        /// Its material joins made, which the caller destroys.
        /// </summary>
        public static void Plate(PrototypeArena arena, Transform car, Bounds body, string text, List<Material> made)
        {
            if (car == null || string.IsNullOrEmpty(text) || body.size == Vector3.zero) return;
            Texture2D printed = PlateTexture(text);
            Material material = new Material(arena.SharedMaterial(Color.white)) { name = "Plate " + text };
            material.SetTexture("_BaseMap", printed);
            material.mainTexture = printed;
            made.Add(material);
            // Plates are 52 cm wide, a third of the way up the body, standing just proud of it.
            float width = Mathf.Min(0.52f, body.size.x * 0.4f);
            float height = body.min.y + body.size.y * 0.3f;
            for (int end = 0; end < 2; end++)
            {
                GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
                plate.name = "Plate";
                plate.transform.SetParent(car, false);
                float z = end == 0 ? body.max.z + 0.006f : body.min.z - 0.006f;
                plate.transform.localPosition = new Vector3(body.center.x, height, z);
                // The rear plate is turned round, so both read the right way from outside.
                plate.transform.localRotation = Quaternion.Euler(0f, end == 0 ? 180f : 0f, 0f);
                plate.transform.localScale = new Vector3(width, width * 0.22f, 0.01f);
                var shape = plate.GetComponent<MeshRenderer>();
                shape.sharedMaterial = material;
                shape.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>Plate textures by text: few plates are ever shown, and one text always prints the same.</summary>
        static readonly Dictionary<string, Texture2D> plates = new Dictionary<string, Texture2D>();

        /// <summary>The text in dark 3×5 letters on a light plate, one pixel between letters and round the edge.</summary>
        static Texture2D PlateTexture(string text)
        {
            if (plates.TryGetValue(text, out Texture2D kept) && kept != null) return kept;
            int width = text.Length * 4 + 1, height = 7;
            var pixels = new Color32[width * height];
            var ground = new Color32(236, 236, 228, 255);
            var ink = new Color32(18, 20, 30, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = ground;
            for (int c = 0; c < text.Length; c++)
            {
                string rows = Glyph(char.ToUpperInvariant(text[c])) ?? "00000";
                for (int row = 0; row < 5; row++)
                for (int column = 0; column < 3; column++)
                {
                    // Each row is one octal digit, its high bit the left column; texture rows
                    // count up from the bottom.
                    if (((rows[row] - '0') >> (2 - column) & 1) == 0) continue;
                    pixels[(5 - row) * width + 1 + c * 4 + column] = ink;
                }
            }
            var texture = new Texture2D(width, height) { name = "Plate " + text, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply();
            return plates[text] = texture;
        }

        /// <summary>A plate character's five rows, top first, as octal digits; null for one a plate cannot show.</summary>
        static string Glyph(char c)
        {
            const string Digits = "75557262277174771717557117471774757711117575775717";
            const string Letters = "2575565656344436555674647746443455355755722271115255655444475775565555"
                + "255526564425563656553421672222555575555255775552555522271247";
            if (c >= '0' && c <= '9') return Digits.Substring((c - '0') * 5, 5);
            if (c >= 'A' && c <= 'Z') return Letters.Substring((c - 'A') * 5, 5);
            return c == ' ' ? "00000" : c == '-' ? "00700" : c == '.' ? "00002" : null;
        }

        /// <summary>What Apply laid on one car, so the next call can take it off again.</summary>
        sealed class Styled : MonoBehaviour
        {
            public readonly Dictionary<Renderer, Material[]> Own = new Dictionary<Renderer, Material[]>();
            public readonly List<Material> Made = new List<Material>();
            public readonly List<GameObject> Parts = new List<GameObject>();
            public Transform Model;
            public float Lowered;
            public UnderglowMotion Motion;

            public void Undress()
            {
                foreach (KeyValuePair<Renderer, Material[]> entry in Own)
                    if (entry.Key != null) entry.Key.sharedMaterials = entry.Value;
                Own.Clear();
                if (Model != null) Model.localPosition -= Vector3.up * Lowered;
                Model = null;
                Lowered = 0f;
                if (Motion != null) Destroy(Motion);
                Motion = null;
                foreach (GameObject part in Parts) if (part != null) Destroy(part);
                Parts.Clear();
                // The plates are found by name, since Plate is handed only the list of materials.
                foreach (Transform part in GetComponentsInChildren<Transform>(true))
                    if (part.name == "Plate" && part != transform) Destroy(part.gameObject);
                Release();
            }

            void Release()
            {
                foreach (Material material in Made) if (material != null) Destroy(material);
                Made.Clear();
            }

            void OnDestroy() => Release();
        }
    }
}
