using System;
using System.Collections;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Cyviro
{
    /// <summary>
    /// The arena's declarations: what the scene sets in the Inspector, what a launch and the menus leave for the
    /// next load, the match's running state and the named numbers the other pieces tune by.
    /// </summary>
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        // -- Set in the scene ---------------------------------------------------------------------------------------------------------

        [Tooltip("Match rules, countdown and car count.")]
        public PrototypeSettings Settings;
        [Tooltip("The car every seat drives unless a class or a per-seat tuning says otherwise.")]
        public VehicleTuning VehicleTuning;
        [Tooltip("Per-seat tunings, handed out round robin by participant id; empty uses the classes.")]
        public VehicleTuning[] VehicleTunings;
        [Tooltip("The lit surface every plain material is made from.")]
        public Material SurfaceMaterial;
        [Tooltip("The places a match can be played in.")]
        public ArenaCatalog Catalog;
        [Tooltip("The looks a city can be drawn in; -look and the menu choose among them.")]
        public WorldLook[] Looks;
        [Tooltip("The pickups a match offers; -powerups narrows them.")]
        public PowerUpCatalog PowerUps;
        [Tooltip("Treat a run in the editor as a player's launch: the front door, the saved menu and the cruise.")]
        public bool LaunchInEditor;
        [Tooltip("The arena text read when no catalog place is chosen; the catalog's choice replaces it.")]
        public TextAsset ArenaFile;

        /// <summary>The look the city is drawn in: the chosen one of <see cref="Looks"/>, or the hunt's.</summary>
        public WorldLook Look { get; private set; }

        // -- Left by a launch or the menus for the next load ----------------------------------------------------------------------

        /// <summary>A player's own launch: not the editor (unless asked), not batch, not measuring or recording.</summary>
        public static bool PlayerLaunch;
        /// <summary>The load opens on the front door.</summary>
        public static bool AtFrontDoor { get; private set; }
        /// <summary>This load is the drive around home behind the menu, not a match.</summary>
        public static bool Cruising { get; private set; }
        /// <summary>The next load cruises even outside a player's launch (-cruise, or a home just picked).</summary>
        public static bool CruiseRequested;
        public static GameMode? ModeOverride;
        public static int? ParticipantOverride;
        public static float? MatchSecondsOverride;
        public static float? DeliveryCarryOverride;
        public static float? LiveFlagOverride;
        /// <summary>An arena built from the world map, played instead of the catalog place.</summary>
        public static ArenaData CustomArenaOverride;
        public static VehicleArchetype? ArchetypeOverride;
        /// <summary>The index into <see cref="Looks"/> asked for; wraps when the list is shorter. The first look until
        /// another is asked for, as the menu shows it (PrototypeHud.Choices.cs).</summary>
        public static int? LookChoice = 0;
        /// <summary>How many traffic cars the city runs at the highest level; 0 keeps the streets empty.</summary>
        public static int TrafficCars = 36;
        public static bool Muted { get; private set; }
        public static bool MatchLogAsked { get; private set; }
        public static bool PlaytestAsked { get; private set; }
        /// <summary>The power-ups -powerups named; null offers the whole catalog.</summary>
        public static string[] PowerUpChoice;
        static bool commandLineApplied;
        static bool saidSoundLeft;

        // -- Hooks ------------------------------------------------------------------------------------------------------------------

        /// <summary>Claims a hit before the arena resolves it; true skips the normal resolution.</summary>
        public Func<VehicleActor, VehicleActor, float, Vector3, float, Vector3, bool> HitFilter;
        /// <summary>Takes over a power-up's firing (car, slot, charge); true means it was handled elsewhere.</summary>
        public Func<VehicleActor, int, float, bool> PowerUpRequest;
        /// <summary>Builds the local car for an offline match; null from it falls back to the generated car.</summary>
        public static Func<PrototypeArena, Participant, Vector3, Quaternion, GameObject> LocalCarMaker;
        /// <summary>A mirror's hunting kill or broken chain, for the host to settle.</summary>
        public event Action<VehicleActor, HordeEventKind, WalkerKind, double> HuntReport;
        /// <summary>A mirror's wall hit in a wreck match (car, closing speed, point), for the host to score.</summary>
        public event Action<VehicleActor, float, Vector3> WallReport;
        /// <summary>A mirror's checkpoint pass (car, checkpoint, time), for the host to confirm.</summary>
        public event Action<VehicleActor, int, double> CheckpointReport;

        // -- The match as it runs ---------------------------------------------------------------------------------------------------

        /// <summary>The seat this machine drives.</summary>
        public int LocalParticipant { get; private set; }
        /// <summary>Where the local car parks and leaves from when it starts at home; null elsewhere.</summary>
        public ILaunchPad Garage { get; private set; }
        FlagPlacement Placement;
        System.Random random;
        int steps;
        Rect footprint;
        float lowestRoad;
        int[] spawnNodes;
        int[] objectiveNodes;
        RoadNetwork network;
        RoadMesh roadMesh;
        ArenaWorld.RoadTops roadTops;
        bool modelFailed;
        ArenaWorld.ModelWalks modelWalks;
        RoadMesh modelWalksOf;
        BitArray asphalt;
        int asphaltColumns, asphaltRows;
        SimulationMode? heldPhysics;
        VehicleList vehicleList;
        NodeIndex nodeIndex;
        int searchesThisStep;
        int[] sharedRoute;
        RoadGraph sharedRouteGraph;
        float sharedRouteLength;
        Func<int, bool> nearVehicle;
        Camera view;
        ScreenEffects screenEffects;
        Bloom bloom;
        ColorAdjustments contrastGrade;
        FocusBlur diorama;
        Shader carShader, citySolid;
        bool carShaderLooked;
        Material glass, ghostMaterial;
        Material road, building, yellow, green, pole, immune, beaconYellow, beaconGreen;
        PhysicsMaterial carPhysics;

        // The flag, the deliveries and their markers.
        Transform flagMarker, flagCloth, flagZone, flagBeacon;
        Transform destinationMarker, destinationBeacon, destinationSecondaryMarker, destinationSecondaryBeacon;
        GroundPad flagPad, destinationPad, destinationSecondaryPad, hotPad, checkpointPad;
        WavingCloth waving;
        CarOverlay carrierMark;
        Vector3 carriedFrom, flagLastSeen, hotShown;
        bool timeAwarded, wreckPlaced, respawnDue, wasWrecked;
        LineRenderer ring;
        float nextRing;
        float[] lastWall;
        VehicleActor spectated;
        float nextSpectate, nextTurbulenceCallout;

        // Pickups.
        PowerUpDefinition[] powerUpDefinitions;
        Material[] powerUpMaterials, powerUpFills, pickupHolograms, pickupBeams;
        Transform[] pickupMarkers;
        MeshRenderer[] pickupBeamRenderers;
        GroundPad[] pickupPads;
        bool[] pickupLive;

        // The island.
        Vector3 islandCentre;
        Transform islandRock;
        MeshCollider deckCollider;
        Mesh deckColliderMesh;
        float nextCollider, nextProps, glow;
        int[] fallsOf;
        float[] padUsed;
        List<(Object what, float far)> props;
        int propsGone, throwdownEvents;

        // The race.
        string raceLine;
        bool[] wasHome;
        IManualGears gears;

        // The horde.
        HordeView hordeView;
        Vector3[] hordeVelocity;
        string hordeLine;
        bool warnedLatch;

        // The ball.
        BallView ballView;
        PitchView pitchView;
        BallCar[] ballCars;
        BallContact[] ballContacts;
        BallBotView[] ballViews;
        bool[] ballTouching;
        double[] ballTouchedAt;
        Vector3[] hitboxCentre, hitboxHalf;
        bool kickoffDue;
        string ballLine;
        int ballLineLanguage;
        Vector3 blastAt;

        // -- Named numbers ----------------------------------------------------------------------------------------------------------

        /// <summary>A firm knock's share: the camera shake of a real hit, the slow motion of a boss going down, the glow
        /// of a fading beam or ghost, and how far off centre a P.I.T. must land (m).</summary>
        const float BounceBack = 0.35f;
        /// <summary>What is left at the edge of the scrum (ClearScrum's worked example: 0.5), and the floor under the
        /// horde's drag.</summary>
        const float ScrumAtEdge = 0.5f;
        /// <summary>The scrum's push at the carrier, m/s (ClearScrum's worked example: 10).</summary>
        const float ScrumPush = 10f;
        /// <summary>How fast a spun-out car turns, degrees a second.</summary>
        const float SpinRate = 720f;
        /// <summary>Health a full unit of wear takes: a car's whole health (WreckTally.Health).</summary>
        const float HealthPerWear = 100f;
        /// <summary>Within this many metres a hunter goes for its prey rather than the zone; the ring's ground
        /// probe starts this high.</summary>
        const float PreyFar = 50f;
        /// <summary>The height of the wide sight's sphere, and a scaffold's half width (m).</summary>
        const float WideSightHeight = 1.5f;
        /// <summary>A standing flag's size, and its pole's half height (the cloth hangs at 2.65 m).</summary>
        const float StandingFlagScale = 1.4f;
        /// <summary>The hot zone's shortest and longest hop (m); a pickup turns HotHopMin degrees a second.</summary>
        const float HotHopMin = 90f, HotHopMax = 180f;
        /// <summary>What each latched walker takes off a car's speed and pull, and the fill's glow.</summary>
        const float GrabberDrag = 0.15f;
        /// <summary>The sideways tug each latched walker gives, rad/s².</summary>
        const float GrabberTug = 1.5f;
        /// <summary>The share a repair mends (Repair: three quarters).</summary>
        const float RepairShare = 0.75f;
        /// <summary>No respawn within this many metres of another car; noses within this many degrees make a P.I.T.</summary>
        const float RespawnClear = 35f;
        /// <summary>Metres between rows of the race grid, and between a row's two cars and the line.</summary>
        const float GridRowGap = 8f, GridSide = 2.5f;
        /// <summary>The pause after a goal (the ball's 5.5 s), and the knock a car the flag is stolen from takes.</summary>
        const float GoalPause = 5.5f;
        /// <summary>Seconds into a last-car match when the area has closed; icons turn this many degrees a second.</summary>
        const float CloseBy = 120f;
        /// <summary>The diorama lens: its focal length (mm) and its strongest blur.</summary>
        const float DioramaFocalLength = 120f, DioramaBlur = 1f;
        /// <summary>Progress-bar weights of the ground and of the street lights (a kept map: 9.9 = 0.8 + 5.1 + 4).</summary>
        const float GroundSeconds = 10f, LightsSeconds = 5.1f;
        /// <summary>How much taller than the body a ball car's hitbox stands.</summary>
        const float HitboxTaller = 1.5f;
        /// <summary>The test grid's spacing (m), and a race's allowance before its distance counts (s).</summary>
        const float HotStayMin = 45f;
        /// <summary>A pickup symbol's size and glow, a cue's height, and the yaw rate where a car starts to scare the
        /// horde (rad/s).</summary>
        const float LookAhead = 1.2f;
        /// <summary>The ball's predicted path: one step's seconds, and how many steps.</summary>
        const float PathStep = 0.05f;
        const int PathSteps = 40;
        /// <summary>Beyond this many metres a pickup grows, so it still reads far off.</summary>
        const float PickupReadable = 40f;
        /// <summary>How many of the nearest nodes are tried for sight.</summary>
        const int ReachableCandidates = 8;
        /// <summary>Points round the closing ring; DrawRing divides the circle by 96.</summary>
        const int RingPoints = 96;
        /// <summary>Boost a small ball pad gives, seconds.</summary>
        const float SmallPadBoost = 0.4f;

        /// <summary>A power-up name as -powerups compares it: spaces and dashes dropped, lower case.</summary>
        static string Normalize(string id) => NameKey(id.Replace("-", ""));

        /// <summary>Flattened onto the ground.</summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
