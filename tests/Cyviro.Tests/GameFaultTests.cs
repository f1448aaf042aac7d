using Cyviro.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Faults seen in play, each through a match the start (player/) runs in a copy of the game.</summary>
[Collection("Game")]
public class GameFaultTests
{
    static readonly string Data = Path.Combine(Path.GetTempPath(), "cyviro-game-match");
    const string Fixture = "Foundation fixture";

    // Throwdown on Neon Island: a car that falls once no road is left inside the edge (the middle is a park) cannot come
    // back, so it is out.
    [Fact]
    public void AFallWithNoRoadLeftOnTheCityIslandKnocksTheCarOut() => GameCopy.Run(typeof(GameFaultTests), nameof(CityFall), Data);

    static void CityFall(string data)
    {
        VehicleActor pushed = null;
        GameCopy.Play(data, 90, arena =>
        {
            // Once the ring is inside the crown circle (26 m), a car that has not come back yet goes over the side.
            if (pushed == null && arena.Session.InPlay && arena.Melt.RadiusAt(arena.Session.Elapsed) < 25)
            {
                pushed = arena.Vehicles.FirstOrDefault(car => car.LastRecovery < 0 && !arena.Wrecking.IsWrecked(car.ParticipantId));
                if (pushed != null) pushed.Motor.Body.position = new Vector3(0, -40, 120);
            }
            return pushed != null && arena.Wrecking.IsWrecked(pushed.ParticipantId);
        }, arena =>
        {
            Assert.NotNull(pushed);
            Assert.True(arena.Wrecking.IsWrecked(pushed.ParticipantId), "the fallen car was never knocked out");
        }, "-mode", "throwdowncity", "-cars", "4", "-match", "60", "-traffic", "off");
    }

    // Traffic keeps driving on the home place's streets: half a minute on, most of the cars on their way still move.
    [Fact]
    public void TrafficKeepsDriving() => GameCopy.Run(typeof(GameFaultTests), nameof(Traffic), Data);

    static void Traffic(string data)
    {
        GameCopy.Play(data, 200, arena => arena.Session.Elapsed > 30, arena =>
        {
            var driving = arena.Traffic.Cars.Where(car => car.isActiveAndEnabled && !car.Wrecked && !car.HazardParked).ToList();
            Assert.NotEmpty(driving);
            int moving = driving.Count(car => car.Body.linearVelocity.magnitude > 1f);
            Assert.True(moving * 2 > driving.Count, $"{moving} of {driving.Count} traffic cars move");
        }, "-mode", "ffa", "-cars", "2", "-traffic", "on", "-arena", "NeonMesa");
    }

    // The drag: the push a perfect shift earns speeds the car on without setting it sliding.
    [Fact]
    public void APerfectShiftPushesWithoutASlide() => GameCopy.Run(typeof(GameFaultTests), nameof(Drag), Data);

    static void Drag(string data)
    {
        int tapped = 0;
        float slid = 0;
        // Every frame from the green: the gas, and Space as the revs reach the light.
        StandIn.BeforeFrame += () =>
        {
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
            if (arena?.Session == null || !arena.Session.InPlay) return;
            var keys = Keyboard.current;
            if (!keys.wKey.isPressed) keys.Press(Key.W);
            var car = arena.Vehicles[arena.LocalParticipant];
            slid = Mathf.Max(slid, car.Motor.Slide);
            var gears = car.GetComponent<IManualGears>();
            if (gears.Manual && !gears.Shifting && gears.Gear > tapped && gears.Revs > 0.9f && gears.Gear < gears.Gears)
            {
                tapped = gears.Gear;
                keys.Tap(Key.Space);
            }
        };
        GameCopy.Play(data, 60, arena => arena.Racing.Finished(arena.LocalParticipant), arena =>
        {
            Assert.True(arena.DragPerfectShifts > 0, "no shift was perfect");
            Assert.Equal(0f, slid);
        }, "-mode", "drag", "-cars", "2", "-traffic", "off", "-arena", Fixture);
    }
}
