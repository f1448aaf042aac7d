using System;
using System.Collections.Generic;

namespace Cyviro.Core {
    /// <summary>The walking dead of a map: hatched from pods round the hives, they wander the
    /// sidewalks of the road graph, and in a hunt they go for the cars, cling on to them, and are
    /// run down. The cars and the clock come in through Step; what happened goes out as
    /// HordeEvents, which the game scores into a HordeTally. Drawing happens elsewhere.
    /// MP: each peer steps its own crowd round its own Focus; the host's tally settles the score.</summary>
    public sealed class Horde {
        /// <summary>Places on a car a walker can hang from.</summary>
        private const int Slots = 6;
        /// <summary>A car must be going this fast, mostly at the walker, to run it down.</summary>
        private const float HitSpeed = 3f;
        /// <summary>How far a hunting walker sees a car, and how near a threatening one (Shake
        /// of 1 or more) scatters the ordinary kinds.</summary>
        private const float Sight = 32f, Fear = 16f;
        /// <summary>No walker hatches this near a car; one this far from every car is taken back
        /// to hatch again near the focus, round about Near from it.</summary>
        private const float Clear = 35f, FarAway = 300f, Near = 70f;
        /// <summary>Seconds a fallen walker lies before it can hatch again.</summary>
        private const float Respawn = 2f;
        /// <summary>A bomber lights its fuse this near its car, and blows this much later, taking
        /// the walkers within BlastReach with it.</summary>
        private const float FuseRange = 5f, Fuse = 0.9f, BlastReach = 8f;
        /// <summary>Grip a latched walker loses a second per unit of Shake, and wins back.</summary>
        private const float ShakeLoss = 0.9f, GripBack = 0.1f;
        /// <summary>Hits a Behemoth takes; at most this many come out in a hunt, one a third in.</summary>
        private const int BehemothHealth = 3, MostBosses = 2;

        // Per kind, in WalkerKind order: walking pace, rushing speed (m/s), body radius (m).
        private static readonly float[] PaceOf = { 0.7f, 1.3f, 0.9f, 1f, 1.1f, 1.2f };
        private static readonly float[] RushOf = { 1f, 5.5f, 3.8f, 3.2f, 4.6f, 2f };
        private static readonly float[] RadiusOf = { 0.4f, 0.4f, 0.4f, 0.7f, 0.45f, 1.4f };

        private readonly RoadGraph graph;
        private readonly Random random;
        private readonly float sidewalk;
        private readonly int start, most;
        private readonly bool hunting;
        private readonly List<Hive> hives = new List<Hive>();
        private readonly List<Pod> pods = new List<Pod>();
        /// <summary>One road per node pair, whichever way its edges run: its edge and half width.</summary>
        private readonly Dictionary<(int, int), (int Edge, float HalfWidth)> roads = new Dictionary<(int, int), (int, float)>();
        private readonly List<int>[] links;
        private readonly float[] cooldown;
        private readonly List<(float X, float Z)> carsAt = new List<(float, float)>();
        private float focusX, focusZ;
        private bool focused;
        private int bosses;

        /// <summary>Every walker there can be, alive or not; the array never changes size.</summary>
        public Walker[] Walkers { get; }
        public IReadOnlyList<Hive> Hives => hives;
        /// <summary>The walker that is the Behemoth now out, or -1.</summary>
        public int Boss { get; private set; } = -1;
        /// <summary>The participant whose car the crowd is kept round.</summary>
        public int Focus { get; set; } = -1;

