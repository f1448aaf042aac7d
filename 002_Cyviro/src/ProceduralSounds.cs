using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Cyviro {
    /// <summary>All of the game's sounds, synthesized as audio clips.</summary>
    public static class ProceduralSounds {
        /// <summary>
        /// Sample rate of every clip except thunder, which is built at 22050.
        /// </summary>
        const int Rate = 44100;
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        /// <summary>If no external audio file with the clip's name is present in Resources,
        /// the procedural version is used instead.</summary>
        public static bool PreferAudioAssets { get; set; } = true;

        /// <summary>
        /// Divides a stone row's spacing to give seconds between strikes.
        /// </summary>
        public const float StonesSpeed = 12f;

        static Task<float[][]> thunder;

        /// <summary>A muted air horn: two brass notes and a faint hiss.</summary>
        internal static float[] HornSamples(float length, int seed) {
            // The seed is the caller's. HornClip passes the name's length, so "horn" and "stuck
            // horn" get different detune and phase.
            var random = new System.Random(seed);
            var a = new float[(int)Math.Ceiling(length * Rate)];
            // The random detune is at most ±0.6% and is shared by both notes, which keeps the
            // interval between them intact.
            double center = 418, detune = 1 + 12e-3 * (random.NextDouble() - 0.5);
            double[] pitches = { center * detune, 522 * detune },
                loudness = { 1, 0.85 }, phase = { 0, random.NextDouble() * 2 * Math.PI },
                vibrato = new double[2];
            double muffle = 0;
            for (var i = 0; i < a.Length; i++) {
                double t = i / (double)Rate;
                // Attack of 10 ms and release of 45 ms. The release reaches zero exactly at the
                // given length.
                double envelope = Math.Min(1, t / 0.01) * Math.Min(1, (length - t) / 0.045);
                // Each note starts 6% flat and settles within a few tens of milliseconds, the
                // scoop of a horn being blown.
                double drop = 1 - 0.06 * Math.Exp(-t / 0.012);
                double wave = 0;
                for (var n = 0; n < 2; n++) {
                    // A slow random walk held near zero, giving at most a fraction of a percent of
                    // wobble.
                    vibrato[n] += 0.002 * (random.NextDouble() * 2 - 1 - vibrato[n]);
                    double f = pitches[n] * drop * (1 + 4e-3 * vibrato[n]);
                    phase[n] += 2 * Math.PI * f / Rate;
                    // Harmonics stop at 7000 Hz, so the lower note carries more of them than the
                    // higher.
                    for (var harmonic = 1; harmonic * f < 7000; harmonic++) {
                        // A formant around 2400 Hz lifts the harmonics near it by up to 1.8 times,
                        // giving the brassy colour.
                        double resonance = 1 + 0.8 * Math.Exp(-Math.Pow((harmonic * f - 2400) / 1000, 2));
                        wave += loudness[n] * Math.Sin(harmonic * phase[n]) / Math.Pow(harmonic, 1.3)
                              * resonance;
                    }
                }
                double hiss = Math.Tanh(0.8 * wave) + 25e-3 * (random.NextDouble() * 2 - 1);
                // A one-pole lowpass. The 0.55 coefficient takes some edge off the clipped wave
                // and the hiss without dulling them much.
                muffle += 0.55 * (hiss - muffle);
                a[i] = (float)(envelope * muffle);
            }
            return a;
        }

        static double SirenPitch(double t) {
            // Rises over 1.6 s along an easing curve to the top, then falls over 2.4 s. The curve
            // is 1 on both sides of 1.6 s and returns to 0 at 4 s, so the pitch at the loop point
            // matches the start, 650 Hz. The top is 1450 Hz.
            double point = t < 1.6 ? 1 - Math.Pow(1 - t / 1.6, 2) : Math.Pow(1 - (t - 1.6) / 2.4, 2);
            return 650 + 800 * point;
        }

        /// <summary>A siren rising and falling once over four seconds, played through a
        /// level of drive. The number of periods in the cycle is rounded so that the siren
        /// repeats without a click; odd harmonics up to the top frequency, at 1/n, pass
        /// through a tanh clipping, which lends the sound its grain.</summary>
        /// <param name="top">Harmonics above this frequency are dropped.</param>
        internal static float[] SirenSamples(double drive, double top = 7000) {
            // Adds up the periods of one four-second cycle. The average pitch is near 1020 Hz, so
            // there are about 4090 periods.
            double cycles = 0;
            for (var i = 0; i < 4 * Rate; i++) {
                cycles += SirenPitch(i / (double)Rate) / Rate;
            }
            // Rounding to a whole number of periods and scaling every frequency by the ratio moves
            // the pitch by about a hundredth of a percent. That is enough to land the phase back
            // on zero at the end, so the loop has no click.
            double tune = Math.Round(cycles) / cycles;
            var a = new float[4 * Rate];
            double phase = 0;
            for (var i = 0; i < a.Length; i++) {
                double f = SirenPitch(i / (double)Rate) * tune;
                phase += 2 * Math.PI * f / Rate;
                double wave = 0;
                // Odd harmonics only, at 1/n, give a square-like tone. Stopping below the top
                // frequency keeps every partial well below the 22050 Hz Nyquist limit, so none
                // folds back.
                for (var harmonic = 1; harmonic * f < top; harmonic += 2) {
                    // A bump of up to 2.6 times around 2200 Hz, a fixed formant that the sweeping
                    // harmonics pass through.
                    double resonance = 1 + 1.6 * Math.Exp(-Math.Pow((harmonic * f - 2200) / 900, 2));
                    wave += Math.Sin(harmonic * phase) / harmonic * resonance;
                }
                // Tanh keeps the output within ±1 at any drive. A higher drive pushes more of the
                // wave into the flat part, which adds edge.
                a[i] = (float)Math.Tanh(drive * wave);
            }
            return a;
        }

        /// <summary>The siren at a softer drive and a lower top, cut to a 0.9-second pulse
        /// that fades in quickly and out slowly.</summary>
        internal static float[] HeatSirenSamples() {
            // Only the first 0.9 s of the four-second sweep is used, so the pulse only rises.
            var wave = SirenSamples(0.7, 3000);
            var a = new float[(int)(0.9 * Rate)];
            for (var i = 0; i < a.Length; i++) {
                double t = i / (double)Rate;
                // Fades in over 15 ms and out over the last 0.4 s. The envelope is squared, which
                // makes the tail fall off faster still.
                double envelope = Math.Min(1, t / 0.015) * Math.Min(1, (0.9 - t) / 0.4);
                a[i] = (float)(wave[i] * envelope * envelope);
            }
            return a;
        }

        /// <summary>Three seconds of stones struck under a car, looped: four rows of strikes
        /// at the given spacing and speed, each a decaying tone with an overtone and a burst
        /// of crunch, over a smoothed rumble.</summary>
        /// <param name="jitter">How much stones' spacing varies.</param>
        /// <param name="uneven">How much the strikes' loudness varies.</param>
        /// <param name="click">How hard the stone's strike is (crunch).</param>
        /// <param name="roar">The loudness of the rumble under the strikes.</param>
        static AudioClip StonesClip(string name, float row, float jitter, float uneven,
                                    float pitch, float decay, float slap, float click,
                                    float roar, int seed) {
            var random = new System.Random(seed);
            var a = new float[3 * Rate];
            // Seconds between strikes in one row. For setts, 0.14 / 12 is about 0.0117 s, roughly
            // 86 strikes a second in each of the four rows.
            float velocity = row / StonesSpeed;
            // Each strike rings for six decay times, when less than 0.3% of it remains. The crunch
            // covers the first 44 samples, about 1 ms.
            int record = Mathf.CeilToInt(decay * 6 * Rate), bite = 44;
            for (var index = 0; index < 4; index++) {
                double first = random.NextDouble() * velocity;
                for (double time = first; time < 3; time +=
                        velocity * (1 + jitter * (2 * random.NextDouble() - 1))) {
                    int strike = (int)(time * Rate);
                    float loudness = 1 - uneven * (float)random.NextDouble();
                    float phase = (float)random.NextDouble() * 2 * Mathf.PI;
                    for (var j = 0; j < record; j++) {
                        float t = j / (float)Rate;
                        float crunch = j < bite
                            ? click * (float)(random.NextDouble() * 2 - 1) : 0;
                        float stone = Mathf.Exp(-t / decay) * Mathf.Sin(2 * Mathf.PI * pitch * t + phase)
                                    + slap * Mathf.Exp(-3 * t / decay)
                                    * Mathf.Sin(8 * Mathf.PI * pitch * t + 2 * phase);
                        // Strikes that overrun the end wrap around to the start, so the
                        // three-second buffer loops with no gap or jump in the strikes.
                        a[(strike + j) % (3 * Rate)] += loudness * (stone + crunch);
                    }
                }
            }
            // The rumble has a tenth of a second more than needed, to cross-fade into its own
            // start the same way Loop does.
            var field = new float[3 * Rate + 4410];
            float smoothed = 0;
            for (var i = 0; i < field.Length; i++) {
                smoothed += 0.03f * ((float)(random.NextDouble() * 2 - 1) - smoothed);
                field[i] = smoothed;
            }
            for (var i = 0; i < 3 * Rate; i++) {
                // Over the first 4410 samples the rumble fades in from its tail, so sample
                // 3·Rate−1 continues into sample 0.
                float seam = i < 4410
                    ? Mathf.Lerp(field[3 * Rate + i], field[i], i / 4410f) : field[i];
                a[i] += roar * 6 * seam;
            }
            return Clip(name, a);
        }

        /// <summary>A ship's horn: two low brass notes, swelling in and fading over two and a
        /// half seconds.</summary>
        public static AudioClip ShipHorn => Get("ship horn", delegate {
            const float length = 2.6f;
            var a = new float[Mathf.CeilToInt(length * Rate)];
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                float envelope = Mathf.Min(1, t / 0.25f) * Mathf.Min(1, (length - t) / 0.7f);
                float wave = 0;
                foreach (float fundamental in new[] { 138f, 207f }) {
                    for (var n = 1; n <= 7; n++) {
                        wave += Mathf.Sin(2 * Mathf.PI * fundamental * n * t) / (n * n);
                    }
                }
                a[i] = envelope * wave * 0.4f;
            }
            return Clip("ship horn", a);
        });

        /// <summary>Setts: heavy, uneven stones with a low knock.</summary>
        public static AudioClip Setts => Get("setts", delegate {
            // Setts: row 0.14, jitter 0.15, uneven 0.85, pitch 95 Hz, decay 14 ms, slap 0.6, click
            // 0.8, roar 0.5, seed 41.
            return StonesClip("setts", 0.14f, 0.15f, 0.85f, 95, 0.014f, 0.6f, 0.8f, 0.5f, 41);
        });

        /// <summary>Paving: small, even stones, one high tap each, over a louder rumble.</summary>
        public static AudioClip Paving => Get("paving", delegate {
            // Paving has tighter spacing, less jitter and unevenness, a higher 170 Hz tap, and a
            // louder rumble at 0.9.
            return StonesClip("paving", 0.11f, 0.05f, 0.3f, 170, 0.006f, 0.3f, 0.3f, 0.9f, 43);
        });

        /// <summary>Forgets every cached clip.</summary>
        public static void ClearCache() {
            // Only synthesized and loaded clips are dropped. Variation's name lists and the
            // thunder task survive; later calls rebuild the clips under the same names.
            clips.Clear();
        }

        /// <summary>A raised two-note horn, when the player takes the flag.</summary>
        public static AudioClip FlagTaken =>
            Notes("flag taken", new[] { 659f, 988f }, 0.08f, 0.24f, 0.6f);

        /// <summary>A bright, quick climb of three notes: the player's own steal.</summary>
        public static AudioClip StealMade =>
            Notes("steal made", new[] { 880f, 1175f, 1568f }, 0.055f, 0.22f, 1, noise: 0.5f);

        /// <summary>The three-note descent when the flag is lost.</summary>
        public static AudioClip FlagLost =>
            Notes("flag lost", new[] { 523f, 392f, 311f }, 0.11f, 0.32f, 1.4f);

        /// <summary>A softer descent, for the others losing it.</summary>
        public static AudioClip OthersTraded =>
            Notes("others traded", new[] { 784f, 587f }, 0.07f, 0.12f, 0.3f);

        /// <summary>A rising arpeggio with a ringing top note, when a delivery counts.</summary>
        public static AudioClip Delivered =>
            Notes("delivered", new[] { 523f, 659f, 784f, 1047f }, 0.09f, 0.5f, 0.8f);

        /// <summary>A falling three-note phrase, at the others' delivery.</summary>
        public static AudioClip OthersScored =>
            Notes("others scored", new[] { 392f, 330f, 262f }, 0.1f, 0.3f, 0.9f);

        /// <summary>A blunt pair of low notes.</summary>
        public static AudioClip TooSoft =>
            Notes("too soft", new[] { 196f, 147f }, 0.06f, 0.12f, 1.8f);

        /// <summary>A pure, high pair of notes.</summary>
        public static AudioClip Immune =>
            Notes("immune", new[] { 1568f, 2093f }, 0.04f, 0.1f, 0);

        /// <summary>Two notes when a pickup is claimed.</summary>
        public static AudioClip PowerUpReady =>
            Notes("power-up ready", new[] { 988f, 1319f }, 0.05f, 0.12f, 0.4f);

        /// <summary>The countdown's beat.</summary>
        public static AudioClip CountdownTick =>
            Notes("countdown", new[] { 440f }, 0.15f, 0.15f, 0.5f);

        /// <summary>A low thud.</summary>
        public static AudioClip Impact => Variation("impact", 3, delegate {
            return Thump("impact");
        });

        /// <summary>The start's signal.</summary>
        public static AudioClip CountdownGo =>
            Notes("go", new[] { 880f }, 0.35f, 0.35f, 0.5f);

        /// <summary>A shield's shrugging off a hit: a short, bright metallic ring.</summary>
        public static AudioClip ShieldBlock => Get("shield", delegate {
            return Metallic("shield", new[] { 1250f, 1890f, 2890f },
                new[] { 1f, 0.6f, 0.35f }, 0.6f, 0.13f);
        });

        /// <summary>A short high tick.</summary>
        public static AudioClip ZoneTick =>
            Notes("zone tick", new[] { 1760f }, 0.04f, 0.05f, 0.2f);

        /// <summary>A falling two-note caution: something is coming.</summary>
        public static AudioClip Threat =>
            Notes("threat", new[] { 415f, 311f }, 0.045f, 0.06f, 1.5f);

        /// <summary>A news helicopter's rotor: seventeen blade passes a second over a hover.</summary>
        public static AudioClip Chopper => Get("news_chopper", delegate {
            var random = new System.Random(11);
            float swish = 0;
            return Loop("news chopper", delegate (float t) {
                // Repeat gives a sawtooth running 0 to 1 seventeen times a second. The exponential
                // turns each cycle into a sharp thump that decays.
                float thump = Mathf.Exp(-Mathf.Repeat(t * 17, 1) * 6.5f);
                // The state persists across calls, so the delegate must be called in time order,
                // as Loop does, exactly once.
                swish += 0.22f * ((float)(random.NextDouble() * 2 - 1) - swish);
                float tone = Mathf.Sin(2 * Mathf.PI * 51 * t)
                           + 0.6f * Mathf.Sin(2 * Mathf.PI * 85 * t);
                return thump * (tone * 0.5f + swish * 1.5f)
                     + 0.03f * Mathf.Sin(2 * Mathf.PI * 1330 * t)
                     + 0.014f * Mathf.Sin(2 * Mathf.PI * 2660 * t);
            }, 0.1f, 0.30f, 7);
        });

        /// <summary>A radio message coming on: two quick high chirps.</summary>
        public static AudioClip RadioChirp =>
            Notes("radio chirp", new[] { 1760f, 1318f }, 0.035f, 0.08f, 0.45f, 0.35f);

        /// <summary>A warning heartbeat for a car running out of life.</summary>
        public static AudioClip Heartbeat =>
            Notes("heartbeat", new[] { 68f, 54f }, 0.065f, 0.22f, 1.7f);

        public static AudioClip PoliceSiren =>
            Get("police_siren", () => PoliceSirenClip("police siren"));

        /// <summary>The car's engine at standstill: a low chuckling rumble.</summary>
        public static AudioClip EngineIdle => Get("engine_idle", delegate {
            return Loop("engine idle", delegate (float t) {
                float rumble = 0;
                for (var n = 1; n <= 4; n++) {
                    rumble += Mathf.Sin(2 * Mathf.PI * 38 * n * t + n * 0.7f) / Mathf.Pow(n, 1.6f);
                }
                return rumble * (0.85f + 0.15f * Mathf.Sin(2 * Mathf.PI * 76 * t));
            }, 0.06f, 0.10f, 7);
        });

        /// <summary>The engine under throttle: a fuller rumble at a higher pitch.</summary>
        public static AudioClip Engine => Get("engine", delegate {
            return Loop("engine", delegate (float t) {
                float rumble = 0;
                for (var n = 1; n <= 5; n++) {
                    rumble += Mathf.Sin(2 * Mathf.PI * 72 * n * t + n * 0.9f) / Mathf.Pow(n, 1.5f);
                }
                return rumble * (0.8f + 0.2f * Mathf.Sin(2 * Mathf.PI * 144 * t));
            }, 0.1f, 0.18f, 11);
        });

        /// <summary>The turbo's blow-off: a hiss that opens, then chokes off.</summary>
        public static AudioClip TurboBlowOff => Get("turbo_blowoff", delegate {
            return TurboBlowOffClip("turbo blowoff");
        });

        /// <summary>The engine's boost: a low tone under a loud rush of noise.</summary>
        public static AudioClip Boost => Get("boost", delegate {
            return Loop("boost", delegate (float t) {
                return 0.35f * Mathf.Sin(2 * Mathf.PI * 80 * t)
                     + 0.2f * Mathf.Sin(2 * Mathf.PI * 160 * t);
            }, 1, 0.06f, 12);
        });

        /// <summary>Rushing air, for boosting and for the seeker's flight.</summary>
        public static AudioClip Wind => Get("wind", delegate {
            return Loop("wind", delegate (float t) {
                return 0;
            }, 1, 0.18f, 17);
        });

        /// <summary>A jet's rush.</summary>
        public static AudioClip Thruster => Get("thruster", delegate {
            return Loop("thruster", delegate (float t) {
                return 0;
            }, 0.8f, 0.55f, 29);
        });

        /// <summary>Tires losing their grip on a turn.</summary>
        public static AudioClip Skid => Variation("skid", 3, delegate {
            return Loop("skid", delegate (float t) {
                return Mathf.Sin(1800 * Mathf.PI * t + 5 * Mathf.Sin(14 * Mathf.PI * t));
            }, 0.8f, 0.5f, 13);
        });

        /// <summary>A horn tap: a short car horn.</summary>
        public static AudioClip Horn => Get("horn", delegate {
            return HornClip("horn", 0.38f);
        });

        /// <summary>A horn pressed and held.</summary>
        public static AudioClip StuckHorn => Get("stuck horn", delegate {
            return HornClip("stuck horn", 1.6f);
        });

        /// <summary>A cruiser's siren: a rising and falling wail.</summary>
        public static AudioClip Siren => Get("siren", delegate {
            return SirenClip("siren");
        });

        /// <summary>Heavy rain: falling water with brighter taps over it.</summary>
        public static AudioClip Rain => Get("rain", delegate {
            return RainClip("rain");
        });

        /// <summary>The radial bomb: a deep downward thump.</summary>
        public static AudioClip PulseBlast => Get("pulse", delegate {
            return Blast("pulse");
        });

        /// <summary>An explosion: a deep boom with a crackle.</summary>
        public static AudioClip Explosion => Get("explosion", delegate {
            return ExplosionClip("explosion");
        });

        /// <summary>The disrupter: a long falling sweep with crackle.</summary>
        public static AudioClip DisrupterZap => Get("disrupter", delegate {
            return Sweep("disrupter", 1800, 70, 0.8f, 7, 0.55f, 1);
        });

        /// <summary>A slow falling sweep as power fades.</summary>
        public static AudioClip PowerDown => Get("power down", delegate {
            return Sweep("power down", 520, 45, 1.1f, 5, 0.12f, 0.25f);
        });

        /// <summary>A fast bright rise with soft noise on it, as power returns.</summary>
        public static AudioClip PowerRestored => Get("power restored", delegate {
            return Sweep("power restored", 140, 760, 0.38f, 4, 0.05f, 0);
        });

        /// <summary>A seeker launching: a rising sweep.</summary>
        public static AudioClip SeekerLaunch => Get("seeker launch", delegate {
            return Sweep("seeker launch", 300, 1400, 0.45f, 3, 0.6f);
        });

        /// <summary>A seeker bursting: a falling sweep with crackle.</summary>
        public static AudioClip SeekerBurst => Get("seeker burst", delegate {
            return Sweep("seeker burst", 900, 120, 0.35f, 6, 0.9f, 2);
        });

        /// <summary>The Slick dropping its gel: a soft low splash.</summary>
        public static AudioClip SlickDrop => Get("slick drop", delegate {
            return Sweep("slick drop", 180, 60, 0.4f, 2, 0.7f);
        });

        /// <summary>A tree snapping: dry wood with splinters.</summary>
        public static AudioClip TreeCrack => Variation("tree crack", 2, delegate {
            return Splinter("tree crack");
        });

        /// <summary>A pole ringing when hit.</summary>
        public static AudioClip PoleClang => Variation("pole clang", 2, delegate {
            return Metallic("pole clang", new[] { 196f, 523f, 881f, 1397f },
                new[] { 0.9f, 0.55f, 0.35f, 0.2f }, 1.1f, 0.3f);
        });

        public static AudioClip ConeHit => Variation("cone hit", 2, delegate {
            return ConeHitClip("cone hit");
        });

        /// <summary>A barrier breaking: a heavy thump and a clatter of plastic chunks.</summary>
        public static AudioClip BarrierSmash => Variation("barrier smash", 2, delegate {
            return BarrierSmashClip("barrier smash");
        });

        /// <summary>Water: a rush with a heavier gurgle underneath.</summary>
        public static AudioClip WaterGush => Get("water gush", delegate {
            return WaterGushClip("water gush");
        });

        /// <summary>Glass: a fast scatter of high inharmonic tinkles over a bright burst.</summary>
        public static AudioClip GlassShatter => Variation("glass shatter", 3, delegate {
            return GlassClip("glass shatter");
        });

        /// <summary>Something metal snapping off a bolted mounting: sharper and more abrupt
        /// than a break.</summary>
        public static AudioClip PartSnap => Variation("part snap", 2, delegate {
            return SnapClip("part snap");
        });

        /// <summary>Something loose bouncing away: a small knock.</summary>
        public static AudioClip PieceBounce => Variation("piece bounce", 2, delegate {
            return BounceClip("piece bounce");
        });

        public static AudioClip WallScrape => Get("wall scrape", delegate {
            return Loop("wall scrape", delegate (float t) {
                return 0.35f * Mathf.Sin(2800 * Mathf.PI * t + 5 * Mathf.Sin(44 * Mathf.PI * t))
                     + 0.2f * Mathf.Sin(5200 * Mathf.PI * t + 3 * Mathf.Sin(94 * Mathf.PI * t));
            }, 0.7f, 0.45f, 59);
        });

        /// <summary>Something fast missing the car by a bare inch: a whoosh past.</summary>
        public static AudioClip NearMiss => Variation("near miss", 3, delegate {
            return NearMissClip("near miss");
        });

        /// <summary>An exhaust's pop: a punch, a thud and a metallic ring.</summary>
        public static AudioClip ExhaustPop => Variation("exhaust pop", 3, delegate {
            return PopClip("exhaust pop");
        });

        /// <summary>The city's own hum: heavy traffic far off.</summary>
        public static AudioClip CityAmbience => Get("city ambience", delegate {
            return Loop("city ambience", delegate (float t) {
                return 0.18f * Mathf.Sin(2 * Mathf.PI * 48 * t)
                     + 0.12f * Mathf.Sin(2 * Mathf.PI * 72 * t + 0.4f)
                     + 0.08f * Mathf.Sin(2 * Mathf.PI * 120 * t + 0.9f);
            }, 0.45f, 0.035f, 29);
        });

        /// <summary>The tunnels' echo: a boomy, ringing drone.</summary>
        public static AudioClip TunnelEcho => Get("tunnel echo", delegate {
            return Loop("tunnel echo", delegate (float t) {
                return 0.28f * Mathf.Sin(2 * Mathf.PI * 110 * t)
                     + 0.22f * Mathf.Sin(2 * Mathf.PI * 220 * t + 0.7f)
                     + 0.16f * Mathf.Sin(2 * Mathf.PI * 330 * t + 1.4f)
                     + 0.12f * Mathf.Sin(2 * Mathf.PI * 550 * t + 2.1f);
            }, 0.65f, 0.12f, 43);
        });

        /// <summary>Wind rushing over a bridge, gusting slowly.</summary>
        public static AudioClip BridgeWindRush => Get("bridge wind rush", delegate {
            return Loop("bridge wind rush", delegate (float t) {
                return 0.15f * Mathf.Sin(2 * Mathf.PI * 14 * t) * Mathf.Sin(2 * Mathf.PI * 65 * t);
            }, 0.95f, 0.26f, 71);
        });

        /// <summary>
        /// An alias: unless a file of its own name is found, it caches the same clip as the
        /// property it reads.
        /// </summary>
        public static AudioClip OverdriveUp => Get("overdrive_up", () => PowerRestored);
        public static AudioClip ShieldUp => Get("shield_up", () => ShieldBlock);
        public static AudioClip ShieldDown => Get("shield_down", () => PowerDown);
        public static AudioClip RammerUp => Get("rammer_up", () => HeavyRam);
        public static AudioClip BoostRefill => Get("boost_refill", () => Boost);
        public static AudioClip SeekerFlight => Get("seeker_flight", () => Wind);
        public static AudioClip SpinOut => Get("spin_out", () => Skid);
        public static AudioClip PickupSpawn => Get("pickup_spawn", () => PowerUpReady);
        public static AudioClip ThrusterLeap => Get("thruster_leap", () => TurboBlowOff);
        public static AudioClip PulseCharge => Get("pulse_charge", delegate {
            return Loop("pulse charge", delegate (float t) {
                return 0.5f * Mathf.Sin(2 * Mathf.PI * 110 * t)
                     + 0.3f * Mathf.Sin(2 * Mathf.PI * 220 * t + 2 * Mathf.Sin(14 * Mathf.PI * t));
            }, 0.06f, 0.2f, 31);
        });
        public static AudioClip SeekerLock =>
            Notes("seeker lock", new[] { 1976f }, 0.05f, 0.07f, 0.7f);
        public static AudioClip MirrorUp => Get("mirror_up", delegate {
            return Metallic("mirror up", new[] { 1568f, 2349f, 3136f },
                new[] { 1f, 0.7f, 0.45f }, 0.7f, 0.2f);
        });
        public static AudioClip Reflect => Get("reflect", delegate {
            return Metallic("reflect", new[] { 2093f, 3136f, 4186f },
                new[] { 1f, 0.75f, 0.5f }, 0.5f, 0.12f);
        });
        public static AudioClip DecoyOut => Get("decoy_out", delegate {
            return Sweep("decoy out", 1500, 380, 0.4f, 3, 0.35f);
        });
        public static AudioClip DecoyPop => Get("decoy_pop", delegate {
            return Sweep("decoy pop", 700, 1900, 0.22f, 2, 0.5f, 1);
        });
        public static AudioClip AnchorDrop => Get("anchor_drop", delegate {
            return Metallic("anchor drop", new[] { 73f, 110f, 220f, 330f },
                new[] { 1.3f, 1, 0.5f, 0.25f }, 1.1f, 0.35f);
        });

        // Aliases that let generated gameplay cues resolve to bespoke cue names.
        public static AudioClip Landing => Get("landing", () => Impact);
        public static AudioClip SkidWet => Get("skid_wet", () => Skid);
        public static AudioClip HeavyRam => Variation("heavy ram", 3, delegate {
            return Metallic("heavy ram", new[] { 92f, 185f, 370f, 740f, 1320f },
                new[] { 1.3f, 0.9f, 0.6f, 0.35f, 0.18f }, 0.45f, 0.18f);
        });
        public static AudioClip TeamHandoff => Notes("team handoff", new[] { 523f, 784f }, 0.07f, 0.22f, 0.5f);

        /// <summary>A turbo's whine: two high tones over soft noise.</summary>
        public static AudioClip TurboWhine => Get("turbo whine", delegate {
            return Loop("turbo whine", delegate (float t) {
                return 0.25f * Mathf.Sin(2 * Mathf.PI * 480 * t)
                     + 0.15f * Mathf.Sin(2 * Mathf.PI * 960 * t);
            }, 0.5f, 0.1f, 15);
        });

        // Announcer cues. Drop an audio file in Resources/Audio under the same name to
        // replace one.
        public static AudioClip AnnouncerFlagSecured =>
            Get("announcer_flag_secured", () => Notes("announcer_flag_secured", new[] { 880f, 1318f }, 0.07f, 0.22f, 1.2f));
        public static AudioClip AnnouncerFlagLost =>
            Get("announcer_flag_lost", () => Notes("announcer_flag_lost", new[] { 587f, 392f }, 0.09f, 0.25f, 1.2f));
        public static AudioClip AnnouncerSteal =>
            Get("announcer_steal", () => Notes("announcer_steal", new[] { 1047f, 1568f }, 0.06f, 0.18f, 1.4f));
        public static AudioClip AnnouncerDelivered =>
            Get("announcer_delivered", () => Notes("announcer_delivered", new[] { 659f, 988f, 1319f }, 0.08f, 0.3f, 1.3f));
        public static AudioClip AnnouncerDenied =>
            Get("announcer_denied", () => Notes("announcer_denied", new[] { 440f, 294f }, 0.08f, 0.2f, 1.1f));
        public static AudioClip AnnouncerOverdrive =>
            Get("announcer_overdrive", () => Notes("announcer_overdrive", new[] { 988f, 1480f }, 0.06f, 0.24f, 1.3f));
        public static AudioClip AnnouncerThreat =>
            Get("announcer_threat", () => Notes("announcer_threat", new[] { 392f, 311f }, 0.06f, 0.15f, 1.5f));
        public static AudioClip AnnouncerGo =>
            Get("announcer_go", () => Notes("announcer_go", new[] { 880f }, 0.25f, 0.25f, 1.2f));
        public static AudioClip AnnouncerBounty =>
            Get("announcer_bounty", () => Notes("announcer_bounty", new[] { 880f, 1318f, 1760f }, 0.07f, 0.3f, 0.8f));
        public static AudioClip AnnouncerMostWanted =>
            Get("announcer_most_wanted", () => Notes("announcer_most_wanted", new[] { 440f, 330f, 220f }, 0.09f, 0.35f, 1.2f));
        public static AudioClip AnnouncerMaxCombo =>
            Get("announcer_max_combo", () => Notes("announcer_max_combo", new[] { 1046.5f, 1318.5f }, 0.07f, 0.25f, 1.3f));
        public static AudioClip AnnouncerComboBreaker =>
            Get("announcer_combo_breaker", () => Notes("announcer_combo_breaker", new[] { 440f, 311f }, 0.08f, 0.22f, 1.2f));

        // Combo level-ups: a rising tone for each tier.
        static readonly float[] ComboFrequencies = { 523.25f, 659.25f, 783.99f, 987.77f, 1046.5f };
        public static AudioClip ComboBank =>
            Get("combo_bank", () => Notes("combo_bank", new[] { 523.25f, 659.25f, 783.99f, 1046.5f }, 0.045f, 0.25f, 1.4f));
        public static AudioClip ComboChime(int tier) {
            // Tiers below 1 clamp to the first chime and tiers above 5 to the fifth. The cache
            // name uses the clamped index, so tier 9 and tier 5 share "combo_chime_5".
            int octave = Mathf.Clamp(tier - 1, 0, 4);
            float base_ = ComboFrequencies[octave];
            // The second note is a fifth above the first; for the first tier that is 523.25 to
            // 784.9 Hz.
            return Notes($"combo_chime_{octave + 1}",
                new[] { base_, base_ * 1.5f }, 0.05f, 0.16f, 1.35f);
        }

        public static AudioClip UiMove => Get("ui_move", () => Notes("ui move", new[] { 988f }, 0.018f, 0.035f, 0.4f));
        public static AudioClip UiSelect => Get("ui_select", () => Notes("ui select", new[] { 659f, 988f }, 0.025f, 0.08f, 0.6f));
        public static AudioClip UiBack => Get("ui_back", () => Notes("ui back", new[] { 784f, 523f }, 0.03f, 0.09f, 0.5f));
        public static AudioClip UiConfirm => Get("ui_confirm", () => Notes("ui confirm", new[] { 523f, 659f, 1047f }, 0.04f, 0.18f, 0.8f));

        /// <summary>One of six thunder claps: near or far, three variants each. Null until
        /// the background synthesis has finished.</summary>
        public static AudioClip Thunder(bool near, int variant) {
            string name = $"thunder {(near ? "near" : "far")} {variant}";
            // A Unity object that has been destroyed compares equal to null, so a cached entry is
            // checked for that as well as for presence. A stale entry is rebuilt rather than
            // handed back.
            if (clips.TryGetValue(name, out var cached) && cached != null) {
                return cached;
            }
            // An audio file under Resources overrides the procedural sound.
            if (PreferAudioAssets) {
                // Unlike Get, only spaces become underscores here. For example, "thunder near 2"
                // loads "Audio/thunder_near_2".
                var asset = Resources.Load<AudioClip>("Audio/" + name.Replace(" ", "_"));
                if (asset != null) {
                    return clips[name] = asset;
                }
            }
            // Harmless when the task already exists, and it makes Thunder usable even if
            // PrepareThunder was never called.
            PrepareThunder();
            // While synthesis is still running this returns null, and callers must cope with that.
            // If the task faulted, every later call also returns null, because the task is never
            // restarted.
            if (!thunder.IsCompleted || thunder.IsFaulted) {
                return null;
            }
            // The task stores far and near clips in alternate slots: variant 0 far is slot 0,
            // variant 0 near is slot 1, variant 2 near is slot 5. Only variants 0 to 2 have slots.
            // The 22050 must match the rate ThunderSamples was built at.
            return clips[name] = Clip(name, thunder.Result[variant * 2 + (near ? 1 : 0)], 22050);
        }

        /// <summary>Starts synthesizing the six thunder claps in the background, once.</summary>
        public static void PrepareThunder() {
            // The task is started only once per run. ClearCache does not reset it, so later calls
            // reuse the same finished sample arrays.
            if (thunder != null) {
                return;
            }
            // The work runs on a pool thread. It builds plain float arrays with its own random
            // generators and touches no Unity object. Turning the arrays into AudioClips waits
            // until Thunder is called.
            thunder = Task.Run(() => {
                var samples = new float[6][];
                for (var variant = 0; variant < 3; variant++) {
                    samples[variant * 2] = ThunderSamples(false, variant);
                    samples[variant * 2 + 1] = ThunderSamples(true, variant);
                }
                return samples;
            });
        }

        /// <summary>A roll of thunder: a low rumble swelling in a few bursts, carried on a
        /// lightning crack and sharper when the storm is near.</summary>
        static float[] ThunderSamples(bool near, int variant) {
            float length = near ? 5.5f : 7f;
            // Built at half the usual rate: 5.5 s near is 121275 samples, 7 s far is 154350.
            var a = new float[Mathf.CeilToInt(length * 22050)];
            // The seed differs for each variant and distance, so the same clap comes out identical
            // on every run.
            var random = new System.Random(911 + variant * 31 + (near ? 7 : 0));
            float Next() => (float)random.NextDouble();
            // Between three and six bursts, since Next(4) yields 0 to 3.
            int bursts = 3 + random.Next(4);
            var arrivals = new float[bursts];
            var spreads = new float[bursts];
            var loudness = new float[bursts];
            for (var i = 0; i < bursts; i++) {
                // Each burst's centre lands in the first 55% of the roll plus a short delay, which
                // is earlier for a near storm. That leaves the tail free to decay.
                arrivals[i] = (near ? 0.15f : 0.35f) + Next() * length * 0.55f;
                spreads[i] = 0.25f + Next() * 0.7f;
                loudness[i] = 0.45f + Next() * 0.55f;
            }
            float lowpass = 0, rumble = 0, crack = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / 22050f;
                float white = Next() * 2 - 1;
                // A leaky lowpass. The 0.996 feedback keeps the low rumble's energy, and the next
                // line smooths it again, more gently for far thunder.
                lowpass = 0.996f * lowpass + 0.04f * white;
                rumble += (near ? 0.09f : 0.05f) * (lowpass - rumble);
                float swell = 0;
                for (var k = 0; k < bursts; k++) {
                    float offset = (t - arrivals[k]) / spreads[k];
                    swell += loudness[k] * Mathf.Exp(-offset * offset);
                }
                float envelope = Mathf.Min(1, t / (near ? 0.02f : 0.35f))
                               * Mathf.Exp(-t / (near ? 1.9f : 2.6f));
                // The swell never goes below 0.35, so the rumble is audible between bursts as
                // well.
                float sample = rumble * 9 * envelope * (0.35f + swell);
                if (near) {
                    sample += white * 0.9f * Mathf.Exp(-t / 0.03f);
                    // Cracks are only triggered in the first 0.6 s. Each one decays by 0.993 a
                    // sample, roughly a third gone after 50 samples, giving a ragged crackle
                    // instead of a tone.
                    if (t < 0.6f && Next() < 0.004f) {
                        crack = 0.6f + 0.4f * Next();
                    }
                    crack *= 0.993f;
                    sample += crack * white * Mathf.Exp(-t / 0.35f);
                }
                a[i] = sample;
            }
            return a;
        }

        /// <summary>Synthesize all the sounds now, between rounds, rather than in the middle of one.</summary>
        public static void Prepare() {
            // Reading each property runs Get once, so every clip is synthesized and cached here
            // rather than on first use. Thunder is not in this list; it is prepared separately by
            // PrepareThunder.
            foreach (var clip in new[] {
                FlagTaken, StealMade, FlagLost, OthersTraded, Delivered, OthersScored, TooSoft,
                Immune, PowerUpReady, CountdownTick, CountdownGo, ShieldBlock, Impact, ZoneTick,
                Threat, Engine, EngineIdle, TurboBlowOff, Boost, Skid, Wind,
                Horn, StuckHorn, Rain, PulseBlast, DisrupterZap, PowerDown, PowerRestored,
                SeekerLaunch, SeekerBurst, SlickDrop, TreeCrack, PoleClang, ConeHit,
                BarrierSmash, WaterGush, GlassShatter, PartSnap, PieceBounce,
                WallScrape, NearMiss, ExhaustPop, CityAmbience, TunnelEcho,
                BridgeWindRush,
                HeavyRam, OverdriveUp, ShieldUp, ShieldDown, RammerUp, BoostRefill,
                SeekerFlight, SpinOut, PickupSpawn, ThrusterLeap,
                Landing, SkidWet, TeamHandoff, PoliceSiren, Siren, TurboWhine,
                AnnouncerFlagSecured, AnnouncerFlagLost, AnnouncerSteal, AnnouncerDelivered,
                AnnouncerDenied, AnnouncerOverdrive, AnnouncerThreat, AnnouncerGo,
                AnnouncerBounty, AnnouncerMostWanted, AnnouncerMaxCombo,
                AnnouncerComboBreaker, ComboBank, ComboChime(1), ComboChime(2), ComboChime(3),
                ComboChime(4), ComboChime(5),
                UiMove, UiSelect, UiBack, UiConfirm, RadioChirp, Heartbeat,
                Explosion, PulseCharge, SeekerLock, MirrorUp, Reflect, DecoyOut, DecoyPop,
                AnchorDrop,
            }) {
                // Warns only. A null entry is cached by nobody, so Get will try again on the next
                // access.
                if (clip == null) { Debug.LogWarning("[Cyviro] A sound cue could not be made."); }
            }
        }

        // Repeated hits pick a variation, so the same sound needn't repeat exactly.
        static readonly System.Random variationRandom = new System.Random(42);
        /// <summary>
        /// Remembers the names made for each base name. The counter is seeded, so the sequence of
        /// choices is the same on every run.
        /// </summary>
        static readonly Dictionary<string, string[]> variationNames = new Dictionary<string, string[]>();
        public static AudioClip Variation(string baseName, int count, Func<AudioClip> fallback) {
            // With asset loading off, every variant name would be filled by the same synthesized
            // fallback. The single base name is used instead; a count of one or less also needs no
            // choice.
            if (!PreferAudioAssets || count <= 1) {
                return Get(baseName, fallback);
            }
            if (!variationNames.TryGetValue(baseName, out var names)) {
                names = new string[count];
                for (var i = 0; i < count; i++) {
                    // Variant 0 keeps the bare base name and the others add "_1", "_2" and so on.
                    // For example, "impact", "impact_1" and "impact_2" can each be replaced by its
                    // own recorded file. Without a file, each name gets its own call to the
                    // fallback.
                    Get(names[i] = i == 0 ? baseName : $"{baseName}_{i}", fallback);
                }
                variationNames[baseName] = names;
            }
            // The names array is built for the count of the first call. A later call with a larger
            // count for the same base name would index past its end, so a base name must always be
            // given the same count.
            return Get(names[variationRandom.Next(count)], fallback);
        }

        static AudioClip Get(string name, Func<AudioClip> create) {
            // A cached entry that is null, or a Unity object since destroyed, counts as missing
            // and is made again.
            if (!clips.TryGetValue(name, out var clip) || clip == null) {
                // Recorded cues live in Resources/Audio and take precedence over anything
                // synthesized: a clip at Resources/Audio/<name, spaces and dashes as
                // underscores> is used in place of the procedural tone.
                AudioClip recorded = null;
                if (PreferAudioAssets) {
                    // The cache key stays the name as given; only the resource path has its spaces
                    // and dashes turned into underscores. For example, "power-up ready" loads
                    // "Audio/power_up_ready".
                    recorded = Resources.Load<AudioClip>("Audio/" + name.Replace(" ", "_").Replace("-", "_"));
                }
                // A recorded file wins over synthesis. The factory only runs when no file is found
                // or asset loading is off. An alias that returns another property's clip caches
                // that same AudioClip under a second name.
                clips[name] = clip = recorded != null ? recorded : create();
            }
            return clip;
        }

        /// <param name="lastNoteSeconds">How long the final note rings.</param>
        static AudioClip Notes(string name, float[] frequencies, float noteSeconds,
            float lastNoteSeconds, float brightness, float noise = 0) {
            return Get(name, delegate {
                // Each note but the last starts noteSeconds after the one before, and the last
                // rings for lastNoteSeconds. For example, FlagLost has three notes at 0.11 s with
                // a last note of 0.32 s, so (0.22 + 0.32) × 44100 = 23814 samples.
                var a = new float[Mathf.CeilToInt((noteSeconds * (frequencies.Length - 1) + lastNoteSeconds) * Rate)];
                // The seed is the buffer length, so the puff of noise is fixed for a given cue but
                // differs between cues of different length.
                var random = new System.Random(a.Length);
                for (var n = 0; n < frequencies.Length; n++) {
                    int start = Mathf.RoundToInt(n * noteSeconds * Rate);
                    float length = n == frequencies.Length - 1
                        ? lastNoteSeconds : noteSeconds * 1.6f;
                    for (var i = 0; i < length * Rate && start + i < a.Length; i++) {
                        float t = i / (float)Rate;
                        // A gentle swell in and an exponential bell decay, with a little of
                        // the bell's harder partials over the sine.
                        float envelope = Mathf.Min(1, t / 0.005f) * Mathf.Exp(-t / (length / 3.5f));
                        float phase = 2 * Mathf.PI * frequencies[n] * t;
                        float wave = Mathf.Sin(phase) + brightness * (
                            0.35f * Mathf.Sin(2 * phase) + 0.2f * Mathf.Sin(3 * phase) + 0.1f * Mathf.Sin(5 * phase));
                        a[start + i] += envelope * wave;
                    }
                }
                // A quick puff of noise at the start, as if the tone were struck.
                for (var i = 0; i < noise * 0.06f * Rate && i < a.Length; i++) {
                    // 661.5 samples is 15 ms at 44100. The puff lasts 0.06 s, or 2646 samples, and
                    // is cut short on clips shorter than that.
                    a[i] += noise * (float)(random.NextDouble() * 2 - 1) * Mathf.Exp(-i / 661.5f);
                }
                return Clip(name, a);
            });
        }

        /// <summary>A second of a tone over smoothed noise, looped with a tenth of a second
        /// of cross-fade so it repeats without a click.</summary>
        static AudioClip Loop(string name, Func<float, float> tone, float noise,
            float smoothing, int seed) {
            var random = new System.Random(seed);
            // One second plus a tenth (4410 samples) of extra noise. The extra tail is what the
            // loop cross-fades into its start.
            var field = new float[Rate + 4410];
            float smoothed = 0, previous = 0;
            for (var i = 0; i < field.Length; i++) {
                float white = (float)(random.NextDouble() * 2 - 1);
                smoothed += smoothing * (white - smoothed);
                // Lowpass then highpass, so the lows the ear cannot hear do not drag the
                // sample's average away from zero and thump the speaker.
                field[i] = smoothed - 0.5f * previous;
                previous = smoothed;
            }
            var a = new float[Rate];
            for (var i = 0; i < Rate; i++) {
                // Over the first 4410 samples the start fades from the tail past one second into
                // the field itself. At the seam, sample Rate−1 is field[Rate−1] and the loop wraps
                // to a[0] = field[Rate], which is continuous. The tone is not cross-faded, so it
                // must repeat within one second: whole-hertz frequencies do, such as the chopper's
                // 17 passes a second or the skid's 900 Hz carrier.
                float n = i < 4410 ? Mathf.Lerp(field[Rate + i], field[i], i / 4410f) : field[i];
                // The tone gets a time in seconds from 0 up to just under 1.
                a[i] = tone(i / (float)Rate) + noise * n;
            }
            return Clip(name, a);
        }

        /// <summary>A short, bright metallic ring: a few inharmonic partials, each fading
        /// faster than the last, after a two-millisecond attack.</summary>
        static AudioClip Metallic(string name, float[] frequencies, float[] amplitudes,
            float length, float decay) {
            // Each partial n decays over decay/(1 + 0.5n). With a decay of 0.13, the first partial
            // decays over 0.13 s and the third over 0.065 s.
            var a = new float[Mathf.CeilToInt(length * Rate)];
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                for (var n = 0; n < frequencies.Length; n++) {
                    a[i] += amplitudes[n]
                          * Mathf.Sin(2 * Mathf.PI * frequencies[n] * t)
                          * Mathf.Exp(-t / (decay / (1 + n * 0.5f)));
                }
                // A 2 ms attack takes the edge off the click at sample zero, where sine partials
                // start from silence.
                a[i] *= Mathf.Min(1, t / 0.002f);
            }
            return Clip(name, a);
        }

        /// <summary>An air horn: two brass notes through a muffling lowpass, with a little
        /// hiss over it.</summary>
        static AudioClip HornClip(string name, float length) {
            // The seed comes from the name's length.
            return Clip(name, HornSamples(length, name.Length));
        }

        /// <summary>A wash of water: a rush of filtered noise with a slow flutter over it,
        /// and a soft body to give it some weight.</summary>
        static AudioClip WaterGushClip(string name) {
            var a = new float[4 * Rate];
            var random = new System.Random(41);
            // Two one-pole lowpasses of the same noise; their difference gives the rush and
            // the slower one a roll under it.
            float lowpass1 = 0, lowpass = 0, body = 0, wobble = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass1 += 0.1f * (white - lowpass1);
                lowpass += 0.6f * (white - lowpass);
                body += 0.012f * (white - body);
                // A very slow random drift around 0.5 that shifts the flutter's rate a little.
                wobble += 0.0004f * ((float)random.NextDouble() - wobble);
                float flutter = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * (3.1f + 2 * wobble) * t)
                    * Mathf.Sin(2 * Mathf.PI * 0.7f * t);
                // Fades in over 60 ms, holds until 2.8 s, then fades to zero over the last 1.2 s
                // of the four-second clip.
                float envelope = Mathf.Min(1, t / 0.06f) * (t < 2.8f ? 1 : Mathf.Max(0, 1 - (t - 2.8f) / 1.2f));
                a[i] = envelope * flutter * (0.55f * (lowpass - lowpass1) + 0.35f * lowpass1 + 1.6f * body);
            }
            return Clip(name, a);
        }

        /// <summary>Heavy rain: two seconds of water noise, more high on it than low, with quick
        /// brighter taps over it, looped seamless on a cross-fade.</summary>
        static AudioClip RainClip(string name) {
            var random = new System.Random(29);
            var field = new float[2 * Rate + 8820];
            float lowpass = 0, highpass = 0;
            for (var i = 0; i < field.Length; i++) {
                float white = (float)(random.NextDouble() * 2 - 1);
                // Two one-pole lowpasses form a bandpass, with a gentler roll at the top
                // than a single pole leaves.
                lowpass += 0.06f * (white - lowpass);
                highpass += 0.45f * (white - highpass);
                // Most of the level is the band above the slower pole. A share of the low band is
                // added back underneath.
                field[i] = 0.7f * (highpass - lowpass) + 0.9f * lowpass;
            }
            // Twenty-eight taps, each a sudden brighter ping that dies in a few milliseconds.
            for (var tap = 0; tap < 28; tap++) {
                // The start is drawn so that all 300 samples of the tap fit in the field.
                int at = random.Next(field.Length - 300);
                float loudness = 0.05f + 0.08f * (float)random.NextDouble();
                for (var i = 0; i < 300; i++) {
                    // The tap falls to about 1% of its level within its 300 samples, since 300/60
                    // is 5 decay constants.
                    field[at + i] += loudness * (float)(random.NextDouble() * 2 - 1) * Mathf.Exp(-i / 60f);
                }
            }
            var a = new float[2 * Rate];
            for (var i = 0; i < a.Length; i++) {
                // 8820 samples is 0.2 s of cross-fade. Sample 2·Rate−1 continues into the loop's
                // first sample, as in Loop.
                a[i] = i < 8820 ? Mathf.Lerp(field[2 * Rate + i], field[i], i / 8820f) : field[i];
            }
            return Clip(name, a);
        }

        /// <summary>A tone sweeping from one frequency to another, under a soft hiss and an
        /// optional crackle, fading out as it goes.</summary>
        static AudioClip Sweep(string name, float from, float to, float length, int harmonics,
            float hiss, float crackle = 0) {
            var a = new float[Mathf.CeilToInt(length * Rate)];
            // The seed is the name's length times 97, so two sweeps whose names have the same
            // length also share their noise.
            var random = new System.Random(name.Length * 97);
            float phase = 0, smoothed = 0, spark = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                float progress = t / length;
                // An exponential glide: the frequency is multiplied by the same ratio in every
                // equal step of time. For PowerRestored, 140 to 760 Hz over 0.38 s passes about
                // 326 Hz halfway. Both from and to must be above zero, or Pow yields NaN.
                phase += 2 * Mathf.PI * from * Mathf.Pow(to / from, progress) / Rate;
                float tone = 0;
                for (var n = 1; n <= harmonics; n++) {
                    // Each harmonic gets a fixed phase offset of n, so they do not all peak
                    // together at the start.
                    tone += Mathf.Sin(phase * n + n) / n;
                }
                smoothed += 0.5f * ((float)(random.NextDouble() * 2 - 1) - smoothed);
                // A sparse patter of crackles: a lively, popping rumble rather than a
                // smooth, steady one.
                if (random.NextDouble() < crackle * 0.004) {
                    spark = 1;
                }
                // A crackle halves in about 140 samples, roughly 3 ms.
                spark *= 0.995f;
                // The level falls with the square of progress and reaches zero at the very end, so
                // the clip needs no release.
                float envelope = Mathf.Min(1, t / 0.004f) * (1 - progress) * (1 - progress);
                a[i] = envelope * (tone + hiss * smoothed
                     + spark * (float)(random.NextDouble() * 2 - 1));
            }
            return Clip(name, a);
        }

        /// <summary>A blast: a fast drop through a subbass to a boom, over noise decaying
        /// slower than the body.</summary>
        static AudioClip Blast(string name) {
            var a = new float[Mathf.CeilToInt(0.9f * Rate)];
            var random = new System.Random(11);
            float phase = 0, lowpass = 0, shaping = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                // The pitch drops from 128 Hz to 38 Hz with a 70 ms time constant, the thud of the
                // blast.
                phase += 2 * Mathf.PI * (38 + 90 * Mathf.Exp(-t / 0.07f)) / Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.08f * (white - lowpass);
                // The filter closes over the clip's 0.9 s, taking the noise from bright to dull.
                shaping += Mathf.Lerp(0.6f, 0.1f, t / 0.9f) * (white - shaping);
                a[i] = Mathf.Min(1, t / 0.003f) * (
                    1.2f * Mathf.Sin(phase) * Mathf.Exp(-t / 0.22f)
                    + 0.8f * shaping * Mathf.Exp(-t / 0.18f)
                    + 0.6f * lowpass * Mathf.Exp(-t / 0.35f));
            }
            return Clip(name, a);
        }

        /// <summary>An explosion: a deep falling boom, a long rumble and a sparse crackle.</summary>
        static AudioClip ExplosionClip(string name) {
            var a = new float[Mathf.CeilToInt(1.8f * Rate)];
            var random = new System.Random(47);
            float phase = 0, lowpass = 0, crack = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                // The pitch falls from 98 Hz to 28 Hz over a few tenths of a second.
                phase += 2 * Mathf.PI * (28 + 70 * Mathf.Exp(-t / 0.12f)) / Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.03f * (white - lowpass);
                // Crackles get rarer as time goes on. Each one holds its noise value and decays by
                // 0.9 a sample.
                crack = random.NextDouble() < 0.004 * Mathf.Exp(-t / 0.6f) ? white : crack * 0.9f;
                a[i] = Mathf.Min(1, t / 0.002f) * (1.3f * Mathf.Sin(phase) * Mathf.Exp(-t / 0.35f)
                     + 1.1f * lowpass * Mathf.Exp(-t / 0.7f) + 0.5f * crack);
            }
            return Clip(name, a);
        }

        /// <summary>A tree snapping: a dry crack with a tick and little splinters.</summary>
        static AudioClip Splinter(string name) {
            var a = new float[Mathf.CeilToInt(0.9f * Rate)];
            var random = new System.Random(23);
            float phase = 0, lowpass = 0, splinter = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                phase += 2 * Mathf.PI * (70 + 60 * Mathf.Exp(-t / 0.03f)) / Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                // Splinters get rarer over time. Each one flips sign at random and decays by 0.93
                // a sample, and the noise rides on its absolute value.
                if (random.NextDouble() < 0.012 * Mathf.Exp(-t / 0.25f)) {
                    splinter = random.NextDouble() < 0.5 ? 0.9f : -0.9f;
                }
                splinter *= 0.93f;
                lowpass += 0.35f * (white - lowpass);
                a[i] = Mathf.Min(1, t / 0.002f) * (0.9f * Mathf.Sin(phase) * Mathf.Exp(-t / 0.08f)
                    + Mathf.Abs(splinter) * white
                    + 0.35f * lowpass * Mathf.Exp(-t / 0.35f) * Mathf.Min(1, t / 0.05f));
            }
            return Clip(name, a);
        }

        /// <summary>A short low thud: a sine pitching down under a patter of noise.</summary>
        static AudioClip Thump(string name) {
            var a = new float[Mathf.CeilToInt(0.4f * Rate)];
            var random = new System.Random(7);
            float phase = 0, lowpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                // The pitch drops from 155 Hz toward 45 Hz in a few tens of milliseconds.
                phase += 2 * Mathf.PI * (45 + 110 * Mathf.Exp(-t / 0.04f)) / Rate;
                lowpass += 0.25f * ((float)(random.NextDouble() * 2 - 1) - lowpass);
                a[i] = Mathf.Min(1, t / 0.002f)
                     * (Mathf.Sin(phase) * Mathf.Exp(-t / 0.09f) + 0.9f * lowpass * Mathf.Exp(-t / 0.025f));
            }
            return Clip(name, a);
        }

        /// <summary>A traffic cone taking a hit: a plastic clack and a little bounce.</summary>
        static AudioClip ConeHitClip(string name) {
            var a = new float[Mathf.CeilToInt(0.22f * Rate)];
            var random = new System.Random(41);
            float phase = 0, lowpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                phase += 2 * Mathf.PI * (160 + 120 * Mathf.Exp(-t / 0.025f)) / Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.3f * (white - lowpass);
                float click = Mathf.Exp(-t / 0.005f) * white * 0.8f;
                float body = Mathf.Sin(phase) * Mathf.Exp(-t / 0.07f);
                float bounce = lowpass * Mathf.Exp(-t / 0.035f) * 0.4f;
                a[i] = Mathf.Min(1, t / 0.0015f) * (click + body + bounce);
            }
            return Clip(name, a);
        }

        /// <summary>Plastic and metal breaking apart: a low thump under a heavier crack, a bright
        /// burst on top, and a clatter of tumbling chunks that settles and dies out.</summary>
        static AudioClip BarrierSmashClip(string name) {
            var a = new float[Mathf.CeilToInt(0.55f * Rate)];
            var random = new System.Random(67);
            float thumpPhase = 0, crackPhase = 0, tumble = 0, lowpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                thumpPhase += 2 * Mathf.PI * (85 + 40 * Mathf.Exp(-t / 0.04f)) / Rate;
                crackPhase += 2 * Mathf.PI * (520 + 260 * Mathf.Exp(-t / 0.02f)) / Rate;
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.12f * (white - lowpass);
                tumble += 0.45f * (white - tumble);
                float thump = Mathf.Sin(crackPhase) * Mathf.Exp(-t / 0.06f) * 0.7f;
                float crack = Mathf.Sin(thumpPhase) * Mathf.Exp(-t / 0.22f) * 0.9f;
                float clatter = (tumble - lowpass) * Mathf.Exp(-t / 0.32f) * Mathf.Min(1, t / 0.02f) * 0.8f;
                float burst = Mathf.Exp(-t / 0.003f) * white * 1.1f;
                a[i] = Mathf.Min(1, t / 0.002f) * (burst + thump + crack + clatter);
            }
            return Clip(name, a);
        }

        /// <summary>A pane of glass going: a dry initial burst, then a fast, hard-edged scatter
        /// of inharmonic tinkles, each its own partial, settling over a couple of tenths of a
        /// second.</summary>
        static AudioClip GlassClip(string name) {
            var a = new float[Mathf.CeilToInt(0.32f * Rate)];
            var random = new System.Random(83);
            float p1 = 0, p2 = 0, p3 = 0, p4 = 0, burstPhase = 0, lowpass = 0,
                  previousWhite = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                p1 += 2 * Mathf.PI * 2650 / Rate;
                p2 += 2 * Mathf.PI * 3980 / Rate;
                p3 += 2 * Mathf.PI * 5420 / Rate;
                p4 += 2 * Mathf.PI * 7810 / Rate;
                float tinkles = 0.35f * Mathf.Sin(p1) * Mathf.Exp(-t / 0.06f)
                              + 0.25f * Mathf.Sin(p2) * Mathf.Exp(-t / 0.045f)
                              + 0.20f * Mathf.Sin(p3) * Mathf.Exp(-t / 0.035f)
                              + 0.15f * Mathf.Sin(p4) * Mathf.Exp(-t / 0.025f);
                float white = (float)(random.NextDouble() * 2 - 1);
                // A first difference of the noise, a simple highpass, smoothed a little.
                float highpass = white - previousWhite;
                previousWhite = white;
                lowpass += 0.4f * (highpass - lowpass);
                if (random.NextDouble() < 0.018 * Mathf.Exp(-t / 0.12f)) {
                    burstPhase = (float)(random.NextDouble() * 2 - 1);
                }
                burstPhase *= 0.88f;
                float scatter = (lowpass * 0.45f + burstPhase * 0.7f) * Mathf.Exp(-t / 0.11f);
                float initialBurst = Mathf.Exp(-t / 0.004f) * white * 0.8f;
                a[i] = Mathf.Min(1, t / 0.001f) * (initialBurst + tinkles + scatter);
            }
            return Clip(name, a);
        }

        /// <summary>Something metal snapping off: a quick low thump, a short clang and a dry
        /// scrape.</summary>
        static AudioClip SnapClip(string name) {
            var a = new float[Mathf.CeilToInt(0.24f * Rate)];
            var random = new System.Random(107);
            float thumpPhase = 0, p1 = 0, p2 = 0, p3 = 0, lowpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                thumpPhase += 2 * Mathf.PI * (60 + 100 * Mathf.Exp(-t / 0.025f)) / Rate;
                float thump = 0.75f * Mathf.Sin(thumpPhase) * Mathf.Exp(-t / 0.05f);
                p1 += 2 * Mathf.PI * 920 / Rate;
                p2 += 2 * Mathf.PI * 1540 / Rate;
                p3 += 2 * Mathf.PI * 2380 / Rate;
                float clang = (0.35f * Mathf.Sin(p1) + 0.25f * Mathf.Sin(p2) + 0.18f * Mathf.Sin(p3))
                              * Mathf.Exp(-t / 0.065f);
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.35f * (white - lowpass);
                float scrape = lowpass * Mathf.Exp(-t / 0.028f);
                a[i] = Mathf.Min(1, t / 0.001f) * (thump + clang + scrape);
            }
            return Clip(name, a);
        }

        /// <summary>A loose part bouncing: a quick inharmonic knock over a very short burst of
        /// noise.</summary>
        static AudioClip BounceClip(string name) {
            var a = new float[Mathf.CeilToInt(0.09f * Rate)];
            var random = new System.Random(131);
            float p1 = 0, p2 = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                p1 += 2 * Mathf.PI * 1150 / Rate;
                p2 += 2 * Mathf.PI * 2240 / Rate;
                float knocks = (0.55f * Mathf.Sin(p1) + 0.35f * Mathf.Sin(p2)) * Mathf.Exp(-t / 0.018f);
                float white = (float)(random.NextDouble() * 2 - 1);
                float scrape = white * Mathf.Exp(-t / 0.008f);
                a[i] = Mathf.Min(1, t / 0.001f) * (knocks + 0.6f * scrape);
            }
            return Clip(name, a);
        }

        /// <summary>Something fast passing close: a falling low tone and filtered noise that
        /// swell and fade around a tenth of a second in.</summary>
        static AudioClip NearMissClip(string name) {
            var a = new float[Mathf.CeilToInt(0.22f * Rate)];
            var random = new System.Random(149);
            float p1 = 0, lowpass = 0, highpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                // The swell is centred at 0.09 s with a width of 0.055 s.
                float x = (t - 0.09f) / 0.055f;
                // A bell-shaped swell; the noise's filters open as it peaks.
                float draw = Mathf.Exp(-x * x);
                float thumpFreq = Mathf.Lerp(160f, 50f, t / 0.22f);
                p1 += 2 * Mathf.PI * thumpFreq / Rate;
                float thump = Mathf.Sin(p1) * 0.4f;
                float white = (float)(random.NextDouble() * 2 - 1);
                // The filters open from 450 to 1800 Hz as the swell peaks, so the passing rush
                // sounds brightest at its closest point.
                float highCutoff = Mathf.Lerp(450f, 1800f, draw);
                // One-pole coefficient about 2πf/Rate, which holds for cutoffs far below the
                // sample rate. At 1800 Hz it is about 0.26.
                float highAlpha = 2 * Mathf.PI * highCutoff / Rate;
                highpass += highAlpha * (white - highpass);
                lowpass += highAlpha * (highpass - lowpass);
                a[i] = draw * (lowpass * 0.9f + thump);
            }
            return Clip(name, a);
        }

        /// <summary>A pop: a sharp punch of noise, a solid thud, a metallic ring just under it
        /// and a little rumble.</summary>
        static AudioClip PopClip(string name) {
            var a = new float[Mathf.CeilToInt(0.065f * Rate)];
            var random = new System.Random(173);
            float thumpPhase = 0, p1 = 0, p2 = 0, lowpass = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                float punch = Mathf.Exp(-t / 0.0025f) * ((float)random.NextDouble() * 2 - 1);
                thumpPhase += 2 * Mathf.PI * (45 + 50 * Mathf.Exp(-t / 0.018f)) / Rate;
                float thump = Mathf.Sin(thumpPhase) * Mathf.Exp(-t / 0.022f) * 0.85f;
                p1 += 2 * Mathf.PI * 1850 / Rate;
                p2 += 2 * Mathf.PI * 2750 / Rate;
                float rim = (0.4f * Mathf.Sin(p1) + 0.3f * Mathf.Sin(p2)) * Mathf.Exp(-t / 0.016f);
                float white = (float)(random.NextDouble() * 2 - 1);
                lowpass += 0.45f * (white - lowpass);
                float roll = lowpass * Mathf.Exp(-t / 0.012f) * 0.65f;
                a[i] = Mathf.Min(1, t / 0.0005f) * (punch + thump + rim + roll);
            }
            return Clip(name, a);
        }

        /// <summary>A blow-off: a fluttering hiss whose filter closes as it dies away, over a
        /// rush of raw noise.</summary>
        static AudioClip TurboBlowOffClip(string name) {
            var a = new float[Mathf.CeilToInt(0.45f * Rate)];
            float h1 = 0, h2 = 0;
            for (var i = 0; i < a.Length; i++) {
                float t = i / (float)Rate;
                float white = (float)(new System.Random(313 + i).NextDouble() * 2 - 1);
                // The two-pole lowpass closes from 3400 to 1200 Hz over the clip's 0.45 s.
                float cutoff = Mathf.Lerp(3400f, 1200f, t / 0.45f);
                float alpha = 2 * Mathf.PI * cutoff / Rate;
                h1 += alpha * (white - h1);
                h2 += alpha * (h1 - h2);
                // A 32 Hz flutter of ±20% on the hiss.
                float flutter = 0.8f + 0.2f * Mathf.Sin(2 * Mathf.PI * 32 * t);
                float hiss = h2 * flutter * Mathf.Exp(-t / 0.14f);
                float wind = white * Mathf.Exp(-t / 0.22f) * 0.4f;
                a[i] = Mathf.Min(1, t / 0.002f) * (hiss + wind);
            }
            return Clip(name, a);
        }

        /// <summary>The cruiser's own siren: the full four-second cycle at a hard drive.</summary>
        static AudioClip SirenClip(string name) {
            return Clip(name, SirenSamples(1.4));
        }

        /// <summary>The police siren: the softer 0.9-second siren pulse.</summary>
        static AudioClip PoliceSirenClip(string name) {
            return Clip(name, HeatSirenSamples());
        }

        /// <summary>Normalizes the samples to a peak of 0.8 and wraps them in a mono clip.</summary>
        static AudioClip Clip(string name, float[] samples, int rate = Rate) {
            float peak = 0;
            foreach (float sample in samples) { peak = Mathf.Max(peak, Mathf.Abs(sample)); }
            if (peak > 0) {
                for (var i = 0; i < samples.Length; i++) { samples[i] *= 0.8f / peak; }
            }
            // The clip is mono and not streamed. The caller's rate is only the playback rate and
            // does not resample anything, so thunder, built at 22050 samples a second, must be
            // given 22050 here or it would play at double speed.
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
