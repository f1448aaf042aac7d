/*
 * Runs a small now-playing card over the game: Initialize finds the card in the loaded overlay,
 * adds a plate and five equaliser bars, and anchors the card for the menu. Show writes the song
 * and sets a deadline. Tick, called each frame, moves the card between menu and match anchors,
 * retires it once the deadline passes, and drives the progress fill and bars. The bars reuse
 * MusicVisualizer.Measure and Height, with Listen keeping a falling loudness reference between
 * frames. Initialize has to run first; without the card, Show and Tick do nothing.
 */
namespace Cyviro
{
    using System;
    using Cyviro.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed class MiniPlayerViewController : OverlayView
    {
        public const float ShowSeconds = 4.5f;

        public const float SlideSeconds = 0.4f;

        // Where the mini-player reads over the match HUD and where it sits in the menus.
        private const float MatchLeft = 44f;

        private const float MatchBottom = 222f;

        private const float MenuRight = 96f;

        private const float MenuTop = 190f;

        /// <summary>
        /// At a 48000 Hz output rate, each of these 1024 bins covers about 23.4 Hz.
        /// </summary>
        private readonly float[] spectrum = new float[1024];

        /// <summary>
        /// bars, heard and heights each hold one entry per on-screen bar; the loops index them
        /// together, so their lengths have to stay equal.
        /// </summary>
        private readonly VisualElement[] bars = new VisualElement[5];

        private readonly float[] heard = new float[5];

        private readonly float[] heights = new float[5];

        private VisualElement card;

        private VisualElement fill;

        private Label title;

        private Label whereFrom;

        /// <summary>
        /// Starts in the past, so Showing stays false until the first Show.
        /// </summary>
        private float shownUntil = -10f;

        /// <summary>
        /// Decibel reference for the bars, starting at the silence floor.
        /// </summary>
        private float loudest = -100f;

        private bool inMenu = true;

        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "MiniPlayerOverlay", 92);
            card = Root.Q("mini-player");
            fill = Root.Q("mini-fill");
            title = Root.Q<Label>("mini-title");
            whereFrom = Root.Q<Label>("mini-where");
            // Without the card, the plate and bars are never built.
            if (card == null)
            {
                return;
            }

            // A beveled plate instead of a flat panel.
            BayPlate plate = new BayPlate(16f);
            plate.Look(
                new Color(0.043f, 0.031f, 0.094f, 0.94f),
                new Color(0f, 0.94f, 1f, 0.8f),
                new Color(1f, 0.165f, 0.52f),
                1.5f);
            card.Insert(0, plate);

            VisualElement eq = Root.Q("mini-eq");
            for (int index = 0; index < bars.Length; index++)
            {
                bars[index] = new VisualElement { pickingMode = PickingMode.Ignore };
                bars[index].AddToClassList("mini-bar");
                bars[index].AddToClassList("mini-bar-" + index);
                // Bars are created even without the eq container, so Tick's height writes always
                // have targets.
                eq?.Add(bars[index]);
            }

            Place(menu: true);
        }

        public bool Showing => IsVisible && Time.unscaledTime < shownUntil;

        /// <summary>
        /// Shows the mini-player for the song, or keeps it up longer if it is already showing.
        /// </summary>
        public void Show(string song, string from)
        {
            if (card == null)
            {
                return;
            }

            title.text = song.ToUpperInvariant();
            whereFrom.text = Loc.Upper(from);

            // A repeated Show only pushes the deadline out; the entrance replays only when the
            // card was not already showing.
            bool already = Showing;
            shownUntil = Time.unscaledTime + ShowSeconds;
            if (already)
            {
                return;
            }

            SetVisible(true);
            card.RemoveFromClassList("mini-shown");
            // The class is added back 16 ms later, so the card is styled once without it and a
            // transition tied to the class starts from the hidden state.
            card.schedule.Execute(() => card.AddToClassList("mini-shown")).StartingIn(16);
        }

        /// <summary>Runs every frame while the mini-player is up.</summary>
        public void Tick(AudioSource source, bool menu, bool hidden)
        {
            // Does nothing until Show has made the overlay visible.
            if (card == null || !IsVisible)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (hidden)
            {
                // Not playing at all: put it away outright, so the next Show starts from nothing.
                shownUntil = -10f;
                SetVisible(false);
                return;
            }

            if (menu != inMenu)
            {
                Place(menu);
            }

            // During the slide-out the progress and bars stop updating, and SlideSeconds after the
            // deadline the overlay hides.
            if (now > shownUntil)
            {
                // Time is up: slide away, then hide entirely.
                card.RemoveFromClassList("mini-shown");
                if (now > shownUntil + SlideSeconds)
                {
                    SetVisible(false);
                }

                return;
            }

            AudioClip audioClip = source != null ? source.clip : null;
            // Example: 30 s into a 120 s clip fills 25%; with no clip or a zero length, the fill
            // stays empty.
            fill.style.width = Length.Percent(audioClip != null && audioClip.length > 0f ? 100f * Mathf.Clamp01(source.time / audioClip.length) : 0f);
            Listen(source, Time.unscaledDeltaTime);
            for (int index = 0; index < bars.Length; index++)
            {
                // Heights from 0 to 1 map to 12% to 100%, so a silent bar keeps a stub.
                bars[index].style.height = Length.Percent(12f + (88f * heights[index]));
            }
        }

        /// <summary>
        /// In the menu the card is anchored by its top-right corner, in a match by its bottom-left;
        /// the other two sides are set to auto so they do not stretch it.
        /// </summary>
        private void Place(bool menu)
        {
            inMenu = menu;
            card.EnableInClassList("mini-menu", menu);
            card.style.left = menu ? new StyleLength(StyleKeyword.Auto) : MatchLeft;
            card.style.right = menu ? MenuRight : new StyleLength(StyleKeyword.Auto);
            card.style.top = menu ? MenuTop : new StyleLength(StyleKeyword.Auto);
            card.style.bottom = menu ? new StyleLength(StyleKeyword.Auto) : MatchBottom;
        }

        private void Listen(AudioSource source, float deltaTime)
        {
            if (source != null && source.isPlaying)
            {
                source.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
            }
            else
            {
                Array.Clear(spectrum, 0, spectrum.Length);
            }

            // Measure splits the spectrum into five log-spaced bands from 32 Hz to 16 kHz, about
            // 1.8 octaves each, reported in decibels.
            MusicVisualizer.Measure(spectrum, AudioSettings.outputSampleRate, heard);
            float peak = -100f;
            foreach (float value in heard)
            {
                peak = Mathf.Max(peak, value);
            }

            // The reference jumps to any new peak at once and otherwise sinks 5 dB a second, never
            // below -100.
            loudest = peak > loudest ? peak : Mathf.Max(-100f, loudest - (5f * deltaTime));

            for (int index = 0; index < heights.Length; index++)
            {
                float target = MusicVisualizer.Height(heard[index], loudest);
                // Easing is keyed to deltaTime, so the speed holds at any frame rate: at 60 fps a
                // rising bar closes about 39% of the gap per frame and a falling one about 12%.
                // With the reference at -20 dB, a -41 dB band sits at half range and reads 0.29.
                heights[index] = Mathf.Lerp(heights[index], target, 1f - Mathf.Exp((-deltaTime) * (target > heights[index] ? 30f : 8f)));
            }
        }
    }
}