        /// <summary><paramref name="walkers"/> hatch at once; a hunt grows them to
        /// <paramref name="most"/> by its end and brings out the elite kinds, the Behemoth and the
        /// latching. <paramref name="halfWidths"/> is each graph edge's road half width (3.5 m where
        /// absent); <paramref name="cars"/> are where the cars start, the focus car first.</summary>
        public Horde(RoadGraph graph, int seed, float[] halfWidths, float sidewalk, int walkers, int most,
                     int hives, bool hunting, IReadOnlyList<(float X, float Z)> cars) {
            this.graph = graph ?? throw new ArgumentNullException(nameof(graph));
            random = new Random(seed);
            this.sidewalk = Math.Max(0f, sidewalk);
            start = Math.Max(0, walkers);
            this.most = Math.Max(start, most);
            this.hunting = hunting;
            Walkers = new Walker[this.most];
            cooldown = new float[this.most];
            links = new List<int>[graph.Nodes.Count];
            for (int n = 0; n < links.Length; n++) links[n] = new List<int>();
            for (int e = 0; e < graph.Edges.Count; e++) {
                RoadEdge edge = graph.Edges[e];
                if (edge.From == edge.To || roads.ContainsKey((edge.From, edge.To))) continue;
                float half = halfWidths != null && e < halfWidths.Length ? halfWidths[e] : 3.5f;
                roads[(edge.From, edge.To)] = roads[(edge.To, edge.From)] = (e, half);
                links[edge.From].Add(edge.To);
                links[edge.To].Add(edge.From);
            }
            if (cars != null) carsAt.AddRange(cars);
            if (carsAt.Count > 0) (focusX, focusZ, focused) = (carsAt[0].X, carsAt[0].Z, true);
            PlaceHives(Math.Max(0, hives));
            for (int i = 0; i < Walkers.Length; i++) {
                Walkers[i].Car = Walkers[i].Slot = -1;
                if (i < start && pods.Count > 0) Spawn(i, KindFor(0f), PodFor(false));
            }
        }

        /// <summary>Where slot <paramref name="slot"/> hangs on a car, from the middle of its
        /// underside, the way the view places it: <c>along</c> on the car's right axis (the left
        /// side negative), <c>height</c> up, <c>across</c> on its forward axis.</summary>
        public static (float along, float height, float across) SlotOffset(int slot) =>
            (slot % 2 == 0 ? -1.05f : 1.05f, 0.9f, (slot / 2 - 1) * 1.4f);

        /// <summary>How many walkers hang on the car of <paramref name="car"/>.</summary>
        public int LatchedOn(int car) {
            int count = 0;
            foreach (Walker w in Walkers)
                if (w.Alive && w.State == WalkerState.Latched && w.Car == car) count++;
            return count;
        }

        /// <summary>A hard knock to the car: every walker hanging on it is thrown off, and dies of it.</summary>
        public void Jolt(int car, ICollection<HordeEvent> events) {
            for (int i = 0; i < Walkers.Length; i++)
                if (Walkers[i].Alive && Walkers[i].State == WalkerState.Latched && Walkers[i].Car == car)
                    Kill(i, car, HordeEventKind.ThrownOff, events);
        }

        /// <summary>One tick of <paramref name="dt"/> seconds. <paramref name="progress"/> runs 0 to 1
        /// over a hunt (0 outside one); <paramref name="cars"/> are the cars this tick.</summary>
        public void Step(float dt, float progress, IReadOnlyList<HordeCar> cars, ICollection<HordeEvent> events) {
            if (!(dt > 0f)) return;
            cars ??= Array.Empty<HordeCar>();
            carsAt.Clear();
            foreach (HordeCar car in cars) {
                carsAt.Add((car.X, car.Z));
                if (car.Id == Focus) (focusX, focusZ, focused) = (car.X, car.Z, true);
            }
            progress = Math.Max(0f, Math.Min(1f, progress));
            int alive = 0;
            for (int i = 0; i < Walkers.Length; i++) {
                ref Walker w = ref Walkers[i];
                if (!w.Alive) { w.Ready -= dt; continue; }
                w.Since += dt;
                cooldown[i] -= dt;
                if (w.State == WalkerState.Latched) Hang(i, cars, dt, events);
                else if (i != Boss && carsAt.Count > 0 && Nearest(w.X, w.Z) > FarAway * FarAway) {
                    // Nobody is near it: it goes back to hatch where the focus car will meet it.
                    w.Alive = false;
                    w.Ready = 0f;
                } else Act(i, cars, dt, events);
                if (w.Alive) alive++;
            }
            if (pods.Count == 0) return;
            if (hunting && Boss < 0 && bosses < MostBosses && progress >= (bosses + 1) / 3f) {
                int slot = Array.FindIndex(Walkers, w => !w.Alive);
                if (slot >= 0) {
                    bosses++;
                    Boss = slot;
                    Spawn(slot, WalkerKind.Behemoth, PodFor(true));
                    Tell(events, HordeEventKind.Emerged, slot, -1);
                    alive++;
                }
            }
            int wanted = hunting ? start + (int)((most - start) * progress) : start;
            // A few a tick, so a wave seeps in rather than pops.
            for (int i = 0, hatched = 0; i < Walkers.Length && alive < wanted && hatched < 3; i++)
                if (!Walkers[i].Alive && Walkers[i].Ready <= 0f) {
                    Spawn(i, KindFor(progress), PodFor(true));
                    alive++;
                    hatched++;
                }
        }

