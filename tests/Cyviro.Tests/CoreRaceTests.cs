/*
 * Checks the race rules on a 12-by-12 grid of 60 m blocks. RaceRoute builds, saves, loads and
 * validates routes; RaceTally checks checkpoint order, laps and places; DriftScore banks drift
 * chains; DragTiming judges launches and shifts. WreckTally tracks damage, credit and respawn, and
 * IslandMelt shrinks a ring over time. Where a type has Capture and Restore, the test copies a
 * live object's captured state into a fresh one and expects equal readings. RaceTally's Restore
 * must also return false for a bare array.
 */
using System.Linq;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Races (route, tally, drift, drag), the wreck tally and the island's melt.</summary>
public class CoreRaceTests
{
    static readonly RoadGraph Grid = TestArena.Grid(12, 60f);

    [Fact]
    public void RaceRoute_SprintFollowsStreets_SavesAndLoads()
    {
        // Starting at node 3 and aiming at 900, the length must land between 600 and 1400.
        // Checkpoints hold positions in Nodes, not node ids, so the last one is Nodes.Length - 1.
        var route = RaceRoute.Sprint(Grid, 3, 900f, 200f);
        Assert.NotNull(route);
        Assert.InRange(route.Length, 600f, 1400f);
        Assert.Equal(route.Nodes.Length - 1, route.Checkpoints[^1]);
        Assert.Null(RaceRoute.Problem(route, GameMode.Sprint));
        // Save gives text that Load rebuilds into the same nodes and checkpoints.
        var again = RaceRoute.Load(Grid, route.Save(), 200f);
        Assert.Equal(route.Nodes, again.Nodes);
        Assert.Equal(route.Checkpoints, again.Checkpoints);
        // PointAt(0) is the first node's position, with a direction of unit length.
        var (x, z, _, dirX, dirZ) = route.PointAt(0f);
        Assert.Equal((Grid.Nodes[route.Nodes[0]].X, Grid.Nodes[route.Nodes[0]].Z), (x, z));
        Assert.Equal(1f, dirX * dirX + dirZ * dirZ, 3);
        // Nodes not joined by a street, or text that is no route, load as nothing.
        Assert.Null(RaceRoute.Load(Grid, "0,2", 200f));
        Assert.Null(RaceRoute.Load(Grid, "0,,1", 200f));
        Assert.Null(RaceRoute.Given(Grid, new[] { 0, 1, 2 }, new[] { 1 }, false));
    }

    [Fact]
    public void RaceRoute_ProblemsByMode()
    {
        // Five 60 m blocks make 300, which is enough for Drag but too short for Sprint.
        var shortRoute = RaceRoute.Given(Grid, new[] { 0, 1, 2, 3, 4, 5 }, new[] { 2, 5 }, false);
        Assert.Null(RaceRoute.Problem(shortRoute, GameMode.Drag));
        Assert.NotNull(RaceRoute.Problem(shortRoute, GameMode.Sprint));
        // A missing route is always a problem for Sprint.
        Assert.NotNull(RaceRoute.Problem(null, GameMode.Sprint));
        var circuit = RaceRoute.Circuit(Grid, 5, 1000f, 200f);
        Assert.True(circuit.Loop);
        // A circuit closes on the node it started from.
        Assert.Equal(circuit.Nodes[0], circuit.Nodes[^1]);
        // A one-way street has no road back to the start, so no loop closes on it.
        var oneWay = new RoadGraph(Enumerable.Range(0, 30).Select(i => new RoadNode(i * 50f, 0f)),
            Enumerable.Range(0, 29).Select(i => new RoadEdge(i, i + 1, 50f)));
        Assert.Null(RaceRoute.Circuit(oneWay, 5, 900f, 200f, 0));
    }

    [Fact]
    public void RaceTally_CheckpointsInOrder_LapsAndPlaces()
    {
        // Nodes 0, 1, 13, 12, 0 go round one block. Checkpoints sit at positions 2 and 4, so Pass
        // takes checkpoint indexes 0 and 1, in that order.
        var lap = RaceRoute.Given(Grid, new[] { 0, 1, 13, 12, 0 }, new[] { 2, 4 }, true);
        var tally = new RaceTally(lap, new[] { 5, 6 }, laps: 2);
        // Checkpoint 1 before checkpoint 0 is out of order and does not count.
        Assert.False(tally.Pass(5, 1, 1));
        Assert.True(tally.Pass(5, 0, 10));
        Assert.True(tally.Pass(5, 1, 20));
        Assert.Equal(2, tally.LapOf(5));
        tally.Measure(6, 100f);
        tally.Measure(5, 10f);
        Assert.Equal(new[] { 5, 6 }, tally.Order());
        // The second lap runs from 20 to 35, so 15 is the best lap and 35 the finish time.
        Assert.True(tally.Pass(5, 0, 28));
        Assert.True(tally.Pass(5, 1, 35));
        Assert.True(tally.Finished(5));
        Assert.Equal((35.0, 15.0), (tally.FinishTime(5), tally.BestLap(5)));
        var copy = new RaceTally(lap, new[] { 5, 6 }, laps: 2);
        // A copy restored from the capture places car 5 first.
        Assert.True(copy.Restore(tally.Capture()));
        Assert.Equal(1, copy.PlaceOf(5));
        Assert.False(copy.Restore(new double[3]));
        // Two laps on a route that does not loop is out of range.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => new RaceTally(RaceRoute.Given(Grid, new[] { 0, 1 }, new[] { 1 }, false), new[] { 1 }, 2));
    }

