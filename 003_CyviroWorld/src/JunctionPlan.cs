namespace Cyviro.World;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyviro.Core;

/// <summary>What an arm of a crossing is told to do there.</summary>
public enum ArmRule
{
    /// <summary>Does not stop.</summary>
    Go,

    /// <summary>Nothing passes or yields here.</summary>
    Open,

    /// <summary>Gives way to the crossing road.</summary>
    Yield,

    /// <summary>Stops at its line before going on.</summary>
    Stop,

    /// <summary>Stops at its line until the lamp lets it go.</summary>
    Signal,
}

/// <summary>The traffic lamp an arm sees at one moment of its crossing's cycle.</summary>
public enum SignalLight { Green, Amber, Red }

/// <summary>One road's mouth at a crossing: its direction out, its reaches, and what it is told
/// to do there.</summary>
public sealed class JunctionArm
{
    public ArenaRoad Road = null!;

    /// <summary>The unit direction of the arm away from the crossing.</summary>
    public float X, Z;

    /// <summary>From the centre of the road to its edge.</summary>
    public float Half;

    public bool Main;

    /// <summary>How far out along this arm the crossing roads reach.</summary>
    public float Edge;

    /// <summary>Where a waiting car stops on this arm: <see cref="Edge"/> and
    /// <see cref="JunctionPlan.StopBack"/> beyond it.</summary>
    public float StopLine;

    public ArmRule Rule;

    /// <summary>Which lamp phase this arm follows, or <c>-1</c> where nothing here is signalled.</summary>
    public int Phase = -1;
}

/// <summary>A crossing: its meeting point, how every arm there is treated, and any lamps.</summary>
public sealed class Junction
{
    public Point3 At;

    /// <summary>How many lamp phases the crossing cycles through, <c>0</c> where nothing here is
    /// signalled.</summary>
    public int Phases;

    /// <summary>Where in the cycle the crossing starts, in seconds, shared by crossings close
    /// enough to be read together.</summary>
    public float Offset;

    public bool Signalled => Phases > 0;

    /// <summary>How long one whole cycle of the lamps takes, in seconds.</summary>
    public float Cycle => Phases * JunctionPlan.Slot;

    /// <summary>How far out the farthest arm's edge lies.</summary>
    public float Middle
    {
        get
        {
            var middle = 0f;
            foreach (var arm in Arms) middle = Math.Max(middle, arm.Edge);
            return middle;
        }
    }

    /// <summary>What the lamp of a phase shows at a moment; green where nothing is signalled.</summary>
    public SignalLight Light(int phase, double seconds)
    {
        if (Phases <= 0 || phase < 0) return SignalLight.Green;

        double cycle = Cycle;
        // Each phase is shifted by one slot, so with two phases of 18.5 seconds phase 1 turns
        // green 18.5 seconds after phase 0 within the 37 second cycle.
        var into = (seconds + Offset - phase * JunctionPlan.Slot) % cycle;
        // The remainder keeps the sign of a negative time, so it is moved back into the cycle.
        if (into < 0) into += cycle;

        return into < JunctionPlan.Green ? SignalLight.Green
             : into < JunctionPlan.Green + JunctionPlan.Amber ? SignalLight.Amber
             : SignalLight.Red;
    }

    /// <summary>How many seconds until the lamp of a phase turns green, 0 where it is green or
    /// nothing is signalled.</summary>
    public double UntilGreen(int phase, double seconds)
    {
        if (Phases <= 0 || phase < 0) return 0;

        double cycle = Cycle;
        var into = (seconds + Offset - phase * JunctionPlan.Slot) % cycle;
        if (into < 0) into += cycle;

        // Time to green is what is left of the cycle, since each phase's green starts the cycle
        // from its own shifted point.
        return into < JunctionPlan.Green ? 0 : cycle - into;
    }

    public readonly List<JunctionArm> Arms = [];
}

/// <summary>The crossings made from the arena's own roads, and the rules and lamps at each,
/// worked out once per arena.</summary>
public static class JunctionPlan
{
    /// <summary>The lamp times, in seconds: green, amber, all-red, and the slot one phase has.</summary>
    public const float Green = 14, Amber = 3, AllRed = 1.5f, Slot = 18.5f;

    /// <summary>How far back from the crossing's edge a waiting car's nose stands, in metres.</summary>
    public const float StopBack = 5;

    /// <summary>How far a crossing may be from another while the two count as one place to
    /// synchronise.</summary>
    const float Together = 30;

    /// <summary>How far along a road an arm's direction is measured, in metres.</summary>
    const float ArmReach = 8;

    /// <summary>How far opposed two arms must be, as the dot product of their directions, to
    /// read as one street passing through.</summary>
    const float Through = -0.85f;

