/*
 * Exercises MatchSession by building sessions of bot participants and calling them in round order:
 * BeginRound, TryAcquire, Tick to move time on, then ReportHit, TrySteal or TryCapture. The tests
 * read Phase, History and scores after each step. In VehicleCollisionData the first id is the car
 * that hits, the second is the car that is hit, and the third value decides whether the hit is
 * hard enough. Other tests check EffectSet stacking, power-up activation with reach,
 * PickupDirector placement on a test grid and RoadGraph routing. The arguments are picked so that
 * one rule settles each assert.
 */
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

/// <summary>The flag match session, its rules, effects and power-ups, and where pickups go.</summary>
public class CoreMatchTests
{
    /// <summary>
    /// Ids run 0 to cars - 1; with teams, even ids are team 0 and odd ids team 1; otherwise each
    /// car is its own team.
    /// </summary>
    static MatchSession Session(MatchRules rules, int cars = 2, bool teams = false) =>
        new(rules, Enumerable.Range(0, cars).Select(i => new Participant(i, teams ? i % 2 : i, ControllerType.Bot)));

    /// <summary>
    /// Builds an effect that scales one stat by a factor: by default TopSpeed by 1, with seconds
    /// set to 10.
    /// </summary>
    static EffectDefinition Effect(string id, EffectTags tags = EffectTags.None, StackMode mode = StackMode.Refresh,
                                   double seconds = 10, int charges = 0, Stat stat = Stat.TopSpeed, double by = 1) =>
        new(id, seconds, mode, null, charges, tags, new Dictionary<Stat, double> { [stat] = by });

    [Fact]
    public void FlagMatch_PickupStealCaptureAndTheRobbedVictim()
    {
        // Score limit 1 means one capture ends the match. Steal speed 6 puts a hit of 3 below the
        // line and a hit of 10 above it, and a new carrier is immune for 1.5.
        var s = Session(new MatchRules(scoreLimit: 1, stealSpeed: 6, stealImmunity: 1.5));
        Assert.True(s.BeginRound());
        Assert.True(s.TryAcquire(0));
        // At time 0, right after the pickup, the 1.5 immunity turns even the speed-10 hit into
        // Immune.
        Assert.Equal(HitResult.Immune, s.ReportHit(new VehicleCollisionData(1, 0, 10)).Result);
        // Two units after the pickup, the immunity has run out.
        s.Tick(2);
        Assert.Equal(HitResult.TooSoft, s.ReportHit(new VehicleCollisionData(1, 0, 3)).Result);
        Assert.True(s.TrySteal(new VehicleCollisionData(1, 0, 10)));
        // The robbed car is the event's other participant, where MatchFeats.Robbed and Standings read it.
        var stolen = s.History.Single(e => e.Kind == MatchEventKind.FlagStolen);
        Assert.Equal((1, 0), (stolen.ParticipantId, stolen.OtherParticipantId));
        // Car 1 now carries the flag, so car 0 cannot acquire it.
        Assert.False(s.TryAcquire(0));
        s.Tick(1);
        Assert.True(s.TryCapture(1));
        Assert.Equal(MatchPhase.MatchEnded, s.Phase);
        Assert.Equal(1, s.ScoreFor(1));
        // Held times come from History: car 0 held the flag for 2 (pickup to steal) and car 1 for
        // 1 (steal to capture).
        var held = Standings.Held(s.History);
        Assert.Equal(2.0, held[0], 6);
        Assert.Equal(1.0, held[1], 6);
    }

    [Fact]
    public void FlagMatch_DroppedStealPickedUpCapturesAtOnce()
    {
        // Three cars: car 1 steals from car 0 and drops the flag, and car 2 picks it up and
        // captures with no Tick in between.
        var s = Session(new MatchRules(deliveryCarry: 50), cars: 3);
        s.BeginRound();
        s.TryAcquire(0);
        s.Tick(2);
        Assert.True(s.TrySteal(new VehicleCollisionData(1, 0, 10)));
        Assert.True(s.DropFlag(1));
        Assert.True(s.TryAcquire(2));
        Assert.True(s.TryCapture(2));
    }

    [Fact]
    public void TimeUp_TieGoesToSuddenDeath_OneBehindCarrierGetsLiveFlag()
    {
        // No one scores before the 10 run out, so the 0-0 tie goes to sudden death, where the
        // first point ends the match.
        var tied = Session(new MatchRules(duration: 10));
        tied.Tick(10);
        Assert.Equal(MatchPhase.SuddenDeath, tied.Phase);
        Assert.True(tied.AddPoints(1, 1));
        Assert.Equal(MatchPhase.MatchEnded, tied.Phase);

        // Car 1 leads 1-0 and car 0, one behind, holds the flag at time up. Play goes on with a
        // live flag through the 5 of overtime and then ends.
        var live = Session(new MatchRules(duration: 10, liveFlagOvertime: 5));
        live.AddPoints(1, 1);
        live.BeginRound();
        live.TryAcquire(0);
        live.Tick(10);
        Assert.True(live.LiveFlag);
        Assert.Equal(MatchPhase.Playing, live.Phase);
        live.Tick(5);
        Assert.Equal(MatchPhase.MatchEnded, live.Phase);
    }