        // ----- a walker's tick -----

        private void Act(int i, IReadOnlyList<HordeCar> cars, float dt, ICollection<HordeEvent> events) {
            ref Walker w = ref Walkers[i];
            int k = -1;
            float best = float.MaxValue;
            for (int c = 0; c < cars.Count; c++) {
                float d = Sq(cars[c].X - w.X, cars[c].Z - w.Z);
                if (d < best && Math.Abs(cars[c].Height - w.Height) < 4f) (best, k) = (d, c);
            }
            float range = (float)Math.Sqrt(best);
            bool elite = w.Kind == WalkerKind.Brute || w.Kind == WalkerKind.Bomber || w.Kind == WalkerKind.Behemoth;
            WalkerState state = WalkerState.Walking;
            bool toward = false;
            if (k >= 0 && !elite && cars[k].Shake >= 1f && range < Fear) state = WalkerState.Fleeing;
            else if (k >= 0 && hunting && range < (w.Kind == WalkerKind.Behemoth ? 2f * Sight : Sight)) {
                toward = true;
                if (w.Kind != WalkerKind.Shambler && w.Kind != WalkerKind.Behemoth) state = WalkerState.Rushing;
            }
            if (w.Kind == WalkerKind.Bomber && w.Ready > 0f) state = WalkerState.Rushing;   // a lit fuse runs on
            if (state != w.State) {
                if (state == WalkerState.Rushing && w.Kind == WalkerKind.Bomber)
                    Tell(events, HordeEventKind.Lit, i, k >= 0 ? cars[k].Id : -1);
                w.State = state;
                w.Since = 0f;
            }
            if (w.Kind == WalkerKind.Bomber && w.State == WalkerState.Rushing) {
                if (w.Ready > 0f) {
                    w.Ready -= dt;
                    if (w.Ready <= 0f) {
                        Explode(i, -1, events);
                        return;
                    }
                } else if (range < FuseRange) w.Ready = Fuse;
            } else if (w.Kind == WalkerKind.Brute || w.Kind == WalkerKind.Behemoth) {
                // Brute and Behemoth alike stamp at a car that comes close, then gather themselves.
                w.Ready -= dt;
                if (k >= 0 && w.Ready <= 0f && range < (w.Kind == WalkerKind.Behemoth ? 10f : 7f)) {
                    Tell(events, HordeEventKind.Stomped, i, cars[k].Id);
                    w.Ready = w.Kind == WalkerKind.Behemoth ? 3.5f : 5f;
                    w.Since = 0f;
                }
            }
            float speed = w.State == WalkerState.Walking && !toward ? w.Pace
                : Math.Max(w.Pace, RushOf[(int)w.Kind]);
            if (w.State == WalkerState.Fleeing || toward) Walk(i, speed, dt, cars[k].X, cars[k].Z, toward);
            else Walk(i, speed, dt, 0f, 0f, null);
            if (cooldown[i] <= 0f) Touch(i, cars, events);
        }

