using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    public static class FramePacing
    {
        public enum Choice { Max, Steady, Auto }

        const double Settle = 2.0;
        const double MaxRefresh = 75.0;
        const string HeldRecord = "Cyviro.AutoHeld";

        /// <summary>
        /// chosen stays -1 until first read, so the stored preference is looked up once; every is
        /// the refresh divisor in force, 1 meaning every refresh.
        /// </summary>
        static int chosen = -1, every = 1;
        static bool read, fixedPixels, timed, heldBefore;
        static double refresh, playFrom;
        static Choice? forced;
        static FrameGovernor governor;
        static GameObject pacer;

        public static float PixelShare { get; private set; } = 1f;

        public static Choice Chosen
        {
            get
            {
                if (forced != null) return forced.Value;
                if (chosen < 0)
                {
                    int kept = Preferences.Number("Cyviro.FrameRate", (int)Choice.Auto);
                    // Only a stored Steady or Max survives; any other number, including an unknown
                    // one, reads as Auto.
                    chosen = kept == (int)Choice.Steady || kept == (int)Choice.Max ? kept : (int)Choice.Auto;
                }
                return (Choice)chosen;
            }
            set
            {
                // Setting a choice ends any -framerate override for the rest of the run.
                forced = null;
                chosen = (int)value;
                // A deliberate choice clears any record of an earlier automatic hold.
                Preferences.Keep(HeldRecord, 0);
                Preferences.Set("Cyviro.FrameRate", chosen);
                Apply();
            }
        }

        // -framerate named the run, so there is nothing to keep for it to set.
        public static bool Forced => forced != null;

        // The refresh divisor that brings a fast display close to 60 frames a second.
        static int Divider =>
            refresh <= MaxRefresh ? 1 : Mathf.Clamp(Mathf.RoundToInt((float)(refresh / 60.0)), 1, 4);

        /// <summary>
        /// The refresh rounded to whole hertz, which is what the held record is matched against, so
        /// 143.9 and 144.1 count as the same display.
        /// </summary>
        static int Hz => Mathf.RoundToInt((float)refresh);

        // A macOS player outside a window is paced by a frame rate target rather than vSync.
        static bool Timed => Application.platform == RuntimePlatform.OSXPlayer && !Application.isBatchMode
            && Screen.fullScreenMode != FullScreenMode.Windowed;

        // Whether the pacing set here is still the one in force.
        static bool Ours => QualitySettings.vSyncCount == (timed ? 0 : every) && (!timed || Application.targetFrameRate == Rate);

        // The whole frame rate the pacing aims at.
        public static int Rate => Mathf.RoundToInt((float)(refresh / every));

        // The chosen mode and the divider together, as one number.
        public static int Shown => (int)Chosen * 8 + every;

        /// <summary>
        /// Runs once after the first scene loads, and again whenever the refresh or the chosen mode
        /// changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Apply()
        {
            if (!read)
            {
                read = true;
                LaunchOptions options = LaunchOptions.Current;
                if (options.Says("-framerate", "auto")) forced = Choice.Auto;
                else if (options.Says("-framerate", "60")) forced = Choice.Steady;
                else if (options.Says("-framerate", "max")) forced = Choice.Max;
                fixedPixels = options.Says("-dynres", "off");
            }
            // Example: a 144 Hz display gives a Divider of round(2.4) = 2, aiming at 72 fps; a 240
            // Hz one gives 4, aiming at 60.
            refresh = Screen.currentResolution.refreshRateRatio.value;
            Choice choice = Chosen;
            // Auto only has a slower rate to fall to when the display is above 75 Hz.
            bool over = choice == Choice.Auto && refresh > MaxRefresh;
            // An auto run that once fell to holding on this refresh starts held.
            heldBefore = over && !forced.HasValue && Preferences.Number(HeldRecord, 0) == Hz;
            // Max and -dynres off leave the resolution fixed; a run that starts held has no faster
            // rate left to hold.
            governor = new FrameGovernor(choice != Choice.Max && !fixedPixels, over && !heldBefore, Preferences.Number("Cyviro.PixelLevel", 0));
            // The first moments of a run are not judged.
            governor.Rest(Time.realtimeSinceStartupAsDouble + Settle);
            PixelShare = (float)governor.Share;
            // Max, and Auto that is not held, take every refresh.
            every = choice == Choice.Steady || heldBefore ? Divider : 1;
            Pace();
            // The pacer is made once; the editor and batch runs are paced but never watched frame
            // by frame.
            if (pacer != null || Application.isEditor || Application.isBatchMode) return;
            pacer = new GameObject("Frame pacing") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(pacer);
            pacer.AddComponent<Pacer>();
        }

        // vSync paces the run unless a frame rate target takes over; a target that
        // was set before is cleared once it is no longer wanted.
        static void Pace()
        {
            // The old value decides whether a target set earlier has to be cleared back to -1.
            bool wasTimed = timed;
            timed = Timed;
            QualitySettings.vSyncCount = timed ? 0 : every;
            // Leaving targetFrameRate alone when it was never set keeps from overwriting a target
            // set elsewhere.
            if (timed || wasTimed) Application.targetFrameRate = timed ? Rate : -1;
        }

        static void Try(double now)
        {
            // Auto holds a divider while the run is being slow and goes back to the
            // whole rate the moment it is not.
            if (Chosen != Choice.Auto) return;
            // A divider is held unless the governor can hold the whole rate and is not resting.
            int next = governor.CanHold && !governor.Resting(now) ? 1 : Divider;
            if (next == every) return;
            every = next;
            Pace();
        }

        // A one-line summary of the pacing for diagnostics.
        public static string Report()
        {
            if (governor == null) return "not paced";
            System.Text.StringBuilder seconds = new System.Text.StringBuilder();
            for (int i = 0; i < FrameGovernor.Shares.Length; i++)
                seconds.Append(i == 0 ? "" : ", ").Append($"{FrameGovernor.Shares[i]:0.00} {governor.SecondsAt[i]:0.0} s");
            // Guards the division on a run with no judged frames yet.
            double missed = governor.Frames > 0 ? 100.0 * governor.Misses / governor.Frames : 0;
            string held = governor.Held
                ? $"; auto held 60 {governor.HeldAt - playFrom:0.0} s into play"
                : heldBefore ? "; auto at 60 from the start, as an earlier run fell to it"
                : Chosen == Choice.Auto ? "; auto kept every refresh" : "";
            return $"{Chosen.ToString().ToLowerInvariant()}{(fixedPixels ? " (pixels fixed)" : "")}, {refresh:0} Hz display at {Rate} fps{(timed ? " by the frame rate, vSync off" : "")}; " +
                $"{governor.Misses} of {governor.Frames} frames judged missed ({missed:0.0}%); {governor.Changes} pixel level changes, " +
                $"seconds at each share: {seconds}{held}.";
        }

        sealed class Pacer : MonoBehaviour
        {
            /// <summary>
            /// last starts at zero, so the first dt is the whole time since startup.
            /// </summary>
            double nextLook, last;

            void Update()
            {
                double now = Time.realtimeSinceStartupAsDouble;
                double dt = now - last;
                last = now;
                if (now >= nextLook)
                {
                    // Dragging the window between displays changes the refresh, at
                    // which point the rates have to be worked out again.
                    nextLook = now + 1.0;
                    // Apply replaces the governor, so its judgement starts over for the new
                    // display.
                    if (Screen.currentResolution.refreshRateRatio.value != refresh) Apply();
                    // Entering or leaving a window changes how the pace is kept.
                    else if (Timed != timed) { Pace(); governor.Rest(now + Settle); }
                }
                // Something else has taken over vSync or the frame rate target, so
                // the governor stands aside.
                if (!Ours)
                {
                    // Full resolution while the pacing is someone else's, so no scaling is kept on
                    // a rate this code did not set.
                    PixelShare = 1f;
                    return;
                }
                // Loading and background frames are not the running's.
                if (LoadingScreen.Up || (!Application.isFocused && PrototypeBenchmark.Seconds <= 0f))
                {
                    governor.Rest(now + Settle);
                    // Time into play, for the report, is counted from the last frame the loading
                    // screen showed.
                    if (LoadingScreen.Up) playFrom = now;
                }
                // Taken before the frame is judged, so Follow sees whether this frame is the one
                // that began the hold.
                bool held = governor.Held;
                // The frame budget is every / refresh seconds, 1/72 s on a 144 Hz display held at
                // 2.
                if (governor.Frame(now, dt, every / refresh)) Follow(now, held);
                Try(now);
            }

            static void Follow(double now, bool held)
            {
                PixelShare = (float)governor.Share;
                // The pixel level carries into the next run, so a player whose
                // machine needs a lower one does not pay the ramp on every launch.
                if (Rate <= MaxRefresh) Preferences.Keep("Cyviro.PixelLevel", governor.Level);
                // Only the frame on which the hold begins goes on; once held, nothing more is done
                // here.
                if (held || !governor.Held) return;
                every = Divider;
                Pace();
                // A short rest lets the new pace settle before frames are judged against it.
                governor.Rest(now + 1.0);
                // What this run found out is remembered, so the next launch starts
                // held; a -framerate launch is the player's own word and remembers nothing.
                if (forced == null) Preferences.Set(HeldRecord, Hz);
                Debug.Log($"[Cyviro] Frame rate: auto holds {Rate} fps; the {refresh:0} Hz display's every refresh was out of reach.");
            }
        }
    }
}
