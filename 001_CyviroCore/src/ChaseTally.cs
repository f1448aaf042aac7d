/*
 * Collects capture-the-flag chase statistics for a fixed number of cars and renders them as one
 * report line. Read walks an ordered event history and updates the round, steal, drop, pass,
 * capture and lead counters. Follow, AddHunt and AddSteal are fed one event or sample at a time
 * from outside, and Follow keeps a remembered poacher between calls. Per-car arrays are indexed by
 * participant id, so ids used as indices must lie in 0..cars-1. Add folds another tally into this
 * one, and ToString joins Head, Sides and Tail into an invariant-culture report.
 */
using System.Collections.Generic;
using System.Linq;
using static System.FormattableString;

namespace Cyviro.Core {
    public class ChaseTally {
        public const double PressureRange = 25;
        public const double QuickSteal = 3;
        public const double PoachRange = 40;
        public const double NearRange = 120;
        public const double LateSeconds = 30;
        /// <summary>
        /// Only switches the power-up section of Tail on or off; Read counts power-up events
        /// whether or not it is set.
        /// </summary>
        public bool PowerUps;
        public int Rounds;
        public int Captures;
        public int InstantCaptures;
        public int Steals;
        public int QuickSteals;
        public int Drops;
        public int CrowdedRecoveries;
        public int JunctionRecoveries;
        public int Blocks;
        public int Rams;
        public int ImmuneHits;
        public int Flips;
        public int StealsBehind;
        public int StealsSide;
        public int StealsFront;
        public int Dodged;
        public readonly int[] CapturesBy;
        public readonly int[] Recoveries;
        /// <summary>
        /// Read never touches these two; they are filled from outside and turned into a percentage
        /// by Pressure.
        /// </summary>
        public long CarriedSamples;
        public long PressuredSamples;
        public int PoachedCaptures;
        public int LeadChanges;
        public int LateCaptures;
        public int CutChases;
        public int Passes;
        public readonly long[] HuntSamples;
        public readonly long[] NearSamples;   // within NearRange of the flag
        /// <summary>
        /// Team numbers index the scores array in Read, which has one slot per car, so each team
        /// number must be below the car count.
        /// </summary>
        public int[] Teams;                    // who is who in a team round; null is every car for themselves
        public double Duration;                // 0 where the (re)play does not know the match length
        protected readonly int Cars;
        /// <summary>
        /// Id of the car whose last steal happened within PoachRange of the drop; any other flag
        /// event clears it, and a later steal overwrites it.
        /// </summary>
        int? poacher;
        /// <summary>
        /// Read never fills these per-car speed and sliding counters; Head and Tail divide each sum
        /// by that car's SpeedSamples.
        /// </summary>
        public readonly double[] SpeedSum;
        public readonly long[] SpeedSamples;
        public readonly long[] SlowSamples;
        public long CrowdedSlowSamples;
        public readonly long[] SlidingSamples;
        public readonly SortedDictionary<string, int> Collected = new SortedDictionary<string, int>();
        public readonly SortedDictionary<string, int> Used = new SortedDictionary<string, int>();
        public readonly SortedDictionary<string, int> Reached = new SortedDictionary<string, int>();
        public readonly SortedDictionary<string, int> Reflected = new SortedDictionary<string, int>();
        public readonly SortedDictionary<string, int> Absorbed = new SortedDictionary<string, int>();
        public readonly List<double> Pickups = new List<double>();
        public readonly List<double> Chases = new List<double>();
        public readonly List<double> Possessions = new List<double>();
        public readonly List<double> Impacts = new List<double>();
        public readonly List<double> Deliveries = new List<double>();
        public readonly List<double> CleanChases = new List<double>();
        public readonly SortedDictionary<string, int> SlideStarts = new SortedDictionary<string, int>();

        /// <summary>
        /// Every per-car array gets exactly cars slots, which fixes the valid range of car ids for
        /// this tally and for Add.
        /// </summary>
        public ChaseTally(int cars) {
            Cars = cars;
            CapturesBy = new int[cars];
            Recoveries = new int[cars];
            SpeedSum = new double[cars];
            SpeedSamples = new long[cars];
            SlowSamples = new long[cars];
            SlidingSamples = new long[cars];
            HuntSamples = new long[cars];
            NearSamples = new long[cars];
        }

