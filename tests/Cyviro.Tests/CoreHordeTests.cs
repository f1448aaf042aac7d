/*
 * Drives a Horde on an 8-by-8 test grid of 60 m blocks and reads back the HordeEvent list that
 * each step fills. Then it checks how HordeTally scores those events. The one events list is
 * shared and is cleared before every step, so a returned list holds only that step's events. Tests
 * that need events from several steps copy them out with AddRange or ToList before the next step.
 * Crowd builds every horde from the same fixed arguments, a single (0, 0) point and Focus set to
 * 0, so the tests differ only in walker count, cap and hunting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

/// <summary>The zombie crowd of the Zombies mode and what its kills are worth.</summary>
public class CoreHordeTests
{
    /// <summary>
    /// One grid shared by every test: Crowd hands it to each Horde, and the sidewalk test reads its
    /// Nodes to measure a walker's offset from its street.
    /// </summary>
    static readonly RoadGraph Grid = TestArena.Grid(8, 60f);
    /// <summary>
    /// Reused by Step and by the direct horde.Step and Jolt calls. xUnit creates a new class
    /// instance for each test, so no test sees another test's events.
    /// </summary>
    readonly List<HordeEvent> events = new();

    /// <summary>
    /// A negative most means the cap is the starting count. The hunt test asks for growth with 10
    /// walkers and most 40.
    /// </summary>
    static Horde Crowd(int walkers, bool hunting, int most = -1) =>
        new(Grid, 11, null, 2f, walkers, most < 0 ? walkers : most, 4, hunting, new List<(float, float)> { (0f, 0f) }) { Focus = 0 };

    /// <summary>A car parked on (or driving through) the walker's spot.</summary>
    static HordeCar On(in Walker w, int id = 0, float speed = 0f, bool boosting = false, float shake = 0f) =>
        new(id, w.X, w.Z, w.Height, speed, 0f, 1f, 0f, shake, boosting: boosting);

    /// <summary>
    /// Array.FindIndex gives -1 when no living walker has that kind, and the tests use the result
    /// directly as an index.
    /// </summary>
    int First(Horde horde, WalkerKind kind) => Array.FindIndex(horde.Walkers, w => w.Alive && w.Kind == kind);

    /// <summary>
    /// Returns the shared events list itself, not a copy, so the next call to Step overwrites what
    /// it returned.
    /// </summary>
    List<HordeEvent> Step(Horde horde, float progress, params HordeCar[] cars)
    {
        // Cleared first so the list holds only this call's events.
        events.Clear();
        horde.Step(0.1f, progress, cars, events);
        return events;
    }

    [Fact]
    public void Crowd_HatchesAtTheHivesAndWandersTheSidewalks()
    {
        var horde = Crowd(40, hunting: false);
        // Four hives, each at least 35 m from the origin; the check compares squared distances, 35
        // × 35 = 1225, so no square root is needed.
        Assert.Equal(4, horde.Hives.Count);
        Assert.Equal(40, horde.Walkers.Count(w => w.Alive));
        Assert.All(horde.Hives, h => Assert.True(h.X * h.X + h.Z * h.Z >= 35f * 35f));
        // Gaits are recorded before stepping so the last assert can require that every walker's
        // gait grew by more than 0.5 over the 100 steps.
        float[] gait = horde.Walkers.Select(w => w.Gait).ToArray();
        for (int i = 0; i < 100; i++) Step(horde, 0f);
        // Each Step clears events, so this checks only the final step of the hundred.
        Assert.Empty(events);
        Assert.All(horde.Walkers, w =>
        {
            // It keeps to its road, heading for the middle of a pavement (3.5 m road, 2 m walk).
            Assert.True(w.Alive);
            // The aim 4.5 is the 3.5 m road plus half the 2 m walk (3.5 + 1), and Side may not
            // pass the walk's outer edge (3.5 + 2 = 5.5).
            Assert.Equal(4.5f, Math.Abs(w.AimSide), 3);
            Assert.True(Math.Abs(w.Side) <= 5.5f + 1e-3f);
            RoadNode a = Grid.Nodes[w.From], b = Grid.Nodes[w.To];
            // When both ends of the edge share X the street runs along Z, so the sideways offset
            // is taken in X; otherwise it is taken in Z. Its size must match |Side| to 2 decimals.
            Assert.Equal(Math.Abs(w.Side), Math.Abs(a.X == b.X ? w.X - a.X : w.Z - a.Z), 2);
        });
        Assert.True(horde.Walkers.Select((w, i) => w.Gait - gait[i]).All(moved => moved > 0.5f));
    }

    [Fact]
    public void Car_RunsWalkersDown_AndTheTallyScoresThem()
    {
        var horde = Crowd(20, hunting: false);
        var tally = new HordeTally(new[] { 3 });
        int i = First(horde, WalkerKind.Shambler);
        // At speed 1 on the walker's own spot the car does not hit it; only events for walker i
        // are kept, since other walkers may raise events of their own.
        var hit = Step(horde, 0f, On(horde.Walkers[i], 3, speed: 1f)).Where(e => e.Walker == i).ToList();
        Assert.Empty(hit);
        var car = horde.Walkers[i];
        // The same car 1 m back in X at speed 15 does hit it, and the event credits car id 3.
        hit = Step(horde, 0f, new HordeCar(3, car.X - 1f, car.Z, car.Height, 15f, 0f, 1f, 0f)).Where(e => e.Walker == i).ToList();
        Assert.Equal((HordeEventKind.Hit, 3), (hit.Single().Kind, hit.Single().Car));
        Assert.False(horde.Walkers[i].Alive);
        // The tally for participant 3 scores this Shambler kill at time 1.0 as 10 points.
        Assert.Equal(10, tally.Kill(hit[0].Car, hit[0].Of, 1.0).Points);
    }

    [Fact]
    public void Hunt_GrabbersLatchOn_AndAreShakenOrJoltedOff()
    {
        // Without hunting, a car on a grabber's spot gets no latch, so LatchedOn(0) stays 0.
        var scenery = Crowd(60, hunting: false);
        int g = First(scenery, WalkerKind.Grabber);
        Step(scenery, 0f, On(scenery.Walkers[g]));
        Assert.Equal(0, scenery.LatchedOn(0));

        var horde = Crowd(60, hunting: true);
        g = First(horde, WalkerKind.Grabber);
        var car = On(horde.Walkers[g]);
        // With hunting, the same setup raises a Latched event that names grabber g and car 0.
        Assert.Contains(Step(horde, 0f, car), e => e.Kind == HordeEventKind.Latched && e.Walker == g && e.Car == 0);
        int latched = horde.LatchedOn(0);
        // Other grabbers near the car may latch on too, so the count is only held between 1 and 6.
        Assert.InRange(latched, 1, 6);
        Assert.Equal(WalkerState.Latched, horde.Walkers[g].State);
        var slot = Horde.SlotOffset(horde.Walkers[g].Slot);
        // A latched walker rides at the car's height plus the height offset of its slot.
        Assert.Equal(car.Height + slot.height, horde.Walkers[g].Height, 3);
        events.Clear();
        // One Jolt throws off every walker latched to car 0: one ThrownOff each, g among them, and
        // none left latched.
        horde.Jolt(0, events);
        Assert.Equal(latched, events.Count(e => e.Kind == HordeEventKind.ThrownOff));
        Assert.Contains(events, e => e.Walker == g);
        Assert.Equal(0, horde.LatchedOn(0));
        // A kill marked thrown scores exactly the HordeTally.Thrown constant.
        Assert.Equal(HordeTally.Thrown, new HordeTally(new[] { 0 }).Kill(0, WalkerKind.Grabber, 0, thrown: true).Points);

        g = First(horde, WalkerKind.Grabber);
        car = On(horde.Walkers[g], id: 1);
        Step(horde, 0f, car);
        Assert.True(horde.LatchedOn(1) >= 1);
        var thrown = new List<HordeEvent>();
        // Shaking replaces the jolt here: up to 10 steps at speed 0 with shake 2, ending early
        // once g is no longer alive.
        for (int t = 0; t < 10 && horde.Walkers[g].Alive; t++)
            thrown.AddRange(Step(horde, 0f, new HordeCar(1, car.X, car.Z, car.Height, 0f, 0f, 1f, 0f, shake: 2f)));
        Assert.Contains(thrown, e => e.Kind == HordeEventKind.ThrownOff && e.Walker == g);
    }

    [Fact]
    public void Hunt_GrowsTheCrowd_AndTheBehemothTakesThreeBoostedHits()
    {
        // The horde starts at 10 walkers with a cap of 40, and no boss yet (-1).
        var horde = Crowd(10, hunting: true, most: 40);
        Assert.Equal(-1, horde.Boss);
        // Progress 0.34 brings out a Behemoth, and Boss then holds its index.
        Assert.Contains(Step(horde, 0.34f), e => e.Kind == HordeEventKind.Emerged && e.Of == WalkerKind.Behemoth);
        int boss = horde.Boss;
        Assert.Equal(WalkerKind.Behemoth, horde.Walkers[boss].Kind);
        // Thirty steps at progress 1 fill the crowd to exactly the cap of 40 living walkers.
        for (int i = 0; i < 30; i++) Step(horde, 1f);
        Assert.Equal(40, horde.Walkers.Count(w => w.Alive));

        var seen = new List<HordeEventKind>();
        // Four passes of 1.1 with a speed-10 car on the boss: unboosted it only bumps it, two
        // boosted passes wound it and the third kills it. Stomped events are dropped so that only
        // this sequence is compared.
        foreach (bool boost in new[] { false, true, true, true })
        {
            events.Clear();
            horde.Step(1.1f, 0.5f, new[] { On(horde.Walkers[boss], speed: 10f, boosting: boost) }, events);
            seen.AddRange(events.Where(e => e.Walker == boss && e.Kind != HordeEventKind.Stomped).Select(e => e.Kind));
        }
        Assert.Equal(new[] { HordeEventKind.Bumped, HordeEventKind.Wounded, HordeEventKind.Wounded, HordeEventKind.Hit }, seen);
        // Once the boss is killed, Boss returns to -1.
        Assert.Equal(-1, horde.Boss);
    }

    [Fact]
    public void Hunt_BomberLightsItsFuseAndBlows()
    {
        var horde = Crowd(200, hunting: true);
        int b = First(horde, WalkerKind.Bomber);
        var w = horde.Walkers[b];
        // A car at rest 3 m off in X is near enough to light the fuse.
        var car = new HordeCar(2, w.X + 3f, w.Z, w.Height, 0f, 0f, 0f, 1f);
        Assert.Contains(Step(horde, 0f, car), e => e.Kind == HordeEventKind.Lit && e.Walker == b && e.Car == 2);
        var blast = new List<HordeEvent>();
        // Single fails on zero or on two Blasted events, so the bomber must blow exactly once
        // within the 10 steps.
        for (int i = 0; i < 10; i++) blast.AddRange(Step(horde, 0f, car));
        var blew = blast.Single(e => e.Kind == HordeEventKind.Blasted && e.Walker == b);
        // The blast names no car (-1), and the bomber dies.
        Assert.Equal((b, -1), (blew.Walker, blew.Car));
        Assert.False(horde.Walkers[b].Alive);
    }

    [Fact]
    public void Tally_ChainsMultiplyWithinTheWindow_AndTravelsToPeers()
    {
        var tally = new HordeTally(new[] { 0, 1 });
        HordeKill kill = default;
        // Six Runner kills 3.0 apart keep one chain: at the sixth the chain is 6, the multiplier 2
        // and that kill scores 60.
        for (int i = 0; i < 6; i++) kill = tally.Kill(0, WalkerKind.Runner, i * 3.0);
        Assert.Equal((6, 2, 60), (kill.Chain, kill.Multiplier, kill.Points));
        // The last kill came at 15; one at 18.01 is just over 3.0 later, so the chain restarts at
        // 1.
        Assert.Equal(1, tally.Kill(0, WalkerKind.Shambler, 15 + 3.01).Chain);
        // By time 30 the chain has lapsed to 0.
        Assert.Equal(0, tally.ChainOf(0, 30));
        // A wound scores HordeTally.Wounded but does not count as a kill.
        Assert.Equal(HordeTally.Wounded, tally.Wound(1, 0).Points);
        Assert.Equal(0, tally.KillsOf(1));
        tally.Break(1);
        // After Break, participant 1's next kill starts a chain of 1.
        Assert.Equal(1, tally.Kill(1, WalkerKind.Behemoth, 0.5).Chain);
        // Car 9 is not in the tally, so its kill scores nothing.
        Assert.Equal(0, tally.Kill(9, WalkerKind.Brute, 0).Points);
        // A chain of 40 gives multiplier 5.
        Assert.Equal(5, HordeTally.MultiplierFor(40));

        var peer = new HordeTally(new[] { 0, 1 });
        peer.Kill(1, WalkerKind.Shambler, 0);
        // The peer had already scored 10 for participant 1; Restore with keep 1 takes the captured
        // totals for the others but leaves that 10 in place.
        Assert.True(peer.Restore(tally.Capture(), keep: 1));
        Assert.Equal((tally.PointsOf(0), 10), (peer.PointsOf(0), peer.PointsOf(1)));
        // A bare four-element array is refused and Restore returns false.
        Assert.False(peer.Restore(new double[4]));
    }
}
