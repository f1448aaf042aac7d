/*
 * Builds one session's JSON record from the PrototypeArena on the same object. Start takes a
 * snapshot of the setup and tuning, subscribes to the arena's hit events and starts a coroutine
 * that runs Step after every physics tick until the log is finished. Step passes new session
 * events to Note and samples positions, speeds, slides and flag pressure into a ChaseTally, while
 * Drove adds the local human's own driving figures to the record. A MatchEnded event, or the
 * component being destroyed after play began, calls Finish, which copies the tally's totals into
 * the record and writes it. Rate can add the rating before or after that; Write keeps one file
 * path and hands the JSON to BetaTelemetry once, after the first write that gets that far.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>Writes one JSON file per session: what happened and, above all,
    /// how players RATED it. Wanted when a log is asked for or when a player
    /// takes the wheel.</summary>
    public sealed class MatchLog : MonoBehaviour
    {
        /// <summary>
        /// One stretch of the local human holding the flag: start and end in match seconds, how it
        /// began and ended, seconds from its start until an opponent first came within pressure
        /// range (-1 if none did), and the share of sampled ticks spent under pressure.
        /// </summary>
        [System.Serializable]
        public sealed class Carry
        {
            public float From, Until;
            public string Began = "", Ended = "";
            public float FirstThreat = -1f, Pressure;
        }

        /// <summary>
        /// One hit the local human landed on a flag carrier: when it happened, the reported closing
        /// speed, the speed the outcome required, and the outcome's name.
        /// </summary>
        [System.Serializable]
        public sealed class Ram
        {
            public float At, Closing, Needed;
            public string Result = "";
        }

        /// <summary>
        /// The rating screen's answers; they keep their defaults until Rate is called.
        /// </summary>
        [System.Serializable]
        public sealed class Rating
        {
            public int Fun;
            public string Hits = "", Carrier = "";
        }

        /// <summary>
        /// JsonUtility serialises this whole, so each public field becomes a key in the file, and
        /// every file carries Schema as CurrentSchema.
        /// </summary>
        [System.Serializable]
        public sealed class Record
        {
            public const int CurrentSchema = 1;
            public int Schema = CurrentSchema;
            public string Game = "Cyviro";
            public string Version = "", Started = "", Ended = "";
            public string Place = "", ArenaFile = "", Size = "";
            public int Cars;
            public string Mode = "", Look = "", Device = "";
            public bool Traffic, PowerUps, MouseSteering;
            public float MatchLength, Seconds;
            public int[] Scores = System.Array.Empty<int>();
            public string Winner = "";

            /// <summary>
            /// Copied from the local participant's VehicleTuning in Start.
            /// </summary>
            public float TurnInertia, PeakSlip, SlideGrip, RearGrip, RearDrive, DriftAssist;

            /// <summary>
            /// Filled by Finish from the ChaseTally and covering every car, not just the local one.
            /// </summary>
            public string Chase = "";
            public float Pressure, ChaseSeconds, AverageSpeed;
            public int Rounds, Captures, UncontestedCaptures;
            public int Steals, RetakenWithin3s, StealsBehind, StealsSide, StealsFront;
            public int Recoveries;
            public List<Carry> Carries = new List<Carry>();

            /// <summary>
            /// The local participant's own figures. Drove, the carry and steal counters and
            /// OnHitReported only add to them when Human is true; Recovered and RecoverPresses are
            /// filled either way.
            /// </summary>
            public bool Human;
            public int YourCaptures, YourSteals, StolenFromYou, ShieldSaves, OtherHits;
            public List<Ram> Rams = new List<Ram>();
            public float YourSpeed, SlowSeconds, BoostSeconds, LookBackSeconds;
            public float SlideSeconds, WorstSlip;
            public int Slides, Broadsides, HandbrakeUses;
            public int RecoverPresses, Recovered, StuckSpells;
            public int Pauses;
            public Rating Rating = new Rating();
        }

        /// <summary>
        /// Seconds of pushing without moving, as counted by PrototypeHud.StuckTime, after which one
        /// stuck spell is recorded.
        /// </summary>
        private const float StuckSeconds = 3f;
        /// <summary>
        /// Slip-angle magnitude above which a slide counts as a broadside, compared against the
        /// absolute SlipAngle in Drove.
        /// </summary>
        private const float Broadside = 70f;

        private PrototypeArena arena;
        private int you;
        private HumanDriver human;
        private ChaseTally tally;
        private Record record;
        private readonly List<MatchEvent> events = new List<MatchEvent>();
        /// <summary>
        /// The session's RecordedEvents counter as of the last read, so each event reaches Note
        /// only once.
        /// </summary>
        private int seen;
        /// <summary>
        /// Participant now holding the flag, or null while it is loose or not yet picked up.
        /// </summary>
        private int? holder;
        /// <summary>
        /// Body positions from the previous tick; Step reads them before overwriting, so a
        /// recovered car's entry still shows where it stood before the recovery.
        /// </summary>
        private Vector3[] positions;
        /// <summary>
        /// Each car's LastRecovery as last seen; a change means a new recovery.
        /// </summary>
        private float[] recovered;
        private bool[] wasSliding;
        /// <summary>
        /// The local human's open carry, or null; carryingSamples and carryingPressed count its
        /// ticks and the ticks under pressure.
        /// </summary>
        private Carry carrying;
        private long carryingSamples, carryingPressed;
        private float stuckFor;
        private bool handbrakeHeld, wasBroadside, pausedBefore;
        /// <summary>
        /// started is set on the first tick the session phase is Playing, and only after that do
        /// pauses count and does OnDestroy write a log; finished ends the sampling loop and lets
        /// Finish run once.
        /// </summary>
        private bool finished, quitting, started;
        private long youSamples;
        private double youSpeedSum;

        public string FilePath { get; private set; }
        public Record Current => record;

        /// <summary>Folder for match files. Unset in the game (persistentDataPath);
        /// the test harness points it somewhere disposable so a run's own stray
        /// events are never mistaken for a report worth reading.</summary>
        public static string Folder;
        /// <summary>
        /// Whether the JSON has already been handed to BetaTelemetry.
        /// </summary>
        private bool shared;

        /// <summary>
        /// True when a log was asked for, or when a player launched the game and the local
        /// participant exists and is a local human; the Count check keeps the index in range.
        /// </summary>
        public static bool Wanted(PrototypeArena arena)
        {
            return
                PrototypeArena.MatchLogAsked ||
                (PrototypeArena.PlayerLaunch &&
                 arena.Session.Participants.Count > arena.LocalParticipant &&
                 arena.Session.Participants[arena.LocalParticipant].Controller == ControllerType.LocalHuman);
        }

        /// <summary>
        /// Sizes every per-car array from the vehicle count at this moment and indexes them by car
        /// position in arena.Vehicles.
        /// </summary>
        private void Start()
        {
            arena = GetComponent<PrototypeArena>();
            you = arena.LocalParticipant;
            int n = arena.Vehicles.Count;
            // Team indices go to the tally only in team play, one per car index; otherwise Teams
            // is null.
            tally = new ChaseTally(n)
            {
                PowerUps = arena.PowerUps != null,
                Duration = arena.Session.Rules.Duration,
                Teams = arena.Session.Rules.TeamPlay
                    ? Enumerable.Range(0, n).Select(arena.Session.TeamOf).ToArray()
                    : null,
            };
            // Started is stamped here in UTC and stamped again in Step once play actually begins.
            record = new Record
            {
                Version = Application.version,
                Started = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture),
                Place = arena.Arena != null ? arena.Arena.Name : "",
                ArenaFile = arena.ArenaFile != null ? arena.ArenaFile.name : "fixture",
                Size = arena.Size.ToString(), Cars = n,
                Mode = arena.Session.Rules.Mode.ToString(),
                Look = arena.Look != null ? arena.Look.name : "",
                Traffic = arena.Traffic != null && arena.Traffic.On,
                PowerUps = arena.PowerUps != null,
                MatchLength = (float)arena.Session.Rules.Duration,
                Human = arena.Session.Participants[you].Controller == ControllerType.LocalHuman,
            };
            VehicleTuning tuning = arena.TuningFor(you);
            record.TurnInertia = tuning.TurnInertia;
            record.PeakSlip = tuning.PeakSlip;
            record.SlideGrip = tuning.SlideGrip;
            record.RearGrip = tuning.RearGrip;
            record.RearDrive = tuning.RearDrive;
            record.DriftAssist = tuning.DriftAssist;
            seen = 0;
            // Starting snapshots, so the first tick neither counts an old recovery nor lacks a
            // previous position.
            positions = arena.Vehicles.Select(v => v.Motor.Body.position).ToArray();
            recovered = arena.Vehicles.Select(v => v.LastRecovery).ToArray();
            wasSliding = new bool[n];
            human = arena.Vehicles[you].GetComponent<HumanDriver>();

            arena.HitResolved += OnHitResolved;
            arena.HitReported += OnHitReported;
            StartCoroutine(Sample());
        }

        private void OnDestroy()
        {
            // arena is still null if Start never ran.
            if (arena != null)
            {
                arena.HitResolved -= OnHitResolved;
                arena.HitReported -= OnHitReported;
            }
            // Leaving mid-match is the common case on the rating screen, so this
            // is what writes most of the logs.
            if (!finished && started) Finish(quitting ? "quit" : "left early");
        }

        /// <summary>
        /// Unity calls this before objects are destroyed on exit, so OnDestroy can mark the log as
        /// quit rather than left early.
        /// </summary>
        private void OnApplicationQuit() => quitting = true;

        private void Update()
        {
            if (!started) return;
            bool paused = Time.timeScale == 0f;
            // A pause is a timeScale of zero, and only the change into it counts, so one long
            // pause adds one.
            if (paused && !pausedBefore && !finished) record.Pauses++;
            pausedBefore = paused;
        }

        /// <summary>Called once, on the rating screen.</summary>
        public void Rate(int fun, string hits, string carrier)
        {
            // Null answers become empty strings. Before Finish this only sets the field and the
            // first write carries it; after Finish it rewrites the same file, though BetaTelemetry
            // already had its single copy without the rating.
            record.Rating = new Rating { Fun = fun, Hits = hits ?? "", Carrier = carrier ?? "" };
            if (finished) Write();
        }

        private IEnumerator Sample()
        {
            // Each pass waits for the end of a physics step, so Step sees that tick's results; the
            // loop ends after the Step that sets finished.
            var wait = new WaitForFixedUpdate();
            while (!finished)
            {
                yield return wait;
                Step();
            }
        }

        /// <summary>One fixed tick of bookkeeping, run from the sampling
        /// coroutine.</summary>
        private void Step()
        {
            MatchSession s = arena.Session;
            // The start time is reset when the Playing phase first appears, so Started marks the
            // real kick-off.
            if (s.Phase == MatchPhase.Playing && !started)
            {
                started = true;
                record.Started = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture);
            }

            // New events are the counter difference, capped at the list length so the loop never
            // starts below index 0; with seen 5, RecordedEvents 8 and 8 entries, fresh is 3 and
            // indices 5 to 7 are read.
            int fresh = Mathf.Min(s.RecordedEvents - seen, s.History.Count);
            for (int i = s.History.Count - fresh; i < s.History.Count; i++) Note(s.History[i]);
            // The counter moves all the way even when the cap skipped events.
            seen = s.RecordedEvents;
            float dt = Time.fixedDeltaTime;

            // Each in-play tick with a holder, find the nearest car that is neither the holder nor
            // a teammate.
            if (holder.HasValue && s.InPlay)
            {
                Vector3 c = arena.Vehicles[holder.Value].Motor.Body.position;
                float closest = float.PositiveInfinity;
                for (int i = 0; i < arena.Vehicles.Count; i++)
                {
                    VehicleActor v = arena.Vehicles[i];
                    if (v.ParticipantId == holder.Value || s.AreTeammates(v.ParticipantId, holder.Value))
                        continue;
                    closest = Mathf.Min(closest, Vector3.Distance(v.Motor.Body.position, c));
                }
                tally.CarriedSamples++;
                // Within 25 units counts as under pressure; with no opponents closest stays
                // infinite and never counts.
                bool under = closest < 25d;
                if (under) tally.PressuredSamples++;
                if (carrying != null)
                {
                    carryingSamples++;
                    if (under) carryingPressed++;
                    // Stored as seconds since the carry began, and only on the first pressured
                    // tick.
                    if (under && carrying.FirstThreat < 0f)
                        carrying.FirstThreat = (float)s.Elapsed - carrying.From;
                }
            }

            // FlagOut also gives the flag's position; every car but the carrier adds its distance
            // to the tally's hunt figures.
            bool flagOut = arena.FlagOut(out Vector3 at);
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                VehicleActor v = arena.Vehicles[i];

                if (flagOut && s.CarrierId != i)
                    tally.AddHunt(i, Vector3.Distance(v.Motor.Body.position, at));
                if (v.LastRecovery != recovered[i])
                {
                    recovered[i] = v.LastRecovery;
                    tally.Recoveries[i]++;
                    Vector3 stuck = positions[i];
                    // Crowded when another car stood within 8 of that spot; lower-indexed cars
                    // already hold this tick's position in the array, the rest last tick's.
                    if (Enumerable.Range(0, arena.Vehicles.Count)
                            .Any(j => j != i && Vector3.Distance(positions[j], stuck) < 8f))
                        tally.CrowdedRecoveries++;
                    // A junction recovery is one within 12 of the nearest graph node, measured on
                    // the horizontal plane only.
                    Vector3 node = arena.NodePosition(arena.NearestNode(stuck));
                    if (new Vector2(node.x - stuck.x, node.z - stuck.z).magnitude < 12f)
                        tally.JunctionRecoveries++;
                    // Counted for the local participant whether or not they are human.
                    if (i == you) record.Recovered++;
                }
                // Updated only after the recovery check, which needs the old value.
                positions[i] = v.Motor.Body.position;

                if (s.InPlay)
                {
                    VehicleMotor m = v.Motor;
                    // Speed is a magnitude, so reversing counts the same as driving forward.
                    float speed = Mathf.Abs(m.Speed);
                    tally.SpeedSum[i] += speed;
                    tally.SpeedSamples[i]++;
                    // Below 2 a car counts as slow, and as crowded too if another car is within 8;
                    // the break keeps it to one crowded count per slow car per tick.
                    if (speed < 2f)
                    {
                        tally.SlowSamples[i]++;
                        Vector3 here = m.Body.position;
                        for (int j = 0; j < arena.Vehicles.Count; j++)
                            if (j != i && Vector3.Distance(arena.Vehicles[j].Motor.Body.position, here) < 8f)
                            {
                                tally.CrowdedSlowSamples++;
                                break;
                            }
                    }
                    if (m.Sliding) tally.SlidingSamples[i]++;
                    // Inside this block this local hides the field of the same name: it means a
                    // slide began this tick.
                    bool started = m.Sliding && !wasSliding[i];
                    if (started)
                    {
                        // The first matching cause wins, in this order, so a car braking while
                        // boosting counts as brakes.
                        string cause = m.SpinOut ? "spun" : m.Slide > 0f ? "hit"
                            : m.Braking ? "brakes" : m.Boosting ? "boost"
                            : m.Commands.Throttle > 0.5f ? "power" : "coast";
                        tally.SlideStarts[cause] = tally.SlideStarts.GetValueOrDefault(cause) + 1;
                    }
                    wasSliding[i] = m.Sliding;

                    // Only the local participant's car feeds Drove, and only when that participant
                    // is human.
                    if (i == you && record.Human) Drove(m, speed, started, dt);
                }
            }
        }

        /// <summary>
        /// Durations grow by the fixed step, so each tick below speed 2 adds one dt to SlowSeconds.
        /// </summary>
        private void Drove(VehicleMotor motor, float speed, bool slideStarts, float dt)
        {
            youSpeedSum += speed;
            youSamples++;
            if (speed < 2f) record.SlowSeconds += dt;
            if (motor.Boosting) record.BoostSeconds += dt;
            if (ChaseCamera.LookBack) record.LookBackSeconds += dt;
            // Counts presses, not held ticks.
            if (motor.Commands.Handbrake && !handbrakeHeld) record.HandbrakeUses++;
            handbrakeHeld = motor.Commands.Handbrake;

            if (motor.Sliding)
            {
                record.SlideSeconds += dt;
                if (slideStarts) record.Slides++;
                float angle = Mathf.Abs(motor.SlipAngle);
                record.WorstSlip = Mathf.Max(record.WorstSlip, angle);
                // Counted once each time the angle crosses the threshold; leaving the slide clears
                // the flag so the next slide can count again.
                if (angle > Broadside && !wasBroadside) record.Broadsides++;
                wasBroadside = angle > Broadside;
            }
            else wasBroadside = false;

            // The same definition the driver actually sees: clear as soon as the
            // controls open back up, never merely after the timer runs out.
            bool pushing = !motor.PowerCut && !motor.SpinOut
                && Mathf.Abs(motor.Commands.Throttle) > 0.5f;
            float was = stuckFor;
            // StuckTime works out the running value from pushing, speed and dt; a spell counts
            // only on the tick it crosses StuckSeconds going up.
            stuckFor = PrototypeHud.StuckTime(stuckFor, pushing, motor.Speed, dt);
            if (was < StuckSeconds && stuckFor >= StuckSeconds) record.StuckSpells++;
        }

        private void Note(MatchEvent e)
        {
            // Every event is kept for tally.Read in Finish.
            events.Add(e);
            MatchSession s = arena.Session;
            // Steals also pass the drop distance at the thief's position, and other kinds pass
            // zero; a null participant falls back to car 0.
            tally.Follow(e, e.Kind == MatchEventKind.FlagStolen
                ? arena.DropDistance(arena.Vehicles[e.ParticipantId.GetValueOrDefault()].Motor.Body.position) : 0d);

            // Read before holder moves to the thief, so holder still names the victim.
            if (e.Kind == MatchEventKind.FlagStolen && holder.HasValue)
            {
                VehicleMotor thief = arena.Vehicles[e.ParticipantId.GetValueOrDefault()].Motor;
                VehicleMotor victim = arena.Vehicles[holder.Value].Motor;
                Vector3 toVictim = (victim.Body.position - thief.Body.position);
                toVictim.y = 0f;
                // First, the pre-physics relative velocity along the flat line from thief to
                // victim, positive when closing; second, the angle in degrees between the two
                // cars' flat headings, 0 when alike and 180 when facing each other.
                tally.AddSteal(
                    Vector3.Dot(thief.PrePhysicsVelocity - victim.PrePhysicsVelocity, toVictim.normalized),
                    Vector3.Angle(Vector3.ProjectOnPlane(thief.Body.rotation * Vector3.forward, Vector3.up),
                                  Vector3.ProjectOnPlane(victim.Body.rotation * Vector3.forward, Vector3.up)));
            }
            if (e.Kind == MatchEventKind.FlagCaptured)
            {
                // Each capture stores the route length from the flag's nearest node to the
                // destination's nearest node.
                arena.Graph.FindRoute(arena.NearestNode(arena.FlagPosition),
                    arena.NearestNode(arena.Destination), out float along);
                tally.Deliveries.Add(along);
            }

            float at = (float)e.Time;
            if (record.Human)
            {
                // The carry ends on capture, drop, match end, or a steal whose victim is you; a
                // theft by participant 2 reads "stolen by P3".
                if (carrying != null
                    && (e.Kind == MatchEventKind.FlagCaptured || e.Kind == MatchEventKind.FlagDropped
                        || e.Kind == MatchEventKind.MatchEnded
                        || (e.Kind == MatchEventKind.FlagStolen && e.OtherParticipantId == you)))
                    EndCarry(at, e.Kind == MatchEventKind.FlagCaptured ? "captured"
                        : e.Kind == MatchEventKind.FlagDropped ? "dropped"
                        : e.Kind == MatchEventKind.MatchEnded ? "match over"
                        : "stolen by " + Name(e.ParticipantId));
                // A pickup or steal by you opens a carry and clears its tick counters.
                if (e.ParticipantId == you && (e.Kind == MatchEventKind.FlagAcquired || e.Kind == MatchEventKind.FlagStolen))
                {
                    carrying = new Carry
                    {
                        From = at,
                        Began = e.Kind == MatchEventKind.FlagAcquired ? "pickup"
                            : "stole from " + Name(e.OtherParticipantId),
                    };
                    carryingSamples = carryingPressed = 0;
                }
                if (e.ParticipantId == you && e.Kind == MatchEventKind.FlagCaptured) record.YourCaptures++;
                if (e.ParticipantId == you && e.Kind == MatchEventKind.FlagStolen) record.YourSteals++;
                if (e.OtherParticipantId == you && e.Kind == MatchEventKind.FlagStolen) record.StolenFromYou++;
                if (e.ParticipantId == you && e.Kind == MatchEventKind.StealBlocked) record.ShieldSaves++;
            }

            // Sole possession only while someone holds the flag. A steal passes
            // it straight to the thief — no loose moment in between.
            if (e.Kind == MatchEventKind.FlagAcquired || e.Kind == MatchEventKind.FlagStolen) holder = e.ParticipantId;
            else if (e.Kind == MatchEventKind.FlagDropped || e.Kind == MatchEventKind.FlagCaptured || e.Kind == MatchEventKind.MatchEnded)
                holder = null;
            // Nothing after the result: anything the losing car does when its
            // slowdown ends belongs to a replay, not to this match.
            if (e.Kind == MatchEventKind.MatchEnded) Finish("finished");
        }

        /// <summary>
        /// Pressure is the share of carry ticks under pressure: 30 of 120 gives 0.25, and a carry
        /// with no ticks gives 0.
        /// </summary>
        private void EndCarry(float at, string how)
        {
            carrying.Until = at;
            carrying.Ended = how;
            carrying.Pressure = carryingSamples > 0 ? (float)carryingPressed / carryingSamples : 0f;
            record.Carries.Add(carrying);
            carrying = null;
        }

        private void OnHitResolved(HitReport hit)
        {
            // Counts every resolved hit judged Immune, for any car.
            if (hit.Outcome.Result == HitResult.Immune) tally.ImmuneHits++;
        }

        private void OnHitReported(HitReport hit)
        {
            // Only the local human's own hits that were not Ignored, and none after Finish.
            if (finished || !record.Human || hit.Attacker.ParticipantId != you
                || hit.Outcome.Result == HitResult.Ignored)
                return;
            if (!hit.VictimCarried)
            {
                record.OtherHits++;
                return;
            }
            // A hit on a carrier keeps the closing speed next to the required speed so the two can
            // be compared.
            record.Rams.Add(new Ram
            {
                At = (float)arena.Session.Elapsed,
                Closing = hit.ClosingSpeed,
                Needed = (float)hit.Outcome.RequiredSpeed,
                Result = hit.Outcome.Result.ToString(),
            });
        }

        /// <summary>
        /// Others are labelled from 1, so participant 2 is "P3"; the local participant is "you" and
        /// null is "?".
        /// </summary>
        private string Name(int? participant)
        {
            if (!participant.HasValue) return "?";
            if (participant != you) return "P" + (participant + 1);
            return "you";
        }

        private void Finish(string how)
        {
            // Runs once; a later call from OnDestroy or another event returns here.
            if (finished) return;
            finished = true;
            MatchSession s = arena.Session;
            // A carry still open is closed at the current match time.
            if (carrying != null) EndCarry((float)s.Elapsed, "match over");
            tally.Read(events);

            record.Ended = how;
            record.Seconds = (float)s.Elapsed;
            record.Scores = s.Participants.Select(p => s.ScoreFor(p.ParticipantId)).ToArray();
            // Winner needs a sole top scorer: scores of 3, 3 and 1 give "draw", as does an empty
            // list, and any log not ended by the match leaves Winner empty.
            int best = record.Scores.Length > 0 ? record.Scores.Max() : 0;
            List<Participant> winners = s.Participants.Where(p => s.ScoreFor(p.ParticipantId) == best).ToList();
            record.Winner = how != "finished" ? ""
                : winners.Count == 1 ? Name(winners[0].ParticipantId) : "draw";

            record.Chase = tally.ToString();
            record.Pressure = (float)tally.Pressure;
            record.Rounds = tally.Rounds;
            record.Captures = tally.Captures;
            record.UncontestedCaptures = tally.CleanChases.Count;
            record.Steals = tally.Steals;
            record.RetakenWithin3s = tally.QuickSteals;
            record.StealsBehind = tally.StealsBehind;
            record.StealsSide = tally.StealsSide;
            record.StealsFront = tally.StealsFront;
            record.Recoveries = tally.Recoveries.Sum();
            // -1 marks a match with no chases.
            record.ChaseSeconds = tally.Chases.Count > 0 ? (float)tally.Chases.Average() : -1f;
            // Max(1, ...) avoids dividing by zero samples, which then gives 0.
            record.AverageSpeed = (float)(tally.SpeedSum.Sum() / System.Math.Max(1L, tally.SpeedSamples.Sum()));
            record.YourSpeed = youSamples > 0 ? (float)(youSpeedSum / youSamples) : 0f;

            record.Device = PlayerDevice.Pad ? "pad" : "keyboard";
            record.MouseSteering = HumanDriver.MouseSteering;
            // ReferenceEquals checks only the managed reference, skipping Unity's destroyed-object
            // equality, so a driver destroyed along with the scene is still read.
            if (!ReferenceEquals(human, null)) record.RecoverPresses = human.RecoverPresses;

            Write();
        }

        private void Write()
        {
            try
            {
                // The path is fixed by the first write and reused, so later writes replace the
                // same file; its name uses local time, unlike the UTC Started field.
                if (FilePath == null)
                {
                    // Folder, when set, replaces the default matches folder under
                    // persistentDataPath.
                    string folder = Folder ?? Path.Combine(Application.persistentDataPath, "matches");
                    Directory.CreateDirectory(folder);
                    string stamp = System.DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss",
                        CultureInfo.InvariantCulture);
                    FilePath = Path.Combine(folder, stamp + " " + record.ArenaFile + ".json");
                }
                string json = JsonUtility.ToJson(record, true);
                File.WriteAllText(FilePath, json);
                // Shared once, by the first write. Later writes only update
                // the file.
                if (!shared)
                {
                    BetaTelemetry.Match(json);
                    shared = true;
                }
            }
            catch (System.Exception e)
            {
                // Any exception is logged as a warning; if it came before shared was set, a later
                // Write tries sharing again.
                Debug.LogWarning("[Cyviro] Match log not written: " + e.Message);
            }
        }
    }
}
