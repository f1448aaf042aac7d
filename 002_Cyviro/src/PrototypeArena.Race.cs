using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Cyviro.Core;
using Cyviro.World;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        private void PickupAppeared(int node, Transform symbol)
        {
            MatchFeedback feedback;
            if (TryGetComponent(out feedback)) feedback.PlayCueAt(NodePosition(node), ProceduralSounds.PickupSpawn, 0.6f);
            GlowAppear.Play(symbol, 0.6f);
        }

        private Material Hologram(Shader shader, Color color, bool beam)
        {
            Material material = new Material(shader) { name = beam ? "Pickup beam" : "Pickup hologram" };
            // A beam glows at 0.8 of the marker glow; a hologram uses LookAhead instead.
            Color lit = color.linear * Look.MarkerGlow * (beam ? 0.8f : LookAhead);
            material.SetVector("_Color", new Vector4(lit.r, lit.g, lit.b, 1f));
            material.SetFloat("_Opacity", beam ? BounceBack : 0.5f);
            if (beam)
            {
                material.SetFloat("_Fade", 1f);
                material.SetFloat("_DepthFirst", 0f);
                material.SetShaderPassEnabled("SRPDefaultUnlit", false);
                material.SetFloat("_Cull", 0f);          // two-sided: the beam has no inside
            }
            // The material is kept so that it can be released along with the arena.
            ownedResources.Add(material);
            return material;
        }

        private GameObject PowerUpSymbol(int kind, float size, Material material)
        {
            PowerUpEntry entry = PowerUps.PowerUps[kind];
            GameObject model = entry.Model != null ? entry.Model : PowerUpCatalog.Symbol(powerUpDefinitions[kind].Id);
            if (model == null)
            {
                // No model: an abstract solid of the entry's shape stands in.
                GameObject solid = Primitive(powerUpDefinitions[kind].Id, entry.Shape, Vector3.zero,
                    Vector3.one * size, material, false);
                solid.transform.localRotation = Quaternion.Euler(25f, 0f, 25f);
                return solid;
            }
            GameObject symbol = Instantiate(model, transform);
            symbol.name = powerUpDefinitions[kind].Id;
            symbol.transform.localScale = Vector3.one * size;
            // Every part wears the hologram material and casts no shadow.
            foreach (Renderer worn in symbol.GetComponentsInChildren<Renderer>())
            {
                worn.sharedMaterial = material;
                worn.shadowCastingMode = ShadowCastingMode.Off;
            }
            return symbol;
        }

        /// <summary>The race in progress, or null in a battle: who has been where, and how long.</summary>
        public RaceTally Racing { get; private set; }

        /// <summary>The drift chain in progress, or null in anything else.</summary>
        public DriftScore Drifting { get; private set; }

        public event Action<VehicleActor, VehicleActor, float> BoostStolen;

        public static GameMode ParseMode(string mode)
        {
            // Matching ignores case; an unknown name logs a warning and falls back to ffa.
            switch (mode.ToLowerInvariant())
            {
                case "teams": return GameMode.Teams;
                case "wreck": return GameMode.Wreck;
                case "lastcar": return GameMode.LastCarRunning;
                case "throwdown": return GameMode.Throwdown;
                case "throwdowncity": return GameMode.ThrowdownCity;
                case "sprint": return GameMode.Sprint;
                case "circuit": return GameMode.Circuit;
                case "drift": return GameMode.Drift;
                case "drag": return GameMode.Drag;
                case "zombies": return GameMode.Zombies;
                case "hitball": return GameMode.Hitball;
                case "ffa": return GameMode.FreeForAll;
                default: Debug.LogWarning("[Cyviro] -mode " + mode + " is not ffa, teams, wreck, lastcar, sprint, circuit, drift, drag, zombies or hitball; playing ffa."); return GameMode.FreeForAll;
            }
        }

        // The car count asked for, fitted to the forced mode when there is one.
        private static int? RaceCars(int? chosen)
        {
            // A forced mode overrides the count chosen; otherwise the chosen count, even null,
            // passes through unchanged.
            return ModeOverride.HasValue ? CarsFor(ModeOverride.Value, chosen) : chosen;
        }

        /// <summary>The car count a mode plays with, given the one chosen.</summary>
        public static int? CarsFor(GameMode mode, int? chosen)
        {
            switch (mode)
            {
                // Hit Ball plays with six cars when six or more were chosen, otherwise four.
                case GameMode.Hitball: return chosen >= 6 ? 6 : 4;
                // A drag is a duel.
                case GameMode.Drag: return 2;
                // A drift is a solo run.
                case GameMode.Drift: return 1;
                default: return chosen;
            }
        }

        // The name a place's records are kept under: the built arena's, else the file's,
        // else the fixture's.
        public static string PlaceKey(TextAsset file, ArenaData built)
        {
            return built != null ? built.Name : (file != null ? file.name : "fixture");
        }

        private string RacePlace { get { return PlaceKey(ArenaFile, CustomArenaOverride != null ? Arena : null); } }

        private bool RaceTraffic
        {
            // Traffic is kept out of hunts and ball modes, and out of drift and drag races.
            get { return !Session.Rules.Hunts && !Session.Rules.Balls
                && (Racing == null || (Session.Rules.Mode != GameMode.Drift && Session.Rules.Mode != GameMode.Drag)); }
        }

        // Where a race starts, where it runs and how long it may run.
        private void SetUpRace()
        {
            if (!Session.Rules.Races) return;
            GameMode mode = Session.Rules.Mode;
            int heart = PlaceHeart.Node(Arena);
            RaceRoute route = Session.IsMirror
                // The host sends its own route; a mirror only needs a stand-in until then.
                ? RacePlan.Made(Graph, mode, Settings.Seed, 0, heart)
                : RacePlan.For(Graph, mode, Settings.Seed, RacePlace, heart);
            if (route == null)
            {
                Debug.LogWarning(string.Format("[Cyviro] This place has no {0} route; the race has nothing to run on.", mode));
                return;
            }
            Racing = new RaceTally(route, Session.Participants.Select(p => p.ParticipantId),
                mode == GameMode.Circuit ? RacePlan.Laps : 1);
            if (mode == GameMode.Drift) Drifting = new DriftScore();
            RaceBest = Records.Best(RecordKey);
            SetUpDrag();
        }

        // The car's own place and facing in the grid, and whether its mode lines up at all.
        private bool RaceGrid(int id, float lift, out Vector3 start, out Quaternion facing)
        {
            start = default(Vector3);
            facing = default(Quaternion);
            if (Racing == null) return false;
            int count = Session.Participants.Count;
            int slot = GridSlot(id, count);
            int rows = (count + 1) / 2;       // two cars to a row
            int row = slot / 2;
            // A lone car stands on the route's centre line; otherwise even slots go to one side
            // and odd slots to the other.
            int side = count == 1 ? 0 : slot % 2 == 0 ? -1 : 1;
            // The first row stands furthest along the route.
            var start_ = Racing.Route.PointAt(8f + GridRowGap * (rows - 1 - row));
            Vector3 line = new Vector3(start_.Item4, 0f, start_.Item5);
            // PointAt's tuple carries x, z, height and then the direction's x and z, so Item3 goes
            // into y and Item2 into z.
            start = new Vector3(start_.Item1, start_.Item3, start_.Item2) + Vector3.Cross(Vector3.up, line) * side * GridSide
                + Vector3.up * lift;
            facing = Quaternion.LookRotation(line);   // down the road, whichever way the route runs
            return true;
        }

        // The slot a car lines up in: without a known line-up the local car starts at the back;
        // with one, the bots stand ahead of the people, each kind in id order.
        private int GridSlot(int id, int count)
        {
            bool[] people = Net.NetSession.Setup?.People;
            // Ids beyond the line-up array count as bots, so a short array does not throw.
            bool Person(int car) { return car < people.Length && people[car]; }
            // Without a line-up the local car takes the last slot and every car above it moves up
            // one to fill the gap. With count 4 and local 1, ids 0, 2, 3 get slots 0, 1, 2 and the
            // local car gets slot 3.
            if (people == null) return id == LocalParticipant ? count - 1 : id - (id > LocalParticipant ? 1 : 0);
            int slot = 0;
            for (int other = 0; other < count; other++)
                if (Person(other) == Person(id) ? other < id : !Person(other)) slot++;
            return slot;
        }

        public float RaceLimit
        {
            // The allowance grows with the total distance. A 900 m route over 3 laps gives
            // HotStayMin + 300 seconds; a battle never runs out.
            get { return Racing != null ? HotStayMin + Racing.Route.Length * Racing.Laps / 9f : float.PositiveInfinity; }
        }

        public float RaceTimeLeft { get { return Mathf.Max(0f, RaceLimit - (float)Session.Elapsed); } }

        // Back onto the line: the last route node the car has reached.
        private int? RaceRecoverNode(VehicleActor car)
        {
            if (Racing == null || Racing.Finished(car.ParticipantId)) return null;
            RaceRoute route = Racing.Route;
            Vector3 position = car.Motor.Body.position;
            float along = route.Progress(position.x, position.z, Racing.LastNode(car.ParticipantId), Racing.NextNode(car.ParticipantId));
            int stop = Array.BinarySearch(route.Along, along);
            // When there is no exact hit, BinarySearch returns the complement of the next larger
            // index, so ~stop - 1 is the node already passed. A progress before the first node
            // gives -1, which the clamp lifts to 0.
            if (stop < 0) stop = ~stop - 1;
            // The clamp stops at the second-to-last node, so the node after it always exists.
            return route.Nodes[Mathf.Clamp(stop, 0, route.Nodes.Length - 2)];
        }

        public Vector3 RaceGoal(VehicleActor car)
        {
            return NodePosition(Racing.Route.Nodes[Racing.NextNode(car.ParticipantId)]);
        }

        // A car that has finished, or is waiting at a drag start, is held in place.
        public bool RaceHeld(VehicleActor car)
        {
            return Racing != null && (Racing.Finished(car.ParticipantId) || DragWaiting(car));
        }

        private void TickRace()
        {
            if (!Session.Rules.Races || !Session.InPlay)
            {
                // The drag watches its line through the countdown, where a start can be jumped.
                if (Session.Phase == MatchPhase.Countdown) TickDrag();
                return;
            }
            if (Racing == null)
            {
                // A mirror waits for the host's route; only the host calls the race off.
                if (Session.IsMirror) return;
                GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("NO ROUTE HERE"), new Color(1f, BounceBack, 0.15f), true, Loc.T("THIS PLACE IS TOO SMALL FOR THIS RACE"));
                Session.Finish();
                return;
            }
            RaceRoute route = Racing.Route;
            foreach (VehicleActor car in vehicles)
            {
                int id = car.ParticipantId;
                if (Racing.Finished(id)) continue;
                Vector3 position = car.Motor.Body.position;
                int watched = Racing.NextCheckpoint(id);
                // Only cars simulated here can pass by position. Remote cars pass only through
                // PassReported, and a mirror forwards its own passes to the host.
                if (!car.Remote && InZone(position, NodePosition(route.Nodes[route.Checkpoints[watched]]), 16f)
                    && Racing.Pass(id, watched, Session.Elapsed))
                {
                    Passed(car, watched);
                    if (Session.IsMirror) CheckpointReport?.Invoke(car, watched, Session.Elapsed);
                }
                float along = route.Progress(position.x, position.z, Racing.LastNode(id), Racing.NextNode(id));
                Racing.Measure(id, along);
                if (id == LocalParticipant) WatchTheWay(car, along);
            }
            ShowCheckpoint();
            if (Drifting != null) TickDrift();
            TickDrag();
            // This is stamped once, the first time the people are home; the eight-second grace
            // runs from then.
            if (finishedAt < 0f && PeopleHome()) finishedAt = Clock;
            // A race that cannot be finished must still end: once the people are home the
            // others get a few seconds more, and the clock is the last word.
            if (!Racing.AllFinished && !(finishedAt >= 0f && Clock - finishedAt > 8f)
                && !(Session.Elapsed > RaceLimit))
                return;
            // A chain still open at the end is banked so that its points count.
            if (Drifting != null && Drifting.InChain) Drifting.Bank();
            Session.Finish();
        }

        private void Passed(VehicleActor car, int checkpoint)
        {
            if (Racing.Finished(car.ParticipantId) && Celebrations != null)
            {
                Celebrations.Finale(car);
            }
            if (car.ParticipantId != LocalParticipant) return;
            int id = car.ParticipantId;
            MatchFeedback feedback = GetComponent<MatchFeedback>();
            PrototypeHud hud = GetComponent<PrototypeHud>();
            Vector3 at = car.Motor.Body.position;
            if (Racing.Finished(id))
            {
                if (Drifting != null && Drifting.InChain) Drifting.Bank();
                KeepRecord();
                feedback?.PlayCueAt(at, ProceduralSounds.Delivered, 0.9f);
                hud?.ShowCallout(Drifting != null ? MedalName(DriftScore.Medal(Drifting.Total, Racing.Route.Length)) : PlaceName(Racing.PlaceOf(id)),
                    FinishColor, true, Drifting != null ? Loc.F("{0:N0} POINTS", Drifting.Total) : Loc.F("FINISHED IN {0}", RaceTime(Racing.FinishTime(id))));
            }
            else if (checkpoint == Racing.Route.Checkpoints.Length - 1)
            {
                feedback?.PlayCueAt(at, ProceduralSounds.FlagTaken, 0.8f);
                hud?.ShowCallout(Racing.LapOf(id) == Racing.Laps ? Loc.T("FINAL LAP") : Loc.F("LAP {0}/{1}", Racing.LapOf(id), Racing.Laps),
                    RaceColor, false, Loc.F("BEST {0}", RaceTime(Racing.BestLap(id))));
            }
            else
            {
                feedback?.PlayCueAt(at, ProceduralSounds.ZoneTick, 0.9f);
                // Drift and drag keep checkpoint callouts off the board.
                if (Drifting == null && Session.Rules.Mode != GameMode.Drag) hud?.ShowCallout(Loc.F("CHECKPOINT {0}/{1}", checkpoint + 1, Racing.Route.Checkpoints.Length), RaceColor, false,
                    RaceTime(Session.Elapsed) + " · " + PlaceName(Racing.PlaceOf(id)));
            }
        }

        private void WatchTheWay(VehicleActor car, float along)
        {
            // The lap and checkpoint are packed into one mark (lap × 1000 + checkpoint), so this
            // assumes fewer than 1000 checkpoints. A new mark or a new best progress resets the
            // watch.
            int mark = Racing.LapOf(car.ParticipantId) * 1000 + Racing.NextCheckpoint(car.ParticipantId);
            if (mark != alongCheckpoint || along > bestAlong)
            {
                alongCheckpoint = mark;
                bestAlong = along;
                wrongSince = -1f;
                return;
            }
            // A little ground lost, or a car slowed to nothing, does not count as the wrong way.
            if (along > bestAlong - 12f || Mathf.Abs(car.Motor.Speed) < 5f) return;
            if (wrongSince < 0f) wrongSince = Clock;
            // The car must stay wrong for 1.5 s before the callout shows, and then it repeats at
            // most every 3 s.
            if (Clock - wrongSince < 1.5f || Clock - wrongTold < 3f) return;
            wrongTold = Clock;
            GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("WRONG WAY"), new Color(1f, 0.3f, 0.15f), true, Loc.T("TURN ROUND: THE ARROWS SHOW THE WAY"));
        }

        private void ShowCheckpoint()
        {
            int id = LocalParticipant;
            // -2 means finished and -1 means nothing shown yet. MirrorRoute sets -3 to force a
            // redraw without rebuilding the pad.
            int mark = Racing.Finished(id) ? -2 : Racing.LapOf(id) * 1000 + Racing.NextCheckpoint(id);
            if (mark == checkpointShown) return;
            // The pad is built only on the first call. Later calls just retint and move it, so it
            // must exist before the -2 branch hides it.
            bool first = checkpointShown == -1;
            checkpointShown = mark;
            Color tint = RaceAtFinish ? FinishColor : RaceColor;
            float glow = Look != null ? Look.MarkerGlow : 1f;
            if (first)
            {
                checkpointPad = Pad("Checkpoint", 16f, 0.8f,
                    Marker(RaceColor, glow), Fill(RaceColor));
            }
            if (mark == -2)
            {
                checkpointPad.gameObject.SetActive(false);
                DestinationRevealed = false;
                return;
            }
            checkpointPad.SetMaterials(Marker(tint, glow), Fill(tint));
            Destination = NodePosition(Racing.Route.Nodes[Racing.NextNode(id)]);
            DestinationRevealed = true;
            HasSecondaryDestination = false;
            destinationBeacon.GetComponent<Renderer>().sharedMaterial = Look != null
                ? GlowMaterial(tint, glow, Look.BeaconFog) : Marker(tint, glow);
            checkpointPad.gameObject.SetActive(true);
            checkpointPad.Lay(Destination, roadTops, 1f);
        }

        private void RaceHit(VehicleActor attacker, VehicleActor victim, float closingSpeed,
            Vector3 direction, Vector3 point)
        {
            HitOutcome outcome = Session.ReportHit(new VehicleCollisionData(attacker.ParticipantId, victim.ParticipantId, closingSpeed));
            Remember(new HitReport(attacker, victim, closingSpeed, outcome, point, 0, false));
            if (!Session.InPlay) return;
            if (Drifting != null)
            {
                // In a drift any hit involving the local car loses its chain.
                if (attacker.ParticipantId == LocalParticipant || victim.ParticipantId == LocalParticipant) DriftTouched();
                return;
            }
            // Only sprint and circuit pay out steals, and only at or above the steal speed.
            if (Session.Rules.Mode != GameMode.Sprint && Session.Rules.Mode != GameMode.Circuit
                || closingSpeed < Settings.BoostStealSpeed) return;
            // Only along your own momentum: a glancing brush on the wall of a corner is
            // not an overtake, and does not pay out.
            Vector3 gone = attacker.Motor.PrePhysicsVelocity;
            // The attacker must be carrying more speed into the contact than the victim carries
            // back; otherwise nothing is paid out.
            if (Vector3.Dot(gone, direction) <= Vector3.Dot(victim.Motor.PrePhysicsVelocity, -direction)) return;
            // The ids are ordered so that A hitting B and B hitting A share one key: the low id
            // goes in the high 32 bits and the high id in the low bits.
            long pair = (long)Mathf.Min(attacker.ParticipantId, victim.ParticipantId) << 32
                | (uint)Mathf.Max(attacker.ParticipantId, victim.ParticipantId);
            float last;
            // The same pair can steal at most once every 0.8 s, which stops a single scrape from
            // paying out on every contact frame.
            if (lastSteal.TryGetValue(pair, out last) && Clock - last < 0.8f) return;
            lastSteal[pair] = Clock;
            // A remote victim's fuel is not known here, so a full second is assumed; its own
            // machine clamps the amount.
            float taken = victim.Remote ? 1f : Mathf.Min(victim.Motor.BoostEnergy, 1f);
            if (taken < 0.05f) return;           // nothing left to take from in the first place
            Racing.Stole(attacker.ParticipantId, taken);
            FeelBoostSteal(attacker.ParticipantId, victim.ParticipantId, taken, point);
            BoostStolen?.Invoke(attacker, victim, taken);
        }

        /// <summary>The fuel part of a steal and its whole feel, for the two ways the same hit is
        /// found: by the car that made it, or by the one that was meant to receive it.</summary>
        public void FeelBoostSteal(int attackerId, int victimId, float taken, Vector3? contact = null)
        {
            // This is also called from the network, so it rejects ids that are out of range,
            // self-steals, and amounts that are zero, negative or NaN (!(taken > 0) catches NaN).
            if (attackerId < 0 || attackerId >= vehicles.Count || victimId < 0 || victimId >= vehicles.Count || attackerId == victimId || !(taken > 0f)) return;
            taken = Mathf.Min(taken, 1f);
            VehicleActor gainer = vehicles[attackerId];
            VehicleActor loser = vehicles[victimId];
            // Only the fuel actually held is taken from a local victim, and the callout shows that
            // real loss.
            float lostIndicator = loser.Remote ? taken : Mathf.Min(loser.Motor.BoostEnergy, taken);
            if (!loser.Remote) loser.Motor.BoostEnergy -= lostIndicator;
            // The gainer receives the full amount taken even when a local loser held less.
            if (!gainer.Remote) gainer.Motor.AddBoost(taken);
            Vector3 at = contact ?? (gainer.Motor.Body.position + loser.Motor.Body.position) / 2f;
            PrototypeHud hud = GetComponent<PrototypeHud>();
            if (attackerId == LocalParticipant)
            {
                GetComponent<MatchFeedback>()?.PlayCueAt(at, ProceduralSounds.StealMade, 0.8f);
                hud?.ShowCallout(Loc.T("BOOST STOLEN"), RaceColor, false, Loc.F("+{0:0.0} S OF BOOST", taken));
            }
            else if (victimId == LocalParticipant)
            {
                GetComponent<MatchFeedback>()?.PlayCueAt(at, ProceduralSounds.FlagLost, 0.6f);
                hud?.ShowCallout(Loc.T("BOOST LOST"), new Color(1f, BounceBack, 0.15f), false, Loc.F("-{0:0.0} S, HIT BACK", lostIndicator));
            }
        }

        // A hard knock against something that is not the ground loses the local car's drift chain.
        public void RaceScenery(VehicleActor car, UnityEngine.Collision collision)
        {
            if (Drifting == null || car.ParticipantId != LocalParticipant || !Session.InPlay) return;
            if (collision.relativeVelocity.magnitude > 3f
                && Mathf.Abs(collision.GetContact(0).normal.y) < 0.6f) DriftTouched();
        }

        private void DriftTouched()
        {
            double lost = Drifting.Lose();
            if (lost <= 0) return;
            GetComponent<MatchFeedback>()?.PlayCueAt(vehicles[LocalParticipant].Motor.Body.position, ProceduralSounds.TooSoft, 0.8f);
            GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("CHAIN LOST"), new Color(1f, BounceBack, 0.15f), false, "-" + lost.ToString("N0"));
        }

        private void TickDrift()
        {
            VehicleActor car = vehicles[LocalParticipant];
            if (Racing.Finished(car.ParticipantId)) return;
            Rigidbody body = car.Motor.Body;
            Vector3 flat = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
            Vector3 aim = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up);
            float speed = flat.magnitude;
            double banked = Drifting.Tick(Time.fixedDeltaTime,
                speed > 0.5f ? Vector3.Angle(aim, flat) : 0f,
                speed);
            if (banked <= 0) return;
            GetComponent<MatchFeedback>()?.PlayCueAt(body.position, ProceduralSounds.PowerUpReady, 0.7f);
            GetComponent<PrototypeHud>()?.ShowCallout("+" + banked.ToString("N0"), RaceColor, false, Loc.T("DRIFT BANKED"));
        }

        /// <summary>The status line of a race, or null in a battle, for the local car; rebuilt
        /// only when something it shows has changed.</summary>
        public string RaceLine()
        {
            if (Racing == null) return null;
            int id = LocalParticipant;
            // The clock ticks a tenth of a second: anything finer is one number the line
            // never shows.
            int tenth = (int)(Session.Elapsed * 10.0);
            // In a drag the gear and revs, or the speed in km/h, also redraw the line.
            int drive = gears != null ? gears.Gear * 1000 + Mathf.RoundToInt(gears.Revs * 100f)
                : Mathf.RoundToInt(vehicles[id].Motor.Speed * 3.6f);
            // Both branches build a tuple of the same shape, so the cache compares them directly.
            // Loc.Version is included so a language change rebuilds the line.
            var key = Drifting != null
                ? (tenth, (int)Drifting.Total, (int)Drifting.Chain, Drifting.Multiplier, 0, 1, Loc.Version)
                : (tenth, Racing.PlaceOf(id), Racing.LapOf(id) * 1000 + Racing.NextCheckpoint(id),
                    Racing.Finished(id) ? 1 : 0, Session.Rules.Mode == GameMode.Drag ? drive : 0, (int)Session.Phase, Loc.Version);
            if (key == raceLineKey && raceLine != null) return raceLine;
            raceLineKey = key;
            return raceLine = MakeRaceLine(id);
        }

        private string MakeRaceLine(int id)
        {
            string time = RaceTime(Session.Elapsed);
            string best = RaceBest != null ? " · " + (Drifting != null ? Loc.F("BEST {0:N0}", RaceBest.Value) : Loc.F("BEST {0}", RaceTime(RaceBest.Value))) : "";
            if (Drifting != null)
                return (Drifting.InChain
                    ? Loc.F("{0:N0} · CHAIN {1:N0} X{2} · {3}", Drifting.Total, Drifting.Chain, Drifting.Multiplier, time)
                    : Loc.F("{0:N0} POINTS · {1}", Drifting.Total, time))
                    + best;
            if (Session.Rules.Mode == GameMode.Drag) return DragLine(time);
            // The place is shown out of all participants, not just those still racing.
            string place = Loc.F("P{0}/{1}", Racing.PlaceOf(id), Session.Participants.Count);
            if (Racing.Finished(id)) return Loc.F("{0} · FINISHED {1}", place, RaceTime(Racing.FinishTime(id)));
            string mark = Racing.Laps > 1 ? Loc.F("LAP {0}/{1}", Racing.LapOf(id), Racing.Laps)
                : Loc.F("CHECKPOINT {0}/{1}", Racing.NextCheckpoint(id) + 1, Racing.Route.Checkpoints.Length);
            return place + " · " + mark + " · " + time + best;
        }

        // The best on record for this place, mode and route, read at race start.
        public float? RaceBest { get; private set; }
        public bool NewRecord { get; private set; }

        private string RecordKey
        {
            // The route's hash is part of the key, so a different route at the same place and mode
            // keeps its own record.
            get { return string.Format("Cyviro.Best.{0}.{1}.{2}", RacePlace, Session.Rules.Mode, Records.Hash(Racing.Route.Save())); }
        }

        private void KeepRecord()
        {
            if (Session.Participants[LocalParticipant].Controller != ControllerType.LocalHuman) return;   // the bot's own lap is not a record
            // Drift's record is a score to top, every other race's is a time to under-run.
            bool score = Drifting != null;
            float at = score ? (float)Drifting.Total : (float)Racing.FinishTime(LocalParticipant);
            // A drift score must beat the old one outright, and a time must undercut it; a tie
            // does not count as a new record.
            if (RaceBest != null && (score ? at <= RaceBest.Value : at >= RaceBest.Value)) return;
            NewRecord = true;
            Records.Keep(RecordKey, at);
            GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("NEW RECORD"), FinishColor, true,
                RaceBest == null ? Loc.T("YOUR FIRST ON THIS ROUTE") : score ? Loc.F("WAS {0:N0}", RaceBest.Value) : Loc.F("WAS {0}", RaceTime(RaceBest.Value)));
        }

        // Offline only the local car has to be home; in a match every car that is not
        // remote has to be.
        private bool PeopleHome()
        {
            // Remote cars are left out because their finish comes from the host's tally.
            if (!Net.NetSession.InMatch) return Racing.Finished(LocalParticipant);
            foreach (Participant entry in Session.Participants)
            {
                if (entry.Controller == ControllerType.RemoteHuman) continue;
                if (!Racing.Finished(entry.ParticipantId)) return false;
            }
            return true;
        }

        /// <summary>Takes on the host's route on this mirror; false when it cannot be used here.</summary>
        public bool MirrorRoute(int[] nodes, int[] checkpoints, bool loop, int laps)
        {
            // More than one lap needs a looped route.
            if (!Session.Rules.Races || Graph == null || laps < 1 || (laps > 1 && !loop)) return false;
            RaceRoute head = Racing != null ? Racing.Route : null;
            // Receiving the same route again keeps the current tally and the car's place.
            if (head != null && head.Loop == loop && Racing.Laps == laps
                && nodes.SequenceEqual(head.Nodes) && checkpoints.SequenceEqual(head.Checkpoints)) return true;
            RaceRoute route = RaceRoute.Given(Graph, nodes, checkpoints, loop);
            if (route == null) return false;
            Racing = new RaceTally(route, Session.Participants.Select(p => p.ParticipantId), laps);
            RaceBest = Records.Best(RecordKey);
            // -3 only differs from the current mark; -1 would rebuild the pad a second time.
            if (checkpointShown != -1) checkpointShown = -3;      // the pad moves to the new route's gate
            alongCheckpoint = -1; bestAlong = float.NegativeInfinity; wrongSince = -1f;     // the wrong-way watch starts over
            // The local car is put back on the new grid.
            VehicleActor car = vehicles[LocalParticipant];
            // The car is lifted by half its body height plus 0.5, so it drops onto the road rather
            // than into it.
            if (!car.Remote && RaceGrid(LocalParticipant, car.Motor.Tuning.BodySize.y / 2f + 0.5f, out Vector3 start, out Quaternion facing))
                car.Motor.Recover(start, facing);
            return true;
        }

        // Takes the host's tally; cars that have only now come home get their finale.
        public void MirrorRace(double[] tally, bool keepOwn)
        {
            if (Racing == null) return;
            if (wasHome == null) wasHome = new bool[vehicles.Count];
            // Who was home is captured before Restore, so that only cars finishing in this tally
            // get a finale.
            foreach (VehicleActor settled in vehicles) wasHome[settled.ParticipantId] = Racing.Finished(settled.ParticipantId);
            // When keepOwn is set, the local car's own entries survive the restore.
            if (!Racing.Restore(tally, keepOwn ? LocalParticipant : -1)) return;
            foreach (VehicleActor car in vehicles)
                if (!wasHome[car.ParticipantId] && Racing.Finished(car.ParticipantId) && Celebrations != null)
                    Celebrations.Finale(car);
        }

        // A remote car's pass of its next checkpoint, as reported by its own machine; taken
        // only when this copy of the car is within reach of the mark.
        public bool PassReported(int id, int checkpoint, double time, float reach)
        {
            if (Racing == null || !Session.InPlay || id < 0 || id >= vehicles.Count || !vehicles[id].Remote
                || Racing.Finished(id) || checkpoint != Racing.NextCheckpoint(id)) return false;
            VehicleActor car = vehicles[id];
            Vector3 target = NodePosition(Racing.Route.Nodes[Racing.Route.Checkpoints[checkpoint]]);
            Vector3 at = car.Motor.Body.position;
            Vector2 reported = new Vector2(at.x - target.x, at.z - target.z);
            // Distance is measured flat (x and z only). The pass is refused when this copy of the
            // car is further than reach from the mark.
            if (reported.sqrMagnitude > reach * reach || !Racing.Pass(id, checkpoint, time)) return false;
            Passed(car, checkpoint);
            return true;
        }

        // The final lap with only the last checkpoint to go, so the board can switch to the finish.
        public bool RaceAtFinish
        {
            get { return Racing != null && Racing.NextCheckpoint(LocalParticipant) == Racing.Route.Checkpoints.Length - 1 && Racing.LapOf(LocalParticipant) == Racing.Laps; }
        }

        public string RaceHint
        {
            get {
                if (Session.Rules.Mode == GameMode.Drift) return Loc.T("Slide through the corners · a wall or a car loses the chain");
                if (Session.Rules.Mode == GameMode.Drag)
                    return PlayerDevice.Pad ? Loc.T("Go on GO · right shoulder shifts on the light") : Loc.F("Go on GO · {0} shifts on the light", "Space");
                return Loc.T("Hit a rival hard to steal its boost");
            }
        }
    }
}