        /// <summary>
        /// Call once per event, in order, with the thief's distance from the drop point. Only the
        /// FlagStolen case reads fromDrop.
        /// </summary>
        public void Follow(MatchEvent e, double fromDrop) {
            switch (e.Kind) {
                case MatchEventKind.FlagStolen:
                    // With a fromDrop of 30 the thief becomes the poacher, because 30 is under 40;
                    // with 55 the poacher is cleared instead.
                    poacher = fromDrop < PoachRange ? e.ParticipantId : null;
                    break;
                case MatchEventKind.FlagCaptured:
                    // Counts a capture only when the capturing car is the remembered thief. The
                    // poacher is cleared afterwards so it cannot count twice.
                    if (poacher.HasValue && poacher == e.ParticipantId) PoachedCaptures++;
                    poacher = null;
                    break;
                case MatchEventKind.FlagSpawned:
                case MatchEventKind.FlagAcquired:
                case MatchEventKind.FlagDropped:
                    poacher = null;
                    break;
            }
        }

        /// <summary>
        /// Each call is one sample for that car. NearFlag and the per-car figures in Tail give the
        /// share of samples taken under 120 from the flag.
        /// </summary>
        public void AddHunt(int car, double fromFlag) {
            HuntSamples[car]++;
            if (fromFlag < NearRange) NearSamples[car]++;
        }

        // How a steal landed: from behind or beside the carrier reads as outside work, from ahead
        // as a blocker or a head-on collision.
        public void AddSteal(double impact, double headingsApart) {
            Impacts.Add(impact);
            // A gap of exactly 45 or 135 falls into the side bucket. For example, 20 counts as
            // behind, 90 as side and 170 as front.
            if (headingsApart < 45) StealsBehind++;
            else if (headingsApart > 135) StealsFront++;
            else StealsSide++;
        }