    [Fact]
    public void Drift_ChainBanksWithItsMultiplier_AndSpills()
    {
        var drift = new DriftScore();
        Assert.Equal(0.0, DriftScore.Rate(5, 30));
        // 5 s at 200 a second gives 1000, and the multiplier has reached 3.
        for (int i = 0; i < 25; i++) drift.Tick(0.2, 30, 20);   // 5 s at 200 points a second
        Assert.Equal(3, drift.Multiplier);
        // After 1.0 with 0 in place of 30 nothing is banked yet; the next 0.2 banks 1000 × 3 =
        // 3000.
        Assert.Equal(0.0, drift.Tick(1.0, 0, 20));
        Assert.Equal(3000.0, drift.Tick(0.2, 0, 20), 6);
        Assert.Equal(3000.0, drift.Total, 6);
        drift.Tick(1, 30, 20);
        // A new chain of 200 is spilled by Lose, which returns it and leaves Total at 3000.
        Assert.Equal(200.0, drift.Lose(), 6);
        Assert.Equal(3000.0, drift.Total, 6);
        // 1300 against 100 earns medal 3, while 1 earns none.
        Assert.Equal(3, DriftScore.Medal(13 * 100, 100));
        Assert.Equal(0, DriftScore.Medal(1, 100));
    }

    [Fact]
    public void Drag_LaunchAndShiftJudged()
    {
        // A negative time is a jump start, 0 is perfect, 0.25 good and 0.5 late.
        Assert.Equal(DragTiming.Launch.Jump, DragTiming.JudgeLaunch(-0.01));
        Assert.Equal(DragTiming.Launch.Perfect, DragTiming.JudgeLaunch(0));
        Assert.Equal(DragTiming.Launch.Good, DragTiming.JudgeLaunch(0.25));
        Assert.Equal(DragTiming.Launch.Late, DragTiming.JudgeLaunch(0.5));
        Assert.Equal(DragTiming.Shift.Perfect, DragTiming.JudgeShift(0.9));
        Assert.Equal(DragTiming.Shift.Late, DragTiming.JudgeShift(0.99));
        // A perfect launch pushes 3 and an early shift pushes nothing.
        Assert.Equal(3f, DragTiming.Push(DragTiming.Launch.Perfect));
        Assert.Equal(0f, DragTiming.Push(DragTiming.Shift.Early));
    }

    [Fact]
    public void Wreck_DamageCreditRespawnAndProtection()
    {
        var wreck = new WreckTally(new[] { 0, 1, 2 });
        // Car 0 hits car 1 for 60 at time 1: no wreck and car 0 credited, which leaves car 1 at
        // 40.
        var hit = wreck.Hit(0, 1, 60, 1);
        Assert.Equal((0, false), (hit.Scorer, hit.Wrecked));
        // A mine within the credit time wrecks for the last car to touch it, with the final blow.
        var mine = wreck.Hurt(1, 80, 3);
        Assert.True(mine.Wrecked);
        Assert.Equal(0, mine.Scorer);
        Assert.Equal(40, mine.Taken);
        Assert.Equal((1, 2), (wreck.WrecksBy(0), wreck.Running));
        // Car 1 is already wrecked, so a further hit credits no one.
        Assert.Equal(-1, wreck.Hit(0, 1, 10, 4).Scorer);
        Assert.Empty(wreck.Due(7));
        // Car 1 was wrecked at 3 and comes due at 8, not at 7.
        Assert.Equal(new[] { 1 }, wreck.Due(8));
        wreck.Respawned(1, 8);
        Assert.True(wreck.IsProtected(1, 9));
        // Car 1 respawned at 8 and is protected at 9, so car 2's hit neither wrecks it nor lowers
        // its health of 100.
        Assert.False(wreck.Hit(2, 1, 10, 9).Wrecked);
        Assert.Equal(100, wreck.HealthOf(1));
        // Car 2 has no recent hitter, so its damage credits no one.
        Assert.Equal(-1, wreck.Hurt(2, 10, 20).Scorer);
        var copy = new WreckTally(new[] { 0, 1, 2 });
        copy.Restore(wreck.Capture());
        Assert.Equal((wreck.HealthOf(2), wreck.DealtBy(0)), (copy.HealthOf(2), copy.DealtBy(0)));
        var last = new WreckTally(new[] { 0, 1 }, lastCar: true);
        // In last-car mode a wreck is final, and no respawn ever comes due.
        Assert.True(last.Hurt(1, 200, 0).Wrecked);
        Assert.Empty(last.Due(99));
    }

    [Fact]
    public void IslandMelt_RingsCloseOnTime()
    {
        var melt = new IslandMelt(40, 120);
        // A radius of 40 over 120 melts in 7 pulses and stays at the full 40 until the first melt.
        Assert.Equal(7, melt.Pulses);
        Assert.Equal(40, melt.RadiusAt(17));
        // One wave after the first melt the radius is 31.2, a step of 8.8 from 40.
        Assert.Equal(31.2, melt.RadiusAt(melt.MeltAt(0) + IslandMelt.Wave), 6);
        Assert.Equal(0, melt.RadiusAt(melt.Gone));
        // The island is gone by 95% of the 120, that is by 114.
        Assert.True(melt.Gone <= 120 * 0.95 + 1e-9);
        // Two before the second melt, the warning shows the ring going from RadiusAfter(1) to
        // RadiusAfter(2), halfway along.
        var (to, from, t) = melt.WarningAt(melt.MeltAt(1) - 2);
        Assert.Equal((melt.RadiusAfter(2), melt.RadiusAfter(1), 0.5), (to, from, t));
        // At 1, before any warning, all three values are 0.
        Assert.Equal((0.0, 0.0, 0.0), melt.WarningAt(1));
        // A zero radius is refused.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => new IslandMelt(0, 120));
    }
}
