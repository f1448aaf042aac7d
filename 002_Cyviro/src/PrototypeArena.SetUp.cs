/*
 * Builds a whole match arena as an iterator that the caller advances, handing back a progress
 * label at each heavy stage. It first picks the road graph and its objective, drop and spawn node
 * lists from one of four sources: an arena passed in by the search, a scene-referenced arena file,
 * the island's own map, or a test grid. It then checks that graph, measures the road footprint,
 * seats the participants and creates the match session. Next it raises the world, dresses the
 * streets, spawns the vehicles, and attaches the camera, weather, HUD and per-vehicle components.
 * A shared `standing` list carries every placed foot point forward, so each later placement stage
 * avoids what earlier stages put down. The order of stages therefore matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        // The whole set-up as a routine resumed a frame at a time rather than one blocking stretch.
        // `custom` is built by the search, and its world laid out around it, when that search rather
        // than the scout decides the map; `null` outside a search flies whatever map the scene references.
        IEnumerator<string> SetUpSteps(
            ArenaEntry entry, ArenaData custom, int participants, NetSession.MatchSetup online, float loadStarted)
        {
            if (custom != null)
            {
                // The arena is taken as given and never parsed here. Its graph and node lists are
                // adopted directly, with no ball-match widening of the spawn list as in the file
                // branch.
                Arena = custom;
                // Levelled before the graph is read or a stretch is rolled, so every vehicle rolls
                // the levelled surface - and therefore before skid marks or the guide spot its road.
                StreetLevels.Apply(Arena);
                Graph = Arena.Graph;
                objectiveNodes = Arena.ObjectiveNodes;
                dropNodes = Arena.DropNodes;
                spawnNodes = Arena.SpawnNodes;
                // Rect's y axis holds world z here, because MinZ/MaxZ are passed where MinMaxRect
                // expects y.
                MapBounds = Rect.MinMaxRect(Arena.MinX, Arena.MinZ, Arena.MaxX, Arena.MaxZ);
                // The respawn distance the track measured, where the level says one was measured.
                if (Arena.Quality.TryGetValue("destination_min_m", out var measured) && measured > 0f)
                {
                    // Only a positive measured value replaces the distance. Unlike the file
                    // branch, this one does not look at the entry's own distance first.
                    MinDestinationDistance = measured;
                }
            }
            else if (ArenaFile != null)
            {
                // The file is parsed only while no Arena is set yet, so an Arena already present
                // is reused instead of being read again.
                if (Arena == null)
                {
                    // The reader is disposed when the enclosing block ends, after ArenaFormat.Read
                    // has consumed it.
                    using var reader = new System.IO.StringReader(ArenaFile.text);
                    Arena = ArenaFormat.Read(reader);
                }

                // Before any graph is read or stretch rolled, so every vehicle rolls the levelled surface - and
                // therefore before skid marks or the guide spot its road.
                LevelStreets();

                // Unless the match overrode it: a race lap two battleground diagonals long is a stunt, and a
                // Battles field packed at ordinary road spacing has nothing between the cars worth taking, so
                // both the scene and the search carry a respawn distance of their own.
                if (entry != null && entry.MinDestinationDistance <= 0f
                    && Arena.Quality.TryGetValue("destination_min_m", out var measured) && measured > 0f)
                {
                    // The measured value applies only when an entry exists and its own distance is
                    // zero or negative. For example, an entry distance of 0 with a measured 120
                    // gives 120. An entry distance of 80 leaves MinDestinationDistance untouched.
                    MinDestinationDistance = measured;
                }

                Graph = Arena.Graph;
                objectiveNodes = Arena.ObjectiveNodes;
                dropNodes = Arena.DropNodes;
                spawnNodes = Arena.SpawnNodes;
                MapBounds = Rect.MinMaxRect(Arena.MinX, Arena.MinZ, Arena.MaxX, Arena.MaxZ);
                TakeHeart();

                if (BallMatch(online))
                {
                    // In a ball match every graph node becomes a spawn point: indices 0 through
                    // Count-1, so a graph of 40 nodes yields spawn nodes 0..39.
                    spawnNodes = Enumerable.Range(0, Graph.Nodes.Count).ToArray();
                }
            }
            // The island's own hand-built map is tried before the test rig, which is what every
            // earlier level fell through to.  An arena the scout Accepted is a file (above) and never
            // reaches here.
            else if (!SetUpIsland(online))
            {
                // Fallback map: every node is an objective, there are no drop nodes, and the spawn
                // list holds eight node indices. The check below therefore allows at most eight
                // participants here. Bounds span 210 m on each axis, centred on the origin.
                Graph = TestArena.Grid(5, HotStayMin);
                objectiveNodes = Enumerable.Range(0, Graph.Nodes.Count).ToArray();
                dropNodes = Array.Empty<int>();
                spawnNodes = new[] { 0, 24, 4, 20, 2, 22, 10, 14 };
                MapBounds = Rect.MinMaxRect(-105f, -105f, 105f, 105f);
            }

            // Strong connectivity means every node can be reached from every other along the
            // edges' directions. A map that fails this stops set-up with an exception before
            // anything is built.
            if (!Graph.IsStronglyConnected())
            {
                throw new InvalidOperationException("Arena road graph is disconnected.");
            }

            // Each participant needs a spawn node of its own, and at least one objective must
            // exist. Eight spawn nodes with nine participants throws. The drop list is not
            // checked, so an empty one is allowed.
            if (spawnNodes.Length < participants || objectiveNodes.Length == 0)
            {
                throw new InvalidOperationException("Arena lacks spawn or objective nodes for this match.");
            }

            // The footprint starts as a zero-size rect at node 0 and grows to cover every node in
            // x and z, while lowestRoad tracks the smallest y. It is then padded by 22 m per side,
            // so nodes spanning x 0..100 end up covering -22..122.
            footprint = new Rect(NodePosition(0).x, NodePosition(0).z, 0f, 0f);
            lowestRoad = NodePosition(0).y;
            for (var i = 1; i < Graph.Nodes.Count; i++)
            {
                var p = NodePosition(i);
                footprint.xMin = Mathf.Min(footprint.xMin, p.x);
                footprint.xMax = Mathf.Max(footprint.xMax, p.x);
                footprint.yMin = Mathf.Min(footprint.yMin, p.z);
                footprint.yMax = Mathf.Max(footprint.yMax, p.z);
                lowestRoad = Mathf.Min(lowestRoad, p.y);
            }
            // 22 m comfortably covers the widest segment's shoulder, which keeps both ends of a
            // segment under the mesh as well as its span - so a hill pushing toward the camera
            // meets road where the window between segments was
            footprint = Rect.MinMaxRect(footprint.xMin - 22f, footprint.yMin - 22f, footprint.xMax + 22f, footprint.yMax + 22f);

            // Seeding from Settings.Seed makes the same seed produce the same sequence of draws.
            random = new Random(Settings.Seed);
            // Clamping keeps the local seat inside the roster: 5 with four participants becomes 3,
            // and -1 becomes 0.
            LocalParticipant = Mathf.Clamp(LocalParticipant, 0, participants - 1);

            var roster = new List<Participant>();
            // True only in an online match whose running copy is the server's. In that case the
            // local seat is treated like any other seat below.
            var serverCopy = online != null && NetSession.IsServerCopy;
            for (var id = 0; id < participants; id++)
            {
                // A seat is human only when it is the local seat and all of these hold: this is
                // not the server's copy, bots were not forced, no benchmark is running, no
                // recording is being made and a joiner was not told to let a bot drive (-netbot).
                // Every other seat starts as a bot.
                var controller = id == LocalParticipant && !serverCopy && !Settings.AllBots
                    && PrototypeBenchmark.Seconds <= 0f && PrototypeRecorder.Folder == null
                    && !(online != null && NetSession.IsJoiner && NetSession.Current.DrivesWithBot)
                        ? ControllerType.LocalHuman
                        : ControllerType.Bot;
                // Only online matches reach here, for seats other than the local one, or for every
                // seat on the server's copy.
                if (online != null && (id != LocalParticipant || serverCopy))
                {
                    // A host's copy knows exactly which seats its invitees hold; a joiner knows its own
                    // seat and simply never advances a bot that is not there.
                    var occupied = NetSession.IsJoiner || (id < online.People.Length && online.People[id]);
                    // Example on a host with People = {true, false, true}, four seats and local
                    // seat 0: seat 1 stays a bot, seat 2 becomes remote, and seat 3 stays a bot
                    // because it lies beyond People. On the server's copy, seat 0 would also turn
                    // remote.
                    if (occupied)
                    {
                        controller = ControllerType.RemoteHuman;
                    }
                }
                // The second argument alternates 0 and 1 by seat parity: seats 0, 2, 4 get 0 and
                // seats 1, 3, 5 get 1.
                roster.Add(new Participant(id, id % 2, controller));
            }

            if (Cruising)
            {
                // Cruising ignores the online and override settings. It passes free-for-all, a
                // count of 1 and a length of 86400 seconds (24 hours), while the roster still
                // holds every seat.
                Session = new MatchSession(Settings.CreateRules(GameMode.FreeForAll, 1, 86400f, 0f),
                    roster);
            }
            else
            {
                // Online settings take precedence. Each local override is used only where the
                // online setup is absent or supplies no value.
                Session = new MatchSession(Settings.CreateRules(online?.Mode ?? ModeOverride, participants,
                        online?.MatchSeconds ?? MatchSecondsOverride, null, DeliveryCarryOverride,
                        LiveFlagOverride),
                    roster);
            }
            if (NetSession.IsJoiner && online != null)
            {
                // The host's Participant.Id is its own seat, which frequently belongs to somebody else
                // here - so the picture is held by the seat command packets advance.
                Session.BecomeMirror();
            }
            // These mode preparations run for every match, before any yield. They are complete by
            // the time the first resumption builds the world and spawns vehicles.
            SetUpWreck();
            SetUpRace();
            SetUpHorde();
            SetUpBall();
            PrepareCruise();

            // Gate and heroes are taken from the arena before the world is raised. They are stood
            // up only after the streets are dressed, further down.
            var gate = ArenaWorld.TakeGate(Arena);
            var heroes = ArenaWorld.TakeHeroes(Arena);

            // Raise the island's buildings around the graph just generated - see ArenaWorld.
            yield return "raising the buildings";
            // The first resumption after the label starts here: the buildings, garage and skid
            // marks go down before pickups or vehicles exist.
            BuildWorld();
            BuildGarage();
            BuildSkidMarks();

            // Pickups are created only in non-cruising matches whose rules are neither races,
            // hunts nor balls.
            if (!Cruising && !Session.Rules.Races
                && !Session.Rules.Hunts && !Session.Rules.Balls)
            {
                CreatePickups();
            }
            PrepareInitialFlag();

            foreach (var participant in roster)
            {
                // Vehicles spawn after the world is built, one per roster entry in seat order.
                SpawnVehicle(participant);
            }
            DressBall();
            BuildHorde();

            var cameraObject = new GameObject("Chase Camera",
                typeof(Camera), typeof(AudioListener), typeof(MixLimiter), typeof(ChaseCamera));
            cameraObject.transform.SetParent(transform);
            cameraObject.tag = "MainCamera";
            // The far clip distance drops to 400 whenever no Arena is set, and is 2500 otherwise.
            cameraObject.GetComponent<Camera>().farClipPlane = Arena == null ? 400f : 2500f;
            // A real lens rather than Unity's 60
            cameraObject.GetComponent<Camera>().fieldOfView = 65f;
            view = cameraObject.GetComponent<Camera>();
            ApplyLook(view);
            // A road mirror needs both an Arena and a look that defines RoadMirror.
            if (Arena != null && Look != null && Look.RoadMirror != null)
            {
                AddRoadMirror();
            }
            if (Look != null && !Unseen && Sea.In(Arena))
            {
                Water = new GameObject("Sea").AddComponent<Sea>();
                Water.transform.SetParent(transform);
                Water.Build(this, Arena, Look);
            }
            // Breakables is added early when lights or trees will be placed. The dressed branch
            // below adds it if it is still missing, so every dressed build ends up with one.
            if (Dressed && (Look.StreetLight != null || (Look.Trees != null && Look.Trees.Length > 0)))
            {
                Breakables = gameObject.AddComponent<Breakables>();
            }

            yield return "painting the ground";
            // Stays null unless the Grounds layer actually paints. It is passed to the tree and
            // ground spot searches either way.
            GroundCover cover = null;
            if (Dressed && Look.Terrain != null && GraphicsLayers.On(GraphicsLayers.Layer.Grounds))
            {
                Grounds = new GameObject("Grounds").AddComponent<Grounds>();
                Grounds.transform.SetParent(transform);
                cover = Grounds.Paint(Arena, Look.SidewalkWidth);
            }
            // Collects the foot point of everything placed so far. The clutter filter, the signal,
            // renovation, furniture and city-prop searches, and the ground search all receive it,
            // so each one works around everything placed before it.
            var standing = new List<Vector3>();
            var districtSpots = Dressed && GraphicsLayers.On(GraphicsLayers.Layer.MapPoints);
            // Tram rails need district spots, street looks, at least one rail, a road mesh and a
            // loadable TramRail shader. If the shader fails to load, the rails are skipped without
            // error.
            if (districtSpots && Look.Streets != null && Arena.Rails.Count > 0 && roadMesh != null)
            {
                var railShader = Resources.Load<Shader>("Shaders/TramRail");
                if (railShader != null)
                {
                    TramRails = new GameObject("Tram rails").AddComponent<TramRails>();
                    TramRails.transform.SetParent(transform);
                    TramRails.Build(Arena, roadMesh, new Material(railShader) { name = "Tram rails" });
                }
            }
            if (Dressed && Look.StreetLight != null)
            {
                StreetLights = new GameObject("Street lights").AddComponent<StreetLights>();
                StreetLights.transform.SetParent(transform);
                var spots = ArenaWorld.StreetLightSpots(Arena, Look.StreetLightSpacing,
                    Look.SidewalkWidth > 0f ? 0.6f : 0.8f, districtSpots);
                // Light spots whose foot lands on road are dropped before their feet are added to
                // `standing`.
                spots.RemoveAll(spot => OnRoad(spot.foot));
                standing.AddRange(spots.Select(spot => spot.foot));
                StreetLights.Build(this, Look, spots, cameraObject.transform, roadTops);
            }
            if (Dressed && Look.Trees != null && Look.Trees.Length > 0)
            {
                Trees = new GameObject("Trees").AddComponent<Trees>();
                Trees.transform.SetParent(transform);
                var spots = ArenaWorld.TreeSpots(Arena, Look.StreetTreeSpacing, Look.SidewalkWidth,
                     Look.OpenGroundTrees, cover, districtSpots);
                // Trees are filtered against asphalt with OnAsphalt, where lights and clutter use
                // OnRoad.
                spots.RemoveAll(spot => OnAsphalt(spot.At));
                standing.AddRange(spots.Select(spot => spot.At));
                Trees.Build(this, Look, spots);
            }
            if (Dressed)
            {
                yield return "dressing the streets";
                if (Breakables == null)
                {
                    Breakables = gameObject.AddComponent<Breakables>();
                }
                Clutter = new GameObject("Roadside clutter").AddComponent<RoadsideClutter>();
                Clutter.transform.SetParent(transform);
                var spots = ArenaWorld.RoadsideClutterSpots(Arena, 36f, Look.SidewalkWidth);
                // A clutter spot is also dropped within 1.5 m of anything standing. The squared
                // comparison avoids a square root: a spot 1.2 m from a lamp gives 1.44 < 2.25 and
                // is removed.
                spots.RemoveAll(spot => OnRoad(spot.At)
                    || standing.Any(foot => (foot - spot.At).sqrMagnitude < 1.5f * 1.5f));
                standing.AddRange(spots.Select(spot => spot.At));
                Clutter.Build(this, Look, spots);
                var dressFacades = GraphicsLayers.On(GraphicsLayers.Layer.Facades)
                    && Look.Buildings != null && !Look.DecoCrowns;
                // Door stairs are computed here only when facades are dressed, so their footprints
                // can reserve ground ahead of signals and furniture. They are built later, with
                // the facade pieces.
                var stairDoors = dressFacades
                    ? ArenaWorld.StairSpots(Arena, Look.SidewalkWidth, ArenaWorld.CityOf(Arena),
                        ArenaWorld.FacadeStyle.From(Look.Buildings))
                    : new List<ArenaWorld.CityProp>();
                foreach (var spot in stairDoors)
                {
                    standing.AddRange(ArenaWorld.StairFootprint(spot));
                }
                BuildSignals(standing);
                if (Look.Furniture != null && Look.Furniture.Length > 0)
                {
                    Furniture = new GameObject("Street furniture").AddComponent<StreetFurniture>();
                    Furniture.transform.SetParent(transform);
                    var renovation = ArenaWorld.RenovationSpots(Arena, Look.SidewalkWidth, standing);
                    foreach (var site in renovation)
                    {
                        // Only scaffold sites reserve extra ground. Every other renovation piece
                        // keeps just whatever RenovationSpots already accounted for.
                        if (site.Piece != StreetFurniture.Piece.Scaffold)
                        {
                            continue;
                        }
                        // Cross(up, Outward) is the horizontal direction across the site. For
                        // Outward = +z it gives +x, so points are added at At - x*WideSightHeight,
                        // At and At + x*WideSightHeight.
                        var aside = Vector3.Cross(Vector3.up, site.Outward);
                        for (var side = -1; side <= 1; side++)
                        {
                            standing.Add(site.At + aside * (WideSightHeight * side));
                        }
                    }
                    // Null when no road mesh exists, in which case FurnitureSpots receives no
                    // model walks.
                    var modelDeclines = roadMesh == null ? null : new ArenaWorld.ModelWalks(roadMesh);
                    // Renovation sites are built together with the regular furniture spots. Those
                    // spots are chosen against `standing` as it stands after the scaffold
                    // reservations.
                    Furniture.Build(this, Look, renovation.Concat(
                        ArenaWorld.FurnitureSpots(Arena, Look.SidewalkWidth, standing,
                            Signals == null, modelDeclines)).ToList());
                }
                if (Look.Dressing != null && Look.Dressing.Length > 0 && !Unseen)
                {
                    Dressing = new GameObject("Building dressing").AddComponent<BuildingDressing>();
                    Dressing.transform.SetParent(transform);
                    var facadeStyle = dressFacades
                        ? ArenaWorld.FacadeStyle.From(Look.Buildings) : null;
                    Dressing.Build(this, Look,
                        ArenaWorld.DressingSpots(Arena, Look.SidewalkWidth, Look.DecoCrowns,
                            facadeStyle));
                }
                if (GraphicsLayers.On(GraphicsLayers.Layer.CityProps))
                {
                    if (Furniture != null)
                    {
                        // Column 3 of each placement matrix is its translation, so each placed
                        // furniture piece adds its position to `standing` before city props are
                        // chosen.
                        standing.AddRange(Furniture.Placed.Select(placed => (Vector3)placed.placement.GetColumn(3)));
                    }
                    CityProps = new GameObject("City props").AddComponent<CityProps>();
                    CityProps.transform.SetParent(transform);
                    var kind = ArenaWorld.CityOf(Arena);
                    var props = ArenaWorld.CityPropSpots(Arena, Look.SidewalkWidth, standing, kind,
                        GraphicsLayers.On(GraphicsLayers.Layer.Signals),
                        Look.LitStreetLights == 0);
                    // Only the generated city props are filtered off the road. Designed props are
                    // appended after the filter and are kept wherever they sit.
                    props.RemoveAll(spot => OnRoad(spot.Position));
                    props.AddRange(ArenaWorld.DesignedPropSpots(Arena));
                    CityProps.Build(this, Look, props,
                        ArenaWorld.RoofPropSpots(Arena, kind, Look.DecoCrowns), true);
                }
                if (dressFacades)
                {
                    // Facade pieces reuse the city-prop builder with no street props. The facade
                    // spots go where roof spots go, and the final argument is true for facade
                    // pieces and false for the door stairs.
                    var stack = new GameObject("Facade pieces").AddComponent<CityProps>();
                    stack.transform.SetParent(transform);
                    stack.Build(this, Look, Array.Empty<ArenaWorld.CityProp>(),
                        ArenaWorld.FacadeSpots(Arena, Look.SidewalkWidth, ArenaWorld.CityOf(Arena),
                            ArenaWorld.FacadeStyle.From(Look.Buildings)), true);
                    var doors = new GameObject("Door stairs").AddComponent<CityProps>();
                    doors.transform.SetParent(transform);
                    doors.Build(this, Look, stairDoors, Array.Empty<ArenaWorld.CityProp>(), false);
                }

                yield return "parking the cars";
                // Parked cars and ground pieces need painted grounds. City prop positions join
                // `standing` first, so cars avoid them.
                if (Grounds != null)
                {
                    if (CityProps != null)
                    {
                        standing.AddRange(CityProps.Placed.Select(placed => (Vector3)placed.pose.GetColumn(3)));
                    }
                    // A look without traffic models passes a model count of 0.
                    var (pieces, cars) = ArenaWorld.GroundSpots(
                        Arena, cover, Look.SidewalkWidth, standing, ArenaWorld.CityOf(Arena),
                        Look.TrafficModels?.Length ?? 0, Cyviro.Traffic.Paints.Length);
                    Grounds.Build(this, Look, pieces, cars);
                }
            }
            // A gate is stood only when TakeGate returned one. Heroes are stood in every case.
            if (gate.HasValue)
            {
                ArenaWorld.StandGate(this, Look, gate.Value, transform);
            }
            ArenaWorld.StandHeroes(this, Look, heroes, transform);

            yield return "starting the engines";
            if (Dressed && !Unseen && ArenaWorld.InNewYork(Arena)
                && GraphicsLayers.On(GraphicsLayers.Layer.StreetSteam)
                && GraphicsLayers.On(GraphicsLayers.Layer.RoadDetail))
            {
                // Over the heart's block; where there isn't one, over the city's middle
                var steam = new GameObject("Street steam").AddComponent<StreetSteam>();
                steam.transform.SetParent(transform);
                // A negative node means the arena has no heart, and the steam then sits at this
                // object's position.
                var heart = PlaceHeart.Node(Arena);
                steam.Build(transform,
                    heart >= 0 ? NodePosition(heart) : transform.position, Look.LitStreetLights == 0);
            }
            if (Dressed && Look.SkyBeams > 0 && Look.LightTrail != null && !Unseen)
            {
                // New York's searchlights
                var beams = new GameObject("Sky beams").AddComponent<SkyBeams>();
                beams.transform.SetParent(transform);
                beams.Build(Arena, Look, Look.SkyBeams);
            }
            CarContacts.Streets(transform);
            if (Dressed && Look.NewsChopper && !Unseen && !Cruising)
            {
                Chopper = Cyviro.NewsChopper.Join(this, Looks);
            }
            if (Dressed && Look.AviationLight != null && !Unseen)
            {
                var aviationLights = new GameObject("Aviation lights").AddComponent<AviationLights>();
                aviationLights.transform.SetParent(transform);
                aviationLights.Build(Arena, Look.AviationLight, Look.AviationLightHeight);
            }
            if (Dressed && Look.NeonSign != null && !Unseen)
            {
                Signs = new GameObject("Neon signs").AddComponent<NeonSigns>();
                Signs.transform.SetParent(transform);
                Signs.Build(Arena, Look, cameraObject.transform);
            }
            BuildCables();
            // Ambient traffic appears only with traffic cars requested, a full build stage, no
            // Throwdown and no ball.
            if (TrafficCars > 0 && Stage == ArenaWorld.BuildStage.Everything
                && !Throwdown && Ball == null)
            {
                Traffic = new GameObject("Traffic").AddComponent<Traffic>();
                Traffic.transform.SetParent(transform);
                // The initial count uses TrafficCount(3). The limit is set just after to
                // TrafficCount(TrafficLevel). Traffic's seed is derived from Settings.Seed (seed 1
                // gives 7922), so it draws independently of `random`.
                var ambientCars = TrafficCount(3);
                Traffic.Initialize(this, roadTops, Cyviro.Traffic.Models(Look),
                    ambientCars,
                    cameraObject.GetComponent<Camera>(),
                    Settings.Seed * 7919 + 3,
                    TrafficOn && RaceTraffic);
                Traffic.SetLimit(TrafficCount(TrafficLevel));
            }
            // The rain light comes from the current look if it has one. Otherwise it comes from
            // the first other look that does, else it is null.
            var settingsWeatherLight = Look == null ? null
                : Look.Rain != null ? Look.Rain
                    : Looks != null ? Array.Find(Looks, other => other != null && other.Rain != null)?.Rain
                    : null;
            if (Look != null && settingsWeatherLight != null && Look.RainDrops > 0 && !Unseen)
            {
                Rain = new GameObject("Rain").AddComponent<Rain>();
                Rain.transform.SetParent(transform);
                Rain.Build(Look, cameraObject.transform, settingsWeatherLight);
                Weather = new GameObject("Weather").AddComponent<Weather>();
                Weather.transform.SetParent(transform);
                // A player launch seeds weather from the tick count, so it differs from run to
                // run. Otherwise it is derived from Settings.Seed and repeats for the same seed.
                Weather.Build(this, GetComponentInChildren<Light>(), cameraObject.transform,
                    PlayerLaunch ? Environment.TickCount : Settings.Seed * 7907 + 11, WeatherMode);
            }
            else
            {
                // These are shader globals, so without rain they are zeroed explicitly rather than
                // left at whatever value was last set.
                Shader.SetGlobalFloat("_RainFalling", 0f);
                Shader.SetGlobalFloat("_Storm", 0f);
                Shader.SetGlobalFloat("_Haze", 0f);
                SetLensDrops(0f);
            }

            ChaseCamera = cameraObject.GetComponent<ChaseCamera>();
            ChaseCamera.Arena = this;
            // `vehicles` is indexed by participant id here. The camera starts 8 m above and 12 m
            // along world -z from the local car, whichever way that car faces.
            ChaseCamera.Target = vehicles[LocalParticipant].transform;
            cameraObject.transform.position = vehicles[LocalParticipant].transform.position + new Vector3(0f, 8f, -12f);

            var hud = gameObject.AddComponent<PrototypeHud>();
            Hud = hud;
            Feedback = gameObject.AddComponent<MatchFeedback>();
            if (!Unseen)
            {
                Celebrations = gameObject.AddComponent<Celebrations>();
            }
            Ghost = gameObject.AddComponent<VehicleGhost>();
            Ghost.Initialize(this);
            MakeUnseen();
            Heat = gameObject.AddComponent<CarrierHeat>();
            Heat.Initialize(this);
            if (!Unseen)
            {
                Music = gameObject.AddComponent<MusicDirector>();
                Ambience = gameObject.AddComponent<CityAmbience>();
            }
            if (Chopper != null)
            {
                News = NewsRadio.Join(this, Chopper);
            }
            // Pad rumble is added only when the local seat ended up human-controlled.
            if (Session.Participants[LocalParticipant].Controller == ControllerType.LocalHuman)
            {
                gameObject.AddComponent<PadRumble>();
            }
            if (Updater.Possible)
            {
                Updates = Updater.Shared;
            }
            gameObject.AddComponent<PowerUpEffects>();
            if (powerUpDefinitions != null)
            {
                Throws = gameObject.AddComponent<PowerUpThrows>();
            }
            var guideMesh = ChevronMarks ? PrototypeMeshes.ChevronMark() : PrototypeMeshes.Chevron();
            // The guide mesh is recorded in ownedResources alongside the arena's other owned
            // resources.
            ownedResources.Add(guideMesh);
            var guide = new GameObject("Route guide").AddComponent<RouteGuide>();
            guide.transform.SetParent(transform);
            guide.Initialize(this, hud, guideMesh);
            gameObject.AddComponent<DamageEffects>();
            foreach (var vehicle in vehicles)
            {
                vehicle.gameObject.AddComponent<CarThrusters>().Initialize(this);
                var human = vehicle.ParticipantId == LocalParticipant;
                // Vehicles with an external motor get only styling and sparks. Every other vehicle
                // gets presentation, styling and damage, plus a contact shadow where the look
                // allows one.
                if (vehicle.Motor.External)
                {
                    VehicleStyling.Apply(vehicle, this, human);
                    vehicle.gameObject.AddComponent<RoadSparks>().Initialize(this);
                }
                else
                {
                    // Presentation is initialized before styling and damage, because
                    // CarDamage.Initialize receives it.
                    var presentation = vehicle.gameObject.AddComponent<VehiclePresentation>();
                    presentation.Initialize(this, human);
                    VehicleStyling.Apply(vehicle, this, human);
                    vehicle.Damage = vehicle.gameObject.AddComponent<CarDamage>();
                    vehicle.Damage.Initialize(this, presentation);
                    if (ContactShadows.For(Look))
                    {
                        // The shadow sits half the body height below the vehicle's origin.
                        ContactShadows.Attach(vehicle.transform, -vehicle.Motor.Tuning.BodySize.y / 2f,
                            new Vector2(1.45f, 2.6f), Look.ContactShadow);
                    }
                }
            }
            if (Wrecking != null)
            {
                WreckEffects.For(this);
            }
            if (PrototypeBenchmark.Seconds > 0f)
            {
                // Load time runs from loadStarted, so it includes every frame this routine spent
                // suspended at its yields.
                gameObject.AddComponent<PrototypeBenchmark>().LoadSeconds
                    = Time.realtimeSinceStartup - loadStarted;
            }
            if (PrototypeRecorder.Folder != null)
            {
                gameObject.AddComponent<PrototypeRecorder>();
            }
            if (NetSpike.Active)
            {
                gameObject.AddComponent<NetSpike>();
            }
            if (online != null)
            {
                gameObject.AddComponent<NetMatch>();
            }
            if (MatchLog.Wanted(this))
            {
                gameObject.AddComponent<MatchLog>();
            }

            // The countdown runs after the build, which can take a second or two on a mobile browser -
            // anchoring it to the session's start time would spend most of it already elapsed.
            FinishCruise();
            FinishBall();
            // A round starts here only while the session is in countdown and RoundDue agrees.
            if (Session.Phase == MatchPhase.Countdown && RoundDue())
            {
                StartRound();
            }
        }
    }
}
