namespace Cyviro
{
    using System;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.UIElements;

    /// <summary>
    /// A live frequency display drawn on the GPU, laid behind the jukebox crumb as a slanted bar graphic.
    /// </summary>
    public sealed class MusicVisualizer : VisualElement
    {
        public const int Bands = 48;

        /// <summary>
        /// 4096 is a power of two, which GetSpectrumData requires.
        /// </summary>
        public const int Bins = 4096;

        public const float Lowest = 32f;

        public const float Highest = 16000f;

        /// <summary>
        /// The dB window shown below the reference; anything 42 dB under it is a zero-height bar.
        /// </summary>
        private const float Range = 42f;

        private const float TopFalls = 5f;

        private const float Lift = 2f;

        private const float Silence = -100f;

        private static readonly int BandsId = Shader.PropertyToID("_Bands");

        private static readonly int PeaksId = Shader.PropertyToID("_Peaks");

        private static readonly int PulseId = Shader.PropertyToID("_Pulse");

        private static readonly int LevelId = Shader.PropertyToID("_Level");

        private static readonly int ClockId = Shader.PropertyToID("_Clock");

        private static readonly int AspectId = Shader.PropertyToID("_Aspect");

        private readonly float[] fft = new float[Bins];

        private readonly float[] heard = new float[Bands];

        private readonly float[] bands = new float[Bands];

        private readonly float[] peaks = new float[Bands];

        private readonly float[] held = new float[Bands];

        private float bass;

        private float bassAverage;

        private float top = Silence;

        private float pulse;

        private float level;

        private float clock;

        private readonly Label crumb;

        private readonly Label title;

        private readonly Label line;

        private readonly BayPlate plate;

        // The slant of the stage's plate.
        private const float Lean = 34f;

        private RenderTexture texture;

        private Material material;

        private CommandBuffer commands;

        public MusicVisualizer()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("jukebox-stage");

            plate = new BayPlate(Lean);
            plate.Look(Color.clear, new Color(0f, 0.94f, 1f), new Color(1f, 0.165f, 0.52f), 2f);
            plate.Band(new Color(1f, 0.72f, 0f), 5f);
            Add(plate);

            VisualElement words = new VisualElement { pickingMode = PickingMode.Ignore };
            words.AddToClassList("jukebox-words");

            crumb = new Label { pickingMode = PickingMode.Ignore };
            crumb.AddToClassList("jukebox-crumb");
            crumb.AddToClassList("f-b");
            words.Add(crumb);

            title = new Label { pickingMode = PickingMode.Ignore };
            title.AddToClassList("jukebox-title");
            title.AddToClassList("f-bi");

            line = new Label { pickingMode = PickingMode.Ignore };
            line.AddToClassList("jukebox-line");

            words.Add(title);
            words.Add(line);
            Add(words);

            RegisterCallback<GeometryChangedEvent>(_ => Fit());
            RegisterCallback<DetachFromPanelEvent>(_ => Release());
        }

        /// <summary>
        /// The current smoothed height of each band, from 0 to 1.
        /// </summary>
        public float[] Levels => bands;

        public void Show(AudioSource source, string kicker, string heading, string under, float deltaTime)
        {
            if (crumb.text != kicker)
            {
                crumb.text = kicker;
            }

            if (title.text != heading)
            {
                title.text = heading;
            }

            if (line.text != under)
            {
                line.text = under;
            }

            Listen(source, deltaTime);
            Render();
        }

        private void Listen(AudioSource source, float deltaTime)
        {
            if (source != null && source.isPlaying)
            {
                source.GetSpectrumData(fft, 0, FFTWindow.BlackmanHarris);
            }
            else
            {
                // Nothing to hear: the bars fall away rather than the last reading freezing in place.
                Array.Clear(fft, 0, Bins);
            }

            Measure(fft, AudioSettings.outputSampleRate, heard);

            float loudest = Silence;
            foreach (float value in heard)
            {
                loudest = Mathf.Max(loudest, value);
            }

            // Anchored to the signal itself: quiet passages still move, loud ones do not pin the bars. The reference
            // falls slowly, so one transient cannot hold the stage down for long.
            top = loudest > top ? loudest : Mathf.Max(Silence, top - (TopFalls * deltaTime));

            // Attack is fast and release slower, so the bars breathe instead of flickering. Each peak cap holds
            // for a moment and then falls ever faster until it meets its bar.
            float attack = 1f - Mathf.Exp(-deltaTime * Lowest);
            float release = 1f - Mathf.Exp(-deltaTime * 7f);
            float loudness = 0f;
            for (int index = 0; index < Bands; index++)
            {
                float target = Height(heard[index], top);
                bands[index] = Mathf.Lerp(bands[index], target, target > bands[index] ? attack : release);

                loudness += bands[index];
                if (bands[index] >= peaks[index])
                {
                    peaks[index] = bands[index];
                    held[index] = 0f;
                }
                else
                {
                    held[index] += deltaTime;
                    if (held[index] > 0.35f)
                    {
                        // After 0.35 s of hold, the cap's fall speed grows with the time held, but
                        // it never drops below its bar.
                        peaks[index] = Mathf.Max(bands[index], peaks[index] - (deltaTime * (held[index] - 0.35f) * 3f));
                    }
                }
            }

            level = loudness / Bands;
            // Bass is the mean of the six lowest bands; a jump of 0.1 over its running average
            // that also passes 0.3 sets the pulse.
            bass = (bands[0] + bands[1] + bands[2] + bands[3] + bands[4] + bands[5]) / 6f;
            if (bass - bassAverage > 0.1f && bass > 0.3f)
            {
                pulse = 1f;
            }

            pulse *= Mathf.Exp(-deltaTime * 5f);
            bassAverage = Mathf.Lerp(bassAverage, bass, 1f - Mathf.Exp(-deltaTime * 3f));

            // A busy track sweeps its hue harder than a quiet one.
            clock += deltaTime * (0.3f + (1.6f * level));
        }

