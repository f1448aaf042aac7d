using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The engine and gearbox a car's sound follows: revs from the road speed through the gear
    /// engaged, the load the pedal puts on it, and the shifts it makes. It moves no car; the
    /// motor does that. For the drag race its shifts can be taken by hand.
    /// </summary>
    public sealed class Drivetrain : IManualGears
    {
        /// <summary>A gearbox's spread: how much of the top speed each gear runs to at the rev
        /// limit, how long a shift takes, and where it changes up and down by itself.</summary>
        public sealed class Gearbox
        {
            /// <summary>Share of the spread top speed each forward gear reaches at the limit, lowest first.</summary>
            public readonly float[] Tops;
            public readonly float ShiftSeconds;
            /// <summary>Shares of the rev limit at which it changes up, and back down: the down
            /// point lies under where a change up lands, so a box never hunts between two gears.</summary>
            public readonly float UpAt, DownAt;

            public Gearbox(float[] tops, float shiftSeconds, float upAt, float downAt)
            {
                Tops = tops;
                ShiftSeconds = shiftSeconds;
                UpAt = upAt;
                DownAt = downAt;
            }

            /// <summary>A tuner's six close gears and quick shifts, a muscle car's four long
            /// ones, an interceptor's five between them.</summary>
            public static Gearbox For(VehicleArchetype style) => style switch
            {
                VehicleArchetype.Muscle => new Gearbox(new[] { 0.34f, 0.56f, 0.78f, 1f }, 0.24f, 0.86f, 0.35f),
                VehicleArchetype.Interceptor => new Gearbox(new[] { 0.24f, 0.41f, 0.58f, 0.78f, 1f }, 0.18f, 0.9f, 0.4f),
                _ => new Gearbox(new[] { 0.19f, 0.32f, 0.46f, 0.61f, 0.79f, 1f }, 0.12f, 0.93f, 0.45f),
            };
        }

        // How fast the revs follow what the gear asks, per second: free revs (lobby, air,
        // burnout) chase faster than a loaded engine.
        const float Follow = 9f, FreeFollow = 14f;
        // How quickly the load follows the pedal, per second.
        const float LoadFollow = 6f;

        readonly Gearbox box;
        float shiftLeft;
        // A shift asked by hand goes in on the next step, so the sound hears it.
        bool upAsked;

        public float IdleRpm { get; }
        public float RedlineRpm { get; }
        public float Rpm { get; private set; }
        /// <summary>How hard the engine works, 0 to 1: the pedal, cut while a shift goes in.</summary>
        public float Load { get; private set; }
        /// <summary>-1 in reverse, otherwise the forward gear from 1.</summary>
        public int Gear { get; private set; } = 1;
        /// <summary>Out of gear: before the start, while the engine only revs.</summary>
        public bool Neutral { get; private set; }
        /// <summary>This step's shift: 1 up, -1 down, 0 none.</summary>
        public int Shifted { get; private set; }
        /// <summary>This step changed down with a blip of the throttle.</summary>
        public bool Blipped { get; private set; }

        /// <summary>Shifts up only when asked; changing down stays automatic.</summary>
        public bool Manual { get; set; }
        /// <summary>The revs as a share of the rev limit.</summary>
        public float Revs => RedlineRpm > 0f ? Rpm / RedlineRpm : 0f;
        public int Gears => box.Tops.Length;
        public bool Shifting => shiftLeft > 0f;

        public Drivetrain(Gearbox gearbox, float idleRpm, float redlineRpm)
        {
            box = gearbox;
            IdleRpm = idleRpm;
            RedlineRpm = Mathf.Max(redlineRpm, idleRpm + 1f);
            Rpm = idleRpm;
        }

        public void ShiftUp()
        {
            if (Gear < 1 || Gear >= Gears || Shifting) return;
            upAsked = true;
        }

        /// <param name="speed">Road speed along the car, m/s; negative in reverse.</param>
        /// <param name="topSpeed">The speed the top gear reaches at the rev limit.</param>
        /// <param name="burnout">A held burnout's charge, 0 to 1: the wheels spin up the revs.</param>
        /// <param name="lobby">Before the start: out of gear, revving with the pedal.</param>
        public void Step(float dt, float speed, float throttle, float topSpeed, bool grounded, float burnout, bool lobby)
        {
            Shifted = 0;
            Blipped = false;
            bool asked = upAsked;
            upAsked = false;
            float pedal = Mathf.Clamp01(Mathf.Abs(throttle));
            Neutral = lobby;
            if (shiftLeft > 0f) shiftLeft -= dt;

            float target;
            float follow = Follow;
            if (lobby)
            {
                Gear = 1;
                target = Free(pedal);
                follow = FreeFollow;
            }
            else
            {
                if (speed < -0.5f) Gear = -1;
                else if (Gear < 0 && speed > 0.5f) Gear = 1;
                float wheel = Wheel(Mathf.Abs(speed), topSpeed, Gear < 0 ? 1 : Gear);
                if (asked && Gear > 0 && Gear < Gears) Change(1, false);
                else if (Gear > 0 && !Shifting)
                {
                    // Up at the shift point under power, unless shifts are taken by hand; down
                    // whenever the revs sag below the box's floor, with a blip when the pedal is
                    // off.
                    if (!Manual && Gear < Gears && wheel > RedlineRpm * box.UpAt && throttle > 0.05f)
                        Change(1, false);
                    else if (Gear > 1 && wheel < RedlineRpm * box.DownAt)
                        Change(-1, pedal < 0.5f);
                }
                wheel = Wheel(Mathf.Abs(speed), topSpeed, Gear < 0 ? 1 : Gear);
                target = wheel;
                // In the air or spinning up a burnout the wheels let the engine rev freely.
                if (!grounded || burnout > 0f)
                {
                    target = Mathf.Max(wheel, Free(Mathf.Max(pedal, burnout)));
                    follow = FreeFollow;
                }
            }

            // Held at the limiter: a box shifted by hand sits on it until it is told.
            target = Mathf.Clamp(target, IdleRpm, RedlineRpm);
            Rpm = Mathf.Lerp(Rpm, target, 1f - Mathf.Exp(-follow * dt));
            Load = Mathf.MoveTowards(Load, Shifting ? 0f : pedal, LoadFollow * dt);
        }

        // The revs the wheels turn the engine at in a gear.
        float Wheel(float speed, float topSpeed, int gear)
        {
            float reach = Mathf.Max(0.1f, topSpeed * box.Tops[Mathf.Clamp(gear, 1, Gears) - 1]);
            return Mathf.Max(IdleRpm, RedlineRpm * speed / reach);
        }

        // An engine revved out of gear: the pedal's share of the way from idle, short of the limit.
        float Free(float pedal) => Mathf.Lerp(IdleRpm, RedlineRpm * 0.92f, pedal);

        void Change(int step, bool blip)
        {
            Gear += step;
            Shifted = step;
            Blipped = blip;
            shiftLeft = box.ShiftSeconds;
        }
    }
}
