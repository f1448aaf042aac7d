using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The city's civilian traffic: a pool of <see cref="TrafficCar"/>s put on the road graph's
    /// lanes around the camera, as many as the Traffic setting allows. Cars wrecked or left far
    /// behind are put back on the roads out of sight. It also answers the cars' questions about
    /// the crossings, and sends the police after a driver who rams one.
    /// </summary>
    public sealed class Traffic : MonoBehaviour
    {
        /// <summary>The muted colours traffic and parked cars are painted in.</summary>
        public static readonly Color[] Paints =
        {
            new Color(0.62f, 0.63f, 0.65f), new Color(0.16f, 0.17f, 0.19f), new Color(0.85f, 0.85f, 0.83f),
            new Color(0.36f, 0.12f, 0.11f), new Color(0.14f, 0.22f, 0.36f), new Color(0.42f, 0.44f, 0.4f),
            new Color(0.55f, 0.5f, 0.42f), new Color(0.2f, 0.3f, 0.25f), new Color(0.7f, 0.66f, 0.58f),
            new Color(0.3f, 0.32f, 0.38f),
        };

        /// <summary>The bodies traffic drives in this look: the look's own models, else the
        /// vehicle database's traffic cars; none at all drives plain boxes.</summary>
        public static GameObject[] Models(WorldLook look)
        {
            var models = new List<GameObject>();
            if (look != null && look.TrafficModels != null)
                foreach (GameObject model in look.TrafficModels)
                    if (model != null) models.Add(model);
            if (models.Count > 0) return models.ToArray();
            VehicleDatabase database = VehicleDatabase.Load();
            return database != null ? database.LoadTrafficModels() : new GameObject[0];
        }

        // Cars are put between these distances from the camera, and one farther off than Range
        // is taken back to put down nearer.
        const float NearestPut = 70f, FarthestPut = 320f, Range = 460f;
        // Room kept clear around a car being put down, and how long a wreck stays.
        const float Clearance = 14f, WreckStays = 12f;
        // How often the pool is looked over, in seconds.
        const float Review = 0.5f;
        // One car in this many is left standing with its hazards on.
        const int HazardEvery = 14;
        // Police within this reach of a reported ram take up the chase.
        const float ReportReach = 140f;
        // How far from a traffic car a driver passing it keeps.
        const float PassRoom = 2.6f;

        readonly List<TrafficCar> cars = new List<TrafficCar>();
        readonly Dictionary<int, Junction> junctions = new Dictionary<int, Junction>();
        PrototypeArena arena;
        ArenaWorld.RoadTops tops;
        Camera view;
        System.Random random;
        bool leftHand;
        int limit;
        float nextReview;

        public bool On { get; private set; }

        /// <summary>The whole pool; a car standing down is inactive.</summary>
        public IReadOnlyList<TrafficCar> Cars => cars;

        /// <summary>Whether the crossings' lamps stand in this arena, so signal arms go by them.</summary>
        public bool SignalsShown => arena != null && arena.Signals != null && arena.Signals.Count > 0;

        public void Initialize(PrototypeArena owner, ArenaWorld.RoadTops roadTops, GameObject[] models,
            int ambientCars, Camera camera, int seed, bool on)
        {
            arena = owner;
            tops = roadTops;
            view = camera;
            random = new System.Random(seed);
            leftHand = owner.Arena != null && ArenaWorld.CityOf(owner.Arena) == ArenaWorld.City.London;
            // The body slides: TrafficCar gives it its speed and holds or bleeds it itself, so, like the players' car
            // bodies, it has no grip on the road, and Minimum keeps rougher ground from catching it.
            var contact = new PhysicsMaterial("Traffic contact") { dynamicFriction = 0f, staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0.1f };
            for (int i = 0; i < ambientCars; i++)
            {
                var body = new GameObject("Traffic car " + (i + 1));
                body.SetActive(false);
                body.transform.SetParent(transform, false);
                body.AddComponent<Rigidbody>();
                var car = body.AddComponent<TrafficCar>();
                GameObject model = models != null && models.Length > 0 ? models[random.Next(models.Length)] : null;
                car.Build(owner, model, Paints[random.Next(Paints.Length)], contact, seed + i * 131);
                cars.Add(car);
            }
            limit = ambientCars;
            On = on;
            Refill(false);
        }

        /// <summary>Turns the traffic on or off; cars turned on are put down afresh.</summary>
        public void SetOn(bool on)
        {
            if (On == on) return;
            On = on;
            Refill(false);
        }

        /// <summary>How many cars drive at most, within the pool.</summary>
        public void SetLimit(int most)
        {
            limit = Mathf.Clamp(most, 0, cars.Count);
            Refill(false);
        }

        // Brings the active cars to the count wanted: the first `limit` of the pool drive.
        void Refill(bool outOfSight)
        {
            for (int i = 0; i < cars.Count; i++)
            {
                bool wanted = On && i < limit;
                GameObject body = cars[i].gameObject;
                if (wanted == body.activeSelf) continue;
                if (!wanted) { body.SetActive(false); continue; }
                body.SetActive(true);
                Put(cars[i], outOfSight);
            }
        }

        void Update()
        {
            if (!On || arena == null || arena.Graph == null || Time.time < nextReview) return;
            nextReview = Time.time + Review;
            Vector3 focus = Focus();
            foreach (TrafficCar car in cars)
            {
                if (!car.gameObject.activeSelf || car.Pursuing) continue;
                Vector3 at = car.Body.position;
                bool gone = car.Wrecked ? Time.time - car.WreckedAt > WreckStays : Flat(at - focus).magnitude > Range;
                // A car fallen through the world is taken back wherever it is.
                if (at.y < -200f || (gone && !Seen(at))) Put(car, true);
            }
        }

        /// <summary>Puts a car down on a lane: near the camera but not in its view when asked,
        /// and clear of the other cars.</summary>
        void Put(TrafficCar car, bool outOfSight)
        {
            RoadGraph graph = arena.Graph;
            if (graph == null || graph.Nodes.Count < 2) return;
            Vector3 focus = Focus();
            int from = -1, to = -1;
            float share = 0.5f;
            for (int tries = 0; tries < 24; tries++)
            {
                int node = random.Next(graph.Nodes.Count);
                IReadOnlyList<RoadEdge> edges = graph.Outgoing(node);
                if (edges.Count == 0) continue;
                int next = edges[random.Next(edges.Count)].To;
                float along = Mathf.Lerp(0.2f, 0.8f, (float)random.NextDouble());
                Vector3 at = Vector3.Lerp(arena.NodePosition(node), arena.NodePosition(next), along);
                float away = Flat(at - focus).magnitude;
                // Late tries take any lane at all rather than none.
                bool loose = tries >= 18;
                if (!loose && (away < NearestPut || away > FarthestPut)) continue;
                if (!loose && outOfSight && Seen(at)) continue;
                if (Crowded(at, car)) continue;
                from = node;
                to = next;
                share = along;
                break;
            }
            if (from < 0) return;
            Vector3 middle = (arena.NodePosition(from) + arena.NodePosition(to)) * 0.5f;
            float width = tops != null ? tops.Width(middle) : 0f;
            int lanes = StreetLanes.Lanes(width > 0f ? width : 10f);
            bool hazard = random.Next(HazardEvery) == 0;
            car.Place(from, to, share, random.Next(lanes), leftHand,
                tops != null ? tops.Width : null, car.RandomCruise(random), hazard);
        }

        bool Crowded(Vector3 at, TrafficCar except)
        {
            foreach (TrafficCar other in cars)
                if (other != except && other.gameObject.activeSelf
                    && (other.Body.position - at).sqrMagnitude < Clearance * Clearance) return true;
            foreach (VehicleActor vehicle in arena.Vehicles)
                if (vehicle != null && vehicle.Motor != null && vehicle.Motor.Body != null
                    && (vehicle.Motor.Body.position - at).sqrMagnitude < Clearance * Clearance) return true;
            return false;
        }

        // Where traffic gathers: around the camera, or the local car on a copy with none.
        Vector3 Focus()
        {
            if (view != null) return view.transform.position;
            if (arena.Vehicles.Count > arena.LocalParticipant && arena.Vehicles[arena.LocalParticipant] != null)
                return arena.Vehicles[arena.LocalParticipant].transform.position;
            return transform.position;
        }

        bool Seen(Vector3 at)
        {
            if (view == null) return false;
            Vector3 v = view.WorldToViewportPoint(at + Vector3.up);
            return v.z > 0f && v.z < FarthestPut && v.x > -0.1f && v.x < 1.1f && v.y > -0.1f && v.y < 1.1f;
        }

        /// <summary>The crossing at a node of the road graph, or null where none is.</summary>
        public Junction JunctionAt(int node)
        {
            if (node < 0 || arena.Arena == null) return null;
            if (junctions.TryGetValue(node, out Junction known)) return known;
            var point = arena.Graph.Nodes[node];
            JunctionPlan.TryFind(arena.Arena, point.X, point.Z, out Junction found);
            junctions[node] = found;
            return found;
        }

        /// <summary>Whether some other car is on the crossing, or pulling onto it, so a car
        /// at a stop or yield line has to wait for it.</summary>
        public bool Crossed(Junction junction, Rigidbody waiting)
        {
            var centre = new Vector3(junction.At.X, junction.At.Y, junction.At.Z);
            float reach = junction.Middle + 2f;
            foreach (TrafficCar car in cars)
                if (car.gameObject.activeSelf && car.Body != waiting && !car.HazardParked && !car.Wrecked
                    && Crossing(car.Body, centre, reach)) return true;
            foreach (VehicleActor vehicle in arena.Vehicles)
                if (vehicle != null && vehicle.Motor != null && vehicle.Motor.Body != null
                    && Crossing(vehicle.Motor.Body, centre, reach)) return true;
            return false;
        }

        static bool Crossing(Rigidbody body, Vector3 centre, float reach)
        {
            Vector3 offset = Flat(body.position - centre);
            if (Mathf.Abs(body.position.y - centre.y) > 4f || offset.magnitude > reach) return false;
            // A car standing still in the middle is a jam rather than a crossing; one moving
            // through is traffic to wait for.
            return Flat(body.linearVelocity).magnitude > 1f;
        }

        /// <summary>A car rammed a traffic car hard: the nearest free police car in reach, and any
        /// already after him, give chase.</summary>
        public void Report(Rigidbody offender, Vector3 at, TrafficCar from)
        {
            if (offender == null || !On) return;
            TrafficCar nearest = null;
            float best = ReportReach * ReportReach;
            foreach (TrafficCar car in cars)
            {
                if (!car.gameObject.activeSelf) continue;
                if (car.Suspect == offender) { car.Pursue(offender); continue; }
                if (!car.CanPursue) continue;
                float distance = (car.Body.position - at).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                nearest = car;
            }
            if (nearest == null) return;
            nearest.Pursue(offender);
            if (IsLocal(offender))
                arena.Hud?.ShowCallout(Loc.T("POLICE!"), new Color(0.25f, 0.45f, 1f), false, Loc.T("A PATROL CAR GIVES CHASE"));
        }

        /// <summary>A police car gave up its chase: the local driver hears whether he was
        /// pulled over or got away, once no other car is still after him.</summary>
        public void ChaseEnded(Rigidbody suspect, bool stopped)
        {
            if (suspect == null || !IsLocal(suspect)) return;
            foreach (TrafficCar car in cars)
                if (car.gameObject.activeSelf && car.Suspect == suspect) return;
            arena.Hud?.ShowCallout(stopped ? Loc.T("PULLED OVER") : Loc.T("LOST THEM"),
                stopped ? new Color(1f, 0.3f, 0.25f) : new Color(0.2f, 1f, 0.6f), false,
                stopped ? Loc.T("THE PATROL LETS YOU GO") : Loc.T("THE PATROL GAVE UP"));
        }

        bool IsLocal(Rigidbody body) =>
            arena.Vehicles.Count > arena.LocalParticipant && arena.Vehicles[arena.LocalParticipant] != null
            && arena.Vehicles[arena.LocalParticipant].Motor.Body == body;

        /// <summary>Moves a driver's aim aside of the nearest traffic car standing in the line to
        /// it, to the side with more room, so he passes it rather than running into it.</summary>
        public Vector3 SteerAround(Vector3 position, Vector3 aim)
        {
            if (!On) return aim;
            Vector3 line = Flat(aim - position);
            float length = line.magnitude;
            if (length < 0.5f) return aim;
            Vector3 along = line / length;
            Vector3 side = new Vector3(along.z, 0f, -along.x);
            float nearest = length;
            Vector3 steered = aim;
            foreach (TrafficCar car in cars)
            {
                if (!car.gameObject.activeSelf) continue;
                Vector3 offset = Flat(car.Body.position - position);
                float ahead = Vector3.Dot(offset, along);
                if (ahead <= 1f || ahead >= nearest) continue;
                float across = Vector3.Dot(offset, side);
                if (Mathf.Abs(across) >= PassRoom) continue;
                nearest = ahead;
                // Passing on the side the car already leaves more of; an exact middle passes on the right.
                float pass = across > 0f ? across - PassRoom : across + PassRoom;
                steered = position + along * ahead + side * pass;
            }
            return steered;
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