        /// <summary>What the cars that reach a walker do to it: run it down, bounce off, or get a
        /// grabber hung on them.</summary>
        private void Touch(int i, IReadOnlyList<HordeCar> cars, ICollection<HordeEvent> events) {
            ref Walker w = ref Walkers[i];
            float r = RadiusOf[(int)w.Kind];
            foreach (HordeCar car in cars) {
                float dx = w.X - car.X, dz = w.Z - car.Z;
                if (Math.Abs(w.Height - car.Height) > 3f
                    || Math.Abs(dx * car.ForwardX + dz * car.ForwardZ) > car.HalfLength + r
                    || Math.Abs(dx * car.ForwardZ - dz * car.ForwardX) > car.HalfWidth + r) continue;
                float d = (float)Math.Sqrt(Sq(dx, dz));
                float closing = d > 0.01f ? (car.VX * dx + car.VZ * dz) / d : car.Speed;
                if (car.Speed >= HitSpeed && closing >= 0.3f * car.Speed) {
                    if ((w.Kind == WalkerKind.Brute || w.Kind == WalkerKind.Behemoth) && !car.Boosting) {
                        // Too tough to run down: the car bounces off.
                        Tell(events, HordeEventKind.Bumped, i, car.Id);
                        cooldown[i] = 0.8f;
                    } else if (w.Kind == WalkerKind.Behemoth && --w.Health > 0) {
                        Tell(events, HordeEventKind.Wounded, i, car.Id);
                        cooldown[i] = 1f;
                    } else {
                        Kill(i, car.Id, HordeEventKind.Hit, events);
                        if (w.Kind == WalkerKind.Bomber) Explode(i, car.Id, events);
                    }
                    return;
                }
                if (hunting && w.Kind == WalkerKind.Grabber && car.Grabbable && Latch(i, car)) {
                    Tell(events, HordeEventKind.Latched, i, car.Id);
                    return;
                }
            }
        }

        /// <summary>Hangs a walker on the free slot of the car nearest to it; false when all are taken.</summary>
        private bool Latch(int i, in HordeCar car) {
            int taken = 0;
            foreach (Walker other in Walkers)
                if (other.Alive && other.State == WalkerState.Latched && other.Car == car.Id) taken |= 1 << other.Slot;
            ref Walker w = ref Walkers[i];
            int slot = -1;
            float best = float.MaxValue;
            for (int s = 0; s < Slots; s++) {
                if ((taken & 1 << s) != 0) continue;
                var (x, z, _) = SlotAt(car, s);
                float d = Sq(x - w.X, z - w.Z);
                if (d < best) (best, slot) = (d, s);
            }
            if (slot < 0) return false;
            w.State = WalkerState.Latched;
            w.Car = car.Id;
            w.Slot = slot;
            w.Grip = 1f;
            w.Since = 0f;
            (w.X, w.Z, w.Height) = SlotAt(car, slot);
            return true;
        }

        /// <summary>A latched walker rides its slot, losing grip as the car thrashes; at none it is
        /// thrown off. A car gone from the list lets its walkers drop onto the nearest road.</summary>
        private void Hang(int i, IReadOnlyList<HordeCar> cars, float dt, ICollection<HordeEvent> events) {
            ref Walker w = ref Walkers[i];
            int k = -1;
            for (int c = 0; c < cars.Count && k < 0; c++) if (cars[c].Id == w.Car) k = c;
            if (k < 0) {
                w.State = WalkerState.Walking;
                w.Car = w.Slot = -1;
                w.Since = 0f;
                Settle(i);
                return;
            }
            HordeCar car = cars[k];
            w.Grip = Math.Min(1f, w.Grip + dt * (GripBack - ShakeLoss * car.Shake));
            (w.X, w.Z, w.Height) = SlotAt(car, w.Slot);
            w.Speed = car.Speed;
            float side = w.Slot % 2 == 0 ? 1f : -1f;   // it faces into the car's side
            w.Heading = (float)Math.Atan2(side * car.ForwardZ, -side * car.ForwardX);
            if (w.Grip <= 0f) Kill(i, car.Id, HordeEventKind.ThrownOff, events);
        }

        private static (float X, float Z, float Height) SlotAt(in HordeCar car, int slot) {
            var (along, height, across) = SlotOffset(slot);
            return (car.X + car.ForwardZ * along + car.ForwardX * across,
                    car.Z - car.ForwardX * along + car.ForwardZ * across, car.Height + height);
        }

