/*
 * Holds the arena's world-dressing components, its launch-option switches and its road-model
 * queries, and spawns each participant's car, along with several per-frame match behaviours.
 * LevelStreets builds the road network and mesh unless "-oldroads" is given or modelling has
 * failed. OnRoad, OnAsphalt and SurfaceAt then read that mesh, and OnAsphalt rasterises its
 * asphalt triangles into a one-unit grid on first use. SpawnVehicle takes its tuning from
 * TuningFor and ClassOf and its colour from ColorOf, then settles a start pose and either adopts a
 * kart from LocalCarMaker or builds a box car from primitives. The remaining methods drive melt
 * warnings, spectating, the carrier's wake, bot steering and the island objective text.
 */
using System;
using System.Collections;
using Cyviro.Core;
using UnityEngine;
using Cyviro.Net;
using Cyviro.World;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        public Trees Trees { get; private set; }

        public RoadsideClutter Clutter { get; private set; }

        public StreetFurniture Furniture { get; private set; }

        public BuildingDressing Dressing { get; private set; }

        public CityProps CityProps { get; private set; }

        public Sea Water { get; private set; }

        /// <summary>
        /// Runs before the first scene loads, so StreetProfile.FromMap already reflects
        /// "-maplevels" when scene objects start levelling streets.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LevelsFromMap()
        {
            StreetProfile.FromMap = MapLevels;
        }

        public Grounds Grounds { get; private set; }

        public TramRails TramRails { get; private set; }

        /// <summary>
        /// Dressing steps such as BuildCables bail out unless there is an arena, a look and the
        /// full build stage.
        /// </summary>
        bool Dressed => Arena != null && Look != null && Stage == ArenaWorld.BuildStage.Everything;

        public StreetCables Cables { get; private set; }

        void BuildCables()
        {
            // Cables are skipped on partial builds, when the cables graphics layer is off, and on
            // a screenless server.
            if (!Dressed || !GraphicsLayers.On(GraphicsLayers.Layer.Cables) || Unseen) return;
            Cables = new GameObject("Street cables").AddComponent<StreetCables>();
            Cables.transform.SetParent(transform);
            // Every wire shares one material, and the bulbs get a glow material.
            Cables.Build(Arena, Look, SharedMaterial(StreetCables.WireColour), GlowMaterial(StreetCables.BulbColour, 2.6f));
        }

        public Breakables Breakables { get; private set; }

        /// <summary>How much of the world to build, by -stage (default everything).</summary>
        public static ArenaWorld.BuildStage Stage
        {
            get
            {
                // Read afresh on each access. "-stage roads" is tested before "-stage ground", and
                // any other value, or none, builds everything.
                var o = LaunchOptions.Current;
                if (o.Says("-stage", "roads")) return ArenaWorld.BuildStage.Roads;
                if (o.Says("-stage", "ground")) return ArenaWorld.BuildStage.Ground;
                return ArenaWorld.BuildStage.Everything;
            }
        }

        /// <summary>-maplevels takes the street levels from the map.</summary>
        public static bool MapLevels => LaunchOptions.Current.Has("-maplevels");

        /// <summary>-oldroads keeps the flat strips instead of the road model.</summary>
        public static bool RoadModel => !LaunchOptions.Current.Has("-oldroads");

        /// <summary>On the laid model's asphalt.</summary>
        internal bool OnRoad(Vector3 at)
        {
            // Without a laid road model nothing counts as road.
            if (roadMesh == null) return false;
            // The walkways of the model that is actually laid, kept with it.
            if (modelWalksOf != roadMesh) (modelWalks, modelWalksOf) = (new ArenaWorld.ModelWalks(roadMesh), roadMesh);
            return modelWalks.OnAsphalt(at.x, at.z);
        }

        /// <summary>
        /// Rasterises every asphalt triangle of the road mesh into a row-major bit grid of one-unit
        /// cells, anchored at Arena.MinX/MinZ. OnAsphalt reads that grid with a one-cell margin.
        /// </summary>
        void MarkAsphalt()
        {
            void Mark(float x, float z)
            {
                // Maps a world point to its cell by flooring its offset from the arena's minimum
                // corner, and silently drops points outside the grid. With MinX = -10, x = -9.3
                // gives u = 0.
                int u = Mathf.FloorToInt(x - Arena.MinX), v = Mathf.FloorToInt(z - Arena.MinZ);
                if (u >= 0 && v >= 0 && u < asphaltColumns && v < asphaltRows) asphalt[v * asphaltColumns + u] = true;
            }

            // Ceiling plus one cell keeps the far edge inside the grid. A width of 20.5 gives
            // ceil(20.5) + 1 = 22 columns, indexes 0 to 21.
            asphaltColumns = Mathf.CeilToInt(Arena.MaxX - Arena.MinX) + 1;
            asphaltRows = Mathf.CeilToInt(Arena.MaxZ - Arena.MinZ) + 1;
            asphalt = new BitArray(asphaltColumns * asphaltRows);
            foreach (RoadMesh.ChunkMesh chunk in roadMesh.Chunks)
            {
                RoadMesh.Piece piece = chunk.Asphalt;
                // The t + 2 guard ignores a trailing incomplete triple of indexes.
                for (int t = 0; t + 2 < piece.Triangles.Count; t += 3)
                {
                    Point3 a = piece.Vertices[piece.Triangles[t]];
                    Point3 b = piece.Vertices[piece.Triangles[t + 1]];
                    Point3 c = piece.Vertices[piece.Triangles[t + 2]];
                    // The corners first: a sliver can lie between cells.
                    Mark(a.X, a.Z); Mark(b.X, b.Z); Mark(c.X, c.Z);
                    // Then every cell whose centre lies under it.
                    float area = (b.X - a.X) * (c.Z - a.Z) - (c.X - a.X) * (b.Z - a.Z);
                    // Degenerate triangles keep only their marked corners, since dividing by a
                    // near-zero area would blow up the weights.
                    if (Mathf.Abs(area) < 1e-6f) continue;
                    // The bounding box is in cell indexes and may reach past the grid; Mark clips
                    // it.
                    int minX = Mathf.FloorToInt(Mathf.Min(a.X, Mathf.Min(b.X, c.X)) - Arena.MinX);
                    int maxX = Mathf.FloorToInt(Mathf.Max(a.X, Mathf.Max(b.X, c.X)) - Arena.MinX);
                    int minZ = Mathf.FloorToInt(Mathf.Min(a.Z, Mathf.Min(b.Z, c.Z)) - Arena.MinZ);
                    int maxZ = Mathf.FloorToInt(Mathf.Max(a.Z, Mathf.Max(b.Z, c.Z)) - Arena.MinZ);
                    for (int x = minX; x <= maxX; x++)
                    {
                        for (int z = minZ; z <= maxZ; z++)
                        {
                            // Tests each cell at its centre, half a unit in from its corner.
                            float px = Arena.MinX + x + 0.5f, pz = Arena.MinZ + z + 0.5f;
                            // wa and wb are the barycentric weights of a and b, and c's weight is
                            // 1 - wa - wb, so the test below accepts points inside or on the
                            // edges. For a=(0,0), b=(2,0), c=(0,2), area is 4, and the centre
                            // (0.5,0.5) gives wa = 0.5 and wb = 0.25, so that cell is marked.
                            float wa = ((b.X - px) * (c.Z - pz) - (c.X - px) * (b.Z - pz)) / area;
                            float wb = ((c.X - px) * (a.Z - pz) - (a.X - px) * (c.Z - pz)) / area;
                            if (wa >= 0 && wb >= 0 && wa + wb <= 1) Mark(px, pz);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With no road model every point reads as asphalt.
        /// </summary>
        public Cyviro.World.RoadSurface SurfaceAt(Vector3 at) =>
            roadMesh != null ? roadMesh.SurfaceAt(at.x, at.y, at.z) : RoadSurface.Asphalt;

        void LevelStreets()
        {
            // Without the model, the street levels get no level source from a mesh.
            if (!RoadModel || modelFailed)
            {
                StreetLevels.Apply(Arena, null);
                return;
            }
            // Once the mesh exists, repeat calls change nothing.
            if (roadMesh != null) return; // the model already carries every grade
            // Alignment runs before the mesh is built, and the mesh's LevelOn then supplies the
            // street levels. The third argument to BuildChosen is true only at the full build
            // stage.
            RoadAlignment.Apply(Arena);
            (network, roadMesh) = RoadMesh.BuildChosen(Arena, null, Stage == ArenaWorld.BuildStage.Everything);
            StreetLevels.Apply(Arena, roadMesh.LevelOn);
            ArenaWorld.LayModelLines(roadMesh);
        }

        /// <summary>
        /// Coarser than OnRoad: the grid is built on the first call, and a point counts when its
        /// own cell or any of its eight neighbours is marked, so it gives about one cell of slack.
        /// </summary>
        internal bool OnAsphalt(Vector3 at)
        {
            if (roadMesh == null || Arena == null) return false;
            if (asphalt == null) MarkAsphalt();
            int u = Mathf.FloorToInt(at.x - Arena.MinX), v = Mathf.FloorToInt(at.z - Arena.MinZ);
            for (int du = -1; du <= 1; du++)
            for (int dv = -1; dv <= 1; dv++)
            {
                int x = u + du, z = v + dv;
                if (x >= 0 && z >= 0 && x < asphaltColumns && z < asphaltRows && asphalt[z * asphaltColumns + x]) return true;
            }
            return false;
        }

        /// <summary>The class a participant's car drives, or null for the arena's own single set.</summary>
        public VehicleArchetype? ClassOf(int participantId)
        {
            // A networked match setup takes precedence. A class byte of 0 means no class (null),
            // and any other value n means archetype n - 1, so 2 gives archetype 1. Ids outside the
            // loadouts fall through to the override.
            var match = NetSession.Setup;
            if (match != null && participantId >= 0 && participantId < match.Loadouts.Length)
            {
                byte shared = match.Loadouts[participantId].Class;
                return shared > 0 ? (VehicleArchetype)(shared - 1) : (VehicleArchetype?)null;
            }
            // With an override, the local participant gets the pinned class and every other
            // participant gets (id + pinned + 1) % 3. With pinned = 0, participant 1 gets 2.
            if (ArchetypeOverride is VehicleArchetype pinned)
                return participantId == LocalParticipant
                    ? pinned
                    : (VehicleArchetype)((participantId + (int)pinned + 1) % 3);
            return null;
        }

        void AnnouncePulse(double now)
        {
            // Starts after the last warned pulse and stops at the first pulse more than 4 s from
            // melting, so each pulse is announced once, four seconds early.
            for (int pulse = warnedPulse + 1; pulse < Melt.Pulses; pulse++)
            {
                if (now < Melt.MeltAt(pulse) - 4d) break;
                warnedPulse = pulse;
                // A pulse counts as the last when the radius after the following pulse is zero or
                // less.
                bool last = Melt.RadiusAfter(pulse + 1) <= 0;
                var t = GetComponent<PrototypeHud>();
                t?.ShowCallout(last ? (Arena != null ? Loc.T("THE LAST BLOCK MELTS") : Loc.T("THE CROWN MELTS")) : Loc.T("THE EDGE MELTS"),
                               MeltColour,
                               last,
                               last ? Loc.T("LAST ONE STANDING WINS") : Loc.F("GET INSIDE THE RED IN {0:0} S", 4d));
                // The threat cue plays at the local participant's car body.
                GetComponent<MatchFeedback>()?.PlayCueAt(vehicles[LocalParticipant].Motor.Body.position, ProceduralSounds.Threat, 0.8f);
            }
        }

        void UpdateThrowdown()
        {
            // The melt is shown every frame. The spectating logic below runs only for a wrecked
            // local participant with a chase camera, and at most every 1.5 s of Clock.
            if (Melt == null) return;
            ShowMelt();
            if (ChaseCamera == null || !Wrecking.IsWrecked(LocalParticipant) || Clock < nextSpectate) return;
            nextSpectate = Clock + 1.5f;
            // A target that is still running is kept.
            if (spectated != null && !Wrecking.IsWrecked(spectated.ParticipantId)) return;
            VehicleActor pick = null;
            foreach (var v in vehicles)
                if (!Wrecking.IsWrecked(v.ParticipantId) && (pick == null || Session.ScoreFor(v.ParticipantId) > Session.ScoreFor(pick.ParticipantId))) pick = v;
            // When every car is wrecked, the camera keeps its current target.
            if (pick == null) return;
            spectated = pick;
            ChaseCamera.Target = pick.transform;
            var h = GetComponent<PrototypeHud>();
            h?.ShowCallout(Loc.F("WATCHING {0}", h.NameOf(pick.ParticipantId)), OutColour, false, Loc.T("YOU ARE OUT · THE LEADER'S CAR"));
        }

        /// <summary>
        /// True only when there is no graphics device and "-netplay" has the value "server".
        /// </summary>
        public static bool Unseen =>
            SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null &&
            LaunchOptions.Current.Value("-netplay") == "server";

        void MakeUnseen()
        {
            if (!Unseen) return;
            // Turns off the camera, its audio listener if it has one, and the VehiclePresentation
            // of each car present.
            view.enabled = false;
            if (view.TryGetComponent<AudioListener>(out var l)) l.enabled = false;
            foreach (var v in vehicles) if (v != null && v.TryGetComponent<VehiclePresentation>(out var p)) p.enabled = false;
            Debug.Log("[Cyviro] A server with no screen: its camera, the cars' looks and sound, the HUD, sky and weather are off.");
        }

        public Vector3 KeepOnIsland(VehicleActor bot, Vector3 aim, ref float desiredSpeed, ref bool boost)
        {
            var body = bot.Motor.Body;
            float limit = SafeRadius;
            // Predicts the bot's position 1.3 s ahead from its velocity. When that point lies
            // within SafeRadius and the aim lies within SafeRadius plus 8, the aim is left as it
            // is.
            if (Away(body.position + body.linearVelocity * 1.3f) < limit && Away(aim) < limit + 8f) return aim;
            // Already in the sea and rolling outward: only a head-on turn saves it.
            if (Away(body.position) > limit && Vector3.Dot(body.linearVelocity, -Outward(body.position)) > 0) return Destination;
            // Otherwise it caps the speed at 9, drops the boost and steers for Destination.
            desiredSpeed = Mathf.Min(desiredSpeed, 9);
            boost = false;
            return Destination;
        }

        void AddStatusIcons(VehicleActor actor)
        {
            // Creates one hidden icon per power-up definition, indexed like the definitions, and
            // an empty array when there are none. The icons are registered under the actor.
            var icons = new Transform[powerUpDefinitions?.Length ?? 0];
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i] = PowerUpSymbol(i, 0.6f, powerUpMaterials[i]).transform;
                icons[i].name = powerUpDefinitions[i].Id + " effect";
                icons[i].SetParent(actor.transform, false);
                icons[i].gameObject.SetActive(false);
            }
            statusIcons.Add(actor, icons);
        }

        /// <summary>
        /// Makes the flag carrier's wake unsettle nearby pursuers. Only a carrier moving at speed 5
        /// or more has a wake.
        /// </summary>
        void UpdateCarrierWake()
        {
            if (!Session.CarrierId.HasValue || !Session.InPlay) return;
            int carrierId = Session.CarrierId.Value;
            if (carrierId < 0 || carrierId >= vehicles.Count) return;
            VehicleActor carrier = vehicles[carrierId];
            if (carrier == null || carrier.Motor == null) return;
            Rigidbody body = carrier.Motor.Body;
            Vector3 pos = body.position;
            Vector3 forward = body.rotation * Vector3.forward;
            if (carrier.Motor.Speed < 5) return;
            for (int i = 0; i < vehicles.Count; i++)
            {
                VehicleActor chaser = vehicles[i];
                // The carrier itself and its teammates are exempt.
                if (chaser == carrier || Session.AreTeammates(carrier.ParticipantId, chaser.ParticipantId)) continue;
                Vector3 to = chaser.Motor.Body.position - pos;
                float dist = to.sqrMagnitude;
                // The distances are squared. 196 is 14², and the 1.5 lower bound is about 1.22
                // units, so this accepts chasers between roughly 1.2 and 14 units away.
                if (dist > 196f || dist < 1.5f) continue;
                // Only chasers inside a 28° cone straight behind the carrier are affected.
                if (Vector3.Angle(-forward, to) >= 28) continue;
                // Raises the chaser's Slide to at least 0.45 and never lowers it.
                chaser.Motor.Slide = Mathf.Max(chaser.Motor.Slide, 0.45f);
                // One shared 3 s timer limits the callouts, and only the local participant's car,
                // as chaser or carrier, sets it.
                if (Clock > nextTurbulenceCallout)
                {
                    if (chaser.ParticipantId == LocalParticipant)
                    {
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("TURBULENCE!"), new Color(1f, 0.7f, 0.2f), false, Loc.T("SLIPSTREAM DRAFT"));
                        nextTurbulenceCallout = Clock + 3f;
                    }
                    else if (carrier.ParticipantId == LocalParticipant)
                    {
                        GetComponent<PrototypeHud>()?.ShowCallout(Loc.T("DRAFT SCREEN!"), new Color(0.2f, 1f, 0.6f), false, Loc.T("PURSUER DISRUPTED"));
                        nextTurbulenceCallout = Clock + 3f;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a flat unit heading out of fromNode. It uses the first step of a route to the
        /// target when one exists, otherwise the outgoing edge best aligned with the straight line
        /// to the target, otherwise the first outgoing edge.
        /// </summary>
        Vector3 HeadingTowardsObjective(int fromNode, int targetNode)
        {
            if (Graph == null || fromNode < 0 || Graph.Nodes == null || fromNode >= Graph.Nodes.Count)
                return fromNode < 20 ? Vector3.forward : Vector3.back;

            var outgoing = Graph.Outgoing(fromNode);

            if (outgoing.Count == 0) return (fromNode < 20) ? Vector3.forward : Vector3.back;

            if (targetNode >= 0 && targetNode != fromNode && targetNode < Graph.Nodes.Count)
            {
                int[] path = Graph.FindRoute(fromNode, targetNode, out _);
                if (path != null && path.Length > 1)
                {
                    Vector3 toFirst = Vector3.ProjectOnPlane(NodePosition(path[1]) - NodePosition(fromNode), Vector3.up);
                    if (toFirst.sqrMagnitude > 0.01f) return toFirst.normalized;
                }

                Vector3 goal = Vector3.ProjectOnPlane(NodePosition(targetNode) - NodePosition(fromNode), Vector3.up);
                if (goal.sqrMagnitude > 0.01f)
                {
                    // -999 lies below any dot product of unit vectors, so a best above -900 means
                    // at least one edge was scored.
                    float best = -999f;
                    Vector3 pick = Vector3.zero;
                    for (int i = 0; i < outgoing.Count; i++)
                    {
                        Vector3 step = Vector3.ProjectOnPlane(NodePosition(outgoing[i].To) - NodePosition(fromNode), Vector3.up);
                        if (step.sqrMagnitude <= 0.01f) continue;
                        float score = Vector3.Dot(step.normalized, goal.normalized);
                        if (score > best)
                        {
                            best = score;
                            pick = step.normalized;
                        }
                    }
                    if (best > -900f && pick.sqrMagnitude > 0.01f) return pick;
                }
            }

            Vector3 heading = Vector3.ProjectOnPlane(NodePosition(outgoing[0].To) - NodePosition(fromNode), Vector3.up);
            if (heading.sqrMagnitude <= 0.01f) return (fromNode < 20) ? Vector3.forward : Vector3.back;
            return heading.normalized;
        }

        public string IslandObjective(int id, out int key)
        {
            // Builds the island HUD line. key changes whenever the text would, so a caller can
            // compare keys.
            var melt = Melt.WarningAt(Session.Elapsed);
            int alive = Wrecking.Running;
            // Inside the warning window melt.t runs from 0 to 1 over 4 s, so t = 0.3 shows
            // ceil(0.7 × 4) = 3 seconds.
            int seconds = melt.t > 0 && melt.t < 1 ? Mathf.CeilToInt((float)((1 - melt.t) * 4d)) : 0;
            // meltClose holds for a running car that lies farther from the centre than melt.to
            // plus 1.5.
            bool meltClose = !Wrecking.IsWrecked(id) && melt.t > 0 && Away(vehicles[id].Motor.Body.position) > melt.to + 1.5f;
            bool lastLife = fallsOf != null && id < fallsOf.Length && fallsOf[id] >= 1;
            // A wrecked car's key is -2 minus the spectated id. Otherwise it is alive×1000 +
            // seconds×10 + 1 for meltClose + 100 for last life, so 5 alive, 3 s, meltClose and
            // last life give 5131. Loc.Version×1000000 is added so that a language change also
            // changes the key.
            key = (Wrecking.IsWrecked(id)
                ? -2 - (spectated != null ? spectated.ParticipantId : 0)
                : alive * 1000 + seconds * 10 + (meltClose ? 1 : 0) + (lastLife ? 100 : 0)) + Loc.Version * 1000000;
            if (Wrecking.IsWrecked(id)) return spectated != null ? Loc.F("OUT · WATCHING P{0}", spectated.ParticipantId + 1) : Loc.T("OUT · WATCHING THE REST");
            string near = lastLife ? Loc.T("LAST LIFE") : Loc.T("ONE FALL TO SPARE");
            if (seconds > 0)
                return meltClose ? Loc.F("GET IN! THE EDGE MELTS IN {0}", seconds) : Loc.F("THE EDGE MELTS IN {0} · {1}", seconds, near);
            return Loc.F("{0} ON THE ISLAND · {1}", alive, near);
        }

        public VehicleTuning TuningFor(int participantId)
        {
            // Per-participant tunings repeat by modulo, so with 3 tunings participant 4 uses index
            // 1. A null entry falls through to the class.
            if (VehicleTunings != null && VehicleTunings.Length > 0 && participantId >= 0)
            {
                var own = VehicleTunings[participantId % VehicleTunings.Length];
                if (own != null) return own;
            }
            VehicleArchetype? klass = ClassOf(participantId);
            if (klass == null) return VehicleTuning;
            int a = (int)klass;
            // Builds each class's tuning once from the base tuning and records it in
            // ownedResources.
            if (archetypeCache[a] == null)
            {
                archetypeCache[a] = Cyviro.VehicleTuning.CreateArchetype(klass.Value, VehicleTuning);
                ownedResources.Add(archetypeCache[a]);
            }
            return archetypeCache[a];
        }

        public Color ColorOf(int participantId)
        {
            int key = participantId;
            // In team play the colour comes from the team id. A participant missing from the list
            // keeps its own id, and the modulo wraps any key.
            if (Session.Rules.TeamPlay)
            {
                for (int i = 0; i < Session.Participants.Count; i++)
                    if (Session.Participants[i].ParticipantId == participantId) { key = Session.Participants[i].TeamId; break; }
            }
            return colors[key % colors.Length];
        }

        void SpawnVehicle(Participant participant)
        {
            int startNode = spawnNodes[participant.ParticipantId];
            VehicleTuning tuning = TuningFor(participant.ParticipantId);
            Vector3 size = tuning.BodySize;
            // The car starts half its body height plus 0.5 above the node. A later step here
            // overrides an earlier one: the garage for the local participant, then a race grid
            // spot, then a kickoff spot.
            Vector3 position = NodePosition(startNode) + Vector3.up * (size.y / 2 + 0.5f);
            Quaternion rotation = Quaternion.LookRotation(HeadingTowardsObjective(startNode, initialFlagNode));
            if (Garage != null && participant.ParticipantId == LocalParticipant)
            {
                position = Garage.Parking.position;
                rotation = Garage.Parking.rotation;
            }
            if (RaceGrid(participant.ParticipantId, size.y / 2 + 0.5f, out Vector3 gridSpot, out Quaternion gridTurn))
            {
                position = gridSpot;
                rotation = gridTurn;
            }
            if (KickoffSpot(participant.ParticipantId, size.y / 2 + 0.5f, out Vector3 kickSpot, out Quaternion kickTurn))
            {
                position = kickSpot;
                rotation = kickTurn;
            }

            // LocalCarMaker is used only for a local human in an offline match with no net spike
            // and no ball. If it returns null, the box car below is built instead.
            if (participant.Controller == ControllerType.LocalHuman && LocalCarMaker != null && NetSession.Setup == null && !NetSpike.Active && Ball == null)
            {
                GameObject kart = LocalCarMaker(this, participant, position, rotation);
                if (kart != null) { AdoptCar(kart, participant, tuning); return; }
            }

            var vehicle = new GameObject($"P{participant.ParticipantId + 1} - {participant.Controller}");
            // Components are added while the object is inactive, so their Awake and OnEnable run
            // only at the SetActive(true) at the end, after the tuning and Initialize are set.
            vehicle.SetActive(false);
            vehicle.layer = 6;
            vehicle.transform.SetParent(transform);
            vehicle.transform.position = position;
            vehicle.transform.rotation = rotation;

            var body = vehicle.AddComponent<BoxCollider>();
            body.size = size;
            body.sharedMaterial = carPhysics;
            var motor = vehicle.AddComponent<VehicleMotor>();
            motor.Tuning = tuning;
            var actor = vehicle.AddComponent<VehicleActor>();
            actor.Initialize(participant.ParticipantId, this);

            var teamMarker = Session.Rules.Mode == GameMode.Hitball;
            Color teamColour = ColorOf(participant.ParticipantId);

            var chassis = Primitive("Body", PrimitiveType.Cube, vehicle.transform.position, size, Material(teamColour));
            chassis.transform.SetParent(vehicle.transform, true);
            chassis.transform.localRotation = Quaternion.identity;

            // The cabin sits 0.8 of the body height up and uses the road material.
            var cabin = Primitive("Cabin", PrimitiveType.Cube, vehicle.transform.position + Vector3.up * (size.y * 0.8f), new Vector3(size.x * 0.75f, size.y * 0.7f, size.z * 0.45f), road);
            cabin.transform.SetParent(vehicle.transform, true);
            cabin.transform.localRotation = Quaternion.identity;

            var nose = Primitive("Nose", PrimitiveType.Cube, vehicle.transform.position, new Vector3(size.x * 0.85f, 0.2f, 0.12f), yellow);
            nose.transform.SetParent(vehicle.transform);
            // The nose strip sits just in front of the front face, at half the length plus 0.03.
            nose.transform.localPosition = new Vector3(0f, size.y * 0.1f, size.z * 0.5f + 0.03f);
            nose.transform.localRotation = Quaternion.identity;

            // Only in Hitball: even teams get a flat disc and odd teams a square turned 45°.
            if (teamMarker)
            {
                bool disc = participant.TeamId % 2 == 0;
                var marker = Primitive("Team marker", disc ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                                       vehicle.transform.position, Vector3.one, yellow);
                marker.transform.SetParent(vehicle.transform);
                marker.transform.localPosition = new Vector3(0f, size.y * 1.28f, -0.2f);
                marker.transform.localRotation = disc ? Quaternion.identity : Quaternion.Euler(0f, 45f, 0f);
                marker.transform.localScale = disc ? new Vector3(1.3f, 0.05f, 1.3f) : new Vector3(1f, 0.12f, 1f);
            }

            AddStatusIcons(actor);
            // Local humans get HumanDriver, bots get BallBot when a ball exists and BotDriver
            // otherwise, and other controller types get no driver here.
            if (participant.Controller == ControllerType.LocalHuman)
            {
                vehicle.AddComponent<HumanDriver>();
                vehicle.AddComponent<VoicePriority>();
            }
            else if (participant.Controller == ControllerType.Bot && Ball != null)
                vehicle.AddComponent<BallBot>();
            else if (participant.Controller == ControllerType.Bot)
                vehicle.AddComponent<BotDriver>();

            vehicles.Add(actor);
            vehicle.SetActive(true);
        }

        /// <summary>
        /// A kart built by LocalCarMaker: it gets the motor, actor, status icons and drivers
        /// a generated car would have got.
        /// </summary>
        void AdoptCar(GameObject car, Participant participant, VehicleTuning tuning)
        {
            car.SetActive(false);
            car.name = $"P{participant.ParticipantId + 1} - {participant.Controller}";
            car.transform.SetParent(transform, true);

            // The kart's own BoxCollider is disabled once a motor is added. Every other non-wheel,
            // non-trigger collider gets the car physics material.
            bool boxed = car.GetComponent<BoxCollider>() != null;

            var motor = car.AddComponent<VehicleMotor>();
            if (boxed) car.GetComponent<BoxCollider>().enabled = false;
            foreach (var shape in car.GetComponentsInChildren<Collider>(true))
                if (shape is not WheelCollider && !shape.isTrigger) shape.sharedMaterial = carPhysics;
            motor.Tuning = tuning;
            // External is set only for adopted karts, and every adopted kart gets the human driver
            // components.
            motor.External = true;
            var actor = car.AddComponent<VehicleActor>();
            actor.Initialize(participant.ParticipantId, this);
            AddStatusIcons(actor);
            car.AddComponent<HumanDriver>();
            car.AddComponent<VoicePriority>();
            vehicles.Add(actor);
            car.SetActive(true);
        }

        void FlagArrival(bool shown, Transform carrier)
        {
            // The flag has arrived when it is shown and nobody carries it. Its position is the
            // flag's while it is free, the carrier's while carried, and otherwise the last seen
            // position.
            bool arrived = shown && carrier == null;
            Vector3 scene = arrived ? FlagPosition : carrier != null ? carrier.position : flagLastSeen;
            if (arrived && Session.Elapsed > 1)
            {
                // 225 is 15², so the effect plays only after the first second of the match and
                // only when the flag reappears more than 15 units from where it was last seen.
                bool fresh = (scene - flagLastSeen).sqrMagnitude > 225;
                if (fresh) Feedback?.Fx?.Play(MatchFx.Kind.Materialize, scene + Vector3.up * 1.5f, new Color(1, 0.85f, 0.12f));
            }
            // The last seen position is updated on every call.
            flagLastSeen = scene;
        }
    }
}
