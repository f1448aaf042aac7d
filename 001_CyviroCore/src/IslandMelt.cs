using System;
using System.Collections.Generic;

namespace Cyviro.Core {
    /// <summary>The Island's melt, in rings. Each pulse cuts the safe radius
    /// and announces it four seconds early; between pulses nothing moves. The
    /// host fires the pulses; this class only answers how wide, when and since
    /// when - none of it depends on which clients are alive.
    /// MP: Deterministic</summary>
    public sealed class IslandMelt {
        /// <summary>The warning runs this long before each cut.</summary>
        public const double Warn = 4;
        /// <summary>Length of the cut itself.</summary>
        public const double Wave = 2;
        /// <summary>Each cut takes this fraction of the radius, at least
        /// <see cref="MinStep"/>.</summary>
        public const double Shrink = 0.22;
        public const double MinStep = 4;
        /// <summary>A ring smaller than this closes to nothing.</summary>
        public const double Last = 6;
        public const double LongestPeriod = 16;
        public const double LongestGrace = 20;

        public double Start { get; }
        public int Pulses => radii.Count - 1;
        /// <summary>When the last cut has finished.</summary>
        public double Gone => MeltAt(Pulses - 1) + Wave;

        private readonly double first, period;
        private readonly List<double> radii = new List<double>();

        public IslandMelt(double start, double duration) {
            if (!MatchRules.IsFinite(start) || start <= 0 || !MatchRules.IsFinite(duration) || duration <= 0)
                throw new ArgumentOutOfRangeException(nameof(start));
            Start = start;
            // Grace is 11% of the match, capped at 20 s: a 120 s match waits 13.2 s, then warns 4
            // s, so the first cut starts at 17.2 s.
            double grace = Math.Min(LongestGrace, duration * 0.11);
            first = grace + Warn;
            radii.Add(start);
            // Each cut removes 22% or at least 4: from 40 the rings are 31.2, 24.3, 18.9, 14.8,
            // 10.8, 6.8, then 2.8 falls below Last and closes to 0.
            for (double r = start; r > 0;) {
                r -= Math.Max(MinStep, r * Shrink);
                if (r < Last) r = 0;
                radii.Add(r);
            }
            // Period spreads the cuts over 95% of the match but stays between 8 s (a cut, its
            // warning and another cut) and 16 s. With one pulse the period is never used beyond
            // pulse 0.
            period = Pulses > 1
                ? Math.Min(LongestPeriod, Math.Max(2 * Wave + Warn - 2, (duration * 0.95 - first - Wave) / (Pulses - 1)))
                : LongestPeriod;
        }

        /// <summary>
        /// Out-of-range pulse counts are clamped, so before the first cut it is Start and after the
        /// last it is 0.
        /// </summary>
        public double RadiusAfter(int pulses) => radii[Math.Max(0, Math.Min(Pulses, pulses))];
        public double MeltAt(int pulse) => first + pulse * period;

        /// <summary>The radius at any moment of a match: closed in, then held.
        /// Eased in, because a circle that draws itself visibly starts somewhere.</summary>
        public double RadiusAt(double time) {
            int pulse = PulseAt(time);
            if (pulse < 0) return Start;
            double t = (time - MeltAt(pulse)) / Wave;
            if (t >= 1) return RadiusAfter(pulse + 1);
            // Quadratic ease: the ring moves slowly at the start of the cut and fastest at its
            // end.
            return RadiusAfter(pulse) + (RadiusAfter(pulse + 1) - RadiusAfter(pulse)) * t * t;
        }

        /// <summary>During a warning or a cut: the radius being cut to, the
        /// radius being cut from, and the fraction of the warning played,
        /// 0 when it starts and 1 at the cut. Zeros otherwise.</summary>
        public (double to, double from, double t) WarningAt(double time) {
            for (int pulse = 0; pulse < Pulses; pulse++) {
                double at = MeltAt(pulse);
                // Pulses are in time order, so once time is before a warning the later ones cannot
                // match.
                if (time < at - Warn) break;
                if (time < at + Wave)
                    return (RadiusAfter(pulse + 1), RadiusAfter(pulse), Math.Min(1, (time - (at - Warn)) / Warn));
            }
            return (0, 0, 0);
        }

        private int PulseAt(double time) {
            if (time < first) return -1;
            // Clamped to the last pulse so RadiusAt holds the final radius instead of indexing
            // past the list.
            return (int)Math.Min(Pulses - 1, Math.Floor((time - first) / period));
        }
    }
}
