using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cyviro.Core;
using Cyviro.World;
using Unity.Profiling;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A car that drives the street graph with its own arcade physics. There is no steering
    /// animation: it reads where the road goes next and turns the body towards the lane.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class TrafficCar : MonoBehaviour
    {
        public enum TrafficProfile
        {
            Sedan = 0,
            Hatch = 1,
            Van = 2,
            Truck = 3,
            Bus = 4,
            Emergency = 5,
        }

        /// <summary>
        /// Hits of the look-ahead box cast, reused every step.
        /// </summary>
        static readonly RaycastHit[] ahead = new RaycastHit[32];

        static readonly ProfilerMarker DrivingMarker = new ProfilerMarker("Cyviro.Traffic");

        const float FlashRate = 2.6f, SirenVolume = 0.55f;
        public const float SirenNear = 8f, SirenReach = 110f;

        /// <summary>
        /// Loudness over distance: full near a car, gone by <c>SirenReach</c>.
        /// </summary>
        static AnimationCurve sirenFalloff;

        float yieldUntil, passUntil, shovedUntil, callChangesAt;

        const float PullOver = 1.8f, PullOverSpeed = 2.5f, YieldFor = 3f, CallReach = 25f;
        const float PassFor = 4f, ShovedFor = 1.5f;

        /// <summary>
        /// How long an emergency vehicle stays on call, and off call.
        /// </summary>
        const float CallMin = 25f, CallMax = 50f, QuietMin = 25f, QuietMax = 55f;

        /// <summary>
        /// The same for a police car.
        /// </summary>
        const float PatrolCallMin = 15f, PatrolCallMax = 30f, PatrolMin = 45f, PatrolMax = 100f;
        bool calling;
        Renderer[] beaconsRed = Array.Empty<Renderer>();
        Renderer[] beaconsBlue = Array.Empty<Renderer>();
        Material redOn, blueOn, beaconOff;
        int flashShown = -1;
        AudioSource siren;
        SirenDuty sirenDuty;
        Light flash;

        const float LineBraking = 3f, AmberBraking = 4.5f, YieldSpeed = 4f, StopFor = 0.8f;

        /// <summary>
        /// The longest a car waits for crossing traffic at a stop or yield line before it
        /// goes anyway, so busy crossing traffic cannot starve a side road forever.
        /// </summary>
        const float LongestWait = 6f, LookFor = 70f, Near = 4f;
        int stoppedAt = -1;
        float waitingSince = -1f;

        /// <summary>
        /// Roll-off of the siren over <c>SirenReach</c>: full within <c>SirenNear</c>, then
        /// falling with distance, and silent at the edge.
        /// </summary>
        public static AnimationCurve SirenFalloff()
        {
            // Volume is a 1/distance law capped at 1 inside SirenNear, times a fade of 1 -
            // (d/SirenReach)² that reaches zero at SirenReach. At 8 m it gives 1 × (1 - 0.0053) ≈
            // 0.995, and at 55 m it gives 0.145 × 0.75 ≈ 0.109.
            float Volume(float distance) => Mathf.Min(1f, SirenNear / Mathf.Max(distance, 0.01f))
                * (1f - distance / SirenReach * (distance / SirenReach));
            // The curve is built once and shared by every siren; later calls return the cached
            // instance.
            if (sirenFalloff != null) return sirenFalloff;
            Keyframe[] keys = new Keyframe[25];
            for (int i = 0; i < keys.Length; i++)
            {
                // Keys are spaced on a square law, so they bunch up near the car where the volume
                // changes fastest. Key 1 sits at 110 × (1/24)² ≈ 0.19 m and key 12 at 110 × 0.25 =
                // 27.5 m.
                float distance = SirenReach * Mathf.Pow(i / (keys.Length - 1f), 2f);
                float below = Mathf.Max(0f, distance - 0.05f), above = distance + 0.05f;
                // The slope comes from a central difference of ±0.05 m in world metres. It is
                // multiplied by SirenReach because the key times are normalised to 0..1, so the
                // tangent must be per unit of normalised distance.
                float slope = (Volume(above) - Volume(below)) / (above - below) * SirenReach;
                keys[i] = new Keyframe(distance / SirenReach, Volume(distance), slope, slope);
            }
            return sirenFalloff = new AnimationCurve(keys);
        }

        bool Emergency => Profile == TrafficProfile.Emergency;
        public bool OnCall => Emergency && (calling || Pursuing);

        /// <summary>
        /// Speed limit for the junction ahead: the next node's, or the one after it when
        /// that is in view.
        /// </summary>
        float JunctionLimit(Vector3 position, float speed)
        {
            // Without traffic rules there is no junction limit at all.
            Traffic traffic = arena.Traffic;
            if (traffic == null) return float.PositiveInfinity;
            Vector3 stopLine = arena.NodePosition(to);
            float distance = Flat(stopLine - position).magnitude;
            // If the node being driven to is itself a junction, it governs. Otherwise the car
            // looks one node further on, but only while that node is within LookFor.
            if (traffic.JunctionAt(to) != null) return Limit(traffic, to, from, distance, speed);
            if (distance > LookFor) return float.PositiveInfinity;
            // The distance to the node after next is measured along the road: to the stop node
            // first, then across to the next one.
            return Limit(traffic, next, to, distance + Flat(arena.NodePosition(next) - stopLine).magnitude, speed);
        }

        float Limit(Traffic traffic, int node, int cameFrom, float distance, float speed)
        {
            Junction junction = traffic.JunctionAt(node);
            // Every path that gives no limit also clears the wait timer, so a wait started at one
            // line never carries over to the next junction.
            if (junction == null || distance > LookFor) return Waiting(false);
            Vector3 arrival = arena.NodePosition(cameFrom);
            JunctionArm arm = JunctionPlan.ArmTowards(junction, arrival.x, arrival.z);
            if (arm == null) return Waiting(false);
            // Signal arms act as yield arms while the signals are not shown.
            ArmRule rule = arm.Rule == ArmRule.Signal && !traffic.SignalsShown ? ArmRule.Yield : arm.Rule;
            // The distance is measured from the car's front bumper to the stop line. Once the car
            // is more than 1 m past the line, the junction no longer holds it.
            float line = distance - arm.StopLine - halfSize.z;
            if (rule == ArmRule.Go || line < -1f) return Waiting(false);
            if (rule == ArmRule.Stop)
            {
                // After a car has made its stop here, the stop sign releases it until it stops at
                // another node.
                if (stoppedAt == node) return Waiting(false);
                // The car must stand within 1.5 m of the line, nearly still, for StopFor scaled by
                // 1 to 2 through blinkPhase, so queued cars do not all move off together. After
                // that it goes when the junction is clear, or after LongestWait regardless.
                if (line < 1.5f && speed < 0.4f && Waited() >= StopFor * (1 + blinkPhase)
                    && (Waited() > LongestWait || !traffic.Crossed(junction, Body)))
                {
                    // The car has made its stop at this junction and may go.
                    stoppedAt = node;
                    return Waiting(false);
                }
                return Stopping(line);
            }
            if (rule != ArmRule.Signal)
            {
                // A yield or open arm stops the car only close to the line, only while crossing
                // traffic is present, and only until LongestWait has passed.
                if (line < Near && traffic.Crossed(junction, Body) && Waited() < LongestWait) return Stopping(line);
                // While still far from the line, the wait timer is kept at zero so time spent
                // approaching never counts as waiting.
                if (line >= Near) Waiting(false);
                // A yield arm, as every road into a roundabout is, caps entry speed at
                // sqrt(16 + 6 × distance). That is 4 m/s at the line and 8 m/s 8 m out.
                return rule == ArmRule.Yield ? (float)Math.Sqrt(16 + 6 * Math.Max(0, line)) : float.PositiveInfinity;
            }
            // Signal: go on green, and on amber when it is too late to stop at the line.
            Waiting(false);
            SignalLight light = junction.Light(arm.Phase, TrafficSignals.Clock);
            if (light == SignalLight.Green) return float.PositiveInfinity;
            // On amber the car carries on only if its braking distance v²/(2 × AmberBraking) is
            // already beyond the line. At 10 m/s that distance is about 11.1 m.
            if (light == SignalLight.Amber && line < speed * speed / (2 * AmberBraking)) return float.PositiveInfinity;
            return Stopping(line);
        }

        float Waited()
        {
            // The first call starts the timer. Waiting(false) resets it to -1.
            if (waitingSince < 0) waitingSince = Time.time;
            return Time.time - waitingSince;
        }

        float Waiting(bool still)
        {
            if (!still) waitingSince = -1f;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// This is the speed from which LineBraking stops the car 0.2 m short of the line. With 5.2
        /// m to go it gives sqrt(2 × 3 × 5) ≈ 5.5 m/s.
        /// </summary>
        static float Stopping(float line) => line <= 0.2f ? 0 : Mathf.Sqrt(2 * LineBraking * (line - 0.2f));

        public bool Police { get; private set; }

        /// <summary>
        /// Whether this police car is chasing a suspect.
        /// </summary>
        public bool Pursuing => suspect != null;
        public Rigidbody Suspect => suspect;

        /// <summary>
        /// A police car rests a while after every chase before it takes another.
        /// </summary>
        public bool CanPursue => Police && gameObject.activeInHierarchy && !Wrecked
            && !HazardParked && !Pursuing && Time.time >= restUntil;

        const float ChaseTop = 30, ChaseAcceleration = 8, ChaseBraking = 12, ChaseTurn = 2.4f, ChaseTurnSpeed = 12;
        const float DirectRange = 40, LeaveRange = 55, SightFor = 1f, LoseRange = 130, LoseAfter = 4f;
        const float StoppedSpeed = 2.5f, StoppedNear = 10, StoppedAfter = 1.5f;
        const float ChaseFor = 40, ChaseRest = 20, RearWheel = 1.8f, Beside = 2.6f;

        Rigidbody suspect;
        float chaseUntil, lostFor, stoppedFor, blindFor, restUntil;
        bool offRoad;

        /// <summary>
        /// Whether an emergency vehicle starts on call, and when that changes.
        /// </summary>
        void StartCalls(bool hazardParked)
        {
            // A police car starts on call a quarter of the time, other emergency vehicles half the
            // time. Ordinary cars never call.
            calling = Emergency && random.NextDouble() < (Police ? 0.25 : 0.5);
            ScheduleCall();
            // A new call state changes the cruise speed, because RandomCruise depends on OnCall. A
            // parked car keeps its speed.
            if (Emergency && !hazardParked) cruise = RandomCruise(random);
        }

        void ScheduleCall()
        {
            float Between(float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());
            callChangesAt = Time.time + (Police
              ? (calling ? Between(PatrolCallMin, PatrolCallMax) : Between(PatrolMin, PatrolMax))
              : (calling ? Between(CallMin, CallMax) : Between(QuietMin, QuietMax)));
        }

        void TurnCalls()
        {
            // A chase holds the call state, so calling does not toggle mid-chase.
            if (!Emergency || Pursuing || Time.time < callChangesAt) return;
            calling = !calling;
            ScheduleCall();
            if (!HazardParked) cruise = RandomCruise(random);
        }

        /// <summary>
        /// Called by an emergency vehicle close behind, rather than discovered here: a scan
        /// over every car in the town, every tick, would cost more than the behaviour is worth.
        /// </summary>
        public void MakeWay() { yieldUntil = Time.time + YieldFor; }
        bool Yielding => Time.time < yieldUntil;

        bool Shoved => Time.time < shovedUntil;

        /// <summary>
        /// A car pushed by an emergency vehicle on call lets itself be pushed and makes way.
        /// </summary>
        void ShovedBy(TrafficCar other)
        {
            // Cars on call are never pushed aside, and only a car on call can push one.
            if (OnCall || !other.OnCall) return;
            shovedUntil = Time.time + ShovedFor;
            MakeWay();
        }

        /// <summary>
        /// The lane offset as driven: an emergency vehicle keeps to the middle of the road, or
        /// swings out to pass, and a car making way pulls over to the side.
        /// </summary>
        float Steered(float offset)
        {
            if (HazardParked) return offset;
            // On call, the lane offset is halved towards the centre line, or mirrored to 60% on
            // the other side while passing.
            if (OnCall) return offset * (Time.time < passUntil ? -0.6f : 0.5f);
            if (!Yielding) return offset;
            // Pulling over pushes the car PullOver metres further out, on whichever side its lane
            // already lies.
            return offset + Mathf.Sign(offset) * PullOver;
        }

        /// <summary>
        /// Asks the car ahead to make way, and passes it when it is barely moving.
        /// </summary>
        void ClearTheWay(Rigidbody ahead, float distance)
        {
            if (ahead == null || distance > CallReach) return;
            if (ahead.TryGetComponent(out TrafficCar car) && !car.OnCall) car.MakeWay();
            // A car ahead at under 3 m/s is passed for PassFor seconds rather than waited behind.
            if (Flat(ahead.linearVelocity).magnitude < 3f) passUntil = Time.time + PassFor;
        }

        public void Pursue(Rigidbody offender)
        {
            // Renewing the same suspect only extends the chase deadline. Counters, route and speed
            // are reset only for a new suspect.
            bool retasked = suspect != offender;
            suspect = offender;
            chaseUntil = Time.time + ChaseFor;
            if (!retasked) return;
            lostFor = stoppedFor = blindFor = 0;
            cruise = ChaseTurnSpeed * 2.5f;
            yieldUntil = 0;
            // The route is left alone while off road; Rejoin picks one later.
            if (offRoad || arena == null) return;

            // Turn round when the offender is behind, rather than driving away from him.
            if (Vector3.Dot(Flat(arena.NodePosition(to) - arena.NodePosition(from)), Flat(offender.position - Body.position)) < 0)
            { int aside = to; to = from; from = aside; }
            // next is chosen by nearness to the suspect, not at random.
            next = Toward(from, to);
        }

        /// <summary>
        /// Leaves the road to close in on the suspect beside his rear wheel. Returns false
        /// while the car should follow the road instead.
        /// </summary>
        bool Chase()
        {
            if (suspect == null || !suspect.gameObject.activeInHierarchy) { EndChase(false); return false; }
            Vector3 here = Body.position, there = suspect.position;
            Vector3 gap = Flat(there - here);
            float distance = gap.magnitude;
            Vector3 velocity = Flat(suspect.linearVelocity);
            float speed = velocity.magnitude;
            float dt = Time.fixedDeltaTime;
            // The chase ends after the suspect has been beyond LoseRange for LoseAfter seconds, or
            // has stood nearly still and close for StoppedAfter, or when chaseUntil passes. Only
            // the standing-still case counts as stopped.
            lostFor = distance > LoseRange ? lostFor + dt : 0;
            stoppedFor = distance < StoppedNear && speed < StoppedSpeed ? stoppedFor + dt : 0;
            if (stoppedFor > StoppedAfter || lostFor > LoseAfter || Time.time > chaseUntil)
            { EndChase(stoppedFor > StoppedAfter); return false; }

            bool sees = distance < LeaveRange && InSight(there);
            blindFor = sees ? 0 : blindFor + dt;
            // Leaving the road needs the suspect within DirectRange and in sight. Once off road,
            // the car stays there out to LeaveRange and through up to SightFor seconds without
            // sight. The gap between the two ranges keeps it from switching back and forth.
            bool stayOn = offRoad ? distance < LeaveRange && blindFor < SightFor : distance < DirectRange && sees;
            if (!stayOn) { if (offRoad) Rejoin(); return false; }
            offRoad = true;

            // Below 2 m/s the suspect's velocity is too small to give a heading, so his facing is
            // used instead.
            Vector3 heading = speed > 2f ? velocity / speed : Flat(suspect.transform.forward).normalized;
            // This is the suspect's right-hand side, on the ground plane.
            Vector3 right = new Vector3(heading.z, 0, -heading.x);
            Vector3 wheel = there - heading * RearWheel;
            Vector3 sideMens = Flat(here - wheel);
            // The car approaches on whichever side of the suspect it already is.
            int side = Vector3.Dot(sideMens, right) >= 0 ? 1 : -1;
            float fore = Vector3.Dot(sideMens, heading);

            // Lined up close behind, it tucks in beside the rear wheel; otherwise it heads for
            // a point beside him and a little behind.
            bool tucked = fore > -3 && fore < 2.5f && Mathf.Abs(Vector3.Dot(sideMens, right)) < Beside + 0.6f;
            Vector3 corner = tucked ? wheel + heading * 2 : wheel + right * (side * Beside) - heading * 0.8f + velocity * 0.3f;
            float want = tucked ? speed + 2 : speed + Mathf.Clamp(distance * 0.6f, 3, 14);
            // A suspect who has stopped close by is not rammed: the car holds still beside him.
            if (speed < StoppedSpeed && distance < StoppedNear) want = 0;
            Vector3 towards = Flat(corner - here);
            Vector3 forward = Flat(transform.forward).normalized;
            towards = towards.sqrMagnitude > 0.01f ? towards.normalized : forward;
            Drive(towards, Mathf.Min(want, ChaseTop), Flat(Body.linearVelocity).magnitude, forward,
                ChaseAcceleration, ChaseBraking, ChaseTurn);
            return true;
        }

        /// <summary>
        /// Whether nothing solid lies between this car and the suspect.
        /// </summary>
        bool InSight(Vector3 there) => !Physics.Linecast(
            Body.position + Vector3.up * 1.4f, there + Vector3.up * 1.2f, -197, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// The next node that lies nearest to the suspect.
        /// </summary>
        int Toward(int previous, int node)
        {
            IReadOnlyList<RoadEdge> edges = arena.Graph.Outgoing(node);
            // At a dead end the car turns back.
            if (edges.Count == 0) return previous;
            int best = edges[0].To;
            float nearest = float.PositiveInfinity;
            foreach (RoadEdge edge in edges)
            {
                // This goes to the nearest node, not the nearest along the road, so it can pick a
                // branch that later turns away from the suspect.
                float distance = (arena.NodePosition(edge.To) - suspect.position).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                best = edge.To;
            }
            return best;
        }

        /// <summary>
        /// Back onto the street from the nearest node.
        /// </summary>
        void Rejoin()
        {
            offRoad = false;
            from = arena.NearestNode(Body.position);
            // -1 means no previous node, so any outgoing road may be taken, including one doubling
            // back.
            to = Pursuing ? Toward(-1, from) : Choose(-1, from);
            next = Choose(from, to);
        }

        void EndChase(bool stopped)
        {
            // The suspect is kept so the traffic system can be told whose chase ended after the
            // field is cleared.
            Rigidbody ended = suspect;
            suspect = null;
            restUntil = Time.time + ChaseRest;
            calling = false;
            ScheduleCall();
            cruise = RandomCruise(random);
            // Rejoin reads the graph from the current position, so it is skipped when the car is
            // inactive or has no arena.
            if (offRoad && arena != null && gameObject.activeInHierarchy) Rejoin();
            offRoad = false;
            if (arena != null && arena.Traffic != null) arena.Traffic.ChaseEnded(ended, stopped);
        }

        void OnDisable()
        {
            // This ends a chase still running, so the traffic system hears of it when the car is
            // disabled.
            if (Pursuing) EndChase(false);
        }

        const float TurnSpeed = 6f, Acceleration = 4f, Braking = 9f;
        const float LookAhead = 7f, SwitchRadius = 7f, SharpTurn = 35f;
        const float WreckSpeed = 6f, HitReported = 4f;
        const float HonkRange = 22f, HonkClosing = 13f, HonkCooldown = 8f;

        PrototypeArena arena;
        System.Random random;
        int from, to, next;
        float lane, cruise, rolled;
        int laneIndex;
        bool laneOnLeft;
        Func<Vector3, float> widthAt;
        Func<Vector3, Vector3, float> reachAt;
        TrafficTrailer trailer;
        Material lightsOff, lightsOn, hazard, deadLamp;
        Renderer[] tyreSprays;
        float sprayLevel;
        HeadlightRain rain;
        AudioSource engine, horn;
        float nextHonk, blinkPhase, flashHighBeamsUntil;
        int doubleHonkRemaining;
        float nextDoubleHonkTime;
        Vector3 halfSize;

        public Rigidbody Body { get; private set; }
        public TrafficProfile Profile { get; private set; }

        /// <summary>
        /// Stopped at the roadside with the hazards blinking, until something hits it.
        /// </summary>
        public bool HazardParked { get; private set; }

        public bool Wrecked { get; private set; }

        /// <summary>
        /// When the car was wrecked, for deciding when the arena is cleared out.
        /// </summary>
        public float WreckedAt { get; private set; }

        /// <summary>
        /// The range of cruising speeds for this type of vehicle.
        /// </summary>
        public float CruiseSpeedMin => Profile == TrafficProfile.Emergency ? 14
            : Profile == TrafficProfile.Truck || Profile == TrafficProfile.Bus ? 7
            : Profile == TrafficProfile.Van ? 7.5f
            : Profile == TrafficProfile.Hatch ? 12 : 10;
        public float CruiseSpeedMax => Profile == TrafficProfile.Emergency ? 17
            : Profile == TrafficProfile.Truck || Profile == TrafficProfile.Bus ? 9
            : Profile == TrafficProfile.Van ? 9.5f
            : Profile == TrafficProfile.Hatch ? 15 : 12.5f;

        /// <summary>
        /// What a car cruises at: between the profile's own limits, rather than every car
        /// sharing one. An emergency vehicle off call drives like ordinary traffic.
        /// </summary>
        public float RandomCruise(System.Random rng) => Emergency && !OnCall
            ? Mathf.Lerp(10f, 12.5f, (float)rng.NextDouble())
            : Mathf.Lerp(CruiseSpeedMin, CruiseSpeedMax, (float)rng.NextDouble());

        /// <param name="model">
        /// A body model, or null for a plain box.
        /// </param>
        public void Build(PrototypeArena owner, GameObject model, Color paint, PhysicsMaterial contact, int seed)
        {
            arena = owner;
            random = new System.Random(seed);
            // The car goes on layer 6. The look-ahead box cast and the ground ray use layer masks
            // that rely on this.
            gameObject.layer = 6;
            Body = GetComponent<Rigidbody>();
            string body = model ? model.name : "";
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            // A low centre of mass keeps the arcade steering from rolling the car.
            Body.centerOfMass = new Vector3(0, 0.45f, 0);

            // Lamp materials follow the scene's car light glow.
            float glow = owner != null && owner.Look != null ? owner.Look.CarLightGlow : 1;
            lightsOff = owner != null ? owner.GlowMaterial(new Color(0.35f, 0.05f, 0.05f), glow * 0.5f) : null;
            lightsOn = owner != null ? owner.GlowMaterial(new Color(1f, 0.12f, 0.08f), glow) : null;
            hazard = owner != null ? owner.GlowMaterial(new Color(1f, 0.55f, 0.1f), glow) : null;
            // What every lamp shows while the power is cut.
            deadLamp = owner != null ? owner.SharedMaterial(new Color(0.04f, 0.04f, 0.045f)) : null;
            blinkPhase = (float)random.NextDouble();

            engine = Voice(ProceduralSounds.Engine, 0.2f);
            // The horn has no loop clip and plays only one-shots.
            horn = Voice(null, 1);

            Bounds area;
            List<Renderer> reds = new List<Renderer>(), blues = new List<Renderer>();
            BoxCollider bodyCollider;
            if (model != null)
            {
                GameObject shown = Instantiate(model, transform);
                shown.name = "Model";

                // Taxis, emergency vehicles and buses keep their own paintwork.
                Material livery = OwnLivery(body) ? null : Livery(seed);

                Renderer[] found = shown.GetComponentsInChildren<Renderer>();

                // A trailer's renderers are measured in its own space and get their own collider.
                Transform trailer = FindIn(shown.transform, "Trailer");
                // The bounds start as a point 0.7 m up, so an empty model still gives a box.
                // Renderer bounds are world-space and are brought into the car's local space.
                area = new Bounds(Vector3.up * 0.7f, Vector3.zero);
                Bounds behind = new Bounds();
                List<Renderer> backLights = new List<Renderer>();
                foreach (Renderer renderer in found)
                {
                    if (trailer != null && renderer.transform.IsChildOf(trailer))
                    {
                        behind.Encapsulate(trailer.InverseTransformPoint(renderer.bounds.min));
                        behind.Encapsulate(trailer.InverseTransformPoint(renderer.bounds.max));
                    }
                    else
                    {
                        area.Encapsulate(transform.InverseTransformPoint(renderer.bounds.min));
                        area.Encapsulate(transform.InverseTransformPoint(renderer.bounds.max));
                    }
                    Material[] materials = renderer.sharedMaterials;
                    Material[] dark = new Material[materials.Length];
                    bool hasLamp = false;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // The slot name is read before the material is replaced, since the
                        // replacement has another name.
                        string slot = materials[i] ? materials[i].name : "";
                        materials[i] = Material(materials[i], paint, glow, livery);
                        bool isLamp = slot == "Headlight" || slot == "BrakeLight"
                            || slot.StartsWith("Beacon");
                        // Lamp slots get the dead material for power cuts. Other slots keep their
                        // lit material.
                        dark[i] = isLamp ? deadLamp : materials[i];
                        hasLamp |= isLamp;
                    }
                    renderer.sharedMaterials = materials;
                    // A renderer is kept for power cuts only if it has at least one lamp slot.
                    if (hasLamp) lamps.Add((renderer, materials, dark));

                    // Car bodies cast no live shadow: the contact shadow stands in.
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                    // Brake lamps glow only while the car is braking; beacons flash on call.
                    if (renderer.name.StartsWith("BrakeLight")) backLights.Add(renderer);
                    if (renderer.name == "BeaconRed") reds.Add(renderer);
                    if (renderer.name == "BeaconBlue") blues.Add(renderer);
                }
                brakeLights = backLights.ToArray();

                // A trailer under 1 m deep is ignored and counted as part of the body.
                if (trailer != null && behind.size.z > 1f) AddTrailer(trailer, behind, contact);

                List<Transform> spinners = new List<Transform>();
                foreach (Transform piece in shown.GetComponentsInChildren<Transform>())
                    if (piece.name == "Spinner" && piece.parent != null
                        && piece.parent.name.StartsWith("Wheel")) spinners.Add(piece);
                wheels = spinners.ToArray();
                // The roll rate in Update divides by this radius, so it never falls below 0.1 m.
                wheelRadius = TyreRadius(wheels);
            }
            else
            {
                GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Collider grounded = block.GetComponent<Collider>();
                // The cube's own collider is removed; the car's BoxCollider below is the only body
                // shape. Destroy is deferred at play time, so DestroyImmediate is used in the
                // editor.
                if (Application.isPlaying) Destroy(grounded);
                else DestroyImmediate(grounded);
                block.transform.SetParent(transform, false);
                block.transform.localPosition = Vector3.up * 0.75f;
                block.transform.localScale = new Vector3(1.9f, 1.4f, 4.4f);
                if (owner != null) block.GetComponent<Renderer>().sharedMaterial = owner.SharedMaterial(paint);
                area = new Bounds(Vector3.up * 0.75f, new Vector3(1.9f, 1.4f, 4.4f));
            }

            // The profile has to be set before mass, cruise speeds and BuildEmergency read it.
            Profile = ProfileOf(body, area.size);
            Police = Named(body, "Police");
            Body.mass = MassOf(Profile);

            // One box from the shell's rim to its roof, centred so it rests on the road.
            bodyCollider = gameObject.AddComponent<BoxCollider>();
            // The collider runs from 0.02 m to the roof, so it clears the road. It is slightly
            // narrower and shorter than the shell so neighbouring cars do not snag.
            bodyCollider.center = new Vector3(area.center.x, (area.max.y + 0.02f) / 2, area.center.z);
            bodyCollider.size = new Vector3(area.size.x * 0.95f, area.max.y - 0.02f, area.size.z * 0.97f);
            bodyCollider.sharedMaterial = contact;
            halfSize = bodyCollider.size / 2;

            BuildEmergency(reds, blues, area);

            // One soft shadow per car rather than a live shadow each.
            if (owner != null && ContactShadows.For(owner.Look))
                ContactShadows.Attach(transform, 0, new Vector2(halfSize.x + 0.4f, halfSize.z + 0.5f), owner.Look.ContactShadow);

            // One glint per main lamp, over whatever shows that model's headlight.
            if (owner != null && Glints.For(owner.Look))
                Glints.OnHeadlights(transform, lamps.ConvertAll(lamp => lamp.model),
                    owner.GlintMaterial(new Color(1f, 0.93f, 0.8f) * 0.8f, 0, 0.5f), glints, true);

            // A rain board at the front bumper, lit by the headlights.
            if (owner != null && HeadlightRain.For(owner.Look))
                rain = HeadlightRain.Attach(transform,
                    new Vector3(-area.extents.x * 0.7f, 0.6f, area.max.z),
                    new Vector3(area.extents.x * 0.7f, 0.6f, area.max.z), 0f, 100, 0.5f);

            if (owner != null && TyreSpray.For(owner.Look))
            {
                Vector3[] contacts = { new Vector3(-halfSize.x * 0.7f, 0.12f, -halfSize.z), new Vector3(halfSize.x * 0.7f, 0.12f, -halfSize.z) };
                tyreSprays = TyreSpray.Attach(transform, contacts, owner.Look.TyreSpray);
            }
        }

        internal static TrafficProfile ProfileOf(string name, Vector3 size)
        {
            if (Named(name, "Ambulance") || Named(name, "Police") || Named(name, "Firetruck"))
                return TrafficProfile.Emergency;
            if (Named(name, "Bus")) return TrafficProfile.Bus;
            // Anything longer than 7 m counts as a truck, whatever its name.
            if (Named(name, "Truck") || size.z > 7) return TrafficProfile.Truck;
            if (name.IndexOf("Van", StringComparison.OrdinalIgnoreCase) >= 0) return TrafficProfile.Van;
            if (name.IndexOf("Hatch", StringComparison.OrdinalIgnoreCase) >= 0) return TrafficProfile.Hatch;
            if (name.IndexOf("Sedan", StringComparison.OrdinalIgnoreCase) >= 0) return TrafficProfile.Sedan;
            // Unnamed models are sized up: over 5.4 m long or 2.1 m tall is a van, under 4.1 m
            // long a hatch, otherwise a sedan.
            return size.z > 5.4f || size.y > 2.1f ? TrafficProfile.Van : size.z < 4.1f ? TrafficProfile.Hatch : TrafficProfile.Sedan;
        }

        public static float MassOf(TrafficProfile profile)
        {
            return profile == TrafficProfile.Bus ? 11000
                : profile == TrafficProfile.Emergency ? 3200
                : profile == TrafficProfile.Truck ? 9000
                : profile == TrafficProfile.Van ? 2100
                : profile == TrafficProfile.Hatch ? 950 : 1350;
        }

        static bool Named(string value, string part) =>
            value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// A taxi, an ambulance, a police car, a fire truck or a bus keeps its own paint.
        /// </summary>
        internal static bool OwnLivery(string name) => Named(name, "Taxi") || Named(name, "Ambulance")
            || Named(name, "Police") || Named(name, "Firetruck") || Named(name, "Bus");

        static Transform FindIn(Transform root, string name)
        {
            foreach (Transform piece in root.GetComponentsInChildren<Transform>(true))
                if (piece.name == name) return piece;
            return null;
        }

        static float TyreRadius(Transform[] spinners)
        {
            float radius = 0;
            foreach (Transform spinner in spinners)
                foreach (MeshFilter filter in spinner.GetComponentsInChildren<MeshFilter>())
                    if (filter.sharedMesh) radius = Mathf.Max(radius, filter.sharedMesh.bounds.extents.y * filter.transform.lossyScale.y);
            // When no wheel mesh is found the radius falls back to 0.34 m.
            return radius > 0.1f ? radius : 0.34f;
        }

        /// <summary>
        /// A trailer is its own body: it gets its own collider at the hitch, and its own
        /// contact shadow, so it follows the truck through turns.
        /// </summary>
        void AddTrailer(Transform hitch, Bounds behind, PhysicsMaterial contact)
        {
            BoxCollider bed = hitch.gameObject.AddComponent<BoxCollider>();
            bed.center = new Vector3(behind.center.x, (behind.max.y + 0.02f) / 2, behind.center.z);
            bed.size = new Vector3(behind.size.x * 0.95f, behind.max.y - 0.02f, behind.size.z * 0.97f);
            bed.sharedMaterial = contact;
            trailer = hitch.gameObject.AddComponent<TrafficTrailer>();
            // The hitch pivot is set at 20% of the trailer's length in from its front edge.
            trailer.Initialize(-(behind.min.z + behind.size.z * 0.2f));

            if (arena != null && ContactShadows.For(arena.Look))
            {
                Transform shadow = new GameObject("Trailer shadow").transform;
                shadow.SetParent(hitch, false);
                shadow.localPosition = new Vector3(behind.center.x, 0, behind.center.z);
                ContactShadows.Attach(shadow, 0, new Vector2(behind.extents.x + 0.4f, behind.extents.z + 0.5f), arena.Look.ContactShadow);
            }
        }

        /// <summary>
        /// One of the database's traffic paints, picked by the seed. Cars sharing one paint
        /// share one material.
        /// </summary>
        static Material Livery(int seed)
        {
            VehicleDatabase database = VehicleDatabase.Load();
            Material[] paints = database != null ? database.TrafficPaints : null;
            // The sign bit is masked off so a negative seed still gives a valid index.
            return paints == null || paints.Length == 0 ? null : paints[(seed & int.MaxValue) % paints.Length];
        }

        Material Material(Material original, Color paint, float glow, Material livery)
        {
            // Without an arena, every slot ends up with no material.
            if (arena == null) return null;
            string slot = original ? original.name : "";
            if (VehicleDatabase.IsPalette(slot)) return arena.CarTextured(livery != null ? livery : original);

            // A model's own textured slots get a copy of their material.
            if (slot.StartsWith("Model ")) return arena.CarCopy(original);
            // Beacons start dark. Flash swaps in the lit materials.
            if (slot.StartsWith("Beacon")) return BeaconMaterial(glow);
            switch (slot)
            {
                case "Paint": return arena.PaintMaterial(paint);
                case "Glass": return arena.GlassMaterial;
                case "Rim": return arena.CarShared(new Color(0.4f, 0.41f, 0.45f));
                case "Headlight": return arena.GlowMaterial(
                    new Color(1f, 0.95f, 0.82f), glow * 0.8f);
                // Brake lamps start in the off material; SetBraking changes it later.
                case "BrakeLight": return lightsOff;
                default: return arena.CarShared(new Color(0.03f, 0.03f, 0.035f));
            }
        }

        /// <summary>
        /// Puts the car on a lane at a fixed offset. <paramref name="hazardParked"/> leaves it
        /// standing with the hazards blinking until something hits it.
        /// </summary>
        public void Place(int fromNode, int toNode, float share, float laneOffset,
            float cruiseSpeed, bool hazardParked = false)
        {
            widthAt = null;
            reachAt = null;
            Put(fromNode, toNode, share, laneOffset, cruiseSpeed, hazardParked);
        }

        /// <summary>
        /// The lane is derived from the road's width instead, so the car stays in its own
        /// lane of whatever road it is on.
        /// </summary>
        public void Place(int fromNode, int toNode, float share, int laneIndex, bool onLeft,
            Func<Vector3, float> widths, float cruiseSpeed, bool hazardParked, Func<Vector3, Vector3, float> reaches = null)
        {
            this.laneIndex = laneIndex;
            laneOnLeft = onLeft;
            widthAt = widths;
            reachAt = reaches;
            HazardParked = hazardParked;

            Vector3 mid = (arena.NodePosition(fromNode) + arena.NodePosition(toNode)) * 0.5f;
            float width = widths != null ? widths(mid) : 0;
            // A road of unknown width is taken as 10 m wide.
            Put(fromNode, toNode, share,
                StreetLanes.Offset(width > 0 ? width : 10f, laneIndex, hazardParked, 1)
                    * (onLeft ? -1 : 1),
                cruiseSpeed, hazardParked);
        }

        void Put(int fromNode, int toNode, float share, float laneOffset,
            float cruiseSpeed, bool hazardParked)
        {
            // Forget the lane offsets cached for earlier legs.
            offsets[0] = offsets[1] = (-1, -1, 0f);
            from = fromNode;
            to = toNode;
            next = Choose(from, to);
            lane = laneOffset;
            cruise = cruiseSpeed;
            HazardParked = hazardParked;
            // Placing a car also revives a wreck and restores its power and lamps, since cars are
            // reused.
            Wrecked = false;
            cutUntil = -1;
            SetDark(false);
            (Vector3 start, Vector3 end) = Lane(from, to);
            Vector3 along = Flat(end - start);
            Vector3 dir = along.normalized;
            Vector3 at = Vector3.Lerp(start, end, share);

            // A node may land anywhere on the lane survey, including a bridge deck, which
            // would float the car or start it inside the ground.
            if (Physics.Raycast(at + Vector3.up * 3, Vector3.down, out RaycastHit hit, 8f, -65, QueryTriggerInteraction.Ignore))
                at = hit.point;
            transform.SetPositionAndRotation(at + Vector3.up * 0.05f, Quaternion.LookRotation(dir, Vector3.up));
            // The body is moved too, so interpolation does not carry it back from its old place.
            Body.position = transform.position;
            Body.rotation = transform.rotation;
            Body.linearVelocity = HazardParked ? Vector3.zero : dir * cruise;
            Body.angularVelocity = Vector3.zero;
            // lit is set against the brake state so SetBraking below always reapplies the
            // materials.
            lit = true;
            blinkShown = -1;
            flashShown = -1;
            yieldUntil = passUntil = shovedUntil = 0;
            suspect = null;
            offRoad = false;
            StartCalls(hazardParked);
            if (trailer != null) trailer.Straighten();
            SetBraking(HazardParked);
            engine.volume = HazardParked ? 0.08f : 0.2f;
            if (!engine.isPlaying) engine.Play();
        }

        /// <summary>
        /// Cuts the car's power for a while: the engine falls silent and the lamps flicker.
        /// </summary>
        public void PowerCut(float seconds)
        {
            if (Wrecked) return;
            // A cut that is still running keeps its start time, so the fade-in flicker does not
            // restart. A new cut never shortens the current one.
            if (Time.time >= cutUntil) cutSince = Time.time;
            cutUntil = Mathf.Max(cutUntil, Time.time + seconds);
            engine.volume = 0;
            SetBraking(false);
        }

        /// <summary>
        /// Throws the car and wrecks it.
        /// </summary>
        public void Throw(Vector3 velocityChange)
        {
            Body.AddForce(velocityChange, ForceMode.VelocityChange);
            if (!Wrecked) Wreck();
        }

        void FixedUpdate()
        {
            // While the world is held, nothing moves and the profiler records nothing.
            if (PrototypeArena.WorldHeld) return;
            using var auto = DrivingMarker.Auto();
            if (Wrecked || arena == null) return;

            // Rolled over: a wreck from now on.
            if (transform.up.y < 0.5f) { Wreck(); return; }

            // While being pushed, the car is left to physics and does not fight the shove.
            if (Shoved) return;
            if (HazardParked)
            {
                Body.linearVelocity = Vector3.zero;
                Body.angularVelocity = Vector3.zero;
                SetBraking(true);
                return;
            }
            if (Time.time < cutUntil)
            {
                // A dead engine: the car only rolls on, slowing gently.
                Vector3 velocity = Body.linearVelocity;
                // Only horizontal speed is bled off, about 70% per second, and gravity is left
                // alone.
                Body.linearVelocity = velocity - Flat(velocity)
                    * Mathf.Min(1, 0.7f * Time.fixedDeltaTime);
                return;
            }
            TurnCalls();
            // The lane code below runs only when the chase hands control back to the road.
            if (Pursuing && Chase()) return;

            Vector3 position = Body.position;
            (Vector3 start, Vector3 end) = Lane(from, to);
            // The car switches to the next leg 7 m before the end of this one, so it turns without
            // overshooting the node.
            if (Flat(end - position).magnitude < 7f)
            {
                from = to;
                to = next;
                next = Choose(from, to);
                (start, end) = Lane(from, to);
            }

            Vector3 along = Flat(end - start);
            float length = Mathf.Max(along.magnitude, 0.01f);
            Vector3 direction = along / length;
            float ahead = Mathf.Clamp(Vector3.Dot(Flat(position - start), direction), 0, length);
            // The car steers at a point 7 m down the lane from its projection onto it. That pulls
            // it back onto the lane, not only parallel to it.
            Vector3 corner = start + direction * Mathf.Min(ahead + 7f, length);
            Vector3 heading = Flat(corner - position);
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : direction;

            float want = cruise;

            // Slow down ahead of a sharp turn onto the next leg.
            (Vector3 laneStart, Vector3 laneEnd) = Lane(to, next);
            if (Vector3.Angle(direction, Flat(laneEnd - laneStart)) > SharpTurn)
                want = Mathf.Lerp(
                    Pursuing ? ChaseTurnSpeed : 6, cruise, Mathf.Clamp01((length - ahead) / 25f));
            float speedNow = Flat(Body.linearVelocity).magnitude;
            Vector3 facing = Flat(transform.forward).normalized;

            // Look ahead for anything in the way and stop short of it. A car on call looks
            // along the lane, the others straight ahead.
            Vector3 lookAhead = OnCall ? heading : facing;
            int infront = Physics.BoxCastNonAlloc(
                position + Vector3.up * (halfSize.y + 0.1f) + lookAhead * (halfSize.z - 0.5f),
                new Vector3(halfSize.x * (OnCall ? 0.6f : 0.9f), 0.35f, 0.25f), lookAhead,
                TrafficCar.ahead, OnCall ? Quaternion.LookRotation(lookAhead) : transform.rotation,
                System.Math.Max(halfSize.z * 2, speedNow * 1.3f) + 3f,
                VehicleSafety.BodyLayers, QueryTriggerInteraction.Ignore);
            float blocked = float.PositiveInfinity;
            Rigidbody pressing = null;
            for (int i = 0; i < infront; i++)
            {
                RaycastHit hit = TrafficCar.ahead[i];
                // A distance of zero means the box started inside something. Those hits, and this
                // car's own body, are skipped.
                if (hit.distance <= 0 || hit.distance >= blocked || hit.rigidbody == Body) continue;
                if (ClutterProps.Passable(hit.rigidbody)) continue;

                // Breakable props are driven through.
                if (arena.Breakables != null && arena.Breakables.Holds(hit.rigidbody)) continue;
                blocked = hit.distance;
                pressing = hit.rigidbody;
            }
            if (infront > 0 && blocked < float.PositiveInfinity)
                want = Mathf.Min(want, Mathf.Max(0, blocked - 2) * 0.9f);

            // A car on call clears the way ahead of it; the others slow while they make way.
            if (OnCall) ClearTheWay(pressing, blocked);
            else if (Yielding) want = Mathf.Min(want, YieldSpeed);
            // A car that has just honked and flashed slows to 3 m/s.
            if (Time.time < flashHighBeamsUntil) want = Mathf.Min(want, 3);

            // Cars on call ignore stop, yield and signal rules.
            if (!OnCall) want = Mathf.Min(want, JunctionLimit(position, speedNow));

            if (Pursuing) Drive(heading, want, speedNow, facing, ChaseAcceleration, ChaseBraking, ChaseTurn);
            else Drive(heading, want, speedNow, facing, Acceleration, Braking, TurnSpeed);
        }

        /// <summary>
        /// Arcade driving: the body is given the velocity it should have and a yaw rate to
        /// match its heading. Falling velocity and roll are the physics engine's business
        /// and are left alone.
        /// </summary>
        void Drive(Vector3 heading, float desired, float speed, Vector3 forward,
            float acceleration, float braking, float turn)
        {
            // Cancel the part of gravity along the road surface, so slopes do not drag the car.
            Body.AddForce(-Vector3.ProjectOnPlane(Physics.gravity, transform.up), ForceMode.Acceleration);
            Vector3 velocity = Body.linearVelocity;
            Vector3 along = Flat(velocity);
            Vector3 wanted = heading * desired - along;
            // Velocity changes by at most one step per tick. Braking is used when slowing,
            // acceleration otherwise.
            float step = (desired < speed ? braking : acceleration) * Time.fixedDeltaTime;
            if (wanted.magnitude > step) wanted = wanted.normalized * step;
            Body.linearVelocity = velocity + wanted;

            // Yaw rate is four times the heading error in radians, capped at turn. A 10° error
            // gives 0.70 rad/s.
            float yaw = Mathf.Clamp(Vector3.SignedAngle(forward, heading, Vector3.up) * Mathf.Deg2Rad * 4f, -turn, turn);
            Vector3 turning = Body.angularVelocity;
            turning.y = yaw;
            Body.angularVelocity = turning;
            // The 0.5 m/s margin keeps brake lamps from flickering at cruise.
            SetBraking(desired < speed - 0.5f);
        }

        void Update()
        {
            if (arena == null) return;

            if (Emergency) Flash();

            float forward = Vector3.Dot(Body.linearVelocity, transform.forward);
            // Wheel spin follows the forward speed over the tyre radius, wrapped to 0..360°.
            rolled = Mathf.Repeat(rolled + forward / wheelRadius * Mathf.Rad2Deg * Time.deltaTime, 360);
            foreach (Transform wheel in wheels) wheel.localRotation = Quaternion.AngleAxis(rolled, Vector3.right);

            engine.pitch = (0.55f + 0.45f * Mathf.Clamp01(Mathf.Abs(forward) / 14f))
                * (Profile == TrafficProfile.Truck || Profile == TrafficProfile.Bus ? 0.62f
                : Profile == TrafficProfile.Van ? 0.82f : Profile == TrafficProfile.Hatch ? 1.16f : 1);

            // Spray from the rear wheels, growing with speed.
            if (tyreSprays != null && tyreSprays.Length > 0)
            {
                // Spray fades from 3 m/s and is full at 16 m/s.
                bool moving = !Wrecked && cutUntil <= 0;
                float target = moving
                    ? Mathf.Clamp01(Mathf.InverseLerp(3f, 16f, Mathf.Abs(forward))) : 0;
                sprayLevel = Mathf.MoveTowards(sprayLevel, target, Time.deltaTime * 5);
                bool spraying = sprayLevel > 0.02f;
                for (int i = 0; i < tyreSprays.Length; i++)
                {
                    if (tyreSprays[i] == null) continue;
                    tyreSprays[i].enabled = spraying;
                    if (!spraying) continue;
                    float length = Mathf.Lerp(1f, 4f, sprayLevel);
                    float width = Mathf.Lerp(0.7f, 1.2f, sprayLevel);
                    float height = Mathf.Lerp(0.6f, 1.1f, sprayLevel);
                    tyreSprays[i].transform.localScale = new Vector3(width, height, length);
                }
            }

            // Pulse the main beams briefly while flashing them.
            if (rain != null)
                rain.Bright = Time.time < flashHighBeamsUntil
                    && Mathf.Sin((flashHighBeamsUntil - Time.time) * 35) > 0
                        ? 2 : 1;

            // While the power is cut the lamps flicker, mostly dark; when it ends they come
            // back on.
            if (!Wrecked && cutUntil > 0)
            {
                if (Time.time < cutUntil)
                {
                    float elapsed = Time.time - cutSince, left = cutUntil - Time.time;
                    // The chance of a dark frame ramps up over the first 0.8 s and back down over
                    // the last 0.6 s, and holds at 0.93 in between.
                    float off = elapsed < 0.8f ? Mathf.Lerp(0.3f, 0.85f, elapsed / 0.8f)
                        : left < 0.6f ? Mathf.Lerp(0.2f, 0.9f, left / 0.6f) : 0.93f;
                    SetDark(Mathf.PerlinNoise(Time.time * 23, blinkPhase * 50) <= off);
                    // While the power is cut, hazards and horn wait.
                    return;
                }
                else
                {
                    cutUntil = -1;
                    SetDark(false);
                    lit = true;
                    blinkShown = -1;
                    SetBraking(false);
                    engine.volume = 0.2f;
                }
            }

            // This reduces to Wrecked || HazardParked. A parked car blinks and may still honk; a
            // wreck only blinks.
            if (Wrecked || (HazardParked && !Wrecked))
            {
                // The hazards blink on and off.
                float phase = Mathf.Repeat(Time.time * 1.6f + blinkPhase, 1);
                int show = phase < 0.5f ? 1 : 0;
                // Materials are swapped only when the blink changes. Setting blinkShown to -1
                // elsewhere forces a refresh.
                if (show != blinkShown)
                {
                    blinkShown = show;
                    foreach (Renderer light in brakeLights) light.sharedMaterial = show == 1 ? hazard : lightsOff;
                }
                if (Wrecked) return;
            }

            if (doubleHonkRemaining > 0 && Time.time >= nextDoubleHonkTime)
            {
                --doubleHonkRemaining;
                horn.pitch = 0.92f + 0.25f * (float)random.NextDouble();
                horn.PlayOneShot(ProceduralSounds.Horn, 0.7f);
            }

            // Honk at the player coming up fast in front of the car.
            if (Time.time < nextHonk) return;
            // Index LocalParticipant in arena.Vehicles is taken to be the player's vehicle.
            Rigidbody playerBody = arena.Vehicles[arena.LocalParticipant].Motor.Body;
            Vector3 gap = playerBody.position - Body.position;
            float distance = gap.magnitude;
            if (distance > HonkRange || distance < 0.1f || Vector3.Dot(transform.forward, gap / distance) < 0.6f) return;

            // Only when they are closing in.
            if (Vector3.Dot(playerBody.linearVelocity - Body.linearVelocity, -gap / distance) < HonkClosing) return;

            horn.pitch = 0.88f + 0.32f * (float)random.NextDouble();
            horn.PlayOneShot(ProceduralSounds.Horn, 0.75f);
            flashHighBeamsUntil = Time.time + 0.65f;
            if (random.NextDouble() < 0.55)
            {
                doubleHonkRemaining = 1;
                nextDoubleHonkTime = Time.time + 0.14f + 0.06f * (float)random.NextDouble();
            }

            nextHonk = Time.time + 8f + 4f * (float)random.NextDouble();
            // The car also brakes when it honks; the lamps show it.
            SetBraking(true);
        }

        /// <summary>
        /// A car on call pushing another makes it give way. A hard hit by a vehicle is
        /// reported, and wrecks this car.
        /// </summary>
        void OnCollisionEnter(Collision collision)
        {
            TrafficCar otherCar = collision.rigidbody != null ? collision.rigidbody.GetComponent<TrafficCar>() : null;
            // The other car is told first, even if this one is already wrecked or the other is not
            // a player.
            if (otherCar != null) otherCar.ShovedBy(this);
            if (Wrecked || collision.rigidbody == null
                || collision.rigidbody.GetComponent<VehicleMotor>() == null) return;

            // A suspect ramming his own chaser is not reported again.
            if (collision.relativeVelocity.magnitude > HitReported
                && collision.rigidbody != suspect
                && arena != null
                && arena.Traffic != null)
            {
                arena.Traffic.Report(collision.rigidbody, Body.position, this);
            }

            // A parked car wrecks from a 4 m/s hit instead of WreckSpeed.
            if (collision.relativeVelocity.magnitude > (HazardParked ? 4f : WreckSpeed))
            {
                // This is read before Wreck clears HazardParked.
                bool hit = HazardParked;
                Wreck();

                // The local player clearing a stopped car gets a notice.
                if (hit && arena != null && arena.Vehicles.Count > arena.LocalParticipant)
                {
                    VehicleMotor player = collision.rigidbody.GetComponent<VehicleMotor>();
                    if (player != null && player == arena.Vehicles[arena.LocalParticipant].Motor)
                    {
                        PrototypeHud hud = arena.GetComponent<PrototypeHud>();
                        if (hud != null) hud.ShowCallout(Loc.T("ROAD HAZARD CLEARED"), new Color(1f, 0.75f, 0.2f), false);
                    }
                }
            }
        }

        void Wreck()
        {
            if (Pursuing) EndChase(false);
            // A wreck keeps its lamps on, even during a power cut.
            SetDark(false);
            HazardParked = false;
            Wrecked = true;
            WreckedAt = Time.time;
            engine.volume = 0;
            if (random.NextDouble() < 0.4) horn.PlayOneShot(ProceduralSounds.StuckHorn, 0.6f);
        }

        void BuildEmergency(List<Renderer> red, List<Renderer> blue, Bounds bounds)
        {
            if (!Emergency || arena == null) return;
            beaconsRed = red.ToArray();
            beaconsBlue = blue.ToArray();
            siren = Voice(ProceduralSounds.Siren, 0);
            siren.rolloffMode = AudioRolloffMode.Custom;
            siren.maxDistance = SirenReach;
            siren.SetCustomCurve(AudioSourceCurveType.CustomRolloff, SirenFalloff());
            siren.pitch = 0.9f + 0.2f * (float)random.NextDouble();
            // The light bar is added only when the look uses headlights.
            if (arena.Look == null || arena.Look.HeadlightIntensity <= 0) return;

            GameObject beam = new GameObject("Light bar", typeof(Light));
            beam.transform.SetParent(transform, false);
            beam.transform.localPosition = new Vector3(0, bounds.max.y + 0.3f, bounds.center.z);
            flash = beam.GetComponent<Light>();
            flash.type = LightType.Point;
            flash.range = 16;
            flash.intensity = arena.Look.HeadlightIntensity * 0.1f;
            flash.shadows = LightShadows.None;
        }

        Material BeaconMaterial(float glow)
        {
            // The lit materials are made once per car, the first time a beacon slot is met.
            if (redOn == null)
            {
                redOn = arena.GlowMaterial(new Color(1f, 0.06f, 0.05f), glow * 1.8f);
                blueOn = arena.GlowMaterial(new Color(0.1f, 0.3f, 1f), glow * 1.8f);
                beaconOff = arena.SharedMaterial(new Color(0.08f, 0.06f, 0.07f));
            }
            return beaconOff;
        }

        void Flash()
        {
            // blanked also covers off call, so a parked car on call still flashes but stays
            // silent.
            bool blanked = Wrecked || dark || Time.time < cutUntil || !OnCall;

            // The siren sounds only while on call, with the power on and the car not parked.
            if (siren != null)
            {
                siren.volume = SirenVolume * sirenDuty.Gain(Time.time, !blanked && !HazardParked);
                if (siren.volume > 0 && !siren.isPlaying) siren.Play();
                else if (siren.volume <= 0 && siren.isPlaying) siren.Stop();
            }

            // Alternate sides and blink: on, off, on, off, then the pause.
            float phase = Mathf.Repeat(Time.time * FlashRate + blinkPhase, 1);
            float beat = Mathf.Repeat(phase * 2, 1);
            // Each half of the cycle shows two blinks, 0.2 and 0.2, out of every 0.5 of the beat.
            // Red shows in the first half and blue in the second.
            bool on = beat < 0.2f || (beat >= 0.3f && beat < 0.5f);
            int shown = blanked || !on ? 0 : phase < 0.5f ? 1 : 2;
            if (shown == flashShown) return;
            flashShown = shown;
            foreach (Renderer beacon in beaconsRed) beacon.sharedMaterial = shown == 1 ? redOn : beaconOff;
            foreach (Renderer beacon in beaconsBlue) beacon.sharedMaterial = shown == 2 ? blueOn : beaconOff;
            if (flash == null) return;
            flash.enabled = shown != 0;
            flash.color = shown == 1 ? new Color(1f, 0.1f, 0.08f) : new Color(0.15f, 0.35f, 1f);
        }

        AudioSource Voice(AudioClip loop, float volume)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.minDistance = 6;
            source.maxDistance = 90;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0.5f;
            source.volume = volume;
            source.clip = loop;
            // Only a clip given here loops; the horn has none.
            source.loop = loop;
            return source;
        }

        void SetDark(bool off)
        {
            if (off == dark) return;
            dark = off;
            foreach ((Renderer model, Material[] on, Material[] out_) in lamps)
                model.sharedMaterials = off ? out_ : on;
            foreach (Renderer glint in glints.Values) glint.enabled = !off;
            if (rain != null) rain.Shining = !off;
        }

        void SetBraking(bool on)
        {
            if (on == lit) return;
            lit = on;
            blinkShown = -1;
            foreach (Renderer light in brakeLights) light.sharedMaterial = on ? lightsOn : lightsOff;
        }

        /// <summary>
        /// The lane between two nodes, shifted sideways by the lane offset as driven.
        /// </summary>
        (Vector3 start, Vector3 end) Lane(int a, int b)
        {
            Vector3 start = arena.NodePosition(a), end = arena.NodePosition(b);
            Vector3 nodewards = Flat(end - start).normalized;
            // The right-hand side of the leg, scaled by the driven offset. A negative offset puts
            // the car on the left.
            Vector3 side = new Vector3(nodewards.z, 0, -nodewards.x) * Steered(Offset(a, b, start, end));
            return (start + side, end + side);
        }

        /// <summary>
        /// Works out where the lane sits from the width of the road at the middle of this
        /// leg, remembering it for the last two legs.
        /// </summary>
        float Offset(int a, int b, Vector3 start, Vector3 end)
        {
            if (widthAt == null) return lane;
            // Two legs are cached, the current and the next, since Lane is asked for both every
            // tick.
            foreach ((int from, int to, float cached) in offsets)
                if (from == a && to == b) return cached;
            float width = widthAt((start + end) * 0.5f);
            // A width of zero or less keeps the last lane offset.
            if (width > 0) lane = StreetLanes.Offset(width, laneIndex, HazardParked, Reach(start, end))
                * (laneOnLeft ? -1 : 1);
            offsets[1] = offsets[0];
            offsets[0] = (a, b, lane);
            return lane;
        }

        /// <summary>
        /// The smallest reach along the leg, sampled every few metres.
        /// </summary>
        float Reach(Vector3 start, Vector3 end)
        {
            if (reachAt == null) return 1;
            Vector3 outward = laneOnLeft ? start - end : end - start;
            // One sample is taken every 5 m, at the middle of each segment. A 12 m leg gets three
            // samples.
            int samples = Mathf.Max(1, Mathf.CeilToInt(Flat(end - start).magnitude / 5f));
            float reach = 1;
            for (int i = 0; i < samples; i++)
                reach = Mathf.Min(reach, reachAt(Vector3.Lerp(start, end, (i + 0.5f) / samples), outward));
            return reach;
        }

        /// <summary>
        /// At each node it takes a random road the graph offers, and only doubles back
        /// at a dead end.
        /// </summary>
        int Choose(int previous, int node)
        {
            if (Pursuing) return Toward(previous, node);
            IReadOnlyList<RoadEdge> edges = arena.Graph.Outgoing(node);
            if (edges.Count == 0) return previous;

            int first = random.Next(edges.Count);
            for (int step = 0; step < edges.Count; step++)
            {
                RoadEdge edge = edges[(first + step) % edges.Count];
                // The car never takes the road it came from, unless it is the only one.
                if (edge.To != previous || edges.Count == 1) return edge.To;
            }
            return previous;
        }

        static Vector3 Flat(Vector3 value)
        {
            value.y = 0;
            return value;
        }

        readonly (int from, int to, float lane)[] offsets = new (int, int, float)[2];

        Transform[] wheels = Array.Empty<Transform>();
        float wheelRadius = 0.34f;
        Renderer[] brakeLights = Array.Empty<Renderer>();
        readonly List<(Renderer model, Material[] on, Material[] out_)> lamps = new List<(Renderer, Material[], Material[])>();
        readonly Dictionary<Renderer, Renderer> glints = new Dictionary<Renderer, Renderer>();
        bool lit;

        float cutUntil = -1, cutSince;
        bool dark;
        int blinkShown = -1;
    }
}
