namespace Cyviro.Core
{
    // A drag launch and gear shift, judged by timing.
    //
    // The launch is judged by the gap between green and the first input. A
    // negative gap is a jump start. The shift is judged by the revs at the
    // moment of the shift, as a fraction of the rev limit.
    public static class DragTiming
    {
        public const double JumpPenalty = 1.0;

        public enum Launch { Jump, Perfect, Good, Late }

        public enum Shift { Early, Good, Perfect, Late }

        // reaction: seconds from green to the first throttle. Negative is a
        // jump start.
        public static Launch JudgeLaunch(double reaction)
        {
            // A reaction of exactly 0 is not a jump start and judges Perfect.
            if (reaction < 0)
            {
                return Launch.Jump;
            }
            // Each bound is exclusive, so 0.25 is Good and 0.50 is Late.
            if (reaction < 0.25)
            {
                return Launch.Perfect;
            }
            if (reaction < 0.50)
            {
                return Launch.Good;
            }
            return Launch.Late;
        }

        // revs: shift RPM as a fraction of the rev limit.
        public static Shift JudgeShift(double revs)
        {
            // Checked from the top down, so at or above 0.98 is Late even though it also passes
            // the Perfect bound.
            if (revs >= 0.98)
            {
                return Shift.Late;
            }
            if (revs >= 0.88)
            {
                return Shift.Perfect;
            }
            if (revs >= 0.78)
            {
                return Shift.Good;
            }
            return Shift.Early;
        }

        // The bonus push a launch earns. Jump and Late earn none.
        public static float Push(Launch launch)
        {
            // Jump earns nothing here. JumpPenalty is a separate value.
            switch (launch)
            {
                case Launch.Good: return 1.5f;
                case Launch.Perfect: return 3.0f;
                default: return 0.0f;
            }
        }

        // The bonus push a shift earns. Early and Late earn none.
        public static float Push(Shift shift)
        {
            switch (shift)
            {
                // A Perfect shift pays less than a Perfect launch, 2.2 against 3.0.
                case Shift.Perfect: return 2.2f;
                case Shift.Good: return 1.0f;
                default: return 0.0f;
            }
        }
    }
}