    /// <summary>The share of side-road arms that give way rather than stop.</summary>
    const double GiveWayShare = 0.6;

    static readonly ConditionalWeakTable<ArenaData, Plan> Plans = new();

    sealed class Plan
    {
        public readonly List<Junction> Junctions = [];
        public readonly Dictionary<(long, long), Junction> ByPoint = [];
    }

    /// <summary>The crossings the roads make: every place three or more arms meet. Memoised
    /// per arena.</summary>
    public static IReadOnlyList<Junction> For(ArenaData arena) => PlanOf(arena).Junctions;

    /// <summary>The crossing at a point, if there is one.</summary>
    public static bool TryFind(ArenaData arena, float x, float z, out Junction? junction) =>
        PlanOf(arena).ByPoint.TryGetValue(Key(x, z), out junction);

    /// <summary>Whether a road is a main street: trunk, primary, secondary or tertiary.</summary>
    public static bool MainStreet(ArenaRoad road) =>
        road != null && (road.Kind.StartsWith("primary", StringComparison.Ordinal)
                      || road.Kind.StartsWith("secondary", StringComparison.Ordinal)
                      || road.Kind.StartsWith("tertiary", StringComparison.Ordinal)
                      || road.Kind.StartsWith("trunk", StringComparison.Ordinal));

    /// <summary>Whether the arena lies in San Francisco, where side streets stop.</summary>
    public static bool InSanFrancisco(ArenaData arena) =>
        arena != null && Math.Abs(arena.Origin.Latitude - 37.77) < 0.6 && Math.Abs(arena.Origin.Longitude + 122.43) < 0.8;

    /// <summary>The arm of a crossing that faces most towards a spot, or null where the spot is
    /// the crossing itself.</summary>
    public static JunctionArm? ArmTowards(Junction junction, float x, float z)
    {
        var dx = x - junction.At.X;
        var dz = z - junction.At.Z;
        var distance = (float)Math.Sqrt(dx * dx + dz * dz);
        if (distance < 0.001f) return null;

        JunctionArm? best = null;
        var bestDot = float.NegativeInfinity;
        foreach (var arm in junction.Arms)
        {
            var dot = (arm.X * dx + arm.Z * dz) / distance;
            if (dot > bestDot)
            {
                bestDot = dot;
                best = arm;
            }
        }
        return best;
    }

    /// <summary>The key of a point, quantised to a tenth of a metre.</summary>
    static (long, long) Key(float x, float z) => ((long)Math.Round(x * 10), (long)Math.Round(z * 10));

    static Plan PlanOf(ArenaData arena)
    {
        if (arena == null) throw new ArgumentNullException(nameof(arena));

        // Plans are held weakly against their arena, so a plan lives exactly as long as the arena
        // it was built from.
        if (Plans.TryGetValue(arena, out var existing)) return existing;

        return Plans.GetValue(arena, Build);
    }

    static Plan Build(ArenaData arena)
    {
        var result = new Plan();
        var byPoint = new Dictionary<(long, long), Junction>();
        foreach (var road in arena.Roads)
        {
            for (var i = 0; i < road.Points.Count; i++)
            {
                var point = road.Points[i];
                // Points are matched at a tenth of a metre, so two roads sharing a node join even
                // if their coordinates differ by float rounding.
                var key = Key(point.X, point.Z);
                if (!byPoint.TryGetValue(key, out var junction))
                    byPoint[key] = junction = new Junction { At = point };

                foreach (var direction in new[] { -1, 1 })
                {
                    var step = direction < 0 ? i - 1 : i;
                    // A point gets an arm only in a direction whose first segment is at the
                    // surface, so tunnels and bridges add no arms.
                    if (step < 0 || step >= road.Segments.Count || road.Segments[step] != RoadStructure.Surface) continue;

                    var at = i;
                    var previous = point;
                    // The arm's direction is taken to the first point at least eight metres out,
                    // or the road's end, so a short kink near the crossing does not skew it.
                    while (at + direction >= 0 && at + direction < road.Points.Count
                           && Flat(previous, point) < ArmReach)
                        previous = road.Points[at += direction];

                    var vx = previous.X - point.X;
                    var vz = previous.Z - point.Z;
                    var length = (float)Math.Sqrt(vx * vx + vz * vz);
                    // An arm shorter than half a metre has no usable direction and is dropped.
                    if (length < 0.5f) continue;

                    junction.Arms.Add(new JunctionArm
                    {
                        Road = road,
                        X = vx / length,
                        Z = vz / length,
                        Half = road.Width / 2,
                        Main = MainStreet(road),
                    });
                }
            }
        }

        // Only points where three or more arms meet are crossings.
        foreach (var pair in byPoint)
        {
            var junction = pair.Value;
            // Points with fewer than three arms are the ordinary middle or end of a road, not
            // crossings.
            if (junction.Arms.Count < 3) continue;

            // Arms are ordered by angle around the crossing, which fixes the index each arm's
            // give-way roll uses.
            junction.Arms.Sort((a, b) => Math.Atan2(a.Z, a.X).CompareTo(Math.Atan2(b.Z, b.X)));
            result.Junctions.Add(junction);
            result.ByPoint[pair.Key] = junction;
        }

        // Sorting by position makes the crossing order, and so the lamp groups and their offsets,
        // independent of dictionary order.
        result.Junctions.Sort(Compare);

        var sanFrancisco = InSanFrancisco(arena);

        foreach (var junction in result.Junctions) Edges(junction);
        foreach (var junction in result.Junctions) Rules(junction, sanFrancisco);

        // Lamps, after every arm has its rule, since which arms signal is the test for whether a
        // junction is signalled at all.
        Lamps(result.Junctions);
        return result;
    }

