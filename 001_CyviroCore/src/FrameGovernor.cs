using System;

namespace Cyviro.Core
{
    /// <summary>
    /// Chooses the renderer's share of the rendered space from frame timing alone.
    /// Each bucket of frames is judged: too many late frames step down (two stages when many are late), a long enough calm spell steps back up one stage, and an optional one-time hold drops to the settled stage when frames are badly late.
    /// Nothing here touches the screen, a clock, or a GPU - the renderer only reports the timings it measured, acts on what is asked, and reports back.
    /// </summary>
    public sealed class FrameGovernor
    {
        /// <summary>The covered share at each stage, most to least demanding.</summary>
        public static readonly double[] Shares = { 1.0, 0.85, 0.72, 0.61, 0.52 };

        /// <summary>A frame longer than this many times the target is a miss.</summary>
        private const double Late = 1.35;

        /// <summary>An interval longer than this many seconds is a stall, not a frame: the governor rests instead of judging it.</summary>
        private const double Long = 0.25;

        /// <summary>
        /// Seconds the governor rests after a stall before it judges again.
        /// </summary>
        private const double Settle = 2;

        /// <summary>A bucket is judged after at least this many seconds.</summary>
        private const double Bucket = 1;

        /// <summary>
        /// A bucket miss share above this holds the level, or steps down two stages.
        /// </summary>
        private const double Many = 0.25;

        /// <summary>
        /// A bucket miss share above this steps the level down.
        /// </summary>
        private const double Some = 0.05;

        /// <summary>A bucket is judged after at least this many frames.</summary>
        private const int Enough = 20;

        /// <summary>The shortest calm spell before a step up.</summary>
        private const double FirstWait = 4;

        /// <summary>The longest calm spell a step up ever waits.</summary>
        private const double LongestWait = 32;

        /// <summary>A frame this many times the target counts toward a collapse; <see cref="CollapseRun"/> in a row trigger the hold.</summary>
        private const double Collapse = 4;

        /// <summary>
        /// Consecutive collapse frames needed to fire the hold.
        /// </summary>
        private const int CollapseRun = 4;

        private readonly bool scaling;

        /// <summary>
        /// Stage the hold drops to; forced to 0 without scaling so Level always stays 0.
        /// </summary>
        private readonly int settled;

        /// <summary>Whether the hold may still fire.</summary>
        private bool canHold;
        private int bucketFrames, bucketMisses, collapsing;
        private double restUntil = double.NegativeInfinity;

        /// <summary>When the current bucket started.</summary>
        private double bucketFrom = double.NaN;

        /// <summary>When a miss or a change was last seen, so a raise waits out a real calm spell.</summary>
        private double calmFrom = double.NaN;

        /// <summary>When the level last rose, to see whether the raise had to be taken back.</summary>
        private double raisedAt = double.NaN;

        /// <summary>The present calm wait: doubled up to <see cref="LongestWait"/> when a raise is taken back soon, halved down to <see cref="FirstWait"/> when one holds.</summary>
        private double wait = FirstWait;

        /// <summary>When the hold fired; NaN until it has.</summary>
        public double HeldAt { get; private set; } = double.NaN;

        /// <summary>Seconds this run spent at each stage.</summary>
        public readonly double[] SecondsAt = new double[Shares.Length];

        public FrameGovernor(bool scaling, bool canHold, int settled = 0)
        {
            this.scaling = scaling;
            this.canHold = canHold;
            // An out-of-range settled stage is clamped into Shares.
            this.settled = scaling ? Math.Max(0, Math.Min(Shares.Length - 1, settled)) : 0;
            // Without a hold the run starts at the settled stage; with one it starts at full share
            // and drops only when the hold fires.
            Level = canHold ? 0 : this.settled;
        }

        /// <summary>The present stage: 0 is <see cref="Shares"/>[0], and without a scaling renderer it stays there.</summary>
        public int Level { get; private set; }

        /// <summary>The share of the rendered space to cover, this run.</summary>
        public double Share => Shares[Level];

        /// <summary>Whether the hold has fired.</summary>
        public bool Held { get; private set; }

        /// <summary>Whether the hold could still fire.</summary>
        public bool CanHold => canHold;

        /// <summary>Whether frames are being ignored at this time.</summary>
        public bool Resting(double now) => now < restUntil;