        /// <summary>The 0→1 height one band reads, measured against the loudest recent audio.</summary>
        public static float Height(float db, float loudest)
        {
            // The floor keeps near-silence from being scaled up into full bars.
            float reference = Mathf.Max(loudest, -58f);
            float noted = (db - (reference - Range)) / Range;

            // Bent so a soft note stays low and a hard one climbs.
            return Mathf.Pow(Mathf.Clamp01(noted), 1.8f);
        }

        /// <summary>Levels, in decibels, for logarithmically spaced bands.</summary>
        public static void Measure(float[] spectrum, float sampleRate, float[] into)
        {
            // Hertz per bin: the band up to Nyquist divided by the bin count. At 48 kHz with 4096
            // bins this is about 5.9 Hz.
            float resolution = sampleRate * 0.5f / spectrum.Length;
            // This is the number of octaves, log2(16000/32) ≈ 8.97, despite its name.
            float decades = Mathf.Log(Highest / Lowest, 2f);
            for (int band = 0; band < into.Length; band++)
            {
                float from = Lowest * Mathf.Pow(2f, decades * band / into.Length);
                float to = Lowest * Mathf.Pow(2f, decades * (band + 1) / into.Length);
                int first = Mathf.Clamp(Mathf.FloorToInt(from / resolution), 0, spectrum.Length - 1);
                // Every band reads at least one bin, even where low bands are narrower than a bin,
                // so none come out empty.
                int last = Mathf.Clamp(Mathf.CeilToInt(to / resolution), first + 1, spectrum.Length);

                // Averaged in power, not decibels, so a single tall bin cannot speak for its neighbours.
                float sum = 0f;
                for (int bin = first; bin < last; bin++)
                {
                    sum += spectrum[bin] * spectrum[bin];
                }

                // Tilted up toward the highs, so the quieter upper bands still show. A band lost in the noise stays lost.
                into[band] = sum > 1e-12f ? (10f * Mathf.Log10(sum / (last - first))) + (2f * decades * band / into.Length) : Silence;
            }
        }

        private void Fit()
        {
            Vector2 size = new Vector2(resolvedStyle.width, resolvedStyle.height);
            // The negated test also rejects a NaN size before layout.
            if (!(size.x >= 4f) || !(size.y >= 4f))
            {
                return;
            }

            // Rendered at up to twice the layout size on tall screens, and never below layout
            // size.
            float scale = Mathf.Clamp(Screen.height / 1080f, 1f, 2f);
            Vector2Int pixels = new Vector2Int(Mathf.CeilToInt(size.x * scale), Mathf.CeilToInt(size.y * scale));
            if (texture != null && texture.width == pixels.x && texture.height == pixels.y && texture.IsCreated())
            {
                return;
            }

            // The old texture is freed before a new one is made, so a resize leaves no orphan.
            Release();
            texture = new RenderTexture(pixels.x, pixels.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "Music visualizer",

                // Bilinear, so the picture stretched over the slanted plate reads smooth rather than stepped.
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };

            texture.Create();
            plate.Picture(texture);
        }

        private void Render()
        {
            // On a null graphics device there is nothing to render to.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            if (texture == null || !texture.IsCreated())
            {
                Fit();
            }

            if (texture == null)
            {
                return;
            }

            if (material == null)
            {
                Shader shader = Resources.Load<Shader>("Shaders/MusicVisualizer");
                if (shader == null || !shader.isSupported)
                {
                    return;
                }

                material = new Material(shader)
                {
                    name = "Music visualizer",
                    hideFlags = HideFlags.DontSave,
                };

                commands = new CommandBuffer { name = "Music visualizer" };
            }

            material.SetFloatArray(BandsId, bands);
            material.SetFloatArray(PeaksId, peaks);
            material.SetFloat(PulseId, pulse);
            material.SetFloat(LevelId, level);
            material.SetFloat(ClockId, clock);
            // Passed to the shader so that it can draw in the texture's real proportions.
            material.SetFloat(AspectId, texture.width / (float)texture.height);

            // The shader writes every pixel, so there is no clear first; the blit only needs some source.
            commands.Clear();
            // The blit comes through a command buffer that is reused each frame, and is cleared
            // first.
            commands.Blit(Texture2D.blackTexture, texture, material);
            Graphics.ExecuteCommandBuffer(commands);

            // UI Toolkit redraws only when asked, so the new frame needs a repaint to reach the screen.
            MarkDirtyRepaint();
        }

        public RenderTexture Texture => texture;

        /// <summary>
        /// Also runs on detach, so the GPU texture does not outlive the element on its panel.
        /// </summary>
        private void Release()
        {
            if (texture == null)
            {
                return;
            }

            texture.Release();
            UnityEngine.Object.Destroy(texture);
            texture = null;
        }
    }
}