    /// <summary>Whether two arms are parts of one road through the crossing rather than two
    /// that meet there: the same road pointing back the way it came, the same named street, or
    /// two arms of the same class opposite one another.</summary>
    static bool SameStreet(JunctionArm one, JunctionArm two) =>
        one != two && (
            one.Road == two.Road && one.X * two.X + one.Z * two.Z < 0
            || !string.IsNullOrEmpty(one.Road.Name) && one.Road.Name == two.Road.Name
            || one.Main == two.Main && one.X * two.X + one.Z * two.Z < Through);

    /// <summary>How far along each arm the other roads reach, and where its stop line lies.</summary>
    static void Edges(Junction junction)
    {
        foreach (var arm in junction.Arms)
        {
            var reach = 0f;

            foreach (var other in junction.Arms)
            {
                if (SameStreet(arm, other)) continue;

                // Where the other road's edge crosses this arm's line; the shallower the angle,
                // the farther out.
                var cross = Math.Abs(arm.X * other.Z - arm.Z * other.X);
                // The sine of the angle is floored at a half, so a near-parallel road reaches at
                // most twice its half width along the arm rather than without bound.
                reach = Math.Max(reach, other.Half / Math.Max(0.5f, cross));
            }

            // An arm that only meets its own street has nothing crossing it and takes its own half
            // width as its edge.
            arm.Edge = reach > 0 ? reach : arm.Half;
            arm.StopLine = arm.Edge + StopBack;
        }
    }

    /// <summary>Each arm's instructions. Roundabout arms go and the roads entering them give way;
    /// where two main streets cross, or a side street crosses a main one, every arm is signalled;
    /// otherwise main streets go and side streets give way or stop, chosen per arm, and in San
    /// Francisco side streets stop.</summary>
    static void Rules(Junction junction, bool sanFrancisco)
    {
        var arms = junction.Arms;

        if (arms.Exists(arm => IsRoundabout(arm.Road)))
        {
            foreach (var arm in arms)
                arm.Rule = IsRoundabout(arm.Road) ? ArmRule.Go : ArmRule.Yield;

            return;
        }

        var mainStreets = arms.Count(arm => arm.Main);
        // One main street passing through counts once, so a main street crossed straight by a
        // residential or unclassified street is still signalled.
        if (MainStreets(arms) >= 2 || mainStreets > 0 && SideStreetCrosses(arms))
        {
            foreach (var arm in arms) arm.Rule = ArmRule.Signal;
            return;
        }

        for (var index = 0; index < arms.Count; index++)
        {
            var arm = arms[index];
            if (arm.Main) arm.Rule = ArmRule.Go;
            else if (sanFrancisco && mainStreets < 2) arm.Rule = ArmRule.Stop;
            else if (mainStreets > 0) arm.Rule = Hash(junction.At, index) < GiveWayShare ? ArmRule.Yield : ArmRule.Stop;
            else arm.Rule = ArmRule.Open;
        }
    }

    /// <summary>Whether a residential or unclassified side street passes straight through the
    /// crossing.</summary>
    static bool SideStreetCrosses(List<JunctionArm> arms)
    {
        var minor = arms.FindAll(arm => !arm.Main && (arm.Road.Kind == "residential" || arm.Road.Kind == "unclassified"));

        for (var index = 0; index < minor.Count; index++)
            for (var other = index + 1; other < minor.Count; other++)
                if (SameStreet(minor[index], minor[other])) return true;

        return false;
    }

    /// <summary>How many of the main streets meeting here are distinct, where two arms of one
    /// street passing through count once.</summary>
    static int MainStreets(List<JunctionArm> arms)
    {
        var streets = arms.FindAll(arm => arm.Main);

        var count = 0;
        var used = new bool[streets.Count];
        for (var index = 0; index < streets.Count; index++)
        {
            if (used[index]) continue;

            used[index] = true;
            count++;
            for (var other = index + 1; other < streets.Count; other++)
            {
                if (used[other] || !SameStreet(streets[index], streets[other])) continue;

                used[other] = true;
                // Each main arm is paired with at most one opposite arm, so a third arm of the
                // same street counts as another street.
                break;
            }
        }
        return count;
    }