    [Fact]
    public void Teams_TeammatesCannotSteal_AndShieldBlocksOnce()
    {
        // Ids 0 and 2 are team 0 and id 1 is team 1; after Tick(1) the 0.5 immunity is over.
        var s = Session(new MatchRules(GameMode.Teams, stealImmunity: 0.5), 3, teams: true);
        s.BeginRound();
        s.TryAcquire(0);
        s.Tick(1);
        // Car 2 is the carrier's teammate, so its hit is Ignored.
        Assert.Equal(HitResult.Ignored, s.ReportHit(new VehicleCollisionData(2, 0, 20)).Result);
        s.ApplyEffect(0, Effect("Shield", EffectTags.BlocksSteal, charges: 1));
        // The shield's single charge blocks car 1's first hit; after a further tick the next hit
        // steals.
        Assert.Equal(HitResult.Blocked, s.ReportHit(new VehicleCollisionData(1, 0, 20)).Result);
        s.Tick(1);
        Assert.Equal(HitResult.Stolen, s.ReportHit(new VehicleCollisionData(1, 0, 20)).Result);
        // Car 1 now carries the flag and hits car 2, who has none, so the result is NoFlag.
        Assert.Equal(HitResult.NoFlag, s.ReportHit(new VehicleCollisionData(1, 2, 20)).Result);
    }

    [Fact]
    public void Mirror_TakesTheHostsStateAndDecidesNothing()
    {
        var host = Session(new MatchRules());
        host.BeginRound();
        host.TryAcquire(1);
        host.Tick(3);
        var mirror = Session(new MatchRules());
        mirror.BecomeMirror();
        // The host has car 1 carrying the flag at Elapsed 3, and Capture then Restore copies that
        // state into the mirror.
        mirror.Restore(host.Capture());
        Assert.Equal((FlagPhase.Carried, (int?)1, 3.0), (mirror.Flag, mirror.CarrierId, mirror.Elapsed));
        // A mirror refuses TryCapture and BeginRound and only takes the host's state.
        Assert.False(mirror.TryCapture(1));
        Assert.False(mirror.BeginRound());
    }

    [Fact]
    public void ModeRules_RacesRunSprintToDrag()
    {
        foreach (var mode in new[] { GameMode.Sprint, GameMode.Circuit, GameMode.Drift, GameMode.Drag })
            Assert.True(MatchRules.IsRace(mode), mode.ToString());
        Assert.False(MatchRules.IsRace(GameMode.LastCarRunning));
        Assert.False(MatchRules.IsRace(GameMode.Zombies));
        // Drag is a race: no flag, no sudden death, and not online (Sprint is the one race that is).
        var drag = Session(new MatchRules(GameMode.Drag, duration: 5));
        Assert.False(drag.BeginRound());
        drag.Tick(5);
        Assert.Equal(MatchPhase.MatchEnded, drag.Phase);
        Assert.False(MatchRules.PlaysOnline(GameMode.Drag));
        Assert.True(MatchRules.PlaysOnline(GameMode.Sprint));
        Assert.False(MatchRules.PlaysOnline(GameMode.Hitball));
        Assert.True(new MatchRules(GameMode.ThrowdownCity).Wrecks);
        Assert.True(new MatchRules(GameMode.Hitball).TeamPlay);
        // A NaN duration is refused when the rules are built.
        Assert.Throws<System.ArgumentOutOfRangeException>(() => new MatchRules(duration: double.NaN));
    }

    [Fact]
    public void Effects_StackByMode_AndMultipliersCombine()
    {
        var set = new EffectSet();
        var boost = Effect("Boost", mode: StackMode.Add, by: 1.5);
        set.Apply(boost, 0);
        set.Apply(boost, 1);
        // Add stacks the gains: two boosts of 1.5 give 1 + 0.5 + 0.5 = 2.0.
        Assert.Equal(2.0, set.Multiplier(Stat.TopSpeed), 6);
        var slow = Effect("Slow", mode: StackMode.Ignore, by: 0.5);
        Assert.True(set.Apply(slow, 0));
        // Ignore keeps the first Slow, so the second Apply returns false.
        Assert.False(set.Apply(slow, 1));
        // Stats multiply: 2.0 × 0.5 = 1.0.
        Assert.Equal(1.0, set.Multiplier(Stat.TopSpeed), 6);
        set.Expire(10);
        // At 10 the effects applied at 0 end, the first boost and the slow, which leaves the boost
        // from time 1 at 1.5.
        Assert.Equal(1.5, set.Multiplier(Stat.TopSpeed), 6);
        set.Expire(11);
        Assert.Empty(set.Active);
        Assert.Throws<System.ArgumentOutOfRangeException>(() => Effect("Bad", by: -1));
    }

