/*
 * Drives a car's sound and look each frame from the state of its VehicleMotor. Initialize has to
 * run first. It sets the local flag, builds the voices and the gearbox, and fits a fleet model or
 * box parts. It also creates lamps, beams, flames and draft lines, and Start then begins the
 * looping sounds. Update reads the motor, advances the power-cut state, and feeds UpdateAudio,
 * which in turn runs UpdateEngine, Crackle, Turbo and Supercharger; it then moves flames, the
 * sprung body, steering, wheels, lamps, skid marks, smoke and spray, and on the local car the
 * stunt callouts. FixedUpdate checks near misses and steps the weight transfer that leans the body
 * and throws underside sparks, while the collision callbacks feed the scrape loop and impact
 * knocks. Lamp state shared by dark, ghosted and smashed lamps is settled in SetDark, BreakLamp
 * and ShowBeam.
 */
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// The look and sound of a car: engine and gearbox audio, lights, wheels, body roll,
    /// skid marks, sparks, and the arcade callouts for the local player.
    /// </summary>
    [RequireComponent(typeof(VehicleMotor))]
    public sealed class VehiclePresentation : MonoBehaviour, IManualGears
    {
        /// <summary>
        /// Voices made in InitializeAudio. The looping ones start silent with a procedural clip,
        /// while knock and blowOff are one-shot sources. wind is created only on the local car, so
        /// it stays null elsewhere and every use checks it.
        /// </summary>
        AudioSource turboWhine, boost, skid, skidWet, knock, blowOff, wind, scrape;
        /// <summary>
        /// lastScrapeTime starts at -10 so no scrape counts as recent before the first contact.
        /// nextScrapeSpark is shared by OnCollisionEnter and HandleScrape, so wall hits and
        /// grinding sparks keep at least 60 ms apart.
        /// </summary>
        float boostLevel, skidLevel, scrapeLevel, lastScrapeTime = -10f, lastScrapeSpeed, nextScrapeSpark;
        Vector3 lastScrapePoint;
        /// <summary>
        /// WallKnock and LandingKnock are the impact speeds along the contact normal where wall and
        /// landing knocks begin; both reach full strength at FullKnock. WindStart is the speed
        /// where the wind noise starts to rise.
        /// </summary>
        const float WindStart = 6f, WindVolume = 0.22f, WallKnock = 3f, FullKnock = 20f, LandingKnock = 5f;

        // The sounds follow what the player does with the pedal: a lift on a turbo car blows
        // off the pressure, and a drift boost sets off a short run of overrun pops.
        float lastThrottle;
        /// <summary>
        /// Kept from the previous frame so UpdateAudio can detect the frame a boost ends.
        /// </summary>
        bool lastBoosting;
        /// <summary>
        /// Set by CheckArcadeEvents after a drift boost and counted down in UpdateAudio, one pop
        /// each time nextOverrunPopTime passes.
        /// </summary>
        int overrunPopsRemaining;
        float nextOverrunPopTime;
        /// <summary>
        /// Game time until which the exhaust flame shows; Update, UpdateModelParts, Crackle and the
        /// pop code all extend or read it.
        /// </summary>
        float overrunFlameUntil;

        /// <summary>
        /// EngineLevel is the base engine gain, and other cars play at OtherEngineShare of the
        /// local level. EngineLevel is also reused as a pitch bound for muscle pops, as the top of
        /// the blower's on-load revs range, and as the idle share of engine volume.
        /// </summary>
        const float EngineLevel = 0.8f, OtherEngineShare = 0.55f;
        // The gearbox is spread over this much more than the car's top speed, so the top
        // gear is never run out of.
        public const float GearHeadroom = 1.15f;

        /// <summary>
        /// Index 0 is N, so a forward gear n maps straight to its digit; GearLabel clamps the gear
        /// into 0..9 before indexing.
        /// </summary>
        static readonly string[] GearDigits = { "N", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        /// <summary>What the dash should show: the selected gear, B while boosting, R in
        /// reverse, or N when standing still without load.</summary>
        public string GearLabel => drivetrain != null && !drivetrain.Neutral
            ? motor.Boosting ? "B"
                : drivetrain.Gear < 0 ? "R"
                : Mathf.Abs(motor.Speed) < 0.3f && drivetrain.Load < 0.05f ? "N"
                : GearDigits[Mathf.Clamp(drivetrain.Gear, 0, GearDigits.Length - 1)]
            : "N";

        /// <summary>
        /// Reads the label through any motor; a null motor or one without this component reads as
        /// N.
        /// </summary>
        public static string GearOf(VehicleMotor motor) =>
            motor != null && motor.TryGetComponent(out VehiclePresentation p) ? p.GearLabel : "N";

        const float CrackleFrom = 0.55f;             // share of redline above which the burbling begins
        const float CrackleSeconds = 1.2f;           // how long it keeps going after the pedal is lifted
        const float CrackleAfterThrottle = 0.35f;    // time on the pedal before any of this counts
        /// <summary>
        /// Seconds for the cockpit audio blend to cross fully, and also the shortest grid blip.
        /// </summary>
        const float ViewSwap = 0.12f;

        /// <summary>On the lift from high revs: one recorded burble and the odd flame out
        /// of the pipe; a blip on a downshift pops once.</summary>
        void Crackle(float dt, float throttle, float share, bool held, float duck)
        {
            // Time on and off the pedal decides whether a lift counts.
            if (throttle > ScrapeEvery) {
                // Throttle above ScrapeEvery (0.1) counts as on the pedal, and the lift timer
                // restarts from zero for the next lift.
                onThrottleFor += dt;
                liftedFor = 0f;
                // A lift only burbles after at least CrackleAfterThrottle (0.35 s) on the pedal,
                // so a short tap disarms it. Each new press allows one more long burble.
                crackleArmed = onThrottleFor >= CrackleAfterThrottle;
                crackledThisLift = false;
                if (overrunVoice.isPlaying) {
                    // Going back on the pedal: the burble fades out rather than cutting dead.
                    overrunVoice.volume = Mathf.MoveTowards(overrunVoice.volume, 0f, dt * 4f);
                    if (overrunVoice.volume <= 0f) overrunVoice.Stop();
                }
            } else {
                liftedFor += dt;
                onThrottleFor = 0f;
            }
            // requirement scales pop volume and rate: 1 for Tuner, 0.85 for Muscle and 0.55 for
            // every other style.
            var style = motor.Tuning.Archetype;
            float requirement = style == VehicleArchetype.Tuner ? 1f
                : style == VehicleArchetype.Muscle ? 0.85f : 0.55f;
            // Each style pitches its pops and burble differently.
            float shiftPitch = style == VehicleArchetype.Tuner ? Random.Range(1f, GearHeadroom)
                : style == VehicleArchetype.Muscle ? Random.Range(EngineLevel, 0.92f) : Random.Range(0.92f, 1.05f);
            // A Blipped frame pops once unless the power is cut, at the style's shift pitch,
            // falling back to the procedural pop when the short bank is empty.
            if (drivetrain.Blipped && !cut)
            {
                exhaustPops.pitch = shiftPitch;
                exhaustPops.PlayOneShot(Any(crackleShort) ?? ProceduralSounds.ExhaustPop,
                    (local ? 0.3f : 0.16f) * requirement * duck);
            }
            // A blip opens a 0.18 s burst window that then counts down by dt; inside it, pops run
            // at the fast rate of 10 per second.
            crackleBurst = drivetrain.Blipped ? 0.18f : crackleBurst - dt;
            // Trailing needs an armed lift outside the countdown, load under 0.3, revs above 55%
            // of redline, less than 1.2 s since the lift and speed over 4.
            bool trailing = crackleArmed && !held && drivetrain.Load < 0.3f && share > CrackleFrom
                && liftedFor < CrackleSeconds && Mathf.Abs(motor.Speed) > 4f;
            // The long burble plays once per lift, because crackledThisLift is cleared only when
            // the pedal goes back on.
            if (trailing && !crackledThisLift && !cut && crackleLong != null && crackleLong.Length > 0)
            {
                crackledThisLift = true;
                overrunVoice.clip = Any(crackleLong);
                overrunVoice.pitch = shiftPitch;
                // Volume grows from 0.6 to 1 of its base as share runs from 0.55 to 1; for example
                // share 0.775 gives 0.8, so a local Tuner plays at 0.34 × 0.8 = 0.272 before
                // ducking.
                overrunVoice.volume = (local ? 0.34f : 0.17f) * requirement
                    * Mathf.Lerp(0.6f, 1f, Mathf.InverseLerp(CrackleFrom, 1f, share)) * duck;
                overrunVoice.Play();
            }
            // Short pops need either a trailing lift or an open burst window, and they wait for
            // nextCrackle; a power cut stops them entirely.
            if (cut || (!trailing && !(crackleBurst > 0f)) || Time.time < nextCrackle) return;
            // For example, a local Tuner at share 1 gives rate 6, so the next pop comes 0.083 to
            // 0.25 s later; during a burst the rate is 10, giving 0.05 to 0.15 s. Other cars pop
            // at half the rate.
            float rate = crackleBurst > 0f ? 10f
                : Mathf.Lerp(1.5f, 6f, Mathf.InverseLerp(CrackleFrom, 1f, share)) * requirement
                    * (local ? 1f : 0.5f);
            nextCrackle = Time.time + Random.Range(0.5f, 1.5f) / rate;
            exhaustPops.pitch = shiftPitch;
            exhaustPops.PlayOneShot(Any(crackleShort) ?? ProceduralSounds.ExhaustPop,
                (local ? 0.3f : 0.16f) * requirement * duck);
            // About a third of pops light the pipe flame for 35 ms, seen by Update and
            // UpdateModelParts through overrunFlameUntil.
            if (Random.value < 0.35f) overrunFlameUntil = Time.time + 0.035f;
        }

        /// <summary>A recorded gear change, chosen at random from the car's shift pack.</summary>
        void ShiftClick(float duck)
        {
            // An empty or missing shift pack leaves the gear change silent.
            var clip = Any(shifts);
            if (clip == null) return;
            shiftVoice.pitch = Random.Range(0.95f, 1.05f);
            // Other cars' shifts sit at 0.08 against 0.3 for the local car, before ducking.
            shiftVoice.PlayOneShot(clip, (local ? 0.3f : 0.08f) * duck);
        }

        /// <summary>
        /// Uniform random pick. It returns null for a null or empty bank, so callers can fall back
        /// with ?? to a procedural clip.
        /// </summary>
        static AudioClip Any(AudioClip[] clips) =>
            clips != null && clips.Length > 0 ? clips[Random.Range(0, clips.Length)] : null;

        /// <summary>
        /// One shift pack per index 0..2. The first car of that pack loads it, and every car after
        /// that reuses the same array.
        /// </summary>
        static readonly AudioClip[][] shiftClicks = new AudioClip[3][];

        /// <summary>Numbered recordings under Resources/Audio/Engines: the prefix plus 1..count.</summary>
        static AudioClip[] Clips(string prefix, int count)
        {
            var clips = new System.Collections.Generic.List<AudioClip>();
            for (int i = 1; i <= count; i++)
            {
                // Paths run from prefix1 to prefix{count} under Audio/Engines.
                var clip = Resources.Load<AudioClip>($"Audio/Engines/{prefix}{i}");
                // Missing numbers are skipped, so the result may be shorter than count or empty;
                // Any then returns null for an empty one.
                if (clip != null) clips.Add(clip);
            }
            return clips.ToArray();
        }

        // The engine: recorded loops driven by a simulated gearbox, plus what a turbo or a
        // blower adds on top of them.
        Drivetrain drivetrain;

        // The gearbox, shifted by hand where a mode asks for it (the drag race finds it on the car).
        bool IManualGears.Manual { get => drivetrain != null && drivetrain.Manual; set { if (drivetrain != null) drivetrain.Manual = value; } }
        /// <summary>
        /// Without a drivetrain these read as zero revs, gear 1 of 1 and not shifting, so a caller
        /// sees a one-gear box.
        /// </summary>
        float IManualGears.Revs => drivetrain?.Revs ?? 0f;
        int IManualGears.Gear => drivetrain?.Gear ?? 1;
        int IManualGears.Gears => drivetrain?.Gears ?? 1;
        bool IManualGears.Shifting => drivetrain != null && drivetrain.Shifting;
        /// <summary>
        /// Does nothing until InitializeEngine has built the drivetrain.
        /// </summary>
        void IManualGears.ShiftUp() => drivetrain?.ShiftUp();
        EngineSound engineSound;
        EngineSound.Bank bank;
        /// <summary>
        /// Engine voices. spoolVoice and flutterVoice exist only on an interceptor, and blowerOn
        /// and blowerOff only on a muscle car; Turbo and Supercharger test for them and return
        /// early otherwise.
        /// </summary>
        AudioSource exhaustPops, starter, spoolVoice, flutterVoice, blowerOn, blowerOff, overrunVoice, shiftVoice;
        /// <summary>
        /// Crackle's timers: seconds lifted and on the pedal, the game time of the next short pop,
        /// and the remaining blip burst window.
        /// </summary>
        float liftedFor, onThrottleFor, nextCrackle, crackleBurst;
        /// <summary>
        /// inside is the 0..1 cockpit blend, spool is turbo pressure in 0..1, and wakeFrom to
        /// wakeTo is the engine's fade-in window after the starter. The grid fields time the
        /// countdown blips.
        /// </summary>
        float inside, spool, wakeFrom, wakeTo, gridBlipUntil, nextGridBlip;
        /// <summary>
        /// human marks a car with a HumanDriver, which revs from its held pedal on the grid instead
        /// of random blips.
        /// </summary>
        bool fluttered, startedUp, human, crackleArmed, crackledThisLift;
        AudioClip[] shifts;

        /// <summary>Builds the engine sound, the gearbox and the voices the engine uses.</summary>
        void InitializeEngine()
        {
            var style = motor.Tuning.Archetype;
            // The bank gives idle and redline RPM to the gearbox, so it has to be chosen before
            // the Drivetrain is built.
            bank = EngineSound.Bank.For(style);
            drivetrain = new Drivetrain(Drivetrain.Gearbox.For(style), bank.IdleRpm, bank.RedlineRpm);
            // The engine sound is handed a factory rather than ready voices, so it creates its own
            // sources. On the local car each gets priority 32, higher than Unity's default 128, so
            // it is less likely to be dropped.
            engineSound = new EngineSound(bank, 1f, () => { var a = Voice(null); if (local) a.priority = 32; return a; },
                seed * 0.137f, local);
            exhaustPops = Voice(null);
            starter = Voice(null);
            overrunVoice = Voice(null);
            shiftVoice = Voice(null);
            // Loaded lazily and shared — there is nothing to gain from per-vehicle banks.
            if (turboLong == null) turboLong = Clips("turbo/long_", 5);
            if (turboShort == null) turboShort = Clips("turbo/short_", 5);
            if (crackleLong == null) crackleLong = Clips("crackle/long_", 10);
            if (crackleShort == null) crackleShort = Clips("crackle/short_", 10);
            // Pack 0 is for Tuner (five clips), pack 1 for Interceptor and pack 2 for every other
            // style (three clips each); the folder number is pack + 1.
            int pack = style == VehicleArchetype.Interceptor ? 1 : style == VehicleArchetype.Tuner ? 0 : 2;
            if (shiftClicks[pack] == null) shiftClicks[pack] = Clips($"shift/pack{pack + 1}/shift_", pack == 0 ? 5 : 3);
            shifts = shiftClicks[pack];
            if (style == VehicleArchetype.Interceptor)
            {
                var recorded = Resources.Load<AudioClip>("Audio/Engines/turbo/loop");
                // Falls back to the procedural whine when the recorded turbo loop is not found.
                spoolVoice = Voice(recorded != null ? recorded : ProceduralSounds.TurboWhine);
                flutterVoice = Voice(null);
            }
            if (style == VehicleArchetype.Muscle)
            {
                // These may load as null clips; Supercharger then returns before touching them.
                blowerOn = Voice(Resources.Load<AudioClip>("Audio/Engines/supercharger/on"));
                blowerOff = Voice(Resources.Load<AudioClip>("Audio/Engines/supercharger/off"));
            }
            human = GetComponent<HumanDriver>() != null;
            // The first grid blip comes once game time passes 0.5 to 2 seconds.
            nextGridBlip = Random.Range(0.5f, 2f);
        }

        void UpdateEngine(float dt, float throttle, float duck, float shelter)
        {
            // Nothing advances while audio is paused, including the gearbox and the starter.
            if (AudioListener.pause) return;
            // The first unpaused frame plays the starter, and the engine volume stays at zero
            // until wakeFrom.
            if (!startedUp) StartEngine();
            // During the countdown the gearbox is stepped with lobby set. The pedal then comes
            // from the held input or a grid blip, not from the frame's throttle.
            bool lobby = arena.Session.Phase == MatchPhase.Countdown;
            // Before the start the player revs with the held pedal; other cars blip now and then.
            if (lobby) throttle = human ? motor.HeldThrottle : GridBlip();
            float reading = motor.Speed;
            // On the ground and not spinning out, the reading is pulled towards the body's full
            // speed in proportion to throttle. For example, speed 20, body 24 and throttle 0.5
            // give 22, so a body moving faster than the motor reports raises the revs.
            if (reading > 0f && motor.Body != null && motor.IsGrounded && !motor.SpinOut)
                reading = Mathf.Lerp(reading, Mathf.Max(reading, motor.Body.linearVelocity.magnitude), throttle);
            // The gears are spread over TopSpeed × GearHeadroom, and burnout charge is passed as
            // zero during a power cut.
            drivetrain.Step(dt, reading, throttle, motor.Tuning.TopSpeed * GearHeadroom,
                motor.IsGrounded, cut ? 0 : motor.BurnoutCharge, lobby);
            // waking runs from 0 to 1 across the starter window. The 0.01 floor keeps the division
            // finite when wakeFrom equals wakeTo, which turns the fade into a step.
            float waking = Mathf.Clamp01((Time.time - wakeFrom) / Mathf.Max(0.01f, wakeTo - wakeFrom));
            // For example, a local car with no cut, load 0.5 and fully awake gives 0.8 × 1 × 1 ×
            // (0.8 + 0.1) = 0.72; another car gets 0.55 of that.
            float volume = EngineLevel * (local ? 1f : OtherEngineShare) * (1 - engineCut)
                * (EngineLevel + 0.2f * drivetrain.Load) * waking;
            // Shelter lifts the engine by up to 18%.
            if (shelter > 0.05f) volume *= 1f + 0.18f * shelter;
            bool cockpit = local && ChaseCamera.Mode == ChaseCamera.View.FirstPerson;
            // Blends toward the cockpit mix over ViewSwap seconds; only the local car in
            // first-person view goes inside.
            inside = Mathf.MoveTowards(inside, cockpit ? 1 : 0, dt / ViewSwap);
            // Pitch falls by up to a quarter as engineCut reaches 1.
            engineSound.Update(dt, drivetrain.Rpm, drivetrain.Load, volume * duck,
                1f - 0.25f * engineCut, inside);
            // The share of redline the effects below compare against.
            float share = drivetrain.Rpm / drivetrain.RedlineRpm;
            // Shifted is nonzero on a frame with a gear change and positive for an upshift. Only
            // upshifts with throttle over 0.6 also crack.
            if (drivetrain.Shifted != 0 && !cut) ShiftClick(duck);
            if (drivetrain.Shifted > 0 && throttle > 0.6f && !cut) UpshiftCrack();
            // lobby is passed as held, so grid revving never sets off a trailing burble.
            Crackle(dt, throttle, share, lobby, duck);
            Turbo(dt, throttle, share, duck);
            Supercharger(share, duck);
        }

        /// <summary>Plays the starter (delayed a little on other cars) and fades the engine
        /// in from the point where it catches to the end of the starter clip.</summary>
        void StartEngine()
        {
            // Set first so that a missing clip still runs this only once.
            startedUp = true;
            var (clip, headUp) = EngineSound.Startup(bank);
            float delay = local ? 0f : Random.Range(0f, 0.6f);
            // Without a starter clip the engine is awake at once.
            if (clip == null) { wakeFrom = wakeTo = Time.time; return; }
            starter.clip = clip;
            starter.volume = 0.6f * (local ? 1f : OtherEngineShare);
            // Other cars start up to 0.6 s late so a grid does not all crank at once.
            starter.PlayDelayed(delay);
            // The engine fades in from the moment the starter catches (headUp into the clip) to
            // the clip's end, both offset by the same delay.
            wakeFrom = Time.time + delay + headUp;
            wakeTo = Time.time + delay + clip.length;
        }

        /// <summary>The starting line's own note: a blip now and then, like a driver setting
        /// the revs before the light goes.</summary>
        float GridBlip()
        {
            // A new burst lasts 0.12 to 0.35 s. The next one is set 0.9 to 2.4 s from the start of
            // this one, so bursts never overlap.
            if (Time.time >= nextGridBlip)
            {
                gridBlipUntil = Time.time + Random.Range(ViewSwap, 0.35f);
                nextGridBlip = Time.time + Random.Range(0.9f, 2.4f);
            }
            return Time.time < gridBlipUntil ? 1 : 0;
        }

        /// <summary>An upshift under throttle: a turbo blow-off on an interceptor, an
        /// exhaust crack and a flame on the others. An empty bank falls back to the
        /// procedural sample.</summary>
        void UpshiftCrack()
        {
            // Interceptors let the pressure off through blowOff instead of cracking, and show no
            // flame.
            if (motor.Tuning.Archetype == VehicleArchetype.Interceptor)
            {
                blowOff.pitch = Random.Range(0.95f, 1.1f);
                blowOff.PlayOneShot(Any(turboShort) ?? ProceduralSounds.TurboBlowOff, local ? 0.35f : 0.2f);
                return;
            }
            exhaustPops.pitch = Random.Range(0.9f, 1.1f);
            exhaustPops.PlayOneShot(Any(crackleShort) ?? ProceduralSounds.ExhaustPop, local ? 0.4f : 0.25f);
            // A 45 ms flame, longer than the 35 ms from a trailing pop.
            overrunFlameUntil = Time.time + 0.045f;
        }

        /// <summary>
        /// Shared recorded banks. The first car to initialise fills them, and later cars reuse
        /// them.
        /// </summary>
        static AudioClip[] turboLong, turboShort, crackleLong, crackleShort;

        /// <summary>The turbo on an interceptor: the spool note rises with load and revs,
        /// and a lift with the turbo spooled plays a recorded flutter.</summary>
        void Turbo(float dt, float throttle, float share, float duck)
        {
            // Only an interceptor has a spool voice.
            if (spoolVoice == null) return;
            // Target pressure is load times how far share has run from 0.35 to 0.75; for example
            // load 1 at share 0.55 gives 0.5.
            float target = drivetrain.Load * Mathf.InverseLerp(0.35f, 0.75f, share);
            float last = spool;
            // A full spool-up takes 0.7 s, letting go 0.12 s.
            spool = Mathf.MoveTowards(spool, target, dt / (target > spool ? 0.7f : 0.12f));
            // A lift with the pressure up lets it go, once per spool-up; not while the power
            // cut holds the engine down.
            if (last > 0.55f && throttle < 0.1f && !fluttered && !cut)
            {
                var clip = Any(turboLong);
                if (clip != null)
                {
                    // fluttered is set only when a clip actually plays, so an empty bank is
                    // retried on every lift.
                    fluttered = true;
                    flutterVoice.pitch = Random.Range(0.95f, 1.08f);
                    flutterVoice.PlayOneShot(clip, (local ? 0.4f : 0.25f) * duck);
                }
            }
            // The flutter re-arms once pressure falls under 0.2.
            if (spool < 0.2f) fluttered = false;
            // The spool loop sits well under the engine, felt rather than heard as a loop.
            spoolVoice.volume = spool * spool * (local ? 0.16f : 0.09f) * (1 - engineCut) * duck;
            // For example, spool 0.5 at share 0.8 gives pitch 0.7 + 0.25 + 0.32 = 1.27.
            spoolVoice.pitch = 0.7f + 0.5f * spool + 0.4f * share;
            // Started the first time it is audible; after that it keeps playing at zero volume.
            if (spoolVoice.volume > 0.001f && !spoolVoice.isPlaying) spoolVoice.Play();
        }

        /// <summary>The blower on a muscle car: the on-load whine rides the revs under
        /// throttle, the off-load one on the lift.</summary>
        void Supercharger(float share, float duck)
        {
            // Needs the muscle voices and both clips. blowerOn and blowerOff are created together,
            // so a non-null blowerOn means blowerOff exists.
            if (blowerOn == null || blowerOn.clip == null || blowerOff.clip == null) return;
            float volume = (1 - engineCut) * duck * (local ? 1f : OtherEngineShare);
            // On-load volume rises with load and with share from 0.15 to 0.8. Off-load volume
            // rises with the lift and with share from 0.3 to 0.9, at half the top level.
            blowerOn.volume = drivetrain.Load * Mathf.InverseLerp(0.15f, EngineLevel, share) * 0.28f * volume;
            blowerOff.volume = (1 - drivetrain.Load) * Mathf.InverseLerp(0.3f, 0.9f, share) * 0.14f * volume;
            // For example, share 0.5 pitches both loops at 0.95.
            blowerOn.pitch = blowerOff.pitch = 0.6f + 0.7f * share;
            // PlayLoop sets each loop's start point from the seed when it first becomes audible.
            if (blowerOn.volume > 0.001f && !blowerOn.isPlaying) PlayLoop(blowerOn);
            if (blowerOff.volume > 0.001f && !blowerOff.isPlaying) PlayLoop(blowerOff);
        }

        // --- Each style's own 3D model ---

        const float SteeringTurn = 120f;
        /// <summary>
        /// Reverse and exhaust lamp materials made in UseModel. reversing and piping hold the last
        /// applied state, so materials are swapped only on a change.
        /// </summary>
        Material reverseOff, reverseOn, pipeIdle, pipeHot;
        bool reversing, piping;
        Transform steeringWheel;
        /// <summary>
        /// The wheel's model rotation; UpdateModelParts turns relative to it.
        /// </summary>
        Quaternion steeringRest;
        // The exhaust outlets in local space: the boost flames come out of these rather than
        // a fixed offset taken from one model's layout.
        Vector3[] flameOutlets;
        /// <summary>
        /// The livery texture picked in FleetCar; null makes palette slots keep the model's own
        /// material.
        /// </summary>
        Material palette;

        // Sparks from the underside on hard landings and wide slides.
        const float ScrapeLanding = 7f, ScrapeSlip = 45f, ScrapeSpeed = 10f, ScrapeEvery = 0.1f, ScrapeRange = 60f;
        /// <summary>
        /// Per-car time before which Sparks will not fire again; passed by ref.
        /// </summary>
        float nextScrape;

        // Wheels that follow the road under them while the camera is near.
        const float MostDroop = 0.2f, MostRise = 0.05f, WheelTravel = 5f, LookFrom = 0.4f, WheelsSeenWithin = 110f;
        /// <summary>
        /// Layer mask for the wheel raycasts.
        /// </summary>
        const int Roads = -16577;
        /// <summary>
        /// Captured from wheelRadius on the first Hang, after the model has set it.
        /// </summary>
        float hangRadius;
        bool hangReady, hanging;

        /// <summary>
        /// SideSlip from SlideStart to SlideFull maps to slide level 0..1. Hard braking leaves
        /// marks only above BrakeMarkSpeed.
        /// </summary>
        const float SlideStart = 3.5f, SlideFull = 9f, BrakeMarkSpeed = 12f;
        /// <summary>
        /// Marks are laid in steps of at least MarkStep and are MarkWidth wide; their glow ramps in
        /// with speed from MarkGlowFrom to MarkGlowFull.
        /// </summary>
        const float MarkStep = 0.35f, MarkWidth = 0.46f, MarkGlowFrom = 15f, MarkGlowFull = 32f;
        float markGlow;
        /// <summary>
        /// Front wheel angle in degrees at full steer.
        /// </summary>
        const float WheelLock = 28f;

        /// <summary>
        /// Counts instances so each car gets its own seed.
        /// </summary>
        static int seedCount;
        VehicleMotor motor;
        PrototypeArena arena;
        PrototypeHud hud;
        MatchFeedback feedback;
        DamageEffects damageEffects;
        bool local;
        Renderer[] brakeLights;
        TrailRenderer[] lightTrails;
        Material lightsOff, lightsOn;
        bool lit;
        static Mesh flameMesh;
        Transform markLeft, markRight;
        float rolledFront, rolledRear;
        float nextSmokeTime, nextNearMissTime;
        LineRenderer draftLineL, draftLineR;
        /// <summary>
        /// The dark material every lamp switches to when unlit, smashed or cut.
        /// </summary>
        Material deadLamp;
        Renderer[] tyreSprays;
        float sprayLevel;
        HeadlightRain rain;
        bool ghosted;
        Light[] beams;
        /// <summary>
        /// cut mirrors motor.PowerCut as last seen by PowerCut. dark is whether the lamps currently
        /// show their dead materials.
        /// </summary>
        bool cut, dark;
        /// <summary>
        /// engineCut fades from 0 to 1 with the power cut and scales every engine-related volume.
        /// </summary>
        float cutSince, engineCut;
        int participant;
        /// <summary>
        /// Height of the sprung body's pivot in car space, 0.15 below the origin.
        /// </summary>
        const float BodyPivot = -0.15f;
        /// <summary>
        /// body is the sprung node that leans and heaves. flipped is the whole model, turned during
        /// aerial dodges, with flippedRest its resting position.
        /// </summary>
        Transform body, flipped;
        Vector3 flippedRest;
        bool wasFlipping;

        Renderer[] reverseLights = System.Array.Empty<Renderer>();
        Renderer[] pipeLights = System.Array.Empty<Renderer>();
        /// <summary>
        /// Stays negative until Steer measures it from the model wheels.
        /// </summary>
        float wheelbase = -1f;
        /// <summary>
        /// Local x of each front wheel, used for its own steering angle.
        /// </summary>
        readonly float[] wheelSide = new float[2];
        /// <summary>
        /// Order is front left, front right, rear left, rear right.
        /// </summary>
        readonly Transform[] hung = new Transform[4];
        readonly Vector3[] hungRest = new Vector3[4];
        /// <summary>
        /// Each wheel's current drop below its rest.
        /// </summary>
        readonly float[] hungBy = new float[4];
        Color markColour = Color.white;
        /// <summary>
        /// For example, the first car gets 7919, and the ninth gets 71271 &amp; 65535 = 5735.
        /// </summary>
        readonly int seed = (++seedCount * 7919) & 65535;
        readonly Transform[] flames = new Transform[2];
        /// <summary>
        /// Default pipe position for flames when the model names no outlets; UseModel replaces it
        /// with a node called Exhaust.
        /// </summary>
        Vector3 exhaust = new Vector3(0f, -0.2f, -2.02f);
        readonly Transform[] steered = new Transform[2];
        Transform[] spun = System.Array.Empty<Transform>();
        Transform[] spunFront = System.Array.Empty<Transform>();
        Transform[] spunRear = System.Array.Empty<Transform>();
        /// <summary>
        /// Used to turn road speed into wheel spin; UseModel replaces it with the measured radius
        /// when that is over 0.1.
        /// </summary>
        float wheelRadius = 0.36f;

        /// <summary>
        /// Where a flag sits in car space. UseModel lifts it to just above the model's surface at
        /// the same plan spot.
        /// </summary>
        public Vector3 FlagMount { get; private set; } = new Vector3(-0.75f, 0.5f, -1.5f);
        public bool Seen { get; private set; } = true;

        /// <summary>
        /// Shadow modes saved when a car is hidden, so showing it restores them.
        /// </summary>
        readonly Dictionary<Renderer, ShadowCastingMode> castBefore = new Dictionary<Renderer, ShadowCastingMode>();
        /// <summary>
        /// Last mark point per rear wheel; null means the next point starts a new streak.
        /// </summary>
        readonly Vector3?[] lastMark = new Vector3?[RearWheels.Length];
        /// <summary>
        /// Each lamp's renderer with its lit materials and its dark materials.
        /// </summary>
        readonly List<(Renderer, Material[], Material[])> lamps = new List<(Renderer, Material[], Material[])>();
        /// <summary>
        /// Renderers of broken lamps; they stay dark whatever the power state.
        /// </summary>
        readonly HashSet<Renderer> smashed = new HashSet<Renderer>();
        /// <summary>
        /// Lamp renderer to its glint renderer, filled by Glints.OnHeadlights.
        /// </summary>
        readonly Dictionary<Renderer, Renderer> glints = new Dictionary<Renderer, Renderer>();
        readonly List<Renderer> headlights = new List<Renderer>();
        readonly List<Renderer> headlightParts = new List<Renderer>();
        readonly WeightTransfer weight = new WeightTransfer();

        /// <summary>
        /// The size fleet models are authored at. UseModel scales each axis by BodySize over this.
        /// </summary>
        static readonly Vector3 ModelSize = new Vector3(2.08f, 1f, 4.12f);
        /// <summary>
        /// Default rear wheel positions, used for marks and smoke when the wheel nodes are missing,
        /// and for tyre spray.
        /// </summary>
        static readonly Vector3[] RearWheels = { new Vector3(-0.78f, -0.45f, -1.35f), new Vector3(0.78f, -0.45f, -1.35f) };
        /// <summary>
        /// Wheel positions of the box car in BuildParts, fronts first.
        /// </summary>
        static readonly Vector3[] Wheels =
        {
            new Vector3(-1.02f, -0.15f, 1.3f), new Vector3(1.02f, -0.15f, 1.3f),
            new Vector3(-1.02f, -0.15f, -1.3f), new Vector3(1.02f, -0.15f, -1.3f),
        };
        /// <summary>
        /// Scratch list shared by every car in Show, cleared after each call.
        /// </summary>
        static readonly List<Renderer> seenRenderers = new List<Renderer>();

        public float BoostLevel => boostLevel;
        public float SkidLevel => skidLevel;
        public float ScrapeLevel => scrapeLevel;
        public float BurnoutLevel => motor != null ? motor.BurnoutCharge : 0f;

        /// <summary>
        /// InitializeEngine runs first. local must already be set, because Voice reads it.
        /// </summary>
        void InitializeAudio()
        {
            InitializeEngine();
            // Looping voices get their procedural clip here and start silent; StartAudio sets them
            // playing.
            turboWhine = Voice(ProceduralSounds.TurboWhine);
            boost = Voice(ProceduralSounds.Boost);
            skid = Voice(ProceduralSounds.Skid);
            skidWet = Voice(ProceduralSounds.SkidWet);
            knock = Voice(null);
            blowOff = Voice(null);
            scrape = Voice(ProceduralSounds.WallScrape);
            // Only the local car hears wind.
            if (local) wind = Voice(ProceduralSounds.Wind);
        }

        void PlayLoop(AudioSource voice)
        {
            // Voices with no clip cannot loop and are skipped.
            if (voice == null || voice.clip == null) return;
            voice.Play();
            // Each car starts its loops at its own point, so a grid of them does not phase.
            voice.time = Mathf.Repeat(seed * 0.137f, voice.clip.length);
        }

        void StartAudio()
        {
            // Without an arena, Initialize has not run yet, and the loops are not started here.
            if (arena == null) return;
            PlayLoop(turboWhine);
            PlayLoop(boost);
            PlayLoop(skid);
            PlayLoop(skidWet);
            PlayLoop(wind);
            PlayLoop(scrape);
        }

        void UpdateAudio(float dt, float speed, float rev, float throttle, float slide, bool hardBraking, float burnoutSkid)
        {
            // Ducking, shelter and elevation are read once per frame and applied to every level
            // below.
            float duck = MatchFeedback.DuckingMultiplier;
            float shelter = CityAmbience.CurrentShelter;
            float elevated = CityAmbience.CurrentElevated;
            UpdateEngine(dt, throttle, duck, shelter);
            if (turboWhine != null)
            {
                // Turbo whine sounds only while boosting, and fades out with engineCut.
                float whine = (motor.Boosting ? (local ? 0.22f : 0.12f) : 0f) * (1f - engineCut);
                turboWhine.pitch = Mathf.Lerp(1f, 1.4f, rev);
                turboWhine.volume = whine * duck;
            }
            // A lift is a drop from above 0.6 to below 0.2 throttle between two frames at speed
            // over 9. The end of a boost at that speed counts the same.
            bool lifted = lastThrottle > 0.6f && throttle < 0.2f && speed > 9f;
            bool boostEnded = !motor.Boosting && lastBoosting && speed > 9f;
            // Only interceptors blow off here, using the procedural sample at a louder level than
            // on an upshift.
            if ((lifted || boostEnded) && motor.Tuning.Archetype == VehicleArchetype.Interceptor && blowOff != null)
            {
                blowOff.pitch = Random.Range(0.95f, 1.1f);
                blowOff.PlayOneShot(ProceduralSounds.TurboBlowOff, local ? 0.75f : 0.45f);
            }
            lastThrottle = throttle;
            lastBoosting = motor.Boosting;
            // Plays the pops queued by a drift boost, 60 to 120 ms apart, each with a 45 ms flame.
            if (overrunPopsRemaining > 0 && Time.time >= nextOverrunPopTime)
            {
                overrunPopsRemaining--;
                nextOverrunPopTime = Time.time + Random.Range(0.06f, 0.12f);
                if (knock != null)
                {
                    knock.pitch = Random.Range(0.9f, 1.15f);
                    knock.PlayOneShot(ProceduralSounds.ExhaustPop, local ? 0.7f : 0.45f);
                }
                overrunFlameUntil = Time.time + 0.045f;
            }
            // Boost level moves at 6 per second, so a full rise takes about 0.17 s.
            boostLevel = Mathf.MoveTowards(boostLevel, motor.Boosting ? 1f : 0f, dt * 6f);
            boost.volume = (local ? 0.7f : 0.45f) * boostLevel * duck;
            // Skid follows the strongest of slide, hard braking at 0.5 and burnout skid, moving at
            // 8 per second.
            skidLevel = Mathf.MoveTowards(skidLevel, Mathf.Max(slide, Mathf.Max(hardBraking ? 0.5f : 0f, burnoutSkid)), dt * 8f);
            float wet = arena != null && arena.Weather != null ? arena.Weather.RainAmount : 0f;
            // Rain cross-fades the dry and wet skid loops; at rain 1 only the wet one sounds.
            skid.volume = (local ? 0.65f : 0.4f) * skidLevel * duck * (1f - wet);
            skid.pitch = 0.95f + 0.2f * skidLevel;
            skidWet.volume = (local ? 0.65f : 0.4f) * skidLevel * duck * wet;
            skidWet.pitch = skid.pitch;
            if (wind != null)
            {
                // For example, with BoostTopSpeed 40, speed 23 gives rush 0.5, and the rush²
                // factor below is then 0.25.
                float rush = Mathf.InverseLerp(WindStart, motor.Tuning.BoostTopSpeed, speed);
                // Drafting quietens the wind by up to a quarter and lowers its pitch by up to 12%.
                float drafted = motor.Drafting ? 1f - 0.25f * motor.DraftStrength : 1f;
                // Shelter cuts the wind by up to 80%; elevation raises it by up to 45%.
                float sheltered = shelter > 0.05f ? Mathf.Clamp01(1f - 0.8f * shelter) : 1f;
                float exposed = elevated > 0.05f ? 1f + 0.45f * elevated : 1f;
                wind.volume = (local ? 0.32f : 0.18f) * rush * rush * drafted * sheltered * exposed * duck;
                wind.pitch = (0.8f + 0.5f * rush) * (motor.Drafting ? 1f - 0.12f * motor.DraftStrength : 1f)
                    * (elevated > 0.05f ? 1f + 0.08f * elevated : 1f);
            }
            // A scrape counts while the last sliding contact is under 80 ms old. Its target
            // reaches 1 at sliding speed 16.
            bool scraping = Time.time - lastScrapeTime < 0.08f;
            float scrapeTarget = scraping ? Mathf.Clamp01(lastScrapeSpeed / 16f) : 0f;
            // The scrape level rises at 10 per second and fades at 5.
            scrapeLevel = Mathf.MoveTowards(scrapeLevel, scrapeTarget, dt * (scraping ? 10f : 5f));
            if (scrape != null)
            {
                scrape.volume = (local ? 0.4f : 0.22f) * scrapeLevel * duck;
                scrape.pitch = 0.85f + 0.3f * scrapeLevel;
                // The scrape voice follows the contact point while scraping.
                if (scraping) scrape.transform.position = lastScrapePoint;
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            if (arena == null || collision.contactCount == 0) return;
            // Scrapes are checked before the filter below, so grinding against racers still
            // sounds.
            HandleScrape(collision);
            // Other racers knock through their own feedback; traffic, parked cars and the world knock here.
            if (collision.rigidbody != null && collision.rigidbody.GetComponent<TrafficCar>() == null
                && collision.rigidbody.GetComponentInParent<ParkedCars>() == null) return;
            var contact = collision.GetContact(0);
            // Impact speed is the relative velocity along the contact normal only.
            float impact = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal));
            // A normal whose vertical part is under 0.6 counts as a wall; anything else is a
            // landing.
            bool wall = Mathf.Abs(contact.normal.y) < 0.6f;
            // For example, a wall hit at 11.5 gives strength 0.5, and a landing at 12.5 gives 0.6
            // × 0.5 = 0.3. Impacts under the start speeds make no sound.
            float strength = wall ? Mathf.InverseLerp(WallKnock, FullKnock, impact)
                : 0.6f * Mathf.InverseLerp(LandingKnock, FullKnock, impact);
            if (strength <= 0f) return;
            knock.transform.position = contact.point;
            // Harder wall hits pitch lower, from 1.05 down to 0.85.
            knock.pitch = wall ? 1.05f - 0.2f * strength : 0.8f;
            knock.PlayOneShot(wall ? ProceduralSounds.Impact : ProceduralSounds.Landing,
                local ? 0.35f + 0.65f * strength : 0.2f + 0.5f * strength);
            if (wall && feedback != null)
            {
                feedback.HitSparks(contact.point, strength, default, 2f);
                // Pushes back scrape sparks so they do not fire within 60 ms of the hit sparks.
                nextScrapeSpark = Time.time + 0.06f;
            }
            // Only the local car shakes the camera, by 0.1 to 0.45.
            if (local && arena.ChaseCamera != null) arena.ChaseCamera.Shake(0.1f + 0.35f * strength);
        }

        void OnCollisionStay(Collision collision)
        {
            HandleScrape(collision);
        }

        /// <summary>Grinding along a wall or another car: the scrape loop follows the contact
        /// and sparks fly now and then.</summary>
        void HandleScrape(Collision collision)
        {
            // Also runs from OnCollisionStay, so a held contact keeps the scrape loop fed.
            if (arena == null || collision.contactCount == 0 || motor == null || motor.Body == null) return;
            var contact = collision.GetContact(0);
            bool wall = Mathf.Abs(contact.normal.y) < 0.6f;
            VehicleMotor otherCar = null;
            TrafficCar traffic = null;
            if (collision.rigidbody != null)
            {
                collision.rigidbody.TryGetComponent(out otherCar);
                collision.rigidbody.TryGetComponent(out traffic);
            }
            // Floor contacts with nothing but the world are ignored; walls, racers and traffic
            // scrape.
            if (!wall && otherCar == null && traffic == null) return;
            // Against a body the motion relative to it counts; against static world geometry the
            // car's own velocity counts.
            var relative = collision.rigidbody != null
                ? motor.Body.linearVelocity - collision.rigidbody.linearVelocity
                : motor.Body.linearVelocity;
            // The component along the normal is removed, leaving only the slide along the surface.
            var along = relative - Vector3.Dot(relative, contact.normal) * contact.normal;
            float sliding = along.magnitude;
            // Below 1.5 the contact is treated as resting and does not refresh the scrape.
            if (sliding < 1.5f) return;
            lastScrapeTime = Time.time;
            lastScrapeSpeed = sliding;
            lastScrapePoint = contact.point;
            if (Time.time >= nextScrapeSpark)
            {
                // Sparks come at most every 60 ms, reaching full strength at sliding speed 18.
                nextScrapeSpark = Time.time + 0.06f;
                if (feedback != null) feedback.HitSparks(contact.point, Mathf.Clamp01(sliding / 18f), default, 2f);
            }
        }

        /// <summary>An audio source on the car: flat for the local player, positional for the
        /// others; given a clip it is set up as a silent loop.</summary>
        AudioSource Voice(AudioClip loop)
        {
            var voice = new GameObject(loop != null ? loop.name : "Voice").AddComponent<AudioSource>();
            voice.transform.SetParent(transform, false);
            voice.playOnAwake = false;
            // The local car's voices are flat 2D with no Doppler. Others are full 3D with Doppler
            // 0.65 and fall off linearly from 8 to 140.
            voice.spatialBlend = local ? 0f : 1f;
            voice.minDistance = local ? 25 : 8;
            voice.maxDistance = 140f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.dopplerLevel = local ? 0f : 0.65f;
            // Without a clip the source is left for one-shots at its default volume.
            if (loop == null) return voice;
            voice.clip = loop;
            voice.loop = true;
            voice.volume = 0f;
            return voice;
        }

        /// <summary>The model for this car: the player's own choice, else one from the fleet
        /// by class and participant; also picks the livery palette.</summary>
        GameObject FleetCar(GameObject[] fleet, int archetype)
        {
            var database = VehicleDatabase.Load();
            var paints = database != null ? database.TrafficPaints : null;
            // Only the local human-driven car uses the player's pick, matched by model name.
            var chosen = local && GetComponent<HumanDriver>() != null ? VehicleChoice.Entry : null;
            var picked = chosen != null ? System.Array.Find(fleet, car => car != null && car.name == chosen.Id) : null;
            // The fleet is split into three equal blocks, one per class. For example, with 9 cars,
            // class 1 and participant 4: perClass 3 and index (3 + 4/3 % 3) % 9 = 4.
            int perClass = archetype >= 0 ? fleet.Length / 3 : 0;
            var model = picked != null ? picked
                : perClass > 0 ? fleet[(archetype * perClass + participant / 3 % perClass) % fleet.Length]
                : fleet[participant % fleet.Length];
            // Other cars shift their paint each time participant wraps the fleet; for example
            // fleet 9 and participant 10 give paint 11, taken modulo the paint count.
            int paint = picked != null ? VehicleChoice.Paint : participant + participant / fleet.Length;
            palette = paints != null && paints.Length > 0 ? paints[paint % paints.Length] : null;
            return model;
        }

        void UseModel(GameObject prefab, Color color, float glow, System.Func<string, string> rename = null)
        {
            // Per-model lamp materials, made before ModelMaterial reads them below.
            reverseOff = arena.SharedMaterial(new Color(0.42f, 0.42f, 0.45f));
            reverseOn = arena.GlowMaterial(new Color(0.95f, 0.97f, 1f), glow, 1f);
            pipeIdle = arena.GlowMaterial(new Color(1f, 0.3f, 0.06f), glow * 0.35f, 1f);
            pipeHot = arena.GlowMaterial(new Color(1f, 0.62f, 0.3f), glow * 1.6f, 1f);
            var model = Instantiate(prefab, transform);
            model.name = "Model";
            // The model's origin sits at the bottom of the body box.
            model.transform.localPosition = Vector3.down * (motor.Tuning.BodySize.y * 0.5f);
            flipped = model.transform;
            flippedRest = model.transform.localPosition;
            model.transform.localRotation = Quaternion.identity;
            var size = motor.Tuning.BodySize;
            // For example, BodySize 2.08 × 1.2 × 4.12 scales only the height, by 1.2.
            model.transform.localScale = new Vector3(size.x / ModelSize.x, size.y / ModelSize.y, size.z / ModelSize.z);
            // The placeholder boxes give way to the model.
            foreach (var placeholder in new[] { "Body", "Cabin", "Nose" })
            {
                var box = transform.Find(placeholder);
                if (box != null) box.GetComponent<Renderer>().enabled = false;
            }
            // Underglow nodes are switched off both as renderers and as game objects.
            foreach (var child in model.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || !child.name.Equals("Underglow", System.StringComparison.OrdinalIgnoreCase)) continue;
                var glowRenderer = child.GetComponent<Renderer>();
                if (glowRenderer != null) glowRenderer.enabled = false;
                child.gameObject.SetActive(false);
            }
            CarHull.Fit(transform, model.transform);
            // The team marker spot is 45% of the length behind centre, scaled with the model.
            var marker = new Vector2(0f, -0.45f * size.z / ModelSize.z);
            var flag = new Vector2(FlagMount.x, FlagMount.z);
            // If no readable surface lies under the spot, the marker falls back to 0.87 of the
            // model height.
            float markerHeight = Top(model.transform, marker) ?? 0.87f * size.y / ModelSize.y;
            var flagHeight = Top(model.transform, flag);
            // The flag keeps its default height when nothing is found there; otherwise it sits 2
            // cm above the surface.
            if (flagHeight.HasValue) FlagMount = new Vector3(flag.x, flagHeight.Value + 0.02f, flag.y);
            var teamMarker = transform.Find("Team marker");
            if (teamMarker != null) teamMarker.localPosition = new Vector3(0f, markerHeight, marker.y);
            var brakes = new List<Renderer>();
            var reverses = new List<Renderer>();
            var pipes = new List<Renderer>();
            foreach (var piece in model.GetComponentsInChildren<Renderer>(true))
            {
                if (piece == null) continue;
                if (piece.name.Equals("Underglow", System.StringComparison.OrdinalIgnoreCase))
                {
                    piece.enabled = false;
                    continue;
                }
                // The driver and steering wheel cast no shadow.
                if (piece.name == "Driver" || piece.name == "SteeringWheel")
                    piece.shadowCastingMode = ShadowCastingMode.Off;
                var on = piece.sharedMaterials;
                // Each material slot gets a lit version and a dark version.
                var off = new Material[on.Length];
                bool isLamp = false;
                for (int i = 0; i < on.Length; i++)
                {
                    string original = on[i] != null ? on[i].name : "";
                    string role = original;
                    if (rename != null)
                    {
                        // A rename that returns null keeps a copy of the material in both sets, so
                        // that slot never goes dark.
                        role = rename(original);
                        if (role == null)
                        {
                            off[i] = on[i] = arena.CarCopy(on[i]);
                            continue;
                        }
                    }
                    on[i] = ModelMaterial(role, on[i], color, glow);
                    bool lamp = role == "Headlight" || role == "BrakeLight" || role == "Neon"
                        || role == "ReverseLight" || role == "PipeLight";
                    // Headlight slots on active parts are kept as a fallback list, used when no
                    // lamp renderer is named Headlight.
                    if (role == "Headlight" && original.Contains("Headlight") && Shown(piece.transform, model.transform)
                        && !headlightParts.Contains(piece))
                        headlightParts.Add(piece);
                    // Lamp slots turn to deadLamp in the dark set; other slots keep their lit
                    // material.
                    off[i] = lamp ? deadLamp : on[i];
                    isLamp |= lamp;
                }
                piece.sharedMaterials = on;
                if (isLamp) lamps.Add((piece, on, off));
                // These lists go by renderer name prefix, separately from the material roles
                // above.
                if (piece.name.StartsWith("BrakeLight")) brakes.Add(piece);
                if (piece.name.StartsWith("ReverseLight")) reverses.Add(piece);
                if (piece.name.StartsWith("PipeLight")) pipes.Add(piece);
            }
            brakeLights = brakes.ToArray();
            reverseLights = reverses.ToArray();
            pipeLights = pipes.ToArray();
            var parts = model.GetComponentsInChildren<Transform>();
            Transform Named(string name) => System.Array.Find(parts, part => part.name == name);
            // Wheel nodes are found by name. A missing name leaves null, and the features that
            // need that wheel skip it.
            steered[0] = Named("WheelFL");
            steered[1] = Named("WheelFR");
            markLeft = Named("WheelRL");
            markRight = Named("WheelRR");
            HangWheels(steered[0], steered[1], markLeft, markRight);
            var front = new List<Transform>();
            var rear = new List<Transform>();
            foreach (var wheelName in new[] { "WheelFL", "WheelFR" })
            {
                var wheel = Named(wheelName);
                // Spin is applied to the wheel's children, so the wheel node itself stays free to
                // steer and hang.
                if (wheel != null) foreach (Transform child in wheel) front.Add(child);
            }
            foreach (var wheelName in new[] { "WheelRL", "WheelRR" })
            {
                var wheel = Named(wheelName);
                if (wheel != null) foreach (Transform child in wheel) rear.Add(child);
            }
            spunFront = front.ToArray();
            spunRear = rear.ToArray();
            var all = new List<Transform>(front);
            all.AddRange(rear);
            spun = all.ToArray();
            float radius = 0f;
            foreach (var wheel in spun)
            {
                foreach (var filter in wheel.GetComponentsInChildren<MeshFilter>())
                {
                    if (filter.sharedMesh == null) continue;
                    var extents = filter.sharedMesh.bounds.extents;
                    // The radius is the largest y or z half-extent times the scale; for example
                    // extents 0.34 at scale 1.1 give 0.374.
                    radius = Mathf.Max(radius, Mathf.Max(extents.y, extents.z) * filter.transform.lossyScale.y);
                }
            }
            if (radius > 0.1f) wheelRadius = radius;
            var pipe = Named("Exhaust");
            if (pipe != null) exhaust = transform.InverseTransformPoint(pipe.position);
            var pipeLeft = Named("ExhaustL");
            var pipeRight = Named("ExhaustR");
            // Flames use the two named outlets only when both exist; otherwise they sit either
            // side of exhaust.
            if (pipeLeft != null && pipeRight != null)
                flameOutlets = new[] { transform.InverseTransformPoint(pipeLeft.position), transform.InverseTransformPoint(pipeRight.position) };
            // Everything but the wheels hangs off a sprung body that leans and heaves.
            var chassis = steered[0] != null ? steered[0].parent : model.transform;
            // The sprung body pivots 0.15 below the car origin, aligned with the car, inside the
            // chassis that holds the wheels.
            body = new GameObject("Sprung body").transform;
            body.SetParent(chassis, false);
            body.SetPositionAndRotation(transform.TransformPoint(Vector3.up * BodyPivot), transform.rotation);
            var sprung = new List<Transform>();
            foreach (Transform child in chassis)
            {
                if (child != body && !child.name.StartsWith("Wheel")) sprung.Add(child);
            }
            // Reparenting keeps world poses, so nothing moves until Update places the body.
            foreach (var child in sprung) child.SetParent(body, true);
            if (teamMarker != null) teamMarker.SetParent(body, true);
            steeringWheel = Named("SteeringWheel");
            if (steeringWheel != null) steeringRest = steeringWheel.localRotation;
            var hull = Named("Body")?.GetComponent<MeshFilter>();
            // Corner headlights are added only when the hull mesh exists and no lamp renderer's
            // name starts with Headlight.
            if (hull != null && hull.sharedMesh != null && !lamps.Exists(lamp => lamp.Item1.name.StartsWith("Headlight")))
                CornerHeadlights(hull, glow);
        }

        /// <summary>A model without headlights gets two, placed on the front of the hull.</summary>
        void CornerHeadlights(MeshFilter hull, float glow)
        {
            var mesh = hull.sharedMesh;
            // Matrix from the hull's mesh space into the car's space.
            var toCar = transform.worldToLocalMatrix * hull.transform.localToWorldMatrix;
            var bounds = new Bounds(toCar.MultiplyPoint3x4(mesh.bounds.min), Vector3.zero);
            bounds.Encapsulate(toCar.MultiplyPoint3x4(mesh.bounds.max));
            // An unreadable mesh gives no vertices, and both lamps then fall back to the front of
            // the bounds.
            var vertices = mesh.isReadable ? mesh.vertices : System.Array.Empty<Vector3>();
            var material = arena.GlowMaterial(new Color(1f, 0.95f, 0.82f), glow, 1f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Each lamp sits 66% of the half-width out from centre and 40% up the hull, with
                // its depth still to find.
                var spot = new Vector3(bounds.center.x + side * bounds.extents.x * 0.66f,
                    bounds.min.y + bounds.size.y * 0.4f, float.MinValue);
                foreach (var vertex in vertices)
                {
                    var point = toCar.MultiplyPoint3x4(vertex);
                    // The most forward vertex within 0.2 sideways and 0.15 vertically of the spot
                    // sets the lamp's depth.
                    if (Mathf.Abs(point.x - spot.x) < 0.2f && Mathf.Abs(point.y - spot.y) < 0.15f)
                        spot.z = Mathf.Max(spot.z, point.z);
                }
                // No vertex was found near the spot, so the lamp goes 5 cm behind the front of the
                // bounds.
                if (spot.z == float.MinValue) spot.z = bounds.max.z - 0.05f;
                var headlight = Part(side < 0 ? "HeadlightL" : "HeadlightR", spot, new Vector3(0.18f, 0.1f, 0.04f),
                    material, PrimitiveType.Cube);
                // Parented to the sprung body so it leans with the car.
                headlight.transform.SetParent(body, true);
                Lamp(headlight.GetComponent<Renderer>());
            }
        }

        void UpdateModelParts()
        {
            // Reverse lamps come on below speed -0.5. Both lamp sets freeze during a power cut,
            // and PowerCut resets their state when power returns.
            bool backing = motor.Speed < -0.5f;
            if (backing != reversing && !cut)
            {
                reversing = backing;
                foreach (var lamp in reverseLights) lamp.sharedMaterial = reversing ? reverseOn : reverseOff;
            }
            bool hot = boostLevel > 0.05f || Time.time < overrunFlameUntil;
            if (hot != piping && !cut)
            {
                piping = hot;
                foreach (var lamp in pipeLights) lamp.sharedMaterial = piping ? pipeHot : pipeIdle;
            }
            if (steeringWheel != null)
                steeringWheel.localRotation = steeringRest * Quaternion.Euler(0f, motor.Steer * SteeringTurn, 0f);
        }

        /// <summary>The highest point of the model's surface above a spot in plan view, in the
        /// car's space; wheels are left out.</summary>
        float? Top(Transform model, Vector2 at)
        {
            float? top = null;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                // Skips unreadable meshes and any mesh whose parent's name starts with Wheel.
                if (mesh == null || !mesh.isReadable || filter.transform.parent.name.StartsWith("Wheel")) continue;
                mesh.GetVertices(vertices);
                var toCar = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                // The vertex list is reused for each mesh and converted in place into car space.
                for (int i = 0; i < vertices.Count; i++) vertices[i] = toCar.MultiplyPoint3x4(vertices[i]);
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    mesh.GetTriangles(triangles, sub);
                    for (int t = 0; t + 2 < triangles.Count; t += 3)
                    {
                        var a = vertices[triangles[t]];
                        var b = vertices[triangles[t + 1]];
                        var c = vertices[triangles[t + 2]];
                        // Barycentric coordinates of the spot in the triangle's plan view.
                        float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                        // Triangles seen edge-on from above have no area in plan and are skipped.
                        if (Mathf.Abs(det) < 1e-6f) continue;
                        float u = ((b.z - c.z) * (at.x - c.x) + (c.x - b.x) * (at.y - c.z)) / det;
                        float v = ((c.z - a.z) * (at.x - c.x) + (a.x - c.x) * (at.y - c.z)) / det;
                        // The spot is outside when any weight is negative; for example a spot on
                        // corner a gets u = 1 and v = 0.
                        if (u < 0f || v < 0f || u + v > 1f) continue;
                        // Height is interpolated from the three corners, and the highest over all
                        // triangles wins.
                        float y = u * a.y + v * b.y + (1f - u - v) * c.y;
                        if (!top.HasValue || y > top.Value) top = y;
                    }
                }
            }
            return top;
        }

        Material ModelMaterial(string name, Material original, Color color, float glow)
        {
            // Names starting with "Model " keep a copy of their own material, and palette names
            // take the livery texture.
            if (name.StartsWith("Model ")) return arena.CarCopy(original);
            if (VehicleDatabase.IsPalette(name)) return arena.CarTextured(palette != null ? palette : original);
            switch (name)
            {
                case "Paint": return arena.PaintMaterial(color);
                case "Glass": return arena.GlassMaterial;
                // Paint2 is the paint colour taken 55% towards black.
                case "Paint2": return arena.PaintMaterial(Color.Lerp(color, Color.black, 0.55f));
                case "Rim": return arena.CarShared(new Color(0.45f, 0.47f, 0.52f));
                case "Headlight": return arena.GlowMaterial(new Color(1f, 0.95f, 0.82f), glow, 1f);
                case "BrakeLight": return lightsOff;
                case "ReverseLight": return reverseOff;
                case "PipeLight": return pipeIdle;
                case "Neon": return arena.GlowMaterial(color, arena.Look.UnderglowGlow * 1.2f, 1f);
                // Underglow gives null; its renderers are also switched off in UseModel.
                case "Underglow": return null;
                // Any other name becomes near-black.
                default: return arena.CarShared(new Color(0.03f, 0.03f, 0.04f));
            }
        }

        /// <summary>Turns the front wheels, each towards the same turning centre.</summary>
        void Steer(float centre)
        {
            // Wheelbase and each front wheel's side offset are measured once, from the front left
            // wheel back to the rear left.
            if (wheelbase < 0f && steered[0] != null && steered[1] != null && markLeft != null)
            {
                wheelbase = transform.InverseTransformPoint(steered[0].position).z
                    - transform.InverseTransformPoint(markLeft.position).z;
                for (int i = 0; i < 2; i++) wheelSide[i] = transform.InverseTransformPoint(steered[i].position).x;
            }
            for (int i = 0; i < steered.Length; i++)
            {
                if (steered[i] == null) continue;
                float angle = centre;
                // Above 0.5° each wheel aims at the same turning point. For example, with
                // wheelbase 2.6 and centre 20°, the radius is 7.14. A wheel at x -0.8 then gets
                // atan(2.6/7.94) ≈ 18.1°, and one at x 0.8 gets ≈ 22.3°.
                if (Mathf.Abs(centre) > 0.5f && wheelbase > 0.5f)
                {
                    float radius = wheelbase / Mathf.Tan(centre * Mathf.Deg2Rad);
                    angle = Mathf.Atan(wheelbase / (radius - wheelSide[i])) * Mathf.Rad2Deg;
                }
                steered[i].localRotation = Quaternion.Euler(0f, angle, 0f);
            }
        }

        void Scrape(float landedAt, Vector3 velocity)
        {
            // The spark bounds are the body box centred on the car.
            Sparks(feedback, arena, motor, transform, new Bounds(Vector3.zero, motor.Tuning.BodySize), landedAt, velocity, ref nextScrape);
        }

        /// <summary>Sparks from under the car on a hard landing or a wide slide, only near
        /// the camera.</summary>
        public static void Sparks(MatchFeedback feedback, PrototypeArena arena, VehicleMotor motor, Transform car,
            Bounds body, float landedAt, Vector3 velocity, ref float next)
        {
            if (feedback == null || arena.ChaseCamera == null || Time.time < next) return;
            // A landing counts when landedAt exceeds 7. A slide needs a grounded slide with slip
            // over 45° and speed over 10.
            bool landing = landedAt > ScrapeLanding;
            bool sliding = motor.IsGrounded && motor.Sliding && Mathf.Abs(motor.SlipAngle) > ScrapeSlip
                && velocity.magnitude > ScrapeSpeed;
            if (!landing && !sliding) return;
            // Only within 60 of the chase camera.
            if ((arena.ChaseCamera.transform.position - car.position).sqrMagnitude > ScrapeRange * ScrapeRange) return;
            // Limited to once every 0.1 s per car, through next.
            next = Time.time + ScrapeEvery;
            var size = body.size;
            float floor = body.min.y + 0.06f;
            // Sparks trail opposite the horizontal velocity.
            var trail = -Vector3.ProjectOnPlane(velocity, Vector3.up);
            if (landing)
            {
                // A landing throws sparks from under the middle, with strength 0 at 7 rising to
                // 0.5 at 16.
                feedback.HitSparks(car.TransformPoint(new Vector3(body.center.x, floor, body.center.z)),
                    Mathf.InverseLerp(ScrapeLanding, 16f, landedAt) * 0.5f, trail, 0.8f);
                return;
            }
            // Slide sparks come from a rear corner, 42% of the width out, on the side the car is
            // moving towards.
            int side = Vector3.Dot(velocity, car.right) > 0f ? 1 : -1;
            feedback.HitSparks(car.TransformPoint(new Vector3(body.center.x + side * size.x * 0.42f, floor,
                body.center.z - size.z * 0.38f)), 0.05f, trail, 0.5f);
        }

        void HangWheels(Transform frontLeft, Transform frontRight, Transform rearLeft, Transform rearRight)
        {
            hung[0] = frontLeft;
            hung[1] = frontRight;
            hung[2] = rearLeft;
            hung[3] = rearRight;
        }

        /// <summary>Drops each wheel onto the road under it while the camera is close; back at
        /// rest when far away or mid-flip.</summary>
        void Hang(float dt, bool flipping)
        {
            // Needs at least the front left and rear right wheels.
            if (hung[0] == null || hung[3] == null) return;
            // Rest positions and the radius are captured on the first call, after the model has
            // been set up.
            if (!hangReady)
            {
                hangReady = true;
                for (int i = 0; i < hung.Length; i++)
                {
                    if (hung[i] != null) hungRest[i] = hung[i].localPosition;
                }
                hangRadius = wheelRadius;
            }
            var view = Camera.main;
            bool near = view != null
                && (view.transform.position - transform.position).sqrMagnitude < WheelsSeenWithin * WheelsSeenWithin;
            // Wheels go back to rest once on leaving range or starting a flip; hanging keeps this
            // from repeating every frame.
            if (!near || flipping)
            {
                if (!hanging) return;
                hanging = false;
                for (int i = 0; i < hung.Length; i++)
                {
                    hungBy[i] = 0f;
                    if (hung[i] != null) hung[i].localPosition = hungRest[i];
                }
                return;
            }
            hanging = true;
            var up = transform.up;
            for (int i = 0; i < hung.Length; i++)
            {
                var wheel = hung[i];
                if (wheel == null) continue;
                var rest = wheel.parent.TransformPoint(hungRest[i]);
                float droop = MostDroop;
                // The ray runs from LookFrom above the rest point to a wheel radius plus the most
                // droop below. No hit leaves the full droop.
                if (Physics.Raycast(rest + up * LookFrom, -up, out var hit, LookFrom + hangRadius + MostDroop, Roads,
                        QueryTriggerInteraction.Ignore))
                    droop = Mathf.Clamp(hit.distance - LookFrom - hangRadius, -MostRise, MostDroop);
                // Moves at WheelTravel per second, so the full 0.25 travel takes 50 ms.
                hungBy[i] = Mathf.MoveTowards(hungBy[i], droop, WheelTravel * dt);
                wheel.position = rest - up * hungBy[i];
            }
        }

        public void SetSeen(bool seen)
        {
            // Only a change does any work.
            if (seen == Seen) return;
            Seen = seen;
            Show(transform, seen, castBefore);
        }

        /// <summary>Hides a car while keeping its shadow, and puts it back as it was.</summary>
        public static void Show(Transform car, bool seen, Dictionary<Renderer, ShadowCastingMode> castBefore)
        {
            // Fills the shared scratch list with every renderer, inactive ones included.
            car.GetComponentsInChildren(true, seenRenderers);
            for (int i = 0; i < seenRenderers.Count; i++)
            {
                var piece = seenRenderers[i];
                // The headlight rain renderer is left untouched.
                if (piece == null || piece.name == "Headlight rain") continue;
                if (!seen)
                {
                    // Renderers already hidden or already saved are skipped, so their saved mode
                    // is not overwritten with ShadowsOnly.
                    if (piece.forceRenderingOff || castBefore.ContainsKey(piece)) continue;
                    castBefore[piece] = piece.shadowCastingMode;
                    // A renderer that casts no shadow is switched off entirely; the others become
                    // shadow-only.
                    if (piece.shadowCastingMode == ShadowCastingMode.Off) piece.forceRenderingOff = true;
                    else piece.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
                else if (castBefore.TryGetValue(piece, out var mode))
                {
                    piece.forceRenderingOff = false;
                    piece.shadowCastingMode = mode;
                }
            }
            seenRenderers.Clear();
            // The saved modes are dropped after showing, ready for the next hide.
            if (seen) castBefore.Clear();
        }

        public void Initialize(PrototypeArena owner, bool isLocal)
        {
            arena = owner;
            // local has to be set before InitializeAudio, because Voice reads it.
            local = isLocal;
            motor = GetComponent<VehicleMotor>();
            // owner is dereferenced here and for the materials below, so it is required.
            feedback = owner.GetComponent<MatchFeedback>();
            hud = owner != null ? owner.GetComponent<PrototypeHud>() : null;
            damageEffects = owner != null ? owner.GetComponent<DamageEffects>() : null;
            InitializeAudio();
            // lightsOff and deadLamp have to exist before UseModel or BuildParts assign them to
            // lamps.
            float glow = owner.Look != null ? owner.Look.CarLightGlow : 1f;
            lightsOff = owner.GlowMaterial(new Color(0.35f, 0.05f, 0.05f), glow * 0.5f, 1f);
            lightsOn = owner.GlowMaterial(new Color(1f, 0.12f, 0.08f), glow, 1f);
            deadLamp = owner.SharedMaterial(new Color(0.04f, 0.04f, 0.05f));
            // The participant id picks colour, class, model and paint.
            participant = GetComponent<VehicleActor>().ParticipantId;
            var color = owner.ColorOf(participant);
            markColour = color;
            var fleet = owner.Look != null && owner.Settings != null ? owner.Settings.Fleet : null;
            // A VehicleArchetype class is passed as its number; anything else passes -1, which
            // picks by participant only.
            var model = fleet == null || fleet.Length == 0 ? null
                : FleetCar(fleet, owner.ClassOf(participant) is VehicleArchetype style ? (int)style : -1);
            if (model != null) UseModel(model, color, glow);
            else BuildParts(color, glow);
            // Headlights are lamp renderers named Headlight...; without any, the model's active
            // Headlight-material parts stand in.
            foreach (var lamp in lamps)
            {
                if (lamp.Item1 != null && lamp.Item1.name.StartsWith("Headlight")) headlights.Add(lamp.Item1);
            }
            if (headlights.Count == 0) headlights.AddRange(headlightParts);
            if (Glints.For(owner.Look))
                Glints.OnHeadlights(transform, headlights, owner.GlintMaterial(new Color(1f, 0.93f, 0.8f), 0f, 0.5f), glints, false);
            if (HeadlightRain.For(owner.Look))
                rain = HeadlightRain.Attach(transform, new Vector3(-0.6f, 0.1f, 2.1f), new Vector3(0.6f, 0.1f, 2.1f),
                    motor != null ? -motor.Tuning.BodySize.y / 2f : -0.5f, 360, 0.5f);
            // Sets the beam and rain state before any lamp change.
            ShowBeam();
            // Light trails follow the brake lamps, so this comes after the model has filled
            // brakeLights.
            if (LightTrails.For(owner.Look)) lightTrails = LightTrails.Attach(transform, brakeLights, owner.Look.LightTrail);
            if (TyreSpray.For(owner.Look))
                tyreSprays = TyreSpray.Attach(transform, new[]
                {
                    new Vector3(RearWheels[0].x, -0.42f, RearWheels[0].z - 0.25f),
                    new Vector3(RearWheels[1].x, -0.42f, RearWheels[1].z - 0.25f),
                }, owner.Look.TyreSpray);
            if (owner.Look != null && owner.Look.HeadlightIntensity > 0f)
            {
                // Two spot beams at the front corners, angled 7° down.
                beams = new Light[2];
                for (int i = 0; i < 2; i++)
                {
                    var beam = beams[i] = new GameObject("Headlight", typeof(Light)).GetComponent<Light>();
                    beam.transform.SetParent(transform, false);
                    beam.transform.localPosition = new Vector3(i == 0 ? -0.6f : 0.6f, 0.1f, 2.1f);
                    beam.transform.localRotation = Quaternion.Euler(7f, 0f, 0f);
                    beam.type = LightType.Spot;
                    beam.color = new Color(1f, 0.93f, 0.8f);
                    beam.intensity = owner.Look.HeadlightIntensity * 0.8f;
                    beam.range = owner.Look.HeadlightRange;
                    beam.spotAngle = 70f;
                    beam.innerSpotAngle = 30f;
                    beam.cookie = HeadlightCookie.Lamp();
                    beam.shadows = LightShadows.None;
                }
            }
            // The flame mesh is built once and shared by every car.
            if (flameMesh == null) flameMesh = PrototypeMeshes.Flame();
            var flameMaterial = owner.GlowMaterial(new Color(0.95f, 0.97f, 1f), glow * 1.3f, 1f);
            for (int i = 0; i < flames.Length; i++)
            {
                var flame = new GameObject("Boost flame", typeof(MeshFilter), typeof(MeshRenderer));
                flame.transform.SetParent(transform, false);
                flame.GetComponent<MeshFilter>().sharedMesh = flameMesh;
                var flameRenderer = flame.GetComponent<MeshRenderer>();
                flameRenderer.sharedMaterial = flameMaterial;
                flameRenderer.shadowCastingMode = ShadowCastingMode.Off;
                // Hidden until Update shows them.
                flame.SetActive(false);
                flames[i] = flame.transform;
            }
            if (local)
            {
                var draftMaterial = owner.GlowMaterial(new Color(0.92f, 0.96f, 1f), glow * 0.8f, 1f);
                // Draft lines are made only for the local car; Update enables them while drafting.
                draftLineL = CreateDraftLine("DraftTrailL", draftMaterial);
                draftLineR = CreateDraftLine("DraftTrailR", draftMaterial);
            }
        }

        LineRenderer CreateDraftLine(string title, Material mat)
        {
            var holder = new GameObject(title, typeof(LineRenderer));
            holder.transform.SetParent(transform, false);
            var line = holder.GetComponent<LineRenderer>();
            line.sharedMaterial = mat;
            line.positionCount = 2;
            line.startWidth = 0.06f;
            line.endWidth = 0.02f;
            // Positions are set each frame in world space.
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.enabled = false;
            return line;
        }

        /// <summary>The box car used when there is no model: lamps, underglow and four tyres.</summary>
        void BuildParts(Color color, float glow)
        {
            brakeLights = new Renderer[2];
            for (int i = 0; i < 2; i++)
            {
                // Brake lamps at the back corners, starting with the off material.
                brakeLights[i] = Part("Brake light", new Vector3(i == 0 ? -0.62f : 0.62f, 0.2f, -2.02f),
                    new Vector3(0.45f, 0.16f, 0.05f), lightsOff, PrimitiveType.Cube).GetComponent<Renderer>();
                Lamp(brakeLights[i]);
            }
            // Headlights and underglow are built only when the arena has a look.
            if (arena.Look != null)
            {
                var headlight = arena.GlowMaterial(new Color(1f, 0.95f, 0.82f), glow, 1f);
                for (int i = 0; i < 2; i++)
                    Lamp(Part("Headlight", new Vector3(i == 0 ? -0.62f : 0.62f, 0.15f, 2.02f),
                        new Vector3(0.45f, 0.14f, 0.05f), headlight, PrimitiveType.Cube).GetComponent<Renderer>());
                var underglow = arena.GlowMaterial(color, arena.Look.UnderglowGlow * 0.5f, 1f);
                Lamp(Part("Underglow Left", new Vector3(-0.94f, -0.38f, 0f), new Vector3(0.03f, 0.02f, 3.2f),
                    underglow, PrimitiveType.Cube).GetComponent<Renderer>());
                Lamp(Part("Underglow Right", new Vector3(0.94f, -0.38f, 0f), new Vector3(0.03f, 0.02f, 3.2f),
                    underglow, PrimitiveType.Cube).GetComponent<Renderer>());
            }
            var rubber = arena.SharedMaterial(new Color(0.07f, 0.07f, 0.08f));
            var front = new List<Transform>();
            var rear = new List<Transform>();
            for (int i = 0; i < Wheels.Length; i++)
            {
                var wheel = new GameObject(i < 2 ? "Front wheel" : "Rear wheel").transform;
                wheel.SetParent(transform, false);
                wheel.localPosition = Wheels[i];
                // The rear wheels double as anchors for skid marks and smoke.
                if (i == 2) markLeft = wheel;
                else if (i == 3) markRight = wheel;
                var tyre = Part("Tyre", Vector3.zero, new Vector3(0.7f, 0.16f, 0.7f), rubber, PrimitiveType.Cylinder).transform;
                tyre.SetParent(wheel, false);
                // The cylinder is turned 90° about z so its axis runs across the car.
                tyre.localRotation = Quaternion.Euler(0f, 0f, 90f);
                if (i < 2)
                {
                    // The front wheels steer; the tyres inside them spin.
                    steered[i] = wheel;
                    front.Add(tyre);
                }
                else rear.Add(tyre);
            }
            spunFront = front.ToArray();
            spunRear = rear.ToArray();
            var all = new List<Transform>(front);
            all.AddRange(rear);
            spun = all.ToArray();
        }

        void Start()
        {
            StartAudio();
        }

        void Update()
        {
            // Does nothing until Initialize has set the arena.
            if (arena == null) return;
            float dt = Time.deltaTime;
            float speed = Mathf.Abs(motor.Speed);
            float rev = speed / motor.Tuning.TopSpeed;
            // Throttle reads as zero during a power cut.
            float throttle = motor.PowerCut ? 0f : Mathf.Abs(motor.Commands.Throttle);
            // Runs before the audio so that cut and engineCut are current this frame.
            PowerCut(dt);
            // For example, SideSlip 6.25 gives slide 0.5 on the 3.5 to 9 range.
            float slide = motor.IsGrounded ? Mathf.InverseLerp(SlideStart, SlideFull, Mathf.Abs(motor.SideSlip)) : 0f;
            bool hardBraking = motor.IsGrounded && motor.Braking && speed > BrakeMarkSpeed;
            bool burning = (motor.BurnoutCharge > 0.2f || motor.Launching) && motor.IsGrounded;
            // Burnout skid runs from 0.35 to 0.85 with charge. A launch without charge uses 0.7,
            // which gives 0.7.
            float burnoutSkid = burning
                ? Mathf.Lerp(0.35f, 0.85f, motor.BurnoutCharge > 0.2f ? motor.BurnoutCharge : 0.7f) : 0f;
            UpdateAudio(dt, speed, rev, throttle, slide, hardBraking, burnoutSkid);
            // Surging means a speed multiplier above 1 with throttle over 0.3.
            bool surging = motor.SpeedMultiplier > 1.01f && motor.Commands.Throttle > 0.3f;
            bool flaming = boostLevel > 0.05f || surging || Time.time < overrunFlameUntil;
            for (int i = 0; i < flames.Length; i++)
            {
                flames[i].gameObject.SetActive(flaming);
                if (!flaming) continue;
                // Perlin flicker between about 0.7 and 1.2, each flame offset by its index and the
                // car's seed.
                float flicker = 0.7f + 0.5f * Mathf.PerlinNoise(Time.time * 18f, seed * 0.1f + i * 7.3f);
                // While boosting, length is 1.1 × flicker × boost level, at least 0.6 of that when
                // surging. Otherwise it is a short 0.66 or 0.45 flame.
                float length = boostLevel > 0.05f
                    ? 1.1f * flicker * Mathf.Max(boostLevel, surging ? 0.6f : 0f)
                    : (surging ? 0.66f : 0.45f) * flicker;
                flames[i].localScale = new Vector3(0.16f, 0.11f, length);
                flames[i].localPosition = flameOutlets != null
                    ? flameOutlets[i]
                    : exhaust + Vector3.right * (i == 0 ? -0.42f : 0.42f);
            }
            var turn = Quaternion.identity;
            var lift = Vector3.zero;
            // Aerial dodges turn the whole model. wasFlipping lets one more frame write the
            // identity rotation back.
            if (flipped != null && motor.Aerials)
            {
                turn = motor.DodgeTurn(Time.time);
                bool flipping = turn != Quaternion.identity;
                // Lift runs along world up, expressed in car space.
                if (flipping) lift = transform.InverseTransformDirection(Vector3.up) * motor.DodgeLift(turn);
                if (flipping || wasFlipping)
                {
                    flipped.localRotation = turn;
                    flipped.localPosition = turn * flippedRest + lift;
                }
                wasFlipping = flipping;
            }
            if (body != null)
                body.SetPositionAndRotation(
                    transform.TransformPoint(turn * (Vector3.up * (BodyPivot + weight.Heave)) + lift),
                    transform.rotation * turn * Quaternion.Euler(-weight.Lean.x, 0f, weight.Lean.y));
            Steer(motor.Steer * WheelLock);
            Hang(dt, turn != Quaternion.identity);
            float frontSpeed = motor.Speed;
            // In a burnout the rear wheels spin at 14 to 36 whatever the road speed, and a launch
            // spins them at 30.
            float rearSpeed = motor.BurnoutCharge > 0.1f ? Mathf.Lerp(14f, 36f, motor.BurnoutCharge)
                : motor.Launching ? 30f : motor.Speed;
            // Degrees turned this frame are speed over radius, in degrees, times dt; for example
            // 20 at radius 0.36 is about 3183° per second.
            rolledFront = Mathf.Repeat(rolledFront + frontSpeed / wheelRadius * Mathf.Rad2Deg * dt, 360f);
            rolledRear = Mathf.Repeat(rolledRear + rearSpeed / wheelRadius * Mathf.Rad2Deg * dt, 360f);
            foreach (var tyre in spunFront) tyre.localRotation = Quaternion.AngleAxis(rolledFront, Vector3.right);
            foreach (var tyre in spunRear) tyre.localRotation = Quaternion.AngleAxis(rolledRear, Vector3.right);
            // Trails fade as if stopped while cut or ghosted.
            if (lightTrails != null) LightTrails.Update(lightTrails, cut || ghosted ? 0f : speed, motor.Tuning.TopSpeed);
            // Brake lamps light when braking or handbraking above speed 1, and stay as they are
            // during a power cut.
            bool braking = (motor.Braking || motor.Commands.Handbrake) && speed > 1f && !cut;
            if (braking != lit && !cut)
            {
                lit = braking;
                foreach (var brake in brakeLights) brake.sharedMaterial = lit ? lightsOn : lightsOff;
            }
            UpdateModelParts();
            // markGlow is slide scaled by speed from 15 to 32; for example slide 1 at 23.5 gives
            // 0.5.
            markGlow = slide * Mathf.Clamp01((speed - MarkGlowFrom) / (MarkGlowFull - MarkGlowFrom));
            LeaveMarks(slide > 0f || hardBraking || burning);
            if (damageEffects != null && Time.time >= nextSmokeTime)
            {
                // Drift smoke needs slide above 0.38 on the ground with little or no rain; a
                // burnout smokes regardless.
                bool drifting = slide > 0.38f && motor.IsGrounded && (arena.Rain == null || arena.Rain.Amount <= 0.05f);
                if (burning || drifting)
                {
                    // Smoke every 70 ms in a burnout and every 85 ms drifting, from both rear
                    // wheels.
                    nextSmokeTime = Time.time + (burning ? 0.07f : 0.085f);
                    var left = markLeft != null ? markLeft.position : transform.TransformPoint(RearWheels[0]);
                    var right = markRight != null ? markRight.position : transform.TransformPoint(RearWheels[1]);
                    var velocity = motor.Body != null ? motor.Body.linearVelocity : Vector3.zero;
                    damageEffects.Smoke(left, velocity, 0f);
                    damageEffects.Smoke(right, velocity, 0f);
                }
            }
            if (tyreSprays != null && tyreSprays.Length > 0)
            {
                // The spray target grows with speed from 3 to 26, plus 0.4 of slide and 0.3 while
                // boosting, clamped to 1. In the air it is 0.
                float target = motor.IsGrounded
                    ? Mathf.Clamp01(Mathf.InverseLerp(3f, 26f, speed) + (slide > 0f ? slide * 0.4f : 0f) + (motor.Boosting ? 0.3f : 0f))
                    : 0f;
                // Moves at 6 per second, and spray is switched off below 0.02.
                sprayLevel = Mathf.MoveTowards(sprayLevel, target, dt * 6f);
                bool spraying = sprayLevel > 0.02f;
                foreach (var spray in tyreSprays)
                {
                    if (spray == null) continue;
                    spray.enabled = spraying;
                    if (!spraying) continue;
                    float length = Mathf.Lerp(1.2f, 5.5f, sprayLevel);
                    float width = Mathf.Lerp(0.8f, 1.4f, sprayLevel);
                    float height = Mathf.Lerp(0.7f, 1.3f, sprayLevel);
                    spray.transform.localScale = new Vector3(width, height, length);
                }
            }
            if (local && draftLineL != null && draftLineR != null)
            {
                bool drafting = motor != null && motor.Drafting && motor.DraftTarget != null;
                draftLineL.enabled = draftLineR.enabled = drafting;
                if (drafting)
                {
                    // The lines run from behind the leader's rear corners to this car's front
                    // corners, thicker with draft strength.
                    var leader = motor.DraftTarget.transform;
                    float width = Mathf.Lerp(0.02f, 0.08f, motor.DraftStrength);
                    draftLineL.startWidth = draftLineR.startWidth = width;
                    draftLineL.endWidth = draftLineR.endWidth = width * 0.4f;
                    draftLineL.SetPosition(0, leader.TransformPoint(new Vector3(-0.75f, -0.15f, -1.9f)));
                    draftLineL.SetPosition(1, transform.TransformPoint(new Vector3(-0.65f, 0.1f, 1.8f)));
                    draftLineR.SetPosition(0, leader.TransformPoint(new Vector3(0.75f, -0.15f, -1.9f)));
                    draftLineR.SetPosition(1, transform.TransformPoint(new Vector3(0.65f, 0.1f, 1.8f)));
                }
            }
            // Stunt callouts are shown for the local car only.
            if (local) CheckArcadeEvents();
        }

        /// <summary>The motor's one-shot stunt flags: a sound, a callout, and clear the flag.</summary>
        void CheckArcadeEvents()
        {
            if (motor == null) return;
            // Each flag is cleared once handled, so the motor has to set it again for the next
            // callout.
            if (motor.DriftBoosted)
            {
                motor.DriftBoosted = false;
                if (knock != null)
                {
                    knock.pitch = Random.Range(1.1f, 1.3f);
                    knock.PlayOneShot(ProceduralSounds.ExhaustPop, 0.9f);
                }
                // Queues two more pops after this one, the first 40 ms later, with a 0.15 s flame.
                overrunPopsRemaining = 2;
                nextOverrunPopTime = Time.time + 0.04f;
                overrunFlameUntil = Time.time + 0.15f;
                hud?.ShowCallout(Loc.T("DRIFT BOOST"), new Color(0.2f, 1f, 0.85f), false, Loc.T("+BOOST"));
            }
            if (motor.SlingshotTriggered)
            {
                motor.SlingshotTriggered = false;
                if (knock != null)
                {
                    knock.pitch = 1.15f;
                    knock.PlayOneShot(ProceduralSounds.NearMiss, 1f);
                }
                if (arena.ChaseCamera != null) arena.ChaseCamera.Shake(0.22f);
                hud?.ShowCallout(Loc.T("SLINGSHOT!"), new Color(1f, 0.85f, 0.15f), true, Loc.T("ROCKET SURGE"));
            }
            if (motor.TwoWheelLanded)
            {
                motor.TwoWheelLanded = false;
                if (knock != null)
                {
                    knock.pitch = 0.95f;
                    knock.PlayOneShot(ProceduralSounds.Impact, 0.5f);
                }
                hud?.ShowCallout(Loc.T("2-WHEEL STUNT"), Color.white, false, Loc.T("NARROW PASS"));
            }
        }

        void CheckNearMisses(float speed)
        {
            // Local only, above speed 8, and at most once every 0.45 s.
            if (!local || speed < 8f || Time.time < nextNearMissTime || motor == null || motor.Body == null) return;
            var position = transform.position;
            var velocity = motor.Body.linearVelocity;
            if (arena.Vehicles != null)
            {
                // Stops at the first near miss, so one pass rewards only once.
                for (int i = 0, count = arena.Vehicles.Count; i < count; i++)
                {
                    var other = arena.Vehicles[i];
                    if (other != null && other.ParticipantId != participant && other.Motor != null && other.Motor.Body != null
                        && TestNearMiss(position, velocity, other.transform.position, other.Motor.Body.linearVelocity))
                        return;
                }
            }
            if (arena.Traffic != null && arena.Traffic.On)
            {
                var cars = arena.Traffic.Cars;
                for (int i = 0, count = cars.Count; i < count; i++)
                {
                    var car = cars[i];
                    // Only active traffic cars that are not wrecked count.
                    if (car != null && car.gameObject.activeInHierarchy && !car.Wrecked && car.Body != null
                        && TestNearMiss(position, velocity, car.transform.position, car.Body.linearVelocity))
                        return;
                }
            }
        }

        /// <summary>A fast pass close beside another car: whoosh, shake and a little boost.</summary>
        bool TestNearMiss(Vector3 myPos, Vector3 myVel, Vector3 otherPos, Vector3 otherVel)
        {
            var offset = otherPos - myPos;
            float distance = offset.sqrMagnitude;
            // Squared distance has to be between 4 and 14.5, which puts centres 2 to about 3.8
            // apart.
            if (distance < 4f || distance > 14.5f) return false;
            var closing = myVel - otherVel;
            // The closing speed must be at least 13.
            if (closing.magnitude < 13f) return false;
            // The pass must be beside the other car, not head-on or from behind: the offset must
            // lie more than about 45° from the closing direction (|cos| ≤ 0.7).
            if (Mathf.Abs(Vector3.Dot(offset.normalized, closing.normalized)) > 0.7f) return false;
            nextNearMissTime = Time.time + 0.45f;
            if (knock != null)
            {
                knock.pitch = Random.Range(0.95f, 1.05f);
                knock.PlayOneShot(ProceduralSounds.NearMiss, 0.85f);
            }
            if (arena.ChaseCamera != null) arena.ChaseCamera.Shake(0.12f);
            // No boost or callout while Aerials is set.
            if (local && !motor.Aerials)
            {
                motor.AddBoost(0.35f);
                hud?.ShowCallout(Loc.T("CLOSE SHAVE"), new Color(1f, 0.85f, 0.2f), false, Loc.T("+BOOST"));
            }
            return true;
        }

        void FixedUpdate()
        {
            if (motor == null) return;
            // Near misses are checked at the physics rate.
            if (arena != null) CheckNearMisses(Mathf.Abs(motor.Speed));
            if (body == null) return;
            // The value weight.Step returns feeds Sparks as the landing strength; this runs only
            // once the sprung body exists.
            Scrape(weight.Step(motor.Body, motor.IsGrounded, Time.fixedDeltaTime), motor.Body.linearVelocity);
        }

        /// <summary>While the power is cut the engine dies away and the lamps flicker,
        /// steadying towards dark, then sputtering back as the effect runs out.</summary>
        void PowerCut(float dt)
        {
            // Sounds play only on the change of state.
            if (motor.PowerCut != cut)
            {
                cut = motor.PowerCut;
                if (cut)
                {
                    cutSince = Time.time;
                    knock.PlayOneShot(ProceduralSounds.PowerDown, local ? 0.7f : 1f);
                }
                else
                {
                    knock.PlayOneShot(ProceduralSounds.PowerRestored, local ? 0.5f : 0.8f);
                    SetDark(false);
                    // Resets to off so that the next frame's checks reapply any brake, reverse or
                    // pipe lamp that should be on.
                    lit = reversing = piping = false;
                }
            }
            // engineCut rises in about 0.9 s and falls in 0.25 s.
            engineCut = Mathf.MoveTowards(engineCut, cut ? 1f : 0f, dt * (cut ? 1.1f : 4f));
            if (!cut) return;
            float since = Time.time - cutSince;
            float left = (float)arena.Session.EffectRemaining(participant, EffectTags.PoweredDown);
            // The dark share ramps from 0.3 to 0.85 in the first 0.8 s and then holds at 0.93. In
            // the last 0.6 s it falls from 0.9 to 0.2 as power returns.
            float darkness = since < 0.8f ? Mathf.Lerp(0.3f, 0.85f, since / 0.8f)
                : left < 0.6f ? Mathf.Lerp(0.2f, 0.9f, left / 0.6f) : 0.93f;
            // Perlin noise at or under the threshold means dark, so a higher darkness keeps the
            // lamps off more of the time.
            SetDark(Mathf.PerlinNoise(Time.time * 23f, (seed & 1023) * 0.37f) <= darkness);
        }

        void SetDark(bool off)
        {
            // Only a change swaps materials.
            if (off == dark) return;
            dark = off;
            foreach (var lamp in lamps)
                lamp.Item1.sharedMaterials = off || smashed.Contains(lamp.Item1) ? lamp.Item3 : lamp.Item2;
            foreach (var pair in glints)
                pair.Value.enabled = !off && !ghosted && !smashed.Contains(pair.Key);
            ShowBeam();
        }

        public void Ghost(Material ghost)
        {
            ghosted = true;
            // Every lamp material becomes the ghost in both sets, so later swaps keep showing it.
            lightsOn = lightsOff = reverseOn = reverseOff = pipeHot = pipeIdle = ghost;
            for (int i = 0; i < lamps.Count; i++)
            {
                var look = new Material[lamps[i].Item2.Length];
                for (int j = 0; j < look.Length; j++) look[j] = ghost;
                lamps[i] = (lamps[i].Item1, look, look);
            }
            foreach (var pair in glints) pair.Value.enabled = false;
            ShowBeam();
        }

        public void Relight(Renderer lamp)
        {
            for (int i = 0; i < lamps.Count; i++)
            {
                // The lamp's current materials become its new lit set; the dark set is kept.
                if (lamps[i].Item1 == lamp) lamps[i] = (lamp, lamp.sharedMaterials, lamps[i].Item3);
            }
        }

        public void BreakLamp(Renderer lamp, bool broken)
        {
            if (lamp == null) return;
            if (broken) smashed.Add(lamp);
            else smashed.Remove(lamp);
            foreach (var entry in lamps)
            {
                // A repaired lamp relights only if the power is on.
                if (entry.Item1 == lamp) lamp.sharedMaterials = broken || dark ? entry.Item3 : entry.Item2;
            }
            // A glint shows only on an unbroken lamp with power, on a car that is not ghosted.
            if (glints.TryGetValue(lamp, out var glint)) glint.enabled = !broken && !dark && !ghosted;
            ShowBeam();
        }

        /// <summary>The headlight beams and rain shine only on a side with an unbroken lamp.</summary>
        void ShowBeam()
        {
            bool shining = !dark && !ghosted;
            // Rain shines while any headlight is intact.
            if (rain != null) rain.Shining = shining && headlights.Exists(lamp => !smashed.Contains(lamp));
            if (beams == null) return;
            for (int side = 0; side < beams.Length; side++)
            {
                // Beam 0 is the left; a lamp within 0.2 of the centre line counts for both sides.
                beams[side].enabled = shining && headlights.Exists(lamp => !smashed.Contains(lamp) && OnSide(lamp, side));
            }
        }

        bool OnSide(Renderer lamp, int side)
        {
            float x = transform.InverseTransformPoint(lamp.bounds.center).x;
            // Side 0 takes lamps with negative x, side 1 the rest.
            return Mathf.Abs(x) < 0.2f || (x < 0f) == (side == 0);
        }

        static bool Shown(Transform part, Transform model)
        {
            // Walks up to the model itself, and any inactive node on the way hides the part.
            for (var node = part; node != null && node != model.parent; node = node.parent)
            {
                if (!node.gameObject.activeSelf) return false;
            }
            return true;
        }

        void Lamp(Renderer piece)
        {
            // The lit set is the renderer's current single material, and the dark set is deadLamp.
            lamps.Add((piece, new[] { piece.sharedMaterial }, new[] { deadLamp }));
        }

        /// <summary>Lays skid marks behind the rear wheels onto whatever is under them.</summary>
        void LeaveMarks(bool marking)
        {
            for (int i = 0; i < 2; i++)
            {
                if (!marking)
                {
                    // Not marking ends the streak for both wheels.
                    lastMark[i] = null;
                    continue;
                }
                var wheel = i == 0 ? markLeft : markRight;
                // The ray starts 0.5 above the wheel and reaches 1.5 down.
                var from = (wheel != null ? wheel.position : transform.TransformPoint(RearWheels[i])) + transform.up * 0.5f;
                if (!Physics.Raycast(from, -transform.up, out var hit, 1.5f, -16449, QueryTriggerInteraction.Ignore))
                {
                    lastMark[i] = null;
                    continue;
                }
                // The mark is raised 8.5 cm off the surface along its normal.
                var point = hit.point + hit.normal * 0.085f;
                if (lastMark[i] is Vector3 last)
                {
                    float gap = (point - last).sqrMagnitude;
                    // Waits until the wheel has moved MarkStep (0.35) from the last point, keeping
                    // that point.
                    if (gap < MarkStep * MarkStep) continue;
                    // Gaps of 3 or more (squared 9) lay nothing, but the new point still starts
                    // the next segment.
                    if (gap < 9f) arena.SkidMarks.Add(last, point, hit.normal, MarkWidth, markColour, markGlow);
                }
                lastMark[i] = point;
            }
        }

        GameObject Part(string title, Vector3 position, Vector3 size, Material material, PrimitiveType shape = PrimitiveType.Cube)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = title;
            var hitbox = part.GetComponent<Collider>();
            // The collider is disabled at once, since Destroy removes it only later in the frame.
            hitbox.enabled = false;
            Destroy(hitbox);
            part.transform.SetParent(transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
            var look = part.GetComponent<Renderer>();
            look.sharedMaterial = material;
            // Built parts cast no shadow.
            look.shadowCastingMode = ShadowCastingMode.Off;
            return part;
        }
    }
}
