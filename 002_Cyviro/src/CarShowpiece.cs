using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The one way the showroom stages, the livery preview and the garage bay put
    /// a car on a pedestal, recoloured.
    /// </summary>
    public static class CarShowpiece
    {
        /// <summary>
        /// A stripped, rounded, shadow-casting copy of the model, levelled and
        /// centred about the pedestal. Null where the entry has no model.
        /// </summary>
        public static Transform Put(VehicleEntry entry, Transform parent, Dictionary<Renderer, Material[]> own, out Bounds bounds)
        {
            // Bounds stay default when there is no model or the model has no renderers.
            bounds = default;
            GameObject prefab = entry != null ? entry.LoadModel() : null;
            if (prefab == null) return null;
            Transform copy = Object.Instantiate(prefab, parent).transform;
            copy.name = "Car";
            // Rounding runs before the rotation is reset and the colliders and scripts are
            // removed.
            RoundMeshes.Apply(copy, true);
            copy.localRotation = Quaternion.identity;
            foreach (Collider shell in copy.GetComponentsInChildren<Collider>(true)) Object.Destroy(shell);
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) Object.Destroy(body);
            // Scripts are stripped so the copy does not drive, simulate or react like a live car.
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.Destroy(script);
            // Layer 0 for every child keeps the copy out of layers used by the game's own cars.
            foreach (Transform link in copy.GetComponentsInChildren<Transform>(true)) link.gameObject.layer = 0;
            bool any = false;
            foreach (Renderer part in copy.GetComponentsInChildren<Renderer>(true))
            {
                part.shadowCastingMode = ShadowCastingMode.On;
                // The original materials are kept per renderer so Paint can be run again from
                // them.
                own[part] = part.sharedMaterials;
                // The renderer's bounds, taken into the parent's space.
                Bounds measure = new Bounds(parent.InverseTransformPoint(part.bounds.center), Vector3.zero);
                // World bounds are measured by centre, min and max corners only, so a parent
                // rotation can leave the box short of the real extents.
                measure.Encapsulate(parent.InverseTransformPoint(part.bounds.min));
                measure.Encapsulate(parent.InverseTransformPoint(part.bounds.max));
                // The first renderer sets the box rather than growing one from the origin.
                if (any) bounds.Encapsulate(measure); else bounds = measure;
                any = true;
            }
            // Centres the car over the parent's origin in x and z and puts its lowest point on y =
            // 0.
            copy.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            return copy;
        }

        /// <summary>The body paint, finish, livery, tyres and rims laid onto the car's materials.</summary>
        public static Dictionary<Renderer, Material[]> Paint(
            PrototypeArena arena, Transform car, string id, IReadOnlyDictionary<Renderer, Material[]> own,
            int paint, PaintFinish finish, CarPattern pattern, CarDecal decal, Color accent, List<Material> made,
            RimFinish rim = RimFinish.Stock)
        {
            Dictionary<Renderer, Material[]> customised = new Dictionary<Renderer, Material[]>();
            // A missing car yields an empty map, and made is left as it was.
            if (car == null) return customised;
            // A palette body colour is replaced by the chosen traffic paint.
            VehicleDatabase database = VehicleDatabase.Load();
            Material[] colours = database != null ? database.TrafficPaints : null;
            Material source = colours != null && colours.Length > 0
                ? colours[Mathf.Clamp(paint, 0, colours.Length - 1)] : null;
            List<Renderer> hulls = new List<Renderer>();
            foreach (KeyValuePair<Renderer, Material[]> entry in own)
            {
                // The hull renderers, found before any material is swapped, give the body box the
                // frame and livery are laid against.
                if (System.Array.Exists(entry.Value, m => PaintedBody(source, m) != null)) hulls.Add(entry.Key);
            }
            Bounds body = VehicleStyling.BodyBox(car, hulls);
            // The group the database gives the entry, which the tyres are styled by.
            string group = database != null ? database.Find(id)?.Group : null;
            foreach (KeyValuePair<Renderer, Material[]> entry in own)
            {
                Renderer renderer = entry.Key;
                if (renderer == null) continue;
                // Cloned so the map of original materials is never written through.
                Material[] materials = (Material[])entry.Value.Clone();
                for (int m = 0; m < materials.Length; m++)
                {
                    string kept = materials[m] != null ? materials[m].name : "";
                    Material model = PaintedBody(source, materials[m]);
                    if (model != null)
                    {
                        // Every material made here is added to made, which the caller owns and
                        // must destroy.
                        Material painted = new Material(arena.CarTextured(model)) { name = model.name };
                        VehicleStyling.ApplyFinish(painted, finish, arena.Look != null ? arena.Look.PaintGloss : 0.65f);
                        VehicleStyling.ApplyFrame(painted, renderer, car, body);
                        VehicleStyling.ApplyLivery(painted, pattern, decal, accent);
                        VehicleStyling.ApplyTyre(painted, renderer, group);
                        VehicleStyling.ApplyRim(painted, rim, accent);
                        made.Add(painted);
                        materials[m] = painted;
                    }
                    else
                    {
                        // Glass and lamps take the arena's own materials, the lamps glowing.
                        if (kept == "Glass") materials[m] = arena.GlassMaterial;
                        else if (kept == "Headlight") materials[m] = arena.GlowMaterial(new Color(1f, 0.95f, 0.82f), 2f, 1f);
                        else if (kept == "BrakeLight") materials[m] = arena.GlowMaterial(new Color(0.6f, 0.04f, 0.04f), 1f, 1f);
                        else if (kept == "Neon") materials[m] = arena.GlowMaterial(new Color(0f, 0.94f, 1f), 2f, 1f);
                    }
                }
                renderer.sharedMaterials = materials;
                customised[renderer] = materials;
            }
            return customised;
        }

        /// <summary>
        /// Underglow tubes and lamps laid to the underbody (UnderglowFit), or to a
        /// fallback from the bounds where the model cannot be measured.
        /// </summary>
        public static void Underglow(Transform car, Transform stand, Bounds bounds, Renderer[] tubes, Light[] lamps, float range)
        {
            Transform frame = car != null ? car : stand;
            // Without a car, or when the underbody cannot be measured, the fit is taken from the
            // bounds instead.
            if (car == null || !UnderglowFit.Measure(car, out UnderglowFit.Fit underglow, null))
            {
                // The bounds the showpiece settled on, four wheels assumed under them.
                float y = frame.InverseTransformPoint(stand.TransformPoint(new Vector3(0f, 0.1f, 0f))).y;
                // Tubes span the middle 48% of the length, from 24% behind the centre to 24% ahead
                // of it.
                float reach = bounds.size.z * 0.24f;
                float middle = frame.InverseTransformPoint(stand.TransformPoint(Vector3.zero)).z;
                // Tubes sit 0.3 inward from the sides, but never nearer the middle than 0.3.
                underglow = new UnderglowFit.Fit { X = Mathf.Max(0.3f, bounds.extents.x - 0.3f), Y = y,
                    From = middle - reach, To = middle + reach, LampY = y + 0.02f };
            }
            float length = underglow.To - underglow.From;
            // Tube 0 goes on the left, and any other on the right; a lamp is added only where
            // lamps has room.
            for (int side = 0; side < tubes.Length; side++)
            {
                int sign = side == 0 ? -1 : 1;
                GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Object.Destroy(tube.GetComponent<Collider>());
                tube.name = "Underglow";
                tube.transform.SetParent(frame, false);
                tube.transform.localPosition = new Vector3(sign * underglow.X, underglow.Y, (underglow.From + underglow.To) / 2f);
                tube.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // A Unity cylinder is two units tall, so half the length as y scale spans the full
                // length.
                tube.transform.localScale = new Vector3(0.045f, length * 0.5f, 0.045f);
                MeshRenderer shape = tube.GetComponent<MeshRenderer>();
                shape.shadowCastingMode = ShadowCastingMode.Off;
                shape.receiveShadows = false;
                tubes[side] = shape;
                if (side >= lamps.Length) continue;
                Light lamp = new GameObject("Underglow light", typeof(Light)).GetComponent<Light>();
                lamp.transform.SetParent(frame, false);
                // A single lamp sits on the centre line instead of one side.
                lamp.transform.localPosition = new Vector3(lamps.Length == 1 ? 0f : sign * (underglow.X - 0.1f), underglow.LampY, (underglow.From + underglow.To) / 2f);
                lamp.type = LightType.Point;
                lamp.range = range;
                lamp.shadows = LightShadows.None;
                lamps[side] = lamp;
            }
        }

        /// <summary>
        /// A benched body's own dressing: stance first, so the plate reads the
        /// body as it sits, then the glow off the same mould as the driven car.
        /// </summary>
        public static void Dress(PrototypeArena arena, Transform car, CarBuild build, Renderer[] tubes, Light[] lamps, Color glow, float intensity, List<Material> made)
        {
            // The drop is applied to the position as it already is, so running Dress twice lowers
            // the car twice.
            car.localPosition += Vector3.up * VehicleStyling.Drop((CarStance)build.Stance);
            // The seed comes from the name length and paint, so the same build always shows the
            // same plate text.
            string plate = VehicleStyling.PlateText((PlateStyle)build.Plate, PlayerName.Current, build.Car.Length * 997 + build.Paint);
            VehicleStyling.Plate(arena, car, VehicleStyling.BodyBox(car, car.GetComponentsInChildren<Renderer>()), plate, made);
            // An absent colour or glow style 0 leaves the tubes as Light set them, with no motion.
            if (glow.a <= 0f || build.Glow == 0) return;
            UnderglowMotion motion = car.gameObject.AddComponent<UnderglowMotion>();
            motion.Motion = (GlowMotion)build.Glow;
            motion.Colour = glow;
            motion.Glow = arena != null && arena.Look != null ? arena.Look.UnderglowGlow : 2.2f;
            motion.Intensity = intensity;
            motion.Tubes = tubes;
            motion.Lamps = lamps;
        }

        /// <summary>
        /// The tubes and lamps on a colour: off for an absent colour, or black.
        /// </summary>
        public static void Light(PrototypeArena arena, Renderer[] tubes, Light[] lamps, Color colour, float intensity)
        {
            bool on = colour.a > 0f;
            float glow = arena != null && arena.Look != null ? arena.Look.UnderglowGlow : 2.2f;
            foreach (Renderer tube in tubes)
            {
                // Off still keeps the tube, drawn black with no glow.
                if (tube != null) tube.sharedMaterial = arena.GlowMaterial(on ? colour : Color.black, on ? glow : 0f, 1f);
            }
            foreach (Light lamp in lamps)
            {
                if (lamp == null) continue;
                lamp.color = colour;
                lamp.intensity = on ? intensity : 0f;
            }
        }

        /// <summary>A hull colour the chosen livery replaces: the car's own, or one the entry laid over it.</summary>
        static Material PaintedBody(Material source, Material material)
        {
            if (material == null || !VehicleStyling.PaintBox(material.name).HasValue) return null;
            // A palette body takes the chosen traffic paint, and any other painted body keeps its
            // own material.
            return VehicleDatabase.IsPalette(material.name) ? source : material;
        }
    }
}
