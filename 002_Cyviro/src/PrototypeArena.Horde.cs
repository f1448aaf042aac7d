/*
 * Builds the arena at startup and runs its physics step, with the horde mode hanging off that
 * step. Awake reads launch flags and saved preferences (only when commandLineApplied is still
 * unset), narrows the power-up set, applies net-session limits, then picks the car count and arena
 * before handing setup to a loading screen or to SetUp directly. FixedUpdate ticks the session and
 * each mode, then feeds every car's motor its multipliers and effects and resolves recovery, flag
 * pickup, carry distance, delivery and power-up collection. TickHorde gives Horde.Step a snapshot
 * of every car, and HordeHappened turns the resulting events into feedback and hunt scoring;
 * HordeScenery and HordeCrash reach it through Horde.Jolt.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        public MatchSession Session { get; private set; }
        public RoadGraph Graph { get; private set; }
        public ArenaData Arena { get; private set; }
        /// <summary>The parameters the live arena was generated at.</summary>
        public ArenaSize Size { get; private set; }
        /// <summary>The footprint the live arena's road lives on.</summary>
        public Rect MapBounds { get; private set; }
        /// <summary>The cars in the match.</summary>
        public VehicleList Vehicles => vehicleList ?? (vehicleList = new VehicleList(vehicles));
        public ChaseCamera ChaseCamera { get; private set; }
        /// <summary>
        /// Counts only fixed steps, so it stands still between physics ticks; for example, 500
        /// steps at 0.02 s read 10 s.
        /// </summary>
        public float Clock => steps * Time.fixedDeltaTime;
        public bool HoldStart { get; set; }
        /// <summary>Whether the world is paused.</summary>
        public static bool WorldHeld => Physics.simulationMode == SimulationMode.Script;

        /// <summary>Where the flag is; (0,0,0) until the first round is set.</summary>
        public Vector3 FlagPosition { get; private set; }
        /// <summary>Where the current round's delivery lies; (0,0,0) until the first round is set.</summary>
        public Vector3 Destination { get; private set; }
        /// <summary>Where the round's second delivery lies, when it has one.</summary>
        public Vector3 DestinationSecondary { get; private set; }
        /// <summary>Whether the round has a second delivery.</summary>
        public bool HasSecondaryDestination { get; private set; }
        /// <summary>Whether the current round's destination is public knowledge.</summary>
        public bool DestinationRevealed { get; private set; }
        public PickupDirector Pickups { get; private set; }
        /// <summary>
        /// A null definition list reads as an empty array, so callers can iterate without a null
        /// check.
        /// </summary>
        public IReadOnlyList<PowerUpDefinition> PowerUpDefinitions => powerUpDefinitions ?? Array.Empty<PowerUpDefinition>();
        public event Action<HitReport> HitResolved;
        public event Action<HitReport> HitReported;
        public event Action<VehicleActor, Vector3> Recovered;
        public SkidMarks SkidMarks { get; private set; }
        public StreetLights StreetLights { get; private set; }
        public Traffic Traffic { get; private set; }
        public PowerUpThrows Throws { get; private set; }
        public ArenaWorld.RoadTops RoadTops => roadTops;
        public NewsChopper Chopper { get; private set; }
        public NewsRadio News { get; private set; }
        public NeonSigns Signs { get; private set; }
        public Rain Rain { get; private set; }
        public Weather Weather { get; private set; }
        public PrototypeHud Hud { get; private set; }
        public MusicDirector Music { get; private set; }
        public CityAmbience Ambience { get; private set; }
        public MatchFeedback Feedback { get; private set; }
        public Celebrations Celebrations { get; private set; }

        // The loadout a participant's own body is fitted with. An index the announced match does not cover stays plain.
        public Loadout LoadoutOf(int id) => id == LocalParticipant && !Unseen ? Loadout.Worn() : NetSession.Setup is { } match && (uint)id < (uint)match.Loadouts.Length ? match.Loadouts[id] : default;
        public VehicleGhost Ghost { get; private set; }
        public CarrierHeat Heat { get; private set; }

        /// <summary>The roster's leader on points. Null before the first vehicle spawns.</summary>
        public VehicleActor WinningActor
        {
            get
            {
                if (Session == null || vehicles.Count == 0)
                {
                    return null;
                }
                // Starting below zero lets a leader on zero points still be chosen. The strict
                // comparison hands a tie to whichever car comes first in the vehicles list.
                int best = -1;
                VehicleActor winner = null;
                foreach (var actor in vehicles)
                {
                    if (actor == null)
                    {
                        continue;
                    }
                    int score = Session.ScoreFor(actor.ParticipantId);
                    if (score > best)
                    {
                        best = score;
                        winner = actor;
                    }
                }
                // This fallback covers a list whose entries are all null, in which case
                // vehicles[0] is itself null.
                return winner ?? vehicles[0];
            }
        }

        void Awake()
        {
            // A missing tuning, settings or surface asset stops startup with an exception before
            // anything is read or built.
            if (VehicleTuning == null || Settings == null || SurfaceMaterial == null) throw new InvalidOperationException("Assign prototype settings, vehicle tuning, and surface material.");
            float loadStarted = Time.realtimeSinceStartup;
            // An Awake that finds commandLineApplied already set skips the whole block and keeps
            // whatever overrides the earlier read left behind.
            bool commandLineBelongsToThisProcess = !commandLineApplied;
            if (commandLineBelongsToThisProcess)
            {
                commandLineApplied = true;
                LaunchOptions launch = LaunchOptions.Current;
                NetSpike.ReadCommandLine(launch);
                if (Catalog != null && !NetSpike.Active) Catalog.SelectFromCommandLine(launch);
                // Presence is recorded apart from parsing, so a -cars flag whose value fails to
                // parse still keeps the saved car count from applying further down.
                bool carsFlagAsked = launch.Value("-cars") != null;
                // Out-of-range counts are clamped rather than rejected; for example, -cars 12
                // gives 8 and -cars 0 gives 1.
                if (launch.TryInt("-cars", out int cars)) ParticipantOverride = Mathf.Clamp(cars, 1, 8);
                string mode = launch.Value("-mode");
                if (mode != null) ModeOverride = ParseMode(mode);
                // A match length must be positive to count, while a carry or live-flag value of
                // zero is accepted.
                if (launch.TryFloat("-match", out float match) && match > 0f) MatchSecondsOverride = match;
                if (launch.TryFloat("-carry", out float carry) && carry >= 0f) DeliveryCarryOverride = carry;
                if (launch.TryFloat("-liveflag", out float liveFlag) && liveFlag >= 0f) LiveFlagOverride = liveFlag;
                if (launch.Value("-traffic") != null) TrafficOn = !launch.Says("-traffic", "off");
                // The stored weather number is clamped into the span from Changing to Mist, so a
                // stale preference still lands on a mode inside that range.
                WeatherMode = (Weather.Mode)Mathf.Clamp(Preferences.Number("Cyviro.Weather", (int)Weather.Mode.Changing), (int)Weather.Mode.Changing, (int)Weather.Mode.Mist);
                // "off" is a dry spell and anything else the storm. A -weather flag, read next,
                // overrides it.
                if (launch.Value("-rain") != null) WeatherMode = launch.Says("-rain", "off") ? Weather.Mode.Dry : Weather.Mode.Storm;
                // A missing flag passes an empty string, which fails to parse and leaves the
                // earlier choice in place. Matching ignores case.
                if (Enum.TryParse(launch.Value("-weather") ?? "", true, out Weather.Mode weatherMode)) WeatherMode = weatherMode;
                string lookAsked = launch.Value("-look");
                if (lookAsked != null && Looks != null)
                {
                    // Hyphens and spaces are stripped before a case-insensitive substring search
                    // over asset names, and the first hit wins. For example, "neon-city" would
                    // match a look named "NeonCity_Look".
                    string wanted = lookAsked.Replace("-", "").Replace(" ", "");
                    int look = Array.FindIndex(Looks, other => other != null && other.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (look >= 0) LookChoice = look;
                }
                PrototypeBenchmark.ReadCommandLine(launch);
                PrototypeRecorder.ReadCommandLine(launch);
                if (launch.Has("-lookback")) ChaseCamera.LookBack = true;
                // A batch run, a measurement, or a recording is not what the player asked to hear. `-mute` names the same intent for a player who is
                // in the normal player build and simply does not want the game's sound on.
                Muted = Application.isBatchMode || PrototypeBenchmark.Seconds > 0f || PrototypeRecorder.Folder != null || launch.Has("-mute");
                // A demo launch is one a player would make: a built player (or the editor with
                // LaunchInEditor), not batch mode, with no benchmark and no recorder.
                bool demo = (!Application.isEditor || LaunchInEditor) && !Application.isBatchMode && PrototypeBenchmark.Seconds <= 0 && PrototypeRecorder.Folder == null;
                PlayerLaunch = demo;
                MatchLogAsked = launch.Has("-matchlog");
                MatchLog.Folder = launch.Value("-matchlogdir") ?? MatchLog.Folder;
                PlaytestAsked = launch.Has("-playtest");
                if (demo)
                {
                    // A plain launch runs the last player's menu, not the project defaults.
                    if (!carsFlagAsked && Preferences.Has("Cyviro.Cars")) ParticipantOverride = Mathf.Clamp(Preferences.Number("Cyviro.Cars", 4), 1, 8);
                    if (mode == null && Preferences.Has("Cyviro.Mode")) ModeOverride = (GameMode)Mathf.Clamp(Preferences.Number("Cyviro.Mode", (int)GameMode.FreeForAll), 0, (int)GameMode.Hitball);
                    // Traffic level is held to 1–3. On a Steam Deck with no saved level it drops
                    // to 1.
                    if (Preferences.Has("Cyviro.TrafficLevel")) TrafficLevel = Mathf.Clamp(Preferences.Number("Cyviro.TrafficLevel", 2), 1, 3);
                    else if (SteamDeck.Running) TrafficLevel = 1;
                    if (Preferences.Has("Cyviro.Archetype")) { ArchetypeChoice = (VehicleArchetype)Mathf.Clamp(Preferences.Number("Cyviro.Archetype", (int)VehicleArchetype.Tuner), 0, (int)VehicleArchetype.Interceptor); ArchetypeOverride = ArchetypeChoice; }
                    if (lookAsked == null && Looks != null)
                    {
                        string saved = Preferences.Text("Cyviro.Look", "");
                        int look = Array.FindIndex(Looks, other => other != null && other.name == saved);
                        if (look >= 0) LookChoice = look;
                    }
                }
                // The front-door menu appears only on a demo launch, and -menu turns it off.
                AtFrontDoor = demo && !launch.Has("-menu");
                CruiseRequested |= launch.Has("-cruise");
                // The comma-separated list replaces any earlier choice. When the flag is absent,
                // the previous PowerUpChoice stands.
                PowerUpChoice = launch.Value("-powerups")?.Split(',') ?? PowerUpChoice;
            }
            // This filter runs on every Awake, not only the one that read the command line. Ids
            // are compared after Normalize on both sides.
            if (PowerUpChoice != null && PowerUps != null)
            {
                string[] wanted = Array.ConvertAll(PowerUpChoice, Normalize);
                var kept = Array.FindAll(PowerUps.PowerUps, a => a != null && Array.IndexOf(wanted, Normalize(a.Id)) >= 0);
                if (kept.Length == 0)
                {
                    Debug.LogWarning("[Cyviro] -powerups " + string.Join(",", PowerUpChoice) + " names no power-up; offering them all.");
                }
                else
                {
                    // A filtered copy is made so the project asset keeps its full list. The copy
                    // is recorded in ownedResources with the other resources this arena owns.
                    var limited = Instantiate(PowerUps);
                    limited.PowerUps = kept;
                    ownedResources.Add(limited);
                    PowerUps = limited;
                }
            }
            if (Muted)
            {
                AudioListener.volume = 0f;
            }
            // The modulo wraps a saved index that outruns the array; for example, choice 7 with 5
            // looks picks look 2.
            if (LookChoice is int look0 && Looks != null && Looks.Length > 0 && Looks[look0 % Looks.Length] != null)
            {
                Look = Looks[look0 % Looks.Length];
            }
            // The net spike forces a two-car match with no power-ups and no traffic, and takes its
            // local slot from NetSpike.
            if (NetSpike.Active)
            {
                ParticipantOverride = 2;
                PowerUps = null;
                TrafficOn = false;
                LocalParticipant = NetSpike.LocalSlot;
            }
            NetSession.MatchSetup online = NetSession.Setup;
            // An announced online match skips the front door, runs no traffic cars and takes its
            // local slot from the setup.
            if (online != null)
            {
                AtFrontDoor = false;
                TrafficCars = 0;
                LocalParticipant = online.Slot;
            }
            // When Unseen is set without an online setup, the component disables itself before any
            // arena is built.
            if (Unseen && online == null)
            {
                // A missing or incompatible client never gets a timeScale-zero menu whose Play button cannot work.
                enabled = false;
                return;
            }
            // Cruise is decided only after the online and spike overrides, because it depends on
            // whether a match was announced.
            DecideCruise(online != null);
            if (AtFrontDoor && !Cruising)
            {
                Time.timeScale = 0f;
            }
            // The car count comes from the first source that has one: 1 when cruising, then the
            // online setup, then RaceCars of the override, then settings. The result is clamped to
            // 1–8.
            int participants = Cruising ? 1 : Mathf.Clamp(online?.Cars ?? RaceCars(ParticipantOverride) ?? Settings.ParticipantCount, 1, 8);
            // A catalog entry is used only offline, outside the spike, and when the match is
            // neither an island nor a ball match. Those two modes set ArenaFile directly just
            // below instead.
            ArenaEntry entry = Cruising ? HomeEntry() : Catalog != null && Catalog.Arenas.Length > 0 && !NetSpike.Active && !IslandMatch(online) && !BallMatch(online) ? Catalog.Arenas[Catalog.SelectedIndex] : null;
            if (IslandMatch(online)) { ArenaFile = IslandFile(online); }
            if (BallMatch(online)) { ArenaFile = BallFile; }
            if (entry != null)
            {
                // The entry picks the arena file sized for this many cars, and that file's size.
                // Its minimum destination distance is taken only when it is positive.
                ArenaFile = entry.ArenaFor(participants);
                Size = entry.SizeOf(ArenaFile);
                Placement = entry.Placement;
                if (entry.MinDestinationDistance > 0)
                {
                    MinDestinationDistance = entry.MinDestinationDistance;
                }
            }
            // While cruising without an entry, RebuildHome can take over; when it returns true,
            // Awake stops here.
            if (Cruising && entry == null && RebuildHome()) return;
            ArenaData custom = Cruising ? (entry == null ? HomeBuilt() : null) : CustomArenaOverride;

            WarmLook(online);
            // When UnderScreen returns true, setup runs later through the SetUpSteps closure
            // behind the loading screen. Otherwise SetUp runs right away with the same arguments.
            if (UnderScreen(custom, () => SetUpSteps(entry, custom, participants, online, loadStarted)))
            {
                return;
            }
            SetUp(entry, custom, participants, online, loadStarted);
        }

        void FixedUpdate()
        {
            // steps is the sole source of Clock.
            steps++;
            // While HoldStart holds a countdown, the session ticks by zero, so the countdown waits
            // without stopping the physics step.
            Session.Tick(HoldStart && Session.Phase == MatchPhase.Countdown ? 0 : Time.fixedDeltaTime);
            // Only the host's own session decides when a round begins.
            if (!Session.IsMirror && Session.InPlay && RoundDue())
            {
                StartRound();
            }
            TickWreck();
            TickPowerUps();
            TickRace();
            TickHorde();
            TickBall();
            // Only a host session advances pickups, and only when a spawn or its telegraph is due.
            if (Pickups != null && !Session.IsMirror)
            {
                if (Pickups.Due(Session.Elapsed) || Pickups.TelegraphDue(Session.Elapsed))
                {
                    Pickups.Tick(Session.Elapsed, FocusNode(), nearVehicle);
                }
            }
            foreach (var actor in vehicles)
            {
                int id = actor.ParticipantId;
                // The factors multiply, so for example a 1.1 top-speed stat, 0.8 damage slow and
                // 0.7 horde drag give 0.616. Damage slowing is ignored whenever a ball is in play.
                actor.Motor.SpeedMultiplier = (float)Session.Multiplier(id, Stat.TopSpeed) * (actor.Damage != null && actor.Damage.enabled && Ball == null ? actor.Damage.Slowed : 1f) * HordeDrag(id) * IslandPace * BallPace * BallSlow(actor);
                actor.Motor.AccelerationMultiplier = (float)Session.Multiplier(id, Stat.Acceleration) * HordeDrag(id) * BallPull;
                actor.Motor.GripMultiplier = BallGrip;
                actor.Motor.RechargeMultiplier = (float)Session.Multiplier(id, Stat.BoostRecharge) * BallRecharge;
                actor.Motor.PowerCut = Session.Has(id, EffectTags.PoweredDown);
                Defend(actor.Motor, id);
                actor.Motor.SpinOut = Session.Has(id, EffectTags.Spinning);
                actor.Motor.EndlessBoost = Session.Has(id, EffectTags.EndlessBoost);
                var position = actor.Motor.Body.position;
                // Outside live phases the car gets zeroed commands and skips recovery, flag and
                // pickup checks for this step.
                if (Session.Phase == MatchPhase.MatchEnded || Session.Phase == MatchPhase.Countdown)
                {
                    actor.Motor.Commands = default;
                    continue;
                }
                if (Throwdown && Wrecking.IsWrecked(actor.ParticipantId))
                {
                    // A wrecked body is the wreck engine's body until the goal.
                    continue;
                }
                // A geometry failure must not take the match with it or strand the rest; respawn this body as if it had fallen off the map. A body
                // nobody here drives gets no such judgment at all.
                if (!actor.Remote && (!float.IsFinite(position.x) || !float.IsFinite(position.y) || !float.IsFinite(position.z) || (!Throwdown && (position.y < lowestRoad - 5f || !footprint.Contains(new Vector2(position.x, position.z)) || FellThrough(position) || WentUnder(actor, position)))))
                {
                    Recover(actor);
                    continue;
                }

                // Pickup order: the acquisition reveal lets this car deliver this same tick.
                if (InZone(position, FlagPosition, 4f) && Session.TryAcquire(actor.ParticipantId))
                {
                    DestinationRevealed = true;
                }
                // Carry distance is measured in the horizontal plane, step by step, and only while
                // the same car held the flag on the previous step.
                if (Session.CarrierId == actor.ParticipantId)
                {
                    if (carriedBy == actor.ParticipantId)
                    {
                        // Each step adds at most 2 units, so a teleport or recovery adds 2 rather
                        // than the full jump; an ordinary 0.5-unit step adds 0.5.
                        Session.AddCarry(Mathf.Min(new Vector2(position.x - carriedFrom.x, position.z - carriedFrom.z).magnitude, 2f));
                    }
                    carriedBy = actor.ParticipantId;
                    carriedFrom = position;
                }
                // Delivery can happen at either destination, with a 7-unit radius against the
                // flag's 4.
                if (Session.CarrierId == actor.ParticipantId && (InZone(position, Destination, 7f) || HasSecondaryDestination && InZone(position, DestinationSecondary, 7f)))
                {
                    Session.TryCapture(actor.ParticipantId);
                }
                if (Pickups != null)
                {
                    for (int pickup = 0; pickup < Pickups.Pickups.Count; pickup++)
                    {
                        Cyviro.Core.Pickup candidate = Pickups.Pickups[pickup];
                        // A pickup is spent only when CollectPowerUp accepts it, so a refused car
                        // leaves it available for others.
                        if (!candidate.Available || !InZone(position, NodePosition(candidate.Node), PowerUps.PickupRadius)) continue;
                        if (CollectPowerUp(actor, candidate.PowerUp))
                        {
                            Pickups.Collect(pickup, Session.Elapsed);
                        }
                    }
                }
            }
            // Runs once, after every car has been checked for pickup and delivery this step.
            UpdateCarrierWake();
        }

        // -- The horde --------------------------------------------------------------------------------------------------------------

        void TickHorde()
        {
            if (Horde == null)
            {
                return;
            }
            // The car snapshot is rebuilt from scratch on every step.
            hordeCars.Clear();
            float dt = Time.fixedDeltaTime;
            foreach (var actor in vehicles)
            {
                // When hunting is out of play, no car is fed in at all, so the horde steps against
                // an empty list.
                if (Hunting != null && !Session.InPlay)
                {
                    break;
                }
                var body = actor.Motor.Body;
                int id = actor.ParticipantId;
                Vector3 velocity = Going(actor);
                Vector3 forward = body.rotation * Vector3.forward;
                // The change in velocity over one step, projected on the body's right axis, is the
                // lateral acceleration.
                float sliding = Mathf.Abs(Vector3.Dot((velocity - hordeVelocity[id]) / dt, body.rotation * Vector3.right));
                float spinning = Mathf.Abs(Vector3.Dot(body.angularVelocity, body.rotation * Vector3.up));
                // Threat is 1 while boosting. Otherwise it comes from sliding above 6 or spinning
                // above LookAhead; for example, a lateral 16 gives (16−6)/10 = 1. It is clamped to
                // 0–2 below.
                float threat = Mathf.Max(actor.Motor.Boosting ? 1f : 0f, Mathf.Max((sliding - 6f) / 10f, (spinning - LookAhead) / 1.5f));
                // The velocity is stored per participant id so the next step can work out sliding
                // from it.
                hordeVelocity[id] = velocity;

                var size = actor.Motor.Tuning.BodySize;
                var position = body.position;
                // Height is passed as the body's underside (centre y minus half height), along
                // with half-width and half-length.
                hordeCars.Add(new HordeCar(id, position.x, position.z, position.y - size.y / 2f, velocity.x, velocity.z, forward.x, forward.z, Mathf.Clamp(threat, 0f, 2f), size.x / 2f, size.z / 2f, actor.Motor.Boosting, !actor.Remote));

                int latched = Horde.LatchedOn(id);
                if (latched > 0 && !actor.Remote)
                {
                    // Only local bodies are pushed. The yaw torque swings with a sine, offset per
                    // id so cars don't wobble in step, and scales with how many walkers are
                    // latched on.
                    body.AddTorque(Vector3.up * (Mathf.Sin(Time.time * 2.7f + id) * GrabberTug * latched), ForceMode.Acceleration);
                }
            }

            hordeEvents.Clear();
            // Progress is elapsed over duration, with duration floored at 1; for example, 90 s
            // into a 180 s hunt passes 0.5. Outside hunting it passes 0.
            Horde.Step(dt, Hunting != null ? (float)(Session.Elapsed / Mathf.Max(1f, (float)Session.Rules.Duration)) : 0f, hordeCars, hordeEvents);
            hordeView.Stepped();
            foreach (var item in hordeEvents)
            {
                HordeHappened(item);
            }
            // blastFrame goes back to -1 after each batch of horde events, the same as in
            // HordeScenery and HordeCrash.
            blastFrame = -1;
        }

        /// <summary>
        /// Each latched walker takes GrabberDrag off the multiplier, and ScrumAtEdge is the floor.
        /// If GrabberDrag were 0.1, three latched walkers would give 0.7.
        /// </summary>
        float HordeDrag(int id) => Horde != null ? Mathf.Max(ScrumAtEdge, 1f - GrabberDrag * Horde.LatchedOn(id)) : 1f;

        /// <summary>
        /// One thing the horde did: a car grabbed or a walker tagged -- the freeze, the shake, the particles and the sound of it, and, when
        /// hunting, the score.
        /// </summary>
        void HordeHappened(HordeEvent item)
        {
            // item.Car indexes the vehicles list, and anything out of range gives a null actor,
            // which the code below tolerates.
            var actor = item.Car >= 0 && item.Car < vehicles.Count ? vehicles[item.Car] : null;
            var at = new Vector3(item.X, item.Height, item.Z);
            bool mine = actor != null && actor.ParticipantId == LocalParticipant;
            if (item.Kind == HordeEventKind.Latched)
            {
                Feedback?.PlayCueAt(at, ProceduralSounds.Threat, mine ? 0.9f : ScrumAtEdge, 0.8f);
                // The grab callout shows once for the local car while warnedLatch stays set. The
                // sound plays on every latch.
                if (mine && !warnedLatch)
                {
                    warnedLatch = true;
                    if (GetComponent<PrototypeHud>() is { } hud)
                    {
                        hud.ShowCallout(Loc.T("GRABBED"), new Color(ScrumAtEdge, 1f, 0.3f), true, Loc.T("TURN HARD OR BOOST TO SHAKE IT OFF"));
                    }
                }
                return;
            }
            // Every kind from Bumped onward in the enum's order goes to EliteHappened.
            if (item.Kind >= HordeEventKind.Bumped)
            {
                EliteHappened(item, actor, at, mine);
                return;
            }

            int chain = 0;
            bool milestone = false;
            if (Hunting != null && actor != null && Session.InPlay)
            {
                HordeKill entry;
                // For a remote body the host keeps the tally, so this entry shows only its chain,
                // with zero points.
                if (actor.Remote)
                {
                    // A remote body's tally is the host's; only its chain is shown here.
                    int shown = Hunting.ChainOf(item.Car, Session.Elapsed);
                    entry = new HordeKill(item.Car, item.Of, 0, shown, HordeTally.MultiplierFor(shown));
                }
                else
                {
                    entry = Hunting.Kill(item.Car, item.Of, Session.Elapsed, item.Kind == HordeEventKind.ThrownOff);
                    Counted(actor, item.Kind, item.Of, entry.Points);
                    // A milestone is a multiplier of at least 3 that exceeds the one the previous
                    // chain length gave, so it fires only on the kill that raises it.
                    milestone = entry.Multiplier >= 3 && entry.Multiplier > HordeTally.MultiplierFor(entry.Chain - 1);
                }
                chain = entry.Chain;
                HordeKilled?.Invoke(actor, entry);
            }

            // Camera punch, shake and hit stop are for a local human's own car only.
            if (mine && ChaseCamera != null && Session.Participants[LocalParticipant].Controller == ControllerType.LocalHuman)
            {
                bool ripped = item.Kind == HordeEventKind.ThrownOff;
                // A thrown-off walker punches with BounceBack. Any other kill punches with
                // GrabberDrag plus 0.01 per chain link, capped at 12 links.
                ChaseCamera.Punch(actor.transform.forward, ripped ? BounceBack : GrabberDrag + 0.010f * Mathf.Min(chain, 12));
                ChaseCamera.Shake(ripped ? 0.25f : 0.06f);
                // Hit stop is held to at most once per 0.25 s of unscaled time, so a dense run of
                // kills doesn't stall the frame.
                if (Time.unscaledTime - lastHordeFreeze > 0.25f)
                {
                    lastHordeFreeze = Time.unscaledTime;
                    Feedback?.HitStop(0.014f);
                }
                if (milestone)
                {
                    Feedback?.SlowMotion(ScrumAtEdge, 0.45f);
                }
            }

            // Rises with the chain from 0 at chain 1 to 1 at chain 21; for example, chain 11 gives
            // 0.5.
            float sliver = Mathf.Clamp01((chain - 1) / 20f);
            var carVelocity = actor != null ? Going(actor) : Vector3.zero;
            var away = FlungFrom(at, actor != null ? actor.Motor.Body.position : at, out bool knocked);
            if (knocked)
            {
                // A car knocking a pedestrian down still flings it.
                var from = at - away;
                from.y = 0f;
                // The fling becomes 12 units per second horizontally along the direction derived
                // from FlungFrom's away vector. Forward is used when that direction is too short
                // to normalize.
                carVelocity = (from.sqrMagnitude > 0.0001f ? from.normalized : Vector3.forward) * 12f;
            }
            if (item.Of != WalkerKind.Behemoth)
            {
                hordeView.Burst(at, sliver, carVelocity, 22);
                hordeView.Fall(at, item.Of, item.Walker, carVelocity, away, sliver);
            }

            // A behemoth gets no burst or fall; BossDown takes over instead.
            if (item.Of == WalkerKind.Behemoth)
            {
                BossDown(actor, at, mine);
            }

            // Pitch rises 0.03 per chain link up to 25 links, so it tops out at 2.0.
            Feedback?.PlayCueAt(at, ProceduralSounds.SeekerBurst, mine ? RepairShare : BounceBack, 1.25f + 0.03f * Mathf.Min(chain, 25));
            // A plain local hit that isn't a knock-down costs 1.5% of the car's speed and gives it
            // a small upward knock.
            if (actor != null && item.Kind == HordeEventKind.Hit && !knocked && !actor.Remote)
            {
                var body = actor.Motor.Body;
                body.linearVelocity *= 0.985f;
                actor.Motor.Knock(Vector3.up * 0.25f);
            }
        }

        public void HordeScenery(VehicleActor car, Collision collision)
        {
            if (Horde == null || Horde.LatchedOn(car.ParticipantId) == 0)
            {
                return;
            }
            var contact = collision.GetContact(0);
            // Contacts whose normal is mostly vertical, such as ground or roofs, are ignored. So
            // is any impact slower than 6 along the normal, which leaves only hard side hits to
            // jolt walkers loose.
            if (Mathf.Abs(contact.normal.y) > 0.6f || Mathf.Abs(Vector3.Dot(collision.relativeVelocity, contact.normal)) < 6f)
            {
                return;
            }
            hordeEvents.Clear();
            Horde.Jolt(car.ParticipantId, hordeEvents);
            foreach (var item in hordeEvents)
            {
                HordeHappened(item);
            }
            blastFrame = -1;
        }

        /// <summary>
        /// Where a car is going, by the clock the horde ticks on.
        /// </summary>
        static Vector3 Going(VehicleActor car) => car.Remote ? car.Motor.PrePhysicsVelocity : car.Motor.Body.linearVelocity;

        /// <summary>
        /// Both cars are jolted into one event list, so the events from both are handled together.
        /// Closing speeds under 6 do nothing.
        /// </summary>
        public void HordeCrash(VehicleActor a, VehicleActor b, float closingSpeed)
        {
            if (Horde == null || closingSpeed < 6f)
            {
                return;
            }
            hordeEvents.Clear();
            Horde.Jolt(a.ParticipantId, hordeEvents);
            Horde.Jolt(b.ParticipantId, hordeEvents);
            foreach (var item in hordeEvents)
            {
                HordeHappened(item);
            }
            blastFrame = -1;
        }

        /// <summary>
        /// A hunting kill: points onto the car, and, for a mirror, the report of it.
        /// </summary>
        void Counted(VehicleActor car, HordeEventKind kind, WalkerKind of, int points)
        {
            // Zero points are not added, but a mirror still reports the event so the host can rule
            // on it.
            if (points > 0)
            {
                Session.AddPoints(car.ParticipantId, points);
            }
            if (Session.IsMirror)
            {
                HuntReport?.Invoke(car, kind, of, Session.Elapsed);
            }
        }

        void ChainBroken(VehicleActor car, HordeEventKind kind, WalkerKind of)
        {
            // Only a local car's chain is broken here, because a remote chain belongs to the host.
            if (Hunting == null || car.Remote)
            {
                return;
            }
            Hunting.Break(car.ParticipantId);
            Counted(car, kind, of, 0);
        }

        // -- The host/remote contract -----------------------------------------------------------------------------------------------

        /// <summary>
        /// Seed the hunt from a restored tally, keeping the local participant's own score when asked.
        /// </summary>
        public void MirrorHunt(double[] tally, bool keepOwn) => Hunting?.Restore(tally, keepOwn ? LocalParticipant : -1);

        /// <summary>
        /// The host's verdict on one remote kill or decline. Out of play, or a report about a body that is not remote, is not written down.
        /// </summary>
        public bool HuntReported(int id, HordeEventKind kind, WalkerKind of, double time)
        {
            // Reports are rejected for a bad id, a body that isn't remote, or a walker kind
            // outside the enum, as well as when out of play.
            if (Hunting == null || !Session.InPlay || id < 0 || id >= vehicles.Count || !vehicles[id].Remote || !Enum.IsDefined(typeof(WalkerKind), of))
            {
                return false;
            }

            switch (kind)
            {
                case HordeEventKind.Hit:
                    // A hit claimed by a car moving under 2 units per second is declined.
                    if (vehicles[id].Motor.PrePhysicsVelocity.magnitude < 2f)
                    {
                        return false;
                    }
                    Session.AddPoints(id, Hunting.Kill(id, of, time, false).Points);
                    return true;
                case HordeEventKind.ThrownOff:
                    Session.AddPoints(id, Hunting.Kill(id, of, time, true).Points);
                    return true;
                case HordeEventKind.Wounded:
                    Session.AddPoints(id, Hunting.Wound(id, time).Points);
                    return true;
                // These kinds score nothing and only break the car's chain, yet they count as
                // recorded.
                case HordeEventKind.Bumped:
                case HordeEventKind.Blasted:
                case HordeEventKind.Stomped:
                    Hunting.Break(id);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Where a car should steer to shake the most off it: the boss when it is near, or else the densest cluster of walkers near it.
        /// </summary>
        public Vector3 HordeGoal(VehicleActor bot)
        {
            int id = bot.ParticipantId;
            // Goals are cached per car until their expiry time, so the search below runs at most
            // once per interval.
            if (hordeGoals.TryGetValue(id, out var cached) && Time.time < cached.Time)
            {
                return cached.At;
            }

            var body = bot.Motor.Body.position;
            var walkers = Horde.Walkers;
            int boss = Horde.Boss;
            // A boss within 250 units wins outright and is cached for RepairShare seconds.
            if (boss >= 0 && Sq(walkers[boss].X - body.x, walkers[boss].Z - body.z) < 250f * 250f)
            {
                var point = new Vector3(walkers[boss].X, walkers[boss].Height, walkers[boss].Z);
                hordeGoals[id] = (point, Time.time + RepairShare);
                return point;
            }

            int best = -1;
            float bestScore = 0f;
            for (int tries = 0; tries < 48; tries++)
            {
                // Instead of scanning every walker, 48 candidates are sampled at indices stepped
                // by 61 from an id-dependent start. The start shifts seven times a second, so cars
                // and moments probe different walkers.
                int i = (id * 97 + tries * 61 + (int)(Time.time * 7f)) % walkers.Length;
                if (!walkers[i].Alive || walkers[i].State == WalkerState.Latched)
                {
                    continue;
                }
                int around = 0;
                // Density is estimated from every third walker within 15 units, which keeps the
                // count cheap while still ranking clusters.
                for (int k = 0; k < walkers.Length; k += 3)
                {
                    if (walkers[k].Alive && Sq(walkers[k].X - walkers[i].X, walkers[k].Z - walkers[i].Z) < 15f * 15f)
                    {
                        around++;
                    }
                }
                // Nearby crowds are favoured over distant ones: 12 walkers 80 away score 12/120 =
                // 0.1, against 3 walkers 10 away at 3/50 = 0.06.
                float score = around / (Mathf.Sqrt(Sq(walkers[i].X - body.x, walkers[i].Z - body.z)) + 40f);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            // With no usable candidate, the goal is 30 units ahead of the car. Either way it is
            // cached for 1.5 s.
            var goal = best >= 0 ? new Vector3(walkers[best].X, walkers[best].Height, walkers[best].Z) : body + bot.transform.forward * 30f;
            hordeGoals[id] = (goal, Time.time + 1.5f);
            return goal;
        }

        static float Sq(float x, float z) => x * x + z * z;

        /// <summary>
        /// The hunt's HUD line for the local car, rebuilt only when what it shows has changed.
        /// </summary>
        public string HordeLine()
        {
            if (Hunting == null)
            {
                return null;
            }
            int me = LocalParticipant;
            int chain = Hunting.ChainOf(me, Session.Elapsed);
            // Time left is counted in half-second ticks, so the line changes at most twice a
            // second; for example, 2.3 s left gives ceil(4.6) = 5, shown as 2.5 S. Loc.Version
            // forces a rebuild when the language changes.
            var key = (chain, Mathf.CeilToInt((float)Hunting.ChainLeft(me, Session.Elapsed) * 2f), Hunting.KillsOf(me), Horde != null ? Horde.LatchedOn(me) : 0, Loc.Version);
            if (key.Item1 == hordeLineKey.Item1 && key.Item2 == hordeLineKey.Item2 && key.Item3 == hordeLineKey.Item3 && key.Item4 == hordeLineKey.Item4 && key.Item5 == hordeLineKey.Item5)
            {
                return hordeLine;
            }
            hordeLineKey = key;
            string latched = key.Item4 > 0 ? " · " + Loc.F("{0} ON YOU: SHAKE THEM OFF", new object[] { key.Item4 }) : "";
            // A chain longer than 1 shows chain, multiplier and time left. Otherwise the line
            // shows the kill count, with any latch warning appended in both cases.
            return hordeLine = (chain > 1
                ? Loc.F("CHAIN {0} · x{1} · {2:0.0} S", new object[] { chain, HordeTally.MultiplierFor(chain), key.Item2 / 2f })
                : Loc.F("RUN THEM DOWN · {0} DOWN", new object[] { key.Item3 })) + latched;
        }
    }
}
