using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A ball-chasing driver, which drives the car it is given through the car's own
    /// commands and nothing else. Whose ball, which goal, when to hit:
    /// <see cref="PrototypeArena.BallAimFor"/>.
    /// </summary>
    [RequireComponent(typeof(VehicleActor))]
    public sealed class BallBot : MonoBehaviour
    {
        const float TurnLead = 0.12f;
        const float SteerPerDegree = 1f / 30f;
        const float SharpTurnSpeed = 14f;
        const float SlideAngle = 100;
        /// <summary>How long a jump is held.</summary>
        const float JumpHold = 0.18f;
        const float PinnedFor = 1.2f, ReverseFor = 0.8f;

        /// <summary>
        /// The index stays -1 until this car is found in the arena's vehicle list.
        /// </summary>
        VehicleActor actor; int index = -1; PrototypeArena arena;
        float pinned, reverseUntil, stuck, jumpedAt = -1;
        bool flipAsked, rightingPress;

        void Awake() => actor = GetComponent<VehicleActor>();

        void FixedUpdate()
        {
            arena = actor.Arena;
            if (arena == null || arena.Ball == null || arena.Session == null) return;
            // Only drives while the match is in play.
            if (!arena.Session.InPlay) return;
            // The search runs once. If the car appears more than once, the last match wins.
            if (index < 0)
                for (var i = 0; i < arena.Vehicles.Count; i++)
                    if (arena.Vehicles[i] == actor) index = i;
            if (index < 0 || arena.BallPath.Count == 0) return;

            var motor = actor.Motor;
            var aim = arena.BallAimFor(index);
            var level = BotDriver.Difficulty;
            var rb = motor.Body;
            var at = rb.position;
            var now = arena.Clock;
            var commands = new VehicleCommands();

            // In the air: hold the jump, flip if asked, and keep the car level.
            if (!motor.IsGrounded) { Land(motor, ref commands, now); motor.Commands = commands; return; }

            // Steer at the street under the target, not at a point in the air.
            var target = arena.OnStreet(aim.Target);
            var local = Quaternion.Inverse(rb.rotation) * (target - at);
            // Bearing in degrees: 0 is straight ahead, and positive is to the right.
            var bearing = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            var speed = Vector3.Dot(rb.linearVelocity, rb.rotation * Vector3.forward);
            // Damp the steer by the yaw rate so the bot does not overshoot its aim.
            var spinRate = Vector3.Dot(rb.angularVelocity, rb.rotation * Vector3.up) * Mathf.Rad2Deg;
            // For example, a bearing of 30° with no spin gives full steer. A yaw of 100°/s takes
            // 12° off the bearing.
            commands.Steering = Mathf.Clamp((bearing - spinRate * TurnLead) * SteerPerDegree, -1, 1);

            // Slow down for sharp turns.
            var wanted = aim.Speed;
            if (Mathf.Abs(bearing) > 60) wanted = Mathf.Min(wanted, SharpTurnSpeed);
            // Close to the target, ease off in proportion to the distance left.
            var planar = new Vector2(local.x, local.z).magnitude;
            // For example, at 4 m left the wanted speed is at most 6.
            if (aim.Role != BallRole.Attack && planar < 8f) wanted = Mathf.Min(wanted, planar * 1.5f);
            // For example, wanting 20 while moving at 16 gives 2, which clamps to full throttle.
            commands.Throttle = Mathf.Clamp((wanted - speed) * 0.5f, -1, 1);

            commands.Handbrake = Mathf.Abs(bearing) > SlideAngle && speed > 12;
            commands.Boost = aim.Boost && ((level != BotDriver.Level.Easy)
                || arena.Session.Phase == MatchPhase.SuddenDeath) && Mathf.Abs(bearing) < 20;

            // Jump when the aim asks for it; dodging needs more than the casual level.
            var dodgeNow = level >= BotDriver.Level.Normal && aim.Dodge;
            // Only one jump per arming. jumpedAt goes back to -1 after 2.5 s.
            if ((aim.Jump || dodgeNow) && jumpedAt < 0) { jumpedAt = now; flipAsked = dodgeNow; commands.Jump = true; }
            Unstick(motor, ref commands, speed, now);
            motor.Commands = commands;
        }

        void Land(VehicleMotor motor, ref VehicleCommands commands, float now)
        {
            if (motor.Turtled)
            {
                // Righting needs fresh presses, so the bot alternates the jump.
                commands.Jump = rightingPress = !rightingPress;
                return;
            }
            // 99 means no jump is recorded, which skips both the hold and the flip.
            var airtime = jumpedAt < 0 ? 99f : now - jumpedAt;
            if (airtime < JumpHold) commands.Jump = true;
            else if (flipAsked && airtime > 0.3f && motor.CanFlip)
            {
                // The forward flip: a fresh jump press with the throttle held.
                commands.Jump = true;
                commands.Throttle = 1;
                flipAsked = false;
                return;
            }
            // Re-arm the jump after a while in the air.
            if (airtime > 2.5f) jumpedAt = -1;
            // Level the car against its pitch and roll.
            var orientation = motor.Body.rotation;
            var flatForward = orientation * Vector3.forward;
            var flatSide = orientation * Vector3.right;
            if (motor.Dodging) return;
            // A gain of 3 saturates at a tilt of about 19°, where the sine is 1/3.
            commands.Throttle = Mathf.Clamp(flatForward.y * 3, -1, 1);
            commands.AirRoll = true;
            commands.Steering = Mathf.Clamp(flatSide.y * 3, -1, 1);
        }

        void Unstick(VehicleMotor motor, ref VehicleCommands commands, float speed, float now)
        {
            if (now < reverseUntil)
            {
                commands.Throttle = -1;
                commands.Steering = -commands.Steering;
                commands.Boost = commands.Jump = false;
                return;
            }
            // Counts as rolling whenever the throttle is below half, so a car idling on purpose
            // never builds up stuck time.
            var rolling = Mathf.Abs(speed) > 2 || commands.Throttle < 0.5f;
            pinned = rolling ? 0f : pinned + Time.fixedDeltaTime;
            stuck = rolling ? 0f : stuck + Time.fixedDeltaTime;
            // While reversing, the early return above leaves both counters frozen.
            if (pinned > PinnedFor) { pinned = 0; reverseUntil = now + ReverseFor; }
            if (stuck > 4.2f)
            {
                stuck = 0;
                // Stuck for long: the arena puts the car back.
                arena.Recover(actor);
            }
            // Re-arm the jump once the car is back on the ground.
            if (jumpedAt >= 0 && now - jumpedAt > 2.5f && motor.IsGrounded) jumpedAt = -1;
        }
    }
}
