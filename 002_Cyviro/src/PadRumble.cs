using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyviro
{
    /// <summary>
    /// The pad shakes on hits and bumps to the local car: a car striking it or struck by it, and
    /// any sudden change of speed the body takes from a wall, a kerb or a landing. It sits on the
    /// arena while a local human drives; the setting is kept between launches.
    /// </summary>
    public sealed class PadRumble : MonoBehaviour
    {
        /// <summary>Whether the pad shakes at all; the pause menu's Rumble item.</summary>
        public static bool On
        {
            get => Preferences.Flag("Cyviro.Rumble", true);
            set => Preferences.Set("Cyviro.Rumble", value);
        }

        // A change of velocity under this in one step is driving, not a bump; the shake is full
        // at Hardest. Car hits use their closing speed on the same scale.
        const float Softest = 2.5f, Hardest = 14f;
        // How long a shake takes to die away, in seconds.
        const float Fade = 0.35f;

        PrototypeArena arena;
        Vector3 lastVelocity;
        bool seen;
        // The heavy (low) and sharp (high) motors' present strength.
        float low, high;
        float shownLow = -1f, shownHigh = -1f;
        Gamepad pad;

        void Awake() => arena = GetComponent<PrototypeArena>();

        void OnEnable()
        {
            if (arena != null) arena.HitResolved += OnHit;
        }

        void OnDisable()
        {
            if (arena != null) arena.HitResolved -= OnHit;
            Stop();
        }

        void OnHit(HitReport report)
        {
            if (!report.Involves(arena.LocalParticipant)) return;
            // The car struck feels it in the heavy motor, the one striking in the sharp one.
            bool struck = report.Victim.ParticipantId == arena.LocalParticipant;
            Shake(Mathf.Abs(report.ClosingSpeed), struck ? 1f : 0.6f, struck ? 0.5f : 1f);
        }

        void FixedUpdate()
        {
            if (arena == null || arena.Vehicles == null || arena.LocalParticipant >= arena.Vehicles.Count) return;
            VehicleActor car = arena.Vehicles[arena.LocalParticipant];
            if (car == null || car.Motor == null || car.Motor.Body == null) return;
            Vector3 velocity = car.Motor.Body.linearVelocity;
            // The first step has nothing to compare with, and a recovery moves the body on purpose.
            if (seen && arena.Clock - car.LastRecovery > 0.5f)
                Shake((velocity - lastVelocity).magnitude, 1f, 0.7f);
            lastVelocity = velocity;
            seen = true;
        }

        void Shake(float speed, float heavy, float sharp)
        {
            if (speed < Softest) return;
            float strength = Mathf.InverseLerp(Softest, Hardest, speed);
            low = Mathf.Max(low, strength * heavy);
            high = Mathf.Max(high, strength * sharp);
        }

        void Update()
        {
            // A pause, a menu holding the keys or the setting turned off all still the pad.
            bool live = On && Time.timeScale != 0f && Application.isFocused && !HumanDriver.KeysToMenu;
            float step = Time.unscaledDeltaTime / Fade;
            low = live ? Mathf.MoveTowards(low, 0f, step) : 0f;
            high = live ? Mathf.MoveTowards(high, 0f, step * 1.6f) : 0f;
            Gamepad current = Gamepad.current;
            if (current != pad)
            {
                Stop();
                pad = current;
            }
            if (pad == null || (Mathf.Approximately(low, shownLow) && Mathf.Approximately(high, shownHigh))) return;
            pad.SetMotorSpeeds(low, high);
            shownLow = low;
            shownHigh = high;
        }

        void Stop()
        {
            low = high = 0f;
            if (pad != null && (shownLow > 0f || shownHigh > 0f)) pad.ResetHaptics();
            shownLow = shownHigh = 0f;
        }

        void OnDestroy() => Stop();
    }
}
