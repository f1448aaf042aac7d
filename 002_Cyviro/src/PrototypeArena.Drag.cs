using System.Linq;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The drag race: cars held on the line through the countdown, the local car's launch and shifts judged by
    /// <see cref="DragTiming"/>, each good one paid as a push, and the figures the results show.
    /// </summary>
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        bool dragging;
        int dragGear;
        float dragRevs;

        /// <summary>The local car's best speed in the drag, m/s.</summary>
        public float DragTopSpeed { get; private set; }
        /// <summary>Shifts the local car made, and how many of them were on the light.</summary>
        public int DragShifts { get; private set; }
        public int DragPerfectShifts { get; private set; }

        void SetUpDrag()
        {
            dragging = Racing != null && Session.Rules.Mode == GameMode.Drag;
            DragReaction = float.NaN;
            DragTopSpeed = 0f;
            DragShifts = DragPerfectShifts = 0;
            gears = null;
            if (dragging) Session.Know(JumpedEffect);
        }

        /// <summary>Held on the line: through the countdown, and for the penalty after a jumped start.</summary>
        bool DragWaiting(VehicleActor car) =>
            dragging && (Session.Phase == MatchPhase.Countdown
                || Session.ActiveEffects(car.ParticipantId).Any(e => e.Definition == JumpedEffect));

        void TickDrag()
        {
            if (!dragging || LocalParticipant >= vehicles.Count) return;
            VehicleActor car = vehicles[LocalParticipant];
            if (car.Remote) return;
            VehicleMotor motor = car.Motor;
            // The gearbox is the car's own; a player shifts it by hand for the drag (HumanDriver).
            if (gears == null && car.TryGetComponent(out IManualGears box) && car.TryGetComponent(out HumanDriver _))
            {
                gears = box;
                gears.Manual = true;
                dragGear = gears.Gear;
            }
            // Green is the start of play: before it the countdown left is counted back, so an early throttle
            // is a negative reaction. The throttle held is read, as the commands stay zero through the
            // countdown; under about 0.14 of travel is stick drift, as the driver counts input.
            double now = Session.InPlay ? Session.Elapsed : -Session.CountdownRemaining;
            if (float.IsNaN(DragReaction) && motor.HeldThrottle > 0.14f)
            {
                DragReaction = (float)now;
                Launched(car, DragTiming.JudgeLaunch(now));
            }
            if (!Session.InPlay) return;
            DragTopSpeed = Mathf.Max(DragTopSpeed, motor.Speed);
            if (gears == null) return;
            if (gears.Gear > dragGear)
            {
                // Judged on the revs the step before the shift, since they fall as the gear goes in.
                DragTiming.Shift shift = DragTiming.JudgeShift(dragRevs);
                DragShifts++;
                if (shift == DragTiming.Shift.Perfect) DragPerfectShifts++;
                Push(motor, DragTiming.Push(shift));
                if (shift == DragTiming.Shift.Perfect)
                    GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("PERFECT SHIFT"), ShiftGreen, false, Loc.F("GEAR {0}", gears.Gear));
            }
            dragGear = gears.Gear;
            dragRevs = gears.Revs;
        }

        /// <summary>The launch's verdict: a jump is held on the line for the penalty, a quick one pushed away.</summary>
        void Launched(VehicleActor car, DragTiming.Launch launch)
        {
            PrototypeHud hud = GetComponent<PrototypeHud>();
            if (launch == DragTiming.Launch.Jump)
            {
                Session.ApplyEffect(car.ParticipantId, JumpedEffect);
                hud?.ShowCallout(Loc.T("JUMPED START"), OutColour, true, Loc.F("HELD {0:0.0} S", DragTiming.JumpPenalty));
                return;
            }
            Push(car.Motor, DragTiming.Push(launch));
            if (launch == DragTiming.Launch.Perfect)
                hud?.ShowCallout(Loc.T("PERFECT LAUNCH"), ShiftGreen, false, Loc.F("{0:0.000} S", DragReaction));
        }

        /// <summary>A bonus push along the car's heading, m/s: speed only, so unlike a knock it sets no slide.</summary>
        static void Push(VehicleMotor motor, float push)
        {
            if (push > 0f) motor.Body.AddForce(motor.Body.rotation * Vector3.forward * push, ForceMode.VelocityChange);
        }
    }
}
