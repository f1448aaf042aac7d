/*
 * Models tyre grip as a sine of an arctangent of slip; the constructor fits two shape constants,
 * Pull reads grip at a slip angle, and the static helpers give slip angles and the sideways grip
 * left over.
 */
using System;

namespace Cyviro.Core
{
    /// <summary>
    /// A tyre's grip curve, fitted to the slip angle of its peak and the grip left when sliding.
    /// </summary>
    public readonly struct Tyre
    {
        private readonly double b;
        private readonly double c;

        public Tyre(double peakSlipDegrees, double slideGrip)
        {
            double peak = Math.Max(0.5, peakSlipDegrees) * Math.PI / 180;
            slideGrip = Math.Clamp(slideGrip, 0.05, 0.99);
            // Grip at a 90° slip (π/2 radians) for a trial shape, with the scale set so the curve
            // peaks at the peak slip.
            double at(double shape) => Math.Sin(shape * Math.Atan(Math.Tan(Math.PI / (2 * shape)) / peak * Math.PI / 2));
            double low = 1, high = 2;
            // Bisection over shapes 1 to 2: grip past the peak falls as the shape grows, so too
            // much grip raises the lower bound.
            for (int i = 0; i < 40; i++)
            {
                double mid = (low + high) / 2;
                if (at(mid) > slideGrip) low = mid; else high = mid;
            }
            c = (low + high) / 2;
            b = Math.Tan(Math.PI / (2 * c)) / peak;
        }

        public double Pull(double slip) => Math.Sin(c * Math.Atan(b * slip));

        public static double SlipAngle(double sideways, double rolling) =>
            Math.Atan2(sideways, Math.Max(Math.Abs(rolling), 0.5));

        public static double Sideways(double hold, double lengthways, double least) =>
            Math.Max(least * hold, Math.Sqrt(Math.Max(0, hold * hold - lengthways * lengthways)));
    }
}
