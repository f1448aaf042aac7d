using Cyviro.Core;
using UnityEngine;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Matches started by the start (player/) with a mode's flags, each in a copy of the game of its own.</summary>
[Collection("Game")]
public class GameMatchTests
{
    // Kept between runs, as a player's data folder is: a place's road model is built once, then read back.
    static readonly string Data = Path.Combine(Path.GetTempPath(), "cyviro-game-match");
    // The catalog's synthetic place: a small grid, quick to build and cross.
    const string Fixture = "Foundation fixture";

    // A flag match with bots and traffic: a bot drives to the flag and takes it, and the traffic drives.
    [Fact]
    public void BotsTakeTheFlagAndTrafficDrives() => GameCopy.Run(typeof(GameMatchTests), nameof(FlagMatch), Data);

    static void FlagMatch(string data)
    {
        GameCopy.Play(data, 120, arena => Taken(arena) && Driving(arena), arena =>
        {
            Assert.True(Taken(arena), "no bot reached the flag");
            Assert.True(Driving(arena), "the traffic stood still");
        }, "-mode", "ffa", "-cars", "4", "-traffic", "on", "-arena", Fixture);
    }

    static bool Taken(PrototypeArena arena) => arena.Session.History.Any(e => e.Kind == MatchEventKind.FlagAcquired);
    static bool Driving(PrototypeArena arena) =>
        arena.Traffic != null && arena.Traffic.Cars.Any(car => car.isActiveAndEnabled && car.Body.linearVelocity.magnitude > 3f);

    // Hitzom on the home place: ArenaWorld builds its streets, the crowd walks them and a bot's car runs some of it down.
    [Fact]
    public void ACarRunsDownTheCrowd() => GameCopy.Run(typeof(GameMatchTests), nameof(ZombieMatch), Data);

    static void ZombieMatch(string data)
    {
        GameCopy.Play(data, 240, Hit, arena =>
        {
            Assert.Contains(arena.GetComponentsInChildren<MeshFilter>(), f => f.name.StartsWith("Road ") && f.name.Contains(',') && f.sharedMesh.vertexCount > 0);
            Assert.NotEmpty(arena.Horde.Walkers);
            Assert.True(Hit(arena), "no car hit the crowd");
        }, "-mode", "zombies", "-cars", "4", "-traffic", "off", "-arena", "NeonMesa");
    }

    static bool Hit(PrototypeArena arena) => arena.Session.Participants.Any(p => arena.Hunting.PointsOf(p.ParticipantId) > 0);

    // The drag with a player at the wheel: the gas held from the line through the 3-2-1 countdown is a jumped start,
    // Space shifts up near the redline, and the race judges the shifts by hand.
    [Fact]
    public void APlayerShiftsUpInTheDrag() => GameCopy.Run(typeof(GameMatchTests), nameof(DragMatch), Data);

    static void DragMatch(string data)
    {
        GameCopy.Play(data, 60, arena =>
        {
            var keys = UnityEngine.InputSystem.Keyboard.current;
            if (!keys.wKey.isPressed) keys.Press(UnityEngine.InputSystem.Key.W);
            var gears = arena.Vehicles[arena.LocalParticipant].GetComponent<IManualGears>();
            if (arena.Session.InPlay && gears.Manual && gears.Revs > 0.85f) keys.Tap(UnityEngine.InputSystem.Key.Space);
            return arena.DragShifts > 0;
        }, arena =>
        {
            Assert.True(arena.DragReaction < -1f, "no jumped start: " + arena.DragReaction);
            Assert.True(arena.DragShifts > 0, "no shift was judged");
        }, "-mode", "drag", "-cars", "2", "-traffic", "off", "-arena", Fixture);
    }

    // The cruise (-cruise) at home: the home garage stands on its lot, the car starts in it and the cruise drives it out
    // over the forecourt and the walk under its own power, with no recovery.
    [Fact]
    public void TheCruiseDrivesOutOfTheHomeGarage() => GameCopy.Run(typeof(GameMatchTests), nameof(Cruise), Data);

