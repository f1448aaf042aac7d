using System;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A car's engine as loops recorded at a few revs and played at the revs the gearbox reads:
    /// each layer is pitched from its own revs to the engine's, the two layers either side of the
    /// revs are crossfaded, and under each an on-load and an off-load loop follow the pedal. The
    /// local car has a third, muffled set for the driver's seat. The loops are synthesised from
    /// each engine's firing: its cylinders, their order and the note of its pipes.
    /// </summary>
    public sealed class EngineSound
    {
        const int Rate = 44100;

        /// <summary>One engine's sound: its revs, its firing and the loops made from them.</summary>
        public sealed class Bank
        {
            public readonly string Name;
            public readonly float IdleRpm, RedlineRpm;
            /// <summary>The revs each layer's loops were made at, lowest first.</summary>
            public readonly float[] LayerRpm;
            public readonly int Cylinders;
            /// <summary>The exhaust's note, in hertz: what each firing rings at.</summary>
            public readonly float PipeNote;
            /// <summary>How long the starter turns the engine before it catches, in seconds.</summary>
            public readonly float Cranking;
            // Each cylinder's share of the pulse and how far its firing falls off the even beat,
            // as a share of the gap between firings; the offsets add up to nothing, so a cycle
            // stays a cycle.
            readonly float[] strength, lag;
            internal AudioClip[] OnLoad, OffLoad, Cabin;
            internal AudioClip Starter;

            Bank(string name, float idle, float redline, float[] layers, float note, float cranking, float[] strength, float[] lag)
            {
                Name = name;
                IdleRpm = idle;
                RedlineRpm = redline;
                LayerRpm = layers;
                Cylinders = strength.Length;
                PipeNote = note;
                Cranking = cranking;
                this.strength = strength;
                this.lag = lag;
            }

            static readonly Bank[] banks = new Bank[3];

            /// <summary>
            /// A tuner's high-revving four, a muscle car's lumpy cross-plane eight, an
            /// interceptor's smooth six; made the first time a car of that style asks.
            /// </summary>
            public static Bank For(VehicleArchetype style)
            {
                int slot = Mathf.Clamp((int)style, 0, banks.Length - 1);
                if (banks[slot] != null) return banks[slot];
                Bank bank = style switch
                {
                    VehicleArchetype.Muscle => new Bank("v8", 700f, 6500f, new[] { 800f, 2600f, 5200f }, 105f, 0.8f,
                        new[] { 1.15f, 0.9f, 1.05f, 0.85f, 1.2f, 0.95f, 1f, 0.9f },
                        new[] { 0.12f, -0.08f, 0.1f, -0.14f, 0.08f, -0.06f, 0.04f, -0.06f }),
                    VehicleArchetype.Interceptor => new Bank("six", 800f, 7500f, new[] { 900f, 3000f, 6000f }, 170f, 0.65f,
                        new[] { 1f, 0.97f, 1.02f, 0.99f, 1.01f, 0.98f }, new float[6]),
                    _ => new Bank("four", 900f, 8500f, new[] { 1000f, 3500f, 7000f }, 260f, 0.55f,
                        new[] { 1.05f, 0.95f, 1f, 0.97f }, new[] { 0.02f, -0.02f, 0.01f, -0.01f }),
                };
                bank.Make();
                return banks[slot] = bank;
            }

            /// <summary>Each layer's loops: on load driven hard, off load soft, and the cabin's muffled copy.</summary>
            void Make()
            {
                OnLoad = new AudioClip[LayerRpm.Length];
                OffLoad = new AudioClip[LayerRpm.Length];
                Cabin = new AudioClip[LayerRpm.Length];
                var random = new System.Random(Name.Length * 7919 + Cylinders);
                for (int layer = 0; layer < LayerRpm.Length; layer++)
                {
                    float rpm = LayerRpm[layer];
                    // About a second of whole cycles (two turns of the crank each), so the loop
                    // closes on a firing.
                    int cycles = Mathf.Max(1, Mathf.RoundToInt(rpm / 120f));
                    int length = Mathf.RoundToInt(cycles * 120f / rpm * Rate);
                    float[] on = Loop(length, cycles, 1f, 0.35f, random);
                    float[] off = Loop(length, cycles, 0.45f, 0.1f, random);
                    float[] cabin = new float[length];
                    // Driven into a soft clip: hard on load, and only kept from clipping off it.
                    for (int i = 0; i < length; i++)
                    {
                        on[i] = (float)Math.Tanh(2.2 * on[i]);
                        off[i] = (float)Math.Tanh(off[i]);
                    }
                    // The cabin hears the on-load loop through the bulkhead. The first pass only
                    // settles the filter, so the loop's start matches its end.
                    double low = 0;
                    for (int pass = 0; pass < 2; pass++)
                    for (int i = 0; i < length; i++)
                    {
                        low += 0.06 * (on[i] - low);
                        if (pass == 1) cabin[i] = (float)low;
                    }
                    OnLoad[layer] = Clip($"{Name} on {rpm:0}", on);
                    OffLoad[layer] = Clip($"{Name} off {rpm:0}", off);
                    Cabin[layer] = Clip($"{Name} cabin {rpm:0}", cabin);
                }
            }

            /// <summary>Whole cycles of steady firing, wrapped round, so the loop has no seam.</summary>
            float[] Loop(int length, int cycles, float punch, float grit, System.Random random)
            {
                var wave = new float[length];
                int firings = cycles * Cylinders;
                double gap = length / (double)firings;
                for (int k = 0; k < firings; k++)
                    Pulse(wave, (k + lag[k % Cylinders]) * gap, strength[k % Cylinders] * punch, grit, gap, random, true);
                return wave;
            }

            /// <summary>
            /// One firing heard at the pipe: a thump, the pipe's ringing note and a little hiss,
            /// dying within the gap to the next firing (a little past it at idle).
            /// </summary>
            internal void Pulse(float[] wave, double at, float amount, float grit, double gap, System.Random random, bool wrap)
            {
                int start = (int)Math.Round(at);
                int span = (int)Math.Min(gap * 1.5, Rate * 0.03);
                double ring = Math.Min(0.008, gap / Rate * 0.4);
                for (int i = 0; i < span; i++)
                {
                    int to = start + i;
                    if (wrap) to = ((to % wave.Length) + wave.Length) % wave.Length;
                    else if (to < 0 || to >= wave.Length) continue;
                    double s = i / (double)Rate;
                    double thump = Math.Exp(-s / (ring * 0.5));
                    double note = Math.Sin(2 * Math.PI * PipeNote * s) * Math.Exp(-s / ring);
                    double hiss = (random.NextDouble() * 2 - 1) * Math.Exp(-s / (ring * 0.4));
                    wave[to] += (float)(amount * (0.6 * thump + note + grit * hiss));
                }
            }

            static AudioClip Clip(string name, float[] samples)
            {
                var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }

        readonly Bank bank;
        readonly float level;
        readonly float offset;
        readonly AudioSource[] onLoad, offLoad, cabin;
        readonly float[] heard;

        /// <param name="level">The engine's own loudness, on top of the volume each update gives.</param>
        /// <param name="voice">Makes one voice on the car; every loop gets its own.</param>
        /// <param name="offset">Seconds into the loops this car starts, so a grid of one engine does not phase.</param>
        /// <param name="local">The player's own car, which alone is heard from the driver's seat.</param>
        public EngineSound(Bank bank, float level, Func<AudioSource> voice, float offset, bool local)
        {
            this.bank = bank;
            this.level = level;
            this.offset = offset;
            int layers = bank.LayerRpm.Length;
            onLoad = new AudioSource[layers];
            offLoad = new AudioSource[layers];
            cabin = local ? new AudioSource[layers] : new AudioSource[0];
            heard = new float[layers * 3];
            for (int i = 0; i < layers; i++)
            {
                onLoad[i] = Loop(voice(), bank.OnLoad[i]);
                offLoad[i] = Loop(voice(), bank.OffLoad[i]);
                if (local) cabin[i] = Loop(voice(), bank.Cabin[i]);
            }
        }

        static AudioSource Loop(AudioSource source, AudioClip clip)
        {
            source.clip = clip;
            source.loop = true;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// The engine at these revs and this load (0 to 1): the layers either side of the revs
        /// crossfaded with equal power, each pitched to the revs, the on-load loop over the
        /// off-load one as the load rises, and the cabin's set over the rest as
        /// <paramref name="inside"/> rises.
        /// </summary>
        public void Update(float dt, float rpm, float load, float volume, float pitch, float inside)
        {
            float[] layers = bank.LayerRpm;
            float revs = Mathf.Clamp(rpm, bank.IdleRpm * 0.8f, bank.RedlineRpm * 1.05f);
            // Where the revs fall between two layers: 0 on the lower, 1 on the upper.
            int below = 0;
            while (below < layers.Length - 2 && revs > layers[below + 1]) below++;
            float between = layers.Length < 2 ? 0f : Mathf.Clamp01(Mathf.InverseLerp(layers[below], layers[below + 1], revs));
            float on = Mathf.Sin(Mathf.Clamp01(load) * Mathf.PI / 2f);
            float off = Mathf.Cos(Mathf.Clamp01(load) * Mathf.PI / 2f);
            float outside = cabin.Length > 0 ? 1f - 0.6f * inside : 1f;
            // Volumes follow within about 50 ms, so a shift does not click.
            float follow = 1f - Mathf.Exp(-dt / 0.05f);
            for (int i = 0; i < layers.Length; i++)
            {
                float share = i == below ? Mathf.Cos(between * Mathf.PI / 2f)
                    : i == below + 1 ? Mathf.Sin(between * Mathf.PI / 2f) : 0f;
                float shift = Mathf.Clamp(revs / layers[i] * pitch, 0.3f, 3f);
                Set(onLoad[i], 3 * i, volume * level * share * on * outside, shift, follow);
                Set(offLoad[i], 3 * i + 1, volume * level * share * off * outside, shift, follow);
                if (cabin.Length > 0) Set(cabin[i], 3 * i + 2, volume * level * share * (0.4f + 0.6f * on) * inside * 1.3f, shift, follow);
            }
        }

        void Set(AudioSource source, int slot, float volume, float pitch, float follow)
        {
            if (source == null) return;
            heard[slot] += (volume - heard[slot]) * follow;
            source.volume = heard[slot];
            source.pitch = pitch;
            if (heard[slot] > 0.001f && !source.isPlaying && source.clip != null)
            {
                source.Play();
                source.time = Mathf.Repeat(offset, source.clip.length);
            }
        }

        /// <summary>
        /// The starter for this engine, and the seconds into it at which the engine catches: the
        /// starter's whine under slow compression strokes, then the firing, flaring to nearly
        /// twice idle and settling back.
        /// </summary>
        public static (AudioClip clip, float headUp) Startup(Bank bank)
        {
            if (bank == null) return (null, 0f);
            if (bank.Starter != null) return (bank.Starter, bank.Cranking);
            const float Settle = 1.2f;
            int cranking = Mathf.RoundToInt(bank.Cranking * Rate);
            var wave = new float[cranking + Mathf.RoundToInt(Settle * Rate)];
            var random = new System.Random(bank.Cylinders * 31 + 7);
            double phase = 0;
            for (int i = 0; i < cranking; i++)
            {
                double t = i / (double)Rate;
                // The starter turns the engine at about 250 rpm; each compression stroke loads it
                // and drags its whine down.
                double compression = Math.Pow(Math.Max(0, Math.Sin(Math.PI * t * 250 / 60 * bank.Cylinders / 2)), 4);
                double whine = 170 + 60 * Math.Min(1, t / 0.15) - 40 * compression;
                phase += 2 * Math.PI * whine / Rate;
                wave[i] = (float)((0.25 * Math.Sin(phase) + 0.12 * Math.Sin(3 * phase)) * (0.5 + 0.5 * compression)
                    + 0.05 * (random.NextDouble() * 2 - 1));
            }
            // Once it catches the revs flare and come back to idle: the firings follow them.
            double at = cranking;
            while (at < wave.Length)
            {
                double since = (at - cranking) / Rate;
                double rpm = bank.IdleRpm * (1 + 0.9 * Math.Min(1, since / 0.2) * Math.Exp(-Math.Max(0, since - 0.2) / 0.35));
                double gap = 120.0 / (rpm * bank.Cylinders) * Rate;
                float fade = (float)Math.Min(1, (wave.Length - at) / (0.15 * Rate));
                bank.Pulse(wave, at, 0.55f * fade, 0.3f, gap, random, false);
                at += gap;
            }
            float peak = 0f;
            foreach (float s in wave) peak = Mathf.Max(peak, Mathf.Abs(s));
            if (peak > 0f) for (int i = 0; i < wave.Length; i++) wave[i] *= 0.8f / peak;
            bank.Starter = AudioClip.Create(bank.Name + " starter", wave.Length, 1, Rate, false);
            bank.Starter.SetData(wave, 0);
            return (bank.Starter, bank.Cranking);
        }
    }
}
