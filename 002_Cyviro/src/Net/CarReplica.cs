using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// Another player's car, rebuilt on this game from the body records the game sent. The body that was on the far side has no say here: its
    /// controls, its grip, its weight, the last motor it was given, all of those belong to the machine where the car was driven. On this side
    /// the car is a body that is carried between the poses the game reported, nothing more.
    ///
    /// It is shown a tenth of a second behind the newest report, or, with Extrapolate, at the present, carried forward from the newest report.
    /// Past the newest report the car is taken where it was heading, for up to four tenths of a second, and beyond that it stands still. A pose
    /// more than eight metres away is taken there in one step; with Smooth, a small miss is worked off in time.
    /// </summary>
    [RequireComponent(typeof(VehicleActor))]
    public sealed class CarReplica : MonoBehaviour
    {
        /// <summary>How far, in seconds, the car is shown behind the newest report.</summary>
        public const float Delay = 0.1f;

        /// <summary>How long past the newest report a car is still heading where it was going.</summary>
        public const float Extrapolation = 0.4f;

        /// <summary>A miss this big is a warp the game made, and is taken in one step.</summary>
        public const float Teleport = 8f;

        /// <summary>The half life, in seconds, of the catching-up pull on a small miss.</summary>
        public const float SmoothHalfLife = 0.08f;

        /// <summary>
        /// Kept in the order the reports were added, oldest first, and never more than 32; Pose
        /// walks it assuming the times rise along the list.
        /// </summary>
        readonly List<Sample> samples = new List<Sample>();
        VehicleActor actor;
        double shownAt;
        bool shown;

        /// <summary>When the newest report was heard, or negative infinity while there is none.</summary>
        public double Newest => samples.Count > 0 ? samples[samples.Count - 1].At : double.NegativeInfinity;

        /// <summary>Whether the car is shown at the present, carried forward from the newest report, rather than a Delay behind it.</summary>
        public bool Extrapolate;

        /// <summary>How much further past the newest report a car shown at the present is carried forward, in seconds.</summary>
        public float Lead;

        /// <summary>Whether a small miss between what the game says and where the car is shown is worked off over time instead of being
        /// corrected in full at once.</summary>
        public bool Smooth;

        /// <summary>
        /// Takes the car out of local control: the motor and any driver scripts would otherwise
        /// push a body whose pose belongs to another machine.
        /// </summary>
        void Awake()
        {
            actor = GetComponent<VehicleActor>();
            actor.Remote = true;
            actor.Motor.enabled = false;
            foreach (Behaviour behaviour in GetComponents<Behaviour>())
                if (behaviour is BotDriver || behaviour is HumanDriver)
                    behaviour.enabled = false;
            // Kinematic, so moving it forward is a direct placement with no force feedback from hitting the drivers or the walls.
            actor.Motor.Body.isKinematic = true;
        }

        /// <summary>
        /// A report that arrived out of order is still appended at the end, so the list is only
        /// sorted while reports come in order.
        /// </summary>
        public void Add(double arrived, Vector3 position, Quaternion rotation, Vector3 velocity, float age = 0f)
        {
            // The arrival time minus how many seconds before it the game computed the pose.
            samples.Add(new Sample { At = arrived - age, Position = position, Rotation = rotation, Velocity = velocity });
            // Only the oldest are dropped: with 32 kept, a 33rd report removes the first one.
            if (samples.Count > 32)
                samples.RemoveRange(0, samples.Count - 32);
        }

        /// <summary>Places the body at the pose for now: in one step when nothing was shown yet or the miss is a warp, otherwise by moving the
        /// kinematic body.</summary>
        public void Show(double now)
        {
            // With no report yet the car stays wherever it already was.
            if (samples.Count == 0) return;
            var (position, rotation, velocity) = Extrapolate ? Ahead(now) : Pose(now - Delay);
            var body = actor.Motor.Body;
            // Compared squared to avoid a square root: 64 is the bound for eight metres.
            if (!shown || (body.position - position).sqrMagnitude > Teleport * Teleport)
            {
                // Nothing shown yet, or a miss this large is a warp the game made: taken in one step rather than eased over.
                body.position = position;
                body.rotation = rotation;
                // The transform is set too, so the car is drawn at the new pose in this frame
                // rather than after the next physics step.
                transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                if (Smooth)
                {
                    // A small miss is worked off over time rather than corrected in one step.
                    Vector3 heading = body.position + velocity * (float)(now - shownAt);
                    // The weight halves every SmoothHalfLife: after 0.08 s the shown position sits
                    // halfway between the reported one and where the body was heading, after 0.16
                    // s a quarter of the way from it.
                    position += (heading - position) * Mathf.Pow(0.5f, (float)(now - shownAt) / SmoothHalfLife);
                    // The same weight from the other side: after one half life the rotation is
                    // halfway from the body's to the reported one.
                    rotation = Quaternion.Slerp(body.rotation, rotation, 1 - Mathf.Pow(0.5f, (float)(now - shownAt) / SmoothHalfLife));
                }
                body.MovePosition(position);
                body.MoveRotation(rotation);
            }
            // Smooth measures the elapsed time from this, so it has to be recorded on every
            // showing, warps included.
            shownAt = now;
            shown = true;
            // Handed on as the velocity the car is taken to have, since a kinematic body carries
            // none of its own.
            actor.Motor.PrePhysicsVelocity = velocity;
        }

        /// <summary>Where the newest report is taken to be by now: carried on its velocity for the time since it plus Lead, at most
        /// Extrapolation seconds.</summary>
        (Vector3 position, Quaternion rotation, Vector3 velocity) Ahead(double now)
        {
            var last = samples[samples.Count - 1];
            // Capped at Extrapolation: a report 0.3 s old with Lead 0.2 is carried 0.4 s, not 0.5.
            float because = (float)Math.Min(now - last.At + Lead, Extrapolation);
            return (last.Position + last.Velocity * because, last.Rotation, last.Velocity);
        }

        /// <summary>The pose at a moment between two reports, and past the newest one by however short a time has passed since it.</summary>
        (Vector3 position, Quaternion rotation, Vector3 velocity) Pose(double at)
        {
            var first = samples[0];
            // Earlier than every report kept: the oldest pose is held rather than going back
            // before it.
            if (at <= first.At) return (first.Position, first.Rotation, first.Velocity);
            for (int i = 1; i < samples.Count; i++)
            {
                var later = samples[i];
                // Finds the first report at or after the moment; the one before it is then at or
                // before it.
                if (later.At < at) continue;
                var earlier = samples[i - 1];
                // The floor on the gap keeps two reports with the same time from dividing by zero.
                float t = (float)((at - earlier.At) / Math.Max(later.At - earlier.At, 1e-6));
                return (Vector3.Lerp(earlier.Position, later.Position, t),
                    Quaternion.Slerp(earlier.Rotation, later.Rotation, t),
                    Vector3.Lerp(earlier.Velocity, later.Velocity, t));
            }
            // Past the newest report: carried on where it was heading for at most Extrapolation seconds, and standing still beyond that.
            var last = samples[samples.Count - 1];
            float because = (float)Math.Min(at - last.At, Extrapolation);
            // Unlike Ahead, the velocity goes to zero once the cap is reached, so the car is
            // reported as standing once it stops being carried.
            return (last.Position + last.Velocity * because, last.Rotation, because < Extrapolation ? last.Velocity : Vector3.zero);
        }

        struct Sample
        {
            public double At;
            public Vector3 Position;
            public Vector3 Velocity;
            public Quaternion Rotation;
        }
    }
}
