using System;

namespace Cyviro.Core
{
    // Drift points. While the car slides at enough angle and speed, points
    // build up in a chain. Once the slide has been over for longer than the
    // grace, the chain is banked. Losing the chain drops what was built up.
    //
    // The chain also runs a multiplier. It grows with the time spent in the
    // chain, one step per StepSeconds, up to MaxMultiplier.
    public sealed class DriftScore
    {
        /// <summary>
        /// The slide must reach both this angle in degrees and this speed before Rate scores
        /// anything.
        /// </summary>
        public const double MinAngle = 12.0;
        public const double MinSpeed = 8.0;
        /// <summary>
        /// Seconds out of the slide before the chain banks. Drifting again inside it resets the
        /// count and keeps the chain.
        /// </summary>
        public const double Grace = 1.2;
        public const double StepSeconds = 2.0;
        public const int MaxMultiplier = 5;

        // Medal thresholds, in points per metre of the run.
        public const double Bronze = 4.0;
        public const double Silver = 8.0;
        public const double Gold = 13.0;

        /// <summary>
        /// Counts only drifting time, so the multiplier does not grow during the grace.
        /// </summary>
        private double chainSeconds;
        private double outFor;

        public double Total      { get; private set; }
        public double Chain      { get; private set; }
        public double BestChain  { get; private set; }
        public bool Drifting     { get; private set; }

        // One step per two seconds of chain, from 1x up.
        public int Multiplier
        {
            // 1e-6 steps over the edge, so a float chain reading 2.0 holds 2x.
            get { return Math.Min(MaxMultiplier, 1 + (int)(chainSeconds / StepSeconds + 1e-6)); }
        }

        public bool InChain      { get { return Chain > 0.0; } }

        // Points per second at this angle and speed. The angle counts up to 50
        // degrees. Below the minimum angle or speed, or past 100 degrees,
        // nothing is scored.
        public static double Rate(double angle, double speed)
        {
            if (angle < MinAngle || speed < MinSpeed || angle > 100.0)
            {
                return 0.0;
            }
            // For example, 30 degrees at speed 20 gives 10 * 20 * 30 / 30 = 200 points per second.
            // At 60 degrees the rate is the same as at 50.
            return 10.0 * speed * Math.Min(angle, 50.0) / 30.0;
        }

        // Run for one tick. Returns points banked this tick, or 0. A chain that
        // has been out of the drift for the grace is banked.
        public double Tick(double seconds, double angle, double speed)
        {
            double rate = Rate(angle, speed);
            Drifting = rate > 0.0;

            if (Drifting)
            {
                Chain += rate * seconds;
                chainSeconds += seconds;
                outFor = 0.0;
                return 0.0;
            }

            // With no chain open, time out of a slide is not counted toward the grace.
            if (!InChain)
            {
                return 0.0;
            }

            outFor += seconds;
            if (outFor >= Grace)
            {
                return Bank();
            }

            return 0.0;
        }

        // Count the chain, with its multiplier, into the total and close it off.
        public double Bank()
        {
            // The multiplier is read before chainSeconds is cleared below. A 5 second chain banks
            // at 1 + 2 = 3x.
            double banked = Chain * Multiplier;
            Total += banked;
            if (banked > BestChain)
            {
                BestChain = banked;
            }
            Chain = 0.0;
            chainSeconds = 0.0;
            outFor = 0.0;
            return banked;
        }

        // A spin or a wall spills the chain. The multiplier drops with it.
        // Returns what was lost.
        public double Lose()
        {
            // This is worked out like Bank but never added to Total or BestChain.
            double lost = Chain * Multiplier;
            Chain = 0.0;
            chainSeconds = 0.0;
            outFor = 0.0;
            return lost;
        }

        // A medal for a run, 0 to 3, from its points per metre.
        public static int Medal(double score, double metres)
        {
            // Gold is checked first, so a run that meets several thresholds gets the highest
            // medal.
            if (score >= Gold * metres)
            {
                return 3;
            }
            if (score >= Silver * metres)
            {
                return 2;
            }
            if (score >= Bronze * metres)
            {
                return 1;
            }
            return 0;
        }
    }
}
