using System;
using UnityEngine;

namespace Cyviro;

// Body lean and heave from the chassis' acceleration: a damped spring pulls
// pitch, roll and heave towards their targets and lets the body settle at rest.
public sealed class WeightTransfer
{
    private const float PitchPerAcceleration = 0.25f;
    private const float RollPerAcceleration = 0.20f;
    private const float MaxPitch = 5.0f;
    private const float MaxRoll = 5.0f;
    private const float MaxHeave = 0.12f;
    private const float SpringHertz = 1.0f;
    private const float Damping = 0.50f;
    private const float LandingHeave = 0.09f;

    private Vector3 lastVelocity;
    private bool wasGrounded = true;

    private Vector2 leanSpeed;
    private float heaveSpeed;

    public Vector2 Lean { get; private set; }
    public float Heave { get; private set; }

    // Returns the downward speed at touchdown when a landing made contact, or zero.
    public float Step(Rigidbody body, bool grounded, float dt)
    {
        Vector3 velocity = body.linearVelocity;
        // Acceleration is taken in the body's own frame, so z gives forward pitch and x sideways
        // roll.
        Vector3 acceleration = Quaternion.Inverse(body.rotation) * ((velocity - lastVelocity) / dt);
        // Touchdown is the first grounded step after an airborne one, using the speed from the
        // step before.
        float landing = grounded && !wasGrounded ? -lastVelocity.y : 0.0f;
        lastVelocity = velocity;
        wasGrounded = grounded;

        // In the air the body settles back to level.
        Vector2 wantLean = grounded
            ? new Vector2(
                Soft(acceleration.z * PitchPerAcceleration, MaxPitch),
                Soft(acceleration.x * RollPerAcceleration, MaxRoll))
            : Vector2.zero;

        // A landing kicks the heave once, as an impulse.
        if (landing != 0.0f)
        {
            // A landing at 10 m/s kicks 10 times 0.09 times 10 = 9, capped to 1.5.
            heaveSpeed -= Mathf.Min(1.5f, landing * LandingHeave * 10.0f);
        }
        // One hertz with damping 0.5 overshoots a little and settles within a couple of seconds.
        float pulse = Mathf.PI * 2.0f * SpringHertz;
        leanSpeed += (pulse * pulse * (wantLean - Lean) - 2.0f * Damping * pulse * leanSpeed) * dt;
        Lean += leanSpeed * dt;
        heaveSpeed += (-pulse * pulse * Heave - 2.0f * Damping * pulse * heaveSpeed) * dt;
        // Heave is clamped but its speed is not, so the body can rest against the limit for a
        // while.
        Heave = Mathf.Clamp(Heave + heaveSpeed * dt, -MaxHeave, MaxHeave);
        return landing;
    }

    /// <summary>
    /// Tanh gives a smooth limit: small values pass almost as they are, large ones approach the
    /// limit and never reach it.
    /// </summary>
    private static float Soft(float value, float limit)
    {
        return limit * (float)Math.Tanh(value / limit);
    }
}