        /// <summary>
        /// Expects the events in time order. The local state tracks the round start, the first
        /// pickup of the round, the start of the current possession and the last steal;
        /// sincePossession is NaN while nobody holds the flag.
        /// </summary>
        public void Read(IEnumerable<MatchEvent> history) {
            double roundStart = 0, pickedUp = double.NaN, sincePossession = double.NaN;
            double lastSteal = double.NegativeInfinity;
            bool instant = false;
            int heldSteals = 0;
            var scores = new int[Cars];
            int leader = -1, droppedBy = -1;
            bool ended = false;
            double dropTime = double.NaN;
            foreach (var e in history) switch (e.Kind) {
                case MatchEventKind.FlagSpawned:
                    // A new spawn starts a round, so the steal count, the first pickup time and
                    // the quick-steal clock are all reset here and nowhere else.
                    Rounds++; heldSteals = 0; roundStart = e.Time;
                    pickedUp = double.NaN; lastSteal = double.NegativeInfinity;
                    break;
                case MatchEventKind.FlagAcquired:
                    // A drop and a pickup at exactly the same time by two cars of one team count
                    // as a pass. For example, car 1 drops at 12.0 and teammate car 3 acquires at
                    // 12.0. The Drops increment from the drop is then taken back.
                    if (Teams != null && droppedBy >= 0 && e.Time == dropTime
                            && e.ParticipantId != droppedBy && Teams[e.ParticipantId.GetValueOrDefault()] == Teams[droppedBy]) {
                        Passes++; Drops--;  // a handoff to a teammate, not a reset
                    }
                    // Only the first acquire of a round sets pickedUp, so Chases measures from
                    // that first pickup even if the flag changes hands later.
                    if (double.IsNaN(pickedUp)) { pickedUp = e.Time; Pickups.Add(e.Time - roundStart); }
                    sincePossession = e.Time; instant = false; break;
                case MatchEventKind.FlagStolen:
                    Steals++; heldSteals++;
                    // Steals at 10.0 and 12.5 are 2.5 apart, which is under 3, so the second one
                    // is quick. A round's first steal compares against negative infinity and never
                    // counts.
                    if (e.Time - lastSteal < QuickSteal) QuickSteals++;
                    lastSteal = e.Time;
                    // A steal closes the previous holder's possession and starts the thief's at
                    // the same moment; instant marks that this possession began with a steal.
                    Possessions.Add(e.Time - sincePossession); sincePossession = e.Time;
                    instant = true; break;
                case MatchEventKind.FlagDropped:
                    Drops++;
                    dropTime = e.Time; droppedBy = e.ParticipantId ?? -1;
                    // After a drop nobody holds the flag, so no open possession is left for
                    // CutChases to count.
                    Possessions.Add(e.Time - sincePossession); sincePossession = double.NaN;
                    break;
                case MatchEventKind.PowerUpCollected:
                    Count(Collected, e.Detail, 1); break;
                case MatchEventKind.PowerUpActivated:
                    Count(Used, e.Detail, 1); break;
                case MatchEventKind.PowerUpHit:
                    Count(Reached, e.Detail, 1); break;
                case MatchEventKind.PowerUpReflected:
                    // Reflections reported as "Mirror" are filed under "ram" in the Reflected
                    // counts.
                    Count(Reflected, e.Detail == "Mirror" ? "ram" : e.Detail, 1); break;
                case MatchEventKind.PowerUpAbsorbed:
                    Count(Absorbed, e.Detail, 1); break;
                case MatchEventKind.PowerUpDodged:
                    Dodged++; break;
                case MatchEventKind.StealBlocked:
                    Blocks++; break;
                case MatchEventKind.VehicleRammed:
                    Rams++; break;
                case MatchEventKind.FlagCaptured:
                    Captures++;
                    // Counts only when the current possession began with a steal and the capture
                    // comes less than 1.5 s after it; any acquire clears instant.
                    if (instant && e.Time - sincePossession < 1.5) InstantCaptures++;
                    // A capture without a participant id is credited to car 0.
                    CapturesBy[e.ParticipantId.GetValueOrDefault()]++;
                    Possessions.Add(e.Time - sincePossession);
                    // Both chase lists measure from the round's first pickup; CleanChases keeps
                    // only the rounds in which no steal happened before this capture.
                    Chases.Add(e.Time - pickedUp);
                    if (heldSteals == 0) CleanChases.Add(e.Time - pickedUp);
                    sincePossession = double.NaN;
                    // With a Duration of 300, captures at 270 or later count as late. A Duration
                    // of 0 turns the check off.
                    if (Duration > 0 && e.Time >= Duration - LateSeconds) LateCaptures++;
                    // Without Teams each car scores for itself, using its id as the team slot.
                    int team = Teams != null ? Teams[e.ParticipantId.GetValueOrDefault()] : e.ParticipantId.GetValueOrDefault();
                    int top = ++scores[team];
                    // The leader changes only on a sole lead. For example, scores [1,1] becoming
                    // [2,1] after team 0 scores makes 0 the leader and counts a change if team 1
                    // led before. A tie leaves the leader as it is, and the very first leader does
                    // not count as a change.
                    if (System.Linq.Enumerable.Count(scores, score => score >= top) == 1) {
                        if (leader >= 0 && leader != team) LeadChanges++;
                        leader = team;
                    }
                    break;
                case MatchEventKind.MatchEnded:
                    // A match that ends while someone still holds the flag counts as a cut chase.
                    if (!double.IsNaN(sincePossession)) CutChases++;
                    sincePossession = double.NaN;
                    ended = true;
                    break;
            }
            // Histories without a MatchEnded event still have an open possession at the end
            // counted once.
            if (!ended && !double.IsNaN(sincePossession)) CutChases++;
        }