    [Fact]
    public void PowerUps_CollectActivateAndReach()
    {
        // Two power-up slots and three cars, each car collecting one power-up.
        var s = Session(new MatchRules(powerUpSlots: 2), 3);
        var shieldUp = new PowerUpDefinition("Shield", new[] { Effect("Shielded", EffectTags.BlocksSteal) });
        var cut = new PowerUpDefinition("Disrupter", reachEffects: new[] { Effect("Cut", EffectTags.PoweredDown) }, reach: 30);
        var mirror = new PowerUpDefinition("Mirror", new[] { Effect("Mirrored", EffectTags.Reflects, charges: 1) });
        Assert.True(s.TryCollect(0, cut));
        Assert.True(s.TryCollect(1, shieldUp));
        Assert.True(s.TryCollect(2, mirror));
        // Activating the Mirror returns its definition and gives car 2 a Reflects effect with one
        // charge.
        Assert.Same(mirror, s.TryActivate(2));
        // Car 1 is in reach and is powered down; car 2's reflect turns it away, and History logs
        // PowerUpReflected for car 2.
        Assert.Same(cut, s.TryActivate(0, inReach: new[] { 1, 2 }));
        Assert.True(s.Has(1, EffectTags.PoweredDown));
        Assert.False(s.Has(2, EffectTags.PoweredDown));
        Assert.Contains(s.History, e => e.Kind == MatchEventKind.PowerUpReflected && e.ParticipantId == 2);
        // The Shield clears the power-down on its user before its own effect takes hold.
        Assert.Same(shieldUp, s.TryActivate(1));
        Assert.False(s.Has(1, EffectTags.PoweredDown));
        Assert.True(s.Has(1, EffectTags.BlocksSteal));
        // Car 1's only power-up is spent, so a second activation returns null.
        Assert.Null(s.TryActivate(1));
        // A reach effect with no reach given throws ArgumentException.
        Assert.Throws<System.ArgumentException>(() => new PowerUpDefinition("Lone", reachEffects: new[] { Effect("X") }));
    }

    [Fact]
    public void Pickups_PlacedInTheFocusWindow_SpacedAndRespawned()
    {
        var graph = TestArena.Grid(6, 45f);
        // Every node is a candidate spot; the rules ask for 3 pickups at least 60 apart, 30 to 200
        // from the focus, with an 8 respawn delay.
        var director = new PickupDirector(graph, Enumerable.Range(0, graph.Nodes.Count),
            new[] { new PowerUpDefinition("Boost", refillsBoost: true) },
            new PickupRules(count: 3, respawnDelay: 8, minSpacing: 60, minFocusDistance: 30, maxFocusDistance: 200), 7);
        director.Tick(0, 0, null);
        var distances = graph.Distances(0);
        var placed = director.Pickups.Where(p => p.Available).ToList();
        Assert.Equal(3, placed.Count);
        foreach (var p in placed)
            Assert.InRange(distances[p.Node], 30f, 200f);
        Assert.Equal(3, placed.Select(p => p.Node).Distinct().Count());
        Assert.NotNull(director.Collect(0, 1));
        // The same Collect succeeds once and then finds nothing and returns null.
        Assert.Null(director.Collect(0, 1));
        // Collected at 0 with an 8 delay: at 8 the pickup is telegraphing but not yet available,
        // and by 9 it is back.
        director.Tick(8, 0, null);
        Assert.False(director.Pickups[0].Available);
        Assert.True(director.Pickups[0].Telegraphing);
        director.Tick(9, 0, null);
        Assert.True(director.Pickups[0].Available);
    }

    [Fact]
    public void RoadGraph_RoutesDistancesAndNearestNode()
    {
        var graph = TestArena.Grid(5, 45f);
        int[] route = graph.FindRoute(0, 24, out float distance);
        // On a 5 × 5 grid, corner 0 to corner 24 is 4 + 4 = 8 blocks of 45, so 360, passing
        // through 9 nodes.
        Assert.Equal(8 * 45f, distance, 3);
        Assert.Equal((0, 24, 9), (route[0], route[^1], route.Length));
        Assert.True(graph.IsStronglyConnected());
        // Node 4 ends the first row, 4 blocks along.
        Assert.Equal(4 * 45f, graph.Distances(0)[4], 3);
        var index = new NodeIndex(graph);
        // Node 12 is the middle of the 5 × 5 grid, and the point (3, -4) lies closest to it.
        Assert.Equal(12, index.Nearest(3f, 0f, -4f));
        // A single edge from 0 to 1 gives no way back, so the graph is not strongly connected. The
        // reverse route is empty, with infinite distance.
        var oneWay = new RoadGraph(new[] { new RoadNode(0, 0), new RoadNode(10, 0) }, new[] { new RoadEdge(0, 1, 10) });
        Assert.False(oneWay.IsStronglyConnected());
        Assert.Empty(oneWay.FindRoute(1, 0, out float none));
        Assert.True(float.IsPositiveInfinity(none));
    }
}
