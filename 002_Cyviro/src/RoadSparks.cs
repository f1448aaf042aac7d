using UnityEngine;

namespace Cyviro {
    /// <summary>
    /// Sparks under a car as it lands: on the first grounded physics step after
    /// leaving the ground, the downward speed it landed with is handed to the
    /// shared spark presentation.
    /// </summary>
    public sealed class RoadSparks : MonoBehaviour {
        Bounds body;
        PrototypeArena arena;
        VehicleMotor motor;
        MatchFeedback feedback;
        Vector3 lastVelocity;
        /// <summary>
        /// Starting out grounded means a car placed in the air gives sparks on its first landing.
        /// </summary>
        bool wasGrounded = true;
        float next;

        public void Initialize(PrototypeArena owner) {
            arena = owner;
            motor = GetComponent<VehicleMotor>();
            feedback = owner.GetComponent<MatchFeedback>();
            body = VehicleActor.BodyBox(this, motor.Tuning.BodySize);
        }

        void FixedUpdate() {
            if (motor == null || motor.Body == null) return;
            // The previous step's velocity is kept because on touchdown physics has already
            // stopped the fall; only the speed before it tells how hard the car landed.
            var velocity = motor.Body.linearVelocity;
            // The landing's downward speed, only on touchdown.
            VehiclePresentation.Sparks(feedback, arena, motor, transform, body,
                motor.IsGrounded && !wasGrounded ? -lastVelocity.y : 0, velocity, ref next);
            lastVelocity = velocity;
            wasGrounded = motor.IsGrounded;
        }
    }
}
