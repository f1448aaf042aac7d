using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A computer driver. It drives the car it sits on through the car's own commands, the way
    /// <see cref="HumanDriver"/> gives the player's, towards what the mode sets it after: the
    /// flag, the carrier or the drop, the race's next checkpoint, the prey of a wreck, the
    /// thickest of the zombie crowd, the island's middle. It reaches a far goal along the road
    /// graph as <see cref="CruiseDriver"/> does, and a near one it can see straight on.
    /// </summary>
    [DefaultExecutionOrder(-30)]
    [RequireComponent(typeof(VehicleActor))]
    public sealed class BotDriver : MonoBehaviour
    {
        /// <summary>How good the bots are, lowest first; the pause menu's Difficulty.</summary>
        public enum Level { Easy, Normal, Hard, Expert, Insane }

        /// <summary>How many levels there are.</summary>
        public const int Levels = 5;

        /// <summary>The level every bot drives at, read from the settings at start.</summary>
        public static Level Difficulty { get; set; } = Level.Normal;

        // By level: the share of the car's top speed it cruises at, the sideways grip it trusts
        // in a bend (m/s²), how often it thinks again (s), how far off it goes hunting (m), the
        // engine's edge, and how long it keeps a power-up before using it anyway (s).
        static readonly float[] Pace = { 0.7f, 0.86f, 0.92f, 0.96f, 1f };
        static readonly float[] Cornering = { 8f, 10f, 12.5f, 13.5f, 15f };
        static readonly float[] Think = { 1.6f, 1.1f, 0.6f, 0.45f, 0.3f };
        static readonly float[] HuntRange = { 40f, 70f, 130f, 160f, 200f };
        static readonly float[] EngineEdge = { 1f, 1f, 1f, 1.05f, 1.1f };
        static readonly float[] Patience = { 18f, 10f, 6f, 4f, 2.5f };

        // A goal nearer than Direct and in sight is driven at straight; a waypoint within
        // Reached is passed.
        const float Direct = 40f, Reached = 7f;
        // The aim lies this far ahead along the path, plus a share of the speed.
        const float Lookahead = 8f, LookPerSpeed = 0.35f;
        const float StuckSpeed = 0.8f, ReverseAfter = 1.4f, ReverseFor = 1f, RecoverAfter = 5f;
        // An escort keeps this far behind its carrier; a rival this close to the carrier is blocked.
        const float EscortGap = 9f, BlockReach = 22f;

        // Cut-off points along a carrier's route already taken by a bot, so the others pick
        // further ones; forgotten when the carrier changes or they grow old.
        static readonly HashSet<int> cutOffs = new HashSet<int>();
        static int cutCarrier = -1;
        static float cutSince;

        VehicleActor actor;
        readonly List<Vector3> path = new List<Vector3>();
        int next;
        int goalNode = -1;
        float nextThought, nextRoute;
        Vector3 goal;
        BotIntent intent = BotIntent.Idle;
        VehicleActor quarry;
        bool ram;
        float stuckFor, reverseUntil;
        float heldSince = -1f;
        PowerUpDefinition holding;
        float wander;

        int Rank => Mathf.Clamp((int)Difficulty, 0, Levels - 1);

        void Awake()
        {
            actor = GetComponent<VehicleActor>();
            // Each bot wanders its own way, so they do not steer as one.
            wander = Random.Range(0f, 100f);
        }

        void FixedUpdate()
        {
            PrototypeArena arena = actor.Arena;
            VehicleMotor motor = actor.Motor;
            if (arena == null || arena.Session == null || motor == null || motor.Body == null || actor.Remote
                || PrototypeArena.WorldHeld) return;
            MatchSession session = arena.Session;
            motor.Edge = EngineEdge[Rank];
            int id = actor.ParticipantId;
            // Out of play the arena holds the car; a wrecked car is the wreck's, and a race
            // holds a car that finished or waits on a drag line.
            if (!session.InPlay || (arena.Wrecking != null && arena.Wrecking.IsWrecked(id)))
            {
                motor.Commands = default;
                return;
            }
            if (arena.RaceHeld(actor))
            {
                motor.Commands = new VehicleCommands { Handbrake = true };
                return;
            }

            Vector3 position = motor.Body.position;
            Vector3 forward = Flat(motor.Body.rotation * Vector3.forward).normalized;
            float top = motor.Tuning.TopSpeed * Pace[Rank];
            float want = top;
            bool boost = false;
            Vector3 aim;

            if (arena.Racing != null)
            {
                aim = RaceAim(arena, position, ref want);
                // Boost down a straight with nothing to slow for.
                Vector3 ahead = Flat(aim - position);
                boost = Rank >= (int)Level.Normal && want >= top && motor.BoostEnergy > 0.2f
                    && ahead.sqrMagnitude > 1f && Vector3.Angle(forward, ahead) < 8f;
            }
            else
            {
                if (Time.time >= nextThought)
                {
                    nextThought = Time.time + Think[Rank];
                    Decide(arena, position);
                }
                // A quarry on the move is led by where it will be when the car gets there.
                if (quarry != null && quarry.Motor != null && quarry.Motor.Body != null && (intent == BotIntent.Ram || intent == BotIntent.Block))
                {
                    Vector3 there = arena.SeenPosition(quarry);
                    float distance = Flat(there - position).magnitude;
                    float lead = Rank >= (int)Level.Hard ? Mathf.Min(distance / Mathf.Max(motor.Speed, 10f), 1.5f) : 0f;
                    // A body driven elsewhere carries no velocity of its own here.
                    goal = there + (quarry.Remote ? quarry.Motor.PrePhysicsVelocity : quarry.Motor.Body.linearVelocity) * lead;
                }
                aim = GoalAim(arena, position, forward, ref want);
                boost = Boosting(arena, position, forward, aim);
            }

            if (arena.Throwdown) aim = arena.KeepOnIsland(actor, aim, ref want, ref boost);
            Steer(arena, motor, position, forward, aim, want, boost);
            UsePowerUp(arena, position, forward);
        }

        /// <summary>What the mode wants of this car now: where to go, and why.</summary>
        void Decide(PrototypeArena arena, Vector3 position)
        {
            MatchSession session = arena.Session;
            int id = actor.ParticipantId;
            quarry = null;
            ram = false;
            if (arena.Hunting != null && arena.Horde != null)
            {
                // The hunt: into the thickest of the crowd, or the boss.
                goal = arena.HordeGoal(actor);
                intent = BotIntent.Ram;
                return;
            }
            if (arena.Wrecking != null)
            {
                VehicleActor prey = arena.WreckPrey(actor);
                // The easiest bots leave the people alone and go after each other.
                if (prey != null && Rank == (int)Level.Easy && Human(session, prey.ParticipantId)) prey = null;
                if (prey != null && !arena.Throwdown && Flat(prey.Motor.Body.position - position).magnitude > HuntRange[Rank]
                    && arena.DestinationRevealed)
                    prey = null;
                goal = arena.WreckGoal(actor, prey);
                bool hunting = prey != null && (goal - prey.Motor.Body.position).sqrMagnitude < 1f;
                quarry = hunting ? prey : null;
                ram = hunting;
                intent = hunting ? BotIntent.Ram : arena.DestinationRevealed ? BotIntent.Route : BotIntent.Idle;
                // With no prey and no zone yet, it roams the roads about it.
                if (intent == BotIntent.Idle) goal = Roam(arena, position);
                return;
            }

            int? carrier = session.CarrierId;
            if (carrier == null)
            {
                // The flag: where it lies, or where it comes back.
                goal = arena.FlagOut(out Vector3 flag) ? flag : arena.TargetFor(id);
                intent = BotIntent.Route;
                return;
            }
            if (carrier.Value == id)
            {
                // Carrying: to the drop, or away from it while the carry still has to run.
                goal = arena.TargetFor(id);
                intent = BotIntent.Route;
                return;
            }
            VehicleActor holder = arena.Vehicles[carrier.Value];
            if (session.AreTeammates(id, carrier.Value))
            {
                // A teammate carries: block the rival nearest him, else ride behind him.
                VehicleActor threat = NearestRival(arena, holder.Motor.Body.position, BlockReach);
                if (threat != null)
                {
                    quarry = threat;
                    ram = true;
                    intent = BotIntent.Block;
                    return;
                }
                Vector3 behind = holder.Motor.Body.position - Flat(holder.Motor.Body.rotation * Vector3.forward).normalized * EscortGap;
                goal = behind;
                intent = BotIntent.Escort;
                return;
            }
            // A rival carries. The easiest bots leave a person's flag alone and wait by the drop.
            bool leaveAlone = Rank == (int)Level.Easy && Human(session, carrier.Value);
            float apart = Flat(holder.Motor.Body.position - position).magnitude;
            if (!leaveAlone && arena.MayRam(actor, holder) && apart < HuntRange[Rank] * 2f)
            {
                quarry = holder;
                ram = true;
                intent = BotIntent.Ram;
                return;
            }
            if (!leaveAlone && Rank >= (int)Level.Normal && Intercept(arena, position, holder))
            {
                intent = BotIntent.Intercept;
                return;
            }
            // Otherwise it waits at the drop nearer the carrier, where he has to go.
            Vector3 carried = holder.Motor.Body.position;
            goal = arena.HasSecondaryDestination
                   && (arena.DestinationSecondary - carried).sqrMagnitude < (arena.Destination - carried).sqrMagnitude
                ? arena.DestinationSecondary : arena.Destination;
            intent = BotIntent.Ambush;
        }

        /// <summary>The point on the carrier's way to his drop that this car reaches first,
        /// as Core's <see cref="Interception"/> finds it.</summary>
        bool Intercept(PrototypeArena arena, Vector3 position, VehicleActor holder)
        {
            // Over the step's search cap, a cut-off already chosen stands.
            if (!arena.TakeSearchTurn()) return intent == BotIntent.Intercept;
            RoadGraph graph = arena.Graph;
            int from = arena.NearestNode(holder.Motor.Body.position);
            int to = arena.NearestNode(arena.TargetFor(holder.ParticipantId));
            if (from == to) return false;
            int[] route = arena.SharedRoute(from, to, out float _);
            if (route == null || route.Length < 2) return false;
            float[] mine = graph.Distances(arena.NearestNode(position));
            if (cutCarrier != holder.ParticipantId || Time.time - cutSince > 3f)
            {
                cutOffs.Clear();
                cutCarrier = holder.ParticipantId;
                cutSince = Time.time;
            }
            float carrierSpeed = Mathf.Max(holder.Motor.Speed, 8f);
            float ownSpeed = Mathf.Max(actor.Motor.Tuning.TopSpeed * Pace[Rank] * 0.7f, 1f);
            int cut = Interception.FirstReachable(graph, route, carrierSpeed, mine, ownSpeed, 1f, cutOffs);
            if (cut < 0) return false;
            cutOffs.Add(cut);
            goal = arena.NodePosition(route[cut]);
            return true;
        }

        static bool Human(MatchSession session, int id) =>
            id >= 0 && id < session.Participants.Count && session.Participants[id].Controller != ControllerType.Bot;

        VehicleActor NearestRival(PrototypeArena arena, Vector3 around, float reach)
        {
            VehicleActor best = null;
            float nearest = reach * reach;
            foreach (VehicleActor other in arena.Vehicles)
            {
                if (other == null || other == actor || other.Motor == null || other.Motor.Body == null
                    || arena.Session.AreTeammates(other.ParticipantId, actor.ParticipantId)) continue;
                float distance = (other.Motor.Body.position - around).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance;
                best = other;
            }
            return best;
        }

        // Somewhere down the roads when there is nothing to go for yet.
        Vector3 Roam(PrototypeArena arena, Vector3 position)
        {
            if (path.Count > 0 && next < path.Count && intent == BotIntent.Idle) return goal;
            var graph = arena.Graph;
            if (graph == null || graph.Nodes.Count == 0) return position;
            return arena.NodePosition(Random.Range(0, graph.Nodes.Count));
        }

        /// <summary>The aim for a goal: straight at it when it is near and in sight, else along
        /// the roads to it.</summary>
        Vector3 GoalAim(PrototypeArena arena, Vector3 position, Vector3 forward, ref float want)
        {
            float distance = Flat(goal - position).magnitude;
            // On the island's open deck anything in sight is driven at straight.
            if ((arena.Throwdown || distance < Direct) && PrototypeArena.InSight(position, goal, 0.8f))
            {
                path.Clear();
                goalNode = -1;
                // Ambushers and escorts ease in rather than overshoot their spot.
                if (intent == BotIntent.Ambush || intent == BotIntent.Escort || intent == BotIntent.Idle)
                    want = Mathf.Min(want, Mathf.Max(distance * 0.8f, intent == BotIntent.Escort && quarry == null ? 4f : 0f));
                return goal;
            }
            int target = arena.NearestNode(goal);
            if ((target != goalNode || path.Count == 0 || Time.time >= nextRoute) && arena.TakeSearchTurn())
                Plan(arena, position, forward, target);
            if (next >= path.Count) return goal;
            while (next < path.Count && Flat(path[next] - position).magnitude < Reached) next++;
            if (next >= path.Count) return goal;
            Vector3 aim = AimAhead(position, Lookahead + actor.Motor.Speed * LookPerSpeed);
            Traffic traffic = arena.Traffic;
            if (traffic != null) aim = traffic.SteerAround(position, aim);
            want = Mathf.Min(want, Bend(position));
            return aim;
        }

        void Plan(PrototypeArena arena, Vector3 position, Vector3 forward, int target)
        {
            goalNode = target;
            nextRoute = Time.time + Think[Rank] * 4f;
            int from = NodeAhead(arena, position, forward);
            int[] route = arena.SharedRoute(from, target, out float _);
            path.Clear();
            next = 0;
            if (route == null) return;
            foreach (int node in route) path.Add(arena.NodePosition(node));
            path.Add(goal);
            // Waypoints already behind the car are skipped, so a fresh route does not turn it back.
            while (next + 1 < path.Count && Vector3.Dot(path[next] - position, forward) < 0f) next++;
        }

        /// <summary>The node ahead of the car rather than the nearest, which is often behind it.</summary>
        static int NodeAhead(PrototypeArena arena, Vector3 position, Vector3 forward)
        {
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < arena.Graph.Nodes.Count; i++)
            {
                Vector3 delta = Flat(arena.NodePosition(i) - position);
                float distance = delta.magnitude;
                if (distance < 4f || distance > 120f || distance >= best) continue;
                if (Vector3.Dot(delta / distance, forward) < 0.7f) continue;
                nearest = i;
                best = distance;
            }
            return nearest >= 0 ? nearest : arena.ReachableNode(position);
        }

        Vector3 AimAhead(Vector3 position, float lookahead)
        {
            Vector3 point = path[next];
            float left = lookahead - Flat(point - position).magnitude;
            for (int i = next; left > 0f && i + 1 < path.Count; i++)
            {
                Vector3 step = Flat(path[i + 1] - path[i]);
                if (step.magnitude >= left) return path[i] + step.normalized * left;
                left -= step.magnitude;
                point = path[i + 1];
            }
            return point;
        }

        /// <summary>The speed the bend ahead on the path allows: the turn at the next waypoint
        /// within reach, taken on the grip this level trusts.</summary>
        float Bend(Vector3 position)
        {
            if (next + 1 >= path.Count) return float.PositiveInfinity;
            Vector3 corner = path[next];
            float distance = Flat(corner - position).magnitude;
            float angle = Vector3.Angle(Flat(corner - (next > 0 ? path[next - 1] : position)), Flat(path[next + 1] - corner));
            return CornerSpeed(angle, distance);
        }

        // A turn of the given angle, the given distance off: the speed that takes it on this
        // level's grip, rising with the room left to brake in.
        float CornerSpeed(float angle, float distance)
        {
            if (angle < 20f) return float.PositiveInfinity;
            // A turn through the angle over a street's width, about 12 m of arc.
            float radius = 12f / Mathf.Max(angle * Mathf.Deg2Rad, 0.01f);
            float cornering = Mathf.Sqrt(Cornering[Rank] * Mathf.Max(radius, 4f));
            return Mathf.Sqrt(cornering * cornering + 2f * actor.Motor.Tuning.Braking * 0.5f * Mathf.Max(0f, distance - 6f));
        }

        /// <summary>The aim in a race: a point ahead along the route from where the car is on it,
        /// slowing for the bends the route makes.</summary>
        Vector3 RaceAim(PrototypeArena arena, Vector3 position, ref float want)
        {
            RaceTally racing = arena.Racing;
            RaceRoute route = racing.Route;
            int id = actor.ParticipantId;
            float along = route.Progress(position.x, position.z, racing.LastNode(id), racing.NextNode(id));
            float look = Lookahead + actor.Motor.Speed * LookPerSpeed;
            Vector3 aim = At(route, along + look);
            // The bend: how far the road turns between here and a little past the aim.
            var here = route.PointAt(Wrap(route, along));
            var ahead = route.PointAt(Wrap(route, along + look + 25f));
            float angle = Vector2.Angle(new Vector2(here.dirX, here.dirZ), new Vector2(ahead.dirX, ahead.dirZ));
            want = Mathf.Min(want, CornerSpeed(angle, look));
            // The drift race is run sideways: the handbrake kicks the tail out in the bends.
            drifting = arena.Session.Rules.Mode == GameMode.Drift && angle > 30f && actor.Motor.Speed > 12f;
            // The checkpoint itself is raced to, not a point beyond it, when it is close and in sight.
            Vector3 gate = arena.RaceGoal(actor);
            if (Flat(gate - position).magnitude < Reached * 2f) aim = gate;
            Traffic traffic = arena.Traffic;
            return traffic != null ? traffic.SteerAround(position, aim) : aim;
        }

        bool drifting;

        static Vector3 At(RaceRoute route, float along)
        {
            var point = route.PointAt(Wrap(route, along));
            return new Vector3(point.x, point.height, point.z);
        }

        static float Wrap(RaceRoute route, float along) =>
            route.Loop ? Mathf.Repeat(along, route.Length) : Mathf.Min(along, route.Length);

        /// <summary>Whether to burn boost now: on a straight while short of its speed, when
        /// closing on what it rams, running from chasers, or shaking walkers off.</summary>
        bool Boosting(PrototypeArena arena, Vector3 position, Vector3 forward, Vector3 aim)
        {
            if (Rank == (int)Level.Easy) return false;
            if (arena.Horde != null && arena.HordeBoost(actor)) return true;
            Vector3 to = Flat(aim - position);
            bool straight = to.sqrMagnitude > 1f && Vector3.Angle(forward, to) < 10f;
            if (!straight || actor.Motor.BoostEnergy <= 0.2f) return false;
            if (ram && quarry != null && Flat(quarry.Motor.Body.position - position).magnitude < 35f) return true;
            // The carrier runs from its chasers on everything it has.
            if (arena.Session.CarrierId == actor.ParticipantId) return true;
            return Rank >= (int)Level.Hard && actor.Motor.Speed < actor.Motor.Tuning.TopSpeed * 0.8f
                && to.magnitude > 30f;
        }

        void Steer(PrototypeArena arena, VehicleMotor motor, Vector3 position, Vector3 forward, Vector3 aim, float want, bool boost)
        {
            Vector3 toAim = Flat(aim - position);
            float error = toAim.sqrMagnitude > 0.01f ? Vector3.SignedAngle(forward, toAim, Vector3.up) : 0f;
            float turning = motor.Body.angularVelocity.y * Mathf.Rad2Deg;
            float speed = motor.Speed;
            // The easiest bots wander a little off their line.
            if (Rank == (int)Level.Easy) error += (Mathf.PerlinNoise(wander, Time.time * 0.3f) - 0.5f) * 12f;
            if (Mathf.Abs(error) > 60f) want = Mathf.Min(want, Mathf.Lerp(12f, 6f, (Mathf.Abs(error) - 60f) / 120f));

            var commands = new VehicleCommands
            {
                Steering = Mathf.Clamp((error - turning * 0.12f) / 30f, -1f, 1f),
                Throttle = Mathf.Clamp((want - speed) * 0.5f, speed > 2f ? -1f : 0f, 1f),
                Boost = boost,
                // A hard turn at speed is thrown in on the handbrake by the better drivers.
                Handbrake = drifting || (Rank >= (int)Level.Hard && Mathf.Abs(error) > 70f && speed > 14f),
            };
            // Standing with the goal behind: a three-point turn, backing round the other way.
            if (Mathf.Abs(error) > 120f && speed < 4f)
            {
                commands.Throttle = -1f;
                commands.Steering = -Mathf.Sign(error);
                commands.Boost = false;
            }
            Unstick(arena, motor, ref commands, speed);
            motor.Commands = commands;
        }

        void Unstick(PrototypeArena arena, VehicleMotor motor, ref VehicleCommands commands, float speed)
        {
            if (Time.time < reverseUntil)
            {
                commands.Throttle = -1f;
                commands.Steering = -commands.Steering;
                commands.Boost = commands.Handbrake = false;
                return;
            }
            // Only pushing the pedal while standing counts as stuck.
            bool pushing = Mathf.Abs(commands.Throttle) > 0.3f && Mathf.Abs(speed) < StuckSpeed;
            stuckFor = pushing ? stuckFor + Time.fixedDeltaTime : 0f;
            if (stuckFor > RecoverAfter)
            {
                if (arena.Recover(actor)) { stuckFor = 0f; path.Clear(); goalNode = -1; }
            }
            else if (stuckFor > ReverseAfter && stuckFor - Time.fixedDeltaTime <= ReverseAfter)
            {
                reverseUntil = Time.time + ReverseFor;
            }
        }

        /// <summary>Uses a held power-up when the moment it is made for has come, or after this
        /// level's patience runs out.</summary>
        void UsePowerUp(PrototypeArena arena, Vector3 position, Vector3 forward)
        {
            MatchSession session = arena.Session;
            int id = actor.ParticipantId;
            PowerUpDefinition held = session.HeldPowerUp(id);
            if (held != holding)
            {
                holding = held;
                heldSince = Time.time;
            }
            if (held == null) return;
            bool due = Time.time - heldSince > Patience[Rank];
            if (!due && Rank == (int)Level.Easy) return;
            if (due || (held.BotUse & Situation(arena, position, forward, (float)held.Reach)) != 0)
                arena.ActivatePowerUp(actor, 0, 1f);
        }

        PowerUpUse Situation(PrototypeArena arena, Vector3 position, Vector3 forward, float reach)
        {
            MatchSession session = arena.Session;
            int id = actor.ParticipantId;
            PowerUpUse now = PowerUpUse.None;
            if (session.Rules.Races) now |= PowerUpUse.Racing;
            if (actor.Motor.BoostEnergy < actor.Motor.Tuning.BoostCapacity * 0.2f) now |= PowerUpUse.LowBoost;
            if (actor.Damage != null && CarDamage.Smashed(actor.Damage.Wear) > 0.5f) now |= PowerUpUse.Damaged;
            if (intent == BotIntent.Ram || intent == BotIntent.Intercept) now |= PowerUpUse.Chasing;
            bool carrying = session.CarrierId == id;
            if (carrying) now |= PowerUpUse.Escaping;
            float within = Mathf.Max(reach, 1f);
            foreach (VehicleActor other in arena.Vehicles)
            {
                if (other == null || other == actor || other.Motor == null || other.Motor.Body == null
                    || session.AreTeammates(other.ParticipantId, id)) continue;
                Vector3 offset = Flat(other.Motor.Body.position - position);
                float distance = offset.magnitude;
                float facing = distance > 0.1f ? Vector3.Dot(offset / distance, forward) : 0f;
                bool theirs = session.CarrierId == other.ParticipantId;
                if (distance < 12f) now |= PowerUpUse.Threatened;
                if (other == quarry && distance < 15f && facing > 0.8f) now |= PowerUpUse.Ramming;
                if (theirs && distance < within) now |= PowerUpUse.CarrierInReach;
                if (theirs && distance < 60f && facing > 0.8f) now |= PowerUpUse.CarrierAhead;
                if (carrying && distance < within) now |= PowerUpUse.ChasersInReach;
                if (carrying && distance < 30f && facing < -0.7f) now |= PowerUpUse.ChaserBehind;
                // A rival close and pointed straight at this car has it in its sights.
                Vector3 theirWay = Flat(other.Motor.Body.rotation * Vector3.forward).normalized;
                if (distance < 30f && distance > 0.1f && Vector3.Dot(theirWay, -offset / distance) > 0.9f) now |= PowerUpUse.Targeted;
            }
            return now;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
