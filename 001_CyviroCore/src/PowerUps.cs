/*
 * Places pickups on road nodes, chooses each pickup's power-up by weight, and holds the power-ups
 * a car carries. PickupRules checks the host's settings. PickupDirector owns a fixed array of
 * Pickup slots and moves them along in Tick: expired pickups are emptied; pickups near their
 * respawn time get a warning node, picked from road distances to the focus node; at respawn time
 * they appear there with a weighted random power-up. Collect empties a slot and schedules its
 * return, while Mirror overwrites a slot from outside state. Node and power-up choices share one
 * seeded Random, so the same seed and the same calls repeat the same placements.
 */
using System;
using System.Collections.Generic;

namespace Cyviro.Core
{
    // The host's rules for placing and removing pickups. Distance from the focus car is measured
    // along the road graph rather than in a straight line.
    public sealed class PickupRules
    {
        /// <summary>
        /// Number of pickup slots; 0 is allowed, and the director then needs no candidates or
        /// power-ups.
        /// </summary>
        public int Count { get; }
        public double RespawnDelay { get; }
        public double Lifetime { get; }
        public float MinSpacing { get; }
        public float MinFocusDistance { get; }
        public float MaxFocusDistance { get; }

        public PickupRules(int count = 4, double respawnDelay = 8, double lifetime = 45,
            float minSpacing = 60, float minFocusDistance = 30, float maxFocusDistance = 220)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            if (!MatchRules.IsFinite(respawnDelay) || respawnDelay < 0) throw new ArgumentOutOfRangeException(nameof(respawnDelay));
            // Positive infinity passes, and a pickup with an infinite lifetime never expires in
            // Tick.
            if (double.IsNaN(lifetime) || lifetime <= 0) throw new ArgumentOutOfRangeException(nameof(lifetime));
            if (!MatchRules.IsFinite(minSpacing) || minSpacing < 0) throw new ArgumentOutOfRangeException(nameof(minSpacing));
            // Every focus-window failure is reported under maxFocusDistance.
            if (!MatchRules.IsFinite(minFocusDistance) || !MatchRules.IsFinite(maxFocusDistance) || minFocusDistance < 0 || maxFocusDistance < minFocusDistance)
                throw new ArgumentOutOfRangeException(nameof(maxFocusDistance));
            Count = count;
            RespawnDelay = respawnDelay;
            Lifetime = lifetime;
            MinSpacing = minSpacing;
            MinFocusDistance = minFocusDistance;
            MaxFocusDistance = maxFocusDistance;
        }
    }

    /// <summary>
    /// One slot's state. The setters are internal, so only the director changes it. A new pickup
    /// has RespawnAt 0, so it is due from time 0.
    /// </summary>
    public sealed class Pickup
    {
        public int Node { get; internal set; } = -1;

        // -1 while the pickup is out or no warning has been placed; otherwise the node its next
        // appearance has been announced at.
        public int TelegraphNode { get; internal set; } = -1;

        // When the pickup is next due to appear.
        public double RespawnAt { get; internal set; }
        /// <summary>
        /// Meaningful only while the pickup is available; Tick sets it to the appear time plus
        /// Lifetime.
        /// </summary>
        internal double ExpiresAt;

        // How far through the warning the pickup is, from 0 to 1.
        public double RespawnProgress(double now)
        {
            // The negated comparison also returns 0 when now is NaN.
            if (!Telegraphing || !(now >= RespawnAt - PickupDirector.TelegraphSeconds)) return 0;
            // Example: RespawnAt 10 and now 8.75 give (8.75 - 7.5) / 2.5 = 0.5.
            return Math.Clamp((now - (RespawnAt - PickupDirector.TelegraphSeconds)) / PickupDirector.TelegraphSeconds, 0, 1);
        }

        public PowerUpDefinition PowerUp { get; internal set; }
        /// <summary>
        /// Availability rests on PowerUp alone; Node is set alongside it.
        /// </summary>
        public bool Available => PowerUp != null;
        public bool Telegraphing => !Available && TelegraphNode >= 0;
    }

    public sealed class PickupDirector
    {
        // How long the warning shows before a pickup appears where it said.
        public const double TelegraphSeconds = 2.5;
        private readonly RoadGraph graph;
        /// <summary>
        /// Copied and range-checked node indices; a node listed twice is twice as likely to be
        /// picked.
        /// </summary>
        private readonly int[] candidates;
        private readonly PowerUpDefinition[] powerUps;
        /// <summary>
        /// Sum of all weights; zero-weight power-ups add nothing and are never picked.
        /// </summary>
        private readonly double totalWeight;
        /// <summary>
        /// Scratch list that ChooseNode reuses on each pass.
        /// </summary>
        private readonly List<int> valid = new List<int>();
        private readonly System.Random random;
        private readonly Pickup[] pickups;

        public PickupRules Rules { get; }
        public IReadOnlyList<Pickup> Pickups => pickups;

        public PickupDirector(RoadGraph graph, IEnumerable<int> candidates,
            IEnumerable<PowerUpDefinition> powerUps, PickupRules rules, int seed)
        {
            this.graph = graph ?? throw new ArgumentNullException(nameof(graph));
            Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            this.candidates = new List<int>(candidates ?? throw new ArgumentNullException(nameof(candidates))).ToArray();
            this.powerUps = new List<PowerUpDefinition>(powerUps ?? throw new ArgumentNullException(nameof(powerUps))).ToArray();
            foreach (var node in this.candidates)
                if (node < 0 || node >= graph.Nodes.Count) throw new ArgumentOutOfRangeException(nameof(candidates));
            foreach (var powerUp in this.powerUps)
                totalWeight += (powerUp ?? throw new ArgumentException("Power-ups must be non-null.", nameof(powerUps))).Weight;
            // With Count 0 no candidates or weight are needed; the negated test also rejects a NaN
            // total.
            if (rules.Count > 0 && (this.candidates.Length == 0 || !(totalWeight > 0)))
                throw new ArgumentException("Pickups need candidate nodes and a power-up with positive weight.");
            random = new System.Random(seed);
            pickups = new Pickup[rules.Count];
            for (var i = 0; i < pickups.Length; i++) pickups[i] = new Pickup();
        }

        // Whether any pickup has expired or is due to appear.
        public bool Due(double now)
        {
            // Checks the same times Tick acts on: expiry for pickups that are out, respawn for
            // empty ones.
            foreach (var pickup in pickups)
                if (now >= (pickup.Available ? pickup.ExpiresAt : pickup.RespawnAt)) return true;
            return false;
        }

        // Whether any pickup has reached its warning time without a warning node yet.
        public bool TelegraphDue(double now)
        {
            foreach (var pickup in pickups)
                if (!pickup.Available && pickup.TelegraphNode < 0 && now >= pickup.RespawnAt - TelegraphSeconds) return true;
            return false;
        }

        /// <summary>
        /// A negative focusNode still lets pickups expire but places none. occupied may be null.
        /// </summary>
        public void Tick(double now, int focusNode, Func<int, bool> occupied)
        {
            foreach (var pickup in pickups)
                if (pickup.Available && now >= pickup.ExpiresAt) Vacate(pickup, now);
            if (focusNode < 0) return;
            // Road distances from the focus node are computed at most once per Tick and shared by
            // every pickup; an infinite limit leaves every reachable node finite.
            float[] distances = null;
            foreach (var pickup in pickups)
            {
                if (pickup.Available) continue;
                if (now >= pickup.RespawnAt - TelegraphSeconds && pickup.TelegraphNode < 0)
                {
                    // Announced shortly before it appears, and chosen once, so it appears where
                    // it was announced.
                    distances = distances ?? graph.Distances(focusNode, float.PositiveInfinity);
                    // Can be -1 when no node qualifies; TelegraphNode then stays negative and the
                    // next Tick tries again.
                    pickup.TelegraphNode = ChooseNode(distances, occupied);
                }
                if (now < pickup.RespawnAt) continue;
                // Without a warning node, one is chosen now instead.
                var node = pickup.TelegraphNode >= 0 ? pickup.TelegraphNode : ChooseNode(distances ??= graph.Distances(focusNode, float.PositiveInfinity), occupied);
                // No candidate is free, so it waits for a later tick.
                if (node < 0) continue;
                pickup.Node = node;
                pickup.PowerUp = ChoosePowerUp();
                pickup.ExpiresAt = now + Rules.Lifetime;
                // Cleared so Telegraphing is false while the pickup is out.
                pickup.TelegraphNode = -1;
            }
        }

        // Sets a pickup from state reported elsewhere; no power-up or an invalid node leaves it empty.
        public void Mirror(int index, int node, PowerUpDefinition powerUp)
        {
            // Out-of-range indices are ignored.
            if (index < 0 || index >= pickups.Length) return;
            var present = powerUp != null && node >= 0 && node < graph.Nodes.Count;
            pickups[index].PowerUp = present ? powerUp : null;
            pickups[index].Node = present ? node : -1;
            // RespawnAt and ExpiresAt are left as they were, so a later Tick on this director can
            // still expire a mirrored pickup by its old ExpiresAt.
            pickups[index].TelegraphNode = -1;
        }

        public PowerUpDefinition Collect(int index, double now)
        {
            // The index isn't range-checked; an out-of-range index throws from the array access.
            var pickup = pickups[index];
            var taken = pickup.PowerUp;
            // An empty slot returns null and changes nothing; otherwise it is due again after
            // RespawnDelay.
            if (taken != null) Vacate(pickup, now + Rules.RespawnDelay);
            return taken;
        }

        private static void Vacate(Pickup pickup, double respawnAt)
        {
            pickup.PowerUp = null;
            pickup.Node = -1;
            pickup.TelegraphNode = -1;
            pickup.RespawnAt = respawnAt;
        }

        /// <summary>
        /// Picks uniformly among qualifying candidates; a distance of infinity means unreachable
        /// from the focus node. Returns -1 when neither pass finds one.
        /// </summary>
        private int ChooseNode(float[] distances, Func<int, bool> occupied)
        {
            // First only nodes within the focus distance window, then any reachable node, so a
            // small map still gets pickups.
            for (var relaxed = 0; relaxed < 2; relaxed++)
            {
                valid.Clear();
                foreach (var node in candidates)
                {
                    var distance = distances[node];
                    if (float.IsInfinity(distance)) continue;
                    // Both window bounds are inclusive.
                    if (relaxed == 0 && (distance < Rules.MinFocusDistance || distance > Rules.MaxFocusDistance)) continue;
                    // Spacing is straight-line X/Z distance, unlike the focus window, which is
                    // measured along the road graph.
                    if (!Spaced(node)) continue;
                    if (occupied != null && occupied(node)) continue;
                    valid.Add(node);
                }
                if (valid.Count > 0) return valid[random.Next(valid.Count)];
            }
            return -1;
        }

        // Whether the node is at least the minimum spacing from every pickup that is out.
        private bool Spaced(int node)
        {
            var point = graph.Nodes[node];
            foreach (var pickup in pickups)
            {
                // Only pickups that are out count; warning nodes are not checked here.
                if (!pickup.Available) continue;
                var other = graph.Nodes[pickup.Node];
                var dx = point.X - other.X; var dz = point.Z - other.Z;
                // Squared comparison: spacing 60 gives 3600, so offsets of 30 and 40 (2500) are
                // too close.
                if (dx * dx + dz * dz < Rules.MinSpacing * Rules.MinSpacing) return false;
            }
            return true;
        }

        /// <summary>
        /// Weighted roulette: with weights 1 and 3, a pick of 2.0 passes the first (1 left) and
        /// lands on the second (-2). If rounding leaves pick at 0 or above, the last
        /// positive-weight power-up is returned.
        /// </summary>
        private PowerUpDefinition ChoosePowerUp()
        {
            var pick = random.NextDouble() * totalWeight;
            PowerUpDefinition last = null;
            foreach (var powerUp in powerUps)
            {
                if (powerUp.Weight <= 0) continue;
                last = powerUp;
                pick -= powerUp.Weight;
                if (pick < 0) return powerUp;
            }
            return last;
        }
    }

    /// <summary>
    /// A power-up kind; its properties are fixed once construction passes the checks below.
    /// </summary>
    public sealed class PowerUpDefinition
    {
        /// <summary>The tag of an effect that shuts a car down; such effects are what the
        /// Disrupter, Shield, Pulse and Mirror clear on their user.</summary>
        public const EffectTags IncapacitatedTag = EffectTags.PoweredDown;
        /// <summary>The tag of an effect that spins a car out.</summary>
        public const EffectTags SpunOutTag = EffectTags.Spinning;

        public string Id { get; }
        public IReadOnlyList<EffectDefinition> Effects { get; }
        /// <summary>
        /// Effects meant for others; if any are given, the constructor requires a reach or a throw.
        /// </summary>
        public IReadOnlyList<EffectDefinition> ReachEffects { get; }
        public double Reach { get; }
        public double Push { get; }
        public PowerUpThrow Throws { get; }
        public bool RefillsBoost { get; }
        public double Weight { get; }
        public PowerUpUse BotUse { get; }

        public PowerUpDefinition(string id, IEnumerable<EffectDefinition> effects = null, bool refillsBoost = false,
            double weight = 1, PowerUpUse botUse = PowerUpUse.None, IEnumerable<EffectDefinition> reachEffects = null,
            double reach = 0, double push = 0, PowerUpThrow throws = PowerUpThrow.None)
        {
            // Rejects throw values outside the declared enum members.
            if (!Enum.IsDefined(typeof(PowerUpThrow), throws)) throw new ArgumentOutOfRangeException(nameof(throws));
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Power-ups need an id.", nameof(id));
            if (!MatchRules.IsFinite(weight) || weight < 0) throw new ArgumentOutOfRangeException(nameof(weight));
            if (!MatchRules.IsFinite(reach) || reach < 0) throw new ArgumentOutOfRangeException(nameof(reach));
            if (!MatchRules.IsFinite(push) || push < 0) throw new ArgumentOutOfRangeException(nameof(push));
            Id = id;
            // Copied before the reach checks, because they read ReachEffects.Count.
            Effects = Copy(effects, nameof(effects));
            ReachEffects = Copy(reachEffects, nameof(reachEffects));
            if (push > 0 && reach <= 0) throw new ArgumentException("A push needs a reach.", nameof(reach));
            if (ReachEffects.Count > 0 && reach <= 0 && throws == PowerUpThrow.None)
                throw new ArgumentException("Effects on opponents need a reach or something thrown.", nameof(reach));
            Reach = reach;
            Push = push;
            Throws = throws;
            RefillsBoost = refillsBoost;
            Weight = weight;
            BotUse = botUse;
        }

        /// <summary>
        /// Null gives an empty list, and a null element throws; the read-only wrapper covers a
        /// fresh list, so later changes to the caller's sequence don't show.
        /// </summary>
        private static IReadOnlyList<EffectDefinition> Copy(IEnumerable<EffectDefinition> effects, string name)
        {
            var copy = new List<EffectDefinition>();
            if (effects != null)
                foreach (var effect in effects)
                    copy.Add(effect ?? throw new ArgumentException("Effects must be non-null.", name));
            return copy.AsReadOnly();
        }
    }

    /// <summary>
    /// Fixed number of power-up slots, with at least one.
    /// </summary>
    public sealed class PowerUpInventory
    {
        private readonly PowerUpDefinition[] slots;

        public PowerUpInventory(int slotCount)
        {
            if (slotCount < 1) throw new ArgumentOutOfRangeException(nameof(slotCount));
            slots = new PowerUpDefinition[slotCount];
        }

        public int SlotCount => slots.Length;

        /// <summary>
        /// Out-of-range slots read as null instead of throwing.
        /// </summary>
        public PowerUpDefinition this[int slot] => slot < 0 || slot >= slots.Length ? null : slots[slot];

        /// <summary>
        /// Fills the lowest empty slot; returns false and stores nothing when every slot is taken.
        /// </summary>
        public bool TryAdd(PowerUpDefinition powerUp)
        {
            if (powerUp == null) throw new ArgumentNullException(nameof(powerUp));
            for (var i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null) continue;
                slots[i] = powerUp;
                return true;
            }
            return false;
        }

        public void Set(int slot, PowerUpDefinition powerUp)
        {
            // Out-of-range slots are ignored; passing null clears a slot.
            if (slot >= 0 && slot < slots.Length) slots[slot] = powerUp;
        }

        /// <summary>
        /// Returns null and changes nothing for an empty or out-of-range slot.
        /// </summary>
        public PowerUpDefinition Take(int slot)
        {
            var taken = this[slot];
            if (taken != null) slots[slot] = null;
            return taken;
        }
    }
}
