using UnityEngine;

namespace Cyviro
{
    /// <summary>The small loose things in a street that a car shoves aside rather than stops for.</summary>
    public static class ClutterProps
    {
        /// <summary>Up to this mass, kilograms, a body is pushed out of the way by any car.</summary>
        const float Heaviest = 150f;

        /// <summary>
        /// Whether a car may drive on through the body: a free, light body that is no car. A fixed
        /// thing (no body, or a kinematic one) and every car, driven or parked, block the way.
        /// </summary>
        public static bool Passable(Rigidbody body)
            => body != null && !body.isKinematic && body.mass < Heaviest
               && body.GetComponentInParent<VehicleMotor>() == null && body.GetComponentInParent<TrafficCar>() == null;
    }
}
