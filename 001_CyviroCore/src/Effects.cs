using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core
{
    /// <summary>
    /// Immutable effect data: duration, group and conflict behavior, charges, tags, and
    /// named stat multipliers. Applying it is EffectSet's and the owning actor's business.
    /// </summary>
    public sealed class EffectDefinition
    {
        public string Id { get; }

        /// <summary>Two effects in the same group conflict according to Stacking; effects in different groups never conflict.</summary>
        public string StackGroup { get; }

        public StackMode Stacking { get; }

        /// <summary>A positive time.</summary>
        public double Duration { get; }

        /// <summary>0 means unlimited charges; otherwise one activation spends one charge.</summary>
        public int Charges { get; }

        public EffectTags Tags { get; }

        private static readonly int StatCount = Enum.GetValues(typeof(Stat)).Length;
        /// <summary>
        /// One slot per Stat, indexed by the enum value; this assumes Stat values run contiguously
        /// from 0.
        /// </summary>
        private readonly double[] multipliers;

        public EffectDefinition(
            string id, double duration, StackMode stacking = StackMode.Refresh, string stackGroup = null,
            int charges = 0, EffectTags tags = EffectTags.None, IEnumerable<KeyValuePair<Stat, double>> multipliers = null)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Effects need an id.", nameof(id));
            // Positive infinity passes this check, which gives an effect that never expires.
            if (double.IsNaN(duration) || duration <= 0 || double.IsNegativeInfinity(duration))
                throw new ArgumentOutOfRangeException(nameof(duration));
            if (!Enum.IsDefined(typeof(StackMode), stacking)) throw new ArgumentOutOfRangeException(nameof(stacking));
            if (charges < 0) throw new ArgumentOutOfRangeException(nameof(charges));
            Id = id;
            // With no group given, the id is its own group, so only copies of itself stack or
            // conflict with it.
            StackGroup = string.IsNullOrEmpty(stackGroup) ? id : stackGroup;
            Stacking = stacking;
            Duration = duration;
            Charges = charges;
            Tags = tags;
            this.multipliers = new double[StatCount];
            // 1 is the neutral factor, so stats the effect does not name are left unchanged.
            for (var i = 0; i < StatCount; i++) this.multipliers[i] = 1;
            if (multipliers == null) return;
            foreach (var entry in multipliers)
            {
                if (!Enum.IsDefined(typeof(Stat), entry.Key)) throw new ArgumentOutOfRangeException(nameof(multipliers));
                if (!MatchRules.IsFinite(entry.Value) || entry.Value < 0)
                    throw new ArgumentOutOfRangeException(nameof(multipliers), "Multipliers must be finite and non-negative.");
                // A repeated stat key overwrites the earlier one; the last value wins.
                this.multipliers[(int)entry.Key] = entry.Value;
            }
        }

        /// <summary>The multiplier this effect applies to one stat; 1 where it sets none.</summary>
        public double Multiplier(Stat stat) => multipliers[(int)stat];

        /// <summary>Multiplies nothing and claims nothing - no tags, all multipliers 1.</summary>
        public bool Neutral
        {
            get
            {
                if (Tags != EffectTags.None) return false;
                foreach (var value in multipliers) if (value != 1) return false;
                return true;
            }
        }
    }

    /// <summary>
    /// A live instance of an effect on one actor, with its own expiry and charges.
    /// </summary>
    public sealed class ActiveEffect
    {
        public EffectDefinition Definition { get; }

        /// <summary>The absolute time the effect ends.</summary>
        public double ExpiresAt { get; private set; }

        /// <summary>0 for unlimited-charge effects.</summary>
        public int ChargesLeft { get; internal set; }

        internal ActiveEffect(EffectDefinition definition, double now)
        {
            Definition = definition;
            Restart(now);
        }

        /// <summary>For restoring saved state: the exact expiry clock and charges as they were saved, not a fresh clock.</summary>
        internal ActiveEffect(EffectDefinition definition, double expiresAt, int chargesLeft)
        {
            Definition = definition;
            ExpiresAt = expiresAt;
            ChargesLeft = chargesLeft;
        }

        internal void Restart(double now)
        {
            // A refresh also resets the charges to full, not only the clock.
            ExpiresAt = now + Definition.Duration;
            ChargesLeft = Definition.Charges;
        }

        /// <summary>Seconds left at 'now'.</summary>
        public double Remaining(double now) => Math.Max(0, ExpiresAt - now);
    }

    /// <summary>
    /// The live collection of timed states on one actor: who gets multiplied, by how much,
    /// for how long, and how conflicting applications resolve. The owner asks (Multiplier),
    /// it does not pull state out.
    /// </summary>
    public sealed class EffectSet
    {
        private readonly List<ActiveEffect> active = new List<ActiveEffect>();

        public IReadOnlyList<ActiveEffect> Active => active;

        /// <summary>
        /// Applies an effect under its StackGroup's mode, relative to 'now'. Returns whether
        /// this apply actually changed anything (a ignored repeat changes nothing).
        /// </summary>
        public bool Apply(EffectDefinition effect, double now)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            // Expiry runs first, so a copy that ran out exactly at now no longer blocks Ignore or
            // gets refreshed.
            Expire(now);
            var existing = IndexOfGroup(effect.StackGroup);
            switch (effect.Stacking)
            {
                // Refresh/Ignore: one copy per group, so the existing entry's clock is touched at most.
                case StackMode.Refresh:
                    // Refresh restarts only the first copy of the group, even if Add or Multiply
                    // copies put several there.
                    if (existing >= 0) { active[existing].Restart(now); return true; }
                    break;
                case StackMode.Ignore:
                    if (existing >= 0) return false;
                    break;
                case StackMode.Replace:
                    // Replace clears every copy in the group, whatever mode applied those copies.
                    active.RemoveAll(e => e.Definition.StackGroup == effect.StackGroup);
                    break;
                // Add/Multiply layer: every application stands, each with its own clock; see Multiplier.
            }
            // Add and Multiply reach this line even when the group exists, so each copy keeps its
            // own clock.
            active.Add(new ActiveEffect(effect, now));
            return true;
        }

        /// <summary>
        /// Drops effects whose clock has run out - at exactly the expiry clock.
        /// </summary>
        public void Expire(double now)
        {
            for (var i = active.Count - 1; i >= 0; i--)
                if (active[i].ExpiresAt <= now) active.RemoveAt(i);
        }

        /// <summary>Removes every live copy of 'effect' (matched by identity).</summary>
        public bool Remove(EffectDefinition effect) => active.RemoveAll(e => ReferenceEquals(e.Definition, effect)) > 0;

        /// <summary>Whether Apply would actually do something for this effect right now - mirrors Apply's Ignore check, without applying. Expires first, as Apply does.</summary>
        public bool Accepts(EffectDefinition effect, double now)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            Expire(now);
            // Refresh and Replace always count as accepting, even though a refresh may leave the
            // multiplier unchanged.
            return effect.Stacking != StackMode.Ignore || IndexOfGroup(effect.StackGroup) < 0;
        }

        /// <summary>Removes every live copy whose tags intersect 'tags'.</summary>
        public bool RemoveTags(EffectTags tags)
        {
            var changed = false;
            for (var i = active.Count - 1; i >= 0; i--)
                if ((active[i].Definition.Tags & tags) != 0) { active.RemoveAt(i); changed = true; }
            return changed;
        }

        /// <summary>Drops everything.</summary>
        public void Clear() => active.Clear();

        /// <summary>Replaces every copy with exactly these, in this order - for restoring saved states.</summary>
        public void Restore(IEnumerable<(EffectDefinition Definition, double ExpiresAt, int ChargesLeft)> effects)
        {
            active.Clear();
            foreach (var entry in effects) active.Add(new ActiveEffect(entry.Definition, entry.ExpiresAt, entry.ChargesLeft));
        }

        /// <summary>The first live effect carrying every flag set in 'tag'.</summary>
        public ActiveEffect Find(EffectTags tag)
        {
            foreach (var effect in active)
                if ((effect.Definition.Tags & tag) == tag) return effect;
            return null;
        }

        /// <summary>One use of this effect, when it carries charges: spends one, and the last one removes it. A no-op for effects without charges, and for effects this set does not hold.</summary>
        public void Spend(ActiveEffect effect)
        {
            if (effect == null || effect.Definition.Charges == 0 || !active.Contains(effect)) return;
            // A restored copy with charges of 0 or less is removed on its first spend.
            if (--effect.ChargesLeft <= 0) active.Remove(effect);
        }

        /// <summary>
        /// The combined multiplier for one named stat: within a group, the first live copy's
        /// multiplier is combined with the later copies' by the group's latest mode (Add sums
        /// the differences from 1, Multiply multiplies, otherwise the strongest wins);
        /// different groups then multiply together.
        /// </summary>
        public double Multiplier(Stat stat)
        {
            var result = 1.0;
            for (var i = 0; i < active.Count; i++)
            {
                var group = active[i].Definition.StackGroup;
                // Each group is combined once, anchored at its first copy, so a group counts as
                // many times as it has groups, not copies.
                if (IndexOfGroup(group) < i) continue; // an earlier copy of this group already counted it
                var mode = active[i].Definition.Stacking;
                for (var j = i + 1; j < active.Count; j++)
                    if (active[j].Definition.StackGroup == group) mode = active[j].Definition.Stacking;
                var groupMultiplier = active[i].Definition.Multiplier(stat);
                for (var j = i + 1; j < active.Count; j++)
                {
                    if (active[j].Definition.StackGroup != group) continue;
                    var next = active[j].Definition.Multiplier(stat);
                    // Add: 1.2 and 1.3 give 1.5. Multiply gives 1.56. Strongest keeps 1.3. Add can
                    // go below zero, for example 0.5 plus 0.4 gives -0.1.
                    if (mode == StackMode.Add) groupMultiplier += next - 1;
                    else if (mode == StackMode.Multiply) groupMultiplier *= next;
                    else if (Math.Abs(next - 1) > Math.Abs(groupMultiplier - 1)) groupMultiplier = next; // otherwise: strongest wins
                }
                result *= groupMultiplier;
            }
            return result;
        }

        private int IndexOfGroup(string group)
        {
            for (var i = 0; i < active.Count; i++)
                if (active[i].Definition.StackGroup == group) return i;
            return -1;
        }
    }
}