        /// <summary>A bomber goes up: the blast is told, and every walker but a Behemoth within
        /// reach falls to it, counted to <paramref name="car"/> (-1 when the fuse ran out).</summary>
        private void Explode(int i, int car, ICollection<HordeEvent> events) {
            Walker bomber = Walkers[i];
            Tell(events, HordeEventKind.Blasted, i, car);
            Walkers[i].Alive = false;
            Walkers[i].Ready = Respawn;
            for (int j = 0; j < Walkers.Length; j++) {
                Walker w = Walkers[j];
                if (w.Alive && w.State != WalkerState.Latched && w.Kind != WalkerKind.Behemoth
                    && Sq(w.X - bomber.X, w.Z - bomber.Z) < BlastReach * BlastReach)
                    Kill(j, car, HordeEventKind.Hit, events);
            }
        }

        private void Kill(int i, int car, HordeEventKind kind, ICollection<HordeEvent> events) {
            Tell(events, kind, i, car);
            ref Walker w = ref Walkers[i];
            w.Alive = false;
            w.State = WalkerState.Walking;
            w.Car = w.Slot = -1;
            w.Ready = Respawn;
            if (i == Boss) Boss = -1;
        }

        private void Tell(ICollection<HordeEvent> events, HordeEventKind kind, int i, int car) {
            Walker w = Walkers[i];
            events.Add(new HordeEvent(kind, i, car, w.Kind, w.X, w.Z, w.Height));
        }

        // ----- moving on the sidewalks -----

        /// <summary>Walks a walker on along its road: after the car at (x, z) when
        /// <paramref name="toward"/> is true, away from it when false, wandering when null.</summary>
        private void Walk(int i, float speed, float dt, float x, float z, bool? toward) {
            ref Walker w = ref Walkers[i];
            float step = speed * dt, half = roads[(w.From, w.To)].HalfWidth;
            float outer = half + sidewalk;
            Frame(w.From, w.To, out float ax, out float az, out float dx, out float dz, out float length);
            float stop = float.MaxValue;
            if (toward != null) {
                float t = (x - ax) * dx + (z - az) * dz, s = (x - ax) * dz - (z - az) * dx;
                // Face the right way along the road: at the car, or off from it.
                if (toward == true ? t < w.Along - 0.5f : t > w.Along) {
                    Turn(ref w, length);
                    Frame(w.From, w.To, out ax, out az, out dx, out dz, out length);
                    (t, s) = (length - t, -s);
                }
                if (toward == true) {
                    w.AimSide = Math.Max(-outer, Math.Min(outer, s));
                    if (t <= length) stop = Math.Max(w.Along, t);
                } else w.AimSide = s > 0f ? -(half + sidewalk / 2f) : half + sidewalk / 2f;
            }
            float before = w.Side;
            float sideways = Math.Max(-step, Math.Min(step, w.AimSide - w.Side));
            w.Side += sideways;
            float ahead = Math.Min(step, Math.Max(0f, stop - w.Along));
            w.Along += ahead;
            while (w.Along > length) {
                w.Along -= length;
                Next(ref w, x, z, toward);
                Frame(w.From, w.To, out ax, out az, out dx, out dz, out length);
            }
            w.Gait += ahead + Math.Abs(sideways);
            w.Speed = (ahead + Math.Abs(sideways)) / dt;
            if (ahead + Math.Abs(w.Side - before) > 0.0001f)
                w.Heading = (float)Math.Atan2(dx * ahead + dz * sideways, dz * ahead - dx * sideways);
            Place(ref w, ax, az, dx, dz, length);
        }

        /// <summary>Leaves the node a walker has reached by another road: the one nearest the
        /// car's way when going at it, furthest from it when fleeing, any when wandering.</summary>
        private void Next(ref Walker w, float x, float z, bool? toward) {
            List<int> ways = links[w.To];
            int next = w.From;
            if (toward == null) {
                // A dead end turns it round; otherwise never straight back, and now and then it
                // crosses to the other sidewalk.
                if (ways.Count > 1) {
                    do next = ways[random.Next(ways.Count)]; while (next == w.From);
                }
                if (random.NextDouble() < 0.25) w.AimSide = -w.AimSide;
            } else {
                RoadNode at = graph.Nodes[w.To];
                float best = float.MinValue, cx = x - at.X, cz = z - at.Z;
                foreach (int way in ways) {
                    RoadNode to = graph.Nodes[way];
                    float ux = to.X - at.X, uz = to.Z - at.Z, l = Math.Max(0.01f, (float)Math.Sqrt(Sq(ux, uz)));
                    float score = (ux * cx + uz * cz) / l * (toward == true ? 1f : -1f);
                    if (score > best) (best, next) = (score, way);
                }
            }
            w.From = w.To;
            w.To = next;
            float half = roads[(w.From, w.To)].HalfWidth;
            if (toward == null) w.AimSide = w.AimSide < 0f ? -(half + sidewalk / 2f) : half + sidewalk / 2f;
            Frame(w.From, w.To, out _, out _, out _, out _, out float length);
            w.Along = Math.Min(w.Along, length);
        }

