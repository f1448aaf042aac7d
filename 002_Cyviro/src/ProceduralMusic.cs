using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The score's stems, synthesised: drums, bass, an arpeggiated lead and tension, each a loop
    /// of the same four bars over the same chords, so the MusicDirector can start them together
    /// and turn each up or down without their drifting apart.
    /// </summary>
    public static class ProceduralMusic
    {
        const int Rate = 44100;
        const double Tempo = 124;
        const int Bars = 4;
        const double Beat = 60.0 / Tempo;
        /// <summary>Every stem is exactly this many samples, so their loops stay locked.</summary>
        static readonly int Length = (int)Math.Round(Bars * 4 * Beat * Rate);

        /// <summary>One chord a bar, i–VI–III–VII in A minor, as semitones above A.</summary>
        static readonly int[][] Chords = { new[] { 0, 3, 7 }, new[] { -4, 0, 3 }, new[] { 3, 7, 10 }, new[] { -2, 2, 5 } };

        static readonly Dictionary<string, AudioClip> made = new Dictionary<string, AudioClip>();

        public static AudioClip Drums => Get("music drums", DrumSamples);
        public static AudioClip Bass => Get("music bass", BassSamples);
        public static AudioClip Arp => Get("music arp", ArpSamples);
        public static AudioClip Tension => Get("music tension", TensionSamples);

        static AudioClip Get(string name, Func<float[]> samples)
        {
            if (made.TryGetValue(name, out AudioClip clip) && clip != null) return clip;
            float[] wave = samples();
            float peak = 0f;
            foreach (float s in wave) peak = Mathf.Max(peak, Mathf.Abs(s));
            // Every stem peaks at the same level; the director sets how loud each is heard.
            if (peak > 0f) for (int i = 0; i < wave.Length; i++) wave[i] *= 0.8f / peak;
            clip = AudioClip.Create(name, wave.Length, 1, Rate, false);
            clip.SetData(wave, 0);
            return made[name] = clip;
        }

        /// <summary>The frequency of a note given in semitones above A2 (110 Hz).</summary>
        static double Note(double semitones) => 110.0 * Math.Pow(2.0, semitones / 12.0);

        /// <summary>Adds one sound starting at a time in the loop, wrapping past the end so the loop has no seam.</summary>
        static void Add(float[] into, double start, double seconds, Func<double, double> sound)
        {
            int from = (int)(start * Rate), count = (int)(seconds * Rate);
            for (int i = 0; i < count; i++) into[(from + i) % into.Length] += (float)sound(i / (double)Rate);
        }

        /// <summary>A four-on-the-floor kick, a snare on two and four, closed hats on the eighths and an open one before each bar.</summary>
        static float[] DrumSamples()
        {
            var wave = new float[Length];
            var random = new System.Random(31);
            // A short noise table the hats and snare read from, so every hit is the same grain.
            var noise = new double[Rate];
            for (int i = 0; i < noise.Length; i++) noise[i] = random.NextDouble() * 2 - 1;
            for (int beat = 0; beat < Bars * 4; beat++)
            {
                double at = beat * Beat;
                // The kick's pitch falls from 150 to 50 Hz in the first 60 ms; its phase is the
                // integral of that sweep.
                Add(wave, at, 0.35, t => Math.Sin(2 * Math.PI * (50 * t + 100 * 0.015 * (1 - Math.Exp(-t / 0.015)))) * Math.Exp(-t / 0.12));
                if (beat % 2 == 1)
                    Add(wave, at, 0.22, t => (0.6 * noise[(int)(t * Rate) % noise.Length] + 0.4 * Math.Sin(2 * Math.PI * 185 * t)) * Math.Exp(-t / 0.06) * 0.8);
                for (int half = 0; half < 2; half++)
                {
                    bool open = beat % 4 == 3 && half == 1;
                    double decay = open ? 0.09 : 0.018;
                    double last = 0;
                    // A difference of neighbouring noise samples takes the hats' low end away.
                    Add(wave, at + half * Beat / 2, open ? 0.3 : 0.06, t =>
                    {
                        double n = noise[((int)(t * Rate) + 7919) % noise.Length];
                        double high = n - last;
                        last = n;
                        return high * Math.Exp(-t / decay) * 0.25;
                    });
                }
            }
            return wave;
        }

        /// <summary>Eighth notes on each bar's root, every other one an octave up, through a closing low-pass.</summary>
        static float[] BassSamples()
        {
            var wave = new float[Length];
            double step = Beat / 2;
            for (int bar = 0; bar < Bars; bar++)
            for (int eighth = 0; eighth < 8; eighth++)
            {
                double f = Note(Chords[bar][0] - 12 + (eighth % 2 == 1 ? 12 : 0));
                double smooth = 0;
                Add(wave, (bar * 8 + eighth) * step, step * 0.95, t =>
                {
                    // A sawtooth; the low-pass closes from bright to dull over each note.
                    double saw = 2 * (f * t - Math.Floor(f * t + 0.5));
                    double cut = 0.02 + 0.25 * Math.Exp(-t / 0.05);
                    smooth += cut * (saw - smooth);
                    double envelope = Math.Min(1, t / 0.004) * Math.Exp(-t / 0.3) * Math.Min(1, (step * 0.95 - t) / 0.01);
                    return smooth * envelope;
                });
            }
            return wave;
        }

        /// <summary>Sixteenth notes climbing the bar's chord over two octaves and back, with an echo a dotted eighth behind.</summary>
        static float[] ArpSamples()
        {
            var wave = new float[Length];
            double step = Beat / 4;
            for (int bar = 0; bar < Bars; bar++)
            {
                int[] chord = Chords[bar];
                for (int sixteenth = 0; sixteenth < 16; sixteenth++)
                {
                    // Up through six chord tones, then down again: 0 1 2 3 4 5 4 3 2 1 ...
                    int place = sixteenth % 10 < 6 ? sixteenth % 10 : 10 - sixteenth % 10;
                    double f = Note(chord[place % 3] + 24 + 12 * (place / 3));
                    for (int echo = 0; echo < 2; echo++)
                    {
                        double level = echo == 0 ? 1 : 0.35;
                        Add(wave, (bar * 16 + sixteenth) * step + echo * 0.75 * Beat, step * 1.5, t =>
                        {
                            // A pulse wave, narrower than square, for a reedy lead.
                            double phase = f * t - Math.Floor(f * t);
                            double pulse = phase < 0.3 ? 1 : -0.43;
                            return pulse * level * Math.Min(1, t / 0.003) * Math.Exp(-t / 0.07) * 0.5;
                        });
                    }
                }
            }
            return wave;
        }

        /// <summary>
        /// A dark pad on each bar's root and fifth with the minor second above the root rubbing
        /// against them, pulsing in eighths, and a noise swell that rises through each bar.
        /// </summary>
        static float[] TensionSamples()
        {
            var wave = new float[Length];
            var random = new System.Random(53);
            double bar = Beat * 4;
            for (int b = 0; b < Bars; b++)
            {
                int root = Chords[b][0];
                double[] tones = { Note(root), Note(root + 1), Note(root + 7), Note(root + 12) * 1.003 };
                double smooth = 0, air = 0;
                Add(wave, b * bar, bar, t =>
                {
                    double sum = 0;
                    foreach (double f in tones) sum += 2 * (f * t - Math.Floor(f * t + 0.5));
                    smooth += 0.04 * (sum - smooth);
                    // Eighth-note pulsing, deeper towards the end of the bar.
                    double pulse = 0.6 + 0.4 * Math.Cos(2 * Math.PI * t / (Beat / 2)) * (t / bar);
                    air += 0.1 * ((random.NextDouble() * 2 - 1) - air);
                    double swell = Math.Pow(t / bar, 2) * 0.6;
                    double edges = Math.Min(1, t / 0.02) * Math.Min(1, (bar - t) / 0.02);
                    return (smooth * 0.25 * pulse + air * swell) * edges;
                });
            }
            return wave;
        }
    }
}