        /// <summary>Judged frames so far, and those whose interval was longer than the target allowed.</summary>
        public int Frames { get; private set; }

        public int Misses { get; private set; }

        /// <summary>How many times the governor changed the level, in either direction.</summary>
        public int Changes { get; private set; }

        /// <summary>Ignores frames until 'until' and starts the judging afresh.</summary>
        public void Rest(double until)
        {
            // Rest only ever extends the resting window, never shortens it.
            if (until > restUntil) restUntil = until;
            bucketFrames = bucketMisses = collapsing = 0;
            bucketFrom = calmFrom = double.NaN;
        }

        /// <summary>Reports one frame's interval and target in seconds; returns true when the caller should apply the level anew.</summary>
        public bool Frame(double now, double interval, double target)
        {
            // The stall check comes before the rest check, so a stall during rest extends the
            // rest.
            if (interval > Long)
            {
                // A stall: rest rather than judge it.
                Rest(now + Settle);
                return false;
            }
            if (now < restUntil) return false;
            // A new bucket or calm spell starts where this frame started.
            if (double.IsNaN(bucketFrom)) bucketFrom = now - interval;
            // Backdating by the interval counts this frame's own time in the bucket and in the
            // calm spell.
            if (double.IsNaN(calmFrom)) calmFrom = now - interval;
            Frames++;
            SecondsAt[Level] += interval;
            ++bucketFrames;
            if (interval > Late * target) { ++Misses; ++bucketMisses; }
            // Frames far over the target several times in a row hold at once.
            collapsing = canHold && interval > Collapse * target ? collapsing + 1 : 0;
            if (collapsing >= CollapseRun)
            {
                bucketFrames = bucketMisses = 0;
                bucketFrom = now;
                return Hold(now);
            }
            // A bucket needs both one second and twenty frames, so a low frame rate waits longer
            // and a high one still spans a full second.
            if (now - bucketFrom < Bucket || bucketFrames < Enough) return false;
            var missed = (double)bucketMisses / bucketFrames;
            bucketFrames = bucketMisses = 0;
            bucketFrom = now;
            // Worked number: 6 misses out of 40 frames is 0.15, above Some and below Many, so the
            // level steps down one.
            return Judge(now, missed);
        }

        private bool Judge(double now, double missed)
        {
            // Many late frames: hold if it still can.
            if (canHold && missed > Many) return Hold(now);
            if (missed > Some)
            {
                calmFrom = now;
                // A raise that had to be taken back: its wait was too short.
                if (!double.IsNaN(raisedAt) && now - raisedAt < wait) wait = Math.Min(LongestWait, wait * 2);
                raisedAt = double.NaN;
                // Step down, two stages when many frames were late.
                if (scaling && Level < Shares.Length - 1) return Move(missed > Many ? Math.Min(2, Shares.Length - 1 - Level) : 1);
                // At the last stage, the hold is what is left.
                return canHold && Hold(now);
            }
            // A raise that held: the wait may be shorter next time.
            if (!double.IsNaN(raisedAt) && now - raisedAt >= wait) { wait = Math.Max(FirstWait, wait / 2); raisedAt = double.NaN; }
            // Any late frame, already at the top stage, or not calm long enough: no raise.
            if (missed > 0 || Level == 0 || now - calmFrom < wait)
            {
                // Late frames below Some block raises and restart the calm spell, but they do not
                // step down.
                if (missed > 0) calmFrom = now;
                return false;
            }
            // Each raise restarts the calm spell, so climbing several stages needs a full wait per
            // stage.
            calmFrom = raisedAt = now;
            return Move(-1);
        }

        private bool Move(int by)
        {
            Level += by;
            ++Changes;
            return true;
        }

        /// <summary>The hold drops to the settled stage, once.</summary>
        private bool Hold(double now)
        {
            Held = true;
            canHold = false;
            HeldAt = now;
            // Changes is counted only when the hold actually moves the level, but the caller is
            // still told to reapply.
            if (Level != settled) ++Changes;
            Level = settled;
            calmFrom = now;
            raisedAt = double.NaN;
            // The wait goes back to FirstWait, forgetting earlier back-offs after the hold.
            wait = FirstWait;
            return true;
        }
    }
}
