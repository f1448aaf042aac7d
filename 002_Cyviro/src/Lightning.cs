/*
 * Simulates storm lightning. Each frame, Update rolls a chance of a strike from a rate set by
 * Storm and by recent flashes. Strike queues a handful of timed light pulses (strokes) and, for
 * near strikes, a delayed thunder rumble. Update sums the live strokes into Flash, Show spreads
 * that light into shader globals, ambient light, fog and the key light, and Clear puts the
 * between-flash values back once the light has faded. Build must run before the first Update,
 * since it creates the random source. KeyShare and Base change the between-flash values without
 * cutting into a flash already showing.
 */
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Storms: lightning. The stormier the weather, the more often a flash comes, and each flash
    /// raises the rate for a while. A flash is a few strokes that light the sky, the ambient
    /// light, the fog and the key light for an instant; a bolt also draws its channel in the sky.
    /// Thunder follows after the time sound takes to cover the strike's distance.
    /// </summary>
    public sealed class Lightning : MonoBehaviour
    {
        // -boltsahead: every flash is a bolt in front of the camera (for checking them).
        static readonly bool ahead = LaunchOptions.Current.Has("-boltsahead");

        /// <summary>
        /// Global shader properties the sky reads; Clear and OnDestroy zero the sky and bolt values
        /// so the sky is not left lit.
        /// </summary>
        static readonly int SkyId = Shader.PropertyToID("_LightningSky");
        static readonly int DirectionId = Shader.PropertyToID("_LightningDir");
        static readonly int BoltId = Shader.PropertyToID("_LightningBolt");
        /// <summary>
        /// Rate curve: at Storm 0.5 the base rate is 9 × 0.5^1.6 ≈ 9 × 0.33 ≈ 3 flashes a minute.
        /// </summary>
        const float PeakRate = 9f;       // flashes a minute while a storm is at its heaviest
        const float RateCurve = 1.6f;
        /// <summary>
        /// The added rate decays by a factor of e every 4 seconds, and Update counts it fully only
        /// once Storm reaches 1/3.
        /// </summary>
        const float Excites = 14f;       // flashes a minute a flash adds to the rate, fading over Excitement seconds
        const float Excitement = 4f;
        const float Spacing = 0.9f;      // least seconds between one flash and the next
        const float CloudBase = 550f;
        const float Sound = 343f;         // metres a second
        const float SkyLift = 0.45f;
        const float AmbientLift = 0.16f;
        const float FogLift = 0.14f;
        const float KeyLift = 2.4f;
        const float BoltGlow = 6f;

        /// <summary>How stormy the weather is now, 0 to 1.</summary>
        public float Storm;

        /// <summary>
        /// Strokes both waiting to start and still glowing; each is dropped once it has faded.
        /// </summary>
        readonly System.Collections.Generic.List<Stroke> strokes = new System.Collections.Generic.List<Stroke>();
        readonly System.Collections.Generic.List<Rumble> rumbles = new System.Collections.Generic.List<Rumble>();
        /// <summary>
        /// Up to three thunder sounds can overlap; a fourth takes over the quietest one.
        /// </summary>
        readonly AudioSource[] voices = new AudioSource[3];
        System.Random random;
        Transform viewer;
        Light key;
        /// <summary>
        /// The key light's intensity as Build found it; KeyShare scales from this, not from the
        /// current value.
        /// </summary>
        float lookKeyIntensity;
        Color keyColor, flashColor;
        Color fog, ambient;
        /// <summary>
        /// The key intensity between flashes; Show adds flash light on top of it and Clear returns
        /// to it.
        /// </summary>
        float keyIntensity;
        bool keyEnabled;
        bool flashing;
        /// <summary>
        /// Far in the past, so the Spacing gap never blocks the first strike.
        /// </summary>
        float lastFlash = -100f;
        float excitement;
        /// <summary>
        /// The storm's direction in degrees; strikes scatter around it while it slowly drifts.
        /// </summary>
        float bearing;
        float bearingDrift;
        Vector3 toward = Vector3.forward;
        bool bolt;
        float boltSkyAzimuth, boltTop, boltSeed;

        public float Flash { get; private set; }

        public int Flashes { get; private set; }

        /// <summary>Takes the key light and camera to flash over, the seed of the strikes, and the fog and ambient light between flashes.</summary>
        public void Build(WorldLook look, Light keyLight, Transform camera, int seed, Color baseFog, Color baseAmbient)
        {
            random = new System.Random(seed);
            viewer = camera;
            key = keyLight;
            fog = baseFog; ambient = baseAmbient;
            if (key != null)
            {
                keyColor = key.color;
                keyIntensity = lookKeyIntensity = key.intensity;
                keyEnabled = key.enabled;
            }
            bearing = (float)random.NextDouble() * 360f;
            // Drift of up to ±1.5 degrees a second, fixed for the whole storm.
            bearingDrift = ((float)random.NextDouble() - 0.5f) * 3f;
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i] = gameObject.AddComponent<AudioSource>();
                voices[i].playOnAwake = false;
                voices[i].spatialBlend = 0f;
                voices[i].ignoreListenerVolume = true;
            }
            ProceduralSounds.PrepareThunder();
            // Starts from a dark sky with the given fog and ambient light applied.
            Clear();
        }

        /// <summary>
        /// The share of the look's key light intensity the weather leaves between flashes; a
        /// flash adds its light on top of it.
        /// </summary>
        public void KeyShare(float share)
        {
            if (key == null) return;
            float taken = lookKeyIntensity * share;
            // Skips the write when the intensity is effectively unchanged, so calling this every
            // frame costs nothing.
            if (Mathf.Approximately(taken, keyIntensity)) return;
            keyIntensity = taken;
            // During a flash Show reads keyIntensity each frame, so the new value still takes
            // effect without cutting the flash short.
            if (!flashing) key.intensity = keyIntensity;
        }

        /// <summary>
        /// The between-flash fog and ambient light, so a flash (Show) brightens the weather's
        /// current values rather than old ones.
        /// </summary>
        public void Base(Color baseFog, Color baseAmbient)
        {
            if (baseFog == fog && baseAmbient == ambient) return;
            fog = baseFog; ambient = baseAmbient;
            if (!flashing) { RenderSettings.fogColor = fog; RenderSettings.ambientLight = ambient; }
        }

        void Update()
        {
            float now = Time.time, dt = Time.deltaTime;
            bearing += bearingDrift * dt;
            // Frame-rate independent decay: after 4 seconds the excitement is down to about 37%.
            excitement *= Mathf.Exp(-dt / Excitement);
            // Flashes a minute turned into flashes a second.
            float rate = (PeakRate * Mathf.Pow(Mathf.Clamp01(Storm), RateCurve)
                + excitement * Mathf.Clamp01(Storm * 3f)) / 60f;
            // Chance per frame is rate × dt: at 0.05 a second and a 16 ms frame that is 0.0008.
            // When dt is 0 (time stopped), no strike is rolled.
            if (dt > 0f && now - lastFlash > Spacing && random.NextDouble() < rate * dt) Strike(now);

            Flash = 0f;
            for (int i = strokes.Count - 1; i >= 0; i--)
            {
                float since = now - strokes[i].At;
                // After seven decay times a stroke is under 0.1% of its peak, so it is removed.
                // Strokes that have not started yet (since < 0) are kept but add nothing.
                if (since > strokes[i].Decay * 7f) { strokes.RemoveAt(i); continue; }
                if (since < 0f) continue;
                // Brightness rises linearly over the first 4 ms, then fades exponentially.
                Flash += strokes[i].Peak * Mathf.Min(1f, since / 0.004f) * Mathf.Exp(-since / strokes[i].Decay);
            }
            Show();

            // Each rumble plays on the first frame at or after its arrival time.
            for (int i = rumbles.Count - 1; i >= 0; i--)
            {
                if (rumbles[i].At > now) continue;
                Play(rumbles[i]);
                rumbles.RemoveAt(i);
            }
        }

        void Strike(float now)
        {
            lastFlash = now;
            excitement += Excites;
            Flashes++;
            float s = Mathf.Clamp01(Storm);
            // A bolt is more likely in a heavier storm: 35% at Storm 0, 60% at Storm 1. With
            // -boltsahead every strike is a bolt.
            bool isBolt = ahead || random.NextDouble() < 0.35 + 0.25 * s;
            // Scatter around the storm's bearing with a Gaussian spread of 38°, widened to 110°
            // for 15% of strikes.
            float az = bearing + Gaussian() * (random.NextDouble() < 0.15 ? 110 : 38);
            if (ahead && viewer != null) az = Mathf.Atan2(viewer.forward.x, viewer.forward.z) * Mathf.Rad2Deg + Range(-4f, 4f);
            float distance;
            if (isBolt)
                distance = s > 0.7f && random.NextDouble() < 0.1 ? Range(260f, 650f) : Mathf.Exp(Range(Mathf.Log(700f), Mathf.Log(4200f)));
            else
                distance = Mathf.Exp(Range(Mathf.Log(1800f), Mathf.Log(8000f)));
            // Brightness falls off with distance: 1000 m gives 1, 4200 m gives (0.238)^0.8 ≈ 0.32,
            // clamped to 0.22-1.25.
            float ray = isBolt ? Mathf.Clamp(Mathf.Pow(1000f / distance, 0.8f), 0.22f, 1.25f) : Range(0.16f, 0.42f);
            flashColor = isBolt ? new Color(0.78f, 0.84f, 1f) : new Color(0.8f, 0.76f, 1f);
            // A bolt at 1400 m gives atan2(700, 1400) ≈ 26.6° of elevation, kept within 6-40°.
            float elevation = Mathf.Clamp(Mathf.Atan2(isBolt ? 700 : 1400, distance) * Mathf.Rad2Deg, 6f, 40f);
            toward = Quaternion.Euler(-elevation, az, 0f) * Vector3.forward;
            float at = now;
            if (isBolt)
            {
                // A faint, brief first pulse at 12% brightness, ahead of the main strokes.
                strokes.Add(new Stroke(at, ray * 0.12f, 0.018f));
                at += Range(0.02f, 0.045f);
            }
            // Bolts get 1-4 strokes, with chances of 25%, 35%, 25% and 15%; other flashes get 1-3,
            // all equally likely.
            int count = isBolt ? 1 + Weighted(new[] { 0.25f, 0.35f, 0.25f, 0.15f }) : 1 + random.Next(3);
            for (int i = 0; i < count; i++)
            {
                float peak = ray * (i == 0 ? 1f : Range(0.45f, 0.95f)) * (isBolt ? 1f : Range(0.6f, 1f));
                strokes.Add(new Stroke(at, peak, isBolt ? Range(0.045f, 0.11f) : Range(0.08f, 0.2f)));
                at += Range(0.035f, 0.12f);
            }
            // For 30% of bolts, a longer, dimmer glow starts a little before the last stroke's
            // start time.
            if (isBolt && random.NextDouble() < 0.3)
                strokes.Add(new Stroke(at - Range(0.02f, 0.05f), ray * 0.32f, Range(0.2f, 0.35f)));
            bolt = isBolt;
            if (isBolt)
            {
                // The bolt's direction, turned half a circle and wrapped into 0-360 degrees.
                boltSkyAzimuth = Mathf.Repeat(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg + 180f, 360f);
                boltTop = Mathf.Clamp(Mathf.Atan2(CloudBase, distance) * Mathf.Rad2Deg, 5f, 55f);
                boltSeed = random.Next(1, 997);
            }
            // Thunder only from strikes near enough to hear, arriving when the sound has covered the distance.
            if (distance <= 6000f)
            {
                AudioClip body = ProceduralSounds.Thunder(distance < 1300f, random.Next(3));
                // At 700 m or nearer the volume is 1; at 6000 m it is 1.1 × (0.117)^0.7 ≈ 0.24.
                // The minimum is 0.12.
                float volume = Mathf.Clamp(1.1f * Mathf.Pow(700f / distance, 0.7f), 0.12f, 1f);
                rumbles.Add(new Rumble(now + distance / Sound, body, volume, Pan(az),
                    Range(0.86f, 1.08f)));
            }
        }

        // Pans the thunder toward where the strike is, from where the camera looks.
        float Pan(float azimuth)
        {
            if (viewer == null) return 0f;
            Vector3 forward = viewer.forward;
            float looking = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Straight ahead gives no pan; 90° to the right gives sin = 1, clamped to 0.8 so the
            // thunder is never wholly in one ear.
            return Mathf.Clamp(Mathf.Sin(Mathf.DeltaAngle(looking, azimuth) * Mathf.Deg2Rad), -0.8f, 0.8f);
        }

        void Play(Rumble rumble)
        {
            if (rumble.Clip == null) return;
            // Prefers an idle voice; only when all three are busy does it cut the quietest one
            // short.
            AudioSource voice = null;
            foreach (var candidate in voices)
                if (!candidate.isPlaying) { voice = candidate; break; }
            if (voice == null)
                foreach (var candidate in voices)
                    if (voice == null || candidate.volume < voice.volume) voice = candidate;
            voice.clip = rumble.Clip;
            // The rumble's volume is multiplied by SoundLevels.Ambient as it starts, so a later
            // change to that level does not reach a rumble already playing.
            voice.volume = rumble.Volume * SoundLevels.Ambient;
            voice.panStereo = rumble.Pan;
            voice.pitch = rumble.Pitch;
            voice.Play();
        }

        void Show()
        {
            // Below this level the flash counts as over, and the between-flash values are restored
            // once.
            if (Flash <= 0.002f)
            {
                if (flashing) Clear();
                return;
            }
            flashing = true;
            Color glow = flashColor * Flash;
            Shader.SetGlobalVector(SkyId, glow * SkyLift);
            Shader.SetGlobalVector(DirectionId, toward);
            Shader.SetGlobalVector(BoltId, bolt
                ? new Vector4(boltSkyAzimuth, boltTop, boltSeed, Flash * BoltGlow) : Vector4.zero);
            RenderSettings.ambientLight = ambient + glow * AmbientLift;
            RenderSettings.fogColor = fog + glow * FogLift;
            if (key == null) return;
            // A key light that was off counts as no light, but it is switched on for the flash.
            float drowned = keyEnabled ? keyIntensity : 0f;
            float lift = Flash * KeyLift;
            // Tints the key toward the flash by the flash's share of the total light: with
            // keyIntensity 1 and Flash 0.5, lift is 1.2 and the share is about 0.55. The tiny term
            // avoids dividing by zero.
            float share = lift / (lift + drowned + 0.0001f);
            key.enabled = true;
            key.color = Color.Lerp(keyColor, flashColor, share);
            key.intensity = drowned + lift;
        }

        void Clear()
        {
            flashing = false;
            Shader.SetGlobalVector(SkyId, Vector4.zero);
            Shader.SetGlobalVector(BoltId, Vector4.zero);
            RenderSettings.ambientLight = ambient;
            RenderSettings.fogColor = fog;
            if (key == null) return;
            // Restores the key light exactly as Build found it, apart from any intensity KeyShare
            // has set since.
            key.enabled = keyEnabled;
            key.color = keyColor;
            key.intensity = keyIntensity;
        }

        void OnDestroy()
        {
            // Clears only the sky's globals; fog, ambient light and the key light are left as they
            // are.
            Shader.SetGlobalVector(SkyId, Vector4.zero);
            Shader.SetGlobalVector(BoltId, Vector4.zero);
        }

        float Range(float least, float most) => least + (float)random.NextDouble() * (most - least);
        float Gaussian()
        {
            // Box–Muller transform; 1 − NextDouble keeps u1 in (0, 1], so the logarithm stays
            // finite.
            double u1 = 1 - random.NextDouble(), u2 = random.NextDouble();
            return (float)(System.Math.Sqrt(-2 * System.Math.Log(u1)) * System.Math.Cos(6.283185307179586 * u2));
        }
        int Weighted(float[] weights)
        {
            float pick = (float)random.NextDouble();
            // Subtracts each weight in turn until the pick is used up; if rounding leaves some of
            // it over, the last index is returned.
            for (int i = 0; i < weights.Length; i++) if ((pick -= weights[i]) <= 0f) return i;
            return weights.Length - 1;
        }

        readonly struct Stroke
        {
            /// <summary>
            /// At is the game time the pulse starts, Peak its brightness, and Decay its fade time
            /// in seconds.
            /// </summary>
            public readonly float At, Peak, Decay;
            public Stroke(float at, float peak, float decay) { At = at; Peak = peak; Decay = decay; }
        }

        readonly struct Rumble
        {
            /// <summary>
            /// At is the game time the sound reaches the listener; Pan runs from −0.8 to 0.8.
            /// </summary>
            public readonly float At, Volume, Pan, Pitch;
            public readonly AudioClip Clip;
            public Rumble(float at, AudioClip clip, float volume, float pan, float pitch)
            { At = at; Clip = clip; Volume = volume; Pan = pan; Pitch = pitch; }
        }
    }
}