        // Session-level: several seeds of the same bots and map (and team round) folded into one tally.
        public void Add(ChaseTally other) {
            // Adds counters, merges keyed counts and appends the sample lists. PowerUps, Teams and
            // Duration of this tally stay as they are.
            Rounds += other.Rounds; Captures += other.Captures; InstantCaptures += other.InstantCaptures;
            Steals += other.Steals; QuickSteals += other.QuickSteals; Drops += other.Drops;
            Blocks += other.Blocks; Rams += other.Rams; ImmuneHits += other.ImmuneHits; Flips += other.Flips;
            PoachedCaptures += other.PoachedCaptures; LeadChanges += other.LeadChanges;
            LateCaptures += other.LateCaptures; CutChases += other.CutChases; Passes += other.Passes;
            StealsBehind += other.StealsBehind; StealsSide += other.StealsSide; StealsFront += other.StealsFront;
            CrowdedSlowSamples += other.CrowdedSlowSamples;
            foreach (var pair in other.Collected) Count(Collected, pair.Key, pair.Value);
            foreach (var pair in other.Used) Count(Used, pair.Key, pair.Value);
            foreach (var pair in other.Reached) Count(Reached, pair.Key, pair.Value);
            foreach (var pair in other.Reflected) Count(Reflected, pair.Key, pair.Value);
            foreach (var pair in other.Absorbed) Count(Absorbed, pair.Key, pair.Value);
            Dodged += other.Dodged;
            foreach (var pair in other.SlideStarts) Count(SlideStarts, pair.Key, pair.Value);
            CrowdedRecoveries += other.CrowdedRecoveries; JunctionRecoveries += other.JunctionRecoveries;
            // Reads Cars slots from other, so other must have been built with at least as many
            // cars.
            for (int i = 0; i < Cars; i++) {
                CapturesBy[i] += other.CapturesBy[i]; Recoveries[i] += other.Recoveries[i];
                SpeedSum[i] += other.SpeedSum[i]; SpeedSamples[i] += other.SpeedSamples[i];
                SlowSamples[i] += other.SlowSamples[i]; SlidingSamples[i] += other.SlidingSamples[i];
                HuntSamples[i] += other.HuntSamples[i]; NearSamples[i] += other.NearSamples[i];
            }
            Pickups.AddRange(other.Pickups); Chases.AddRange(other.Chases);
            Possessions.AddRange(other.Possessions); Impacts.AddRange(other.Impacts);
            Deliveries.AddRange(other.Deliveries); CleanChases.AddRange(other.CleanChases);
            CarriedSamples += other.CarriedSamples; PressuredSamples += other.PressuredSamples;
        }

        /// <summary>
        /// For example, 30 pressured out of 120 carried samples gives 25. The Max guard makes it 0
        /// when nothing was carried.
        /// </summary>
        public double Pressure => 100.0 * PressuredSamples / System.Math.Max(1, CarriedSamples);
        public double NearFlag => 100.0 * System.Linq.Enumerable.Sum(NearSamples) / System.Math.Max(1, System.Linq.Enumerable.Sum(HuntSamples));

        public override string ToString() {
            // TrimEnd drops Head's trailing space, because Sides supplies its own leading " | ".
            return Head().TrimEnd() + Sides() + Tail();
        }

        protected string Head() {
            // Empty lists print NaN for medians, means and minimums, while empty Deliveries show 0
            // for the range ends.
            return Invariant($"rounds {Rounds} | captures {Captures} [{string.Join(" ", CapturesBy)}] (<1.5s after steal: {InstantCaptures}) ")
                + Invariant($"| steals {Steals} (<3s: {QuickSteals}, impact median {Median(Impacts):0.0} min {(Impacts.Count > 0 ? Impacts.Min() : double.NaN):0.0} m/s) | drops {Drops} ")
                + Invariant($"| recoveries {System.Linq.Enumerable.Sum(Recoveries)} [{string.Join(" ", Recoveries)}] (near car {CrowdedRecoveries}, junction {JunctionRecoveries}) ")
                + Invariant($"| pickup {Mean(Pickups):0.0}s | chase {Mean(Chases):0.0}s | delivery {Mean(Deliveries):0} m [{(Deliveries.Count > 0 ? Deliveries.Min() : 0):0}-{(Deliveries.Count > 0 ? Deliveries.Max() : 0):0}] ")
                + Invariant($"| unstolen captures {CleanChases.Count} in {Mean(CleanChases):0.0}s | pressure {Pressure:0}% ")
                + Invariant($"| possession median {Median(Possessions):0.0}s min {(Possessions.Count > 0 ? Possessions.Min() : double.NaN):0.0}s ")
                + Invariant($"| speed {System.Linq.Enumerable.Sum(SpeedSum) / System.Math.Max(1, System.Linq.Enumerable.Sum(SpeedSamples)):0.0} m/s [{string.Join(" ", System.Linq.Enumerable.Range(0, Cars).Select(i => (SpeedSum[i] / System.Math.Max(1, SpeedSamples[i])).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)))}] ")
                + Invariant($"| under 2 m/s {100.0 * System.Linq.Enumerable.Sum(SlowSamples) / System.Math.Max(1, System.Linq.Enumerable.Sum(SpeedSamples)):0}% [{string.Join(" ", System.Linq.Enumerable.Range(0, Cars).Select(i => (100.0 * SlowSamples[i] / System.Math.Max(1, SpeedSamples[i])).ToString("0", System.Globalization.CultureInfo.InvariantCulture)))}] ")
                + Invariant($"(next to a car {100.0 * CrowdedSlowSamples / System.Math.Max(1, System.Linq.Enumerable.Sum(SpeedSamples)):0}%) ");
        }

