/*
 * Runs a scripted two-window ramming test in which each side drives only its own car and sees the
 * other through a CarReplica fed by CarState messages. ReadCommandLine must fill the static
 * settings before Start opens the NetLink. Only the host schedules runs, in Direct, announcing
 * each one with RunStart. A ram by the guest goes to the host, which applies it through the arena.
 * Every step is logged as one JSON object per line until Bye, a disconnect or a 30-second wait for
 * a partner ends the program.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Cyviro.Net
{
    // A real game in two windows on one machine, and nothing else.
    //
    // -netspike=host|join  -netaddress= -netport=  -netlog=FILE  -netlag=MS
    // -netjitter=MS  -netloss=PERCENT  -netruns=N  -netreplica=extrapolate
    public sealed class NetSpike : MonoBehaviour
    {
        /// <summary>
        /// Null unless -netspike is exactly "host" or "join"; the host always drives arena vehicle
        /// 0 and the guest vehicle 1.
        /// </summary>
        public static string Role { get; private set; }
        public static bool Active => Role != null;
        public static bool IsHost => Role == "host";
        public static int LocalSlot => IsHost ? 0 : 1;

        static string address = "127.0.0.1";
        static ushort port = NetLink.DefaultPort;
        static int runs = 16;
        static string logPath;                       // null: UnityEngine.Debug
        static float lagSeconds;
        static float jitterSeconds;
        static bool extrapolate;

        /// <summary>
        /// Target closing speeds in metres per second, taken in turn by run number: run 1 uses 12,
        /// run 6 uses 11, and run 7 starts again at 12.
        /// </summary>
        static readonly float[] Closings = { 12f, 10f, 4.8f, 13f, 4.2f, 11f };

        /// <summary>
        /// Returns with Role null for a missing or unknown role. Lag and jitter arrive in
        /// milliseconds and are stored in seconds, so 150 becomes 0.15; negatives become zero.
        /// </summary>
        public static void ReadCommandLine(LaunchOptions options)
        {
            var role = options.Value("-netspike");
            Role = role == "host" || role == "join" ? role : null;
            if (!Active) return;

            address = options.Value("-netaddress") ?? address;
            if (options.TryPort("-netport", out var given)) port = given;
            if (options.TryFloat("-netlag", out var lag)) lagSeconds = Mathf.Max(0f, lag) / 1000f;
            if (options.TryFloat("-netjitter", out var jitter)) jitterSeconds = Mathf.Max(0f, jitter) / 1000f;
            if (options.TryFloat("-netloss", out var loss)) NetLink.LossPercent = Mathf.Clamp(loss, 0f, 100f);
            if (options.TryInt("-netruns", out var count)) runs = Mathf.Max(1, count);
            logPath = options.Value("-netlog");
            extrapolate = options.Value("-netreplica") == "extrapolate";
        }

        const float CruiseSpeed = 14f;
        const float StartX = -60f;
        /// <summary>
        /// Also the bearing, in degrees, that gives full steering lock in Drive.
        /// </summary>
        const float Behind = 25f;                    // far enough that steering has settled
        const float EndX = 80f;
        const float StatesPerSecond = 30f;
        const float RunSeconds = 7f;
        /// <summary>
        /// Each run slot therefore lasts RunSeconds + Rest = 9.6 seconds.
        /// </summary>
        const float Rest = 2.6f;

        readonly NetWriter writer = new NetWriter();
        PrototypeArena arena;
        NetLink link;
        VehicleActor mine, theirs;
        CarReplica replica;
        StreamWriter log;
        bool welcomed, finished;
        int run, seenEvents, carrier = -1;
        float closing, carLength;
        /// <summary>
        /// Negative infinity lets the first run start at once and keeps the first contact from
        /// counting as a repeat.
        /// </summary>
        double nextState, startedAt, runStarted = double.NegativeInfinity, lastContact = double.NegativeInfinity;
        bool contacted, parked;

        static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Disabling BotDriver and HumanDriver leaves the local car to Drive and the remote one to
        /// the replica. The log overwrites any earlier file and flushes every line, so nothing is
        /// lost when the application quits.
        /// </summary>
        void Start()
        {
            arena = GetComponent<PrototypeArena>();
            Application.targetFrameRate = 60;
            mine = arena.Vehicles[LocalSlot];
            theirs = arena.Vehicles[1 - LocalSlot];

            foreach (var vehicle in arena.Vehicles)
                foreach (var driver in vehicle.GetComponents<Behaviour>())
                    if (driver is BotDriver || driver is HumanDriver)
                        driver.enabled = false;

            replica = theirs.gameObject.AddComponent<CarReplica>();
            // A -netlag of 100 ms gives a lead of 0.05 s.
            if (extrapolate) { replica.Extrapolate = true; replica.Lead = lagSeconds / 2f; }
            var body = mine.GetComponent<BoxCollider>();
            carLength = body != null ? body.size.z * mine.transform.lossyScale.z : 4.2f;
            arena.HitFilter = OnHit;

            if (logPath != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));
                log = new StreamWriter(logPath, false, new UTF8Encoding(false)) { AutoFlush = true };
            }
            startedAt = Now;
            link = IsHost ? NetLink.Host(port) : NetLink.Join(address, port);
            link.LagSeconds = lagSeconds;
            link.JitterSeconds = jitterSeconds;

            // Only the guest greets. The host sets welcomed when that Hello arrives, and the guest
            // sets it when the Welcome reply arrives.
            link.Connected += peer =>
            {
                Write("connected", $"\"peer\":{peer}");
                if (!IsHost) Send(writer.Begin(NetKind.Hello), reliably: true, w => w.Text(Application.version));
            };
            link.Disconnected += peer => { Write("disconnected", $"\"peer\":{peer}"); Finish(); };
            link.Received += OnReceived;
            Write("started", $"\"slot\":{LocalSlot},\"lag_ms\":{lagSeconds * 1000f:0},\"jitter_ms\":{jitterSeconds * 1000f:0},"
                + $"\"runs\":{runs},\"replica\":\"{(extrapolate ? "extrapolate" : "interpolate")}\",\"car_length\":{carLength:0.00}");
            Park(mine, LocalSlot);
        }

        void OnDestroy() { link?.Dispose(); log?.Dispose(); }

        /// <summary>
        /// Polling comes before the finished check, so the link keeps working during the second
        /// that Finish waits before quitting.
        /// </summary>
        void Update()
        {
            link.Poll(Now);
            if (finished) return;
            if (!welcomed && Now - startedAt > 30)
            {
                Write("gave up", "\"why\":\"nobody to play with\"");
                Finish();
                return;
            }
            if (IsHost && welcomed) Direct();
        }

        /// <summary>
        /// The replica is moved for this step before Drive steers toward it. States go out
        /// unreliably because each one replaces the last.
        /// </summary>
        void FixedUpdate()
        {
            if (finished || link == null) return;
            replica.Show(Now);
            Drive();

            if (Now >= nextState && link.IsConnected(0))
            {
                // The rate is gated on real time, not on fixed steps, so there is at most one
                // state per 1/30 s.
                nextState = Now + 1f / StatesPerSecond;
                var body = mine.Motor.Body;
                Send(writer.Begin(NetKind.CarState), reliably: false, w =>
                {
                    w.Int(LocalSlot); w.Vector(body.position); w.Rotation(body.rotation); w.Vector(body.linearVelocity);
                });
            }
        }

        // The host sends the cars onto the track and waits for one to be hit.
        void Direct()
        {
            // Events are forwarded before any early return. Before the first run the host asks for
            // the carrier to go to participant 0 and then waits until one exists.
            var session = arena.Session;
            if (!session.InPlay) return;
            ForwardEvents(session);

            if (!session.CarrierId.HasValue)
            {
                if (run == 0) session.TryAcquire(0);
                return;
            }
            // With the default 16 runs, Bye follows the seven seconds of run 16 without waiting
            // for Rest.
            if (run >= runs && Now - runStarted > RunSeconds)
            {
                Send(writer.Begin(NetKind.Bye), reliably: true, _ => { });
                Write("done", $"\"runs\":{run}");
                Finish();
                return;
            }
            // The carrier is read from the session at every run, so it may change between runs.
            if (Now - runStarted < RunSeconds + Rest || session.CarrierImmune) return;

            run++;
            carrier = session.CarrierId.Value;
            closing = Closings[(run - 1) % Closings.Length];
            Send(writer.Begin(NetKind.RunStart), reliably: true, w =>
            {
                w.Int(run); w.Int(carrier); w.Float(closing);
            });
            BeginRun();
        }

        /// <summary>
        /// On the guest this is called from RunStart. The carrier starts at x = -60 at 14 m/s, and
        /// the other car 25 m behind at 14 + closing, which is 26 m/s on run 1.
        /// </summary>
        void BeginRun()
        {
            runStarted = Now;
            contacted = parked = false;
            Write("run", $"\"run\":{run},\"carrier\":{carrier},\"closing_target\":{closing:0.0}");

            // Host drives slot 0, guest drives slot 1. The carrier is upstream.
            float mineX = LocalSlot == carrier ? StartX : -85f;
            float mineSpeed = LocalSlot == carrier ? CruiseSpeed : CruiseSpeed + closing;
            Place(mine, mineX, mineSpeed);
        }

        void Place(VehicleActor car, float x, float speed)
        {
            // Both runners start on the z = 0 line facing +x, so velocity along Vector3.right
            // points straight ahead.
            var node = arena.NodePosition(10);
            car.Motor.Recover(new Vector3(x, node.y + 0.6f, 0f), Quaternion.LookRotation(Vector3.right));
            car.Motor.Body.linearVelocity = Vector3.right * speed;
        }

        void Park(VehicleActor car, int slot)
        {
            var spot = arena.NodePosition(slot == 0 ? 5 : 15);
            car.Motor.Recover(new Vector3(spot.x, spot.y + 0.6f, spot.z), Quaternion.LookRotation(Vector3.right));
        }

        /// <summary>
        /// Outside an active run, the car parks once per run (BeginRun resets parked) and all
        /// controls are released.
        /// </summary>
        void Drive()
        {
            var motor = mine.Motor;
            if (run == 0 || carrier < 0 || Now - runStarted > RunSeconds)
            {
                if (run > 0 && !parked) { parked = true; Park(mine, LocalSlot); }
                motor.Commands = default;
                return;
            }

            var body = motor.Body;
            var at = body.position;
            var heading = body.rotation * Vector3.forward;

            bool amCarrier = LocalSlot == carrier;
            // Before contact the chaser aims at the other car's body, which on this side is the
            // replica. Otherwise the car heads along z = 0 toward x = 120.
            var target = amCarrier || contacted ? new Vector3(120f, at.y, 0f) : theirs.Motor.Body.position;
            float cruise = amCarrier ? CruiseSpeed : CruiseSpeed + closing;
            if (contacted || at.x > EndX) cruise = 0f;

            // Atan2(x, z) in the car's own frame is the target's bearing off the nose, positive to
            // the right. A target 10° to the right gives steering 0.4.
            var toTarget = Quaternion.Inverse(body.rotation) * (target - at);
            float steering = Mathf.Clamp(Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg / Behind, -1f, 1f);
            float ahead = Vector3.Dot(body.linearVelocity, heading);
            // Each m/s short of the target adds 0.6 throttle, so 24 m/s against 26 gives 1.2,
            // clamped to 1. A zero target gives negative throttle.
            float throttle = Mathf.Clamp((cruise - ahead) * 0.6f, -1f, 1f);

            motor.Commands = new VehicleCommands { Steering = steering, Throttle = throttle };
        }

        /// <summary>
        /// Installed as the arena's HitFilter. A local ram counts once per 0.5 s of real time;
        /// later touches inside that window return true without being logged.
        /// </summary>
        bool OnHit(VehicleActor attacker, VehicleActor victim, float closingSpeed, Vector3 direction,
            float impulse, Vector3 point)
        {
            bool mine = attacker == this.mine;
            float gap = Apart();

            if (!mine)
            {
                Write("contact seen", $"\"run\":{run},\"by\":{attacker.ParticipantId},"
                    + $"\"closing\":{closingSpeed:0.00},\"gap\":{gap:0.00}");
                return true;  // resolve our own crumple at once
            }
            if (Now - lastContact < 0.5) return true;
            lastContact = Now;
            contacted = true;
            Write("rammed", $"\"run\":{run},\"victim\":{victim.ParticipantId},"
                + $"\"closing\":{closingSpeed:0.00},\"gap\":{gap:0.00}");

            if (IsHost) return false;  // the host decides
            // Carries every argument the host needs for ResolveHit.
            Send(writer.Begin(NetKind.Hit), reliably: true, w =>
            {
                w.Int(run); w.Int(attacker.ParticipantId); w.Int(victim.ParticipantId);
                w.Float(closingSpeed); w.Vector(direction); w.Float(impulse); w.Vector(point);
            });
            return true;  // already crumpled, locally
        }

        /// <summary>
        /// Reads the fields in the order the sender wrote them. Each side acts only on the kinds
        /// meant for its role, and unknown kinds are ignored.
        /// </summary>
        void OnReceived(int peer, byte[] data)
        {
            var r = new NetReader(data);
            switch (r.Kind())
            {
                case NetKind.Hello:
                    if (IsHost)
                    {
                        welcomed = true;
                        Write("hello", $"\"version\":\"{r.Text()}\"");
                        Send(writer.Begin(NetKind.Welcome), reliably: true, w => w.Int(1));
                    }
                    break;
                case NetKind.Welcome:
                    welcomed = true;
                    Write("welcome", $"\"slot\":{r.Int()}");
                    break;
                case NetKind.CarState:
                {
                    int slot = r.Int();
                    var position = r.Vector(); var rotation = r.Rotation(); var velocity = r.Vector();
                    // A truncated message leaves Ok false and is dropped. The sender writes its
                    // LocalSlot, which must equal the opponent's ParticipantId. Samples are
                    // stamped with the arrival time.
                    if (r.Ok && slot == theirs.ParticipantId)
                        replica.Add(Now, position, rotation, velocity, 0f);
                    break;
                }
                case NetKind.RunStart:
                    if (!IsHost)
                    {
                        run = r.Int(); carrier = r.Int(); closing = r.Float();
                        BeginRun();
                    }
                    break;
                case NetKind.Hit:
                    if (IsHost)
                    {
                        int claimRun = r.Int();
                        int attackerId = r.Int(); int victimId = r.Int();
                        float closingSpeed = r.Float();
                        var direction = r.Vector(); float impulse = r.Float(); var point = r.Vector();
                        // Only a complete claim that the guest's car rammed the host's car is
                        // applied. The run number is logged but not compared.
                        if (r.Ok && attackerId == theirs.ParticipantId && victimId == mine.ParticipantId)
                        {
                            float gap = Apart();
                            Write("ram received", $"\"run\":{claimRun},\"closing\":{closingSpeed:0.00},\"gap\":{gap:0.00}");
                            arena.ResolveHit(theirs, mine, closingSpeed, direction, impulse, point);
                        }
                    }
                    break;
                case NetKind.Event:
                    if (!IsHost)
                    {
                        int eventRun = r.Int();
                        var kind = (Cyviro.Core.MatchEventKind)r.Int();
                        int actor = r.Int(), other = r.Int();
                        float gap = Apart();
                        Write("event", $"\"run\":{eventRun},\"kind\":\"{kind}\",\"by\":{actor},\"other\":{other},\"gap\":{gap:0.00}");
                    }
                    break;
                case NetKind.Bye:
                    if (!IsHost) { Write("done", $"\"runs\":{run}"); Finish(); }
                    break;
            }
        }

        /// <summary>
        /// The number of new events is RecordedEvents minus those already seen, capped at
        /// History.Count and read from the end. With 12 recorded, 9 seen and 5 held, indices 2 to 4
        /// are read.
        /// </summary>
        void ForwardEvents(Cyviro.Core.MatchSession session)
        {
            int fresh = Math.Min(session.RecordedEvents - seenEvents, session.History.Count);
            for (int i = session.History.Count - fresh; i < session.History.Count; i++)
            {
                var e = session.History[i];
                if (e.Kind != Cyviro.Core.MatchEventKind.FlagStolen
                    && e.Kind != Cyviro.Core.MatchEventKind.VehicleRammed
                    && e.Kind != Cyviro.Core.MatchEventKind.FlagCaptured) continue;
                float gap = Apart();
                Write("event", $"\"run\":{run},\"kind\":\"{e.Kind}\",\"by\":{e.ParticipantId ?? -1},"
                    + $"\"other\":{e.OtherParticipantId ?? -1},\"gap\":{gap:0.00}");
                Send(writer.Begin(NetKind.Event), reliably: true, w =>
                {
                    w.Int(run); w.Int((int)e.Kind); w.Int(e.ParticipantId ?? -1); w.Int(e.OtherParticipantId ?? -1);
                });
            }
            // Filtered-out events are marked seen too.
            seenEvents = session.RecordedEvents;
        }

        /// <summary>
        /// This is the centre distance less one car length, which is about the bumper gap for two
        /// cars in line.
        /// </summary>
        float Apart() => Mathf.Max(0f, Vector3.Distance(mine.Motor.Body.position, theirs.Motor.Body.position) - carLength);

        /// <summary>
        /// One NetWriter serves every message. Begin rewinds it, so fill and the link call must
        /// finish before the next Begin. Only Length bytes are sent.
        /// </summary>
        void Send(NetWriter message, bool reliably, Action<NetWriter> fill)
        {
            fill(message);
            if (IsHost) link.Broadcast(message.Buffer, message.Length, reliably);
            else link.Send(0, message.Buffer, message.Length, reliably);
        }

        /// <summary>
        /// Fields is a JSON fragment without braces; an empty one leaves only t, role and what.
        /// </summary>
        void Write(string what, string fields)
        {
            var line = $"{{\"t\":{Now:0.0000},\"role\":\"{Role}\",\"what\":\"{what}\""
                + (fields.Length > 0 ? "," : "") + fields + "}";
            if (log != null) log.WriteLine(line); else Debug.Log("[NetSpike] " + line);
        }

        /// <summary>
        /// A second call does nothing.
        /// </summary>
        void Finish()
        {
            if (finished) return;
            finished = true;
            Invoke(nameof(Quit), 1f);   // let the last datagram out of both windows
        }

        void Quit() => Application.Quit();
    }
}
