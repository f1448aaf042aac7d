using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyviro.Core
{
    /// <summary>
    /// One game: the roster, the scores, the flag and the event history. After <see cref="BecomeMirror"/>
    /// it records nothing itself and mirrors remote events instead.
    /// </summary>
    public sealed class MatchSession
    {
        /// <summary>Only this many recent events are kept. Counts are unaffected.</summary>
        public const int HistoryLimit = 1024;

        readonly Dictionary<int, Participant> participants = new Dictionary<int, Participant>();
        readonly HashSet<int> active = new HashSet<int>();
        readonly Dictionary<int, int> scores = new Dictionary<int, int>(); // participant id, or team id
        readonly Dictionary<int, EffectSet> effects = new Dictionary<int, EffectSet>();
        readonly Dictionary<int, PowerUpInventory> inventories = new Dictionary<int, PowerUpInventory>();
        readonly List<MatchEvent> history = new List<MatchEvent>();
        readonly Dictionary<string, PowerUpDefinition> known = new Dictionary<string, PowerUpDefinition>();
        readonly Dictionary<EffectDefinition, (string powerUp, EffectSource source, int index)> sources =
            new Dictionary<EffectDefinition, (string, EffectSource, int)>();
        readonly Dictionary<string, EffectDefinition> ruleEffects = new Dictionary<string, EffectDefinition>();

        double immunityUntil;
        double pauseUntil;
        int? blockedPickup;
        double blockedUntil;
        double deliveryArmedUntil;
        double carryToArm;
        int? lastVictim;
        double tagBackUntil;

        /// <summary>The rules this match is played under.</summary>
        public MatchRules Rules { get; }
        /// <summary>A snapshot of the match roster, in the order supplied by the caller.</summary>
        public ReadOnlyCollection<Participant> Participants { get; }
        /// <summary>The retained event history, oldest first. Bounded by <see cref="HistoryLimit"/>; counts are not.</summary>
        public ReadOnlyCollection<MatchEvent> History { get; }
        /// <summary>Countdown, open play, a capture pause, sudden death, or the end of the match.</summary>
        public MatchPhase Phase { get; private set; }
        /// <summary>True from the start of play until the match has ended.</summary>
        public bool InPlay => Phase == MatchPhase.Playing || Phase == MatchPhase.SuddenDeath;
        /// <summary>Seconds remaining in the pre-match countdown, or zero.</summary>
        public double CountdownRemaining { get; private set; }
        /// <summary>Where the flag stands right now.</summary>
        public FlagPhase Flag { get; private set; }
        /// <summary>The carrier, or null while the flag rests, drops, or is not yet placed.</summary>
        public int? CarrierId { get; private set; }
        /// <summary>Seconds of match time that have ticked.</summary>
        public double Elapsed { get; private set; }
        /// <summary>Seconds of match time left; zero in sudden death.</summary>
        public double Remaining => Phase == MatchPhase.SuddenDeath
            ? 0 : Math.Max(0, Rules.Duration - Elapsed);
        /// <summary>True while a carried flag keeps the match running past the clock.</summary>
        public bool LiveFlag { get; private set; }
        /// <summary>True while the carrier is inside the <see cref="MatchRules.StealImmunity"/> window that follows taking the flag.</summary>
        public bool CarrierImmune => CarrierId.HasValue && Elapsed < immunityUntil;
        /// <summary>Seconds of that window left (zero when <see cref="CarrierImmune"/> is false).</summary>
        public double ImmunityRemaining => CarrierImmune ? immunityUntil - Elapsed : 0;
        /// <summary>How long participant <paramref name="id"/> must wait before they can steal from the current
        /// carrier: the longer of the carrier's immunity window and, when <paramref name="id"/> is the one the
        /// carrier last stole from, the tag-back lock.</summary>
        public double StealLockFor(int id)
        {
            // Both locks are measured from the current clock, so the wait is whichever ends later;
            // for example 1.5 s of immunity and 3 s of tag-back lock give 3 s.
            double immune = ImmunityRemaining;
            // The tag-back lock applies only to the participant the current carrier took the flag
            // from.
            double lock_ = CarrierId.HasValue && id == lastVictim
                ? Math.Max(0, tagBackUntil - Elapsed) : 0;
            return Math.Max(immune, lock_);
        }

        /// <summary>True while <paramref name="id"/> is the player the carrier most recently stole from and the
        /// tag-back lock still runs. Unlike <see cref="StealLockFor"/> this ignores the carrier-immunity window.</summary>
        public bool TagBackLocked(int id) => CarrierId.HasValue
            && id == lastVictim && Elapsed < tagBackUntil;
        /// <summary>Whether the current carrier may now capture — they have both finished arming and
        /// covered enough ground since they took the flag; see <see cref="MatchRules.DeliveryCarry"/>.</summary>
        public bool DeliveryArmed => Elapsed >= deliveryArmedUntil && carryToArm <= 0;

        /// <summary>Seconds until the arming finishes; zero once finished (or not carried).</summary>
        public double DeliveryArmingRemaining => Math.Max(0, deliveryArmedUntil - Elapsed);

        /// <summary>Metres still to cover before a capture is allowed; zero once covered, or not carried.</summary>
        public double DeliveryCarryRemaining => carryToArm;

        /// <summary>How many participants are still in the match.</summary>
        public int ActiveCount => active.Count;
        /// <summary>How many events have been recorded or mirrored since the start or <see cref="BecomeMirror"/>.</summary>
        public int RecordedEvents { get; private set; }
        /// <summary>True once <see cref="BecomeMirror"/> has been called; a mirror records no history itself.</summary>
        public bool IsMirror { get; private set; }

        /// <summary>Builds a session for the given roster (1–8 participants, unique IDs) under the given rules.</summary>
        public MatchSession(MatchRules rules, IEnumerable<Participant> roster)
        {
            Rules = rules ?? throw new ArgumentNullException(nameof(rules));
            if (roster == null) throw new ArgumentNullException(nameof(roster));
            var list = new List<Participant>();
            foreach (var participant in roster)
            {
                // Duplicate IDs are rejected before any table is touched for that participant,
                // though earlier entries were already added.
                if (participant == null || participants.ContainsKey(participant.ParticipantId))
                    throw new ArgumentException(
                        "Participants must be non-null and have unique IDs.", nameof(roster));
                list.Add(participant);
                participants.Add(participant.ParticipantId, participant);
                active.Add(participant.ParticipantId);
                // In team play several participants share one score entry keyed by team ID, so
                // this may reset the same entry more than once.
                scores[ScoreKey(participant)] = 0;
                effects.Add(participant.ParticipantId, new EffectSet());
                inventories.Add(participant.ParticipantId, new PowerUpInventory(rules.PowerUpSlots));
            }
            // The roster size is checked after the loop because an IEnumerable can only be counted
            // by walking it.
            if (list.Count < 1 || list.Count > 8)
                throw new ArgumentException("A match requires 1–8 participants.", nameof(roster));
            Participants = list.AsReadOnly();
            History = history.AsReadOnly();
            CountdownRemaining = rules.Countdown;
            // A non-positive countdown starts play at once, and MatchStarted is recorded here
            // because no tick will leave a countdown phase.
            Phase = CountdownRemaining > 0 ? MatchPhase.Countdown : MatchPhase.Playing;
            if (Phase == MatchPhase.Playing)
                Record(MatchEventKind.MatchStarted);
        }

        /// <summary>True while <paramref name="id"/> is in the match (has not left or been removed).</summary>
        public bool IsActive(int id) => active.Contains(id);
        /// <summary>The team <paramref name="id"/> plays for.</summary>
        public int TeamOf(int id) => participants[id].TeamId;
        public bool AreTeammates(int a, int b)
            => Rules.TeamPlay && participants.TryGetValue(a, out var pa)
            && participants.TryGetValue(b, out var pb) && pa.TeamId == pb.TeamId;
        /// <summary>Points scored by <paramref name="id"/>; in team play this is the team's total, shared by its members.</summary>
        public int ScoreFor(int id)
        {
            if (!participants.TryGetValue(id, out var p))
                throw new ArgumentOutOfRangeException(nameof(id));
            return scores[ScoreKey(p)];
        }
        /// <summary>The team's total score; zero outside team play or for an unknown team.</summary>
        public int TeamScore(int team) => Rules.TeamPlay && scores.TryGetValue(team, out int value) ? value : 0;

        /// <summary>The combined multiplier of <paramref name="id"/>'s live effects for a stat.</summary>
        public double Multiplier(int id, Stat stat) => Effects(id).Multiplier(stat);

        /// <summary>The effects <paramref name="id"/> is currently wearing.</summary>
        public IReadOnlyList<ActiveEffect> ActiveEffects(int id) => Effects(id).Active;

        /// <summary>Whether <paramref name="id"/> has a live effect carrying <paramref name="tag"/>.</summary>
        public bool Has(int id, EffectTags tag) => Effects(id).Find(tag) != null;

        /// <summary>Seconds left on the longest-lived live effect of <paramref name="id"/> carrying all of
        /// <paramref name="tag"/>; zero if none.</summary>
        public double EffectRemaining(int id, EffectTags tag)
        {
            double longest = 0;
            var snapshot = Effects(id).Active;
            for (int i = 0; i < snapshot.Count; i++)
            {
                // An effect matches only when it carries every bit in tag, not just one of them.
                if ((snapshot[i].Definition.Tags & tag) == tag)
                    longest = Math.Max(longest, snapshot[i].Remaining(Elapsed));
            }
            return longest;
        }

        /// <summary>True when a use by <paramref name="user"/> may affect <paramref name="target"/>: the target
        /// is active, someone else, and not a teammate.</summary>
        public bool CanAffect(int user, int target) => target != user
            && active.Contains(target) && participants.ContainsKey(user) && !AreTeammates(user, target);

        /// <summary>Registers power-up definitions so their effects can later be reconstructed by name
        /// when a snapshot is restored (<see cref="Restore"/>). Both own and reach effects resolve by source.</summary>
        public void Know(IEnumerable<PowerUpDefinition> powerUps)
        {
            if (powerUps == null) throw new ArgumentNullException(nameof(powerUps));
            foreach (var powerUp in powerUps)
            {
                if (powerUp == null) continue;
                // A later definition with the same Id replaces the earlier one, and its effects
                // are mapped too.
                known[powerUp.Id] = powerUp;
                for (int i = 0; i < powerUp.Effects.Count; i++)
                    sources[powerUp.Effects[i]] = (powerUp.Id, EffectSource.Own, i);
                for (int i = 0; i < powerUp.ReachEffects.Count; i++)
                    sources[powerUp.ReachEffects[i]] = (powerUp.Id, EffectSource.Reach, i);
            }
        }

        /// <summary>Registers a match rule's effect by id for the same reason: a restored snapshot must
        /// reconstruct the exact instance the match is using.</summary>
        public void Know(EffectDefinition rule)
        {
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            ruleEffects[rule.Id] = rule;
            // Rule effects are always saved with index 0 and resolved by id alone on restore.
            sources[rule] = (rule.Id, EffectSource.Rule, 0);
        }

        /// <summary>The power up <paramref name="id"/> holds in a slot, or null.</summary>
        public PowerUpDefinition HeldPowerUp(int id, int slot = 0)
        {
            if (!inventories.TryGetValue(id, out var inventory))
                throw new ArgumentOutOfRangeException(nameof(id));
            return inventory[slot];
        }

        /// <summary>Puts the flag down for a new round. Modes without a flag (wrecks, races, hunts and
        /// balls) never place it.</summary>
        /// <returns>True if the flag placed.</returns>
        public bool BeginRound()
        {
            // The flag can be placed only once it is Unavailable, so a round cannot begin over a
            // flag that is available, carried, dropped or captured.
            if (IsMirror || !InPlay || Flag != FlagPhase.Unavailable
                || Rules.Wrecks || Rules.Races || Rules.Hunts || Rules.Balls) return false;
            Flag = FlagPhase.Available;
            blockedPickup = null;
            // A flag picked up from the ground needs no carry distance, so any distance left from
            // an earlier steal is cleared.
            carryToArm = 0;
            Record(MatchEventKind.FlagSpawned);
            return true;
        }

        /// <summary>Adds points to a participant's score (or their team's, in team play).</summary>
        /// <returns>True if a score changed.</returns>
        public bool AddPoints(int id, int points)
        {
            if (IsMirror || !InPlay || points <= 0 || !active.Contains(id)) return false;
            scores[ScoreKey(participants[id])] += points;
            // In sudden death any points that break the tie end the match at once.
            if (Phase == MatchPhase.SuddenDeath && !IsTiedForLead()) EndMatch();
            return true;
        }

        /// <summary>Records a team's goal: adds a point, then returns to a countdown of
        /// <paramref name="pause"/> seconds. A goal in sudden death ends the match.</summary>
        /// <returns>True if the goal was scored.</returns>
        public bool Goal(int team, int? scorer, double pause)
        {
            if (IsMirror || !InPlay || !Rules.Balls
                || !MatchRules.IsFinite(pause) || pause <= 0 || !scores.ContainsKey(team)) return false;
            scores[team]++;
            Record(MatchEventKind.GoalScored, scorer, value: team);
            // In sudden death the goal decides the match, so no new countdown starts.
            if (Phase == MatchPhase.SuddenDeath) { EndMatch(); return true; }
            Phase = MatchPhase.Countdown;
            CountdownRemaining = pause;
            return true;
        }

        /// <summary>Ends the match now.</summary>
        /// <returns>True if the match was live to end.</returns>
        public bool Finish()
        {
            if (IsMirror || !InPlay) return false;
            EndMatch();
            return true;
        }

        /// <summary>Picks the flag up from the ground.</summary>
        /// <returns>True if <paramref name="id"/> now carries it.</returns>
        public bool TryAcquire(int id)
        {
            // Only a flag on the ground can be taken, and the participant who dropped it waits out
            // RecoveryPickupDelay before retaking it.
            if (IsMirror || !InPlay || !active.Contains(id) || (Flag != FlagPhase.Available
                && Flag != FlagPhase.Dropped) || (blockedPickup == id && Elapsed < blockedUntil))
                return false;
            SetCarrier(id);
            Record(MatchEventKind.FlagAcquired, id);
            return true;
        }

        /// <summary>Records a vehicle-on-vehicle hit; if the attacker is fast enough, may steal the flag.
        /// Sugar over <see cref="ReportHit"/>.</summary>
        /// <returns>True only when the flag actually changed hands.</returns>
        public bool TrySteal(VehicleCollisionData hit) => ReportHit(hit).Stolen;

        /// <summary>Records a vehicle-on-vehicle hit and resolves it into its outcome: too soft, reflected,
        /// no flag, immune, blocked, or stolen. When the outcome is a steal the attacker takes the flag.</summary>
        public HitOutcome ReportHit(VehicleCollisionData hit)
        {
            // An invalid hit returns the default outcome, which TrySteal treats as no steal.
            if (IsMirror || !InPlay || hit.Attacker == hit.Victim || !active.Contains(hit.Attacker)
                || !participants.ContainsKey(hit.Victim) || AreTeammates(hit.Attacker, hit.Victim)
                || !MatchRules.IsFinite(hit.ClosingSpeed)) return default;
            EffectSet attacker = effects[hit.Attacker];
            // The steal threshold scales with the attacker's own effects; for example a StealSpeed
            // of 10 with a 0.8 multiplier needs a closing speed of at least 8.
            double threshold = Rules.StealSpeed * attacker.Multiplier(Stat.StealThreshold);
            if (hit.ClosingSpeed < threshold)
                return new HitOutcome(HitResult.TooSoft, threshold, 0);
            double impulse = attacker.Multiplier(Stat.Impact);
            // A spent-on-hit boost is used up on any hit fast enough to count, whether or not the
            // flag changes hands.
            ActiveEffect attackerBoost = attacker.Find(EffectTags.SpentOnHit);
            if (attackerBoost != null)
            {
                attacker.Spend(attackerBoost);
                Record(MatchEventKind.PowerUpActivated, hit.Attacker, attackerBoost.Definition.Id);
            }

            // A reflect effect is used up by any fast hit, even on a victim who does not carry the
            // flag.
            ActiveEffect reflection = effects[hit.Victim].Find(EffectTags.Reflects);
            if (reflection != null)
            {
                effects[hit.Victim].Spend(reflection);
                Record(MatchEventKind.PowerUpReflected, hit.Victim, reflection.Definition.Id, hit.Attacker);
                // A carrier who reflects a hit also gets a fresh immunity window.
                if (Flag == FlagPhase.Carried && CarrierId == hit.Victim)
                    immunityUntil = Elapsed + Rules.StealImmunity;
                return new HitOutcome(HitResult.Reflected, threshold, impulse);
            }

            if (Flag != FlagPhase.Carried || CarrierId != hit.Victim)
                return new HitOutcome(HitResult.NoFlag, threshold, impulse);
            if (CarrierImmune)
                return new HitOutcome(HitResult.Immune, threshold, impulse);

            // The one the carrier last stole from cannot take the flag straight back; this is
            // reported as Immune too.
            if (hit.Attacker == lastVictim && Elapsed < tagBackUntil)
                return new HitOutcome(HitResult.Immune, threshold, impulse);

            ActiveEffect defence = effects[hit.Victim].Find(EffectTags.BlocksSteal);
            if (defence != null)
            {
                effects[hit.Victim].Spend(defence);
                // A blocked steal restarts the carrier's immunity so a follow-up hit cannot land
                // straight after.
                immunityUntil = Elapsed + Rules.StealImmunity;
                Record(MatchEventKind.StealBlocked, hit.Victim, defence.Definition.Id, hit.Attacker);
                return new HitOutcome(HitResult.Blocked, threshold, impulse);
            }
            SetCarrier(hit.Attacker, isSteal: true);
            Record(MatchEventKind.FlagStolen, hit.Attacker, other: hit.Victim);
            return new HitOutcome(HitResult.Stolen, threshold, impulse);
        }

        /// <summary>Collects power up <paramref name="powerUp"/> for a participant: a boost refill is applied
        /// at once; anything else fills an empty slot.</summary>
        /// <returns>True if a power up was collected or a boost refilled.</returns>
        public bool TryCollect(int id, PowerUpDefinition powerUp)
        {
            if (powerUp == null) throw new ArgumentNullException(nameof(powerUp));
            if (IsMirror || !InPlay || !active.Contains(id)) return false;
            // A boost refill bypasses the inventory, so it is logged as both collected and
            // activated.
            if (powerUp.RefillsBoost)
            {
                Record(MatchEventKind.PowerUpCollected, id, powerUp.Id);
                foreach (var effect in powerUp.Effects) effects[id].Apply(effect, Elapsed);
                Record(MatchEventKind.PowerUpActivated, id, powerUp.Id);
                return true;
            }
            if (!inventories[id].TryAdd(powerUp)) return false;
            Record(MatchEventKind.PowerUpCollected, id, powerUp.Id);
            return true;
        }

        /// <summary>Uses <paramref name="id"/>'s power up in <paramref name="slot"/>. A reach power up
        /// also applies to each participant in <paramref name="inReach"/> it may affect; targets that reflected
        /// it are added to <paramref name="reflected"/>.</summary>
        /// <returns>The power up used, or null when the slot was empty.</returns>
        public PowerUpDefinition TryActivate(int id, int slot = 0, IEnumerable<int> inReach = null,
            double strength = 1, ICollection<int> reflected = null)
        {
            if (IsMirror || !InPlay || !active.Contains(id)) return null;
            var powerUp = inventories[id].Take(slot);
            if (powerUp == null) return null;
            // These power ups also clear a power-down or spin on the user before their own effects
            // apply.
            if (powerUp.Id == "Disrupter" || powerUp.Id == "Shield" || powerUp.Id == "Pulse"
                || powerUp.Id == "Mirror")
                CancelEffect(id, EffectTags.PoweredDown | EffectTags.Spinning);
            foreach (var effect in powerUp.Effects) effects[id].Apply(effect, Elapsed);
            // The default strength of 1 is recorded as 0.
            Record(MatchEventKind.PowerUpActivated, id, powerUp.Id,
                value: strength == 1 ? 0 : strength);
            if (inReach == null || powerUp.Reach <= 0) return powerUp;
            foreach (var target in inReach)
            {
                // Targets are tried in the order given; each one that reflects uses up its own
                // reflect effect.
                if (Reach(id, target, powerUp, strength, turnedBack: false) == ReachResult.Reflected && reflected != null)
                    reflected.Add(target);
            }
            return powerUp;
        }

        /// <summary>Strips any effect from <paramref name="id"/> carrying <paramref name="tag"/>.
        /// Returns true if one was removed.</summary>
        public bool CancelEffect(int id, EffectTags tag) =>
            effects.TryGetValue(id, out var set) && set.RemoveTags(tag);

        /// <summary>Applies <paramref name="effect"/> to <paramref name="id"/> on the match's own clock,
        /// for effects with no power up behind them.</summary>
        public bool ApplyEffect(int id, EffectDefinition effect)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            return effects.TryGetValue(id, out var set) && set.Apply(effect, Elapsed);
        }

        /// <summary>Applies a reach power up by <paramref name="user"/> to <paramref name="target"/>
        /// at default strength.</summary>
        /// <returns>True only when the target was hit.</returns>
        public bool TryHit(int user, int target, PowerUpDefinition powerUp) =>
            TryReach(user, target, powerUp) == ReachResult.Hit;

        public ReachResult TryReach(int user, int target, PowerUpDefinition powerUp,
            double strength = 1, bool turnedBack = false)
        {
            if (powerUp == null) throw new ArgumentNullException(nameof(powerUp));
            if (IsMirror || !InPlay) return ReachResult.Missed;
            return Reach(user, target, powerUp, strength, turnedBack);
        }

        /// <summary>
        /// Records that <paramref name="target"/> dodged <paramref name="powerUp"/> used by <paramref name="user"/>.
        /// </summary>
        public void RecordDodge(int target, string powerUp, int user)
        {
            if (IsMirror || !InPlay) return;
            Record(MatchEventKind.PowerUpDodged, target, powerUp, user);
        }

        ReachResult Reach(int user, int target, PowerUpDefinition powerUp, double strength, bool turnedBack)
        {
            if (!CanAffect(user, target)) return ReachResult.Missed;
            var victim = effects[target];
            // Reflect and absorb are checked only when the power up pushes or its first reach
            // effect would take hold.
            bool reaches = powerUp.Push > 0
                || (powerUp.ReachEffects.Count > 0 && victim.Accepts(powerUp.ReachEffects[0], Elapsed));
            if (reaches)
            {
                // A power up that was already turned back cannot be reflected again.
                var reflection = turnedBack ? null : victim.Find(EffectTags.Reflects);
                if (reflection != null)
                {
                    victim.Spend(reflection);
                    Record(MatchEventKind.PowerUpReflected, target, powerUp.Id, user, Carried(strength));
                    return ReachResult.Reflected;
                }
                var cancel = victim.Find(EffectTags.Absorbs);
                if (cancel != null)
                {
                    // Absorbing removes the absorbing effect outright rather than spending one
                    // charge.
                    victim.Remove(cancel.Definition);
                    Record(MatchEventKind.PowerUpAbsorbed, target, powerUp.Id, user, Carried(strength));
                    return ReachResult.Absorbed;
                }
            }
            bool bit = powerUp.Push > 0;
            for (int i = 0; i < powerUp.ReachEffects.Count; i++)
            {
                var effect = powerUp.ReachEffects[i];
                // If the first reach effect does not take hold, none of the rest are tried; a
                // neutral effect taking hold alone does not count as a hit.
                if (effects[target].Apply(effect, Elapsed)) bit |= !effect.Neutral;
                else if (i == 0) break;
            }
            if (bit) Record(MatchEventKind.PowerUpHit, target, powerUp.Id, user, Carried(strength));
            return bit ? ReachResult.Hit : ReachResult.Missed;
        }
        /// <summary>Credits the carrier with covered ground toward the arming distance.</summary>
        public void AddCarry(double metres)
        {
            // The NaN check is written as !(metres > 0) so NaN is rejected along with zero and
            // negatives.
            if (IsMirror || !InPlay || Flag != FlagPhase.Carried || carryToArm <= 0
                || !(metres > 0)) return;
            // Distance is clamped at zero; for example 30 m left with 45 m covered leaves 0.
            carryToArm = Math.Max(0, carryToArm - metres);
        }

        /// <summary>Tries to capture the flag for the participant who carries it: scores a point, clears
        /// the carrier effect, and either pauses for the next round or ends the match when a limit is hit.</summary>
        /// <returns>True if a point was scored; false when <paramref name="id"/> is not an armed carrier.</returns>
        public bool TryCapture(int id)
        {
            // Capture needs both the arming time and the carry distance to be done.
            if (IsMirror || !InPlay || Flag != FlagPhase.Carried || CarrierId != id || !DeliveryArmed) return false;
            int key = ScoreKey(participants[id]);
            scores[key]++;
            ClearCarrier();
            Flag = FlagPhase.Captured;
            Record(MatchEventKind.FlagCaptured, id);
            // In sudden death any capture that breaks the tie ends the match; otherwise the score
            // limit decides.
            if (Phase == MatchPhase.SuddenDeath ? !IsTiedForLead() : scores[key] >= Rules.ScoreLimit)
                EndMatch();
            else if (Phase == MatchPhase.SuddenDeath)
                Flag = FlagPhase.Unavailable;
            else
            {
                Phase = MatchPhase.CapturePause;
                pauseUntil = Elapsed + Rules.CapturePause;
            }
            return true;
        }

        /// <summary>Puts the flag down where the carrier is. Fails if <paramref name="id"/> does not hold it.</summary>
        /// <returns>True if the flag dropped.</returns>
        public bool DropFlag(int id)
        {
            if (IsMirror || !InPlay || CarrierId != id) return false;
            ClearCarrier();
            Flag = FlagPhase.Dropped;
            // The dropper is blocked from retaking the flag until RecoveryPickupDelay has passed.
            blockedPickup = id;
            blockedUntil = Elapsed + Rules.RecoveryPickupDelay;
            Record(MatchEventKind.FlagDropped, id);
            return true;
        }

        /// <summary>Withdraws a participant from play: drops the flag if they hold it, clears their effects,
        /// and ends the match if nobody remains.</summary>
        /// <returns>True if they were in the match.</returns>
        public bool RemoveParticipant(int id)
        {
            if (IsMirror || !active.Remove(id)) return false;
            // DropFlag fails quietly unless this participant carries the flag.
            DropFlag(id);
            effects[id].Clear();
            Record(MatchEventKind.ParticipantLeft, id);
            // The phase check keeps a second MatchEnded event from being recorded.
            if (active.Count == 0 && Phase != MatchPhase.MatchEnded) EndMatch();
            return true;
        }

        /// <summary>Advances the match by one time step, primary (authoritative) use: counts down the start,
        /// ticks timed effects, and — at the clock's end — falls into sudden death, keeps a carried flag live,
        /// or ends the match. On a replica this defers to <see cref="Advance"/>.</summary>
        public void Tick(double seconds)
        {
            if (!MatchRules.IsFinite(seconds) || seconds < 0)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            // A replica only moves its clock and effects; phases and events come from the primary.
            if (IsMirror) { Advance(seconds); return; }
            if (Phase == MatchPhase.MatchEnded) return;
            if (Phase == MatchPhase.Countdown)
            {
                CountdownRemaining -= seconds;
                if (CountdownRemaining > 0) return;
                // The countdown overshoot carries into play, so a tick of 0.5 s with 0.2 s of
                // countdown left still advances the match clock by 0.3 s after MatchStarted is
                // recorded.
                seconds = -CountdownRemaining;
                CountdownRemaining = 0;
                Phase = MatchPhase.Playing;
                Record(MatchEventKind.MatchStarted);
            }
            // The clock is clamped to Duration during normal play, so Remaining reaches exactly
            // zero and the time-up check below fires on the tick that crosses it; sudden death and
            // a live flag must run past Duration instead.
            if (Phase != MatchPhase.SuddenDeath && !LiveFlag)
                Elapsed = Math.Min(Rules.Duration, Elapsed + seconds);
            else
                Elapsed += seconds;   // sudden death and a live flag run past the clock
            // Effects expire against the updated clock before the time-up check, so an effect
            // whose end coincides with the whistle is already gone when sudden death or overtime
            // begins.
            foreach (var set in effects.Values) set.Expire(Elapsed);
            if (Phase != MatchPhase.SuddenDeath && Remaining <= 0)
            {
                // A zero Duration never falls into sudden death, and races never do; a tie at
                // time-up otherwise takes priority over live-flag overtime.
                if (Rules.Duration > 0 && !Rules.Races && IsTiedForLead())
                {
                    // A pause interrupted by sudden death would otherwise leave the flag in
                    // Captured; Unavailable lets BeginRound place it again.
                    if (Phase == MatchPhase.CapturePause) Flag = FlagPhase.Unavailable;
                    Phase = MatchPhase.SuddenDeath;
                    // Sudden death replaces overtime, so the clock stops being treated as
                    // live-flag time.
                    LiveFlag = false;
                    Record(MatchEventKind.SuddenDeathStarted);
                }
                else if (LiveFlagHolds()) { LiveFlag = true; }
                else { EndMatch(); return; }
            }
            // This runs after the time-up branch, so a pause that is still running when time
            // expires is resolved there first.
            if (Phase == MatchPhase.CapturePause && Elapsed >= pauseUntil)
            {
                Phase = MatchPhase.Playing;
                Flag = FlagPhase.Unavailable;
            }
        }

        bool LiveFlagHolds()
        {
            // Overtime applies only in open play with a carried flag and ends once Elapsed reaches
            // Duration + LiveFlagOvertime.
            if (Rules.LiveFlagOvertime <= 0 || Rules.Races || Phase != MatchPhase.Playing
                || Flag != FlagPhase.Carried || !CarrierId.HasValue
                || Elapsed >= Rules.Duration + Rules.LiveFlagOvertime) return false;
            int carrier = CarrierId.Value;
            // With no active opponent best stays at int.MinValue and the equality below is false,
            // so a lone carrier gets no overtime.
            int best = int.MinValue;
            foreach (var other in Participants)
            {
                if (!active.Contains(other.ParticipantId)) continue;
                if (other.ParticipantId == carrier || AreTeammates(other.ParticipantId, carrier)) continue;
                best = Math.Max(best, ScoreFor(other.ParticipantId));
            }
            // Overtime holds only when the carrier is exactly one point behind the best opponent;
            // for example opponent 3, carrier 2 keeps it live, while carrier 1 or 3 does not.
            return best == ScoreFor(carrier) + 1;
        }

        /// <summary>True when sudden death should run: two or more active participants and more than one
        /// of them tied at the top (in team play, the two teams level). False when at most one is active.
        /// Used to decide whether time-up ends the match or falls into sudden death.</summary>
        public bool IsTiedForLead()
        {
            if (active.Count < 2) return false;
            if (Rules.TeamPlay)
            {
                // Only teams 0 and 1 are compared, and the first active member's score stands for
                // the whole team since team members share one score entry.
                int best0 = -1, best1 = -1;
                foreach (var participant in Participants)
                {
                    if (!active.Contains(participant.ParticipantId)) continue;
                    if (participant.TeamId == 0 && best0 < 0) best0 = ScoreFor(participant.ParticipantId);
                    else if (participant.TeamId == 1 && best1 < 0) best1 = ScoreFor(participant.ParticipantId);
                }
                // A team with no active member leaves its value at -1, so the result is false
                // unless both teams are present and level.
                return best0 >= 0 && best0 == best1;
            }
            int best = -1, tied = 0;
            foreach (var participant in Participants)
            {
                if (!active.Contains(participant.ParticipantId)) continue;
                int score = ScoreFor(participant.ParticipantId);
                // tied counts how many active participants share the current top score; it resets
                // whenever a higher score appears.
                if (score > best) { best = score; tied = 1; }
                else if (score == best) tied++;
            }
            return tied > 1;
        }

        /// <summary>Switches this session to replica mode: it records nothing itself and instead
        /// mirrors events produced by a primary instance.</summary>
        public void BecomeMirror()
        {
            IsMirror = true;
            // A replica starts with an empty history and counter so both show only mirrored
            // events.
            history.Clear();   // it keeps no history of its own; counts are mirrored by events
            RecordedEvents = 0;
        }

        /// <summary>Captures the complete reconstructable state for a replica or host recovery.</summary>
        public MatchState Capture()
        {
            var state = new MatchState
            {
                Phase = Phase, CountdownRemaining = CountdownRemaining,
                Flag = Flag, Carrier = CarrierId ?? -1, Elapsed = Elapsed,
                ImmunityUntil = immunityUntil, PauseUntil = pauseUntil,
                BlockedPickup = blockedPickup ?? -1, BlockedUntil = blockedUntil,
                ArmedUntil = deliveryArmedUntil, CarryToArm = carryToArm,
                LiveFlag = LiveFlag, Scores = new int[Participants.Count],
                Active = new bool[Participants.Count]
            };
            state.Held = new string[Participants.Count][];
            state.Effects = new EffectState[Participants.Count][];
            for (int i = 0; i < Participants.Count; i++)
            {
                // Entries are stored by roster position, so a snapshot works only with a session
                // built from the same roster in the same order.
                int id = participants[Participants[i].ParticipantId].ParticipantId;
                state.Scores[i] = scores[ScoreKey(Participants[i])];
                state.Active[i] = active.Contains(id);
                var inventory = inventories[id];
                state.Held[i] = new string[inventory.SlotCount];
                for (int o = 0; o < inventory.SlotCount; o++) state.Held[i][o] = inventory[o]?.Id;
                var named = new List<EffectState>();
                foreach (var current in effects[id].Active)
                {
                    (string PowerUp, EffectSource Source, int Index) source = current.Definition == Rules.CarrierEffect
                        ? ("", EffectSource.Carrier, 0)
                        : sources.TryGetValue(current.Definition, out var found)
                            ? found : ((string)null, EffectSource.Carrier, -1);
                    // Effects with no registered source cannot be rebuilt, so they are left out of
                    // the snapshot.
                    if (source.Index < 0) continue;
                    named.Add(new EffectState
                    {
                        PowerUp = source.PowerUp, Source = source.Source, Index = source.Index,
                        ExpiresAt = current.ExpiresAt, ChargesLeft = current.ChargesLeft
                    });
                }
                state.Effects[i] = named.ToArray();
            }
            return state;
        }

        /// <summary>Sets the session's state from a full snapshot, bypassing round and event logic.</summary>
        public void Restore(MatchState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (state.Scores == null || state.Scores.Length != Participants.Count
                || state.Active == null || state.Active.Length != Participants.Count)
                throw new ArgumentException("The state is for a different roster.", nameof(state));
            Phase = state.Phase;
            CountdownRemaining = state.CountdownRemaining;
            Elapsed = state.Elapsed;
            Flag = state.Flag;
            // A carrier ID that is negative or not in the roster restores as no carrier.
            int? carrier = state.Carrier >= 0 && participants.ContainsKey(state.Carrier)
                ? state.Carrier : (int?)null;
            if (carrier != CarrierId)
            {
                // Restoring a changed carrier starts the tag-back lock again from the restored
                // clock, treating the change as a steal only when there was a previous carrier.
                int? previous = CarrierId.HasValue && carrier.HasValue ? CarrierId : null;
                ClearCarrier();
                if (carrier.HasValue)
                {
                    CarrierId = carrier;
                    if (Rules.CarrierEffect != null)
                        effects[carrier.Value].Apply(Rules.CarrierEffect, Elapsed);
                }
                lastVictim = previous;
                tagBackUntil = previous.HasValue ? Elapsed + Rules.TagBackLock : 0;
            }
            immunityUntil = state.ImmunityUntil;
            pauseUntil = state.PauseUntil;
            blockedPickup = state.BlockedPickup < 0 ? (int?)null : state.BlockedPickup;
            blockedUntil = state.BlockedUntil;
            deliveryArmedUntil = state.ArmedUntil;
            carryToArm = state.CarryToArm;
            LiveFlag = state.LiveFlag;
            for (int i = 0; i < Participants.Count; i++)
            {
                int id = participants[Participants[i].ParticipantId].ParticipantId;
                scores[ScoreKey(Participants[i])] = state.Scores[i];
                if (state.Active[i]) active.Add(id); else active.Remove(id);
                // Missing or short Held arrays leave an inventory as it is; unknown names restore
                // as empty slots.
                if (state.Held != null && i < state.Held.Length && state.Held[i] != null)
                {
                    var inventory = inventories[id];
                    for (int o = 0; o < inventory.SlotCount; o++)
                    {
                        string name = o < state.Held[i].Length ? state.Held[i][o] : null;
                        inventory.Set(o, name != null && known.TryGetValue(name, out var power) ? power : null);
                    }
                }
                if (state.Effects != null && i < state.Effects.Length && state.Effects[i] != null)
                    effects[id].Restore(Named(state.Effects[i]));
            }
        }

        IEnumerable<(EffectDefinition effect, double expires, int charges)> Named(EffectState[] states)
        {
            foreach (var state in states)
            {
                EffectDefinition effect = null;
                // Entries whose definition cannot be found are dropped rather than restored with a
                // null effect.
                if (state.Source == EffectSource.Carrier) effect = Rules.CarrierEffect;
                else if (state.Source == EffectSource.Rule)
                    ruleEffects.TryGetValue(state.PowerUp ?? "", out effect);
                else if (state.PowerUp != null && known.TryGetValue(state.PowerUp, out var powerUp))
                {
                    var list = state.Source == EffectSource.Own ? powerUp.Effects : powerUp.ReachEffects;
                    if (state.Index >= 0 && state.Index < list.Count) effect = list[state.Index];
                }
                if (effect != null) yield return (effect, state.ExpiresAt, state.ChargesLeft);
            }
        }

        /// <summary>Replica only: appends a remote match event to the local history, bounded by
        /// <see cref="HistoryLimit"/> like the primary's.</summary>
        public void Mirror(MatchEvent e)
        {
            // The oldest event is dropped once the limit is reached, so history stays at most
            // HistoryLimit long while RecordedEvents keeps counting.
            if (history.Count == HistoryLimit) history.RemoveAt(0);
            history.Add(e);
            RecordedEvents++;
        }

        /// <summary>Replica only: advances the clock and ticks the countdown and effects without running the
        /// match's own end-of-round logic, so events come from the wire.</summary>
        public void Advance(double seconds)
        {
            if (!MatchRules.IsFinite(seconds) || seconds < 0)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            if (Phase == MatchPhase.Countdown) CountdownRemaining = Math.Max(0, CountdownRemaining - seconds);
            else if (Phase == MatchPhase.SuddenDeath || LiveFlag) Elapsed += seconds;
            else if (Phase != MatchPhase.MatchEnded) Elapsed = Math.Min(Rules.Duration, Elapsed + seconds);
            foreach (var set in effects.Values) set.Expire(Elapsed);
        }

        int ScoreKey(Participant participant) => Rules.TeamPlay ? participant.TeamId : participant.ParticipantId;
        EffectSet Effects(int id)
        {
            if (!effects.TryGetValue(id, out var set)) throw new ArgumentOutOfRangeException(nameof(id));
            return set;
        }
        void SetCarrier(int id, bool isSteal = false)
        {
            // A plain pickup clears any tag-back lock; a steal locks out the previous carrier.
            lastVictim = isSteal ? CarrierId : null;
            tagBackUntil = isSteal ? Elapsed + Rules.TagBackLock : 0;
            ClearCarrier();
            CarrierId = id;
            Flag = FlagPhase.Carried;
            immunityUntil = Elapsed + Rules.StealImmunity;
            // Only a steal must wait out the arming time and carry distance; a pickup can capture
            // at once.
            deliveryArmedUntil = isSteal ? Elapsed + Rules.DeliveryArmingTime : Elapsed;
            carryToArm = isSteal ? Rules.DeliveryCarry : 0;
            if (Rules.CarrierEffect != null) effects[id].Apply(Rules.CarrierEffect, Elapsed);
        }
        void ClearCarrier()
        {
            if (CarrierId.HasValue && Rules.CarrierEffect != null)
                effects[CarrierId.Value].Remove(Rules.CarrierEffect);
            CarrierId = null;
            // Zero makes DeliveryArmed true on the time side while no one carries the flag.
            deliveryArmedUntil = 0;
        }
        void EndMatch()
        {
            // Ending the match removes the carrier effect and leaves the flag Unavailable.
            ClearCarrier();
            LiveFlag = false;
            Flag = FlagPhase.Unavailable;
            Phase = MatchPhase.MatchEnded;
            Record(MatchEventKind.MatchEnded);
        }
        /// <summary>The strength recorded with a reach event: the default strength is recorded as zero.</summary>
        static double Carried(double strength) => strength == 1 ? 0 : strength;

        void Record(MatchEventKind kind, int? id = null, string detail = null, int? other = null,
            double value = 0)
        {
            if (history.Count == HistoryLimit) history.RemoveAt(0);
            history.Add(new MatchEvent(kind, Elapsed, id, detail, other, value));
            RecordedEvents++;
        }
    }
}
