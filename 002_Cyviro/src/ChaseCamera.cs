using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// <summary>
    /// A camera pointed at the car that follows it around the arena, stays
    /// behind it and glides rather than snaps. It can lean toward the ball,
    /// look backwards, sit in the driver's seat, orbit the winner once the
    /// match has ended, and orbit the arena while the showcase is up.
    /// </summary>
    public sealed class ChaseCamera : MonoBehaviour
    {
        private const float HeadingRate = 14f;
        private const float FollowTime = 0.1f;
        private const float TravelSpeed = 6f;
        private const float TravelShare = 0.65f;
        private const float TrailTime = 0.8f;
        private const float SlipFrom = 15f;
        private const float SlipFull = 35f;
        private const float ThrownSpin = 5f;

        /// <summary>How fast the shake eases away, per second.</summary>
        private const float ShakeFade = 1.8f;

        private const float ShakeDistance = 0.8f;
        private const float ShakeFrequency = 25f;

        private const float RumbleDistance = 0.045f;
        private const float RumbleFrequency = 33f;

        /// <summary>How long a read of the surface stays believed after the read stops.</summary>
        private const float RumbleHeld = 0.1f;

        private const float FieldOfViewRate = 3f;

        /// <summary>How far the eye dips or rises with the car's acceleration along its heading.</summary>
        private const float PullPerAcceleration = 0.07f;
        private const float MaxPull = 1.1f;
        private const float PullRate = 3f;

        public Transform Target;
        public PrototypeArena Arena;

        /// <summary>
        /// The victory fly-around's own phase: the orbit must not restart from
        /// zero every frame, so the angle persists and only the clock advances it.
        /// </summary>
        private float victoryOrbitAngle;

        /// <summary>While set, the camera orbits the arena instead of following the car.</summary>
        public static bool Showcase;

        /// <summary>Set while the menus are up: the eye eases out and aside.</summary>
        public static bool MenuFraming;

        /// <summary>A pose set from outside: where the eye stands and what it looks at.</summary>
        public static (Vector3 Eye, Vector3 LookAt)? Framed;

        /// <summary>
        /// Whether the last frame was framed from outside. On the first framed
        /// frame the eye is put there at once when it was not following or stands
        /// far away, instead of gliding in from wherever it stood.
        /// </summary>
        private bool wasFramed;

        private float framing;
        private const float FramedBack = 3.5f;
        private const float FramedUp = 2.2f;
        private const float FramedAside = 2.8f;
        private const float FramingRate = 1.4f;

        /// <summary>How fast the showcase eye turns about the arena, and the orbit's frame.</summary>
        private const float DioramaTurn = 4f;
        private const float DioramaRadius = 52f;
        private const float DioramaHeight = 46f;
        private const float DioramaLens = 32f;
        private const float DioramaOffset = 0.15f;
        private const float DioramaDrop = 0.09f;

        /// <summary>Rear view: the eye is placed ahead of the car and aimed back past it.</summary>
        public static bool LookBack;

        /// <summary>Ball-cam's lean: how far the look point moves toward the ball.</summary>
        private const float BallCamLean = 0.3f;

        /// <summary>Closer than this to the car, the ball does not decide the heading.</summary>
        private const float BallCamNear = 3f;

        /// <summary>Whether the rear view was on screen, so the eye re-seats when it flips back.</summary>
        private bool lookedBack;

        private Camera view;
        private VehicleMotor motor;

        /// <summary>The smoothed state the eye moves along.</summary>
        private Vector3 velocity;

        /// <summary>Which way the eye looks.</summary>
        private Vector3 heading;

        private Vector3 follow;

        private bool following;

        /// <summary>Where the car was, so a jump between frames can be told from ordinary motion.</summary>
        private Vector3 lastTarget;

        /// <summary>Beyond this jump of the car between frames the eye cuts instead of gliding.</summary>
        private const float CutDistance = 25f;

        private float trauma;
        private float pull;
        private float trail;
        private float trailRate;

        private const float HoldSeconds = 0.04f;
        private const float PunchDistance = 0.8f;
        private const float PunchFade = 7f;
        private float holding;
        private Vector3 punch;
        private Vector3 heldPosition;
        private Quaternion heldRotation;
        private Vector3 lastVelocity;

        private const float EyesPitchRate = 6f;
        private const float EyesHeadingRate = 22f;
        private float eyesPitch;
        private Vector3 eyesHeading;

        private VehiclePresentation hidden;
        private VehiclePresentation presentation;
        private Transform presented;
        private Transform hiddenBare;
        private View shown;

        private float rumble;

        private const float MaxPixels = 3_000_000f;
        private int fittedFor;

        /// <summary>Whether this camera is on any view but the high one.</summary>
        public static bool Low => Mode != View.High;

        /// <summary>Forgets an outside pose when the game starts over.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetFramed() => Framed = null;

        /// <summary>The eye's current heading; never zero, forward before any motion.</summary>
        public Vector3 Heading =>
            heading == Vector3.zero ? Vector3.forward : heading;

        /// <summary>Whether shake and jolts are switched off; saved as a preference.</summary>
        public static bool Steady
        {
            get
            {
                // The preference is read once, on first use, and cached.
                if (steady < 0)
                {
                    steady = Preferences.Number("Cyviro.SteadyCamera", 0);
                }

                return steady == 1;
            }
            set
            {
                steady = value ? 1 : 0;
                Preferences.Set("Cyviro.SteadyCamera", steady);
            }
        }

        /// <summary>One mode's eye: how far behind and above the car it sits, and where it aims.</summary>
        private static Rig RigOf(View view)
        {
            switch (view)
            {
                case View.High:
                    return new Rig(12f, 7f, 2f, 5f);
                case View.Close:
                    return new Rig(5.6f, 2.1f, 0.95f, 10f);
                default:
                    return new Rig(8.5f, 3.4f, 1.4f, 9f);
            }
        }

        /// <summary>The camera's field of view at standstill, travelling and boosting.</summary>
        private static (float Resting, float Travelling, float Boosting) Lens(View view)
        {
            switch (view)
            {
                case View.Close:
                    return (66f, 74f, 86f);
                case View.FirstPerson:
                    return (74f, 82f, 94f);
                default:
                    return (62f, 70f, 80f);
            }
        }

        internal Collider TraceBlocker { get; private set; }

        internal float TraceBlockedBy { get; private set; }

        internal bool TraceHolding => holding > 0f;

        internal float TracePull => pull;

        /// <summary>Shake from a contact; the stronger of the current and the new amount wins.</summary>
        public void Shake(float amount)
        {
            if (DriveTrace.On && amount > trauma)
            {
                DriveTrace.Note($"camera shake {amount:F2} from {DriveTrace.Caller()}");
            }

            // The result is clamped to 0..1, so the quadratic shake in Shaken never exceeds 1.6
            // times the noise.
            trauma = Mathf.Clamp01(Mathf.Max(trauma, amount));
        }

        /// <summary>The current shake, so a listener can be raised to it rather than told about each knock.</summary>
        public float Trauma => trauma;

        /// <summary>The road through your feet, from zero (smooth) to one (the rumble).</summary>
        public void Rumble(float amount)
        {
            rumble = Mathf.Clamp01(amount);
            rumbleSetAt = Time.unscaledTime;
        }

        /// <summary>What the wheels are reporting right now, held briefly after the last read.</summary>
        public float RoadRumble =>
            Time.unscaledTime - rumbleSetAt < RumbleHeld ? rumble : 0f;

        /// <summary>A brief jolt of the picture along a direction, holding the eye for a moment.</summary>
        public void Punch(Vector3 direction, float amount)
        {
            amount = Mathf.Clamp01(amount);
            if (amount <= 0f || Steady)
            {
                return;
            }

            if (DriveTrace.On)
            {
                DriveTrace.Note($"camera punch {amount:F2} from {DriveTrace.Caller()}");
            }

            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            // A direction that is vertical or near zero leaves the previous punch offset as it
            // was, but still starts the hold.
            if (direction.sqrMagnitude > 0.001f)
            {
                punch = direction.normalized * (PunchDistance * amount);
            }

            // The hold is at most 0.04s, scaled by strength; a weaker punch never shortens a
            // longer hold already running.
            holding = Mathf.Max(holding, HoldSeconds * amount);
            heldPosition = transform.position;
            heldRotation = transform.rotation;
        }

        /// <summary>Reads the view chosen on the command line with <c>-view</c>.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void FromCommandLine()
        {
            string value = LaunchOptions.Current.Value("-view");
            if (value == null)
            {
                return;
            }

            switch (value.ToLowerInvariant())
            {
                case "low":
                    Chosen = View.Low;
                    break;
                case "high":
                    Chosen = View.High;
                    break;
                case "close":
                    Chosen = View.Close;
                    break;
                case "first":
                    Chosen = View.FirstPerson;
                    break;
            }
        }

        /// <summary>The view chosen on the command line, if any.</summary>
        public static View? Chosen { get; private set; }

        private void LateUpdate()
        {
            FitResolution();
            if (Target == null)
            {
                return;
            }

            if (Showcase)
            {
                Diorama();
                return;
            }

            // Framed from outside: no follow logic may re-aim the eye while
            // the presenter is choosing one.
            if (Framed != null)
            {
                (Vector3 eye, Vector3 lookAt) framing = Framed.Value;

                // On the first framed frame the eye is moved rather than told to
                // glide when it was not following or stands far from the pose.
                bool jump = !wasFramed
                    && (!following || (transform.position - framing.eye).sqrMagnitude > 3600f);
                float ease = jump
                    ? 1f
                    : 1f - Mathf.Exp(-FieldOfViewRate * Time.unscaledDeltaTime);
                transform.position = Vector3.Lerp(transform.position, framing.eye, ease);
                Vector3 toLook = framing.lookAt - transform.position;
                // A look point within 0.1 of the eye would give an undefined look rotation, so the
                // facing is left alone.
                if (toLook.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.Slerp(
                        transform.rotation,
                        Quaternion.LookRotation(toLook),
                        ease);
                }

                wasFramed = true;
                // Clearing following makes the first follow frame after framing decide afresh
                // whether to jump or glide.
                following = false;
                return;
            }
            wasFramed = false;

            // Leaving the showcase orbit: NaN is "never run", so a genuine angle
            // of zero is not mistaken for it.
            if (!float.IsNaN(dioramaAngle))
            {
                dioramaAngle = float.NaN;
                // Zero tells the arena the orbit has ended.
                Arena?.Diorama(0f);

                // The orbit left the eye facing as it pleased, so re-seat it.
                lookedBack = true;
            }
            if (Arena != null && Arena.Session != null && Arena.Session.Phase == MatchPhase.MatchEnded)
            {
                // With no winning actor, the orbit circles the followed car instead.
                Transform winner = Arena.WinningActor != null ? Arena.WinningActor.transform : Target;
                if (winner != null)
                {
                    // The orbit shows the car again if first person had hidden it.
                    ShowHiddenCar();
                    // The winner orbit turns at 24 degrees per second, on a 6.5 radius at 1.85 up,
                    // looking 0.85 above the winner. It uses unscaled time so a slowed or paused
                    // clock does not stop it.
                    victoryOrbitAngle += 24f * Time.unscaledDeltaTime;
                    float angle = victoryOrbitAngle * Mathf.Deg2Rad;
                    Vector3 eye = winner.position + new Vector3(Mathf.Sin(angle) * 6.5f, 1.85f, Mathf.Cos(angle) * 6.5f);
                    Vector3 look = winner.position + Vector3.up * 0.85f;
                    if (view == null)
                    {
                        view = GetComponent<Camera>();
                    }

                    if (view != null)
                    {
                        view.fieldOfView = Mathf.Lerp(view.fieldOfView, 50f, 1f - Mathf.Exp(-3f * Time.unscaledDeltaTime));
                        if (nearClip >= 0f)
                        {
                            view.nearClipPlane = nearClip;
                        }
                    }

                    transform.SetPositionAndRotation(
                        Vector3.Lerp(transform.position, eye, 1f - Mathf.Exp(-4f * Time.unscaledDeltaTime)),
                        Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look - transform.position), 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime)));
                    return;
                }
            }

            Vector3 forward = Target.forward;
            Vector3 level = Vector3.ProjectOnPlane(forward, Vector3.up);

            if (motor == null || motor.transform != Target)
            {
                motor = Target.GetComponent<VehicleMotor>();
            }

            // Aim is travel, not nose: on a slide the nose points the wrong way.
            Vector3 aim = Aim(level);

            // With the ball cam on, the eye heads toward the ball unless it is
            // right beside the car.
            Vector3? focus = BallFocus();
            if (focus != null)
            {
                Vector3 towardBall = Vector3.ProjectOnPlane(focus.Value - Target.position, Vector3.up);
                if (towardBall.sqrMagnitude > BallCamNear * BallCamNear)
                {
                    aim = towardBall;
                }
            }

            // A cut (the car has jumped) copies; otherwise ease, so the eye lags
            // a little the way the car's own body does.
            bool cut = following
                ? (Target.position - lastTarget).sqrMagnitude > CutDistance * CutDistance
                : false;

            lastTarget = Target.position;

            if (cut && aim.sqrMagnitude > 0.01f)
            {
                heading = aim.normalized;
            }

            if (aim.sqrMagnitude > 0.01f)
            {
                // The first valid aim is taken outright; after that the heading eases at rate 14
                // per second, independent of frame rate.
                heading = heading == Vector3.zero
                    ? aim.normalized
                    : Vector3.Slerp(heading, aim.normalized, 1f - Mathf.Exp(-HeadingRate * Time.deltaTime));
            }

            if (heading == Vector3.zero)
            {
                heading = Vector3.forward;
            }

            HideCarFromItsDriver();

            if (LookBack)
            {
                // First person has no rig of its own, so its rear view borrows the Low rig.
                Rig rig = RigOf(Mode == View.FirstPerson ? View.Low : Mode);
                Vector3 look = Target.position + Vector3.up * rig.LookUp;
                (Vector3 position, Vector3 look) aim2 = RearView(Target.position, heading, Mode);
                Vector3 eye = aim2.position;
                Vector3 nose = aim2.look;

                // A wall between the car and where the eye is placed moves the
                // eye in front of the wall.
                Vector3 arm = eye - look;
                // The cast skips layers 6 and 14 and ignores triggers. The eye is set 0.5 off the
                // hit surface along its normal, so the near plane does not clip into the wall.
                if (Physics.SphereCast(look, 0.4f, arm.normalized, out RaycastHit arc, arm.magnitude, ~((1 << 6) | (1 << 14)), QueryTriggerInteraction.Ignore))
                {
                    eye = arc.point + arc.normal * 0.5f;
                }

                trauma = Mathf.Max(0f, trauma - ShakeFade * Time.unscaledDeltaTime);
                // The rear view drops any punch hold, so a hold never freezes a backward-facing
                // eye.
                holding = 0f;

                Vector3 to = nose - eye;
                Quaternion facing = to.sqrMagnitude > 0.001f ? Quaternion.LookRotation(to, Vector3.up) : transform.rotation;
                transform.SetPositionAndRotation(eye + Shaken(), facing);
                lookedBack = true;
                FollowSpeed();
                return;
            }

            if (Mode == View.FirstPerson)
            {
                FromTheDriversSeat(level, cut);
                return;
            }

            Rig rig2 = RigOf(Mode);
            Vector3 look2 = Target.position + Vector3.up * rig2.LookUp;

            // Ball cam leans the look point toward the ball.
            if (focus != null)
            {
                look2 = Vector3.Lerp(look2, focus.Value, BallCamLean);
            }

            Vector3 position = Target.position + Vector3.up * rig2.Up - heading * rig2.Back;

            // Menu framing: ease the eye out, up and aside.
            framing = Mathf.MoveTowards(framing, MenuFraming ? 1f : 0f, Time.unscaledDeltaTime * FramingRate);
            if (framing > 0f)
            {
                float k = Mathf.SmoothStep(0f, 1f, framing);
                position += (-heading * FramedBack + Vector3.up * FramedUp) * k;
                look2 -= Vector3.Cross(Vector3.up, heading) * (FramedAside * k);
            }

            // A change of view, or coming back from the rear view, snaps there
            // rather than gliding.
            bool snap = lookedBack || shown != Mode;
            lookedBack = false;
            shown = Mode;

            // The eye dips under acceleration and rises under braking, and leads
            // the car a little by its speed along the heading.
            if (motor != null && motor.Body != null && Time.deltaTime > 0f)
            {
                Vector3 velocity = motor.Body.linearVelocity;
                // The heading-wise acceleration is the change in velocity over the frame. On a cut
                // it is forced to zero, because the jump would read as a huge acceleration. At 20
                // m/s² the pull target is 20 × 0.07 = 1.4, clamped to MaxPull 1.1.
                float along = cut ? 0f : Vector3.Dot(velocity - lastVelocity, heading) / Time.deltaTime;
                lastVelocity = velocity;
                pull = Mathf.Lerp(pull, Mathf.Clamp(along * PullPerAcceleration, -MaxPull, MaxPull), 1f - Mathf.Exp(-PullRate * Time.deltaTime));

                float leaning = pull / MaxPull;

                // Full pull lowers the eye by 0.22 and raises the look point by 0.12, so forward
                // acceleration tips the view up, and braking does the reverse.
                position += Vector3.up * (-leaning * 0.22f);
                look2 += Vector3.up * (leaning * 0.12f);

                float ahead = Vector3.Dot(velocity, heading) * 0.1f;
                // On a cut or snap the smoothed lead is reset to the current one, so no stale lead
                // swings the eye.
                if (cut || snap)
                {
                    trail = ahead;
                    trailRate = 0f;
                }

                trail = Mathf.SmoothDamp(trail, ahead, ref trailRate, TrailTime);
                // The eye leads by the gap between the instant lead and its slow smoothed copy.
                // Steady speed therefore adds no lead; only changes in speed push the eye forward
                // for a moment. At 30 m/s along the heading the lead target is 3.
                position += heading * (ahead - trail);
            }

            Vector3 drag = position - look2;
            TraceBlocker = null;
            if (Physics.SphereCast(
                look2,
                0.4f,
                drag.normalized,
                out RaycastHit hit,
                drag.magnitude,
                ~((1 << 6) | (1 << 14)),
                QueryTriggerInteraction.Ignore))
            {
                position = hit.point + hit.normal * 0.5f;
                Collider blocker = hit.collider;
                float blocked = drag.magnitude - hit.distance;
                TraceBlocker = blocker;
                TraceBlockedBy = blocked;
            }

            if (!following)
            {
                // On the first following frame the eye keeps its own position, unless it is more
                // than 60 units away (60 squared is 3600). In that case it starts at the goal
                // instead of sweeping across the arena.
                follow = (transform.position - position).sqrMagnitude > 3600f
                    ? position
                    : transform.position;
                following = true;
            }

            if (cut || snap)
            {
                follow = position;
                velocity = Vector3.zero;
            }

            // The eye lags longer while the car is in the air.
            bool grounded = motor == null || motor.IsGrounded;
            // Close view follows tighter (0.09s grounded, 0.16s airborne) than the others (0.1s
            // and 0.24s). The follow lags longer while the car is in the air, so jumps do not jerk
            // the picture.
            float time = Mode == View.Close
                ? grounded
                    ? 0.09f
                    : 0.16f
                : grounded
                    ? FollowTime
                    : 0.24f;
            follow = Vector3.SmoothDamp(follow, position, ref velocity, time);
            // The punch offset fades at 5.6 units per second, so a full 0.8 punch is gone in about
            // 0.14s.
            punch = Vector3.MoveTowards(punch, Vector3.zero, 5.6f * Time.unscaledDeltaTime);

            // During a punch hold the eye stays frozen at the pose captured in Punch, plus the
            // decaying offset. Trauma does not fade while holding, because the early return comes
            // first.
            if (holding > 0f)
            {
                holding -= Time.unscaledDeltaTime;
                transform.SetPositionAndRotation(heldPosition + punch + Shaken(), heldRotation);
                return;
            }

            trauma = Mathf.Max(0f, trauma - ShakeFade * Time.unscaledDeltaTime);
            transform.position = follow + punch + Shaken();
            transform.LookAt(look2 + heading * rig2.LookAhead);
            FollowSpeed();
        }

        /// <summary>
        /// Places the eye where the driver's head is and lets it look where the
        /// car points, eased, pitched with the car and dipped with its pull.
        /// </summary>
        private void FromTheDriversSeat(Vector3 forward, bool cut)
        {
            float dt = Time.deltaTime;
            if (forward.sqrMagnitude > 0.01f)
            {
                // On a cut, or before any heading exists, the seat's view takes the new direction
                // at once. Otherwise it eases at rate 22, faster than the chase heading.
                eyesHeading = eyesHeading == Vector3.zero || cut
                    ? forward.normalized
                    : Vector3.Slerp(eyesHeading, forward.normalized, 1f - Mathf.Exp(-EyesHeadingRate * dt));
            }

            if (eyesHeading == Vector3.zero)
            {
                eyesHeading = heading;
            }

            // The pitch comes from the car's nose climb, clamped so Asin never sees a value
            // outside ±1 from rounding.
            float pitch = Mathf.Asin(Mathf.Clamp(Target.forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            eyesPitch = cut ? pitch : Mathf.Lerp(eyesPitch, pitch, 1f - Mathf.Exp(-EyesPitchRate * dt));

            Vector3 eye = Target.TransformPoint(Eyes);
            Vector3 looking = LookBack ? -eyesHeading : eyesHeading;
            // The dip uses the same pull as the chase eye, clamped to -1.2..2.2 degrees.
            float dip = Mathf.Clamp(-(motor != null ? pull / MaxPull : 0f) * 2.2f, -1.2f, 2.2f);
            Quaternion rotation = Quaternion.LookRotation(looking, Vector3.up)
                * Quaternion.Euler((LookBack ? eyesPitch : -eyesPitch) + dip, 0f, 0f);

            trauma = Mathf.Max(0f, trauma - ShakeFade * Time.unscaledDeltaTime);
            holding = 0f;
            punch = Vector3.zero;
            // Leaving following false means the chase view re-seats itself when first person ends.
            following = false;
            lookedBack = LookBack;
            shown = Mode;
            // Shake is cut to 35% inside the cabin.
            transform.SetPositionAndRotation(eye + Shaken() * 0.35f, rotation);
            FollowSpeed();
        }

        /// <summary>
        /// Hides the car's own body while the eye sits inside it, and shortens
        /// the near clip plane for the first-person view.
        /// </summary>
        private void HideCarFromItsDriver()
        {
            if (presented != Target)
            {
                presented = Target;
                presentation = Target.GetComponent<VehiclePresentation>();
            }

            // The car is hidden only in first person facing forward; the rear view shows it.
            VehiclePresentation toHide = Mode == View.FirstPerson && !LookBack ? presentation : null;
            if (toHide != hidden)
            {
                if (hidden != null)
                {
                    hidden.SetSeen(true);
                }

                hidden = toHide;
                if (hidden != null)
                {
                    hidden.SetSeen(false);
                }
            }

            // A car with no presentation component has its renderers hidden directly. Their shadow
            // modes are kept in bareCast so showing them again restores them.
            Transform bare = Mode == View.FirstPerson && !LookBack && presentation == null ? Target : null;
            if (bare != hiddenBare)
            {
                if (hiddenBare != null)
                {
                    VehiclePresentation.Show(hiddenBare, true, bareCast);
                }

                hiddenBare = bare;
                if (hiddenBare != null)
                {
                    VehiclePresentation.Show(hiddenBare, false, bareCast);
                }
            }

            if (view == null)
            {
                view = GetComponent<Camera>();
            }

            if (view == null)
            {
                return;
            }

            // The camera's own near clip is read once, and first person lowers it to at most 0.15,
            // so the cabin is not clipped.
            if (nearClip < 0f)
            {
                nearClip = view.nearClipPlane;
            }

            float clip = Mode == View.FirstPerson ? Mathf.Min(nearClip, 0.15f) : nearClip;
            if (view.nearClipPlane != clip)
            {
                view.nearClipPlane = clip;
            }
        }

        /// <summary>Unhooks the render callback and restores what the eye hid.</summary>
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= ScaleView;
            if (UniversalRenderPipeline.asset != null)
            {
                // The asset outlives this camera, so its scale goes back to 1 here or other
                // cameras would keep the reduced one.
                UniversalRenderPipeline.asset.renderScale = 1f;
            }

            // An eye going away restores what it hid.
            ShowHiddenCar();
            HyperspeedIntensity = 0f;
        }

        /// <summary>Shows the car the first-person eye hid again.</summary>
        private void ShowHiddenCar()
        {
            if (hidden != null)
            {
                hidden.SetSeen(true);
                hidden = null;
            }

            if (hiddenBare != null)
            {
                VehiclePresentation.Show(hiddenBare, true, bareCast);
                hiddenBare = null;
            }
        }

        /// <summary>
        /// An eye looking backwards: placed ahead of the car at the rig's height
        /// and aimed back past it.
        /// </summary>
        public static (Vector3 Position, Vector3 LookAt) RearView(Vector3 car, Vector3 heading, View mode)
        {
            heading = Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
            Rig rig = RigOf(mode == View.FirstPerson ? View.Low : mode);
            Vector3 eye = car + heading * rig.Back + Vector3.up * rig.Up;
            Vector3 nose = car + Vector3.up * rig.LookUp - heading * rig.LookAhead;
            return (eye, nose);
        }

        public static (Vector3 Position, Vector3 LookAt) RearView(Vector3 car, Vector3 heading, bool low) =>
            RearView(car, heading, low ? View.Low : View.High);

        private Vector3 Shaken()
        {
            if (Steady)
            {
                return Vector3.zero;
            }

            float t = Time.unscaledTime * ShakeFrequency;
            Vector3 jolt = new Vector3(
                Mathf.PerlinNoise(t, 0f),
                Mathf.PerlinNoise(0f, t),
                Mathf.PerlinNoise(t, t)) - Vector3.one * 0.5f;

            float phase = Time.unscaledTime * RumbleFrequency;
            // The road rumble is mostly vertical, with the sideways part at 30%, and never along
            // the view axis.
            Vector3 road = new Vector3(
                0.3f * (Mathf.PerlinNoise(phase, 3.7f) - 0.5f),
                Mathf.PerlinNoise(3.7f, phase) - 0.5f,
                0f);

            // Shake grows with trauma squared, so small knocks barely show: trauma 0.5 gives 0.4
            // of full strength. Perlin noise lies in about 0..1, so after subtracting 0.5 each
            // axis moves roughly ±0.8 at full trauma.
            return jolt * (1.6f * trauma * trauma) + road * (0.09f * RoadRumble);
        }

        /// <summary>Caps the render resolution to a fixed pixel budget, scaled by the frame pacing's share.</summary>
        private void FitResolution()
        {
            int pixels = Screen.width * Screen.height;
            float share = FramePacing.PixelShare;
            // Runs only when the screen size or the pacing share changed, so an unchanged window
            // costs no work per frame.
            if (pixels == fittedFor && share == fittedShare)
            {
                return;
            }

            fittedFor = pixels;
            fittedShare = share;
            // Render scale is the square root of the pixel ratio, since it scales width and height
            // both. At 3840x2160 (8,294,400 pixels) the cap gives sqrt(3,000,000 / 8,294,400) ≈
            // 0.60; a share of 0.81 then multiplies that by 0.9, to about 0.54. Below 3,000,000
            // pixels the first factor is 1.
            renderScale = Mathf.Min(1f, Mathf.Sqrt(MaxPixels / Mathf.Max(1, pixels))) * Mathf.Sqrt(share);
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += ScaleView;
        }

        /// <summary>Sets the pipeline's render scale for this camera's pass, and full scale for every other camera.</summary>
        private void ScaleView(ScriptableRenderContext context, Camera camera)
        {
            var asset = UniversalRenderPipeline.asset;
            if (asset != null)
            {
                // The pipeline asset is shared by every camera, so each pass sets the scale again:
                // this camera gets its fitted value, any other camera gets full scale back.
                asset.renderScale = camera.gameObject == gameObject ? renderScale : 1f;
            }
        }

        /// <summary>
        /// An arena-wide orbit: the whole board from beside it, turning slowly,
        /// starting from behind the car.
        /// </summary>
        private void Diorama()
        {
            // NaN means the orbit has just begun. It then starts opposite the car's forward plus
            // 35 degrees, so the opening view is behind the car and off to one side.
            if (float.IsNaN(dioramaAngle))
            {
                Vector3 towardWest = -Vector3.ProjectOnPlane(Target.forward, Vector3.up);
                dioramaAngle = Mathf.Atan2(towardWest.x, towardWest.z) * Mathf.Rad2Deg + 35f;
            }

            dioramaAngle += DioramaTurn * Time.unscaledDeltaTime;

            float angle = dioramaAngle * Mathf.Deg2Rad;
            Vector3 aim = Target.position + Vector3.up;
            Vector3 eye = aim + new Vector3(Mathf.Sin(angle) * DioramaRadius, DioramaHeight, Mathf.Cos(angle) * DioramaRadius);
            Vector3 toward = aim - eye;

            // The look point is set aside and below the car, so the board rather
            // than the car fills the frame.
            Vector3 aside = Vector3.Cross(Vector3.up, toward).normalized;
            // The look point is pushed aside by 15% and down by 9% of the eye distance. With
            // radius 52 and height 46 that distance is about 69.4, so the shifts are about 10.4
            // and 6.2.
            Vector3 frame = aim - aside * (toward.magnitude * DioramaOffset) - Vector3.up * (toward.magnitude * DioramaDrop);

            if (view == null)
            {
                view = GetComponent<Camera>();
            }

            if (view != null)
            {
                view.fieldOfView = DioramaLens;
            }

            transform.SetPositionAndRotation(eye, Quaternion.LookRotation(frame - eye));
            Arena?.Diorama(toward.magnitude);

            HyperspeedIntensity = 0f;
        }

        public static float HyperspeedIntensity { get; private set; }

        /// <summary>
        /// Where the ball is drawn, for <see cref="BallCam"/>; null in first
        /// person or when there is no arena or ball.
        /// </summary>
        private Vector3? BallFocus()
        {
            if (!BallCam || Mode == View.FirstPerson || Arena == null || Arena.Ball == null)
            {
                return null;
            }

            return Arena.BallDrawn;
        }

        /// <summary>
        /// Where the eye should head: the car's nose, blended toward its travel
        /// when it slides, or its travel alone while it spins on the ground.
        /// </summary>
        private Vector3 Aim(Vector3 forward)
        {
            if (motor == null || motor.Body == null || forward.sqrMagnitude < 0.01f)
            {
                return forward;
            }

            Vector3 motion = Vector3.ProjectOnPlane(motor.Body.linearVelocity, Vector3.up);

            // While the car spins on the ground (angular speed above 5 rad/s) the nose is useless.
            // The aim is the travel direction if the car moves at least 6 m/s, and zero otherwise,
            // so the heading holds still.
            if (!motor.Aerials && motor.Body.angularVelocity.sqrMagnitude > 25f)
            {
                return motion.sqrMagnitude >= 36f ? motion : Vector3.zero;
            }

            // Below 6 m/s (36 is 6 squared) the travel direction is too noisy to steer by, so the
            // nose decides.
            if (motion.sqrMagnitude < 36f)
            {
                return forward;
            }

            Vector3 travel = motion.normalized;
            float along = Vector3.Dot(travel, forward.normalized);
            float slip = Mathf.Acos(Mathf.Clamp(along, -1f, 1f)) * Mathf.Rad2Deg;
            // The nose gives way to the travel direction only between 15 and 35 degrees of slip,
            // and at most 65% of the way. The along factor uses BallCamLean (0.3) as its width: at
            // a 40 degree slip, along ≈ 0.766, giving (0.766 - 0.17) / 0.3 clamped to 1,
            // InverseLerp = 1, and a weight of 0.65.
            float weight = TravelShare
                * Mathf.Clamp01((along - 0.17f) / BallCamLean)
                * Mathf.InverseLerp(SlipFrom, SlipFull, slip);
            return Vector3.Slerp(forward.normalized, travel, weight);
        }

        /// <summary>Widens the field of view with speed, boost, draft, launch and speed multipliers.</summary>
        private void FollowSpeed()
        {
            if (view == null)
            {
                view = GetComponent<Camera>();
            }

            if (view == null || motor == null || motor.Tuning == null)
            {
                return;
            }

            VehicleTuning body = motor.Tuning;
            var lens = Lens(Mode);
            float speed = Mathf.Abs(motor.Speed);
            float boost = motor.Boosting ? 4.5f : 0f;
            float draft = motor.Drafting ? 2.5f : 0f;
            float launch = motor.Launching ? 4.5f : 0f;
            float thrust = motor.SpeedMultiplier > 1.01f ? 3f : 0f;

            float topSpeed = body.TopSpeed;
            float boostTopSpeed = body.BoostTopSpeed;
            // Hyperspeed begins at 3% over top speed and is full 52% of top speed beyond that;
            // boosting adds 0.4. It moves toward its target at 3 per second, so it never jumps.
            float t = Mathf.Clamp01((speed - topSpeed * 1.03f) / (topSpeed * 0.52f)
                + (motor.Boosting ? 0.4f : 0f));
            HyperspeedIntensity = Mathf.MoveTowards(HyperspeedIntensity, t, Time.deltaTime * 3f);

            // Up to top speed the view widens from resting to travelling. Beyond top speed it
            // widens from travelling toward boosting, reaching boosting at the boost top speed.
            // Each effect flag then adds fixed degrees on top.
            float target = (speed <= topSpeed
                    ? Mathf.Lerp(lens.Resting, lens.Travelling, speed / topSpeed)
                    : Mathf.Lerp(lens.Travelling, lens.Boosting, Mathf.InverseLerp(topSpeed, boostTopSpeed, speed)))
                + boost + draft + launch + thrust + HyperspeedIntensity * 6.5f;
            // The field of view eases at rate 3 per second, so flags switching on or off do not
            // pop the view.
            view.fieldOfView = Mathf.Lerp(view.fieldOfView, target, 1f - Mathf.Exp(-FieldOfViewRate * Time.deltaTime));
        }

        /// <summary>The orbit's angle, and NaN when it is not running.</summary>
        private float dioramaAngle = float.NaN;

        private readonly Dictionary<Renderer, ShadowCastingMode> bareCast = new Dictionary<Renderer, ShadowCastingMode>();
        private float nearClip = -1f;
        private float rumbleSetAt = float.NegativeInfinity;
        private float fittedShare = 1f;
        private float renderScale = 1f;

        /// <summary>Which viewpoint the camera is on.</summary>
        public static View Mode = View.Low;

        /// <summary>Whether the eye follows the ball's play rather than the car's own nose.</summary>
        public static bool BallCam = true;

        /// <summary>Where the driver's eye is, on the chassis.</summary>
        private static readonly Vector3 Eyes = new Vector3(0f, 0.62f, -0.1f);

        /// <summary>-1 until the preference is read once.</summary>
        private static int steady = -1;

        /// <summary>One mode's eye: how far behind and above the car it sits, and where it aims.</summary>
        private readonly struct Rig
        {
            public readonly float Back;
            public readonly float Up;
            public readonly float LookUp;
            public readonly float LookAhead;

            public Rig(float back, float up, float lookUp, float lookAhead)
            {
                Back = back; Up = up; LookUp = lookUp; LookAhead = lookAhead;
            }
        }

        /// <summary>The camera's viewpoints.</summary>
        public enum View
        {
            /// <summary>Eye 8.5 back and 3.4 up.</summary>
            Low,

            /// <summary>Eye 12 back and 7 up.</summary>
            High,

            /// <summary>Eye 5.6 back and 2.1 up.</summary>
            Close,

            /// <summary>The eye in the driver's seat, with the car's own body hidden.</summary>
            FirstPerson,
        }
    }
}