        protected string Sides() {
            return Invariant($" | steals from behind {StealsBehind} side {StealsSide} front {StealsFront}");
        }

        protected string Tail() {
            // Each collected power-up shows as id used/collected; ids that were used but never
            // collected do not appear in that bracket.
            return (PowerUps
                ? Invariant($" | power-ups collected {System.Linq.Enumerable.Sum(Collected.Values)} used {System.Linq.Enumerable.Sum(Used.Values)} ")
                    + $"[{string.Join(", ", System.Linq.Enumerable.Select(Collected.Keys, id => Invariant($"{id} {Used.GetValueOrDefault(id)}/{Collected[id]}")))}] "
                    + Invariant($"| shield blocks {Blocks} | rammer hits {Rams} | hits on immune carriers {ImmuneHits}")
                    + $" | cars caught [{Listed(Reached)}] | reflected [{Listed(Reflected)}] | absorbed [{Listed(Absorbed)}]" + Invariant($" | dodged {Dodged}")
                : "")
                + Invariant($" | sliding {100.0 * System.Linq.Enumerable.Sum(SlidingSamples) / System.Math.Max(1, System.Linq.Enumerable.Sum(SpeedSamples)):0}% [{string.Join(" ", System.Linq.Enumerable.Range(0, Cars).Select(i => (100.0 * SlidingSamples[i] / System.Math.Max(1, SpeedSamples[i])).ToString("0", System.Globalization.CultureInfo.InvariantCulture)))}]")
                + Invariant($" | flips {Flips}")
                + Invariant($" | slides {System.Linq.Enumerable.Sum(SlideStarts.Values)}") + (SlideStarts.Count > 0 ? " (" + string.Join(", ", System.Linq.Enumerable.Select(SlideStarts, pair => Invariant($"{pair.Key} {pair.Value}"))) + ")" : "")
                + Invariant($" | poached captures {PoachedCaptures} | near the flag {NearFlag:0}% [{string.Join(" ", System.Linq.Enumerable.Range(0, Cars).Select(i => (100.0 * NearSamples[i] / System.Math.Max(1, HuntSamples[i])).ToString("0", System.Globalization.CultureInfo.InvariantCulture)))}]")
                + Invariant($" | lead changes {LeadChanges} | late captures {LateCaptures} | ended mid-carry {CutChases}")
                + Invariant($" | passes {Passes}");
        }

        /// <summary>
        /// A missing key starts from 0, so the first call for an id stores the amount itself.
        /// </summary>
        protected static void Count(SortedDictionary<string, int> counts, string id, int amount) => counts[id] = counts.GetValueOrDefault(id) + amount;
        static string Listed(SortedDictionary<string, int> counts) => string.Join(", ", System.Linq.Enumerable.Select(counts, pair => Invariant($"{pair.Key} {pair.Value}")));
        /// <summary>
        /// Returns NaN for an empty list instead of letting Average throw.
        /// </summary>
        public static double Mean(List<double> values) => values.Count == 0 ? double.NaN : System.Linq.Enumerable.Average(values);
        public static double Median(List<double> values) {
            if (values.Count == 0) return double.NaN;
            var sorted = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(values, value => value));
            int middle = sorted.Count / 2;
            // For example, [4,1,3] sorts to [1,3,4] and returns 3, while [4,1,3,2] averages the
            // middle pair, 2 and 3, to 2.5.
            return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }
    }
}
