using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>Your car drives itself around the city until you take the wheel.</summary>
    /// <remarks>Any key hands control to the player; after a few seconds without input
    /// it takes over again and picks a new place to drive to on the road graph.</remarks>
    [RequireComponent(typeof(VehicleActor))]
    public sealed class CruiseDriver : MonoBehaviour
    {
        public enum Phase { Waiting, Leaving, Cruising, Player, Home }
        public Phase State { get; private set; } = Phase.Waiting;
        public bool PlayerDriving => State == Phase.Player;

        /// <summary>Keys away before he takes back over.</summary>
        public const float ResumeAfter = 5f;
        /// <summary>Time spent stopped before the car is recovered.</summary>
        private const float StuckSeconds = 3.5f;
        private const float Parked = 3f;
        public const float Pace = 9.5f, Cornering = 5.5f;
        private const float Neighbourhood = 650f, NearestTrip = 220f, FarthestTrip = 700f;
        private const float Reached = 7f, Lookahead = 9f;

        private VehicleActor actor;
        private HumanDriver human;
        private ILaunchPad pad;
        private readonly List<Vector3> path = new();
        private float leavingPace, leavingLookahead;
        private int next;
        private float startedAt, stuckFor;
        private Vector3 home;
        private bool beenOut;
        private System.Random random = new System.Random(Environment.TickCount);

        public void Initialize(ILaunchPad launch)
        {
            pad = launch;
            home = launch.Parking.position;
            random = new System.Random(Environment.TickCount);
        }

        private void Awake()
        {
            actor = GetComponent<VehicleActor>();
            human = GetComponent<HumanDriver>();
            startedAt = Time.time;
        }

        private void Update()
        {
            if (human == null) return;
            // Until the pad is ready he keeps off the wheel.
            if (pad != null && !pad.Ready) { human.Passive = true; return; }
            // Once home he stays parked.
            if (State == Phase.Home) { human.Passive = true; return; }

            // Keys that go to the menu don't count as driving.
            bool playerInput = !HumanDriver.KeysToMenu
                && Time.unscaledTime - human.LastInput < ResumeAfter;
            // The driving input is switched off whenever the cruise is in charge, so stray input
            // does not mix with the automatic commands.
            human.Passive = playerInput == false;

            if (playerInput)
                State = Phase.Player;
            else if (State == Phase.Player)
                Replan();

            // After he has been out, parking back in the garage ends the cruise.
            var atHome = pad as HomeGarage;
            if (atHome != null && actor.Motor.Body != null)
            {
                // Any frame spent outside the garage marks the trip as begun, so a car that never
                // left cannot count as parked back home.
                if (!atHome.Holds(actor.Motor.Body.position)) { beenOut = true; return; }
                // Home is only reached under the player's control and below Parked speed; the
                // cruise itself never ends the trip.
                if (beenOut && State == Phase.Player
                    && Mathf.Abs(actor.Motor.Speed) < Parked)
                    State = Phase.Home;
            }
        }

        private void FixedUpdate()
        {
            if (State == Phase.Player || actor.Motor.Body == null) return;
            if (State == Phase.Home)
            {
                actor.Motor.Commands = new VehicleCommands { Handbrake = true };
                return;
            }

            var position = actor.Motor.Body.position;

            switch (State)
            {
                case Phase.Waiting:
                    actor.Motor.Commands = new VehicleCommands { Handbrake = true };
                    // Hold still until the pad is ready.
                    pad?.Begin(actor);
                    // Waits at least 0.2 s after Awake, and longer while the pad is not ready,
                    // before reading its way out.
                    if (Time.time - startedAt < 0.2f || (pad != null && !pad.Ready)) break;
                    path.Clear();
                    var leaving = pad?.WayOut;
                    // With no pad the path stays empty, so Follow returns true on the first
                    // Leaving step and a road trip is planned straight away.
                    leavingPace = leaving?.Item2 ?? 0f;
                    leavingLookahead = leaving?.Item3 ?? 0f;
                    if (leaving != null) path.AddRange(leaving.Value.Item1);
                    next = 0;
                    stuckFor = 0f;
                    State = Phase.Leaving;
                    break;

                case Phase.Leaving:
                    // He follows the pad's way out before he starts doing roads.
                    if (Follow(position, leavingPace, Mathf.Min(4f, leavingLookahead), leavingLookahead))
                        Replan();
                    else Unstick();
                    break;

                case Phase.Cruising:
                    if (Follow(position, Pace, Reached, Lookahead))
                        Replan();
                    else Unstick();
                    break;
            }
        }

        private void Unstick()
        {
            // The timer only grows while speed stays under 0.8 and resets on any faster step, so
            // waiting behind a car for less than StuckSeconds never triggers a recovery.
            stuckFor = Mathf.Abs(actor.Motor.Speed) < 0.8f ? stuckFor + Time.fixedDeltaTime : 0f;
            // The timer and route reset only when Recover reports success; otherwise stuckFor
            // keeps growing and recovery is retried every fixed step.
            if (stuckFor > StuckSeconds && actor.Arena.Recover(actor))
            {
                stuckFor = 0f;
                Replan();
            }
        }

        /// <summary>Picks a new place to drive to and the way there.</summary>
        private void Replan()
        {
            var arena = actor.Arena;
            Vector3 position = actor.Motor.Body.position;
            // Nodes are chosen ahead of the car, so a trip does not begin by reversing to
            // whichever node happens to be nearest.
            int from = NodeAhead(arena, position, Flat(actor.Motor.Body.rotation * Vector3.forward).normalized);

            // Near enough that he arrives in a minute or two, far enough that he is going
            // somewhere rather than milling, and not far from home.
            float[] distance = arena.Graph.Distances(from, FarthestTrip);
            var candidates = new List<int>();
            for (int n = 0; n < distance.Length; n++)
                if (distance[n] >= NearestTrip && distance[n] <= FarthestTrip
                    && Flat(arena.NodePosition(n) - home).magnitude < Neighbourhood)
                    candidates.Add(n);

            // A map with few roads may have none that far off.
            if (candidates.Count == 0)
                for (int n = 0; n < distance.Length; n++)
                    if (distance[n] >= 60f && distance[n] < float.PositiveInfinity)
                        candidates.Add(n);

            path.Clear();
            next = 0;
            // With no candidates the path is empty and the next Follow returns true, so a plan is
            // attempted again on the next fixed step.
            if (candidates.Count > 0)
            {
                Vector3 ahead = Flat(actor.Motor.Body.rotation * Vector3.forward).normalized;
                int[] route = arena.Graph.FindRoute(from, candidates[random.Next(candidates.Count)], out float _);

                // A route whose first leg points back the way he came would turn him
                // around, so try a few others.
                for (int tries = 0; tries < 8 && route.Length >= 2
                     && Vector3.Dot(Flat(arena.NodePosition(route[1]) - arena.NodePosition(route[0])).normalized, ahead) < -0.3f; tries++)
                    route = arena.Graph.FindRoute(from, candidates[random.Next(candidates.Count)], out float _);

                for (int i = 0; i < route.Length; i++)
                {
                    Vector3 at = arena.NodePosition(route[i]);
                    // The lane side uses the leg to the next node, the incoming leg at the final
                    // node, and the car's heading for a one-node route.
                    Vector3 forward = i + 1 < route.Length ? arena.NodePosition(route[i + 1]) - at
                                    : i > 0 ? at - arena.NodePosition(route[i - 1])
                                    : actor.Motor.Body.rotation * Vector3.forward;
                    path.Add(at + Lane(arena, at, forward));
                }

                // Skips waypoints already behind the car so a fresh route does not make it turn
                // back to reach its first node; the last waypoint is always kept.
                while (next + 1 < path.Count
                       && Vector3.Dot(path[next] - position, actor.Motor.Body.rotation * Vector3.forward) < 0f)
                    next++;
            }

            State = Phase.Cruising;
            stuckFor = 0f;
        }

        /// <summary>The road ahead of the car rather than the nearest node, which on a
        /// roundabout is whichever arm happens to be closer and usually behind it.</summary>
        private static int NodeAhead(PrototypeArena arena, Vector3 position, Vector3 forward)
        {
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < arena.Graph.Nodes.Count; i++)
            {
                Vector3 at = arena.NodePosition(i);
                Vector3 delta = Flat(at - position);
                float distance = delta.magnitude;
                // The 4 lower bound skips the node the car is sitting on; the best distance makes
                // this the nearest node that passes every check.
                if (distance < 4f || distance > 150f || distance >= best) continue;
                // 0.8 is a dot product against the unit heading, so only nodes within about 37
                // degrees of straight ahead count.
                if (Vector3.Dot(delta / distance, forward) < 0.8f) continue;
                if (!PrototypeArena.InSight(position, at, 0.8f)) continue;
                nearest = i;
                best = distance;
            }
            return nearest >= 0 ? nearest : arena.ReachableNode(position);
        }

        /// <summary>Right of the road's middle, i.e. driving on the side its direction says,
        /// on roads wide enough to have lanes.</summary>
        private static Vector3 Lane(PrototypeArena arena, Vector3 at, Vector3 ahead)
        {
            float width = arena.RoadTops != null ? arena.RoadTops.Width(at) : 0f;
            Vector3 v = Flat(ahead);
            if (width < 7f || v.sqrMagnitude < 0.01f) return Vector3.zero;
            // Offset is a quarter of the width, capped at 3.6; a 10 wide road gives 2.5 to the
            // right of the centre line.
            return Vector3.Cross(Vector3.up, v.normalized) * Mathf.Min(width * 0.25f, 3.6f);
        }

        private bool Follow(Vector3 position, float speed, float reached, float lookahead)
        {
            while (next < path.Count && Flat(path[next] - position).magnitude < reached) next++;
            if (next >= path.Count) return true;

            VehicleMotor motor = actor.Motor;
            Vector3 aim = AimAhead(position, lookahead);
            Traffic traffic = actor.Arena.Traffic;
            if (traffic != null) aim = traffic.SteerAround(position, aim);

            Vector3 ahead = Flat(motor.Body.rotation * Vector3.forward);
            Vector3 toTarget = Flat(aim - position);
            float error = Vector3.SignedAngle(ahead, toTarget, Vector3.up);
            float turning = motor.Body.angularVelocity.y * Mathf.Rad2Deg;

            // Slowing for a corner only when one is actually coming up, and slowing to cross
            // a junction only if the path actually turns there.
            float intendedSpeed = speed;
            // The corner is measured as the angle between the incoming leg and the leg after the
            // next waypoint, and only within 16 of that waypoint.
            if (next + 1 < path.Count
                && Flat(path[next] - position).magnitude < 16f
                && Vector3.Angle(Flat(path[next] - (next > 0 ? path[next - 1] : position)),
                                 Flat(path[next + 1] - path[next])) > 35f)
                intendedSpeed = Mathf.Min(intendedSpeed, Cornering);

            if (Mathf.Abs(error) > 45f) intendedSpeed = Mathf.Min(intendedSpeed, Cornering);

            if (CarAhead(position, ahead)) intendedSpeed = 0f;

            float speedNow = motor.Speed;
            // The throttle eases in at 0.5 per unit of speed error; braking is only allowed above
            // speed 2 so a slow car is never pushed into reverse.
            float throttle = Mathf.Clamp((intendedSpeed - speedNow) * 0.5f,
                                          speedNow > 2f ? -0.6f : 0f, 1f);

            motor.Commands = new VehicleCommands
            {
                Throttle = throttle,
                Steering = Mathf.Clamp((error - turning * 0.12f) / 30f, -1f, 1f),
                Handbrake = intendedSpeed == 0f && speedNow < 1f
            };
            return false;
        }

        /// <summary>A point the car is actually steered at: a spot a set distance ahead of
        /// where it is, along the waypoints, rather than the waypoint it is near, so the
        /// steering does not sharpen as the waypoint comes close.</summary>
        private Vector3 AimAhead(Vector3 position, float lookahead)
        {
            Vector3 point = path[next];
            float left = lookahead - Flat(point - position).magnitude;
            // Walks along the legs until the lookahead is used up; past the final waypoint the aim
            // stops at the last point.
            for (int i = next; left > 0f && i + 1 < path.Count; i++)
            {
                Vector3 step = Flat(path[i + 1] - path[i]);
                if (step.magnitude >= left) return path[i] + step.normalized * left;
                left -= step.magnitude;
                point = path[i + 1];
            }
            return point;
        }

        private bool CarAhead(Vector3 position, Vector3 forward)
        {
            Traffic traffic = actor.Arena.Traffic;
            if (traffic == null || traffic.On == false) return false;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            foreach (TrafficCar car in traffic.Cars)
            {
                if (car.gameObject.activeSelf == false) continue;
                Vector3 delta = Flat(car.Body.position - position);
                float ahead = Vector3.Dot(delta, forward);
                // Only cars 2 to 9 ahead and within 1.8 either side of the centre line count, so
                // oncoming traffic in the other lane is ignored.
                if (ahead > 2f && ahead < 9f && Mathf.Abs(Vector3.Dot(delta, side)) < 1.8f)
                    return true;
            }
            return false;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
