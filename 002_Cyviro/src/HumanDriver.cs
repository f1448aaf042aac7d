using Cyviro.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyviro {
    /// <summary>
    /// Reads the human's input and gives it to the car this component sits on.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    [RequireComponent(typeof(VehicleActor))]
    public sealed class HumanDriver : MonoBehaviour {
        /// <summary>While set, the keys belong to a menu and the car takes no
        /// input from the driver.</summary>
        public static bool KeysToMenu;


        public static bool MouseSteering {
            get => Preferences.Flag("Cyviro.MouseSteering", false);
            set => Preferences.Set("Cyviro.MouseSteering", value);
        }

        public static int MouseSensitivity {
            get => Preferences.Number("Cyviro.MouseSensitivity", 100);
            set => Preferences.Set("Cyviro.MouseSensitivity", value);
        }

        // What one pixel of mouse turns the wheel, scaled linearly by the
        // sensitivity asked.
        public const float DefaultWheelPerPixel = 0.006f;

        /// <summary>
        /// Sensitivity is a percentage: 100 gives 0.006 per pixel, 50 gives 0.003, so 167 pixels at
        /// 100 turn the wheel fully.
        /// </summary>
        public static float WheelPerPixel => DefaultWheelPerPixel * (MouseSensitivity / 100f);
        /// <summary>
        /// At 1.6 per second a full lock takes 0.625 s to return to straight.
        /// </summary>
        private const float WheelReturn = 1.6f; // per second with no mouse input

        // Held steering beyond this wins over the mouse wheel.
        private const float Deadzone = 0.01f;
        private float wheel;

        public bool Passive;
        private PowerUpDefinition charging;
        private float chargeStarted;
        private float chargeSeconds = 1f;
        // When the driver last pressed or held any of his gameplay keys.
        public float LastInput { get; private set; } = float.NegativeInfinity;

        /// <summary>How far the held ability has been charged, from 0 to 1 -
        /// -1 when nothing is.</summary>
        public float Charge => charging == null
            ? -1f
            : Mathf.Clamp01((Time.time - chargeStarted) / chargeSeconds);

        private VehicleActor actor;
        private InputActionMap controls;
        private InputAction drive;
        private InputAction boost;
        private InputAction handbrake;
        private InputAction recover;
        private InputAction usePowerUp;
        private InputAction lookBack;
        private InputAction airControl;
        private InputAction overdrive;
        private InputAction thrust;
        private InputAction jump;
        private InputAction ballBoost;
        private InputAction slide;
        private InputAction ballCam;
        private InputAction gas;
        private InputAction brake;

        /// <summary>How many times the human asked to be put back on the track.</summary>
        public int RecoverPresses { get; private set; }

        private void Awake() {
            actor = GetComponent<VehicleActor>();
            controls = new InputActionMap("Driving");
            // Keyboard W/S also feed Drive's y axis, while Gas and Brake only serve to detect both
            // pedals held together.
            drive = controls.AddAction("Drive", binding: "<Gamepad>/leftStick");
            drive.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            drive.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");
            gas = controls.AddAction("Gas", binding: "<Keyboard>/w");
            gas.AddBinding("<Keyboard>/upArrow");
            brake = controls.AddAction("Brake", binding: "<Keyboard>/s");
            brake.AddBinding("<Keyboard>/downArrow");
            boost = controls.AddAction("Boost", binding: "<Keyboard>/shift");
            boost.AddBinding("<Keyboard>/leftShift");
            boost.AddBinding("<Keyboard>/rightShift");
            boost.AddBinding("<Gamepad>/buttonSouth");
            boost.AddBinding("<Gamepad>/leftStickPress");
            handbrake = controls.AddAction("Handbrake", binding: "<Keyboard>/space");
            handbrake.AddBinding("<Gamepad>/buttonWest");
            // Space drives handbrake and air control at once; the motor receives both.
            airControl = controls.AddAction("AirControl", binding: "<Keyboard>/space");
            airControl.AddBinding("<Gamepad>/rightShoulder");
            overdrive = controls.AddAction("Overdrive", binding: "<Keyboard>/f");
            overdrive.AddBinding("<Gamepad>/rightTrigger");
            recover = controls.AddAction("Recover", binding: "<Keyboard>/r");
            recover.AddBinding("<Gamepad>/buttonNorth");
            usePowerUp = controls.AddAction("Use power-up", binding: "<Keyboard>/e");
            usePowerUp.AddBinding("<Gamepad>/buttonEast");
            lookBack = controls.AddAction("Look back", binding: "<Keyboard>/z");
            thrust = controls.AddAction("Thrusters", binding: "<Keyboard>/g");
            thrust.AddBinding("<Gamepad>/leftTrigger");
            // E is shared with Use power-up and buttonSouth with Boost; only one set is read each
            // frame, depending on whether the car is in aerial mode.
            jump = controls.AddAction("Jump", binding: "<Keyboard>/e");
            jump.AddBinding("<Gamepad>/buttonSouth");
            ballBoost = controls.AddAction("Ball boost", binding: "<Keyboard>/shift");
            ballBoost.AddBinding("<Keyboard>/leftShift");
            ballBoost.AddBinding("<Keyboard>/rightShift");
            ballBoost.AddBinding("<Gamepad>/buttonEast");
            ballBoost.AddBinding("<Gamepad>/leftStickPress");
            slide = controls.AddAction("Powerslide", binding: "<Keyboard>/space");
            slide.AddBinding("<Gamepad>/buttonWest");
            slide.AddBinding("<Gamepad>/rightShoulder");
            ballCam = controls.AddAction("Ball cam", binding: "<Keyboard>/b");
            ballCam.AddBinding("<Gamepad>/buttonNorth");
            // These bindings are added after Awake's other actions; order does not matter since
            // the map is enabled only in OnEnable.
            lookBack.AddBinding("<Keyboard>/q");
            lookBack.AddBinding("<Gamepad>/leftShoulder");
            lookBack.AddBinding("<Gamepad>/rightStickPress");
        }

        private void OnEnable() => controls.Enable();
        private void OnDisable() {
            ChaseCamera.LookBack = false;
            // Cleared before Disable so a re-enabled driver does not fire a charge begun earlier
            // on release.
            charging = null; // a charge begun before disabling is dropped
            controls.Disable();
            Hold(false);
            if (actor != null && actor.Motor != null) {
                // Zeroed so the car does not keep its last input while the driver is off.
                actor.Motor.Commands = default;
            }
        }

        private void OnDestroy() => controls.Dispose();

        private void Hold(bool held) {
            var lockState = held ? CursorLockMode.Locked : CursorLockMode.None;
            // Returns early when nothing changes, so the cursor is written only on a change of
            // state.
            if (Cursor.lockState == lockState && Cursor.visible == !held) {
                return;
            }

            Cursor.lockState = lockState;
            Cursor.visible = !held;
        }

        private void Update() {
            MatchPhase phase = actor.Arena.Session.Phase;
            // The pointer is locked only while the mouse steers a running, focused race;
            // a pause, the menu keys and the results free it.
            Hold(MouseSteering && Time.timeScale != 0f && !KeysToMenu && Application.isFocused && phase != MatchPhase.MatchEnded);
            ChaseCamera.LookBack = Time.timeScale != 0f && Application.isFocused && phase != MatchPhase.MatchEnded
                && lookBack.IsPressed();

            if (Time.timeScale == 0f || KeysToMenu) {
                // While cruising, menu keys leave the car's last commands in place instead of
                // stopping it.
                if (KeysToMenu && !PrototypeArena.Cruising) {
                    actor.Motor.Commands = default;
                }
                return;
            }

            Vector2 input = drive.ReadValue<Vector2>();
            input.x = Steering(input.x);
            bool bothPedals = gas.IsPressed() && brake.IsPressed();
            // 0.02 on the squared magnitude is about 0.14 of stick travel; smaller drift does not
            // count as input.
            if (input.sqrMagnitude > 0.02f || bothPedals || boost.IsPressed()
                || handbrake.IsPressed() || thrust.IsPressed()) {
                LastInput = Time.unscaledTime;
            } else if (Passive) {
                return;
            }

            // Held throttle is recorded even during countdown, when the commands below are zeroed.
            actor.Motor.HeldThrottle = Mathf.Clamp01(input.y);
            if (actor.Motor.Aerials) {
                Ball(phase, input, bothPedals);
                return;
            }
            bool catchMode = actor.Arena.Session.Rules.Mode == GameMode.Drag;
            // In the drag the gears are shifted by hand, with the same key (Space, the right shoulder).
            if (catchMode && airControl.WasPressedThisFrame() && TryGetComponent(out IManualGears gears) && gears.Manual) gears.ShiftUp();
            // The drag is a driving game only - no handbrake. A car the race holds (finished, or
            // waiting at the drag start) gets no commands either.
            actor.Motor.Commands = phase is MatchPhase.Countdown or MatchPhase.MatchEnded || actor.Arena.RaceHeld(actor) ? default : new VehicleCommands {
                Throttle = input.y,
                Steering = input.x,
                Boost = boost.IsPressed(),
                Handbrake = !catchMode && handbrake.IsPressed(),
                AirControl = airControl.IsPressed(),
                Trim = airControl.IsPressed(),
                Thrust = thrust.IsPressed(),
                BothPedals = bothPedals
            };

            if (recover.WasPressedThisFrame()) {
                RecoverPresses++;
                actor.Arena.Recover(actor);
            }

            UsePowerUp(phase);
            if (overdrive.WasPressedThisFrame()) {
                actor.Overdrive?.Activate();
            }
        }

        /// <summary>Controls for the aerial car: jump, its own boost and the powerslide,
        /// which also rolls in the air. The ball cam toggles the camera, and recovery is
        /// taken from the keyboard only.</summary>
        private void Ball(MatchPhase phase, Vector2 input, bool bothPedals) {
            if (jump.IsPressed()) {
                LastInput = Time.unscaledTime;
            }
            actor.Motor.Commands = phase is MatchPhase.Countdown or MatchPhase.MatchEnded ? default : new VehicleCommands {
                Throttle = input.y,
                Steering = input.x,
                Boost = ballBoost.IsPressed(),
                Handbrake = slide.IsPressed(),
                AirRoll = slide.IsPressed(),
                Jump = jump.IsPressed(),
                BothPedals = bothPedals
            };
            if (ballCam.WasPressedThisFrame()) {
                ChaseCamera.BallCam = !ChaseCamera.BallCam;
            }
            // Only the keyboard recovers here because buttonNorth is the ball cam on a gamepad.
            if (recover.WasPressedThisFrame() && recover.activeControl?.device is Keyboard) {
                RecoverPresses++;
                actor.Arena.Recover(actor);
            }
        }

        /// <summary>A powerup with nothing to wind up fires at once; one that can be charged is
        /// held (charging shows in the HUD) and fires on release with the strength charged.</summary>
        private void UsePowerUp(MatchPhase phase) {
            var items = actor.Arena;
            PowerUpDefinition held = items.Session.HeldPowerUp(actor.ParticipantId);
            if (charging != null) {
                // A charge is dropped without firing if the power-up was used, lost or swapped, or
                // the match ended.
                if (held != charging || phase is MatchPhase.MatchEnded) {
                    charging = null;
                    return;
                }
                if (usePowerUp.IsPressed()) {
                    return;
                }
                // Charge is read before clearing, since it returns -1 once charging is null.
                float strength = Charge;
                charging = null;
                items.ActivatePowerUp(actor, 0, strength);
                return;
            }
            if (!usePowerUp.WasPressedThisFrame()) {
                return;
            }
            PowerUpEntry entry = held != null ? items.EntryFor(held) : null;
            // During countdown a chargeable power-up fires at full strength rather than starting a
            // charge.
            if (entry == null || entry.ChargeSeconds <= 0 || phase == MatchPhase.Countdown) {
                items.ActivatePowerUp(actor, 0, 1f);
                return;
            }
            charging = held;
            chargeStarted = Time.time;
            chargeSeconds = entry.ChargeSeconds;
        }

        private float Steering(float held) {
            // Without mouse steering, no mouse or no focus, the wheel keeps its value and resumes
            // from it later.
            if (!MouseSteering || Mouse.current == null || !Application.isFocused) {
                return held;
            }

            // A wheel the mouse drives: how far the pointer travelled turns
            // it, and it stays where it was left while the mouse keeps moving.
            // What the keys say, if they say anything, wins; and a frame with
            // no mouse movement returns it towards straight.
            wheel = Turned(wheel, Mouse.current.delta.ReadValue().x, held, Time.deltaTime);
            // Held keys beyond the deadzone override the wheel; the wheel is still wound back
            // meanwhile.
            return Mathf.Abs(held) > Deadzone ? held : wheel;
        }

        /// <summary>One frame of the wheel: held keys win outright and let go of
        /// it, the mouse turns it by its travel, and a still pointer winds it
        /// back towards straight.</summary>
        public static float Turned(float wheel, float pixels, float held, float seconds,
            float perPixel = -1f) {
            // A negative default means the current preference is used; tests can pass their own
            // rate.
            if (perPixel < 0f) {
                perPixel = WheelPerPixel;
            }
            if (Mathf.Abs(held) > Deadzone) {
                // Held keys return the wheel at the same rate as an idle mouse, so releasing them
                // does not snap.
                return Mathf.MoveTowards(wheel, 0f, WheelReturn * seconds);
            }

            wheel = Mathf.Clamp(wheel + pixels * perPixel, -1f, 1f);
            // The deadzone here is in pixels: any movement under 0.01 pixel counts as still.
            return Mathf.Abs(pixels) < Deadzone ? Mathf.MoveTowards(wheel, 0f, WheelReturn * seconds) : wheel;
        }
    }
}
