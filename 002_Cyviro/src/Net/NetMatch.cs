/*
 * Carries a loaded match over the session's link by hooking into the arena, which sits on the same
 * object. Awake registers this with the session. Start decides whether this side hosts or joins,
 * gives each car driven by a remote person a replica, and hangs the matching set of handlers on
 * the arena's hooks. Each fixed step then places the replicas and runs the host's or the joiner's
 * sending, each kind at its own rate. Messages coming in reach Received, which passes them to
 * FromJoiner or FromHost. The first step that finds the match ended tells the session once, with a
 * summary line.
 */
using System.Collections.Generic;
using System.Text;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// Carries a match over the session's link once it has loaded. The host's copy is the match:
    /// it sends every car's pose, the whole match state, its events, and the wreck, race and hunt
    /// tallies. A joiner drives its own car and sends its pose and what it did with it: its hits,
    /// its power-ups, its recoveries, its checkpoints and its kills, which the host judges. Every
    /// car driven on another machine is a <see cref="CarReplica"/> here.
    /// </summary>
    public sealed class NetMatch : MonoBehaviour
    {
        // How often each kind goes out, per second.
        const float StatesPerSecond = 30f, MatchPerSecond = 5f, TalliesPerSecond = 2f;
        // A hit on the same car within this long is the same contact, not another claim.
        const float SameContact = 0.3f;
        // How far a remote car may be from a checkpoint it reports passing, here.
        const float PassReach = 30f;

        /// <summary>
        /// The arena on this same object; its Session is the match being carried, and nothing runs
        /// until that exists.
        /// </summary>
        PrototypeArena arena;
        NetSession session;
        /// <summary>
        /// Read once in Start from the link; it picks the handlers, the step and the receiving
        /// side.
        /// </summary>
        bool host;
        /// <summary>
        /// The seat of the car driven here, or -1 on a server. The joiner code indexes
        /// arena.Vehicles with it directly.
        /// </summary>
        int local;
        /// <summary>
        /// One writer serves every message: each message is written into it and sent before the
        /// next one is written.
        /// </summary>
        readonly NetWriter writer = new NetWriter();
        /// <summary>
        /// Replicas keyed by seat. A value may be a component that has since been destroyed, so
        /// every use checks it against null first.
        /// </summary>
        readonly Dictionary<int, CarReplica> replicas = new Dictionary<int, CarReplica>();
        /// <summary>
        /// Reused each time: the host fills it for a snapshot, and a joiner reads an incoming
        /// snapshot into it.
        /// </summary>
        readonly List<NetMessages.Pose> poses = new List<NetMessages.Pose>();
        /// <summary>
        /// The Time.time of the last claim sent against each seat, with -1 standing for the
        /// scenery.
        /// </summary>
        readonly Dictionary<int, float> lastClaim = new Dictionary<int, float>();
        /// <summary>
        /// Realtime deadlines for the next send of each kind. They start at zero, so the first step
        /// sends all three.
        /// </summary>
        double nextState, nextMatch, nextTally;
        /// <summary>
        /// How many of the match's recorded events have already gone out; compared with
        /// RecordedEvents on each step.
        /// </summary>
        int sentEvents;
        /// <summary>
        /// Set on the first step that sees the match ended, so the session hears of the end and the
        /// report goes only once.
        /// </summary>
        bool ended;
        // Host: checkpoint passes and kills taken from each seat. Joiner: how many it sent.
        readonly int[] passesHeard = new int[8], killsHeard = new int[8];
        /// <summary>
        /// Joiner only: reports sent so far. Behind compares each with the host's heard count for
        /// this seat.
        /// </summary>
        int passesSent, killsSent;
        /// <summary>
        /// The wear version last sent. Starting at -1 means the first joiner step sends the wear,
        /// unless the wear's version is itself -1.
        /// </summary>
        int wearSent = -1;
        // Server: each seat's seconds in play and seconds on the move, for the match's report.
        readonly float[] played = new float[8], moved = new float[8];

        /// <summary>
        /// Realtime since startup, so it keeps running whatever Time.timeScale is. It stamps
        /// replica samples and drives the send schedule.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>Whether the match has ended, so a dropped seat is no longer held for it.</summary>
        public bool Over => ended || arena == null || arena.Session == null || arena.Session.Phase == MatchPhase.MatchEnded;

        /// <summary>
        /// Registers with the session on Awake, before any Start runs, so the session has this
        /// match to route messages to.
        /// </summary>
        void Awake()
        {
            arena = GetComponent<PrototypeArena>();
            session = NetSession.Current;
            if (session != null) session.Match = this;
        }

        /// <summary>
        /// Without a session, a link or a match session, the component disables itself and no fixed
        /// steps run. Otherwise it sets up replicas and hooks.
        /// </summary>
        void Start()
        {
            if (session == null || session.Link == null || arena.Session == null) { enabled = false; return; }
            host = session.Link.IsHost;
            // A server has no car of its own: every seat with a person in it is driven elsewhere.
            local = session.Serves ? -1 : arena.LocalParticipant;
            // A server's local is -1, so there every car in a remote human's seat gets a replica.
            // On a joiner, its own car is left out.
            foreach (VehicleActor car in arena.Vehicles)
                if (car.ParticipantId != local
                    && arena.Session.Participants[car.ParticipantId].Controller == ControllerType.RemoteHuman)
                    Replicate(car);
            // The host judges what joiners report. Its filter lets a remote attacker's own machine
            // claim that car's hits, and its events tell drivers when their cars were moved.
            if (host)
            {
                // Answers with whether the attacker is driven elsewhere.
                arena.HitFilter = HostHit;
                arena.Recovered += HostRecovered;
                arena.WreckDamaged += SendWreckHit;
                arena.BoostStolen += SendBoostSteal;
            }
            else
            {
                // A joiner's handlers all forward this car's own doings to peer 0, the host. Its
                // hit and power-up handlers both answer true.
                arena.HitFilter = JoinerHit;
                arena.PowerUpRequest = AskPowerUp;
                arena.Recovered += JoinerRecovered;
                arena.WallReport += SendWall;
                arena.CheckpointReport += SendCheckpoint;
                arena.HuntReport += SendKill;
            }
        }

        /// <summary>
        /// Lets go of the session only if it still points here. Both handler sets are taken off,
        /// since removing a handler that was never added does nothing.
        /// </summary>
        void OnDestroy()
        {
            if (session != null && session.Match == this) session.Match = null;
            if (arena == null) return;
            arena.Recovered -= HostRecovered;
            arena.Recovered -= JoinerRecovered;
            arena.WreckDamaged -= SendWreckHit;
            arena.BoostStolen -= SendBoostSteal;
            arena.WallReport -= SendWall;
            arena.CheckpointReport -= SendCheckpoint;
            arena.HuntReport -= SendKill;
        }

        /// <summary>
        /// Keeps a live replica if one is there. An entry whose component was destroyed is replaced
        /// by a fresh, smoothed one.
        /// </summary>
        void Replicate(VehicleActor car)
        {
            if (replicas.TryGetValue(car.ParticipantId, out CarReplica old) && old != null) return;
            CarReplica replica = car.gameObject.AddComponent<CarReplica>();
            replica.Smooth = true;
            replicas[car.ParticipantId] = replica;
        }

        /// <summary>
        /// Replicas are placed first, so a host snapshot taken in the same step carries the poses
        /// just shown.
        /// </summary>
        void FixedUpdate()
        {
            if (session == null || session.Link == null) return;
            double now = Now;
            foreach (CarReplica replica in replicas.Values)
                if (replica != null && replica.enabled) replica.Show(now);
            if (host) HostStep(now);
            else JoinerStep(now);
            // The end is checked after this step's sends, so the final state still goes out before
            // the session is told.
            if (!ended && arena.Session.Phase == MatchPhase.MatchEnded)
            {
                ended = true;
                session.MatchEnded(Summary());
                // Only a server reports, passing in the seconds Clock gathered.
                if (session.Serves) ServerReport.MatchOver(arena, session, session.ReportId(), played, moved);
            }
        }

        // ------------------------------------------------------------------ host

        void HostStep(double now)
        {
            // Only a server keeps the seat clocks.
            if (session.Serves) Clock();
            // The events go out on every step, before the pose snapshot.
            ForwardEvents();
            // Each deadline is set from now, not from the last deadline, so a late step sends once
            // rather than catching up. At 30 per second, a send at now = 10.0 sets the next for
            // about 10.033.
            if (now >= nextState)
            {
                nextState = now + 1.0 / StatesPerSecond;
                poses.Clear();
                foreach (VehicleActor car in arena.Vehicles)
                {
                    Rigidbody body = car.Motor.Body;
                    // A car driven elsewhere is only as fresh as its last report.
                    float age = replicas.TryGetValue(car.ParticipantId, out CarReplica replica) && replica != null && replica.enabled
                        ? Mathf.Max(0f, (float)(now - replica.Newest)) : 0f;
                    // A car driven elsewhere takes its velocity from PrePhysicsVelocity; a car
                    // driven here takes it from its body.
                    Vector3 velocity = car.Remote ? car.Motor.PrePhysicsVelocity : body.linearVelocity;
                    poses.Add(new NetMessages.Pose { Slot = car.ParticipantId, Age = age, Position = body.position, Rotation = body.rotation, Velocity = velocity });
                }
                // Poses go out unreliably, since the next snapshot replaces them. The match state
                // and the events go reliably.
                ToSeats(NetMessages.WriteSnapshot(writer, poses), false);
            }
            if (now >= nextMatch)
            {
                nextMatch = now + 1.0 / MatchPerSecond;
                ToSeats(State().Write(writer), true);
            }
            if (now >= nextTally)
            {
                nextTally = now + 1.0 / TalliesPerSecond;
                // -1 sends to every seated peer.
                SendTallies(-1);
            }
        }

        /// <summary>
        /// Adds fixedDeltaTime because it runs from FixedUpdate. It counts only while the match is
        /// in play, and skips seats past the eight the arrays hold.
        /// </summary>
        void Clock()
        {
            if (!arena.Session.InPlay) return;
            foreach (VehicleActor car in arena.Vehicles)
            {
                if (car.ParticipantId >= played.Length) continue;
                played[car.ParticipantId] += Time.fixedDeltaTime;
                Vector3 velocity = car.Remote ? car.Motor.PrePhysicsVelocity : car.Motor.Body.linearVelocity;
                // A seat counts as moving only in steps where its speed is above
                // ServerReport.MovingSpeed.
                if (velocity.magnitude > ServerReport.MovingSpeed) moved[car.ParticipantId] += Time.fixedDeltaTime;
            }
        }

        /// <summary>
        /// Wear is flattened one car after another: with k zones, car i's zones start at byte i*k.
        /// Cars without damage leave their bytes at zero.
        /// </summary>
        NetMessages.Match State()
        {
            var vehicles = arena.Vehicles;
            var wear = new byte[vehicles.Count * CarWear.Zones];
            for (int i = 0; i < vehicles.Count; i++)
                if (vehicles[i].Damage != null) vehicles[i].Damage.Wear.Write(wear, i * CarWear.Zones);
            // Pickups stay null when the arena has no pickup set.
            NetMessages.PickupState[] pickups = null;
            if (arena.Pickups != null)
            {
                pickups = new NetMessages.PickupState[arena.Pickups.Pickups.Count];
                for (int i = 0; i < pickups.Length; i++)
                {
                    Pickup pickup = arena.Pickups.Pickups[i];
                    // A pickup holding no power-up is sent with a null kind.
                    pickups[i] = new NetMessages.PickupState { Node = pickup.Node, PowerUp = pickup.PowerUp?.Id };
                }
            }
            return new NetMessages.Match
            {
                State = arena.Session.Capture(), Flag = arena.FlagPosition, Destination = arena.Destination,
                Revealed = arena.DestinationRevealed, DestinationSecondary = arena.DestinationSecondary,
                Wear = wear, Pickups = pickups,
            };
        }

        // The events recorded since the last step, each told once.
        void ForwardEvents()
        {
            // Sends only what was recorded since the last call, capped at what History still
            // holds. With sentEvents 10, RecordedEvents 13 and 50 in History, indexes 47 to 49 go
            // out. With none new, the loop doesn't run.
            MatchSession match = arena.Session;
            int fresh = Mathf.Min(match.RecordedEvents - sentEvents, match.History.Count);
            for (int i = match.History.Count - fresh; i < match.History.Count; i++)
                ToSeats(NetMessages.Write(writer, match.History[i]), true);
            sentEvents = match.RecordedEvents;
        }

        // The tallies, and the race's route with them: a joiner still loading the scene misses
        // what is sent before it, and takes the same route again without losing its place.
        void SendTallies(int peer)
        {
            // The route goes before the tallies, so a joiner has it before the race tally that
            // depends on it.
            SendRoute(peer);
            // Capped at the eight counts kept, so Heard never copies past them.
            int seats = Mathf.Min(arena.Vehicles.Count, passesHeard.Length);
            if (arena.Wrecking != null)
                To(peer, new NetMessages.Wrecks { Tally = arena.Wrecking.Capture() }.Write(writer), false);
            if (arena.Racing != null)
                To(peer, new NetMessages.Race { Tally = arena.Racing.Capture(), Heard = Heard(passesHeard, seats) }.Write(writer), false);
            if (arena.Hunting != null)
                To(peer, new NetMessages.Hunt { Tally = arena.Hunting.Capture(), Heard = Heard(killsHeard, seats) }.Write(writer), false);
        }

        /// <summary>
        /// A copy of the first seats counts, sent as the Heard list.
        /// </summary>
        static int[] Heard(int[] counts, int seats)
        {
            var heard = new int[seats];
            System.Array.Copy(counts, heard, seats);
            return heard;
        }

        // The race's route, which a joiner's own stand-in route gives way to.
        void SendRoute(int peer)
        {
            RaceTally racing = arena.Racing;
            // No route is sent unless the race's route fits the graph's node count.
            if (racing == null || !NetMessages.Route.Fits(racing.Route, arena.Graph.Nodes.Count)) return;
            var route = new NetMessages.Route
            {
                Loop = racing.Route.Loop, Laps = racing.Laps,
                Nodes = racing.Route.Nodes, Checkpoints = racing.Route.Checkpoints,
            };
            To(peer, route.Write(writer), true);
        }

        // A remote car's own machine reports its hits; the host resolves only its own cars'.
        bool HostHit(VehicleActor attacker, VehicleActor victim, float closing, Vector3 direction, float impulse, Vector3 point)
            => attacker.Remote;

        // A car driven elsewhere was put somewhere new here: its driver is told where.
        void HostRecovered(VehicleActor car, Vector3 from)
        {
            // Only a car driven elsewhere needs telling, and only if some peer sits in its seat.
            if (!car.Remote) return;
            int peer = PeerOf(car.ParticipantId);
            if (peer < 0) return;
            Rigidbody body = car.Motor.Body;
            // The velocity is zeroed, so the driver starts from rest where the host put the car.
            var yours = new NetMessages.YourCar
            {
                Car = new NetMessages.Pose { Slot = car.ParticipantId, Position = body.position, Rotation = body.rotation, Velocity = Vector3.zero },
            };
            session.Send(peer, yours.Write(writer), reliably: true);
        }

        void SendWreckHit(VehicleActor victim, WreckHit hit)
            => ToSeats(new NetMessages.WreckHit { Victim = victim.ParticipantId, Hit = hit }.Write(writer), true);

        void SendBoostSteal(VehicleActor attacker, VehicleActor victim, float seconds)
            => ToSeats(new NetMessages.BoostSteal { Attacker = attacker.ParticipantId, Victim = victim.ParticipantId, Seconds = seconds }.Write(writer), true);

        /// <summary>A joiner's seat emptied: a bot drives its car until it comes back.</summary>
        public void Left(int slot)
        {
            // Ignored on a joiner and for seats outside the car list. The replica goes, and the
            // car is made a body this side drives again.
            if (!host || slot < 0 || slot >= arena.Vehicles.Count) return;
            VehicleActor car = arena.Vehicles[slot];
            if (replicas.TryGetValue(slot, out CarReplica replica) && replica != null) Destroy(replica);
            replicas.Remove(slot);
            car.Remote = false;
            car.Motor.Body.isKinematic = false;
            car.Motor.enabled = true;
            BotDriver bot = car.GetComponent<BotDriver>();
            // A car that had a bot before just has it switched back on.
            if (bot == null) car.gameObject.AddComponent<BotDriver>();
            else bot.enabled = true;
        }

        /// <summary>A joiner took its seat again: its car is its own once more, where the bot
        /// left it, and it hears the match afresh.</summary>
        public void Back(int slot, int peer)
        {
            // If the bot had the car, it is not Remote, so its replica is rebuilt. The entry is
            // removed first, so Replicate doesn't keep the component now being destroyed.
            if (!host || slot < 0 || slot >= arena.Vehicles.Count) return;
            VehicleActor car = arena.Vehicles[slot];
            if (!car.Remote)
            {
                // Destroyed at the end of the frame, so the replica below must not find it.
                if (replicas.TryGetValue(slot, out CarReplica stale) && stale != null) Destroy(stale);
                replicas.Remove(slot);
                Replicate(car);
            }
            // The returning peer hears the state, the tallies, and then its own car, all reliably.
            // Its car comes with its present velocity, so it carries on moving.
            session.Send(peer, State().Write(writer), reliably: true);
            SendTallies(peer);
            Rigidbody body = car.Motor.Body;
            var yours = new NetMessages.YourCar
            {
                Car = new NetMessages.Pose { Slot = slot, Position = body.position, Rotation = body.rotation, Velocity = body.linearVelocity },
            };
            session.Send(peer, yours.Write(writer), reliably: true);
        }

        // ------------------------------------------------------------------ joiner

        void JoinerStep(double now)
        {
            // A joiner always has a seat, so local indexes the car list here.
            VehicleActor mine = arena.Vehicles[local];
            if (now >= nextState)
            {
                nextState = now + 1.0 / StatesPerSecond;
                Rigidbody body = mine.Motor.Body;
                var state = new NetMessages.CarState
                {
                    Car = new NetMessages.Pose { Slot = local, Position = body.position, Rotation = body.rotation, Velocity = body.linearVelocity },
                    RoundTrip = session.RoundTrip,
                };
                // Peer 0 is the host; the pose goes unreliably at the snapshot rate.
                session.Send(0, state.Write(writer), reliably: false);
            }
            // The car's wear goes out when it changes.
            if (mine.Damage != null && mine.Damage.Wear.Version != wearSent)
            {
                // Recorded before sending, so the same version isn't sent twice.
                wearSent = mine.Damage.Wear.Version;
                var zones = new byte[CarWear.Zones];
                mine.Damage.Wear.Write(zones, 0);
                session.Send(0, new NetMessages.Wear { Zones = zones }.Write(writer), reliably: true);
            }
        }

        // Nothing is resolved on a mirror: this car's own hits are claimed with the host.
        bool JoinerHit(VehicleActor attacker, VehicleActor victim, float closing, Vector3 direction, float impulse, Vector3 point)
        {
            // Claims only hits made by this car, at most one per victim within SameContact. Every
            // call answers true, whether or not a claim went out.
            if (attacker.ParticipantId != local || !Fresh(victim.ParticipantId)) return true;
            var hit = new NetMessages.Hit
            {
                Attacker = local, Victim = victim.ParticipantId, Closing = closing,
                Direction = direction, Impulse = impulse, Point = point,
            };
            session.Send(0, hit.Write(writer), reliably: true);
            return true;
        }

        /// <summary>
        /// A claim at 5.0 makes one at 5.2 stale. The time isn't updated on a refusal, so one at
        /// 5.35 goes through, and a rubbing contact is claimed about every 0.3 seconds.
        /// </summary>
        bool Fresh(int other)
        {
            if (lastClaim.TryGetValue(other, out float last) && Time.time - last < SameContact) return false;
            lastClaim[other] = Time.time;
            return true;
        }

        // A knock against the scenery goes as a hit on nobody.
        void SendWall(VehicleActor car, float closing, Vector3 point)
        {
            // The scenery shares the claim clock under key -1, apart from the car clocks.
            if (car.ParticipantId != local || !Fresh(-1)) return;
            var hit = new NetMessages.Hit { Attacker = local, Victim = -1, Closing = closing, Point = point };
            session.Send(0, hit.Write(writer), reliably: true);
        }

        bool AskPowerUp(VehicleActor car, int slot, float charge)
        {
            // Only this car's own power-ups are asked for.
            if (car.ParticipantId == local)
                session.Send(0, new NetMessages.UsePowerUp { Slot = slot, Charge = charge }.Write(writer), reliably: true);
            // A mirror never fires one itself: the host's event brings it back.
            return true;
        }

        /// <summary>
        /// Only this car's recoveries go to the host, with the point it left.
        /// </summary>
        void JoinerRecovered(VehicleActor car, Vector3 from)
        {
            if (car.ParticipantId == local)
                session.Send(0, new NetMessages.Recover { From = from }.Write(writer), reliably: true);
        }

        void SendCheckpoint(VehicleActor car, int checkpoint, double time)
        {
            if (car.ParticipantId != local) return;
            // Counted before sending. The host's heard count for this seat has to reach it before
            // the mirrored race replaces the car's own passes.
            passesSent++;
            session.Send(0, new NetMessages.Checkpoint { Index = checkpoint, Time = (float)time }.Write(writer), reliably: true);
        }

        void SendKill(VehicleActor car, HordeEventKind kind, WalkerKind of, double time)
        {
            if (car.ParticipantId != local) return;
            // The same count kept for kills, against the host's heard kills.
            killsSent++;
            session.Send(0, new NetMessages.HordeKill { Kind = kind, Of = of, Time = (float)time }.Write(writer), reliably: true);
        }

        // ------------------------------------------------------------------ both

        /// <summary>A match message from the link; the session handles its own kinds first.</summary>
        public void Received(int peer, NetKind kind, NetReader reader)
        {
            // Drops anything that arrives before the arena or its match session exists, or after
            // the arena is gone.
            if (arena == null || arena.Session == null) return;
            if (host) FromJoiner(peer, kind, ref reader);
            else FromHost(kind, ref reader);
        }

        /// <summary>
        /// The seat comes from the peer. A message naming any other seat is dropped, so a joiner
        /// can speak only for its own car.
        /// </summary>
        void FromJoiner(int peer, NetKind kind, ref NetReader reader)
        {
            int slot = session.SlotOf(peer);
            if (slot < 0 || slot >= arena.Vehicles.Count) return;
            VehicleActor car = arena.Vehicles[slot];
            switch (kind)
            {
                case NetKind.CarState:
                {
                    if (!NetMessages.CarState.Read(ref reader, out var state) || state.Car.Slot != slot) return;
                    // The joiner's reported round trip is kept for its seat, and half of it is
                    // taken as the sample's age.
                    session.RoundTrips[slot] = state.RoundTrip;
                    // Taken as computed half a round trip before it arrived.
                    if (replicas.TryGetValue(slot, out CarReplica replica) && replica != null)
                        replica.Add(Now, state.Car.Position, state.Car.Rotation, state.Car.Velocity, state.RoundTrip / 2f);
                    return;
                }
                case NetKind.Hit:
                {
                    if (!NetMessages.Hit.Read(ref reader, out var hit) || hit.Attacker != slot) return;
                    // Victim -1 is the scenery. A hit on its own seat or past the car list is
                    // dropped.
                    if (hit.Victim < 0) arena.WreckWall(car, hit.Closing, hit.Point);
                    else if (hit.Victim < arena.Vehicles.Count && hit.Victim != slot)
                        arena.ResolveHit(car, arena.Vehicles[hit.Victim], hit.Closing, hit.Direction, hit.Impulse, hit.Point);
                    return;
                }
                case NetKind.UsePowerUp:
                {
                    if (NetMessages.UsePowerUp.Read(ref reader, out var use))
                        arena.ActivatePowerUp(car, use.Slot, Mathf.Clamp01(use.Charge));
                    return;
                }
                case NetKind.Recover:
                {
                    // A recovery drops the flag only if that seat is carrying it.
                    if (NetMessages.Recover.Read(ref reader, out var recover) && arena.Session.CarrierId == slot)
                        arena.DropFlagAt(slot, recover.From);
                    return;
                }
                case NetKind.Wear:
                {
                    if (NetMessages.Wear.Read(ref reader, out var wear) && car.Damage != null) car.Damage.Wear.Read(wear.Zones, 0);
                    return;
                }
                case NetKind.Checkpoint:
                {
                    // Counted only when the arena accepts the pass within PassReach and the seat
                    // fits the eight counts.
                    if (NetMessages.Checkpoint.Read(ref reader, out var pass)
                        && arena.PassReported(slot, pass.Index, pass.Time, PassReach) && slot < passesHeard.Length)
                        passesHeard[slot]++;
                    return;
                }
                case NetKind.HordeKill:
                {
                    if (NetMessages.HordeKill.Read(ref reader, out var kill)
                        && arena.HuntReported(slot, kill.Kind, kill.Of, kill.Time) && slot < killsHeard.Length)
                        killsHeard[slot]++;
                    return;
                }
            }
        }

        void FromHost(NetKind kind, ref NetReader reader)
        {
            switch (kind)
            {
                case NetKind.Snapshot:
                {
                    // The shared poses list is refilled, and a snapshot that fails to read is
                    // dropped.
                    if (!NetMessages.ReadSnapshot(ref reader, poses)) return;
                    // A pose is as old as the host says, and half a round trip older by now.
                    float late = session.RoundTrip / 2f;
                    foreach (NetMessages.Pose pose in poses)
                        if (pose.Slot != local && replicas.TryGetValue(pose.Slot, out CarReplica replica) && replica != null)
                            replica.Add(Now, pose.Position, pose.Rotation, pose.Velocity, pose.Age + late);
                    return;
                }
                case NetKind.Match:
                {
                    if (!NetMessages.Match.Read(ref reader, out var match)) return;
                    MatchSession mirror = arena.Session;
                    // The state is restored only when it has a score for every participant here,
                    // so a mismatched state is not taken.
                    if (match.State.Scores.Length == mirror.Participants.Count) mirror.Restore(match.State);
                    arena.SetObjectives(match.Flag, match.Destination, match.Revealed, match.DestinationSecondary);
                    // Pickups are rebuilt as node and kind pairs for the arena to show.
                    var shown = new List<(int Node, string Kind)>();
                    foreach (NetMessages.PickupState pickup in match.Pickups) shown.Add((pickup.Node, pickup.PowerUp));
                    arena.MirrorPickups(shown);
                    // Every car's wear is taken from the host except this car's, whose wear this
                    // side sends.
                    for (int i = 0; i < arena.Vehicles.Count; i++)
                        if (i != local && arena.Vehicles[i].Damage != null)
                            arena.Vehicles[i].Damage.Wear.Read(match.Wear, i * CarWear.Zones);
                    return;
                }
                case NetKind.Event:
                {
                    if (!NetMessages.Read(ref reader, out MatchEvent e)) return;
                    arena.Session.Mirror(e);
                    // Power-up events also get their felt effects here, since a mirror never fires
                    // a power-up itself.
                    if (e.Kind == MatchEventKind.PowerUpActivated || e.Kind == MatchEventKind.PowerUpHit
                        || e.Kind == MatchEventKind.PowerUpReflected || e.Kind == MatchEventKind.PowerUpAbsorbed
                        || e.Kind == MatchEventKind.PowerUpDodged)
                        arena.FeelPowerUp(e);
                    return;
                }
                case NetKind.YourCar:
                {
                    // Only a message for this seat moves the car: it is put where the host says
                    // and given the host's velocity.
                    if (!NetMessages.YourCar.Read(ref reader, out var yours) || yours.Car.Slot != local) return;
                    VehicleMotor motor = arena.Vehicles[local].Motor;
                    motor.Recover(yours.Car.Position, yours.Car.Rotation);
                    motor.Body.linearVelocity = yours.Car.Velocity;
                    return;
                }
                case NetKind.Route:
                {
                    if (NetMessages.Route.Read(ref reader, out var route))
                        arena.MirrorRoute(route.Nodes, route.Checkpoints, route.Loop, route.Laps);
                    return;
                }
                case NetKind.Race:
                {
                    // The car's own passes stand until the host has heard them all.
                    if (NetMessages.Race.Read(ref reader, out var race))
                        arena.MirrorRace(race.Tally, Behind(race.Heard, passesSent));
                    return;
                }
                case NetKind.Hunt:
                {
                    if (NetMessages.Hunt.Read(ref reader, out var hunt))
                        arena.MirrorHunt(hunt.Tally, Behind(hunt.Heard, killsSent));
                    return;
                }
                case NetKind.Wrecks:
                {
                    // An empty wreck tally is ignored.
                    if (NetMessages.Wrecks.Read(ref reader, out var wrecks) && arena.Wrecking != null
                        && wrecks.Tally.Length > 0)
                        arena.Wrecking.Restore(wrecks.Tally);
                    return;
                }
                case NetKind.WreckHit:
                {
                    if (NetMessages.WreckHit.Read(ref reader, out var hit)) arena.MirrorWreckHit(hit.Victim, hit.Hit);
                    return;
                }
                case NetKind.BoostSteal:
                {
                    if (NetMessages.BoostSteal.Read(ref reader, out var steal))
                        arena.FeelBoostSteal(steal.Attacker, steal.Victim, steal.Seconds);
                    return;
                }
            }
        }

        /// <summary>
        /// True when the host sent no counts, has none for this seat, or has heard fewer than were
        /// sent. With 5 sent, heard 4 keeps the car's own passes; heard 5 lets the tally replace
        /// them.
        /// </summary>
        bool Behind(int[] heard, int sent) => heard == null || local >= heard.Length || heard[local] < sent;

        // ------------------------------------------------------------------ sending

        // To every seated joiner, or to one peer.
        void ToSeats(NetWriter message, bool reliably) => To(-1, message, reliably);

        /// <summary>
        /// A peer of zero or above gets the message directly; -1 sends it to every connected peer
        /// that has a seat.
        /// </summary>
        void To(int peer, NetWriter message, bool reliably)
        {
            if (peer >= 0) { session.Send(peer, message, reliably); return; }
            NetLink link = session.Link;
            for (int p = 0; p < link.PeerCount; p++)
                if (link.IsConnected(p) && session.SlotOf(p) >= 0) session.Send(p, message, reliably);
        }

        /// <summary>
        /// The first peer seated in the slot, or -1 when the seat is empty.
        /// </summary>
        int PeerOf(int slot)
        {
            NetLink link = session.Link;
            for (int p = 0; p < link.PeerCount; p++)
                if (session.SlotOf(p) == slot) return p;
            return -1;
        }

        // The session log's line for the end: the clock and every seat's score.
        string Summary()
        {
            // Scores are joined by commas in participant order, with elapsed to one decimal, for a
            // line such as "elapsed":83.4,"scores":[3,0,7].
            MatchSession match = arena.Session;
            var scores = new StringBuilder();
            foreach (Participant participant in match.Participants)
                scores.Append(scores.Length == 0 ? "" : ",").Append(match.ScoreFor(participant.ParticipantId));
            return $"\"elapsed\":{match.Elapsed:0.0},\"scores\":[{scores}]";
        }
    }
}
