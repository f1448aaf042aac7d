/*
 * Moves one car each fixed physics step from a VehicleCommands snapshot and a VehicleTuning asset.
 * A step runs in a set order: four ground rays, optional jump and dodge handling, kerb stepping
 * and corner settling, then throttle, boost and steering smoothing, and finally either air control
 * or ground driving. On the ground, driving runs either the drift model or the tyre model, and
 * then adds one summed acceleration along the ground. The collision callbacks record wall
 * contacts, nose-to-tail push cuts, jams and impact slide into fields, and later steps read them
 * by comparing stored step numbers with the `steps` counter. When `External` is set, the step only
 * measures grounding, slip and boost and adds no driving forces.
 */
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The car drives itself. It reads a tick of commands and, every fixed step, probes the
    /// ground under the hull and applies the forces: throttle along the ground, steering about
    /// the surface normal, tyre grip, drifts and boost, and jumps and air control off the ground.
    /// </summary>
    [RequireComponent(typeof(Rigidbody), typeof(BoxCollider))]
    public sealed class VehicleMotor : MonoBehaviour
    {
        /// <summary>
        /// First-jump velocity change along the car's up axis; the straight second jump reuses it.
        /// While the button stays held, JumpHoldLift is added as acceleration for up to JumpHold
        /// seconds, and always for at least JumpLeastHold.
        /// </summary>
        public const float JumpSpeed = 6.6f;
        public const float JumpHoldLift = 33f;
        public const float JumpHold = 0.2f;
        public const float JumpLeastHold = 0.025f;
        /// <summary>
        /// Seconds of `airTime` during which one second jump or dodge is still allowed; `CanFlip`
        /// uses the same window.
        /// </summary>
        public const float SecondJumpWindow = 1.25f;
        /// <summary>
        /// Dodge velocity kicks in m/s: forward stick scales DodgeSpeed, back stick scales
        /// DodgeBack, and the side kick grows with speed by up to DodgeSideGain. DodgeSeconds is
        /// how long one full flip turn lasts.
        /// </summary>
        public const float DodgeSpeed = 11.3f;
        public const float DodgeBack = 12f;
        public const float DodgeSideGain = 0.9f;
        public const float DodgeSeconds = 0.65f;
        /// <summary>
        /// Air boost acceleration in m/s², and the cap on maxAngularVelocity (rad/s) used while
        /// Aerial steers.
        /// </summary>
        public const float AirBoost = 22.5f;
        public const float AirSpinMost = 5.5f;
        /// <summary>
        /// Gravity multiplier for the Aerials mode; FixedUpdate adds the extra 0.4984709 ×
        /// Physics.gravity on each airborne step.
        /// </summary>
        public const float AerialGravity = 1.4984709f;
        /// <summary>
        /// Torque gains (rad/s² per unit of stick) and rate damping for Aerial's pitch, yaw and
        /// roll.
        /// </summary>
        private const float PitchPower = 12.46f;
        private const float YawPower = 9.11f;
        private const float RollPower = 38.34f;
        private const float PitchDamping = 2.8f;
        private const float YawDamping = 1.89f;
        private const float RollDamping = 4.47f;
        /// <summary>
        /// Stick length below which a second jump goes straight up instead of dodging.
        /// </summary>
        private const float FlipStick = 0.5f;
        /// <summary>
        /// Target spin rates (rad/s) and the gain that AirTrim passes to TurnInAir.
        /// </summary>
        private const float AirPitchRate = 2.4f;
        private const float AirRollRate = 2.4f;
        private const float AirLevelRate = 2f;
        private const float AirGain = 5f;
        /// <summary>
        /// How fast, in m/s per second, the eased speed cap `limit` may fall back to the current
        /// target top speed.
        /// </summary>
        public const float LimitEase = 3f;
        /// <summary>
        /// Entry and exit thresholds for UpdateDrift and Drift: speeds in m/s, throttle and steer
        /// as fractions, times in seconds, and angles in degrees.
        /// </summary>
        private const float HandbrakeDriftSpeed = 8f;
        private const float PowerDriftSpeed = 12f;
        private const float PowerDriftThrottle = 0.8f;
        private const float PowerDriftSteer = 0.6f;
        private const float PowerDriftAfter = 0.1f;
        private const float SteerDriftSpeed = 11f;
        private const float SteerDriftLock = 0.9f;
        private const float SteerDriftAfter = 0.25f;
        private const float DriftEndSpeed = 6f;
        private const float DriftSpin = 100f;
        private const float DriftEndAngle = 6f;
        private const float DriftYaw = 8f;
        private const float DriftFullSlip = 8f;
        private const float DriftSwing = 1.4f;
        private const float DriftPullIn = 0.25f;
        private const float HandbrakeDriftGrip = 0.5f;
        /// <summary>
        /// Upward velocity change and turn time for the turtle auto-flip.
        /// </summary>
        public const float AutoFlipHop = 4.5f;
        public const float AutoFlipSeconds = 0.4f;
        /// <summary>
        /// Length of the straight-down ray that measures `groundBelow`, and how close the ground
        /// must be to count as turtled.
        /// </summary>
        private const float GroundLook = 10f;
        private const float TurtleReach = 1.6f;
        /// <summary>
        /// A jam needs JamSeconds of continuous contact with both cars under JamSpeed m/s; JamPart
        /// is then the velocity change that pushes each car apart.
        /// </summary>
        private const float JamSeconds = 1f;
        private const float JamSpeed = 1.5f;
        private const float JamPart = 2.2f;
        /// <summary>
        /// Highest kerb step in metres, extra look-ahead distance, and the fastest planar speed at
        /// which stepping happens.
        /// </summary>
        private const float KerbStep = 0.35f;
        private const float KerbLook = 0.25f;
        private const float KerbPace = 0.5f;
        private const float KerbFastest = 14f;
        /// <summary>
        /// Rear-grip floor reached at full powerslide, and the rates per second at which the
        /// powerslide blends in and out.
        /// </summary>
        public const float PowerslideRear = 0.15f;
        public const float PowerslideIn = 5f;
        public const float PowerslideOut = 5f;
        /// <summary>
        /// Yaw-rate damping gain that Tyres uses when reversing in the Aerials mode.
        /// </summary>
        private const float HeadingHold = 8f;
        /// <summary>
        /// Settle only acts on a corner whose rise lies strictly between SettleFrom and SettleTo,
        /// and it counts at most SettleMost of that rise. StepUpKerb also reuses SettleFrom as
        /// extra lift.
        /// </summary>
        private const float SettleFrom = 0.02f;
        private const float SettleTo = 0.45f;
        private const float SettleMost = 0.25f;
        private const float SettleStrength = 120f;
        /// <summary>
        /// Angular damping on the Rigidbody in the air; on the ground, FixedUpdate also applies it
        /// as a manual torque on the non-yaw spin.
        /// </summary>
        private const float AngularDamping = 4f;
        /// <summary>
        /// Speed in m/s below which airborne yaw fades out and the hill-start help applies;
        /// LockAngle also uses it as the smallest divisor.
        /// </summary>
        private const float LowSpeedSteering = 7f;
        private const float ParkSpeed = 1.5f;
        private const float SpinGrip = 0.2f;
        private const float LeastHold = 0.5f;
        private const float RearBraking = 0.3f;
        private const float BoostOnTyres = 0.5f;
        private const float AssistRate = 8f;
        private const float HoldRate = 3f;
        /// <summary>
        /// Throttle above which drift power starts to build; power reaches 1 at full throttle,
        /// since (1 − 0.4) / 0.6 = 1.
        /// </summary>
        private const float DriftThrottle = 0.4f;
        private const float BurnoutStart = 1f;
        private const float DriftBoostAfter = 0.6f;
        private const float Gravity = 9.81f;
        private const float RollingDrag = 1f;
        /// <summary>
        /// Drive fades with the square of pace and reaches zero at PushFade × top speed.
        /// </summary>
        private const float PushFade = 1.15f;
        /// <summary>
        /// Hysteresis in degrees for `Sliding`: the flag turns on above SlideStarts and turns off
        /// only below SlideEnds.
        /// </summary>
        private const float SlideStarts = 15f;
        private const float SlideEnds = 10f;
        /// <summary>
        /// On this layer Probe casts with mask 0, so its rays hit nothing and the car never counts
        /// as grounded; kerb stepping is also skipped.
        /// </summary>
        public const int FallLayer = 30;
        private const bool TwoWheels = false;

        /// <summary>Every layer but the two the ground probes must not hit.</summary>
        private const int GroundMask = ~(1 << 6 | 1 << 14);

        /// <summary>
        /// Paired speed (m/s) and curvature (1/m) table for BallTurnRate. Both arrays must be the
        /// same length, and the speeds must rise.
        /// </summary>
        private static readonly float[] CurveSpeeds = { 0f, 11.3f, 22.6f, 33.9f, 39.55f, 56.5f };
        private static readonly float[] Curvatures = { 0.3053f, 0.1761f, 0.104f, 0.0608f, 0.0487f, 0.0389f };

        /// <summary>
        /// Both are read on every step; Recover resets Commands to default.
        /// </summary>
        public VehicleTuning Tuning;
        public VehicleCommands Commands;

        /// <summary>
        /// `jumpHeld` is last step's jump button, used for edge detection. `rising` keeps the car
        /// airborne after a jump until its vertical velocity stops being positive, and `holdLeft`
        /// is the remaining jump-hold time.
        /// </summary>
        private bool jumpHeld;
        private bool secondUsed;
        private bool rising;
        private float holdLeft;
        private float airTime;
        private float dodgeLeft;
        /// <summary>
        /// Eased top-speed cap carried between steps so that surplus speed, for example after
        /// boosting, bleeds off gradually.
        /// </summary>
        private float limit;
        /// <summary>
        /// Seconds that the power-over and steer-over drift conditions have held without a break.
        /// </summary>
        private float powerOver;
        private float steerOver;
        /// <summary>
        /// `driftAge` is the time since the drift began, `pullFrom` is the sideways tyre force
        /// carried into the drift, and `driftSide` is +1 or −1 for the side the drift turns to.
        /// </summary>
        private float driftAge;
        private float pullFrom;
        private float lastAcross;
        private int driftSide;
        private float autoFlipLeft;
        /// <summary>
        /// Step count of the current jam contact, and this car's cached actor for the
        /// participant-id tie-break.
        /// </summary>
        private int jamSteps;
        private VehicleActor jamActor;
        /// <summary>
        /// Mass at MassScale 1, worked out on the first scale change.
        /// </summary>
        private float baseMass;
        /// <summary>
        /// Count of handled fixed steps. `wallStep`, `pushCutUntil` and `jamStep` hold values of it
        /// so the code can tell how recent an event is.
        /// </summary>
        private int steps;
        private Vector3 wallTangent;
        /// <summary>
        /// Ramped forward throttle; it resets to 0 whenever throttle is not positive.
        /// </summary>
        private float drive;
        /// <summary>
        /// Last step's along-ground acceleration; Tyres reads it for load transfer.
        /// </summary>
        private float lastAlong;
        /// <summary>
        /// Burnout charge builds while the car is held in place, and releasing it starts a launch
        /// that lasts `launchTimer` seconds at `launchForce` times normal acceleration.
        /// </summary>
        private float burnoutCharge;
        private float launchTimer;
        private float launchForce;
        private bool burnoutCombo;
        private bool burnoutArmed;
        private float driftDuration;
        private float draftTime;
        private float slingshotTimer;
        private float twoWheelTimer;
        /// <summary>
        /// Cached tyre curve; it is rebuilt whenever PeakSlip or SlideGrip differs from the values
        /// kept in `tyrePeak` and `tyreSlide`.
        /// </summary>
        private Tyre tyre;
        /// <summary>
        /// Each probe point paired with how far the underside sits above the surface there; the
        /// height is 0 when the ray missed.
        /// </summary>
        private readonly (Vector3, float)[] corners = new (Vector3, float)[4];
        /// <summary>
        /// Starting at -10 leaves AlongWall off until a wall is noted. A `pushCutUntil` of -1 means
        /// no push cut, and a `handbrakeTime` of -1 means the handbrake is not held.
        /// </summary>
        private int wallStep = -10;
        private int pushCutUntil = -1;
        private float handbrakeTime = -1f;
        private float releasedGrip = 1f;
        private float tyrePeak = -1f;
        private float tyreSlide = -1f;

        /// <summary>
        /// Switches on the jump, dodge, air-control, powerslide and table-steering model.
        /// </summary>
        public bool Aerials { get; set; }

        /// <summary>
        /// The body's own maxAngularVelocity, saved before Aerial or AutoFlip lowers or raises it;
        /// -1 until it has been saved.
        /// </summary>
        private float groundSpinMost = -1f;

        /// <summary>
        /// Latched when boost energy runs out on a boost step, and cleared when the button is
        /// released or energy is added.
        /// </summary>
        private bool boostSpent;

        /// <summary>The game-mode multipliers. 1 is the naked car.</summary>
        public float SpeedMultiplier { get; set; } = 1f;

        /// <summary>
        /// Edge multiplies top speed together with SpeedMultiplier; the other three scale
        /// acceleration, boost recharge and lateral grip.
        /// </summary>
        public float Edge { get; set; } = 1f;
        public float AccelerationMultiplier { get; set; } = 1f;
        public float RechargeMultiplier { get; set; } = 1f;
        public float GripMultiplier { get; set; } = 1f;
        private float massScale = 1f;

        /// <summary>
        /// When set, Follow replaces driving and only measures the car's state.
        /// </summary>
        public bool External { get; set; }

        public bool Hovering { get; set; }

        public float HeldThrottle { get; set; }

        public float LaunchCharge { get; set; }

        /// <summary>
        /// PowerCut scales throttle and top speed by PowerShare, and it blocks boosting and
        /// recharge.
        /// </summary>
        public bool PowerCut { get; set; }

        public float PowerShare { get; set; }

        /// <summary>
        /// Heavier scales take smaller knocks and spins and also raise Body.mass. Example: mass
        /// 1200 at scale 1, then set to 2, gives 2400; setting 0.05 clamps to 0.1 and gives 120.
        /// </summary>
        public float MassScale
        {
            get => massScale;
            set
            {
                value = Mathf.Max(0.1f, value);
                if (Mathf.Approximately(value, massScale))
                    return;

                // Before Awake assigns Body, only the scale is stored.
                if (Body != null)
                {
                    // Dividing by the old scale recovers the unscaled mass, so repeated changes do
                    // not compound.
                    if (baseMass <= 0f)
                        baseMass = Body.mass / massScale;
                    Body.mass = baseMass * value;
                }

                massScale = value;
            }
        }

        /// <summary>
        /// Zeroes throttle, steering and handbrake, and cuts grip to SpinGrip.
        /// </summary>
        public bool SpinOut { get; set; }

        public bool EndlessBoost { get; set; }

        public Rigidbody Body { get; private set; }
        public Vector3 PrePhysicsVelocity { get; internal set; }
        public float BoostEnergy { get; set; }

        /// <summary>Forward speed on this body (m/s); negative is reversing.</summary>
        public float Speed => Body == null ? 0f : Vector3.Dot(Body.linearVelocity, Body.rotation * Vector3.forward);

        public bool IsGrounded { get; private set; }

        /// <summary>
        /// Impact slide from 0 to 1. It decays over ImpactRecovery seconds, scales grip down, and
        /// on the ground it becomes the angular damping.
        /// </summary>
        public float Slide { get; set; }
        public float Steer { get; private set; }
        public bool Boosting { get; private set; }
        public bool Braking { get; private set; }

        /// <summary>
        /// Sideways speed in m/s along the ground-plane right axis.
        /// </summary>
        public float SideSlip { get; private set; }

        /// <summary>The angle between where the car points and where it is travelling.</summary>
        public float SlipAngle { get; private set; }

        /// <summary>
        /// Set when the rear tyre slips past peak or a drift or launch is active; the next step
        /// uses it to send all drive to the rear.
        /// </summary>
        public bool RearLoose { get; private set; }

        public bool Sliding { get; private set; }

        public bool CanFlip => !IsGrounded && !secondUsed && airTime < SecondJumpWindow;
        public bool Dodging => dodgeLeft > 0f;
        public bool JumpedThisStep { get; private set; }
        public bool InDrift { get; private set; }

        public float BurnoutCharge => burnoutCharge;
        public bool Launching => launchTimer > 0f;
        public bool Drafting { get; private set; }
        public float DraftStrength { get; private set; }
        public VehicleMotor DraftTarget { get; private set; }
        public bool DriftBoosted { get; internal set; }
        /// <summary>
        /// Counts as drifting after 0.25 s of sustained slip. This is separate from InDrift, which
        /// is the drift-model state.
        /// </summary>
        public bool Drifting => driftDuration > 0.25f;
        /// <summary>
        /// Charge is draft time over 1.2 s, clamped; for example 0.6 s gives 0.5.
        /// </summary>
        public float SlingshotCharge => Mathf.Clamp01(draftTime / 1.2f);
        public bool SlingshotReady => draftTime >= 1.2f;
        public bool SlingshotTriggered { get; internal set; }
        public bool Slingshotting => slingshotTimer > 0f;
        public bool TwoWheeling { get; private set; }
        public float TwoWheelTilt { get; private set; }
        public int TwoWheelSide { get; private set; }
        public bool TwoWheelLanded { get; internal set; }
        public int TwoWheelLandings { get; private set; }

        /// <summary>How far to probe for the floor.</summary>
        private float Reach => Tuning.BodySize.y / 2f + 0.7f;

        private void Awake()
        {
            // Boost starts full; an External car keeps its Rigidbody settings as they are.
            Body = GetComponent<Rigidbody>();
            BoostEnergy = Tuning.BoostCapacity;
            if (External)
                return;

            Body.mass = Tuning.Mass;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            // Lowers the centre of mass by 30 % of the body height, which makes the body harder to
            // tip.
            Body.centerOfMass = new Vector3(0f, -0.3f * Tuning.BodySize.y, 0f);
            // Scales only the yaw inertia, floored at 0.01 so it can never reach zero.
            if (!Mathf.Approximately(Tuning.YawInertia, 1f))
            {
                Vector3 inertia = Body.inertiaTensor;
                Body.inertiaTensor = new Vector3(inertia.x, Mathf.Max(0.01f, inertia.y * Tuning.YawInertia), inertia.z);
            }

            Body.angularDamping = AngularDamping;
        }

        private void FixedUpdate()
        {
            // While the world is held, no state changes at all, not even the step counter.
            if (PrototypeArena.WorldHeld)
                return;

            float dt = Time.fixedDeltaTime;
            // External cars skip all driving forces and only update their readings.
            if (External)
            {
                Follow(dt);
                return;
            }

            // Counted first, so collision callbacks that Unity runs after this step's simulation
            // store this step's number.
            steps++;
            // With ImpactRecovery 0.5 s and dt 0.02, Slide drops by 0.04 per step, so a full slide
            // clears in 25 steps. An ImpactRecovery of 0 or less clears it at once.
            Slide = Tuning.ImpactRecovery > 0f ? Mathf.Max(0f, Slide - dt / Tuning.ImpactRecovery) : 0f;
            PrePhysicsVelocity = Body.linearVelocity;
            Quaternion rotation = Body.rotation;
            Vector3 carUp = rotation * Vector3.up;
            // Aerials may override the probe result, for example to keep the car airborne on the
            // step it jumps.
            IsGrounded = Probe(rotation, carUp, out Vector3 groundNormal);
            if (Aerials)
                IsGrounded = AerialGround(IsGrounded, carUp);
            // Kerb stepping runs before Settle, and both rely on the corners that Probe stored
            // this step.
            if (IsGrounded)
                StepUpKerb(rotation, carUp, dt);
            if (IsGrounded)
                Settle(carUp);

            CarContacts.Under(Body, IsGrounded ? groundNormal : (Vector3?)null);
            // Grounded, the damping equals Slide, which is 0 without an impact. Airborne, it runs
            // from 4 down to 1 at Slide 1.
            Body.angularDamping = IsGrounded ? Slide : AngularDamping * (1f - 0.75f * Slide);

            float throttle = SpinOut ? 0f : Mathf.Clamp(Commands.Throttle, -1f, 1f) * (PowerCut ? PowerShare : 1f);
            bool handbrake = Commands.Handbrake && !SpinOut;
            // Powerslide keeps the button's effect on rear grip but always hands back false, so in
            // Aerials mode the handbrake path below never runs.
            if (Aerials)
                handbrake = Powerslide(handbrake, dt);

            // Forward throttle ramps up: with ThrottleResponse 0.25 s and dt 0.02 it rises 0.08
            // per step and reaches full after 13 steps. Reverse and zero throttle pass through
            // with no ramp.
            float driven = throttle;
            if (throttle > 0f && Tuning.ThrottleResponse > 0f)
                driven = drive = Mathf.Min(throttle, drive + dt / Tuning.ThrottleResponse);
            else
                drive = Mathf.Max(0f, throttle);

            // During a nose-to-tail push cut set by NoseToTail, forward throttle gives no drive.
            bool pushCut = steps <= pushCutUntil && throttle > 0f;
            if (pushCut)
                driven = drive = 0f;

            float speed = Vector3.Dot(Body.linearVelocity, rotation * Vector3.forward);
            float planarSpeed = Vector3.ProjectOnPlane(Body.linearVelocity, carUp).magnitude;

            // Burnout arms only on the step the handbrake-and-throttle combination starts, and
            // only when the car is grounded and below 1 m/s. Starting the combo at 2 m/s leaves it
            // unarmed for the whole hold.
            bool burnout = handbrake && throttle > 0.2f;
            if (!burnout)
                burnoutArmed = false;
            else if (!burnoutCombo)
                burnoutArmed = IsGrounded && planarSpeed < BurnoutStart;
            burnoutCombo = burnout;

            // Charging holds the car in place by zeroing drive; the charge fills in 0.85 s.
            if (burnoutArmed && planarSpeed < 3.5f && IsGrounded)
            {
                burnoutCharge = Mathf.MoveTowards(burnoutCharge, 1f, dt / 0.85f);
                drive = 0f;
                driven = 0f;
            }
            else
            {
                // Releasing the handbrake with throttle starts a launch. A charge of 0.5 gives a
                // timer of 0.55 s and a force of 0.95; any step that is not charging clears the
                // charge.
                if (burnoutCharge > 0.15f && throttle > 0.2f && !handbrake)
                {
                    launchTimer = Mathf.Lerp(0.35f, 0.75f, burnoutCharge);
                    launchForce = Mathf.Lerp(0.5f, 1.4f, burnoutCharge);
                }
                burnoutCharge = 0f;
            }

            // `handbrakeTime` is 0 on the first held step and then counts up. On release it
            // returns to -1 and the rear grip starts again from 0.
            if (handbrake)
            {
                handbrakeTime = handbrakeTime < 0f ? 0f : handbrakeTime + dt;
            }
            else if (handbrakeTime >= 0f)
            {
                handbrakeTime = -1f;
                releasedGrip = 0f;
            }

            // The bite runs from 1 at press down to 0 after HandbrakeBiteSeconds. With
            // HandbrakeRelease 0.5 s, released grip climbs back 0.04 per step.
            float bite = handbrakeTime >= 0f ? Mathf.Clamp01(1f - handbrakeTime / Tuning.HandbrakeBiteSeconds) : 0f;
            releasedGrip = Tuning.HandbrakeRelease > 0f ? Mathf.Min(1f, releasedGrip + dt / Tuning.HandbrakeRelease) : 1f;

            bool boosting = Boosts(throttle, dt) && !pushCut && !PowerCut;
            float recharge = PowerCut ? 0f : Tuning.BoostRecharge * RechargeMultiplier;
            // Energy is counted in seconds of boost: boosting drains 1 per second (nothing with
            // EndlessBoost), otherwise it recharges, and the result is clamped to capacity.
            BoostEnergy = Mathf.Clamp(BoostEnergy + (boosting ? (EndlessBoost ? 0f : -1f) : recharge) * dt, 0f, Tuning.BoostCapacity);

            float steering = SpinOut ? 0f : Mathf.Clamp(Commands.Steering, -1f, 1f);
            // A response of 0 or less gives a step of 2, which covers the whole -1..1 range at
            // once.
            float steerStep = Tuning.SteeringResponse > 0f ? dt / Tuning.SteeringResponse : 2f;
            // Returning toward centre or swapping sides moves twice as fast; with SteeringResponse
            // 0.1 s and dt 0.02, that is 0.2 per step turning in and 0.4 per step returning.
            if (Mathf.Abs(steering) < Mathf.Abs(Steer) || steering * Steer < 0f)
                steerStep *= 2f;
            Steer = Mathf.MoveTowards(Steer, steering, steerStep);

            Boosting = boosting;
            Braking = false;
            SideSlip = 0f;
            SlipAngle = 0f;
            // Last step's looseness decides this step's drive split and power-drift entry.
            bool wasLoose = RearLoose;
            RearLoose = false;

            if (!IsGrounded)
            {
                // Airborne yaw in degrees for this step. It fades in linearly up to 7 m/s and
                // follows the sign of forward speed, so reversing turns the other way.
                float yaw = Steer * TurnRate(speed) * Mathf.Clamp01(Mathf.Abs(speed) / LowSpeedSteering) * Mathf.Sign(speed) * dt;
                // A car tilted over 60° and moving under 3 m/s is torqued back toward world up
                // unless the player is steering it in the air.
                if (!Hovering && !Commands.AirControl && !Commands.Trim && Vector3.Angle(carUp, Vector3.up) > 60f
                    && Body.linearVelocity.sqrMagnitude < 9f)
                    Body.AddTorque(Vector3.Cross(carUp, Vector3.up).normalized * Tuning.AirLevelling, ForceMode.Acceleration);

                if (Aerials)
                    Aerial(rotation, boosting, dt);
                else
                    AirTrim();

                // A multiplier of 1 or less adds nothing, because Rigidbody gravity already
                // supplies the first 1×.
                float airGravity = Aerials ? AerialGravity : Tuning.AirGravity;
                if (airGravity > 1f && !Hovering)
                    Body.AddForce(Physics.gravity * (airGravity - 1f), ForceMode.Acceleration);

                if (!Hovering && !Commands.Trim && !Aerials)
                    Body.MoveRotation(Quaternion.AngleAxis(yaw * Tuning.AirSteering, Vector3.up) * rotation);

                // Leaving the ground clears all per-ground state, including drafting, slingshot
                // and any drift.
                lastAlong = 0f;
                Sliding = false;
                Drafting = false;
                DraftStrength = 0f;
                DraftTarget = null;
                draftTime = 0f;
                slingshotTimer = 0f;
                driftDuration = 0f;
                twoWheelTimer = 0f;
                TwoWheeling = false;
                TwoWheelTilt = 0f;
                EndDrift();
                return;
            }

            // Ground frame: `forward` is the nose flattened onto the averaged surface normal, and
            // `right` completes it.
            Vector3 surfaceUp = groundNormal;
            Vector3 forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, surfaceUp).normalized;
            Vector3 right = Vector3.Cross(surfaceUp, forward);
            float lateral = Vector3.Dot(Body.linearVelocity, right);
            SideSlip = lateral;
            Vector3 planar = Vector3.ProjectOnPlane(Body.linearVelocity, surfaceUp);
            float pace = planar.magnitude;
            // Signed degrees from nose to travel about the surface normal; it is left at 0 under 1
            // m/s, where the direction of travel is unreliable.
            SlipAngle = planar.sqrMagnitude > 1f ? Vector3.SignedAngle(forward, planar, surfaceUp) : 0f;
            float turning = Vector3.Dot(Body.angularVelocity, surfaceUp);
            // Damps every spin component except yaw about the surface normal, which the tyre and
            // drift code control.
            Body.AddTorque(-(Body.angularVelocity - surfaceUp * turning) * AngularDamping, ForceMode.Acceleration);

            UpdateDrafting(forward, pace, dt);
            // The cap never falls below the target and never lingers above pace. Example: boost
            // ends at 40 m/s with a new target of 30, and with LimitEase 3 and dt 0.02 the cap
            // steps 39.94, 39.88 and so on.
            float top = limit = Eased(limit, (boosting ? Tuning.BoostTopSpeed : Tuning.TopSpeed) * SpeedMultiplier * Edge
                * (Drafting ? 1.08f : 1f) * (slingshotTimer > 0f ? 1.14f : 1f), pace, dt);
            // PowerCut scales the applied cap only; the stored `limit` stays unscaled.
            if (PowerCut)
                top *= PowerShare;

            // Example: with top 30 and pace 20, fade is 0.58 and push is 0.66; push reaches 0 at
            // 34.5 m/s.
            float fade = Mathf.Clamp01(pace / (top * PushFade));
            float push = 1f - fade * fade;
            // Braking means throttle of more than 0.1 against a motion faster than 1 m/s.
            bool braking = Mathf.Abs(speed) > 1f && Mathf.Sign(throttle) != Mathf.Sign(speed) && Mathf.Abs(throttle) > 0.1f;
            Braking = braking;
            float accel = braking ? Tuning.Braking : Tuning.Acceleration * AccelerationMultiplier;

            // These front and rear longitudinal loads go to the tyre model to share each axle's
            // grip; the forward force itself is the `along` sum further down.
            float frontPush;
            float rearPush;
            if (braking)
            {
                float brake = accel * Mathf.Abs(throttle);
                frontPush = brake * 0.7f;
                rearPush = brake * RearBraking;
            }
            else
            {
                float driveForce = throttle > 0f ? driven * accel * push : 0f;
                // A rear that was loose last step takes all of the drive.
                float rearShare = wasLoose ? 1f : Tuning.RearDrive;
                frontPush = driveForce * (1f - rearShare);
                rearPush = driveForce * rearShare + (boosting ? Tuning.BoostAcceleration * push * BoostOnTyres : 0f);
            }

            if (!Aerials)
                UpdateDrift(throttle, handbrake, pace, wasLoose, dt);

            // Drift and Tyres are exclusive: one of them supplies all sideways force and yaw this
            // step.
            if (InDrift)
                Drift(surfaceUp, planar, pace, turning, throttle, handbrake);
            else
                Tyres(forward, right, surfaceUp, speed, lateral, turning, pace, frontPush, rearPush, handbrake, throttle);

            // A handbrake flick adds yaw in the steering direction that fades with the bite.
            if (handbrake && bite > 0f && Tuning.HandbrakeKick > 0f && !InDrift)
                Body.AddTorque(surfaceUp * (Steer * Tuning.HandbrakeKick * Mathf.Deg2Rad / Tuning.HandbrakeBiteSeconds * 2f * bite), ForceMode.Acceleration);

            // Drive applies only under the cap going forward, or above -ReverseSpeed going
            // backward. When braking, the signed throttle opposes the motion.
            float along = 0f;
            if (throttle >= 0f && pace < top || throttle < 0f && speed > -Tuning.ReverseSpeed)
                along += braking ? throttle * accel : driven * accel * push;
            if (boosting && pace < top)
                along += Tuning.BoostAcceleration * push;
            // Drafting adds up to 25 % of acceleration and refills boost at up to 0.3 s per
            // second.
            if (Drafting && pace < top && throttle > 0.2f)
            {
                along += Tuning.Acceleration * 0.25f * DraftStrength;
                BoostEnergy = Mathf.Clamp(BoostEnergy + 0.3f * DraftStrength * dt, 0f, Tuning.BoostCapacity);
            }
            if (slingshotTimer > 0f)
            {
                if (throttle > 0f && pace < top)
                    along += Tuning.Acceleration * 0.45f;
                slingshotTimer = Mathf.Max(0f, slingshotTimer - dt);
            }
            // The launch runs at full strength until the timer drops below 0.55 s and then fades
            // to 0. Marking the rear loose gives the next step an all-rear drive split.
            if (launchTimer > 0f && throttle > 0f && pace < top)
            {
                launchTimer -= dt;
                float launch = Mathf.Clamp01(launchTimer / 0.55f);
                along += Tuning.Acceleration * launchForce * launch;
                RearLoose = true;
            }
            else if (throttle <= 0.1f)
            {
                launchTimer = 0f;
            }

            if (InDrift && along > 0f)
                along *= Tuning.DriftPower;

            // With PowerCut, speed over the cap is shed by the coast and power-cut drag instead of
            // the direct pull-down.
            bool overLimit = PowerCut && pace > top;
            // Pull-down is twice the excess as deceleration; pace 32 over a cap of 30 gives 4
            // m/s².
            if (pace > top && !overLimit)
                Body.AddForce(-planar / pace * ((pace - top) * 2f), ForceMode.Acceleration);
            // Speed-proportional drag while coasting or handbraking; outside a drift, the
            // handbrake also adds the fading bite.
            if (Mathf.Abs(throttle) < 0.1f || handbrake || overLimit)
                along -= speed * ((handbrake ? Tuning.HandbrakeDrag + (InDrift ? 0f : Tuning.HandbrakeBite * bite) : Tuning.CoastDrag)
                    + (PowerCut ? Tuning.PowerCutDrag : 0f));
            // Rolling drag is capped at |speed| / dt, so it can stop the car but never reverse it
            // in one step.
            along -= Mathf.Sign(speed) * Mathf.Min(RollingDrag, Mathf.Abs(speed) / dt);
            // Hill-start help: uphill, `forward.y` is the sine of the slope, so driven × g × sine
            // cancels the slope's pull and fades out by 7 m/s.
            if (throttle > 0f && pace < LowSpeedSteering && forward.y > 0f)
                along += driven * forward.y * Gravity * Mathf.Clamp01(1f - pace / LowSpeedSteering);

            Body.AddForce(forward * along, ForceMode.Acceleration);
            lastAlong = along;

            // Sustained slip above 7 m/s builds `driftDuration`. Straightening out with throttle
            // after more than 0.6 s of it awards 0.4 s of boost once.
            if ((Mathf.Abs(SlipAngle) > 13f || Mathf.Abs(SideSlip) > 2.8f) && pace > 7f)
            {
                driftDuration += dt;
            }
            else
            {
                if (!Aerials && driftDuration > DriftBoostAfter && Mathf.Abs(SideSlip) < 1.4f && throttle > 0.1f)
                {
                    AddBoost(0.4f);
                    DriftBoosted = true;
                    driftDuration = 0f;
                }
                if (Mathf.Abs(SideSlip) < 1.2f)
                    driftDuration = 0f;
            }

            if (TwoWheeling)
            {
                if (twoWheelTimer > 0.5f)
                {
                    TwoWheelLanded = true;
                    TwoWheelLandings++;
                }
                TwoWheeling = false;
                twoWheelTimer = 0f;
            }

            TwoWheelTilt = Mathf.MoveTowards(TwoWheelTilt, 0f, dt * 160f);
            if (Mathf.Abs(TwoWheelTilt) > 0.5f)
            {
                float tilt = Mathf.DeltaAngle(Vector3.SignedAngle(surfaceUp, carUp, forward), TwoWheelTilt);
                Body.AddTorque(forward * (tilt * 20f), ForceMode.Acceleration);
            }

            // Parked with no throttle and no slide, the car cancels gravity's in-plane part so it
            // does not roll down slopes.
            if (Mathf.Abs(throttle) < 0.1f && Mathf.Abs(speed) < ParkSpeed && Slide <= 0f)
                Body.AddForce(-Vector3.ProjectOnPlane(Physics.gravity, surfaceUp), ForceMode.Acceleration);

            // A recent static wall contact nudges the heading along the wall.
            float wallTurn = AlongWall(forward, dt);
            if (wallTurn != 0f)
                Body.MoveRotation(Quaternion.AngleAxis(wallTurn, surfaceUp) * rotation);
        }

        private bool Probe(Quaternion rotation, Vector3 carUp, out Vector3 normal)
        {
            // The rays start at the centre's height, offset to points 90 % of the width apart and
            // 65 % of the length apart, and they cast along the car's own down axis.
            Vector3 carDown = -carUp;
            float halfX = Tuning.BodySize.x * 0.45f;
            float halfZ = Tuning.BodySize.z * 0.325f;
            Vector3 summed = Vector3.zero;
            int front = 0;
            int rear = 0;
            int corner = 0;

            void Sample(float x, float z)
            {
                Vector3 sample = Body.position + rotation * new Vector3(x, 0f, z);
                // `corner++ & 3` keeps the index in the four slots; the height is filled in only
                // when the ray hits.
                corners[corner++ & 3] = (sample, 0f);

                // A hit counts only when its normal is within 60° of the car's up axis, so walls
                // and steep faces are ignored.
                if (!Physics.Raycast(sample, carDown, out RaycastHit hit, Reach, gameObject.layer == FallLayer ? 0 : GroundMask, QueryTriggerInteraction.Ignore)
                    || Vector3.Dot(hit.normal, carUp) <= 0.5f)
                    return;

                summed += hit.normal;
                // The stored height is the hit distance minus half the body height, which is the
                // gap from the underside to the surface.
                corners[corner - 1 & 3].Item2 = hit.distance - Tuning.BodySize.y / 2f;
                if (z > 0f) front++; else rear++;
            }
            Sample(-halfX, halfZ);
            Sample(halfX, halfZ);
            Sample(-halfX, -halfZ);
            Sample(halfX, -halfZ);

            // Grounding needs at least one front hit and one rear hit; a single axle on a ledge
            // stays airborne.
            if (front == 0 || rear == 0 || summed.sqrMagnitude < 0.01f)
            {
                // When airborne, the reported normal is the car's own up axis.
                normal = carUp;
                return false;
            }

            normal = summed.normalized;
            return true;
        }

        private bool AerialGround(bool grounded, Vector3 carUp)
        {
            // A press is the first step on which the button is down.
            bool pressed = Commands.Jump && !jumpHeld;
            jumpHeld = Commands.Jump;
            JumpedThisStep = false;
            LookUnder(grounded, carUp);
            // `rising` lasts only while the car still moves upward.
            rising &= Body.linearVelocity.y > 0f;
            // Forcing airborne during the hold or the rise stops the jump step, and the steps just
            // after it, from grounding at once.
            if (holdLeft > 0f || rising)
                grounded = false;

            if (grounded)
            {
                secondUsed = false;
                airTime = dodgeLeft = 0f;
                // Restores the spin cap that Aerial or AutoFlip changed.
                if (groundSpinMost >= 0f)
                    Body.maxAngularVelocity = groundSpinMost;
                if (!pressed)
                    return true;

                // The jump is a velocity change along the car's up axis, so a tilted car jumps
                // tilted.
                Body.AddForce(carUp * JumpSpeed, ForceMode.VelocityChange);
                holdLeft = JumpHold;
                rising = JumpedThisStep = true;
                return false;
            }

            // On its roof, a press rights the car instead of jumping.
            if (pressed && Turtled)
            {
                AutoFlip();
                return false;
            }

            airTime += Time.fixedDeltaTime;
            // Only one second jump or dodge per airtime, and only inside the window.
            if (pressed && !secondUsed && airTime < SecondJumpWindow)
                SecondJump(Body.rotation);
            return false;
        }

        private void SecondJump(Quaternion rotation)
        {
            secondUsed = true;
            holdLeft = 0f;
            // The stick is read as x from steering and y from throttle; the jump becomes a dodge
            // only if its length is at least FlipStick.
            Vector2 stick = new Vector2(Mathf.Clamp(Commands.Steering, -1f, 1f), Mathf.Clamp(Commands.Throttle, -1f, 1f));
            if (stick.magnitude < FlipStick)
            {
                Body.AddForce(rotation * Vector3.up * JumpSpeed, ForceMode.VelocityChange);
                return;
            }

            Vector2 direction = stick.normalized;
            // When the nose points straight up or down, its flat projection vanishes, so the
            // flattened down axis is used as the heading instead.
            Vector3 ahead = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
            if (ahead.sqrMagnitude < 0.001f)
                ahead = Vector3.ProjectOnPlane(rotation * Vector3.down, Vector3.up);
            ahead = ahead.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, ahead);

            float top = Tuning.BoostTopSpeed * SpeedMultiplier;
            float forwardKick = direction.y >= 0f ? direction.y * DodgeSpeed : direction.y * DodgeBack;
            // The side kick grows with speed up to 1.9×; at boost top speed, full side stick gives
            // 11.3 × 1.9 ≈ 21.5 m/s.
            float sideKick = direction.x * DodgeSpeed * (1f + DodgeSideGain * Mathf.Clamp01(Body.linearVelocity.magnitude / Mathf.Max(1f, top)));
            Vector3 velocity = Body.linearVelocity;
            // A falling car keeps its horizontal velocity and stops falling, while rising velocity
            // is kept.
            if (velocity.y < 0f)
                velocity.y = 0f;
            Body.linearVelocity = velocity + ahead * forwardKick + side * sideKick;
            BeginDodge(direction);
        }

        private void Aerial(Quaternion rotation, bool boosting, float dt)
        {
            // Damping is done per axis below, so the body's own damping is turned off.
            Body.angularDamping = 0f;
            if (holdLeft > 0f)
            {
                // Lift continues while the button is held, and always for the first JumpLeastHold;
                // an early release ends the hold.
                if (Commands.Jump || JumpHold - holdLeft < JumpLeastHold)
                    Body.AddForce(rotation * Vector3.up * JumpHoldLift, ForceMode.Acceleration);
                else
                    holdLeft = 0f;
                holdLeft = Mathf.Max(0f, holdLeft - dt);
            }

            Vector3 right = rotation * Vector3.right;
            Vector3 up = rotation * Vector3.up;
            Vector3 forward = rotation * Vector3.forward;
            // Air boost pushes along the nose only while forward speed is under boost top speed.
            if (boosting && Vector3.Dot(Body.linearVelocity, forward) < Tuning.BoostTopSpeed * SpeedMultiplier)
                Body.AddForce(forward * AirBoost, ForceMode.Acceleration);

            // An auto-flip takes over the spin completely while it runs.
            if (AutoFlipStep(rotation, dt))
                return;

            // During a dodge the physical spin is held at zero; the flip shows through DodgeTurn.
            // On the step the dodge ends, normal air control resumes.
            if (dodgeLeft > 0f)
            {
                Body.angularVelocity = Vector3.zero;
                dodgeLeft -= dt;
                if (dodgeLeft > 0f)
                    return;
            }

            if (groundSpinMost < 0f)
                groundSpinMost = Body.maxAngularVelocity;
            Body.maxAngularVelocity = AirSpinMost;

            Vector3 spin = Body.angularVelocity;
            float pitch = Mathf.Clamp(Commands.Throttle, -1f, 1f);
            float steer = Mathf.Clamp(Commands.Steering, -1f, 1f);
            // Steering yaws the car, or rolls it while AirRoll is held.
            float yaw = Commands.AirRoll ? 0f : steer;
            float roll = Commands.AirRoll ? steer : 0f;
            float pitchRate = Vector3.Dot(spin, right);
            float yawRate = Vector3.Dot(spin, up);
            float rollRate = -Vector3.Dot(spin, forward);
            // Damping on an axis fades as its stick deflects. Pitch input 0.5 with a pitch rate of
            // 2 rad/s gives 6.23 − 2.8 × 2 × 0.5 = 3.43 rad/s²; roll damping always applies.
            float pitchTorque = PitchPower * pitch - PitchDamping * pitchRate * (1f - Mathf.Abs(pitch));
            float yawTorque = YawPower * yaw - YawDamping * yawRate * (1f - Mathf.Abs(yaw));
            float rollTorque = RollPower * roll - RollDamping * rollRate;
            Body.AddTorque(right * pitchTorque + up * yawTorque - forward * rollTorque, ForceMode.Acceleration);
        }

        private void ResetAerial()
        {
            // Called from Recover; it clears jump, dodge and flip state and restores the saved
            // spin cap.
            secondUsed = false;
            holdLeft = airTime = dodgeLeft = 0f;
            JumpedThisStep = false;
            Powersliding = 0f;
            dodgeAt = -10f;
            autoFlipLeft = 0f;
            Turtled = rising = false;
            if (groundSpinMost >= 0f && Body != null)
                Body.maxAngularVelocity = groundSpinMost;
        }

        private void AirTrim()
        {
            // With only AirControl held, both inputs are 0, so the car just levels toward world
            // up.
            if (Hovering || !Commands.AirControl && !Commands.Trim)
                return;

            float pitch = Commands.Trim ? Mathf.Clamp(Commands.Throttle, -1f, 1f) : 0f;
            float roll = Commands.Trim ? Mathf.Clamp(Commands.Steering, -1f, 1f) : 0f;
            // Impact slide weakens air control, and at Slide 1 it has no effect at all.
            TurnInAir(Body, pitch * AirPitchRate, roll * AirRollRate, 0f, AirLevelRate, AirGain, 1f - Slide);
        }

        internal static Vector3 TurnInAir(Rigidbody body, float pitch, float roll, float yaw, float level, float gain, float share = 1f)
        {
            Quaternion rotation = body.rotation;
            Vector3 up = rotation * Vector3.up;
            Vector3 right = rotation * Vector3.right;
            Vector3 forward = rotation * Vector3.forward;
            // Levelling turns about up × world up at a rate proportional to the tilt in radians.
            // With 30° of tilt and a level of 2, that is about 1.05 rad/s.
            Vector3 axis = Vector3.Cross(up, Vector3.up);
            float tilt = Vector3.Angle(up, Vector3.up) * Mathf.Deg2Rad;
            // When the car is exactly upright or inverted the cross product vanishes, so it rolls
            // about its forward axis.
            Vector3 levelling = (axis.sqrMagnitude > 1e-06f ? axis.normalized : forward) * (tilt * level);
            // A pitch or roll command removes the levelling on that axis so the two do not fight.
            if (Mathf.Abs(pitch) > 0.05f)
                levelling -= right * Vector3.Dot(levelling, right);
            if (Mathf.Abs(roll) > 0.05f)
                levelling -= forward * Vector3.Dot(levelling, forward);

            Vector3 wanted = right * pitch - forward * roll + Vector3.up * yaw + levelling;
            Vector3 spin = body.angularVelocity;
            if (share > 0f)
                body.AddTorque(((wanted - spin) * gain + spin * body.angularDamping) * Mathf.Clamp01(share), ForceMode.Acceleration);
            // The target rate is returned whether or not torque was applied.
            return wanted;
        }

        private bool Boosts(float throttle, float dt)
        {
            if (!Commands.Boost)
                boostSpent = false;

            // Grounded boosting needs forward throttle; in the Aerials mode the button alone is
            // enough.
            bool wants = Commands.Boost && (Aerials || throttle > 0f && IsGrounded);
            // Running dry latches `boostSpent` until the button is released or energy is added.
            if (wants && BoostEnergy <= dt)
                boostSpent = true;
            return wants && !boostSpent;
        }

        public void RefillBoost()
        {
            BoostEnergy = Tuning.BoostCapacity;
            boostSpent = false;
        }

        public void AddBoost(float seconds)
        {
            BoostEnergy = Mathf.Clamp(BoostEnergy + seconds, 0f, Tuning.BoostCapacity);
            boostSpent = false;
        }

        public static float Eased(float limit, float top, float pace, float dt)
        {
            // Example: with a target of 30, pace 35 and a limit of 36, the result is max(30,
            // min(35.94, 35)) = 35.
            return Mathf.Max(top, Mathf.Min(limit - LimitEase * dt, pace));
        }

        private void UpdateDrafting(Vector3 forward, float pace, float dt)
        {
            bool wasDrafting = Drafting;
            Drafting = false;
            DraftStrength = 0f;
            DraftTarget = null;
            // Drafting needs at least 12 m/s, and it is off in the Aerials mode.
            if (pace < 12f || Aerials)
            {
                draftTime = 0f;
                return;
            }

            VehicleActor self = GetComponent<VehicleActor>();
            if (self == null || self.Arena == null || self.Arena.Vehicles == null)
                return;

            Vector3 position = Body.position;
            var vehicles = self.Arena.Vehicles;
            float nearest = float.MaxValue;
            for (int i = 0; i < vehicles.Count; i++)
            {
                VehicleActor other = vehicles[i];
                if (other == null || other.ParticipantId == self.ParticipantId || other.Motor == null || other.Motor.Body == null)
                    continue;

                Vector3 toOther = other.Motor.Body.position - position;
                float distance = toOther.magnitude;
                // Only cars 3.5 to 16 m away are considered, and the nearest one that qualifies
                // wins.
                if (distance < 3.5f || distance > 16f || distance >= nearest)
                    continue;

                Vector3 direction = toOther / distance;
                Vector3 otherForward = other.Motor.Body.rotation * Vector3.forward;
                // The other car must face within about 35° of this heading and sit within about
                // 22° of straight ahead.
                if (Vector3.Dot(forward, otherForward) < 0.82f || Vector3.Dot(forward, direction) < 0.93f)
                    continue;

                nearest = distance;
                DraftTarget = other.Motor;
                // Strength runs from 0 at 16 m to 1 at 4.5 m; 10.25 m gives 0.5.
                DraftStrength = Mathf.Clamp01(Mathf.InverseLerp(16f, 4.5f, distance));
                Drafting = true;
            }

            if (Drafting)
            {
                draftTime += dt;
                return;
            }

            // Pulling out after at least 1.2 s in a draft, with throttle held, fires a 1.2 s
            // slingshot.
            if (wasDrafting && draftTime >= 1.2f && Commands.Throttle > 0.3f && pace > 11f)
            {
                slingshotTimer = 1.2f;
                SlingshotTriggered = true;
            }
            draftTime = 0f;
        }

        private void EndDrift()
        {
            InDrift = false;
            // Clears the entry timers as well, so a new drift has to build its conditions again.
            powerOver = steerOver = 0f;
        }

        private void UpdateDrift(float throttle, bool handbrake, float pace, bool wasLoose, float dt)
        {
            // Negated so that a positive slip lines up with a positive `driftSide`.
            float slip = -SlipAngle;
            if (InDrift)
            {
                // The drift ends below 6 m/s, on impact slide, power cut, spin out, slip beyond
                // 100°, slip more than 6° the wrong way, or small slip with the steering no longer
                // held into the drift and no handbrake.
                if (pace < DriftEndSpeed || Slide > 0.3f || PowerCut || SpinOut || Mathf.Abs(slip) > DriftSpin
                    || slip * driftSide < -DriftEndAngle
                    || Mathf.Abs(slip) < DriftEndAngle && Steer * driftSide < 0.3f && !handbrake)
                    EndDrift();
                return;
            }

            bool flooring = throttle >= PowerDriftThrottle;
            // Power-over needs throttle of at least 0.8, steer of at least 0.6, a rear that was
            // loose last step and more than 12 m/s, held for 0.1 s.
            powerOver = flooring && Mathf.Abs(Steer) >= PowerDriftSteer && wasLoose && pace > PowerDriftSpeed ? powerOver + dt : 0f;
            steerOver = flooring && Mathf.Abs(Steer) >= SteerDriftLock && pace > SteerDriftSpeed ? steerOver + dt : 0f;
            // Steer-over needs the same throttle, steer of at least 0.9 and more than 11 m/s for
            // 0.25 s; a handbrake flick with steer starts a drift at once.
            bool starts = handbrake && Mathf.Abs(Steer) > 0.3f && pace > HandbrakeDriftSpeed
                || powerOver >= PowerDriftAfter || steerOver >= SteerDriftAfter;
            if (!starts || Slide > 0.3f || PowerCut || SpinOut)
                return;

            InDrift = true;
            driftSide = Steer > 0f ? 1 : -1;
            powerOver = steerOver = 0f;
            driftAge = 0f;
            // The tyres' last sideways force on the drift side becomes the starting point of the
            // drift's pull.
            pullFrom = Mathf.Max(0f, lastAcross * driftSide);
        }

        private void Drift(Vector3 surfaceUp, Vector3 planar, float pace, float turning, float throttle, bool handbrake)
        {
            // UpdateDrift has already ended any drift under 6 m/s this step, so `pace` here is at
            // least 6 and safe to divide by.
            driftAge += Time.fixedDeltaTime;
            float slip = -SlipAngle * Mathf.Deg2Rad;
            float into = Mathf.Clamp01(Steer * driftSide);
            float against = Mathf.Clamp01(-Steer * driftSide);
            float power = handbrake ? 1f : Mathf.Clamp01((throttle - DriftThrottle) / 0.6f);
            // The target slip grows with the steer into the drift and with the drift power; for
            // example half steer at full throttle aims for half of DriftAngle.
            float target = driftSide * into * power * (handbrake ? Tuning.HandbrakeAngle : Tuning.DriftAngle) * Mathf.Deg2Rad;
            float share = handbrake ? HandbrakeDriftGrip : Tuning.DriftGrip;
            // Grip builds with slip and reaches full at 8° into the drift.
            float grip = Tuning.LateralGrip * GripMultiplier * share * Mathf.Clamp01(slip * driftSide * Mathf.Rad2Deg / DriftFullSlip);
            // Pull blends from the carried tyre force to full grip over 0.25 s.
            float pull = driftSide * Mathf.Lerp(Mathf.Min(pullFrom, grip), grip, driftAge / DriftPullIn);
            float most = TurnRate(pace) * Mathf.Deg2Rad;
            // Turning curvature is capped at the speed's normal turn rate.
            float curve = Mathf.Clamp(pull / pace, -most, most);
            pull = curve * pace;
            float swing = DriftSwing * (1f + against);
            // Yaw corrections toward the target slip are capped at ±1.4 rad/s, and
            // counter-steering widens both the cap and the gain.
            float yawRate = curve + Mathf.Clamp(HoldRate * (1f + 2f * against) * (target - slip), -swing, swing);
            // Drives the yaw rate toward the target with gain DriftYaw.
            Body.AddTorque(surfaceUp * ((yawRate - turning) * DriftYaw), ForceMode.Acceleration);

            Vector3 heading = planar / pace;
            Vector3 side = Vector3.Cross(surfaceUp, heading);
            // Subtracting the slope's side component of gravity keeps a drifting car from sliding
            // down a camber.
            float slope = Vector3.Dot(Vector3.ProjectOnPlane(Physics.gravity, surfaceUp), side);
            // Scrub drags against the direction of travel in proportion to |sin slip|.
            Body.AddForce(side * (pull - slope) - heading * (Tuning.DriftScrub * Mathf.Abs(Mathf.Sin(slip))), ForceMode.Acceleration);
            RearLoose = true;
            Sliding = Mathf.Abs(slip) > (Sliding ? SlideEnds : SlideStarts) * Mathf.Deg2Rad;
        }

        private void Tyres(Vector3 forward, Vector3 right, Vector3 surfaceUp, float speed, float lateral, float turning, float pace,
            float frontPush, float rearPush, bool handbrake, float throttle)
        {
            float dt = Time.fixedDeltaTime;
            // Rebuilt only when the tuning values change, which keeps tuning edits live.
            if (tyrePeak != Tuning.PeakSlip || tyreSlide != Tuning.SlideGrip)
            {
                tyre = new Tyre(Tuning.PeakSlip, Tuning.SlideGrip);
                tyrePeak = Tuning.PeakSlip;
                tyreSlide = Tuning.SlideGrip;
            }

            // Half the distance between the axles, the same offset Probe uses.
            float axle = Tuning.BodySize.z * 0.325f;
            // Acceleration moves load rearward. lastAlong 5 with LoadTransfer 0.5 gives 0.255, so
            // the front gets 0.245 of the grip and the rear 0.755; the shift is capped at ±0.4.
            float transfer = Mathf.Clamp(lastAlong * Tuning.LoadTransfer / Gravity, -0.4f, 0.4f);
            float grip = Tuning.LateralGrip * GripMultiplier * (1f - Slide) * (SpinOut ? SpinGrip : 1f);
            float frontGrip = (float)Tyre.Sideways(grip * (0.5f - transfer), frontPush, 0.5);
            // The rear grip also blends from HandbrakeGrip back to full as `releasedGrip`
            // recovers, and it falls with powerslide.
            float rearGrip = (float)Tyre.Sideways(grip * (0.5f + transfer) * Tuning.RearGrip, rearPush, 0.5)
                * Mathf.Lerp(Tuning.HandbrakeGrip, 1f, handbrake ? 0f : releasedGrip) * PowerslideHold;

            float wheel = Steer * LockAngle(speed);
            float sin = Mathf.Sin(wheel);
            float cos = Mathf.Cos(wheel);
            // Yaw adds to the lateral speed at the front contact and subtracts from it at the
            // rear; the front value is then turned into the steered wheel's frame.
            float frontLateral = lateral + turning * axle;
            float frontSide = frontLateral * cos - speed * sin;
            float frontRoll = frontLateral * sin + speed * cos;
            float rearLateral = lateral - turning * axle;
            float rearSlip = (float)Tyre.SlipAngle(rearLateral, speed);
            // Change in sideways speed at a contact per unit of acceleration over one step,
            // counting the yaw it also causes. Limit caps each axle's force at what would just
            // cancel its sideways speed within one step.
            float reach = dt * (1f + axle * axle * Body.mass / (Body.inertiaTensor.y * Tuning.TurnInertia));
            float frontPull = Limit(-frontGrip * (float)tyre.Pull(Tyre.SlipAngle(frontSide, frontRoll)), -frontSide / reach);
            float rearPull = Limit(-rearGrip * (float)tyre.Pull(rearSlip), -rearLateral / reach);
            // The front force splits into a sideways part and a drag part along the nose, using
            // the wheel angle.
            float across = frontPull * cos + rearPull;
            float back = -frontPull * sin;
            Body.AddForce(right * across + forward * back, ForceMode.Acceleration);
            lastAcross = across;

            bool reversing = Aerials && speed < -1f && throttle > 0.1f;
            // Reversing with throttle under Aerials holds the heading instead of steering from
            // tyre yaw.
            if (reversing)
                Body.AddTorque(-surfaceUp * (turning * HeadingHold), ForceMode.Acceleration);
            else
                Body.AddTorque(surfaceUp * (axle * (frontPull * cos - rearPull) * Body.mass / Tuning.TurnInertia), ForceMode.Force);

            // The rear counts as loose only above 7 m/s, when rear slip exceeds PeakSlip.
            RearLoose = pace > 7f && Mathf.Abs(rearSlip) > Tuning.PeakSlip * Mathf.Deg2Rad;
            Sliding = pace > 7f && Mathf.Abs(rearSlip) > (Sliding ? SlideEnds : SlideStarts) * Mathf.Deg2Rad;

            // Drift assist steers the yaw rate toward the path the lateral force is bending the
            // car along, plus a correction toward a target slip.
            if (RearLoose && Tuning.DriftAssist > 0f && !slideHeld && !reversing)
            {
                float slip = -SlipAngle * Mathf.Deg2Rad;
                int side = rearSlip < 0f ? 1 : -1;
                float into = Mathf.Clamp01(Steer * side);
                float want = Aerials ? 0f : into * (handbrake ? 1f : Mathf.Clamp01((throttle - DriftThrottle) / 0.6f));
                float target = side * want * (handbrake ? Tuning.HandbrakeAngle : Tuning.DriftAngle) * Mathf.Deg2Rad;
                // There is no correction past HandbrakeAngle + 15° of slip, or when steering into
                // the slide with no throttle power.
                float correct = Mathf.Abs(slip) > (Tuning.HandbrakeAngle + SlideStarts) * Mathf.Deg2Rad || want <= 0f && into > 0f
                    ? 0f
                    : HoldRate * (target - slip) * (1f - Slide);
                // A correction that would widen the slip fades in from 0 at 7 m/s to full at 14
                // m/s.
                if (correct * side > 0f)
                    correct *= Mathf.Clamp01(pace / 7f - 1f);
                // Yaw rate of the velocity direction produced by this step's tyre forces.
                float path = (across * speed - back * lateral) / (pace * pace);
                int gain = Aerials && Powersliding > 0f ? 3 : 1;
                Body.AddTorque(surfaceUp * (Tuning.DriftAssist * AssistRate * gain * (correct - (turning - path))), ForceMode.Acceleration);
            }

            if (Tuning.DriftCarry > 0f && pace > 0.5f && Mathf.Abs(speed) > 0.5f)
            {
                // Speed that sideways grip scrubs off is partly put back along the nose. The
                // amount is full once |speed| is at least half of pace.
                float scrubbed = -across * lateral / pace;
                if (scrubbed > 0f)
                    Body.AddForce(forward * (Mathf.Sign(speed) * Tuning.DriftCarry * Mathf.Clamp01(2f * Mathf.Abs(speed) / pace) * scrubbed),
                        ForceMode.Acceleration);
            }
        }

        private static float Limit(float pull, float most)
        {
            // Keeps the tyre force unless it is larger than the one-step cap, and then uses the
            // cap with its sign.
            return Mathf.Abs(pull) > Mathf.Abs(most) ? most : pull;
        }

        private float LockAngle(float speed)
        {
            // Bicycle-model lock angle in radians with a wheelbase of 0.65 × length. A turn rate
            // of 60°/s at 10 m/s on a 4 m body gives atan(1.047 × 2.6 / 10) ≈ 15°.
            return Mathf.Atan(TurnRate(speed) * Mathf.Deg2Rad * Tuning.BodySize.z * 0.65f / Mathf.Max(Mathf.Abs(speed), LowSpeedSteering));
        }

        private float TurnRate(float speed)
        {
            // Returns degrees per second.
            float pace = Mathf.Abs(speed);
            if (Aerials)
                return BallTurnRate(pace);
            if (Tuning.TopSpeed <= LowSpeedSteering)
                return Tuning.SteeringDegrees;
            // Steering blends from SteeringDegrees at 7 m/s to TopSpeedSteeringDegrees at top
            // speed.
            if (pace <= Tuning.TopSpeed)
                return Mathf.Lerp(Tuning.SteeringDegrees, Tuning.TopSpeedSteeringDegrees, Mathf.InverseLerp(LowSpeedSteering, Tuning.TopSpeed, pace));
            // Above top speed the rate falls as top / pace; 45 m/s on a top of 30 gives two thirds
            // of the rate.
            return Tuning.TopSpeedSteeringDegrees * Tuning.TopSpeed / pace;
        }

        private float AlongWall(Vector3 forward, float dt)
        {
            // Active only within 2 steps of a noted wall contact.
            if (Tuning.WallAlign <= 0f || steps - wallStep > 2)
                return 0f;

            float angle = Vector3.SignedAngle(Vector3.ProjectOnPlane(forward, Vector3.up), wallTangent, Vector3.up);
            // A heading within WallGlanceAngle of the wall turns toward it at most WallAlign × dt
            // degrees per step; 90°/s at dt 0.02 allows 1.8°.
            return Mathf.Abs(angle) > Tuning.WallGlanceAngle ? 0f : Mathf.Clamp(angle, -Tuning.WallAlign * dt, Tuning.WallAlign * dt);
        }

        /// <summary>
        /// Distance straight down from the body centre, or GroundLook when nothing is hit.
        /// </summary>
        private float groundBelow = 10f;

        /// <summary>True while the car is on its roof near the ground and nearly still.</summary>
        public bool Turtled { get; private set; }

        /// <summary>
        /// Starting at -10 keeps DodgeTurn at identity until the first dodge.
        /// </summary>
        private float dodgeAt = -10f;

        /// <summary>
        /// Local axis of the dodge flip.
        /// </summary>
        private Vector3 dodgeAxis = Vector3.right;

        /// <summary>The dodge's rotation at `time` -- identity before and after.</summary>
        public Quaternion DodgeTurn(float time)
        {
            // One full turn over DodgeSeconds: at a quarter of 0.65 s (0.1625 s), the turn is 90°.
            float cycle = (time - dodgeAt) / DodgeSeconds;
            return cycle > 0f && cycle < 1f
                ? Quaternion.AngleAxis(360f * cycle, dodgeAxis)
                : Quaternion.identity;
        }

        /// <summary>How far the turned chassis reaches below the ground under it, or zero.</summary>
        public float DodgeLift(Quaternion turn)
        {
            if (turn == Quaternion.identity)
                return 0f;

            Vector3 half = Tuning.BodySize / 2f;
            var m = Matrix4x4.Rotate(Body.rotation * turn);
            // Row 1 of the matrix holds the world-up parts of the box axes, so `apex` is the box's
            // vertical half-extent after turning. Half sizes of 1, 0.5 and 2 turned on end give 2,
            // and over groundBelow 0.6 that returns 1.4.
            float apex = Mathf.Abs(m.m10) * half.x + Mathf.Abs(m.m11) * half.y + Mathf.Abs(m.m12) * half.z;
            return Mathf.Max(0f, apex - groundBelow);
        }

        public Vector3 DodgeSpinAt(float time)
        {
            Quaternion turn = DodgeTurn(time);
            // World angular velocity of the flip, 2π / 0.65 ≈ 9.67 rad/s while it lasts, and zero
            // otherwise.
            return turn == Quaternion.identity ? Vector3.zero : Body.rotation * dodgeAxis * (360f * Mathf.Deg2Rad / DodgeSeconds);
        }

        private void BeginDodge(Vector2 stick)
        {
            // Clears spin so that the flip starts from rest.
            Body.angularVelocity = Vector3.zero;
            // Forward stick becomes the local x axis and side stick the negated local z axis, so a
            // straight dodge spins about one body axis.
            dodgeAxis = new Vector3(stick.y, 0f, -stick.x).normalized;
            dodgeAt = Time.fixedTime;
            dodgeLeft = DodgeSeconds;
        }

        private void LookUnder(bool grounded, Vector3 carUp)
        {
            // The ground distance is kept fresh during a flip even while grounded, for DodgeLift.
            bool flipping = Time.fixedTime - dodgeAt < DodgeSeconds;
            if (!flipping && grounded)
            {
                Turtled = false;
                return;
            }

            groundBelow = Physics.Raycast(Body.position, Vector3.down, out RaycastHit between, GroundLook, GroundMask, QueryTriggerInteraction.Ignore) ? between.distance : GroundLook;

            // Turtled means airborne with no auto-flip running, ground within 1.6 m, under 5 m/s
            // and tilted more than 60°.
            bool turtled = !grounded && autoFlipLeft <= 0f && groundBelow < TurtleReach
                && Body.linearVelocity.sqrMagnitude < 25f && Vector3.Angle(carUp, Vector3.up) > 60f;
            Turtled = turtled;
        }

        /// <summary>Hop the car and start rolling its roof back toward world up.</summary>
        private void AutoFlip()
        {
            // Uses up the second jump, and raises the spin cap so the roll can reach the rate that
            // AutoFlipStep sets.
            autoFlipLeft = AutoFlipSeconds;
            secondUsed = true;
            if (groundSpinMost < 0f)
                groundSpinMost = Body.maxAngularVelocity;
            Body.maxAngularVelocity = 12f;

            Body.AddForce(Vector3.up * AutoFlipHop, ForceMode.VelocityChange);
        }

        private bool AutoFlipStep(Quaternion rotation, float dt)
        {
            if (autoFlipLeft <= 0f)
                return false;

            Vector3 roof = rotation * Vector3.up;
            Vector3 axis = Vector3.Cross(roof, Vector3.up);
            Vector3 turnAxis = axis.sqrMagnitude < 1e-6f ? rotation * Vector3.forward : axis;
            // Rotates the remaining angle in the remaining time; inverted with 0.4 s left that is
            // π / 0.4 ≈ 7.85 rad/s.
            Body.angularVelocity = turnAxis.normalized * (Vector3.Angle(roof, Vector3.up) * Mathf.Deg2Rad / Mathf.Max(autoFlipLeft, dt));
            autoFlipLeft -= dt;
            // Stops the spin on the last step so the car does not carry on rolling.
            if (autoFlipLeft <= 0f)
                Body.angularVelocity = Vector3.zero;
            // While flipping, Aerial skips dodge handling and stick control.
            return true;
        }

        /// <summary>How many times this car has pushed a jammed pair apart.</summary>
        public int Parted { get; private set; }

        private int jamStep = -10;

        private void Unjam(Collision collision)
        {
            // Only acts against another car with a motor.
            if (collision.rigidbody == null || !collision.rigidbody.TryGetComponent(out VehicleMotor other)
                || other.Body == null)
                return;

            if (jamActor == null && !TryGetComponent(out jamActor))
                return;

            // Only the car with the lower participant id pushes, so a pair is parted by one side.
            if (!other.TryGetComponent(out VehicleActor otherActor)
                || jamActor.ParticipantId > otherActor.ParticipantId)
                return;

            // A gap of more than one step without contact restarts the count.
            if (steps - jamStep > 1)
                jamSteps = 0;
            // Several stay callbacks in one step count once.
            bool first = jamStep != steps;
            jamStep = steps;

            // Either car moving over 1.5 m/s means they are not jammed.
            if (Body.linearVelocity.sqrMagnitude > JamSpeed * JamSpeed || other.Body.linearVelocity.sqrMagnitude > JamSpeed * JamSpeed)
            {
                jamSteps = 0;
                return;
            }

            if (first)
                jamSteps++;
            // At dt 0.02, a jam needs 50 consecutive slow steps.
            if (jamSteps * Time.fixedDeltaTime < JamSeconds)
                return;

            jamSteps = 0;
            Vector3 across = Body.position - other.Body.position;
            across.y = 0f;
            // Cars with centres stacked on each other are pushed along this car's right axis.
            across = across.sqrMagnitude > 0.0001f ? across.normalized : Body.rotation * Vector3.right;
            // Each car gets an opposite horizontal velocity change of 2.2 m/s.
            Body.AddForce(across * JamPart, ForceMode.VelocityChange);
            other.Body.AddForce(-across * JamPart, ForceMode.VelocityChange);
            Parted++;
        }

        /// <summary>Lifts the body onto a low kerb just ahead of it in its direction of travel.</summary>
        private void StepUpKerb(Quaternion rotation, Vector3 carUp, float dt)
        {
            if (Hovering || gameObject.layer == FallLayer)
                return;

            Vector3 velocity = Vector3.ProjectOnPlane(Body.linearVelocity, carUp);
            float speed = velocity.magnitude;
            // Kerbs are climbed only between 0.5 and 14 m/s.
            if (speed < 0.5f || speed > KerbFastest)
                return;

            Vector3 direction = velocity / speed;
            Vector3 half = Tuning.BodySize / 2f;
            Vector3 ahead = Quaternion.Inverse(rotation) * direction;
            // Look distance is the box's half-extent along the direction of travel, plus one step
            // of travel, plus 0.25 m.
            float look = Mathf.Abs(ahead.x) * half.x + Mathf.Abs(ahead.z) * half.z + speed * dt + KerbLook;

            Vector3 floor = Body.position - carUp * half.y;
            // A low ray must hit a face steeper than 60°, and a ray 0.4 m up must find nothing, so
            // only short obstacles qualify.
            if (!Physics.Raycast(floor + carUp * 0.04f, direction, out RaycastHit wall, look, GroundMask, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(wall.normal, carUp) > 0.5f
                || Physics.Raycast(floor + carUp * 0.4f, direction, look + 0.3f, GroundMask, QueryTriggerInteraction.Ignore))
                return;

            // A down ray just past the face must find a fairly flat top within reach.
            if (!Physics.Raycast(wall.point + direction * 0.2f + carUp * 0.45f, -carUp, out RaycastHit top, 0.65f, GroundMask, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(top.normal, carUp) < 0.7f)
                return;

            float skirt = Vector3.Dot(top.point - floor, carUp);
            // The top must be between 0.01 and 0.35 m above the underside.
            if (skirt <= 0.01f || skirt > KerbStep)
                return;

            // Moves the body up directly; a 0.15 m kerb lifts it by 0.17 m.
            Body.position += carUp * (skirt + SettleFrom);
        }

        public float Powersliding { get; private set; }
        /// <summary>
        /// Rear grip factor; Powersliding 0.5 gives 0.575.
        /// </summary>
        private float PowerslideHold => Mathf.Lerp(1f, PowerslideRear, Powersliding);
        private bool slideHeld;

        /// <summary>While the button is held the rear grip falls toward <see cref="PowerslideRear"/>;
        /// the handbrake itself is never applied.</summary>
        private bool Powerslide(bool held, float dt)
        {
            // Tyres reads the held state to switch off drift assist.
            slideHeld = held;
            Powersliding = Mathf.MoveTowards(Powersliding, held ? 1f : 0f, (held ? PowerslideIn : PowerslideOut) * dt);
            return false;
        }

        /// <summary>The heading curve, sampled into a straight line between the table's points.</summary>
        private static float BallTurnRate(float speed)
        {
            // Speeds past the table's end keep its last curvature.
            float curvature = Curvatures[Curvatures.Length - 1];
            for (int i = 1; i < CurveSpeeds.Length; i++)
            {
                if (speed <= CurveSpeeds[i])
                {
                    curvature = Mathf.Lerp(Curvatures[i - 1], Curvatures[i],
                        Mathf.InverseLerp(CurveSpeeds[i - 1], CurveSpeeds[i], speed));
                    break;
                }
            }

            // Yaw rate is speed × curvature, with speed floored at 7 m/s. At 16.95 m/s the
            // curvature is 0.14005, giving about 2.37 rad/s or 136°/s.
            return Mathf.Max(speed, 7f) * curvature * Mathf.Rad2Deg;
        }

        /// <summary>Pulls each corner that hovers slightly above the ground down onto it.</summary>
        private void Settle(Vector3 carUp)
        {
            // Uses the corner heights that Probe stored this step.
            if (Hovering || Aerials)
                return;

            foreach ((Vector3 point, float rise) in corners)
            {
                if (!(rise is > SettleFrom and < SettleTo))
                    continue;

                // Each corner's share of the pull is capped; mass 1200 with a rise of 0.1 gives
                // 0.1 × 120 × 1200 / 4 = 3600 N.
                Body.AddForceAtPosition(-carUp * (Mathf.Min(rise, SettleMost) * SettleStrength *
                    Body.mass / corners.Length), point, ForceMode.Force);
            }
        }

        /// <summary>
        /// Read-only mirrors of the wall-align and push-cut conditions.
        /// </summary>
        internal bool TraceAlongWall => Tuning != null
            && Tuning.WallAlign > 0f && steps - wallStep <= 2;
        internal bool TracePushCut => steps <= pushCutUntil;

        private void OnCollisionStay(Collision collision)
        {
            // All three checks run on every stay callback.
            NoteWall(collision);
            NoseToTail(collision);
            Unjam(collision);
        }

        private void NoseToTail(Collision collision)
        {
            // Applies only between two cars, when a push-cut time is set.
            if (Tuning.NosePushCut <= 0f || collision.rigidbody == null || collision.contactCount == 0)
                return;

            if (!collision.rigidbody.TryGetComponent<VehicleMotor>(out _))
                return;

            Vector3 forward = Body.rotation * Vector3.forward;
            // This car must be moving forward at NosePushSpeed or faster, behind the other car and
            // facing within about 45° of it.
            if (Vector3.Dot(Body.linearVelocity, forward) < Tuning.NosePushSpeed)
                return;
            if (Vector3.Dot(collision.rigidbody.position - Body.position, forward) <= 0f)
                return;
            if (Vector3.Dot(collision.rigidbody.rotation * Vector3.forward, forward) < 0.7f)
                return;

            // Only contacts more than 30 % of the length ahead of the centre count as nose
            // contacts.
            float nose = Tuning.BodySize.z * 0.3f;
            for (int i = 0; i < collision.contactCount; i++)
            {
                if (Vector3.Dot(collision.GetContact(i).point - Body.position, forward) > nose)
                {
                    // Example: NosePushCut 0.3 s at dt 0.02 blocks forward drive for 15 steps.
                    pushCutUntil = steps + Mathf.CeilToInt(Tuning.NosePushCut / Time.fixedDeltaTime);
                    return;
                }
            }
        }

        public void Recover(Vector3 position, Quaternion rotation)
        {
            // Teleports the car and clears every piece of per-step, drift, draft, launch and
            // aerial state, so the next step starts from rest.
            Body.position = position;
            Body.rotation = rotation;
            Body.linearVelocity = Vector3.zero;
            Body.angularVelocity = Vector3.zero;
            PrePhysicsVelocity = Vector3.zero;
            // Commands reset as well, so input from before the reset is not replayed.
            Commands = default;
            Slide = 0f;
            Steer = 0f;
            Boosting = Braking = false;
            SideSlip = 0f;
            wallStep = -10;
            drive = 0f;
            handbrakeTime = -1f;
            releasedGrip = 1f;
            lastAlong = 0f;
            RearLoose = Sliding = false;
            SlipAngle = 0f;
            burnoutCharge = launchTimer = 0f;
            burnoutCombo = burnoutArmed = false;
            EndDrift();
            driftDuration = 0f;
            draftTime = slingshotTimer = 0f;
            twoWheelTimer = TwoWheelTilt = 0f;
            TwoWheeling = false;
            DriftBoosted = SlingshotTriggered = TwoWheelLanded = false;
            ResetAerial();
        }

        private void Follow(float dt)
        {
            // Keeps the step counter, slide decay and grounding current for a car whose movement
            // is applied elsewhere.
            steps++;
            Slide = Tuning.ImpactRecovery > 0f ? Mathf.Max(0f, Slide - dt / Tuning.ImpactRecovery) : 0f;
            PrePhysicsVelocity = Body.linearVelocity;
            Quaternion rotation = Body.rotation;
            IsGrounded = Probe(rotation, rotation * Vector3.up, out Vector3 groundNormal);

            // Unlike FixedUpdate, PowerCut zeroes throttle here instead of scaling it.
            float throttle = PowerCut || SpinOut ? 0f : Mathf.Clamp(Commands.Throttle, -1f, 1f);
            Steer = SpinOut ? 0f : Mathf.Clamp(Commands.Steering, -1f, 1f);
            float speed = Vector3.Dot(Body.linearVelocity, rotation * Vector3.forward);
            Braking = Mathf.Abs(speed) > 1f && Mathf.Sign(throttle) != Mathf.Sign(speed) && Mathf.Abs(throttle) > 0.1f;
            Boosting = Boosts(throttle, dt);
            float recharge = PowerCut ? 0f : Tuning.BoostRecharge * RechargeMultiplier;
            BoostEnergy = Mathf.Clamp(BoostEnergy + (Boosting ? (EndlessBoost ? 0f : -1f) : recharge) * dt, 0f, Tuning.BoostCapacity);

            bool wasSliding = Sliding;
            SideSlip = SlipAngle = 0f;
            RearLoose = Sliding = false;
            if (!IsGrounded)
            {
                // Air trim still applies to an External car.
                AirTrim();
                return;
            }

            Vector3 forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, groundNormal).normalized;
            Vector3 planar = Vector3.ProjectOnPlane(Body.linearVelocity, groundNormal);
            SideSlip = Vector3.Dot(Body.linearVelocity, Vector3.Cross(groundNormal, forward));
            SlipAngle = planar.sqrMagnitude > 1f ? Vector3.SignedAngle(forward, planar, groundNormal) : 0f;
            // The same 15° and 10° hysteresis as the driven path, with the rear reported loose
            // whenever sliding.
            Sliding = planar.magnitude > 7f && Mathf.Abs(SlipAngle) > (wasSliding ? SlideEnds : SlideStarts);
            RearLoose = Sliding;
        }

        public void Spin(float degreesPerSecond, float keep)
        {
            // Heavier cars spin less and keep more speed. At massScale 2, 360°/s becomes 180°/s
            // and a keep of 0.5 becomes 0.75.
            degreesPerSecond /= massScale;
            keep = Mathf.Lerp(keep, 1f, 1f - 1f / massScale);
            Vector3 velocity = Body.linearVelocity;
            // Scales only the horizontal velocity; vertical speed is kept.
            Body.linearVelocity = new Vector3(velocity.x * keep, velocity.y, velocity.z * keep);
            Body.angularVelocity = Body.rotation * Vector3.up * (degreesPerSecond * Mathf.Deg2Rad);
            Slide = 1f;
        }

        public void Knock(Vector3 velocityChange)
        {
            // The velocity change and the slide both shrink with mass; scale 2 halves the push and
            // sets Slide to at least 0.5.
            Body.AddForce(velocityChange / massScale, ForceMode.VelocityChange);
            Slide = Mathf.Max(Slide, 1f / massScale);
        }

        private void OnCollisionEnter(Collision collision)
        {
            NoteWall(collision);
            NoseToTail(collision);
            // Impact slide comes only from other cars, and only when ImpactRecovery is positive.
            if (Tuning.ImpactRecovery <= 0f || collision.rigidbody == null || collision.rigidbody.GetComponent<VehicleMotor>() == null)
                return;

            // Impulse divided by mass is this car's velocity change; its sideways part sets the
            // slide, so 3 m/s against an ImpactFullSlide of 6 gives 0.5.
            Vector3 hit = collision.impulse / Body.mass;
            float side = Mathf.Abs(Vector3.Dot(hit, Body.rotation * Vector3.right));
            Slide = Mathf.Max(Slide, Mathf.Clamp01(side / Tuning.ImpactFullSlide));
            // Knockback applies only when the sideways hit outweighs the forward part.
            if (Tuning.HitKnockback <= 0f || side <= Mathf.Abs(Vector3.Dot(hit, Body.rotation * Vector3.forward)))
                return;

            Vector3 away = Vector3.ProjectOnPlane(Body.position - collision.rigidbody.position, Vector3.up);
            // Pushes horizontally away from the other car, scaled by the current slide.
            if (away.sqrMagnitude > 0.01f)
                Body.AddForce(away.normalized * (Tuning.HitKnockback * Slide), ForceMode.VelocityChange);
        }

        private void NoteWall(Collision collision)
        {
            // Only static contacts count as walls, and only when wall alignment is on.
            if (Tuning.WallAlign <= 0f || collision.rigidbody != null)
                return;

            for (int i = 0; i < collision.contactCount; i++)
            {
                Vector3 normal = collision.GetContact(i).normal;
                // Contacts facing mostly up or down are floor or ceiling, not wall.
                if (Mathf.Abs(normal.y) > 0.5f)
                    continue;

                // Projects the heading onto the wall plane; a head-on hit leaves almost nothing
                // and is skipped.
                Vector3 tangent = Vector3.ProjectOnPlane(Body.rotation * Vector3.forward, new Vector3(normal.x, 0f, normal.z).normalized);
                tangent.y = 0f;
                if (tangent.sqrMagnitude < 0.01f)
                    continue;

                // The first suitable contact sets the tangent and marks the step for AlongWall.
                wallTangent = tangent.normalized;
                wallStep = steps;
                return;
            }
        }
    }
}
