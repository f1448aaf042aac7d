/*
 * An overdrive meter for one vehicle. While inactive, FixedUpdate fills Charge from drifting,
 * drafting, fast airborne travel and two-wheeling. Activate spends a near-full meter on a
 * five-second ability chosen by the motor tuning's archetype. Muscle raises body mass and adds
 * thrust, Tuner refills boost and pushes forward, and Interceptor picks a tether target, then
 * pulls both bodies together and drains the target's boost. Deactivate runs on timeout or when the
 * component is disabled; it clears the ability state and restores the mass saved in originalMass.
 */
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    [RequireComponent(typeof(VehicleActor))]
    public sealed class VehicleOverdrive : MonoBehaviour
    {
        public const float Duration = 5.0f;
        
        public float Charge { get; private set; } = 0f;
        public bool Active { get; private set; } = false;
        public float TimeRemaining { get; private set; } = 0f;
        public VehicleActor TetherTarget { get; private set; }

        private VehicleActor actor;
        private VehicleMotor motor;
        /// <summary>
        /// Body mass before any Muscle multiplier is applied. Zero means it has not been captured
        /// yet. Once set, it is never re-read, so Deactivate restores the value from before
        /// overdrive.
        /// </summary>
        private float originalMass;

        private void EnsureComponents()
        {
            if (actor == null)
            {
                actor = GetComponent<VehicleActor>();
            }
            if (motor == null)
            {
                motor = GetComponent<VehicleMotor>();
            }
            // Captures mass only while it is unset, so a later call during Muscle overdrive cannot
            // overwrite it with the boosted mass.
            if (originalMass <= 0f && motor != null && motor.Body != null)
            {
                originalMass = motor.Body.mass;
            }
        }

        public VehicleArchetype Archetype
        {
            get
            {
                EnsureComponents();
                if (motor != null && motor.Tuning != null)
                {
                    return motor.Tuning.Archetype;
                }
                // Without a motor or tuning, the archetype falls back to Tuner, so the ability
                // name reads OVERCLOCK and FixedUpdate applies Tuner behaviour.
                return VehicleArchetype.Tuner;
            }
        }

        public string AbilityName
        {
            get
            {
                switch (Archetype)
                {
                    case VehicleArchetype.Muscle:
                        return Cyviro.Core.Loc.T("BULLDOZER");
                    case VehicleArchetype.Interceptor:
                        return Cyviro.Core.Loc.T("EMP TETHER");
                    case VehicleArchetype.Tuner:
                    default:
                        return Cyviro.Core.Loc.T("OVERCLOCK");
                }
            }
        }

        private void Awake()
        {
            EnsureComponents();
        }

        private void Start()
        {
            EnsureComponents();
        }

        public void AddCharge(float amount)
        {
            // Charge is frozen during overdrive, so the meter stays at the zero Activate set until
            // the ability ends.
            if (Active)
            {
                return;
            }
            
            bool wasFull = Charge >= 0.999f;
            Charge = Mathf.Clamp01(Charge + amount);
            
            // Comparing the before and after states makes the announcer fire once, on the tick the
            // meter crosses 0.999, rather than on every tick while it stays full.
            if (!wasFull && Charge >= 0.999f)
            {
                // First time reaching 100%
                if (actor != null && actor.ParticipantId == (actor.Arena != null ? actor.Arena.LocalParticipant : -1))
                {
                    // When Arena is null, the id is compared against -1 instead.
                    actor.Arena?.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerOverdrive, 0.95f);
                }
            }
        }

        public bool Activate()
        {
            EnsureComponents();
            // The activation threshold is 0.99, slightly lower than the 0.999 used for the
            // full-meter announcement. A missing motor or body returns false without spending the
            // charge.
            if (Charge < 0.99f || Active || motor == null || motor.Body == null)
            {
                return false;
            }

            Charge = 0f;
            Active = true;
            TimeRemaining = Duration;

            // ── Chassis-specific ignite effects ──
            if (Archetype == VehicleArchetype.Muscle)
            {
                // Multiplying the saved mass rather than the current mass keeps the factor at 2.5.
                // For example, 1200 becomes 3000 on every activation instead of compounding.
                if (originalMass <= 0f)
                {
                    originalMass = motor.Body.mass;
                }
                motor.Body.mass = originalMass * 2.5f;
            }
            else if (Archetype == VehicleArchetype.Interceptor)
            {
                FindTetherTarget();
            }

            actor?.Combo?.RegisterStunt(StuntKind.OverdriveIgnite, 150);
            actor.Arena?.Feedback?.BurstAt(motor.Body.position, 10f, new Color(1f, 0.65f, 0.12f));
            actor.Arena?.Feedback?.PlayCueAt(motor.Body.position, ProceduralSounds.PowerRestored, 1.0f, 1.4f);
            
            // The burst and sound cue above play for every vehicle. The shake, callout and
            // announcer below are limited to the local participant.
            if (actor.ParticipantId == (actor.Arena != null ? actor.Arena.LocalParticipant : -1))
            {
                actor.Arena?.ChaseCamera?.Shake(0.4f);
                actor.Arena?.GetComponent<PrototypeHud>()?.ShowCallout(Cyviro.Core.Loc.F("OVERDRIVE: {0}", AbilityName), new Color(1f, 0.65f, 0.12f));
                actor.Arena?.Feedback?.PlayAnnouncer(ProceduralSounds.AnnouncerOverdrive, 1.0f);
            }

            return true;
        }

        private void FindTetherTarget()
        {
            if (actor.Arena == null || actor.Arena.Vehicles == null)
            {
                return;
            }

            VehicleActor best = null;
            float bestScore = float.NegativeInfinity;
            Vector3 forward = motor.Body.transform.forward;
            Vector3 origin = motor.Body.position;

            for (int i = 0; i < actor.Arena.Vehicles.Count; i++)
            {
                VehicleActor candidate = actor.Arena.Vehicles[i];
                // Skips empty slots, the vehicle itself and, next, teammates. If nothing
                // qualifies, TetherTarget ends up null.
                if (candidate == null || candidate == actor)
                {
                    continue;
                }

                if (actor.Arena.Session != null && actor.Arena.Session.AreTeammates(actor.ParticipantId, candidate.ParticipantId))
                {
                    continue;
                }

                Vector3 toTarget = candidate.Motor.Body.position - origin;
                float dist = toTarget.magnitude;
                // Candidates must lie between 2 and 45 units away and in front, because a dot of
                // at least 0.25 is roughly a 75 degree cone.
                if (dist > 45f || dist < 2f)
                {
                    continue;
                }

                float dot = Vector3.Dot(forward, toTarget.normalized);
                if (dot < 0.25f)
                {
                    continue; // Must be somewhat in front
                }

                // The ball carrier gets a 100 point bonus that outweighs any distance difference
                // in range. For example, a carrier 30 units away with dot 0.8 scores 100+16-30=86,
                // while a non-carrier 5 units dead ahead scores 0+20-5=15.
                float score = (actor.Arena.Session != null && actor.Arena.Session.CarrierId == candidate.ParticipantId ? 100f : 0f) + (dot * 20f) - dist;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            TetherTarget = best;
        }

        private void FixedUpdate()
        {
            if (motor == null || actor == null || actor.Arena == null)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            
            // Idle charge sources
            if (!Active)
            {
                // Sources stack within one tick. Drifting while two-wheeling adds 0.16+0.35=0.51
                // per second.
                if (motor.Drifting)
                {
                    AddCharge(dt * 0.16f); // Fill to 100% in 6.25s of continuous drifting
                }
                if (motor.Drafting)
                {
                    AddCharge(dt * 0.22f); // Fill in about 4.5s of drafting
                }
                // Airborne charge requires speed above 5, since sqrMagnitude is compared with 5
                // squared, so slow hops earn nothing.
                if (!motor.IsGrounded)
                {
                    // Charge while airborne at speed
                    if (motor.Body.linearVelocity.sqrMagnitude > 25f)
                    {
                        AddCharge(dt * 0.25f);
                    }
                }
                if (motor.TwoWheeling)
                {
                    AddCharge(dt * 0.35f);
                }
                // Returning here keeps inactive ticks out of the ability logic below.
                return;
            }

            // Overdrive is Active
            TimeRemaining -= dt;
            // Expiry is checked before any force is applied, so the tick that ends the ability
            // adds no thrust.
            if (TimeRemaining <= 0f)
            {
                Deactivate();
                return;
            }

            if (Archetype == VehicleArchetype.Muscle)
            {
                // Additional forward thrust below top speed while throttling
                if (motor.Speed < 22f && motor.Commands.Throttle > 0f)
                {
                    // Scaling by mass gives a fixed acceleration of 32 per second squared, so
                    // Muscle's added mass does not weaken the thrust.
                    motor.Body.AddForce(motor.Body.transform.forward * 32f * motor.Body.mass, ForceMode.Force);
                }
            }
            else if (Archetype == VehicleArchetype.Tuner)
            {
                // Unlimited boost
                motor.RefillBoost();
                // Constant extra forward thrust
                motor.Body.AddForce(motor.Body.transform.forward * 18f * motor.Body.mass, ForceMode.Force);
            }
            else if (Archetype == VehicleArchetype.Interceptor)
            {
                // "TETHER"
                if (TetherTarget != null && TetherTarget.Motor != null && TetherTarget.Motor.Body != null)
                {
                    // The tether breaks beyond 50 units, a little past the 45 unit acquire range.
                    // Once broken, it is not reacquired during this activation.
                    Vector3 toTarget = TetherTarget.Motor.Body.position - motor.Body.position;
                    if (toTarget.magnitude < 50f)
                    {
                        // Each force is scaled by its own body's mass, giving accelerations of 22
                        // toward the target and 12 for the target regardless of vehicle weight.
                        // Boost drains at 2.5 per second, floored at zero.
                        Vector3 dir = toTarget.normalized;
                        // Pull towards
                        motor.Body.AddForce(dir * 22f * motor.Body.mass, ForceMode.Force);
                        // Pull back
                        TetherTarget.Motor.Body.AddForce(-dir * 12f * TetherTarget.Motor.Body.mass, ForceMode.Force);
                        // Drain target's boost gradually
                        TetherTarget.Motor.BoostEnergy = Mathf.Max(0f, TetherTarget.Motor.BoostEnergy - dt * 2.5f);
                    }
                    else
                    {
                        TetherTarget = null;
                    }
                }
            }
        }
        /// <summary>
        /// Repeated calls leave the same state. Mass is restored only when a value was captured.
        /// </summary>
        private void Deactivate()
        {
            Active = false;
            TimeRemaining = 0f;
            TetherTarget = null;
            if (motor != null && motor.Body != null && originalMass > 0f)
            {
                motor.Body.mass = originalMass;
            }
        }

        private void OnDisable()
        {
            // Disabling mid-overdrive ends the ability and restores mass. Charge stays at the zero
            // Activate set.
            Deactivate();
        }
    }
}