        /// <summary>Turns a walker to face the other way along its road, standing where it is.</summary>
        private static void Turn(ref Walker w, float length) {
            (w.From, w.To) = (w.To, w.From);
            w.Along = length - w.Along;
            w.Side = -w.Side;
            w.AimSide = -w.AimSide;
        }

        /// <summary>Puts a walker back on the road nearest where it stands.</summary>
        private void Settle(int i) {
            ref Walker w = ref Walkers[i];
            float best = float.MaxValue;
            foreach (var road in roads) {
                var (from, to) = road.Key;
                Frame(from, to, out float ax, out float az, out float dx, out float dz, out float length);
                float t = Math.Max(0f, Math.Min(length, (w.X - ax) * dx + (w.Z - az) * dz));
                float s = (w.X - ax) * dz - (w.Z - az) * dx;
                float d = Sq(ax + dx * t - w.X, az + dz * t - w.Z);
                if (d >= best) continue;
                best = d;
                float outer = road.Value.HalfWidth + sidewalk;
                (w.From, w.To, w.Along, w.Side) = (from, to, t, Math.Max(-outer, Math.Min(outer, s)));
                w.AimSide = w.Side < 0f ? -(outer - sidewalk / 2f) : outer - sidewalk / 2f;
            }
            Frame(w.From, w.To, out float x0, out float z0, out float fx, out float fz, out float len);
            Place(ref w, x0, z0, fx, fz, len);
        }

        private void Place(ref Walker w, float ax, float az, float dx, float dz, float length) {
            RoadNode a = graph.Nodes[w.From], b = graph.Nodes[w.To];
            w.X = ax + dx * w.Along + dz * w.Side;
            w.Z = az + dz * w.Along - dx * w.Side;
            w.Height = a.Height + (b.Height - a.Height) * Math.Max(0f, Math.Min(1f, w.Along / length));
        }

        /// <summary>A road's start, unit direction and planar length.</summary>
        private void Frame(int from, int to, out float ax, out float az, out float dx, out float dz, out float length) {
            RoadNode a = graph.Nodes[from], b = graph.Nodes[to];
            (ax, az) = (a.X, a.Z);
            length = Math.Max(0.5f, (float)Math.Sqrt(Sq(b.X - a.X, b.Z - a.Z)));
            dx = (b.X - a.X) / length;
            dz = (b.Z - a.Z) / length;
        }

        // ----- hives, pods and hatching -----

        /// <summary>Spreads the hives over the map's junctions, each as far from the others as it
        /// can be and clear of where the cars start, and lays pods on the sidewalks round each.</summary>
        private void PlaceHives(int count) {
            var nodes = new List<int>();
            for (int n = 0; n < links.Length; n++) if (links[n].Count > 0) nodes.Add(n);
            if (nodes.Count == 0) return;
            var chosen = new List<int>();
            var gap = new float[nodes.Count];
            for (int j = 0; j < nodes.Count; j++)
                gap[j] = Nearest(graph.Nodes[nodes[j]].X, graph.Nodes[nodes[j]].Z) < Clear * Clear ? -1f : float.MaxValue;
            int pick = random.Next(nodes.Count);
            for (int j = 0; j < nodes.Count && gap[pick] < 0f; j++) pick = (pick + 1) % nodes.Count;
            while (chosen.Count < Math.Min(count, nodes.Count)) {
                chosen.Add(nodes[pick]);
                RoadNode hub = graph.Nodes[nodes[pick]];
                float radius = 20f + 20f * (float)random.NextDouble();
                hives.Add(new Hive(hub.X, hub.Z, hub.Height, radius));
                Lay(hives.Count - 1, radius);
                gap[pick] = float.MinValue;
                pick = 0;
                for (int j = 0; j < nodes.Count; j++) {
                    RoadNode at = graph.Nodes[nodes[j]];
                    if (gap[j] > 0f) gap[j] = Math.Min(gap[j], Sq(at.X - hub.X, at.Z - hub.Z));
                    if (gap[j] > gap[pick]) pick = j;
                }
            }
        }

