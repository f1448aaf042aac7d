/*
 * Plans the junctions of the shared town and checks the rules on their arms, then samples the
 * signal cycle of the crossing at the origin.
 */
using System.Linq;
using Cyviro.World;
using Xunit;

namespace Cyviro.Tests;

public class WorldJunctionTests
{
    [Fact]
    public void PlansJunctionsAndTheirSignals()
    {
        var arena = WorldTown.Meshed.Value.Arena;
        // The three junctions are the crossing at the centre and the two T-junctions where Quiet
        // Lane and Old Lane meet Cross Street. The signals node on Cross Street does not count as
        // one.
        Assert.Equal(3, JunctionPlan.For(arena).Count);
        // Main and Cross Street are main streets crossing: every arm is signalled.
        Assert.True(JunctionPlan.TryFind(arena, 0, 0, out var crossing));
        Assert.All(crossing.Arms, arm => Assert.Equal(ArmRule.Signal, arm.Rule));
        Assert.Equal("Main Street", JunctionPlan.ArmTowards(crossing, 100, 1).Road.Name);
        // A point at the junction itself points along no arm.
        Assert.Null(JunctionPlan.ArmTowards(crossing, 0, 0));
        // At the side street's T the main street goes on.
        Assert.True(JunctionPlan.TryFind(arena, 0, 100, out var tee));
        Assert.Equal(ArmRule.Go, JunctionPlan.ArmTowards(tee, 0, 150).Rule);

        Assert.True(crossing.Signalled);
        // Samples arm 0 at times 0 to 199, which must include red and amber.
        var open = Enumerable.Range(0, 200).Select(s => crossing.Light(0, s)).ToList();
        Assert.Contains(SignalLight.Red, open);
        Assert.Contains(SignalLight.Amber, open);
        // Waiting from the first red time must take at least half a second and no more than one
        // full cycle.
        double wait = Enumerable.Range(0, 200).Where(s => crossing.Light(0, s) == SignalLight.Red).Select(s => crossing.UntilGreen(0, s)).First();
        Assert.InRange(wait, 0.5, crossing.Cycle);
        // At the first green time, no wait is left.
        Assert.Equal(0, crossing.UntilGreen(0, open.IndexOf(SignalLight.Green)));
    }
}
