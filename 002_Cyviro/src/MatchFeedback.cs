/*
 * Turns match events into sound, camera shake, particles, car flashes and time-scale effects for
 * the local player. Start wires it to the arena's hit, horde and breakable events and builds a
 * non-spatial cue source, an announcer source and four pooled 3D voices that spatial one-shots
 * take in turn. Each Update fades car flashes, eases the shared ducking multiplier and runs the
 * charge hum and incoming-throw beep. It then replays, through React, every session history entry
 * recorded since the last frame, and drives the countdown, clock, zone, threat and heartbeat cues.
 * Hit-stop and slow motion share one coroutine slot and the slowing flag, and OnDisable puts the
 * time scale back if one is cut short.
 */
using System;
using System.Collections.Generic;
using Cyviro;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Sound and screen shake for the kinetic loop, with particles, car flashes and hit-stop.
    /// </summary>
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class MatchFeedback : MonoBehaviour
    {
        /// <summary>
        /// Size of the voice pool; with more than four sounds overlapping, a voice is reused while
        /// its earlier one-shot may still be playing.
        /// </summary>
        private const int ImpactVoices = 4;

        // Impacts layer, so a pile-up is not one voice fighting itself.
        private readonly AudioSource[] voices = new AudioSource[ImpactVoices];

        // Last countdown and clock seconds ticked, so each second ticks once.
        private int lastCount = -1;
        /// <summary>
        /// Starts at -1 so the clock cannot tick on the first playing frame, before any second has
        /// been seen.
        /// </summary>
        private int lastSecondsLeft = -1;

        /// <summary>
        /// Per-car flash state, created on a car's first flash and reused after that; FadeFlashes
        /// walks every entry each frame.
        /// </summary>
        private readonly Dictionary<VehicleActor, Brightening> flashes = new();
        /// <summary>
        /// Fixed seed, so the pitch jitter and spark directions follow the same sequence each time
        /// a component starts.
        /// </summary>
        private System.Random random = new(1);
        // The local driver's pulse charge hum, pitched by held charge.
        private AudioSource hum;
        private float nextBeep; // time of the next proximity beep
        private VehicleActor driverOf; // whose driver is cached
        private HumanDriver driver;
        /// <summary>
        /// Seconds of ducking still owed; it is static like DuckingMultiplier, so TriggerDucking
        /// works without an instance, and Update counts it down.
        /// </summary>
        private static float duckRemaining;
        private const float DuckTarget = 0.56f;   // ≈ -5 dB
        private const float BeepFar = 120f;       // from here out, the warning beeps slowest
        private const float BeepNear = 12f;       // and fastest from here in
        /// <summary>
        /// Beep gaps in seconds: 0.7 at or beyond BeepFar, 0.09 at or within BeepNear.
        /// </summary>
        private const float BeepSlowest = 0.7f;
        private const float BeepFastest = 0.09f;

        /// <summary>
        /// Closing speeds that set the impact volume (2 to 18), the spark threshold (4) and the
        /// weight of the local thud, heft (10 to 30).
        /// </summary>
        private const float QuietImpact = 2f;
        private const float FullImpact = 18f;
        private const float SparkImpact = 4f;
        private const float HeftFrom = 10f;
        private const float HeftFull = 30f;
        /// <summary>
        /// Longest hit-stop in seconds, reached at full heft.
        /// </summary>
        private const float HeavyStop = 0.07f;
        /// <summary>
        /// Weight of the random direction when a spark is aimed along a blow; the blow direction
        /// itself has weight 1.
        /// </summary>
        private const float SparkSpread = 0.8f;
        /// <summary>
        /// A flash lasts 0.04 s at zero strength and up to 0.08 s at full strength, and its glow
        /// peaks at 1.5 times its strength.
        /// </summary>
        private const float FlashSeconds = 0.08f;
        private const float FlashStrength = 1.5f;
        /// <summary>
        /// A new jolt needs 1.2 unscaled seconds since the last one, or a hit at least 1.5 times as
        /// strong.
        /// </summary>
        private const float JoltRest = 1.2f;
        private const float JoltStronger = 1.5f;
        private const float SparkSize = 0.06f;

        private PrototypeArena arena;
        private AudioSource cues;
        private AudioSource announcerVoice;
        /// <summary>
        /// Count of session events already handled; Update replays the difference.
        /// </summary>
        private int seenEvents;
        /// <summary>
        /// Earliest time the threat announcer may speak again.
        /// </summary>
        private float nextThreatAnnounce;

        /// <summary>
        /// Zone ticks sound only within 200 m of the destination, measured horizontally, and are
        /// spaced 0.16 s apart at the zone and 0.9 s apart at the edge.
        /// </summary>
        private const float ZoneTickRange = 200f;
        private const float NearTick = 0.16f;
        private const float FarTick = 0.9f;
        private float nextZoneTick;

        /// <summary>
        /// Threat pulses consider rivals closer than 50 m, spaced 0.2 s when touching and 0.85 s at
        /// the edge, before the closing-speed factor is applied.
        /// </summary>
        public const float ThreatRange = 50f;
        private const float NearPulse = 0.2f;
        private const float FarPulse = 0.85f;
        private float nextThreatPulse;
        private float nextHeartbeat;
        /// <summary>
        /// Shield state from the last frame, so ShieldDown plays only on the frame the BlocksSteal
        /// effect ends.
        /// </summary>
        private bool wasShielded;

        /// <summary>
        /// Seconds left at which the clock first ticks; ClockWarns also ticks at 10 and from 5 down
        /// to 1.
        /// </summary>
        public const int FinalSeconds = 30;

        /// <summary>
        /// Shared property block, built lazily in FadeFlashes and cleared before each car so one
        /// car's glow never carries over to another.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// One slot for both hit-stop and slow motion; starting either one stops whichever is
        /// running.
        /// </summary>
        private Coroutine hitStopRoutine;
        /// <summary>
        /// Starts far in the past so the first local hit always passes the JoltRest gap.
        /// </summary>
        private float joltAt = -9f;
        private float joltStrength;
        /// <summary>
        /// True while slow motion runs; HitStop refuses to start then, so the eased return to
        /// normal speed is not cut.
        /// </summary>
        private bool slowing;

        /// <summary>
        /// Shader property ids are looked up once; FadeFlashes overrides emission and base colour
        /// through the property block.
        /// </summary>
        private readonly static int Emission = Shader.PropertyToID("_EmissionColor");
        private readonly static int BaseColour = Shader.PropertyToID("_BaseColor");
        private readonly static Color Gold = new(1f, 0.85f, 0.12f);
        private readonly static Color Zone = new(0.2f, 1f, 0.55f);
        private readonly static Color Shield = new(0.35f, 0.75f, 1f);
        private readonly static Color Loss = new(1f, 0.3f, 0.25f);

        /// <summary>
        /// Static, and eased each frame toward 0.56 while duckRemaining lasts and back to 1
        /// otherwise; OnDestroy resets it so a destroyed instance does not leave it lowered.
        /// </summary>
        public static float DuckingMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Created in Start; methods that use it return early or skip while it is still null.
        /// </summary>
        public MatchFx Fx { get; private set; }

        private int LocalPlayer => arena.LocalParticipant;

        /// <summary>
        /// Plays the sound, particles and shake for one broken prop, chosen by its kind; shakes and
        /// rewards happen only when the rigidbody reported with the break is the local car's.
        /// </summary>
        private void OnBroke(Breakables.Kind kind, Vector3 at, Rigidbody body)
        {
            if (Fx == null) return;
            // The count guard keeps the index valid when the local car has not spawned.
            bool self = arena.Vehicles.Count > LocalPlayer && body == arena.Vehicles[LocalPlayer].Motor.Body;
            AudioSource voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = at + Vector3.up;
            // Random pitch from 0.9 to just under 1.1, so repeated breaks of one kind do not sound
            // identical.
            voice.pitch = 0.9f + 0.2f * (float)random.NextDouble();

            // Each is a different object, so each is a different noise.
            if (kind == Breakables.Kind.Tree)
            {
                voice.PlayOneShot(ProceduralSounds.TreeCrack, 0.9f);
                Fx.Play(MatchFx.Kind.Leaves, at + Vector3.up * 2.5f);
                if (self) Shake(0.35f);
            }
            else if (kind == Breakables.Kind.Lamp)
            {
                voice.PlayOneShot(ProceduralSounds.PoleClang, 0.9f);
                Sparks(at + Vector3.up * 0.6f, BeepSlowest);
                if (self) Shake(0.25f);
            }
            else if (kind == Breakables.Kind.Cone)
            {
                voice.PlayOneShot(ProceduralSounds.ConeHit, 0.85f);
                Sparks(at + Vector3.up * 0.3f, 0.25f);
                if (self) Shake(0.15f);
            }
            else if (kind == Breakables.Kind.Barrier)
            {
                voice.PlayOneShot(ProceduralSounds.BarrierSmash, 1f);
                Fx.Play(MatchFx.Kind.Splash, at + Vector3.up * 0.6f);
                Sparks(at + Vector3.up * 0.5f, BeepSlowest);
                if (self)
                {
                    arena.GetComponent<PrototypeHud>()?.ShowCallout(Cyviro.Core.Loc.T("BARRIER SMASHED!"), new Color(1f, 0.55f, 0.1f));
                    // Smashing a barrier counts as a stunt.
                    if (arena.Vehicles.Count > LocalPlayer && arena.Vehicles[LocalPlayer] != null)
                        arena.Vehicles[LocalPlayer].Combo?.RegisterStunt(StuntKind.BarrierSmash, 80);
                    Shake(0.35f);
                }
            }
            else if (kind == Breakables.Kind.Signal)
            {
                voice.PlayOneShot(ProceduralSounds.PoleClang, 1f);
                Sparks(at + Vector3.up * 1.5f, 0.9f);
                if (self) Shake(0.3f);
            }
            else if (kind == Breakables.Kind.Shelter || kind == Breakables.Kind.Kiosk)
            {
                voice.PlayOneShot(ProceduralSounds.BarrierSmash, 1f);
                // Two one-shots on the same voice layer a smash and a clang.
                voice.PlayOneShot(ProceduralSounds.PoleClang, 0.6f);
                Sparks(at + Vector3.up * 1.2f, 1.1f);
                if (self) Shake(0.4f);
            }
            else if (kind == Breakables.Kind.Bench || kind == Breakables.Kind.BikeRack)
            {
                voice.PlayOneShot(ProceduralSounds.PoleClang, 0.7f);
                Sparks(at + Vector3.up * 0.5f, 0.5f);
                if (self) Shake(0.2f);
            }
            else if (kind == Breakables.Kind.Hydrant)
            {
                voice.PlayOneShot(ProceduralSounds.PoleClang, 0.8f);
                voice.PlayOneShot(ProceduralSounds.WaterGush, 0.9f);
                Fx.Play(MatchFx.Kind.Splash, at + Vector3.up * 0.5f, null, 0.6f);
                // The geyser runs for GeyserSeconds, 4 s.
                Fx.PlayFor(MatchFx.Kind.Geyser, at + Vector3.up * 0.3f, GeyserSeconds);
                if (self) Shake(0.2f);
            }
            else if (kind == Breakables.Kind.Scaffold || kind == Breakables.Kind.Hoarding)
            {
                voice.PlayOneShot(ProceduralSounds.BarrierSmash, 1f);
                if (kind == Breakables.Kind.Scaffold) voice.PlayOneShot(ProceduralSounds.PoleClang, 0.7f);
                Sparks(at + Vector3.up * 1.2f, 0.8f);
                if (self) Shake(0.35f);
            }
            else if (kind == Breakables.Kind.Bin)
            {
                voice.PlayOneShot(ProceduralSounds.ConeHit, 0.9f);
                if (self) Shake(0.1f);
            }
            else if (kind == Breakables.Kind.Billboard)
            {
                voice.PlayOneShot(ProceduralSounds.BarrierSmash, 1f);
                Sparks(at + Vector3.up * 1.2f, 1.2f);
                if (self)
                {
                    Shake(0.45f);
                    arena.GetComponent<PrototypeHud>()?.ShowCallout(Cyviro.Core.Loc.T("BILLBOARD SMASH! +NITROUS"), new Color(1f, 0.65f, 0.12f));
                    // The payoff for running through a sign: a full tank of nitrous.
                    if (arena.Vehicles.Count > LocalPlayer && arena.Vehicles[LocalPlayer].Motor != null)
                    {
                        arena.Vehicles[LocalPlayer].Motor.RefillBoost();
                        arena.Vehicles[LocalPlayer].Combo?.RegisterStunt(StuntKind.BillboardSmash, 180);
                    }
                }
            }
            else if (kind == Breakables.Kind.Stairs || kind == Breakables.Kind.Wall || kind == Breakables.Kind.Block)
            {
                // Stairs are louder, sparkier and shake harder than walls and blocks: volume 1
                // against 0.85, spark strength 0.9 against 0.5, shake 0.45 against 0.3.
                bool structural = kind == Breakables.Kind.Stairs;
                voice.PlayOneShot(ProceduralSounds.BarrierSmash, structural ? 1f : 0.85f);
                Sparks(at + Vector3.up * 0.6f, structural ? 0.9f : 0.5f);
                if (self) Shake(structural ? 0.45f : 0.3f);
            }
            else if (kind == Breakables.Kind.Post || kind == Breakables.Kind.Bollard || kind == Breakables.Kind.Pole || kind == Breakables.Kind.Railing)
            {
                voice.PlayOneShot(ProceduralSounds.PoleClang, 0.8f);
                Sparks(at + Vector3.up * 0.8f, 0.5f);
                // Poles shake 0.35; the other thin posts shake 0.2.
                if (self) Shake(kind == Breakables.Kind.Pole ? 0.35f : 0.2f);
            }
            else if (kind == Breakables.Kind.Hedge || kind == Breakables.Kind.Shrub)
            {
                // Greenery: a soft crack and a few leaves.
                voice.PlayOneShot(ProceduralSounds.TreeCrack, 0.5f);
                Fx.Play(MatchFx.Kind.Leaves, at + Vector3.up * 0.8f, null, 0.5f);
                if (self) Shake(0.15f);
            }
        }
        /// <summary>The pulse charge hum, and a beep that quickens as a throw closes on the local car.</summary>
        private void Warn()
        {
            // Null when the local car is not in the list yet, which also clears the cached driver
            // below.
            VehicleActor car = arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer
                ? arena.Vehicles[LocalPlayer] : null;
            // Compares references directly, so GetComponent runs only when the local car object
            // changes.
            if (!ReferenceEquals(car, driverOf))
            {
                driverOf = car;
                driver = car != null ? car.GetComponent<HumanDriver>() : null;
            }

            // The pulse drive's column, humming up as you hold it.
            float charge = driver != null ? driver.Charge : -1f;
            // A negative charge means there is no human driver, so the hum stops.
            if (charge >= 0f)
            {
                // The hum source is built on the first charge, non-spatial and looping, and is
                // kept for reuse.
                if (hum == null)
                {
                    hum = gameObject.AddComponent<AudioSource>();
                    hum.playOnAwake = false;
                    hum.spatialBlend = 0f;
                    hum.loop = true;
                    hum.clip = ProceduralSounds.PulseCharge;
                }
                if (!hum.isPlaying) hum.Play();
                // A charge of 0.5 gives pitch 1.35 and volume 0.375.
                hum.pitch = 0.8f + 1.1f * charge;
                hum.volume = 0.2f + 0.35f * charge;
            }
            else if (hum != null && hum.isPlaying) hum.Stop();

            float seconds = 0f;
            Vector3 spot;
            // Beeps only while the match is in play and Throws reports a throw incoming at the
            // local car.
            bool incoming = arena.Throws != null && arena.Session.InPlay
                         && arena.Throws.Incoming(LocalPlayer, out spot, out seconds);
            if (!incoming)
            {
                nextBeep = 0f; // the next incoming throw beeps at once
                return;
            }
            // The gap scales with the seconds value from Incoming, between BeepNear and BeepFar:
            // 66 gives InverseLerp 0.5 and a 0.395 s gap, and 12 or less gives 0.09 s.
            if (Time.time < nextBeep) return;
            Cue(ProceduralSounds.SeekerLock, 0.5f);
            nextBeep = Time.time + Mathf.Lerp(BeepFastest, BeepSlowest,
                Mathf.InverseLerp(BeepNear, BeepFar, seconds));
        }
        /// <summary>
        /// Sounds a reflected, absorbed or dodged power-up at the defending car, at volume 1 when
        /// the local player is either party and 0.6 otherwise.
        /// </summary>
        private void Defended(Cyviro.Core.MatchEvent e)
        {
            if (!e.ParticipantId.HasValue) return;
            bool on = e.ParticipantId == LocalPlayer || e.OtherParticipantId == LocalPlayer;
            Vector3 spot = CarAt(e.ParticipantId);
            AudioClip cue = e.Kind == Cyviro.Core.MatchEventKind.PowerUpReflected ? ProceduralSounds.Reflect
                          : e.Kind == Cyviro.Core.MatchEventKind.PowerUpAbsorbed ? ProceduralSounds.ShieldBlock : ProceduralSounds.NearMiss;
            PlayCueAt(spot, cue, on ? 1f : 0.6f);
            // Dodges get no ring; reflections take the Mirror entry's colour and absorbs the
            // Shield's, or gold when no entry is found.
            if (e.Kind != Cyviro.Core.MatchEventKind.PowerUpDodged)
                BurstAt(spot, 5f, arena.EntryFor(arena.PowerUpById(
                    e.Kind == Cyviro.Core.MatchEventKind.PowerUpReflected ? "Mirror" : "Shield"))?.Color);
            if (on) Shake(e.Kind == Cyviro.Core.MatchEventKind.PowerUpDodged ? 0.15f : 0.3f);
        }

        /// <summary>Which sting a pickup deserves, matched to what it actually does.</summary>
        private static AudioClip UseSound(string id) => id switch
        {
            "Overdrive" => ProceduralSounds.OverdriveUp,
            "Shield" or "Armour" => ProceduralSounds.ShieldUp,
            "Rammer" => ProceduralSounds.RammerUp,
            "Boost Refill" => ProceduralSounds.BoostRefill,
            "Mirror" => ProceduralSounds.MirrorUp,
            "Decoy" => ProceduralSounds.DecoyOut,
            "Anchor" => ProceduralSounds.AnchorDrop,
            _ => null
        };

        /// <summary>
        /// Seconds a hydrant geyser keeps playing.
        /// </summary>
        private const float GeyserSeconds = 4f;
        /// <summary>
        /// Closing speed above which a hit also plays the crash effect.
        /// </summary>
        private const float CrashImpact = 11f;

        /// <summary>
        /// Round-robin index into voices, shared by every spatial one-shot.
        /// </summary>
        private int nextVoice;

        private void Start()
        {
            arena = GetComponent<PrototypeArena>();
            // OnDestroy undoes these two subscriptions.
            arena.HitResolved += OnHit;
            arena.HordeKilled += OnHordeKilled;
            Fx = new MatchFx(transform);

            cues = gameObject.AddComponent<AudioSource>();
            cues.playOnAwake = false;
            cues.spatialBlend = 0f;
            // Priority 0 is Unity's highest, so cues and announcer lines are the last sources
            // culled when voices run short.
            cues.priority = 0;

            announcerVoice = gameObject.AddComponent<AudioSource>();
            announcerVoice.playOnAwake = false;
            announcerVoice.spatialBlend = 0f;
            announcerVoice.priority = 0;

            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource voice = new GameObject("Impact voice").AddComponent<AudioSource>();
                voice.transform.SetParent(transform);
                voice.playOnAwake = false;
                // Mostly 3D: full volume within 8 m, fading linearly out to 160 m.
                voice.spatialBlend = 0.8f;
                voice.minDistance = 8f;
                voice.maxDistance = 160f;
                voice.rolloffMode = AudioRolloffMode.Linear;
                voices[i] = voice;
            }

            // The arena may have no breakables, so this subscription is conditional.
            if (arena.Breakables != null) arena.Breakables.Broke += OnBroke;
            // Taken from the session, so history recorded before Start is never replayed as new.
            seenEvents = arena.Session.RecordedEvents;
            ProceduralSounds.Prepare();
        }

        /// <summary>
        /// Unsubscribes the arena's hit and horde events and resets the static ducking state.
        /// </summary>
        private void OnDestroy()
        {
            DuckingMultiplier = 1f;
            duckRemaining = 0f;
            if (arena != null)
            {
                arena.HitResolved -= OnHit;
                arena.HordeKilled -= OnHordeKilled;
            }
        }

        /// <summary>
        /// Arms a flash; a new hit restarts the timer and replaces the strength rather than adding
        /// to it. Strength 1 gives 0.08 s, and strength 0.5 gives 0.06 s.
        /// </summary>
        private void Flash(VehicleActor car, float strength)
        {
            if (car == null || strength <= 0f) return;
            if (!flashes.TryGetValue(car, out Brightening flash))
            {
                // Renderers are collected once per car, on its first flash.
                flash = new Brightening { Renderers = car.GetComponentsInChildren<Renderer>() };
                flashes[car] = flash;
            }
            flash.Left = FlashSeconds * (0.5f + 0.5f * strength);
            flash.Strength = strength;
        }

        /// <summary>
        /// Counts each flash down and writes its glow through the property block; the Lit flag buys
        /// one final frame that writes an empty block, which clears the override once the timer
        /// runs out.
        /// </summary>
        private void FadeFlashes()
        {
            if (block == null) block = new MaterialPropertyBlock();
            foreach (KeyValuePair<VehicleActor, Brightening> pair in flashes)
            {
                Brightening flash = pair.Value;
                // Idle flashes are skipped without touching their renderers.
                if (flash.Left <= 0f && !flash.Lit) continue;
                flash.Left = Mathf.Max(0f, flash.Left - Time.deltaTime);
                bool lit = flash.Left > 0f;
                if (!lit && !flash.Lit) continue;
                flash.Lit = lit;
                // The glow falls linearly: with half of the 0.08 s left and strength 1 it is 0.5
                // times 1.5, or 0.75, and the base colour brightens to 1.75 times white.
                float glow = Mathf.Clamp01(flash.Left / FlashSeconds) * FlashStrength * flash.Strength;
                block.Clear();
                if (lit)
                {
                    block.SetColor(Emission, new Color(glow, glow, glow));
                    block.SetColor(BaseColour, Color.Lerp(Color.white, Color.white * 2f, Mathf.Clamp01(glow)));
                }
                foreach (Renderer renderer in flash.Renderers)
                    if (renderer != null) renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Runs the per-frame work in order: flashes and effects, ducking, warnings, shield and
        /// countdown cues, new history events, then the clock cue, and the zone, threat and
        /// heartbeat cues for the carrier.
        /// </summary>
        private void Update()
        {
            FadeFlashes();
            Fx?.Tick();
            if (duckRemaining > 0f)
            {
                duckRemaining -= Time.deltaTime;
                // Ducks fast and releases slowly: 1 down to 0.56 takes about 0.026 s at rate
                // 1/0.06, and 0.56 back to 1 takes about 0.13 s at rate 1/0.3.
                DuckingMultiplier = Mathf.MoveTowards(DuckingMultiplier, DuckTarget, Time.deltaTime * (1f / 0.06f));
            }
            else DuckingMultiplier = Mathf.MoveTowards(DuckingMultiplier, 1f, Time.deltaTime * (1f / 0.3f));

            Warn();

            Cyviro.Core.MatchSession session = arena.Session;
            bool shielded = session.Has(LocalPlayer, Cyviro.Core.EffectTags.BlocksSteal);
            if (wasShielded && !shielded) Cue(ProceduralSounds.ShieldDown, 0.7f);
            wasShielded = shielded;

            if (session.Phase == Cyviro.Core.MatchPhase.Countdown)
            {
                // CeilToInt turns the remaining time into the shown count: 2.3 s shows 3, so the
                // tick lands as the number changes, and 0 stays silent.
                int count = Mathf.CeilToInt((float)session.CountdownRemaining);
                if (count != lastCount && count > 0) Cue(ProceduralSounds.CountdownTick, 0.5f);
                lastCount = count;
            }

            var history = session.History;
            // History may hold fewer entries than were recorded, so only the newest min(new,
            // Count) are replayed, oldest first: seen 10 and recorded 13 replays the last 3
            // entries.
            int fresh = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
            for (int i = history.Count - fresh; i < history.Count; i++) React(history[i]);
            seenEvents = session.RecordedEvents;

            if (session.Phase == Cyviro.Core.MatchPhase.Playing)
            {
                int secondsLeft = Mathf.CeilToInt((float)session.Remaining);
                // Needs a previous second, so the first playing frame never ticks; after that it
                // ticks on 30, 10 and 5 down to 1, louder from 5 down.
                if (secondsLeft != lastSecondsLeft && lastSecondsLeft >= 0 && ClockWarns(secondsLeft))
                    Cue(ProceduralSounds.CountdownTick, secondsLeft <= 5 ? 0.55f : 0.4f);
                lastSecondsLeft = secondsLeft;
            }

            // Carrier cues play only for the local player, and only while the match is in play.
            if (session.InPlay && session.CarrierId == LocalPlayer)
            {
                Vector3 toZone = arena.Destination - arena.Vehicles[LocalPlayer].transform.position;
                // Distance is measured horizontally only.
                float distance = new Vector2(toZone.x, toZone.z).magnitude;
                if (distance < ZoneTickRange && Time.time >= nextZoneTick)
                {
                    Cue(ProceduralSounds.ZoneTick, 0.35f);
                    // The gap grows with distance: 100 m gives Lerp(0.16, 0.9, 0.5), or 0.53 s.
                    nextZoneTick = Time.time + Mathf.Lerp(NearTick, FarTick, distance / ZoneTickRange);
                }

                // An immune carrier gets no threat pulse, and so no threat heartbeat either.
                float? pulse = !session.CarrierImmune ? ThreatPulse() : (float?)null;
                if (pulse.HasValue && Time.time >= nextThreatPulse)
                {
                    Cue(ProceduralSounds.Threat, 0.45f);
                    nextThreatPulse = Time.time + pulse.Value;
                    // A pulse under 0.35 s means a rival is very close or closing hard; the
                    // announcer then speaks at most once every 4 s.
                    if (pulse.Value < 0.35f && Time.time >= nextThreatAnnounce)
                    {
                        PlayAnnouncer(ProceduralSounds.AnnouncerThreat, 0.9f);
                        nextThreatAnnounce = Time.time + 4f;
                    }
                }

                // The heartbeat runs under threat, or in the last ten seconds of the clock even
                // without one.
                if (Time.time >= nextHeartbeat && (pulse.HasValue || session.Remaining <= 10d && session.Remaining > 0d))
                {
                    // It speeds up with the threat: pulse 0.25 maps to Lerp(0.35, 0.75, 0.5), or
                    // 0.55 s; with no threat it uses 0.65 s.
                    float beat = pulse.HasValue ? Mathf.Lerp(0.35f, 0.75f, Mathf.Clamp01(pulse.Value / 0.5f)) : 0.65f;
                    Cue(ProceduralSounds.Heartbeat, 0.6f);
                    nextHeartbeat = Time.time + beat;
                }
            }
        }

        /// <summary>
        /// Returns the shortest threat interval over every rival that is neither the local car nor
        /// a teammate, or null when none qualifies.
        /// </summary>
        private float? ThreatPulse()
        {
            Rigidbody mine = arena.Vehicles[LocalPlayer].Motor.Body;
            float? soonest = null;
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                VehicleActor other = arena.Vehicles[i];
                if (other.ParticipantId == LocalPlayer || arena.Session.AreTeammates(LocalPlayer, other.ParticipantId)) continue;
                Rigidbody body = other.Motor.Body;
                Vector3 offset = mine.position - body.position;
                float distance = offset.magnitude;
                // Closing is the rival's relative velocity along the line to the local car,
                // positive when it approaches; cars that almost overlap count as 0.
                float closing = distance > 0.01f ? Vector3.Dot(body.linearVelocity - mine.linearVelocity, offset / distance) : 0f;
                float? interval = ThreatInterval(distance, closing);
                if (interval.HasValue && (!soonest.HasValue || interval.Value < soonest.Value)) soonest = interval;
            }
            return soonest;
        }

        /// <summary>
        /// Null beyond ThreatRange, or when the rival is pulling away faster than 1 m/s. Distance
        /// 25 at closing 9 gives Lerp(0.2, 0.85, 0.5) times 0.7, or 0.3675 s; at closing 0 it stays
        /// 0.525 s.
        /// </summary>
        public static float? ThreatInterval(float distance, float closing)
        {
            if (distance >= ThreatRange || closing < -1f) return null;
            return Mathf.Lerp(NearPulse, FarPulse, distance / ThreatRange) * Mathf.Lerp(1f, 0.7f, Mathf.Clamp01(closing / 9f));
        }

        /// <summary>
        /// 30, 10 and 1 to 5 tick; 0 and every other value stay silent.
        /// </summary>
        public static bool ClockWarns(int secondsLeft) =>
            secondsLeft == FinalSeconds || secondsLeft == 10 || secondsLeft >= 1 && secondsLeft <= 5;

        /// <summary>
        /// True for the local player or a teammate; a null id gives false.
        /// </summary>
        private bool Mine(int? id) =>
            id == LocalPlayer || id.HasValue && arena.Session.AreTeammates(LocalPlayer, id.Value);

        /// <summary>
        /// Falls back to the flag position when the id is missing or past the end of the vehicle
        /// list.
        /// </summary>
        private Vector3 CarAt(int? id)
        {
            if (!id.HasValue || id.Value >= arena.Vehicles.Count) return arena.FlagPosition;
            return arena.Vehicles[id.Value].transform.position;
        }

        /// <summary>
        /// Picks whichever destination is nearer to the car by squared distance; it picks the
        /// primary one when there is no secondary or on a tie.
        /// </summary>
        internal Vector3 DropZoneOf(int? id)
        {
            Vector3 from = CarAt(id);
            return arena.HasSecondaryDestination
                && (arena.DestinationSecondary - from).sqrMagnitude < (arena.Destination - from).sqrMagnitude
                ? arena.DestinationSecondary : arena.Destination;
        }

        /// <summary>
        /// Handles one replayed history event: particles first, then the cue, announcer line,
        /// burst, shake and time effects for its kind; kinds not listed get only particles.
        /// </summary>
        private void React(Cyviro.Core.MatchEvent e)
        {
            Particles(e);
            switch (e.Kind)
            {
                case Cyviro.Core.MatchEventKind.MatchStarted:
                    // Go, but only after a countdown was heard.
                    if (lastCount >= 0) { Cue(ProceduralSounds.CountdownGo, 0.6f); PlayAnnouncer(ProceduralSounds.AnnouncerGo, 1f); }
                    break;
                case Cyviro.Core.MatchEventKind.FlagAcquired:
                    Cue(ProceduralSounds.RadioChirp, 0.35f);
                    // The local player's own pickup is loud with FlagTaken; other players' pickups
                    // are quiet with OthersTraded.
                    Cue(e.ParticipantId == LocalPlayer ? ProceduralSounds.FlagTaken : ProceduralSounds.OthersTraded, e.ParticipantId == LocalPlayer ? 0.7f : 0.35f);
                    if (e.ParticipantId == LocalPlayer) PlayAnnouncer(ProceduralSounds.AnnouncerFlagSecured);
                    Burst(CarAt(e.ParticipantId), Gold, 9f);
                    break;
                case Cyviro.Core.MatchEventKind.FlagStolen:
                    Cue(ProceduralSounds.RadioChirp, 0.4f);
                    if (e.ParticipantId == LocalPlayer)
                    {
                        Cue(ProceduralSounds.StealMade, 0.8f);
                        PlayAnnouncer(ProceduralSounds.AnnouncerSteal);
                        Shake(0.55f);
                        HitStop(0.045f);
                        if (arena.ChaseCamera != null) // the lunge: a kick forward
                            arena.ChaseCamera.Punch(arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer
                                ? arena.Vehicles[LocalPlayer].transform.forward : Vector3.forward, 0.45f);
                    }
                    else if (e.OtherParticipantId == LocalPlayer)
                    {
                        Cue(ProceduralSounds.FlagLost, 0.8f);
                        PlayAnnouncer(ProceduralSounds.AnnouncerFlagLost);
                        Shake(0.65f);
                        HitStop(0.04f);
                        if (arena.ChaseCamera != null) // the flinch: a kick backward
                            arena.ChaseCamera.Punch(arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer
                                ? -arena.Vehicles[LocalPlayer].transform.forward : -Vector3.forward, 0.55f);
                    }
                    else Cue(ProceduralSounds.OthersTraded, 0.4f);

                    // The ring is red when the local player lost the flag, and gold otherwise.
                    Burst(CarAt(e.ParticipantId), e.OtherParticipantId == LocalPlayer ? Loss : Gold, 12f);
                    break;
                case Cyviro.Core.MatchEventKind.StealBlocked:
                    Cue(ProceduralSounds.ShieldBlock, e.ParticipantId == LocalPlayer || e.OtherParticipantId == LocalPlayer ? 0.75f : 0.35f);
                    if (e.ParticipantId == LocalPlayer || e.OtherParticipantId == LocalPlayer)
                        PlayAnnouncer(ProceduralSounds.AnnouncerDenied);
                    Burst(CarAt(e.ParticipantId), Shield, 8f);
                    break;
                case Cyviro.Core.MatchEventKind.FlagCaptured:
                    Cue(ProceduralSounds.RadioChirp, 0.3f);
                    // Mine covers teammates, so a teammate's delivery sounds like the player's
                    // own; the shake and slow motion stay for the local player only.
                    Cue(Mine(e.ParticipantId) ? ProceduralSounds.Delivered : ProceduralSounds.OthersScored, 0.75f);
                    if (Mine(e.ParticipantId)) PlayAnnouncer(ProceduralSounds.AnnouncerDelivered);
                    Burst(DropZoneOf(e.ParticipantId), Zone, 20f);
                    if (e.ParticipantId == LocalPlayer)
                    {
                        Shake(0.5f);
                        // Delivery lands in brief slow motion, then eases back.
                        SlowMotion(0.35f, 0.45f);
                        if (arena.ChaseCamera != null && arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer)
                            arena.ChaseCamera.Punch(arena.Vehicles[LocalPlayer].transform.forward, 0.5f);
                    }
                    break;
                case Cyviro.Core.MatchEventKind.GoalScored:
                    // The event's Value is compared with the local player's team number.
                    bool mine = (int)e.Value == arena.Session.TeamOf(LocalPlayer);
                    Cue(ProceduralSounds.RadioChirp, 0.3f);
                    Cue(mine ? ProceduralSounds.Delivered : ProceduralSounds.OthersScored, 0.85f);
                    if (mine) PlayAnnouncer(ProceduralSounds.AnnouncerDelivered);
                    // Ring at the ball's drawn position; the shake and slow motion play for both
                    // sides.
                    if (arena.Ball != null) Burst(arena.BallDrawn, mine ? Zone : Loss, 30f);
                    Shake(mine ? 0.6f : 0.35f);
                    SlowMotion(0.35f, 0.5f);
                    break;
                case Cyviro.Core.MatchEventKind.FlagDropped when e.ParticipantId == LocalPlayer:
                    Cue(ProceduralSounds.FlagLost, 0.6f);
                    PlayAnnouncer(ProceduralSounds.AnnouncerFlagLost);
                    break;
                // Skipped for pickups whose definition refills boost; an unknown id still plays
                // the cue.
                case Cyviro.Core.MatchEventKind.PowerUpCollected when e.ParticipantId == LocalPlayer
                    && !(arena != null && arena.PowerUpById(e.Detail)?.RefillsBoost == true): // nitrous does not announce itself
                    Cue(ProceduralSounds.PowerUpReady, 0.5f);
                    break;
                case Cyviro.Core.MatchEventKind.PowerUpActivated:
                    GoesOff(e.ParticipantId, e.Detail);
                    break;
                case Cyviro.Core.MatchEventKind.PowerUpHit when e.ParticipantId == LocalPlayer:
                    Shake(0.6f);
                    break;
                case Cyviro.Core.MatchEventKind.PowerUpReflected:
                case Cyviro.Core.MatchEventKind.PowerUpAbsorbed:
                case Cyviro.Core.MatchEventKind.PowerUpDodged:
                    Defended(e);
                    break;
            }
        }
        /// <summary>
        /// Spawns the particles for an event, before its sounds.
        /// </summary>
        private void Particles(Cyviro.Core.MatchEvent e)
        {
            if (Fx == null) return;
            switch (e.Kind)
            {
                case Cyviro.Core.MatchEventKind.FlagStolen:
                    // The steal effect appears midway between thief and victim, one metre up.
                    Fx.Play(MatchFx.Kind.Steal, (CarAt(e.ParticipantId) + CarAt(e.OtherParticipantId)) / 2f
                                                 + Vector3.up * 1f);
                    break;
                case Cyviro.Core.MatchEventKind.PowerUpCollected:
                    Fx.Play(MatchFx.Kind.Pickup, CarAt(e.ParticipantId) + Vector3.up,
                            arena.EntryFor(arena.PowerUpById(e.Detail))?.Color);
                    break;
                case Cyviro.Core.MatchEventKind.PowerUpHit:
                    // Seeker and Slick show a stun marker on the car for the item's reach duration.
                    if ((e.Detail == "Seeker" || e.Detail == "Slick") && e.ParticipantId.HasValue && e.ParticipantId.Value < arena.Vehicles.Count)
                    {
                        float wrap = arena.EntryFor(arena.PowerUpById(e.Detail))?.ReachDuration ?? 1.4f;
                        Fx.Follow(MatchFx.Kind.Stunned, arena.Vehicles[e.ParticipantId.Value].transform, 2.2f, wrap);
                    }
                    break;
            }
        }

        /// <summary>
        /// The splat appears 2.6 m ahead of the car's nose and 0.6 m up.
        /// </summary>
        private void OnHordeKilled(VehicleActor car, Cyviro.Core.HordeKill kill)
        {
            if (car != null)
                Fx?.Play(MatchFx.Kind.Splat, car.transform.position + car.transform.forward * 2.6f + Vector3.up * 0.6f);
        }

        /// <summary>
        /// Sounds a power-up's activation: listed ids get their sting and a coloured ring, and
        /// other ids fall back to the definition list, where only items with reach make a sound.
        /// </summary>
        private void GoesOff(int? user, string id)
        {
            if (!user.HasValue) return;
            Vector3 at = CarAt(user);
            bool self = user == LocalPlayer;
            if (self && arena.ChaseCamera != null && arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer)
                arena.ChaseCamera.Punch(arena.Vehicles[LocalPlayer].transform.forward, 0.3f);

            AudioClip sting = UseSound(id);
            if (sting != null)
            {
                PlayCueAt(at, sting, self ? 1f : 0.7f);
                BurstAt(at, 6f, arena.EntryFor(arena.PowerUpById(id))?.Color);
                return;
            }

            Cyviro.Core.PowerUpDefinition definition = null;
            foreach (Cyviro.Core.PowerUpDefinition candidate in arena.PowerUpDefinitions)
                if (candidate.Id == id) definition = candidate;
            if (definition == null || definition.Reach <= 0d) return;

            // Items that push play a blast and shake harder; the others play a zap.
            bool pushes = definition.Push > 0d;
            AudioSource voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = at;
            voice.pitch = 1f;
            voice.PlayOneShot(pushes ? ProceduralSounds.PulseBlast : ProceduralSounds.DisrupterZap, 1f);
            if (self) Shake(pushes ? 0.5f : 0.25f);
        }

        /// <summary>
        /// Turns one resolved hit into impact sound, sparks and a flash and, when the local car is
        /// involved, into shake, hit-stop, landed feedback, a camera punch and carrier cues.
        /// </summary>
        private void OnHit(HitReport hit)
        {
            // Closing 10 gives strength 0.5: volume 0.625 and pitch from 0.975 to 1.075. Below a
            // closing speed of 2 nothing plays.
            float strength = Mathf.InverseLerp(QuietImpact, FullImpact, hit.ClosingSpeed);
            if (strength > 0f)
            {
                AudioSource voice = voices[nextVoice++ % voices.Length];
                voice.transform.position = hit.Point;
                voice.pitch = 1.1f - 0.25f * strength + 0.1f * (float)random.NextDouble();
                // The heavy ram sound plays when the outcome's Impact exceeds 2.
                bool heavy = hit.Outcome.Impact > 2d;
                voice.PlayOneShot(heavy ? ProceduralSounds.HeavyRam : ProceduralSounds.Impact, 0.25f + 0.75f * strength);
            }

            // A second, low thud plays for local hits only: closing 20 gives heft 0.5, at volume
            // 0.75 and pitch 0.5.
            float heft = hit.Involves(LocalPlayer) ? Mathf.InverseLerp(HeftFrom, HeftFull, hit.ClosingSpeed) : 0f;
            if (heft > 0f)
            {
                AudioSource thud = voices[nextVoice++ % voices.Length];
                thud.transform.position = hit.Point;
                thud.pitch = 0.5f;
                thud.PlayOneShot(ProceduralSounds.Impact, 0.5f + 0.5f * heft);
            }

            // Horizontal direction from attacker to victim, or zero when either side is missing.
            Vector3 blow = hit.Victim != null && hit.Attacker != null
                ? Vector3.ProjectOnPlane(hit.Victim.transform.position - hit.Attacker.transform.position, Vector3.up)
                : Vector3.zero;
            bool effects = ScreenEffects.HitEffects;
            if (effects && hit.ClosingSpeed > SparkImpact)
                for (int i = Mathf.RoundToInt(3f + 7f * strength); i > 0; i--)
                    Spark(hit.Point, 3f + 8f * strength, blow);
            if (effects && hit.ClosingSpeed > CrashImpact) Fx?.Play(MatchFx.Kind.Crash, hit.Point);

            // Struck decides which car took the blow, and that car flashes.
            VehicleActor struck = Struck(in hit, blow);
            if (effects) Flash(struck, strength);
            if (!hit.Involves(LocalPlayer)) return;

            // Uses unscaled time so hit-stop and slow motion do not stretch the gap. If the last
            // jolt had strength 0.4, a new hit of 0.7 exceeds 0.6 and jolts at once.
            bool jolt = Time.unscaledTime - joltAt > JoltRest || strength > joltStrength * JoltStronger;
            if (jolt)
            {
                joltAt = Time.unscaledTime;
                joltStrength = strength;
                Shake(0.08f + 0.27f * strength + 0.1f * heft);
            }

            // A hit is hard when its strength is above 0.8 or the outcome's Impact is above 2.2.
            bool hard = strength > 0.8f || hit.Outcome.Impact > 2.2f;
            bool stolen = hit.Outcome.Result == Cyviro.Core.HitResult.Stolen;
            // A steal always stops time; other hard hits stop it only when they also jolted. Heft
            // 0 gives 0.05 s or 0.03 s, and full heft gives 0.07 s.
            if (stolen) HitStop(Mathf.Lerp(0.05f, HeavyStop, heft));
            else if (hard && jolt) HitStop(Mathf.Lerp(0.03f, HeavyStop, heft));

            // Landed feedback plays when the local car dealt the blow: for a steal, the victim is
            // someone else; otherwise it is a hard hit and the struck car is someone else.
            if (stolen ? hit.Victim != null && hit.Victim.ParticipantId != LocalPlayer
                       : hard && struck != null && struck.ParticipantId != LocalPlayer)
                ScreenFx.Landed(stolen);

            if (arena.ChaseCamera != null && jolt)
                arena.ChaseCamera.Punch(struck != null && struck.ParticipantId == LocalPlayer ? blow : -blow,
                    strength * 0.6f + 0.2f * heft);

            // The TooSoft and Immune cues report on hits against a carrier.
            if (!hit.VictimCarried) return;
            if (hit.Outcome.Result == Cyviro.Core.HitResult.TooSoft) Cue(ProceduralSounds.TooSoft, 0.6f);
            else if (hit.Outcome.Result == Cyviro.Core.HitResult.Immune) Cue(ProceduralSounds.Immune, 0.5f);
        }

        /// <summary>
        /// Freezes time at 0.04 for the given real seconds. It is skipped when time is already near
        /// stopped, during slow motion, in a network match or with hit effects off; a new stop
        /// replaces the running one.
        /// </summary>
        public void HitStop(float duration = 0.038f)
        {
            if (!Application.isPlaying || Time.timeScale < 0.05f || slowing || Cyviro.Net.NetSession.InMatch || !ScreenEffects.HitEffects)
                return;
            if (hitStopRoutine != null) StopCoroutine(hitStopRoutine);
            hitStopRoutine = StartCoroutine(DoHitStop(duration));
        }

        /// <summary>
        /// Unlike HitStop, this replaces a running hit-stop or slow motion and ignores the
        /// HitEffects setting.
        /// </summary>
        public void SlowMotion(float scale, float seconds)
        {
            if (!Application.isPlaying || Time.timeScale < 0.05f || Cyviro.Net.NetSession.InMatch) return;
            if (hitStopRoutine != null) StopCoroutine(hitStopRoutine);
            hitStopRoutine = StartCoroutine(DoSlowMotion(scale, seconds));
        }

        private System.Collections.IEnumerator DoSlowMotion(float scale, float seconds)
        {
            slowing = true;
            // Uses real time, since the scaled clock is the thing it changes.
            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < seconds)
            {
                // Something else has stopped time, such as a pause, so the routine quits and
                // leaves the scale alone.
                if (Time.timeScale < 0.01f)
                {
                    hitStopRoutine = null;
                    slowing = false;
                    yield break;
                }
                // Eases from scale back to 1: with 0.35 over 0.45 s, halfway gives SmoothStep 0.5
                // and a scale of 0.675.
                Time.timeScale = Mathf.Lerp(scale, 1f, Mathf.SmoothStep(0f, 1f, (Time.realtimeSinceStartup - start) / seconds));
                yield return null;
            }
            Time.timeScale = 1f;
            hitStopRoutine = null;
            slowing = false;
        }

        private System.Collections.IEnumerator DoHitStop(float duration)
        {
            // When this replaces an interrupted stop, oldScale reads 0.04, so the restore below
            // falls back to 1.
            float oldScale = Time.timeScale;
            Time.timeScale = 0.04f;
            float end = Time.realtimeSinceStartup + duration;
            while (Time.realtimeSinceStartup < end) yield return null;
            // Restores only if the scale is still the frozen value; a pause at 0 or any other
            // change is kept.
            if (Time.timeScale > 0f && Time.timeScale <= 0.05f)
                Time.timeScale = oldScale > 0.05f ? oldScale : 1f;
            hitStopRoutine = null;
        }

        /// <summary>
        /// A coroutine cut off by disabling cannot finish, so the scale is put back to 1 here
        /// unless time is paused at 0.
        /// </summary>
        private void OnDisable()
        {
            if (hitStopRoutine == null) return;
            StopCoroutine(hitStopRoutine);
            hitStopRoutine = null;
            if (Time.timeScale > 0f && Time.timeScale < 1f) Time.timeScale = 1f;
            slowing = false;
        }

        /// <summary>
        /// Returns the car that took the blow. With both cars present, it returns the victim when
        /// the attacker's pre-physics velocity along the blow is at least the victim's, and the
        /// attacker otherwise; attacker 10 m/s and victim 2 m/s along the blow gives the victim.
        /// </summary>
        private static VehicleActor Struck(in HitReport hit, Vector3 blow)
        {
            if (hit.Attacker == null || hit.Victim == null) return hit.Victim ?? hit.Attacker;
            // The blow is too short to project on, so the victim is assumed.
            if (blow.sqrMagnitude < 0.01f) return hit.Victim;
            Vector3 along = blow.normalized;
            return Vector3.Dot(hit.Attacker.Motor.PrePhysicsVelocity, along) >= Vector3.Dot(hit.Victim.Motor.PrePhysicsVelocity, along)
                ? hit.Victim : hit.Attacker;
        }

        /// <summary>
        /// Non-spatial one-shots layer on the single cue source.
        /// </summary>
        private void Cue(AudioClip clip, float volume)
        {
            cues.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Keeps the longer of the current and new durations, so a short duck never cuts a long one
        /// short.
        /// </summary>
        public static void TriggerDucking(float duration = 1f)
        {
            duckRemaining = Mathf.Max(duckRemaining, duration);
        }

        /// <summary>
        /// Stops any line in progress so lines never overlap, and ducks for the clip's length plus
        /// 0.25 s.
        /// </summary>
        public void PlayAnnouncer(AudioClip clip, float volume = 0.95f)
        {
            if (clip == null || announcerVoice == null) return;
            announcerVoice.Stop();
            announcerVoice.clip = clip;
            announcerVoice.volume = volume;
            announcerVoice.Play();
            TriggerDucking(clip.length + 0.25f);
        }

        private void Shake(float amount)
        {
            if (arena.ChaseCamera != null) arena.ChaseCamera.Shake(amount);
        }

        /// <summary>
        /// Spatial one-shot on the next pooled voice; a null clip plays nothing and leaves the pool
        /// index alone.
        /// </summary>
        public void PlayCueAt(Vector3 point, AudioClip clip, float volume = 1f, float pitch = 1f)
        {
            if (clip == null) return;
            AudioSource voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = point;
            voice.pitch = pitch;
            voice.PlayOneShot(clip, volume);
        }

        /// <summary>
        /// Ring burst, gold when no colour is given.
        /// </summary>
        public void BurstAt(Vector3 point, float radius, Color? color = null)
        {
            Burst(point, color ?? Gold, radius);
        }

        /// <summary>
        /// The handoff sound, a cyan ring of radius 8 and half-strength sparks at the point.
        /// </summary>
        public void TeamHandoff(Vector3 point)
        {
            PlayCueAt(point, ProceduralSounds.TeamHandoff, 0.85f);
            BurstAt(point, 8f, new Color(0.2f, 0.95f, 1f));
            Sparks(point + Vector3.up * 0.4f, 0.5f);
        }

        /// <summary>
        /// The drop sound plays for a dropped item, the launch sound otherwise.
        /// </summary>
        public void Thrown(Vector3 point, bool dropped)
        {
            AudioSource voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = point;
            voice.pitch = 1f;
            voice.PlayOneShot(dropped ? ProceduralSounds.SlickDrop : ProceduralSounds.SeekerLaunch, 0.8f);
        }

        /// <summary>
        /// A burst on a car is lower, louder and larger than one in the open, and it shakes the
        /// camera only within 6 m of the local car.
        /// </summary>
        public void Pop(Vector3 point, Color color, bool onCar)
        {
            if (Fx == null) return;
            AudioSource voice = voices[nextVoice++ % voices.Length];
            voice.transform.position = point;
            voice.pitch = onCar ? 0.9f : 1.2f;
            voice.PlayOneShot(ProceduralSounds.SeekerBurst, onCar ? 1f : 0.6f);
            Sparks(point, onCar ? 1f : 0.5f);
            Burst(point, color, onCar ? 6 : 3);
            if (onCar && (point - arena.Vehicles[LocalPlayer].transform.position).sqrMagnitude < 36f)
                Shake(0.5f);
        }

        /// <summary>
        /// Sparks gated by the hit-effects setting; Sparks itself does not check it.
        /// </summary>
        public void HitSparks(Vector3 point, float strength, Vector3 along = default, float lift = 2f)
        {
            if (ScreenEffects.HitEffects) Sparks(point, strength, along, lift);
        }

        /// <summary>
        /// Strength 0.5 gives 8 sparks at speed 7; strength 1 gives 13 at speed 11.
        /// </summary>
        public void Sparks(Vector3 point, float strength, Vector3 along = default, float lift = 2f)
        {
            if (Fx == null) return;
            for (int i = Mathf.RoundToInt(3f + 10f * strength); i > 0; i--)
                Spark(point, 3f + 8f * strength, along, lift);
        }

        private void Spark(Vector3 point, float speed, Vector3 along = default, float lift = 2f)
        {
            // Random direction with y from 0 to 1.2, so sparks never start downward.
            Vector3 direction = new Vector3((float)random.NextDouble() * 2f - 1f,
                                            (float)random.NextDouble() * 1.2f,
                                            (float)random.NextDouble() * 2f - 1f).normalized;
            // Blending the random part at weight 0.8 with along at weight 1 tilts the spray along
            // the blow while keeping some scatter.
            if (along.sqrMagnitude > 0.01f) direction = (direction * SparkSpread + along.normalized).normalized;
            // Speed varies from 50 to 100 percent, plus lift straight up; size runs from SparkSize
            // to twice that, and the final value from 0.35 to 0.65.
            Fx.Emit(MatchFx.Kind.Spark, point,
                direction * speed * (0.5f + (float)random.NextDouble() * 0.5f) + Vector3.up * lift,
                SparkSize * (1f + (float)random.NextDouble()),
                0.35f + 0.3f * (float)random.NextDouble());
        }

        /// <summary>
        /// The ring is lifted 0.2 m off the ground; with no Fx nothing shows.
        /// </summary>
        private void Burst(Vector3 point, Color colour, float radius)
        {
            Fx?.Play(MatchFx.Kind.Ring, point + Vector3.up * 0.2f, colour, radius);
        }

        /// <summary>
        /// Flash state for one car: its renderers cached once, the seconds left, the strength, and
        /// whether an override is applied right now.
        /// </summary>
        private sealed class Brightening
        {
            public Renderer[] Renderers;
            public float Left;
            public float Strength;
            public bool Lit;
        }
    }
}