        private void Lay(int hive, float radius) {
            Hive h = hives[hive];
            int laid = 0;
            foreach (var road in roads) {
                var (from, to) = road.Key;
                if (from > to || laid >= 16) continue;
                RoadNode a = graph.Nodes[from], b = graph.Nodes[to];
                if (Sq(a.X - h.X, a.Z - h.Z) > radius * radius && Sq(b.X - h.X, b.Z - h.Z) > radius * radius) continue;
                Frame(from, to, out float ax, out float az, out float dx, out float dz, out float length);
                for (int p = 0; p < 2; p++, laid++) {
                    float along = length * (float)random.NextDouble();
                    float side = (p == 0 ? 1f : -1f) * (road.Value.HalfWidth + sidewalk / 2f);
                    pods.Add(new Pod(ax + dx * along + dz * side, az + dz * along - dx * side,
                        a.Height + (b.Height - a.Height) * along / length, from, to, along, side, hive));
                }
            }
        }

        /// <summary>A pod clear of the cars: a random one at the start, later the one of a few
        /// tried that lies nearest Near metres from the focus car.</summary>
        private Pod PodFor(bool nearFocus) {
            Pod best = pods[random.Next(pods.Count)];
            float score = float.MaxValue;
            for (int tries = 0; tries < 8; tries++) {
                Pod pod = pods[random.Next(pods.Count)];
                if (Nearest(pod.X, pod.Z) < Clear * Clear) continue;
                float s = nearFocus && focused
                    ? Math.Abs((float)Math.Sqrt(Sq(pod.X - focusX, pod.Z - focusZ)) - Near) : tries;
                if (s < score) (score, best) = (s, pod);
            }
            return best;
        }

        private void Spawn(int i, WalkerKind kind, Pod pod) {
            Walkers[i] = new Walker {
                Alive = true, Kind = kind, State = WalkerState.Walking,
                From = pod.From, To = pod.To, Side = pod.Side, AimSide = pod.Side,
                Pace = PaceOf[(int)kind] * (0.85f + 0.3f * (float)random.NextDouble()),
                Gait = 2f * (float)random.NextDouble(),
                Heading = (float)(random.NextDouble() * 2 * Math.PI),
                Health = kind == WalkerKind.Behemoth ? BehemothHealth : 1,
                Car = -1, Slot = -1,
            };
            cooldown[i] = 0f;
            Frame(pod.From, pod.To, out float ax, out float az, out float dx, out float dz, out float length);
            // Those hatching from one pod come out a little apart.
            Walkers[i].Along = Math.Max(0f, Math.Min(length, pod.Along + 4f * ((float)random.NextDouble() - 0.5f)));
            Place(ref Walkers[i], ax, az, dx, dz, length);
        }

        /// <summary>What hatches: shamblers, runners and grabbers, and in a hunt brutes and bombers,
        /// more of them as it goes on.</summary>
        private WalkerKind KindFor(float progress) {
            double roll = random.NextDouble();
            if (hunting) {
                double brute = 0.04 + 0.08 * progress, bomber = 0.05 + 0.07 * progress;
                if (roll < brute) return WalkerKind.Brute;
                if (roll < brute + bomber) return WalkerKind.Bomber;
                roll = (roll - brute - bomber) / (1 - brute - bomber);
            }
            return roll < 0.2 ? WalkerKind.Grabber : roll < 0.45 ? WalkerKind.Runner : WalkerKind.Shambler;
        }

        /// <summary>The squared distance from (x, z) to the nearest car, or MaxValue with none.</summary>
        private float Nearest(float x, float z) {
            float best = float.MaxValue;
            foreach (var (cx, cz) in carsAt) best = Math.Min(best, Sq(cx - x, cz - z));
            return best;
        }

        private static float Sq(float x, float z) => x * x + z * z;
    }
}
