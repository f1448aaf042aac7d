/*
 * Knocks a vehicle that hits this object horizontally away from the object's position, adds a
 * fixed upward push, and plays a clang at the contact point; one cooldown per bumper, shared by
 * every vehicle, allows at most one knock per 0.4 seconds.
 */
using UnityEngine;
using Cyviro.World;

namespace Cyviro
{
    /// <summary>
    /// Pushes vehicles away from the island centre on contact, harder the faster they hit it.
    /// </summary>
    public sealed class IslandBumper : MonoBehaviour
    {
        const float Kick = 6f;
        const float PerClosing = 0.4f;
        const float MaxKick = 14f;
        const float Every = 0.4f;
        float last = -1f;

        void OnCollisionEnter(Collision collision)
        {
            if (Time.time - last < Every) return;
            var actor = collision.rigidbody != null ? collision.rigidbody.GetComponentInParent<VehicleActor>() : null;
            if (actor == null || actor.Motor == null) return;
            last = Time.time;

            Vector3 away = actor.Motor.Body.position - transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -actor.transform.forward;
            // Closing speed is the impact speed along the push direction. Example: 15 gives 6 + 15
            // × 0.4 = 12, while 25 gives 16, which is capped to 14.
            float closing = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, away.normalized));
            actor.Motor.Knock(away.normalized * Mathf.Min(MaxKick, Kick + closing * PerClosing) + Vector3.up * 2.5f);

            actor.Arena?.GetComponent<MatchFeedback>()?.PlayCueAt(collision.GetContact(0).point, ProceduralSounds.PoleClang, 0.7f, 1.5f);
        }
    }
}
