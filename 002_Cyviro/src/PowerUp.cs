/*
 * Holds four helpers for play. The first decides whether a controller or the keyboard, mouse or
 * touch was used last, sampling devices at most once a frame. The second keeps the player's name
 * tidy and stored under one preference key, inventing one when none is usable. The third attaches
 * trails, a charge bubble and a coloured shell to each arena vehicle and switches them every frame
 * from what the match session reports for that participant. The last is the editable data of one
 * power-up, which it turns into the session's effect definitions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>Whether the player's inputs come from a controller or from the keyboard and mouse: whichever was used last, and always the controller on a Steam Deck.</summary>
    public static class PlayerDevice
    {
        /// <summary>
        /// Compares the two timestamps. Both start at negative infinity, so before any input at all
        /// the comparison is false and keyboard and mouse win.
        /// </summary>
        public static bool Pad
        {
            get
            {
                if (Net.SteamDeck.Running) return true;
                Look();
                return padAt > keysAt;
            }
        }

        /// <summary>
        /// Unscaled time keeps advancing while the game's time scale is zero, so input during a
        /// pause still moves these stamps.
        /// </summary>
        static float padAt = float.NegativeInfinity, keysAt = float.NegativeInfinity;
        /// <summary>
        /// Marks the frame already sampled, so any number of reads of Pad in one frame polls the
        /// devices only once.
        /// </summary>
        static int seenFrame = -1;

        static void Look()
        {
            if (seenFrame == Time.frameCount) return;
            seenFrame = Time.frameCount;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            // The thresholds ignore resting drift. A squared stick length over 0.04 means a
            // deflection past 0.2, a trigger must pass 0.1, and the d-pad must pass a length of
            // 0.5.
            if (pad != null && (pad.leftStick.ReadValue().sqrMagnitude > 0.04f || pad.rightStick.ReadValue().sqrMagnitude > 0.04f || pad.leftTrigger.ReadValue() > 0.1f || pad.rightTrigger.ReadValue() > 0.1f || pad.dpad.ReadValue().sqrMagnitude > 0.25f || pad.buttonSouth.isPressed || pad.buttonWest.isPressed || pad.buttonNorth.isPressed || pad.buttonEast.isPressed || pad.startButton.isPressed || pad.selectButton.isPressed || pad.leftShoulder.isPressed || pad.rightShoulder.isPressed || pad.rightStickButton.isPressed)) padAt = Time.unscaledTime;
            // Mouse movement counts only while HumanDriver.MouseSteering is on and the frame's
            // delta is longer than 2. A held touch counts on the keyboard side.
            if ((UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.anyKey.isPressed) || (UnityEngine.InputSystem.Mouse.current != null && (UnityEngine.InputSystem.Mouse.current.leftButton.isPressed || (HumanDriver.MouseSteering && UnityEngine.InputSystem.Mouse.current.delta.ReadValue().sqrMagnitude > 4f))) || (UnityEngine.InputSystem.Touchscreen.current != null && UnityEngine.InputSystem.Touchscreen.current.primaryTouch.press.isPressed)) keysAt = Time.unscaledTime;
        }
    }

    /// <summary>The name the player goes by: kept between launches, a stock-car one drawn when none has been typed yet.</summary>
    public static class PlayerName
    {
        public const int Longest = 16;

        static string current;

        /// <summary>A name typed at the keyboard, kept to what names may contain: letters, digits, hyphens, dots, apostrophes, underscores and single spaces, no longer than Longest, trimmed either end.</summary>
        public static string Clean(string typed)
        {
            // For "  Ann   Lee!!" leading spaces are skipped, the run of spaces becomes one and
            // the "!" marks are dropped, giving "Ann Lee". Null input is treated as empty.
            var clean = new StringBuilder();
            string raw = typed ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '\'') clean.Append(c);
                else if (char.IsWhiteSpace(c) && clean.Length > 0 && clean[clean.Length - 1] != ' ') clean.Append(' ');
                // The check follows the append, so the builder stops at Longest characters. If the
                // last of them is a space, Trim leaves one fewer.
                if (clean.Length >= Longest) break;
            }
            return clean.ToString().Trim();
        }

        /// <summary>The name shown for the player, and sent with their records; a stock-car one chosen and kept when none has been typed yet or what was typed cleans up to nothing.</summary>
        public static string Current
        {
            get
            {
                // The name is cached after the first read, and a stored value is cleaned again
                // each time it is loaded.
                if (current != null) return current;
                current = Clean(Preferences.Text("Cyviro.PlayerName", ""));
                if (current.Length > 0) return current;
                // Random.Range with int bounds excludes the upper one, so the number always has
                // four digits, 1000 to 9999. It is stored at once so later launches keep it.
                current = "DRIVER " + UnityEngine.Random.Range(1000, 10000);
                Preferences.Set("Cyviro.PlayerName", current);
                return current;
            }
        }

        /// <summary>
        /// Typed text that cleans to nothing is ignored, and the previous name stays both in memory
        /// and in preferences.
        /// </summary>
        public static void Choose(string typed)
        {
            string chosen = Clean(typed);
            if (chosen.Length == 0) return;
            Preferences.Set("Cyviro.PlayerName", chosen);
            current = chosen;
        }
    }

    /// <summary>What cars wear while power-ups work on them: glowing trails while faster, a pulsing bubble ahead while charging, and a shell in the colour of the power-up in effect.</summary>
    public sealed class PowerUpAuras
    {
        /// <summary>
        /// Seconds a trail point lives before it fades away.
        /// </summary>
        const float TrailSeconds = 0.3f;
        const float TrailWidth = 0.3f;
        /// <summary>
        /// With ChargePulse the bubble's opacity swings between 0.15 and 0.45.
        /// </summary>
        const float ChargeOpacity = 0.3f;
        const float ChargePulse = 0.15f;
        const float ShellStrength = 0.7f;
        /// <summary>
        /// The shell starts at 1 + 1.8 = 2.8 times its strength and settles back to 1.
        /// </summary>
        const float ShellFlare = 1.8f;
        /// <summary>
        /// Over the last 0.6 seconds of an effect the shell fades linearly to nothing.
        /// </summary>
        const float ShellFade = 0.6f;

        static readonly int Opacity = Shader.PropertyToID("_Opacity");

        readonly PrototypeArena arena;
        readonly Car[] cars;
        /// <summary>
        /// Holds only the charge material. The trail material is not listed here.
        /// </summary>
        public readonly Material[] Materials;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        /// <summary>
        /// Per-vehicle state. Last is used to spot sudden jumps, and Worn with WornSince restarts
        /// the shell's flare when the shown power-up changes.
        /// </summary>
        sealed class Car
        {
            public TrailRenderer Left;
            public TrailRenderer Right;
            public Renderer Charge;
            public Vector3 Last;
            public CarOverlay Shell;
            public string Worn;
            public float WornSince;
        }

        /// <summary>
        /// bodies[i] is paired with arena.Vehicles[i], so Vehicles must hold at least as many
        /// vehicles as there are bounds. Glow falls back to 1 when the arena has no Look.
        /// </summary>
        public PowerUpAuras(PrototypeArena arena, Bounds[] bodies, Color faster, Color charged, Shader hologram, Mesh sphere)
        {
            this.arena = arena;
            float glow = arena.Look != null ? arena.Look.MarkerGlow : 1f;
            Material trailMaterial = arena.GlowMaterial(faster, glow * 1.2f, 1f);
            Material chargeMaterial = Tinted(hologram, charged, glow * 1.3f, ChargeOpacity);
            Materials = new[] { chargeMaterial };
            // Full width at the newest point, tapering to zero at the oldest.
            var taper = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            cars = new Car[bodies.Length];
            for (int i = 0; i < cars.Length; i++)
            {
                Transform car = arena.Vehicles[i].transform;
                Bounds body = bodies[i];
                // A point on the rear face of the body, lowered by 30% of the half-height. The
                // trails sit 0.2 inside each side of it.
                var tail = new Vector3(0f, body.center.y - body.extents.y * 0.3f, body.min.z);
                cars[i] = new Car
                {
                    Last = car.position,
                    Left = Trail(car, tail + Vector3.left * (body.extents.x - 0.2f), trailMaterial, taper),
                    Right = Trail(car, tail + Vector3.right * (body.extents.x - 0.2f), trailMaterial, taper),
                    Charge = Part("Rammer charge", car, sphere, chargeMaterial, new Vector3(body.center.x, body.center.y, body.max.z + 0.1f), new Vector3(body.size.x * 1.05f, body.size.y * 0.9f, 1.2f)).GetComponent<Renderer>()
                };
            }
        }

        public void Update(float dt)
        {
            MatchSession session = arena.Session;
            for (int i = 0; i < cars.Length; i++)
            {
                int participant = arena.Vehicles[i].ParticipantId;
                Car car = cars[i];
                Vector3 position = arena.Vehicles[i].transform.position;
                // A car moved far in one frame was placed anew; its trails would streak across the track.
                if ((position - car.Last).sqrMagnitude > 25f)
                {
                    // 25 is 5 metres squared, so any jump longer than 5 metres in a frame wipes
                    // both trails.
                    car.Left.Clear();
                    car.Right.Clear();
                }
                car.Last = position;
                // A margin just above 1 keeps trails off at normal or reduced top speed.
                bool faster = session.Multiplier(participant, Stat.TopSpeed) > 1.01;
                car.Left.emitting = car.Right.emitting = faster;
                bool charging = session.Has(participant, EffectTags.SpentOnHit);
                car.Charge.gameObject.SetActive(charging);
                if (charging)
                {
                    // The sine runs at 9 radians a second, about 1.4 pulses. Adding the car's
                    // index shifts its phase so the cars do not pulse together.
                    block.SetFloat(Opacity, ChargeOpacity + ChargePulse * Mathf.Sin(Time.time * 9f + i));
                    car.Charge.SetPropertyBlock(block);
                }
                Shell(i, car, session);
            }
        }

        /// <summary>
        /// Picks at most one effect to show. It walks the active effects from the last back and
        /// takes the first whose definition id resolves to a power-up entry.
        /// </summary>
        void Shell(int index, Car car, MatchSession session)
        {
            VehicleActor vehicle = arena.Vehicles[index];
            IReadOnlyList<ActiveEffect> effects = session.ActiveEffects(vehicle.ParticipantId);
            ActiveEffect worn = null;
            PowerUpEntry entry = null;
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                PowerUpEntry found = arena.EntryFor(arena.PowerUpById(effects[i].Definition.Id));
                if (found == null) continue;
                worn = effects[i];
                entry = found;
                break;
            }
            if (worn == null)
            {
                // Hides the shell only if one was being shown, then forgets the worn id.
                if (car.Worn != null) car.Shell?.Hide();
                car.Worn = null;
                return;
            }
            // A change of shown power-up restarts WornSince, and with it the flare.
            if (worn.Definition.Id != car.Worn)
            {
                car.Worn = worn.Definition.Id;
                car.WornSince = Time.time;
            }
            // The overlay is created the first time a shell is needed and reused afterwards.
            if (car.Shell == null) car.Shell = CarOverlay.For(vehicle, null);
            float remaining = (float)worn.Remaining(session.Elapsed);
            // With 0.3 seconds left, fade is 0.3 / 0.6 = 0.5. An effect with infinite time left
            // stays at full strength.
            float fade = float.IsInfinity(remaining) ? 1f : Mathf.Clamp01(remaining / ShellFade);
            // At the start, flare is 2.8. After 0.25 s it is about 1 + 1.8 × 0.37 ≈ 1.66, and
            // after one second about 1.03. The shell's strength therefore starts at 0.7 × 2.8 =
            // 1.96.
            float flare = 1f + ShellFlare * Mathf.Exp(-(Time.time - car.WornSince) / 0.25f);
            // BlocksSteal (Shield) and Ghost effects draw the shell in its guarded form.
            bool guarded = (worn.Definition.Tags & (EffectTags.BlocksSteal | EffectTags.Ghost)) != 0;
            car.Shell.Show(entry.Color, ShellStrength * fade * flare, guarded);
        }

        /// <summary>
        /// Converts the colour to linear space and scales it by glow. The colour's alpha is set to
        /// 1, and transparency comes from _Opacity instead.
        /// </summary>
        static Material Tinted(Shader hologram, Color color, float glow, float opacity)
        {
            var material = new Material(hologram);
            Color tint = color.linear * glow;
            material.SetVector("_Color", new Vector4(tint.r, tint.g, tint.b, 1f));
            material.SetFloat("_Opacity", opacity);
            material.SetFloat("_DepthFirst", 0f);
            material.SetShaderPassEnabled("SRPDefaultUnlit", false);
            return material;
        }

        /// <summary>
        /// The trail is parented in local space at the given point and created with emitting off,
        /// so Update alone turns it on.
        /// </summary>
        static TrailRenderer Trail(Transform car, Vector3 at, Material material, AnimationCurve taper)
        {
            var trail = new GameObject("Overdrive trail", typeof(TrailRenderer)).GetComponent<TrailRenderer>();
            trail.transform.SetParent(car, false);
            trail.transform.localPosition = at;
            trail.sharedMaterial = material;
            trail.time = TrailSeconds;
            trail.widthMultiplier = TrailWidth;
            trail.widthCurve = taper;
            // A new trail point is added only after the car moves 0.3 metres.
            trail.minVertexDistance = 0.3f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = false;
            return trail;
        }

        /// <summary>
        /// The part is left inactive, and Update shows it only while its effect holds.
        /// </summary>
        static GameObject Part(string title, Transform car, Mesh mesh, Material material, Vector3 at, Vector3 size)
        {
            var part = new GameObject(title, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(car, false);
            part.transform.localPosition = at;
            part.transform.localScale = size;
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            part.SetActive(false);
            return part;
        }
    }

    /// <summary>A speed or handling change in effect while the power-up's effect is, as a multiplier of the car's stat.</summary>
    [Serializable]
    public struct StatModifier
    {
        public Stat Stat;
        /// <summary>
        /// Multiplies the stat: 1.2 is 20% more, 0.5 is half. It must be at least 0.01.
        /// </summary>
        [Min(0.01f)] public float Multiplier;
        public StatModifier(Stat stat, float multiplier) { Stat = stat; Multiplier = multiplier; }
    }

    /// <summary>One power-up in data: what it does to its driver, what the pickup callout says, how the pickup director draws it at random, and how the bot uses it.</summary>
    [Serializable]
    public sealed class PowerUpEntry
    {
        /// <summary>
        /// Used as the self effect's id and its stacking group, and as the prefix of the reach and
        /// guard effects.
        /// </summary>
        public string Id = "PowerUp";
        [Tooltip("What it does, for the pickup's callout; {seconds}, {reach} and {hit} are its effect's seconds, its reach and what it does to a car it reaches.")]
        public string Summary = "";
        [Tooltip("Relative chance the pickup director chooses it.")]
        [Min(0f)] public float Weight = 1f;
        [Tooltip("Seconds of effect after activation; 0 for instant power-ups.")]
        [Min(0f)] public float Duration;
        public StackMode Stacking = StackMode.Replace;
        public StatModifier[] Modifiers = Array.Empty<StatModifier>();
        [Tooltip("Uses before the effect ends early; 0 is unlimited.")]
        [Min(0)] public int Charges;
        public EffectTags Tags;
        public bool RefillsBoost;

        [Header("Reach: opponents around the user")]
        [Tooltip("Metres around the user within which opponents are affected; 0 affects only the user.")]
        [Min(0f)] public float Reach;
        [Tooltip("Seconds opponents in reach are affected; 0 for no effect on them.")]
        [Min(0f)] public float ReachDuration;
        public EffectTags ReachTags;
        [Tooltip("Seconds after the effect on an opponent ends during which this power-up cannot affect that car again, so uses by several opponents cannot chain.")]
        [Min(0f)] public float ReachGuard;
        [Tooltip("Speed change, m/s, throwing opponents in reach away from the user; full close by, 40% at the edge of the reach.")]
        [Min(0f)] public float Push;

        [Header("Thrown: sent out, it affects the first opponent it reaches with the reach effects")]
        public PowerUpThrow Throws;
        [Tooltip("Seeker: metres per second it flies at.")]
        [Min(1f)] public float ThrowSpeed = 45f;
        [Tooltip("Seconds it lasts: a Seeker's flight, a trap's time on the road.")]
        [Min(0.1f)] public float ThrowSeconds = 4f;
        [Tooltip("Seeker: metres ahead within which it locks on to an opponent.")]
        [Min(0f)] public float SeekRange = 140f;
        [Tooltip("Seeker: degrees per second it can turn towards its target.")]
        [Min(0f)] public float SeekTurn = 110f;
        [Tooltip("Trap: radius in metres.")]
        [Min(0.5f)] public float TrapRadius = 3.2f;
        [Tooltip("Trap: seconds it is laid as a strip behind its user, a slick every few metres (Slick); 0 drops one.")]
        [Min(0f)] public float StripSeconds;

        [Header("Charged: held, it grows (Pulse)")]
        [Tooltip("Seconds the use key is held for a full charge; 0 goes off as it is pressed.")]
        [Min(0f)] public float ChargeSeconds;
        [Tooltip("Its reach and push at a tap, and fully charged, as shares of Reach and Push.")]
        [Min(0.1f)] public float ChargeTap = 1f;
        [Tooltip("Its reach and push at a tap, and fully charged, as shares of Reach and Push.")]
        [Min(0.1f)] public float ChargeFull = 1f;

        [Header("As it goes off")]
        [Tooltip("Metres a second the car is thrown forwards as it is used (Rammer's lunge).")]
        [Min(0f)] public float Dash;
        [Tooltip("Seconds between its use and its reach landing, its wave gathering meanwhile (Disrupter): a car can get out of the way.")]
        [Min(0f)] public float WindUp;
        public PowerUpUse BotUse;

        [Header("Presentation")]
        public Color Color = Color.white;
        [Tooltip("Symbol model (tools/build-art.sh) spun over the pickup and floated over cars with the effect; empty uses Shape.")]
        public GameObject Model;
        public PrimitiveType Shape;

        /// <summary>
        /// A shallow copy. The Modifiers array, Model and other references stay shared with the
        /// original, so altering array elements affects both.
        /// </summary>
        public PowerUpEntry Copy() { return (PowerUpEntry)MemberwiseClone(); }

        /// <summary>
        /// Localises the summary first, then fills the placeholders. Numbers keep at most one
        /// decimal, so 4 shows as "4" and 2.5 as "2.5".
        /// </summary>
        public string Describe() { return Loc.T(Summary ?? "").Replace("{seconds}", Number(Duration)).Replace("{reach}", Number(Reach)).Replace("{hit}", Number(ReachDuration)); }

        /// <summary>The share of Reach and Push a charge of the given strength, 0 to 1, reaches: ChargeTap at no charge, ChargeFull fully charged, between them while charging; 1 what a quick use reaches when the power-up does not charge.</summary>
        public float Strength(float charge) { return ChargeSeconds > 0f ? Mathf.Lerp(ChargeTap, ChargeFull, Mathf.Clamp01(charge)) : 1f; }

        static string Number(float value) { return value.ToString("0.#", Loc.Culture); }

        // A shelved power-up gets no weight, so the pickup director never draws it.
        public PowerUpDefinition CreateDefinition(bool shelved = false)
        {
            var effects = new List<EffectDefinition>();
            if (Duration > 0f)
            {
                var modifiers = new List<KeyValuePair<Stat, double>>();
                foreach (var modifier in Modifiers) modifiers.Add(new KeyValuePair<Stat, double>(modifier.Stat, modifier.Multiplier));
                effects.Add(new EffectDefinition(Id, Duration, Stacking, Id, Charges, Tags, modifiers));
            }
            var area = new List<EffectDefinition>();
            if (ReachDuration > 0f)
            {
                string group = Id + " reach";
                area.Add(new EffectDefinition(Id, ReachDuration, StackMode.Refresh, group, 0, ReachTags, null));
                if (ReachGuard > 0f) area.Add(new EffectDefinition(Id + " guard", ReachDuration + ReachGuard, StackMode.Add, group, 0, default(EffectTags), null));
            }
            return new PowerUpDefinition(Id, effects, RefillsBoost, shelved ? 0.0 : Weight, BotUse, area, Reach, Push, Throws);
        }
    }
}
