using System.Linq;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// Eases a shown fraction toward the reported one and, while no new figure arrives, lets it
    /// creep on toward an estimated ceiling, so a slow step never reads as frozen.
    /// </summary>
    public sealed class SmoothProgress
    {
        /// <summary>
        /// How fast the shown fraction closes on the governed one, in seconds, applied through
        /// <c>exp(-dt/CatchUp)</c> so the speed holds whatever the frame rate.
        /// </summary>
        const float CatchUp = 0.25f;
        /// <summary>
        /// Seconds of waiting over which the creep covers half of the gap from the reported figure
        /// to the ceiling: after 8 s the target lies halfway.
        /// </summary>
        const float Creep = 8f;
        /// <summary>How far into an estimated step the bar travels with no new figure to go on.</summary>
        const float Reach = 0.9f;
        /// <summary>
        /// With no next step known, the ceiling lies this share of the way from the reported figure
        /// to 1; from 0.5 that is 0.65, and after Reach, 0.635.
        /// </summary>
        const float Unknown = 0.3f;
        /// <summary>The highest the creep may carry the bar before the step reports more.</summary>
        const float Most = 0.97f;

        float reported, ceiling, waited;
        public float Shown { get; private set; }
        public bool Complete { get; private set; }
        /// <summary>How long the reported fraction has sat still, in seconds.</summary>
        public float Waited => waited;

        public void Reset()
        {
            Shown = reported = ceiling = waited = 0;
            Complete = false;
        }

        /// <summary>
        /// A new figure for this step, and the step after it if one is known. A rising figure
        /// restarts the wait; the ceiling the bar may creep toward is set from it.
        /// </summary>
        public void Report(float value, float? next = null)
        {
            value = Mathf.Clamp01(value);
            // A lower figure is ignored, so the bar never goes back, though the ceiling is still
            // worked out again below.
            if (value > reported)
            {
                reported = value;
                waited = 0;
            }
            // A next figure below the reported one is clamped up to it, so the ceiling never falls
            // under the reported figure.
            float knownCeiling = next.HasValue ? Mathf.Clamp(next.Value, reported, 1f) : reported + (1f - reported) * Unknown;
            ceiling = Mathf.Max(reported, Mathf.Min(Most, Mathf.Lerp(reported, knownCeiling, Reach)));
        }

        /// <summary>The step is done: nothing ahead of it, so the catch-up goes the whole way.</summary>
        public void Finish()
        {
            Complete = true;
            reported = ceiling = 1f;
        }

        /// <summary>
        /// Moves the shown figure toward <c>ceiling - (ceiling - reported)·Creep/(Creep+waited)</c>,
        /// a target that slows as the wait grows. The shown figure never goes back.
        /// </summary>
        public void Tick(float seconds)
        {
            // A zero or negative delta neither moves the bar nor adds to the wait.
            if (seconds <= 0f) return;
            waited += seconds;
            // At waited 0 the target is exactly the reported figure; it reaches the ceiling only
            // as waited grows without bound.
            float wanted = Mathf.Max(reported, ceiling - (ceiling - reported) * Creep / (Creep + waited));
            // A large caller delta still has a geometric travel; using Lerp directly would snap rather
            // than compressing every further change in the same curve.
            Shown = Mathf.Max(Shown, Shown + (wanted - Shown) * (1f - Mathf.Exp(-seconds / CatchUp)));
            // Once within 0.0001 of the target it snaps there, ending the endless geometric tail;
            // this is how Shown reaches exactly 1 after Finish.
            if (wanted - Shown < 0.0001f) Shown = Mathf.Max(Shown, wanted);
        }
    }

    /// <summary>
    /// A hairline that fills as the shown fraction moves, with a sheen sweeping along it while
    /// the step runs. The step's name, the wait in seconds and the percentage sit on one line above it.
    /// The element holds the <c>SmoothProgress</c> it ticks and reads <c>Shown</c> off.
    /// </summary>
    public sealed class ProgressMeter : VisualElement
    {
        const float SweepSeconds = 1.6f;

        readonly SmoothProgress progress = new SmoothProgress();
        public ProgressMeter()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("progress-meter");
            // The step where a line starts and the percentage where it ends, above the track.
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("progress-line");
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("progress-step");
            label.AddToClassList("f-b");
            readout = new Label { pickingMode = PickingMode.Ignore };
            readout.AddToClassList("progress-percent");
            line.Add(label);
            line.Add(readout);
            Add(line);
            step = label;
            var rail = new VisualElement { pickingMode = PickingMode.Ignore };
            rail.AddToClassList("progress-track");
            fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("progress-fill");
            sheen = new VisualElement { pickingMode = PickingMode.Ignore };
            sheen.AddToClassList("progress-sheen");
            fill.Add(sheen);
            rail.Add(fill);
            Add(rail);
            // Animate runs about every 16 ms, near 60 times a second, on the panel's scheduler.
            schedule.Execute(Animate).Every(16);
        }

        /// <summary>The fraction the bar currently shows.</summary>
        public float Shown => progress.Shown;
        /// <summary>Whether the wait is shown in seconds beside the step's name.</summary>
        public bool Seconds = true;

        readonly VisualElement fill, sheen;
        readonly Label step, readout;
        float last = -1f;
        string stepText = "";
        string shownStepText;
        float sweep;

        /// <summary>What the line beside the meter last showed, so it is reformatted only on the frame it changes.</summary>
        int shownPercent = -1, shownWait = -1;

        /// <summary>Starts a new step from zero under the given name.</summary>
        public void Begin(string what)
        {
            progress.Reset();
            stepText = what ?? "";
            // -1 makes the next Animate treat the time as fresh and rewrite the percentage and the
            // line.
            last = shownPercent = shownWait = -1;
            shownStepText = null;
            Animate();
        }

        /// <summary>
        /// Where the step stands, and the step after it if a figure for it is already estimated;
        /// a name given here replaces the step's name.
        /// </summary>
        public void Report(float value, string what = null, float? next = null)
        {
            progress.Report(value, next);
            if (what != null) stepText = what;
        }

        /// <summary>The step finished; the bar runs on to full.</summary>
        public void Finish() => progress.Finish();

        /// <summary>
        /// The whole percentage to print. Complete, it rounds up, so 99.6 reads 100; midway it rounds
        /// down, so the bar never quotes 100 before the step is done.
        /// </summary>
        public static int Percent(float shown, bool complete)
            => complete ? Mathf.CeilToInt(shown * 100f - 1e-3f) : Mathf.FloorToInt(shown * 100f + 1e-3f);

        void Animate()
        {
            // A hidden or detached meter must not keep the fraction moving or accumulate wait time.
            if (panel == null || !visible || worldBound.width <= 0f) { last = -1f; return; }
            float now = Time.unscaledTime;
            // The first frame after a gap moves nothing, and any frame counts at most 0.1 s, so a
            // stall does not leap the bar.
            float dt = last < 0f ? 0f : Mathf.Min(now - last, 0.1f);
            last = now;
            progress.Tick(dt);
            fill.style.width = Length.Percent(progress.Shown * 100f);
            // The sheen's position loops from 0 to 1 every 1.6 s and travels 70% of the fill's
            // width.
            sweep = progress.Complete ? 0f : (sweep + dt / SweepSeconds) % 1f;
            sheen.style.left = Length.Percent(sweep * 70f);
            sheen.style.display = progress.Complete ? DisplayStyle.None : DisplayStyle.Flex;
            int percent = Percent(progress.Shown, progress.Complete);
            if (percent != shownPercent) readout.text = Loc.F("{0}%", shownPercent = percent);
            int s = Mathf.FloorToInt(progress.Waited);
            // The wait is shown only from 3 whole seconds on, and never once the step is complete.
            int wait = Seconds && !progress.Complete && s >= 3 ? s : -1;
            // The step and the wait share one line, so either changing reformats it.
            if (wait == shownWait && (object)stepText == (object)shownStepText) return;
            shownWait = wait;
            shownStepText = stepText;
            step.text = wait >= 0 ? Loc.F("{0}  ·  {1} S", stepText, wait) : stepText;
        }
    }
}
