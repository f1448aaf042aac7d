/*
 * Runs the arena's per-frame presentation and holds the partial class's state. Update first
 * releases sounds, flushes held hits and advances the throwdown. It then places the flag marker,
 * on a carrier's mount or at FlagPosition, along with the destination markers, the beacons, the
 * pickup markers and the effect icons over each car. The fields below are mostly caches: material
 * dictionaries keyed by colour, cached shader property IDs, and bookkeeping for races, hordes and
 * the ball. SetUpBehind runs a set-up enumerator while the world is held, turning each stage name
 * it yields into a weighted span of the loading bar. LoadProgress hands that progress between
 * threads under a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>
        /// Places the flag, the destinations, their beacons and the pickups for this
        /// frame, and the effect icons over each car.
        /// </summary>
        private void Update()
        {
            LetSoundGo();
            FlushHits();
            UpdateThrowdown();
            // Skipped when screenEffects is null. It is fed the local participant's car, so
            // vehicles must already hold an entry at LocalParticipant's position.
            screenEffects?.Update(vehicles[LocalParticipant], Time.deltaTime, new[] { flagMarker });
            // A match's markers appear with it: only while there is a match to be won
            // is there a flag to go for or a destination to follow.
            var playing = Session.InPlay && !Cruising;
            // Markers for the flag are shown only in a plain flag match: in play, not cruising, no
            // wreck under way, neither race nor hunt rules, and no ball out.
            var racing = playing && Wrecking == null
                && !Session.Rules.Races && !Session.Rules.Hunts && Ball == null;
            // The flag with no carrier is where it waits; with one, it rides that car.
            var carrier = CarrierSeen();
            flagMarker.gameObject.SetActive(racing);
            destinationMarker.gameObject.SetActive(racing && DestinationRevealed);
            if (destinationSecondaryMarker != null)
                destinationSecondaryMarker.gameObject.SetActive(playing && DestinationRevealed && HasSecondaryDestination);
            // Without a chase camera, a point one unit behind the flag along -Z stands in as the
            // viewer, so Facing still gets a non-zero direction.
            var camera = ChaseCamera != null ? ChaseCamera.transform.position : flagMarker.position - Vector3.forward;

            // The flag's free form and its carried form are the same flag: the sim's node, or
            // the marker riding its carrier's flag mount.
            Vector3 at;
            if (carrier != null)
            {
                // The mount is a local offset, taken from the car's VehiclePresentation when it
                // has one and otherwise from CarriedFlagMount. TransformPoint turns it into a
                // world point that moves and turns with the car.
                at = carrier.TransformPoint(
                    carrier.TryGetComponent(out VehiclePresentation mounted) ? mounted.FlagMount
                        : CarriedFlagMount);
                flagMarker.SetPositionAndRotation(at, Facing(camera - at, carrier.up));
                // Carried, the flag is drawn at 0.6 scale; standing free, it uses
                // StandingFlagScale instead.
                flagMarker.localScale = Vector3.one * .6f;
            }
            else
            {
                flagMarker.SetPositionAndRotation(
                    FlagPosition, Facing(camera - FlagPosition, Vector3.up));
                flagMarker.localScale = Vector3.one * StandingFlagScale;
            }
            // The cloth sways on its pole, and waves with the carrier's speed.
            flagCloth.localRotation = Quaternion.Euler(0f, 6f * Mathf.Sin(Time.time * 2.3f), 0f);
            // A seen carrier implies CarrierId has a value, and that value indexes vehicles
            // directly. The speed is taken as absolute, so a car reversing waves the flag as hard
            // as one driving forward.
            waving.Speed = carrier != null
                ? Mathf.Abs(vehicles[Session.CarrierId.Value].Motor.Speed) : 0f;

            // The flag zone is shown only while the flag is free.
            flagZone.gameObject.SetActive(racing && carrier == null);
            // Called after the zone's active state is set, and the pad below reads activeSelf
            // afterwards, so the pad follows whatever state the zone is left in.
            FlagArrival(racing, carrier);
            if (flagZone.gameObject.activeSelf) flagPad.Lay(FlagPosition, roadTops, 1f);

            // Each pad is laid onto roadTops only while its marker is active, so hidden markers
            // cost no pad work.
            if (destinationMarker.gameObject.activeSelf)
                destinationPad.Lay(Destination, roadTops, 1f);
            if (destinationSecondaryMarker != null && destinationSecondaryMarker.gameObject.activeSelf)
                destinationSecondaryPad.Lay(DestinationSecondary, roadTops, 1f);
            // Outside play the carrier is passed as null, so no car keeps a carrier mark.
            MarkCarrier(playing ? carrier : null);
            // A nullable comparison: with no carrier, CarrierId is null and differs from
            // LocalParticipant, so the beacon shows. It hides only while the local participant
            // carries the flag.
            flagBeacon.gameObject.SetActive(racing && Session.CarrierId != LocalParticipant);
            // Beacon height: 36 m above the carrier or the free flag, against 40 m for the
            // destinations.
            flagBeacon.position = (carrier != null ? carrier.position : FlagPosition)
                + Vector3.up * 36f;
            // The main destination beacon also hides during a throwdown, while its marker and the
            // secondary beacon do not check Throwdown.
            destinationBeacon.gameObject.SetActive(playing && DestinationRevealed && !Throwdown);
            destinationBeacon.position = Destination + Vector3.up * 40f;
            if (destinationSecondaryBeacon != null)
            {
                destinationSecondaryBeacon.gameObject.SetActive(playing && DestinationRevealed && HasSecondaryDestination);
                destinationSecondaryBeacon.position = DestinationSecondary + Vector3.up * 40f;
                KeepInView(destinationSecondaryBeacon, DestinationBeaconSize);
            }

            // FlagBeaconSize is 0.9 wide; DestinationBeaconSize is 2.2, so the destination's
            // column reads larger.
            KeepInView(flagBeacon, FlagBeaconSize);
            KeepInView(destinationBeacon, DestinationBeaconSize);
            // An arena without pickups returns here, so the status icons further down are not
            // placed either.
            if (Pickups == null)
                return;

            // pickupMarkers, pickupLive, pickupPads and pickupBeamRenderers run in parallel, by
            // the same index as Pickups.Pickups.
            for (int i = 0; i < pickupMarkers.Length; i++)
            {
                var pickup = Pickups.Pickups[i];
                // The definition's index doubles as the child index under the marker's prefab and
                // as the index into the material arrays. The result is -1 when the pickup is
                // unavailable or its power-up is not in powerUpDefinitions.
                int index = pickup.Available ? Array.IndexOf(powerUpDefinitions, pickup.PowerUp) : -1;
                // Fires only on the step from not live to live, and never in the session's first
                // second, so pickups present at the start make no appearance effect.
                if (index >= 0 && !pickupLive[i] && Session.Elapsed > 1d)
                    PickupAppeared(pickup.Node, pickupMarkers[i].GetChild(0).GetChild(index));
                pickupLive[i] = index >= 0;
                var marker = pickupMarkers[i];
                bool telegraphing = pickup.Telegraphing;
                // The marker stays up while a pickup is live or while it counts back to respawn.
                // With neither, it is hidden and skipped.
                marker.gameObject.SetActive(index >= 0 | telegraphing);
                if (index < 0 && !telegraphing)
                    continue;
                var prefab = marker.GetChild(0);
                if (telegraphing)
                {
                    // Counting back: the pad on the road it will return to, the beam
                    // gone until it is real, and the disc growing and glowing with how
                    // close it is.
                    marker.position = NodePosition(pickup.TelegraphNode);
                    prefab.gameObject.SetActive(false);
                    if (pickupBeamRenderers[i] != null)
                        pickupBeamRenderers[i].gameObject.SetActive(false);
                    // soon is the respawn progress. At 0 the pad is 0.4 × glow and pulses at 8
                    // rad/s; at 1 it is full size and pulses at 24 rad/s. glow swings between 0.7
                    // and 1.0.
                    float soon = (float)pickup.RespawnProgress(Session.Elapsed);
                    float glow = 0.85f + 0.15f * Mathf.Sin(Time.time * (8f + soon * 16f));
                    // A telegraphing pad uses the first power-up's materials whatever is coming
                    // back.
                    pickupPads[i].SetMaterials(powerUpMaterials[0], powerUpFills[0]);
                    pickupPads[i].Lay(marker.position, roadTops, (0.4f + 0.6f * soon) * glow);
                    continue;
                }
                marker.position = NodePosition(pickup.Node);
                prefab.gameObject.SetActive(true);
                for (int j = 0; j < prefab.childCount; j++)
                    prefab.GetChild(j).gameObject.SetActive(j == index);
                pickupPads[i].SetMaterials(powerUpMaterials[index], powerUpFills[index]);
                pickupPads[i].Lay(marker.position, roadTops, 1f);
                // Grows with the distance from the view, so a far pickup still reads:
                // 1 close in, never more than 3.
                float size = Mathf.Clamp(view != null
                    ? Vector3.Distance(view.transform.position, marker.position) / PickupReadable : 0f,
                    1f, 3f);
                prefab.localScale = Vector3.one * size;
                // The base height rises with size, from 2.0 at size 1 to 3.6 at size 3, and bobs
                // ±0.3. Adding i to the phase keeps neighbouring pickups out of step.
                prefab.localPosition = Vector3.up
                    * (1.2f + 0.8f * size + 0.3f * Mathf.Sin(Time.time * 2.2f + i));
                // Spins about world up at HotHopMin degrees per second.
                prefab.Rotate(Vector3.up, HotHopMin * Time.deltaTime, Space.World);
                if (pickupBeamRenderers[i] != null)
                {
                    pickupBeamRenderers[i].gameObject.SetActive(true);
                    pickupBeamRenderers[i].sharedMaterial = pickupBeams[index];
                }
            }

            // statusIcons must hold an entry for every car in vehicles. icons[i] belongs to
            // powerUpDefinitions[i].
            foreach (var entry in vehicles)
            {
                var icons = statusIcons[entry];
                var effects = Session.ActiveEffects(entry.ParticipantId);
                int shown = 0;
                for (int i = 0; i < icons.Length; i++)
                {
                    bool has = false;
                    for (int j = 0; j < effects.Count; j++)
                        has |= effects[j].Definition.Id == powerUpDefinitions[i].Id;
                    icons[i].gameObject.SetActive(has);
                    if (!has)
                        continue;
                    // Only shown icons take a slot, so they pack from the car's centre towards its
                    // right at 0.8 m steps, 2.3 m up. With effects 0 and 2 active, those icons sit
                    // at offsets 0 and 0.8.
                    icons[i].position = entry.transform.position + Vector3.up * 2.3f + entry.transform.right * (shown++ * .8f);
                    icons[i].Rotate(Vector3.up, CloseBy * Time.deltaTime, Space.World);
                }
            }
        }

        public Updater Updates { get; private set; }

        /// <summary>
        /// Gives back the held world first, then destroys every owned resource that is still alive.
        /// Unity's null check also skips objects that were already destroyed. Finally it forgets
        /// the island.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseHeldWorld();

            foreach (var resource in ownedResources)
            {
                if (resource != null)
                    Destroy(resource);
            }

            ForgetIsland();
        }

        /// <summary>
        /// Starts as NaN, which compares false with every number until a value is set.
        /// </summary>
        public float DragReaction { get; private set; } = float.NaN;

        private readonly List<Decoy> decoys = new List<Decoy>();

        private readonly HashSet<HordeEventKind> calledOut = new HashSet<HordeEventKind>();
        private int blastFrame = -1;

        public float IslandRadius { get; private set; } = 75f;

        /// <summary>
        /// Eight colours in all.
        /// </summary>
        private readonly UnityEngine.Color[] colors =
        {
            new UnityEngine.Color(.15f, .8f, 1f), new UnityEngine.Color(1f, .35f, .25f),
            new UnityEngine.Color(.75f, .4f, 1f), new UnityEngine.Color(1f, .6f, .15f),
            new UnityEngine.Color(1f, .45f, .75f), new UnityEngine.Color(.25f, .4f, 1), new UnityEngine.Color(.92f, .92f, .95f),
            new UnityEngine.Color(.6f, .45f, .3f),
        };

        private readonly Dictionary<VehicleActor, Transform[]> statusIcons = new Dictionary<VehicleActor, Transform[]>();

        /// <summary>
        /// Static, so these settings outlast any one arena and are shared by every instance.
        /// </summary>
        public static bool TrafficOn = true;
        public static int TrafficLevel = 2;
        public static VehicleArchetype ArchetypeChoice = VehicleArchetype.Tuner;

        public static Weather.Mode WeatherMode { get; private set; } = Weather.Mode.Changing;

        private static readonly EffectDefinition JumpedEffect = new EffectDefinition(
            "Jumped start", 1, StackMode.Replace);

        private static readonly UnityEngine.Vector3 PickupBeamSize
            = new UnityEngine.Vector3(0.35f, 14f, 0.35f);

        public static readonly UnityEngine.Color RaceColor
            = new UnityEngine.Color(1f, .16f, .52f);
        public static readonly UnityEngine.Color FinishColor
            = new UnityEngine.Color(1f, .72f, 0f);

        private static readonly UnityEngine.Color MeltColour = new UnityEngine.Color(1f, .16f, .52f);
        private static readonly UnityEngine.Color OutColour = new UnityEngine.Color(1f, .35f, .2f);

        /// <summary>
        /// Property IDs are looked up once and reused, rather than hashing the names on each use.
        /// </summary>
        private static readonly int OnId = Shader.PropertyToID("_IslandOn");
        private static readonly int MeltId = Shader.PropertyToID("_IslandMelt");
        private static readonly int CentreId = Shader.PropertyToID("_IslandCentre");
        private static readonly int ShapeId = Shader.PropertyToID("_IslandShape");
        private static readonly int RingsId = Shader.PropertyToID("_IslandRings");

        private static readonly UnityEngine.Color CarrierMarkColour
            = new UnityEngine.Color(1f, .85f, .12f);
        private static readonly UnityEngine.Color ImmuneMarkColour
            = new UnityEngine.Color(.85f, .95f, 1f);

        private static readonly EffectDefinition WreckedEffect = new EffectDefinition(
            "Wrecked", 5, StackMode.Replace);

        private static readonly int HivesId = UnityEngine.Shader.PropertyToID("_Hives");
        private static readonly int HiveCountId = UnityEngine.Shader.PropertyToID("_HiveCount");

        /// <summary>The carried flag's mount, for a car whose presentation names none.</summary>
        private static readonly UnityEngine.Vector3 CarriedFlagMount = new UnityEngine.Vector3(-0.75f, 0.5f, -1.5f);

        // The flag's beacon is kept smaller than the destination's.
        private static readonly UnityEngine.Vector3 FlagBeaconSize = new UnityEngine.Vector3(.9f, 30f, .9f);
        /// <summary>
        /// Its footprint is 2.2 wide, against 0.9 for FlagBeaconSize.
        /// </summary>
        private static readonly UnityEngine.Vector3 DestinationBeaconSize = new UnityEngine.Vector3(2.2f, 40f, 2.2f);

        /// <summary>A name as a key: spaces dropped, lower case.</summary>
        internal static string NameKey(string name)
            => name.Replace(" ", "").Trim().ToLowerInvariant();

        private static readonly UnityEngine.Color ShiftGreen = new UnityEngine.Color(.22f, 1f, .08f);
        private static readonly UnityEngine.Color BruteColor = new UnityEngine.Color(1f, .72f, 0f);
        private static readonly UnityEngine.Color BomberColor = new UnityEngine.Color(1f, .45f, .08f);
        private static readonly UnityEngine.Color BossColor = new UnityEngine.Color(1f, .16f, .52f);
        public static readonly UnityEngine.Color HotColor = new UnityEngine.Color(1f, .42f, .08f);
        public static readonly UnityEngine.Color ClosingColor = new UnityEngine.Color(1f, .2f, .25f);

        private static readonly EffectDefinition GhostEffect = new EffectDefinition(
            "Ghosting", 2, StackMode.Replace);

        /// <summary>
        /// The set-up's stages as they are reported, each with its share of the wait.
        /// </summary>
        private static readonly (string Name, float Share)[] SetUpParts =
        {
            (Loc.N("building the city"), .1f),
            (Loc.N("raising the buildings"), 1f),
            (Loc.N("painting the ground"), .6f),
            (Loc.N("dressing the streets"), .4f),
            (Loc.N("parking the cars"), 1.8f),
            (Loc.N("starting the engines"), .3f),
        };

        private static readonly int FarWindowsDimId
            = Shader.PropertyToID("_FarWindowsDim");
        private static readonly int SkyLayerId = Shader.PropertyToID("_SkyLayer");

        private static readonly int MoonDirectionId
            = Shader.PropertyToID("_MoonDirection");

        private static readonly int SmoothNoiseId = Shader.PropertyToID("_SmoothNoise");
        private static readonly int RoadDetailId = Shader.PropertyToID("_RoadDetail");
        private static readonly int AsphaltGrainId = Shader.PropertyToID("_AsphaltGrain");
        private static readonly int AsphaltChipsId = Shader.PropertyToID("_AsphaltChips");
        private static readonly int WindId = Shader.PropertyToID("_Wind");

        private static readonly int WindowLifeId = Shader.PropertyToID("_WindowLife");

        private static readonly int FacadeReliefId = Shader.PropertyToID("_FacadeRelief");
        private static readonly int NoirId = Shader.PropertyToID("_Noir");

        private static readonly Unity.Profiling.ProfilerMarker NearestMarker
            = new Unity.Profiling.ProfilerMarker("Cyviro.NearestNode");
        /// <summary>
        /// A fixed buffer of 16 hits, static so every instance shares it; no more than 16 hits fit.
        /// </summary>
        private static readonly UnityEngine.RaycastHit[] sightHits = new UnityEngine.RaycastHit[16];

        private int sharedRouteFrom = -1;
        private int sharedRouteTo = -1;
        private double searchStep = double.NaN;
        private readonly List<int> candidates = new List<int>();
        private readonly List<int> inReach = new List<int>();

        private readonly System.Collections.Generic.List<PrototypeArena.Gathering> gathering
            = new System.Collections.Generic.List<PrototypeArena.Gathering>();
        private readonly System.Collections.Generic.List<int> landing = new System.Collections.Generic.List<int>();
        private int checkpointShown = -1;
        private float finishedAt = -1f;
        private readonly Dictionary<long, float> lastSteal = new Dictionary<long, float>();
        private float bestAlong = float.NegativeInfinity;
        private float wrongSince = -1f, wrongTold = float.NegativeInfinity;
        private int alongCheckpoint = -1;
        private (int, int, int, int, int, int, int) raceLineKey
            = (-1, 0, 0, 0, 0, 0, 0);
        private int[] dropNodes = Array.Empty<int>();
        private int carriedBy = -1;
        private int initialFlagNode = -1;
        private int heartNode = -1;
        private float colliderRadius = -1f;

        private readonly System.Collections.Generic.List<
            (UnityEngine.Collider Collider, float Center)> toys
            = new System.Collections.Generic.List<(UnityEngine.Collider Collider, float Center)>();

        private readonly System.Collections.Generic.List<ThrowdownIsland.Toy> pads
            = new System.Collections.Generic.List<ThrowdownIsland.Toy>();

        /// <summary>
        /// Which meshes each car was drawing, and how long each has left.
        /// </summary>
        private readonly Dictionary<VehicleActor, (GameObject Renderer, int Life)[]> falling
            = new Dictionary<VehicleActor, (GameObject, int)[]>();

        private int warnedPulse = -1;

        private readonly VehicleTuning[] archetypeCache
            = new VehicleTuning[3];

        private readonly System.Collections.Generic.Dictionary<int, double> pointsCarried
            = new System.Collections.Generic.Dictionary<int, double>();

        private readonly System.Collections.Generic.Dictionary<int, (VehicleActor Host, float Over)> prey
            = new System.Collections.Generic.Dictionary<int, (VehicleActor, float)>();

        private readonly System.Collections.Generic.List<HordeEvent> hordeEvents
            = new System.Collections.Generic.List<HordeEvent>();

        private readonly System.Collections.Generic.List<HordeCar> hordeCars
            = new System.Collections.Generic.List<HordeCar>();

        /// <summary>Where each body's goal last was, and when.</summary>
        private readonly System.Collections.Generic.Dictionary<int,
            (UnityEngine.Vector3 At, float Time)> hordeGoals
            = new System.Collections.Generic.Dictionary<int,
                (UnityEngine.Vector3, float)>();

        /// <summary>The horde's last freeze of the island.</summary>
        private float lastHordeFreeze = float.NegativeInfinity;

        private (int, int, int, int, int) hordeLineKey
            = (-1, 0, 0, 0, 0);

        /// <summary>Shortest road distance from the flag to the destination.</summary>
        [Tooltip("Shortest road distance from flag to destination. Arena-specific: "
            + "the fixture uses 135 m.")]
        [Min(1)] public float MinDestinationDistance = 135f;
        /// <summary>Spacing rule: with centre-of-pack placement no
        /// participant may start within this many metres of the flag.</summary>
        [Tooltip("With centre-of-pack placement, no participant may start closer "
            + "than this to the flag.")]
        [Min(0)] public float MinFlagDistance = 80f;

        /// <summary>
        /// Update indexes this list by LocalParticipant and by CarrierId.Value, so its positions
        /// stand for participant ids.
        /// </summary>
        private readonly System.Collections.Generic.List<VehicleActor> vehicles
            = new System.Collections.Generic.List<VehicleActor>();
        /// <summary>
        /// Everything listed here is destroyed in OnDestroy.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Object> ownedResources
            = new System.Collections.Generic.List<UnityEngine.Object>();
        public System.Collections.Generic.List<System.Numerics.Vector3> BallPath
        {
            get;
        } = new System.Collections.Generic.List<System.Numerics.Vector3>();

        /// <summary>The frontmost ball after a move is the car it is heading
        /// into; -1 with none out.</summary>
        public int BallGoingInto { get; private set; } = -1;

        /// <summary>What the path was last drawn for, so a step that left the ball
        /// where it was does not rebuild its marks.</summary>
        private int ballLineKey = int.MinValue;

        /// <summary>
        /// Contacts held until every participant has been advanced, so all move against the
        /// same frame's positions rather than the first mover leading the tick.
        /// </summary>
        private readonly System.Collections.Generic.List<HitReport> pendingHits
            = new System.Collections.Generic.List<HitReport>();

        private double hotMovesAt = double.NegativeInfinity;
        private float startRadius = -1f;

        /// <summary>
        /// Each material dictionary keeps one material per key, so equal colours and settings share
        /// a single material.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Color,
            UnityEngine.Material> sharedMaterials
            = new System.Collections.Generic.Dictionary<UnityEngine.Color, UnityEngine.Material>();
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Color,
            UnityEngine.Material> paintMaterials
            = new System.Collections.Generic.Dictionary<UnityEngine.Color, UnityEngine.Material>();
        private readonly System.Collections.Generic.Dictionary<(UnityEngine.Color, float, float),
            UnityEngine.Material> glowMaterials
            = new System.Collections.Generic.Dictionary<(UnityEngine.Color, float, float), UnityEngine.Material>();
        private readonly System.Collections.Generic.Dictionary<(UnityEngine.Color, float, float),
            UnityEngine.Material> glintMaterials
            = new System.Collections.Generic.Dictionary<(UnityEngine.Color, float, float), UnityEngine.Material>();

        private readonly System.Collections.Generic.Dictionary<(UnityEngine.Color, float),
            UnityEngine.Material> chevronMaterials
            = new System.Collections.Generic.Dictionary<(UnityEngine.Color, float), UnityEngine.Material>();

        private readonly System.Collections.Generic.Dictionary<UnityEngine.Color,
            UnityEngine.Material> carShared
            = new System.Collections.Generic.Dictionary<UnityEngine.Color, UnityEngine.Material>();

        /// <summary>
        /// Keyed by the source material rather than by colour.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Material,
            UnityEngine.Material> carCopies
            = new System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material>();
        private readonly System.Collections.Generic.Dictionary<UnityEngine.Material,
            UnityEngine.Material> carTextured
            = new System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material>();

        /// <summary>
        /// Runs the match's set-up behind the loading screen, reporting each stage
        /// with its share of the wait, with the world held until it is done.
        /// </summary>
        private IEnumerator SetUpBehind(float at, LoadingScreen screen, Func<IEnumerator<string>> setUp)
        {
            // The shares add up to 4.2.
            float total = 0f;
            foreach (var part in SetUpParts)
                total += part.Share;
            // Maps a running share into the bar's span from at to 1. With at = 0.2, "parking the
            // cars" starts after 2.1 of 4.2, at 0.6, and ends at 0.2 + 0.8 × 3.9/4.2, about 0.94.
            float Share(float seconds) => at + (1 - at) * seconds / total;

            screen.Report(at, Loc.T(SetUpParts[0].Name), Share(SetUpParts[0].Share));
            screen.Done();
            // Two empty yields let two frames pass before the set-up starts.
            yield return null;
            yield return null;

            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The held world is kept in heldPhysics for the length of the set-up and cleared in
            // the finally block.
            var held = HoldWorld();
            heldPhysics = held;
            try
            {
                // The steps yield stage names that are compared with SetUpParts' names. A name
                // that matches none leaves share at 0 and before at the full 4.2, so it reports 1
                // to 1.
                var steps = setUp();
                while (steps.MoveNext())
                {
                    float before = 0f, share = 0f;
                    foreach (var (name, weight) in SetUpParts)
                    {
                        if (name == steps.Current)
                        {
                            share = weight;
                            break;
                        }
                        before += weight;
                    }
                    screen.Report(Share(before), Loc.T(steps.Current), Share(before + share));
                    yield return null;
                }
            }
            finally
            {
                // Runs whether the steps finish or throw, so the world is given back in both
                // cases.
                GiveWorldBack(held);
                heldPhysics = null;
            }

            Debug.Log(string.Format("[Cyviro] The match set up in {0:0.0} s.", clock.Elapsed.TotalSeconds));
            // Update does not run until the set-up has finished.
            enabled = true;
            screen.Finish();
            // Waits in real seconds, unaffected by timeScale, before the screen is destroyed.
            yield return new WaitForSecondsRealtime(ScrumAtEdge);
            Destroy(screen.gameObject);
        }

        /// <summary>The load's progress, shared between the loader and the screen.</summary>
        private sealed class LoadProgress
        {
            /// <summary>
            /// value, next and step are read and written only under the lock, so Read never returns
            /// a mix of two Set calls.
            /// </summary>
            private float value;
            private float next;
            private string step = "reading the map";
            /// <summary>
            /// Volatile, for a single float read outside the lock.
            /// </summary>
            public volatile float World = 0.15f;

            public void Set(float at, string what, float until)
            {
                lock (this)
                {
                    value = at;
                    step = what;
                    next = until;
                }
            }

            /// <summary>
            /// Returns a copy of all three values taken at one moment.
            /// </summary>
            public (float, string, float) Read()
            {
                lock (this)
                {
                    return (value, step, next);
                }
            }
        }

        private struct Gathering
        {
            public VehicleActor User;
            public PowerUpDefinition PowerUp;
            public float At, Reach, Strength;
        }
    }
}