    /// <summary>The lamps. Signalled crossings close together are read as one group: they share
    /// a cycle offset, arms running between them go, and every other arm follows the phase of
    /// the direction it faces relative to the group's widest main arm.</summary>
    static void Lamps(List<Junction> junctions)
    {
        var candidates = junctions.Where(junction => junction.Arms.Exists(arm => arm.Rule == ArmRule.Signal)).ToList();

        var group = new int[candidates.Count];
        int Root(int v)
        {
            while (group[v] != v) v = group[v] = group[group[v]];
            return v;
        }
        for (var i = 0; i < group.Length; i++) group[i] = i;
        for (var i = 0; i < candidates.Count; i++)
            for (var j = i + 1; j < candidates.Count; j++)
                if (Flat(candidates[i].At, candidates[j].At) < Together)
                    group[Root(j)] = Root(i);

        var groups = new Dictionary<int, List<Junction>>();
        for (var i = 0; i < candidates.Count; i++)
            (groups.TryGetValue(Root(i), out var g) ? g
                : groups[Root(i)] = [])
                .Add(candidates[i]);

        foreach (var list in groups.Values)
        {
            JunctionArm? widest = null;
            foreach (var junction in list)
                foreach (var arm in junction.Arms)
                    if (widest == null || arm.Main && !widest.Main || arm.Main == widest.Main && arm.Half > widest.Half + 0.01f)
                        widest = arm;

            var parities = new HashSet<int>();
            foreach (var junction in list)
                foreach (var arm in junction.Arms)
                    if (Inside(junction, arm, list)) arm.Rule = ArmRule.Go;
                    else
                    {
                        arm.Phase = Math.Abs(arm.X * widest!.X + arm.Z * widest.Z)
                                  < 0.7071f ? 1 : 0;
                        parities.Add(arm.Phase);
                    }

            // A group whose outer arms all fall in one phase has nothing to alternate, so it drops
            // its lamps and falls back to go for main arms and yield for the others.
            if (parities.Count < 2)
            {
                foreach (var junction in list)
                    foreach (var arm in junction.Arms)
                    {
                        arm.Phase = -1;
                        if (arm.Rule == ArmRule.Signal)
                            arm.Rule = arm.Main ? ArmRule.Go : ArmRule.Yield;
                    }
                continue;
            }

            // The offset is a stable roll over two slots, one whole cycle, keyed on the group's
            // first crossing in position order.
            var offset = (float)(Hash(list[0].At, 0) * 2 * Slot);
            foreach (var junction in list)
            {
                junction.Phases = 2;
                junction.Offset = offset;
            }
        }
    }

    /// <summary>Whether an arm runs towards another crossing of the same group.</summary>
    static bool Inside(Junction part, JunctionArm arm, List<Junction> parts)
    {
        foreach (var other in parts)
        {
            if (ReferenceEquals(other, part)) continue;

            var dx = other.At.X - part.At.X;
            var dz = other.At.Z - part.At.Z;
            var distance = (float)Math.Sqrt(dx * dx + dz * dz);
            // An arm counts as running to a neighbour only within about 26 degrees of its
            // direction and within the grouping distance.
            if (distance > 0.001f && distance < Together && (arm.X * dx + arm.Z * dz) / distance > 0.9f) return true;
        }
        return false;
    }

    static float Flat(Point3 a, Point3 b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    static int Compare(Junction a, Junction b)
    {
        if (a.At.X != b.At.X) return a.At.X.CompareTo(b.At.X);

        return a.At.Z.CompareTo(b.At.Z);
    }

    /// <summary>A stable roll in [0, 1) for a crossing's position and a salt: a bit-mixer hash
    /// of the rounded position.</summary>
    static double Hash(Point3 at, int salt)
    {
        var id = (long)Math.Round(at.X * 10) * -7046029254386353131L
            ^ (long)Math.Round(at.Z * 10) * -4417276706812531889L
            ^ (salt + 1) * 1609587929392839161L;
        var mixed = (id ^ (long)((ulong)id >> 33)) * -49064778989728563L;
        // The top 53 bits, scaled by two to the minus 53, give an even spread in [0, 1) that never
        // reaches 1.
        return ((ulong)(mixed ^ (long)((ulong)mixed >> 33)) >> 11) * 1.1102230246251565e-16;
    }

    /// <summary>Whether a road is a roundabout's carriageway.</summary>
    static bool IsRoundabout(ArenaRoad road) => road.Kind == "roundabout";
}
