using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Cyviro
{
    /// <summary>
    /// The drive diagnostic, on in the editor and in debug builds, off in netplay. Writes drive-trace.txt:
    /// a line whenever something a driver would call a glitch happens (the probe losing the road, a jolt,
    /// a camera jump, the engine getting no fuel), with the time and the car's place, plus the last drive
    /// steps when a jolt happens and on a mark (F8). On a second file, drive-steps.csv, every fixed step of
    /// the drive, each number beside the throttle, steer and handbrake that were asked for it.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class DriveTrace : MonoBehaviour
    {
        // The camera's place against the car, one per rendered frame.
        struct Frame
        {
            public float Time, Dt;
            public float Back, Up, Side, Fov;
            public float Trauma, Pull;
            public bool Held;
            public string Blocked;
        }

        const float CameraJump = 0.25f;
        const float JumpGap = 0.25f;      // one per landing, not a run of them every frame
        float lastJump = -10f;
        const float LongFrame = 0.04f;
        const int Frames = 90;            // about 1.5 s at a steady 60
        readonly Frame[] frames = new Frame[Frames];
        int frameHead, frameCount;
        int jumpsUnwritten;
        ChaseCamera chase;
        Camera lens;
        Frame lastFrame;
        bool framed;
        Collider blocker;

        const float JoltBrake = 6f;    // What reads as a niggle rather than the track or a hit.
        const float JoltKnock = 15f;
        const float JoltYaw = 10f;
        const float JoltGap = 0.5f;    // One report about a hole, not about every step of it.
        const int Before = 30;  // Steps written from before a jolt: what led up to it.
        const int After = 15;   // Steps written past a jolt or a mark.
        const int Kept = 120;
        const string Header = "      time  (x, z)            km/h  side    up | accel along  side    up  yaw' | input | ours m/s², RCCP";

        // What the vehicle reports around each RCCP step: the kit's state and the forces added to it.
        public struct Outside
        {
            public bool Rccp;
            public float Push, Brake, Upright;
            public float Most;
            public int Gear, Wheels;
            public bool Shifting, Tcs, Abs, Esp;
            public float Fuel, Clutch, Rpm, WheelKmh, Torque, Slip;
            public string Under;
        }
        readonly Sample[] kept = new Sample[Kept];
        static StreamWriter steps;
        int rows;
        const string StepsHeader = "time,kmh,along,up,side,yaw,gas,steer,handbrake,boosting,probe,gear,shifting,tcs,rpm,fuel,clutch,push,brake,most_kmh,wheels,cam_back,cam_up,fov,wheel_kmh,torque,slip";

        /// <summary>The outside sample of the fixed step now running, written by the vehicle around each
        /// of its steps while this diagnostic is on.</summary>
        public static Outside Step;

        static DriveTrace current;
        static StreamWriter file;
        public static bool On { get { return current != null; } }
        public static bool Traces(Rigidbody body) { return current != null && body != null && current.body == body; }

        /// <summary>A line in the trace, timestamped like the rest of the file and formatted invariantly.</summary>
        public static void Note(FormattableString what)
        {
            if (current != null) current.Write(FormattableString.Invariant(what));
        }

        /// <summary>"Type.Method" of up to three callers above the one asking.</summary>
        public static string Caller()
        {
            System.Diagnostics.StackFrame[] stack = new System.Diagnostics.StackTrace(2, false).GetFrames();
            StringBuilder names = new StringBuilder();
            for (int depth = 0; stack != null && depth < stack.Length && depth < 3; depth++)
            {
                MethodBase method = stack[depth].GetMethod();
                if (method == null) continue;
                if (names.Length > 0) names.Append(" < ");
                names.Append(method.DeclaringType != null ? method.DeclaringType.Name : "?")
                    .Append('.').Append(method.Name);
            }
            return names.ToString();
        }

        /// <summary>The camera's place against the car every rendered frame, and a line whenever it jumps,
        /// gets blocked or a frame runs long. Not traced while cruising, in the showcase, looking back or
        /// in first person.</summary>
        void LateUpdate()
        {
            // Only the active trace writes; a second instance on another car stays silent until it
            // becomes current.
            if (current != this || PrototypeArena.Cruising || body == null) return;
            if (chase == null)
            {   // The arena's chase camera, looked up once it is there.
                VehicleActor actor = GetComponentInParent<VehicleActor>();
                chase = actor != null && actor.Arena != null ? actor.Arena.ChaseCamera : null;
                if (chase == null) return;
                lens = chase.GetComponent<Camera>();
                Write(I($"camera {ChaseCamera.Mode} follows {(chase.Target != null ? chase.Target.name : "nothing")}; the car's body interpolates: {body.interpolation}, its transform is the body's: {chase.Target == body.transform}"));
            }
            Transform target = chase.Target;
            if (target == null || ChaseCamera.Showcase || ChaseCamera.LookBack
                   || ChaseCamera.Mode == ChaseCamera.View.FirstPerson)
            {
                // Clearing framed keeps the first frame after these views from being compared with
                // one from before them, which would read as a jump.
                framed = false; return;
            }
            Vector3 forward = chase.Heading;
            Vector3 offset = chase.transform.position - target.position;
            Frame f = new Frame
            {
                Time = Time.time, Dt = Time.unscaledDeltaTime,
                Back = -Vector3.Dot(offset, forward),
                Up = offset.y,
                Side = Vector3.Dot(offset, Vector3.Cross(Vector3.up, forward)),
                Fov = lens != null ? lens.fieldOfView : 0f,
                Trauma = chase.Trauma, Pull = chase.TracePull, Held = chase.TraceHolding,
                Blocked = chase.TraceBlocker != null ? I($"{chase.TraceBlocker.name} by {chase.TraceBlockedBy:F1} m") : null
            };
            if (chase.TraceBlocker != blocker)
            {
                Collider nearest = chase.TraceBlocker;
                Write(nearest != null ? I($"camera blocked by {nearest.name} (layer {LayerMask.LayerToName(nearest.gameObject.layer)}), pulled {chase.TraceBlockedBy:F1} m in towards the car")
                                      : "camera clear again");
                blocker = nearest;
            }
            if (f.Dt > LongFrame)
                Write(I($"long frame: {f.Dt * 1000f:F0} ms"));
            if (framed)
            {
                // Distance between two camera offsets measured against the car, so driving itself
                // moves nothing here; only the camera's own shift counts.
                float jump = new Vector3(f.Back - lastFrame.Back, f.Up - lastFrame.Up, f.Side - lastFrame.Side).magnitude;
                if (jump > CameraJump)
                {   // Jumps close together are written once, with the count.
                    // Jumps within JumpGap of the last written one are only counted, and the count
                    // goes into the next written line.
                    if (f.Time - lastJump < JumpGap) { jumpsUnwritten++; }
                    else
                    {
                        lastJump = f.Time;
                        Write(I($"CAMERA JUMP: {jump:F2} m against the car in a frame of {f.Dt * 1000f:F0} ms (back {lastFrame.Back:F2} to {f.Back:F2}, up {lastFrame.Up:F2} to {f.Up:F2}, side {lastFrame.Side:F2} to {f.Side:F2}){(jumpsUnwritten > 0 ? I($", {jumpsUnwritten} more before it unwritten") : "")}; {Why(f)}"));
                        jumpsUnwritten = 0;
                    }
                }
            }
            frames[frameHead] = f;
            // Ring buffer: frameHead is the next slot to fill, and the count stops growing at
            // Frames.
            frameHead = (frameHead + 1) % Frames;
            frameCount = Mathf.Min(frameCount + 1, Frames);
            lastFrame = f;
            framed = true;
        }

        string Why(in Frame f)
        {
            StringBuilder b = new StringBuilder();
            if (f.Blocked != null) b.Append("blocked by ").Append(f.Blocked).Append(", ");
            if (f.Held) b.Append("held by a punch, ");
            if (f.Trauma > 0.01f) b.Append(I($"shake {f.Trauma:F2}, "));
            b.Append(I($"pull {f.Pull:F2} m, fov {f.Fov:F1}, the car {last.AccAlong:F1} m/s² along, {last.AccUp:F1} up, probe {(last.Grounded ? "on" : "off")}"));
            return b.ToString();
        }

        /// <summary>The camera's rolling window, written with a mark.</summary>
        void DumpFrames()
        {
            if (file == null) return;
            file.WriteLine("  camera frames:     time    dt ms   back     up   side    fov  shake   pull");
            for (int i = frameCount - 1; i >= 0; i--)
            {
                // Oldest first: with frameHead the next slot, i = frameCount-1 reaches back to the
                // oldest kept frame; e.g. head 5, count 90 starts at slot (5-1-89+90)%90 = 5, then
                // ends at slot 4, the newest. Adding Frames keeps the index non-negative before
                // the modulo.
                Frame f = frames[(frameHead - 1 - i + Frames) % Frames];
                file.WriteLine(I($"  cam {f.Time,18:F3} {f.Dt * 1000f,6:F1} {f.Back,6:F2} {f.Up,6:F2} {f.Side,6:F2} {f.Fov,6:F1} {f.Trauma,6:F2} {f.Pull,6:F2}")
                    + (f.Held ? " HELD" : "") + (f.Blocked != null ? " blocked by " + f.Blocked : ""));
            }
        }

        static string I(FormattableString text) { return FormattableString.Invariant(text); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Rig()
        {
            // Runs before the first scene and on a domain reload in the editor, so files and
            // statics left from an earlier play are dropped first.
            Close();
            current = null;
            Step = default;
            if (!Application.isEditor && !Debug.isDebugBuild) return;
            if (LaunchOptions.Current.Has("-netplay")) return;
            // Hidden and kept across scene loads so the Finder keeps looking once a second for the
            // local car.
            GameObject watcher = new GameObject("DriveTrace") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(watcher);
            watcher.AddComponent<Finder>();
            Application.quitting += Close;
        }

        static void Close()
        {
            file?.Dispose();
            file = null;
            steps?.Dispose();
            steps = null;
        }

        void Start()
        {
            motor = GetComponentInParent<VehicleMotor>();
            body = GetComponent<Rigidbody>();
            if (motor == null || body == null || motor.Tuning == null) { Destroy(this); return; }
            current = this;
            Step = default;
            // The files are opened once per run and shared by every later trace; a new car appends
            // to them rather than starting them over.
            if (file == null)
            {   // Editor: the Logs folder next to the Unity project; a built run: the persistent data folder.
                string path = Application.isEditor
                    ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Logs", "drive-trace.txt"))
                    : Path.Combine(Application.persistentDataPath, "drive-trace.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Opened with overwrite, so each run starts the files anew.
                file = new StreamWriter(path, false, new UTF8Encoding(false));   // UTF-8, no byte order
                steps = new StreamWriter(Path.Combine(Path.GetDirectoryName(path), "drive-steps.csv"), false, new UTF8Encoding(false));
                steps.WriteLine(StepsHeader);
                Debug.Log("Cyviro: DriveTrace writes " + path + " and drive-steps.csv beside it (F8 marks a jolt).");
            }
            Write(I($"tracing {name}, {(motor.External ? "RCCP" : "the Cyviro motor")}, in {gameObject.scene.name}; step {Time.fixedDeltaTime:F4} s"));
            Write("probe rays now: " + Probes());
        }

        void OnDestroy()
        {
            // Only the current trace releases the slot; the files stay open for the next car and
            // close on quit.
            if (current != this) return;
            current = null;
            file?.Flush();
            steps?.Flush();
        }

        void Update()
        {
            if (current != this) return;
            // Flushed every frame; the CSV is flushed only every Kept rows to keep the per-step
            // cost low.
            file?.Flush();   // a crash keeps everything up to the last frame
            Keyboard keys = Keyboard.current;
            if (keys == null || !keys.f8Key.wasPressedThisFrame) return;
            Dump("MARK (F8)", Kept);
            DumpFrames();
            after = After;
        }

        void FixedUpdate()
        {
            if (current != this || PrototypeArena.Cruising) return;
            float dt = Time.fixedDeltaTime;
            // The car's heading flattened onto the ground, so pitch on a slope does not leak
            // vertical motion into the along and side figures.
            Vector3 fore = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fore);
            VehicleCommands input = motor.Commands;
            Sample sample = new Sample
            {
                Time = Time.time,
                Position = body.position,
                Velocity = body.linearVelocity,
                Yaw = body.angularVelocity.y,
                Throttle = input.Throttle,
                Steer = input.Steering,
                Handbrake = input.Handbrake,
                Boost = input.Boost,
                Boosting = motor.Boosting,
                Grounded = motor.IsGrounded,
                Slide = motor.Slide,
                SpinOut = motor.SpinOut,
                PowerCut = motor.PowerCut,
                O = motor.External ? Step : default
            };
            sample.Side = Vector3.Dot(sample.Velocity, right);
            // On the very first step last is all zeros, so nothing is compared until one sample
            // has been kept.
            if (started)
            {
                Vector3 step = sample.Position - last.Position;
                // Compared squared to skip a square root; 5 m in one 0.02 s step would be 250 m/s,
                // more than the car drives.
                if (step.sqrMagnitude > 5f * 5f)
                {   // A recovery or a reset: the difference is not an acceleration worth reporting, and the
                    // window is forgotten with it so the next jolt's dump does not mix both places.
                    Write("moved over 5 m in a step (a recovery or a reset): the steps kept are dropped");
                    started = false;
                    count = 0;
                }
            }
            // Tested again because the reset above clears started, so the first step after a jump
            // gets no acceleration rather than one taken across both places.
            if (started)
            {
                // Velocity difference over the step gives acceleration; e.g. losing 0.2 m/s in a
                // 0.02 s step is -10 m/s², past JoltBrake.
                Vector3 dv = (sample.Velocity - last.Velocity) / dt;
                sample.AccAlong = Vector3.Dot(dv, fore);
                sample.AccSide = Vector3.Dot(dv, right);
                sample.AccUp = dv.y;
                sample.YawAcc = (sample.Yaw - last.Yaw) / dt;
            }
            Events(sample);
            if (steps != null)
            {
                steps.WriteLine(StepRow(sample));
                if (++rows % Kept == 0) steps.Flush();
            }
            kept[head] = sample;
            head = (head + 1) % Kept;
            count = Mathf.Min(count + 1, Kept);
            // While steps are still owed past a jolt or a mark, they are written and no new jolt
            // is looked for, so one dump's tail never opens another.
            if (after > 0)
            {
                after--;
                file?.WriteLine(Row(sample));
            }
            else if (started && Time.time - lastJolt > JoltGap)
            {
                string why = Jolt(sample, last);
                if (why != null)
                {
                    lastJolt = Time.time;
                    Dump("JOLT: " + why, Before);
                    after = After;
                }
            }
            last = sample;
            // was keeps the previous step's outside state so Events can write only the changes.
            was = sample.O;
            started = true;
        }

        /// <summary>What the step shows, or null: speed lost along the car with the gas down, a knock up
        /// or down, or a kick in the turn.</summary>
        static string Jolt(in Sample s, in Sample before)
        {
            float speed = Vector3.ProjectOnPlane(s.Velocity, Vector3.up).magnitude;
            // Both this step and the one before must have the gas down, with no handbrake, so
            // lifting off or pulling the handbrake does not count as a loss; below 3 m/s the car
            // is too slow for it to matter.
            if (before.Throttle >= 0.3f && s.Throttle >= 0.3f && !before.Handbrake
                && speed > 3f && s.AccAlong < -JoltBrake)
                return I($"{-s.AccAlong:F1} m/s\u00b2 lost along the car with the gas down");
            if (Mathf.Abs(s.AccUp) > JoltKnock)
                return I($"knocked {(s.AccUp > 0f ? "up" : "down")} at {Mathf.Abs(s.AccUp):F1} m/s\u00b2");
            if (Mathf.Abs(s.YawAcc) > JoltYaw) return I($"turn kicked at {s.YawAcc:F1} rad/s\u00b2");
            return null;
        }

        void Events(in Sample s)
        {
            if (s.Grounded != wasGrounded)
            {
                if (s.Grounded) Write(I($"probe back on the road after {s.Time - lostAt:F2} s"));
                else { lostAt = s.Time; Write("probe lost the road: " + Probes()); }
                wasGrounded = s.Grounded;
            }
            if (s.Boosting != wasBoosting)
            {
                Write(I($"boost {(s.Boosting ? "on" : "off")} (asked {s.Boost}, gas {s.Throttle:F2}, tank {motor.BoostEnergy:F2} s, probe {(s.Grounded ? "on" : "off")})"));
                wasBoosting = s.Boosting;
            }
            if (!motor.External)
            {
                bool wall = motor.TraceAlongWall;
                // wasWall and wasCut are updated every step before returning, so each line marks
                // only a change.
                if (wall != wasWall) Write(wall ? "wall align: a contact counts as a wall, the car is turned along it" : "wall align off");
                bool cut = motor.TracePushCut;
                if (cut != wasCut) Write(cut ? "push cut (nose to tail)" : "push cut over");
                wasWall = wall; wasCut = cut;
                return;
            }
            Outside o = s.O;
            if (!o.Rccp) return;
            if (o.Under != null) Write("wheels on: " + o.Under);
            // Written only when the push turns on or off while the gas is down; the larger of the
            // two values shows its size whichever way it changed.
            if ((o.Push > 0f) != (was.Push > 0f) && s.Throttle > 0f)
                Write(I($"our push {(o.Push > 0f ? "on" : "off")} ({Mathf.Max(o.Push, was.Push):F1} m/s\u00b2, wheels {Bits(o.Wheels)})"));
            // Edge on crossing 0.5 upward; the peak then tracks every step until it falls back, so
            // the off line reports the highest braking seen.
            if (o.Brake > 0.5f && was.Brake <= 0.5f)
            {   // The overspeed braking: from which speed, against which limit.
                brakeFrom = s.Time; brakePeak = 0f;
                float flatSpeed = Vector3.ProjectOnPlane(s.Velocity, Vector3.up).magnitude;
                Write(I($"overspeed brake on: {flatSpeed * 3.6f:F0} km/h against {o.Most * 3.6f:F0} (boosting {s.Boosting}, probe {(s.Grounded ? "on" : "off")})"));
            }
            brakePeak = Mathf.Max(brakePeak, o.Brake);
            if (o.Brake <= 0.5f && was.Brake > 0.5f)
                Write(I($"overspeed brake off after {s.Time - brakeFrom:F2} s, at most {brakePeak:F1} m/s\u00b2"));
            if (o.Upright > 0f && was.Upright <= 0f)
                Write(I($"pushed upright ({o.Upright:F1} rad/s\u00b2)"));
            // Gears are logged one higher than the stored index, the same as in Row and StepRow.
            if (o.Gear != was.Gear) Write(I($"gear {was.Gear + 1} to {o.Gear + 1}"));
            if (o.Shifting != was.Shifting) Write(o.Shifting ? "shifting: clutch in" : "shift done");
            if (o.Tcs != was.Tcs) Write(o.Tcs ? "traction control cuts the power" : "traction control off");
            if (o.Esp != was.Esp) Write(o.Esp ? "ESP brakes a wheel" : "ESP off");
            if (o.Abs != was.Abs) Write(o.Abs ? "ABS on" : "ABS off");
            bool starved = o.Fuel < 0.05f && s.Throttle > 0.3f && !s.Handbrake;
            // Written only on a change, so a run of starved steps gives one line at its start and
            // one at its end.
            if (starved != wasStarved)
                Write(I($"RCCP's engine {(starved ? "gets no fuel with the gas down" : "has its fuel back")} (gear {o.Gear + 1}, shifting {o.Shifting}, clutch {o.Clutch:F2})"));
            wasStarved = starved;
        }

        void OnCollisionEnter(Collision collision) { Contact(collision, "contact", 0.3f); }
        void OnCollisionStay(Collision collision) { Contact(collision, "pressed by", 1.5f); }

        /// <summary>A contact hard enough to matter: what was hit, the speed it took at once, its normal
        /// and how high over the car's origin it touched.</summary>
        void Contact(Collision collision, string what, float least)
        {
            if (current != this || PrototypeArena.Cruising || body == null) return;
            // Impulse over mass is the speed change taken in that contact; e.g. 3000 N·s on a 1500
            // kg car is 2 m/s. Stay uses a higher floor than Enter, since a held contact keeps
            // pushing every step.
            float speed = collision.impulse.magnitude / body.mass;
            if (speed < least || collision.contactCount == 0) return;
            ContactPoint point = collision.GetContact(0);
            // Height in the car's own frame, so a negative value means the touch was below the
            // origin.
            float up = transform.InverseTransformPoint(point.point).y;
            Write(I($"{what} {collision.collider.name} (layer {LayerMask.LayerToName(collision.collider.gameObject.layer)}): {speed:F2} m/s at once, normal up {point.normal.y:F2}, {up:F2} m over the car's origin"));
        }

        string Probes()
        {
            VehicleTuning tuning = motor.Tuning;
            Quaternion rotation = body.rotation;
            Vector3 normal = rotation * Vector3.up;
            // The probe points are set in from the body's edges: 0.45 of the width and 0.325 of
            // the length from the center; reach is half the height plus 0.7 m.
            float halfWidth = tuning.BodySize.x * 0.45f, halfLength = tuning.BodySize.z * 0.325f;
            float reach = tuning.BodySize.y / 2f + 0.7f;
            StringBuilder b = new StringBuilder();
            foreach ((string wheel, float side, float fore) in new[] { ("FL", -halfWidth, halfLength), ("FR", halfWidth, halfLength), ("RL", -halfWidth, -halfLength), ("RR", halfWidth, -halfLength) })
            {
                Vector3 origin = body.position + rotation * new Vector3(side, 0f, fore);
                b.Append(wheel).Append(' ');
                // The ray runs 3 m past reach so a surface just out of reach is still named and
                // flagged, instead of reading as nothing; layer 6 is left out of the mask.
                if (!Physics.Raycast(origin, -normal, out RaycastHit hit, reach + 3f, ~(1 << 6), QueryTriggerInteraction.Ignore))
                    b.Append("nothing");
                else
                {
                    b.Append(I($"{hit.collider.name} at {hit.distance:F2} m (reach {reach:F2}), facing up {Vector3.Dot(hit.normal, normal):F2}"));
                    if (hit.distance > reach) b.Append(" OUT OF REACH");
                }
                b.Append("; ");
            }
            return b.ToString();
        }

        void Write(string what)
        {
            // Lines are dropped while there is no file or body, since the stamp needs the body's
            // place.
            if (file == null || body == null) return;
            Vector3 position = body.position;
            float kmh = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude * 3.6f;
            file.WriteLine(I($"{Time.time,9:F3}s ({position.x,7:F1}, {position.y,6:F2}, {position.z,7:F1}) {kmh,4:F0} km/h  {what}"));
        }

        void Dump(string title, int steps)
        {
            Write(title);
            if (file == null) return;
            file.WriteLine(Header);
            // A dump right after a start or a reset has fewer samples than asked for, so only the
            // filled slots are written, never stale ones.
            int first = Mathf.Min(steps, count);
            for (int i = first - 1; i >= 0; i--)
                file.WriteLine(Row(kept[(head - 1 - i + Kept) % Kept]));
        }

        static string Row(in Sample s)
        {
            float kmh = Vector3.ProjectOnPlane(s.Velocity, Vector3.up).magnitude * 3.6f;
            string flags = (s.Handbrake ? " HB" : "") + (s.Boosting ? " BOOST" : s.Boost ? " boost-asked" : "")
                + (s.Grounded ? "" : " PROBE-OFF") + (s.Slide > 0.01f ? I($" slide {s.Slide:F2}") : "")
                + (s.SpinOut ? " SPIN" : "") + (s.PowerCut ? " CUT" : "");
            Outside o = s.O;
            string wheel = o.Rccp
                ? I($" | push {o.Push:F1} brake {o.Brake:F1}{(o.Upright > 0f ? I($" upright {o.Upright:F1}") : "")} | gear {o.Gear + 1}{(o.Shifting ? " SHIFT" : "")}{(o.Tcs ? " TCS" : "")}{(o.Esp ? " ESP" : "")}{(o.Abs ? " ABS" : "")} fuel {o.Fuel:F2} clutch {o.Clutch:F2} wheels {Bits(o.Wheels)}")
                : "";
            return I($"  {s.Time,8:F3} ({s.Position.x,7:F1}, {s.Position.z,7:F1}) {kmh,5:F1} {s.Side,5:F2} {s.Velocity.y,5:F2} | {s.AccAlong,6:F1} {s.AccSide,5:F1} {s.AccUp,5:F1} {s.YawAcc,5:F1} | gas {s.Throttle:F1} steer {s.Steer:F1}{flags}{wheel}");
        }

        /// <summary>One row of drive-steps.csv: the step, what was asked of it, the kit's state and the
        /// camera's last frame.</summary>
        string StepRow(in Sample s)
        {
            Outside o = s.O;
            float kmh = Vector3.ProjectOnPlane(s.Velocity, Vector3.up).magnitude * 3.6f;
            // Before any camera frame is traced, or while one is not framed, the camera columns
            // are written as zeros.
            Frame cam = framed ? lastFrame : default;
            return I($"{s.Time:F3},{kmh:F2},{s.AccAlong:F2},{s.AccUp:F2},{s.Side:F2},{s.Yaw:F3},{s.Throttle:F2},{s.Steer:F2},{(s.Handbrake ? 1 : 0)},{(s.Boosting ? 1 : 0)},{(s.Grounded ? 1 : 0)},{o.Gear + 1},{(o.Shifting ? 1 : 0)},{(o.Tcs ? 1 : 0)},{o.Rpm:F0},{o.Fuel:F2},{o.Clutch:F2},{o.Push:F2},{o.Brake:F2},{o.Most * 3.6f:F1},{Bits(o.Wheels)},{cam.Back:F2},{cam.Up:F2},{cam.Fov:F1},{o.WheelKmh:F1},{o.Torque:F0},{o.Slip:F3}");
        }

        static string Bits(int wheels)
        {
            // One character per wheel, bit 0 first; e.g. 5 gives "1010".
            StringBuilder b = new StringBuilder(4);
            for (int wheel = 0; wheel < 4; wheel++) b.Append((wheels & (1 << wheel)) != 0 ? '1' : '0');
            return b.ToString();
        }

        struct Sample
        {
            public float Time, Throttle, Steer, Slide, Side, Yaw, AccAlong, AccSide, AccUp, YawAcc;
            public Vector3 Position, Velocity;
            public bool Handbrake, Boost, Boosting, Grounded, SpinOut, PowerCut;
            public Outside O;
        }

        // The per-step window: the acceleration of a step is against the one before, and after a reset
        // there is none to compare with.
        bool started, wasGrounded = true, wasBoosting, wasWall, wasCut, wasStarved;
        float lostAt, lastJolt = -10f, brakeFrom, brakePeak;
        VehicleMotor motor;
        Rigidbody body;
        Sample last;
        Outside was;
        int head;   // Next slot
        int count;
        int after;  // Steps left to write past a jolt

        /// <summary>Once a second, adds the trace to the local participant's car in the arena, unless
        /// it already has one or the arena is cruising.</summary>
        sealed class Finder : MonoBehaviour
        {
            float next;
            void Update()
            {
                // Unscaled time, so the search goes on while the game is paused or slowed.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 1f;
                PrototypeArena arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
                if (arena == null || PrototypeArena.Cruising || arena.Vehicles == null
                    || arena.Vehicles.Count <= arena.LocalParticipant) return;
                VehicleActor actor = arena.Vehicles[arena.LocalParticipant];
                if (actor == null || actor.Motor == null || actor.Motor.Body == null) return;
                // A car already traced is left alone, so each body never gets a second component.
                if (actor.Motor.Body.GetComponent<DriveTrace>() != null) return;
                actor.Motor.Body.gameObject.AddComponent<DriveTrace>();
            }
        }
    }
}