    static void Cruise(string data)
    {
        Vector3? start = null;
        float Out(PrototypeArena arena)
        {
            Vector3 at = arena.Vehicles[arena.LocalParticipant].transform.position;
            return Vector3.Distance(start ??= at, at);
        }
        GameCopy.Play(data, 120, arena => arena.Vehicles.Count > arena.LocalParticipant && Out(arena) > 30f, arena =>
        {
            Assert.NotNull(arena.Garage);
            Assert.True(Vector3.Distance(start.Value, ((Component)arena.Garage).transform.position) < 8f, "the car did not start in the garage");
            Assert.NotNull(arena.Vehicles[arena.LocalParticipant].GetComponent<CruiseDriver>());
            Assert.True(Out(arena) > 30f, "the car did not drive out");
            Assert.True(arena.Vehicles[arena.LocalParticipant].LastRecovery < 0f, "the car was put on the road by a recovery, not driven out");
        }, "-cruise", "-traffic", "off");
    }

    // A match played in first person ends: the winner orbit shows the car the cabin view hid, at the camera's own near clip.
    [Fact]
    public void TheWinnerOrbitShowsTheCarFirstPersonHid() => GameCopy.Run(typeof(GameMatchTests), nameof(FirstPersonEnd), Data);

    static void FirstPersonEnd(string data)
    {
        int ended = 0;
        GameCopy.Play(data, 150, arena => arena.Session.Phase == MatchPhase.MatchEnded && ++ended > 1, arena =>
        {
            Assert.Equal(MatchPhase.MatchEnded, arena.Session.Phase);
            Assert.True(arena.Vehicles[arena.LocalParticipant].GetComponent<VehiclePresentation>().Seen, "the car stayed hidden");
            Assert.Equal(0.3f, arena.ChaseCamera.GetComponent<Camera>().nearClipPlane);
        }, "-view", "first", "-mode", "ffa", "-cars", "4", "-match", "20", "-traffic", "off", "-arena", Fixture);
    }

    // A recording whose window the match's end cuts short: the journal ends with the match's end.
    [Fact]
    public void ARecordingNotesTheMatchsEnd() => GameCopy.Run(typeof(GameMatchTests), nameof(Recording), Data);

    static void Recording(string data)
    {
        string folder = Path.Combine(data, "recording");
        GameCopy.Play(data, 300, arena => false, arena => { }, "-record", folder, "-recordfrom", "15", "-recordfor", "600",
            "-recordfps", "10", "-mode", "ffa", "-cars", "2", "-match", "20", "-traffic", "off", "-arena", Fixture);
        Assert.Contains("MatchEnded", File.ReadAllLines(Path.Combine(folder, "events.txt")).Last());
    }

    // The other modes set up on their places and play: the state each keeps moves on.
    [Theory]
    [InlineData("hitball")]
    [InlineData("wreck")]
    [InlineData("sprint")]
    [InlineData("throwdown")]
    public void AModeSetsUpAndPlays(string mode) => GameCopy.Run(typeof(GameMatchTests), nameof(ModeMatch), Data, mode);

    static void ModeMatch(string data, string mode)
    {
        GameCopy.Play(data, 90, arena => Advanced(arena, mode), arena =>
        {
            Assert.True(arena.Session.InPlay, mode + ": " + arena.Session.Phase);
            Assert.True(Advanced(arena, mode), mode + " did not move on");
        }, "-mode", mode, "-cars", "4", "-match", "60", "-traffic", "off", "-arena", Fixture);
    }

    static bool Advanced(PrototypeArena arena, string mode)
    {
        var bots = arena.Session.Participants.Select(p => p.ParticipantId).Where(id => id != arena.LocalParticipant);
        return mode switch
        {
            "hitball" => arena.Ball != null && arena.Ball.LastTouch >= 0,
            "wreck" => arena.Wrecking != null && bots.Any(id => arena.Wrecking.DealtBy(id) > 0),
            "sprint" => arena.Racing != null && bots.Any(arena.Racing.Finished),
            // The edge melts under the idle local car, which falls and is put back on the island.
            _ => arena.Melt != null && arena.Vehicles[arena.LocalParticipant].LastRecovery > 0f,
        };
    }
}
