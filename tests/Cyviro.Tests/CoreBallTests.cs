/*
 * Drives the hitball core through its public calls, building a fresh ball or brain per test around
 * one shared pitch. The tests push a car into the ball and then check prediction, a goal crossing
 * and the reset after a NaN position. They also drop a car onto the ball, read the pitch's kickoff
 * spots, goal lines, clearance and pads, check the bots' roles and aims, and walk a touch sequence
 * through the score sheet.
 */
using System.Collections.Generic;
using System.Numerics;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Hitball: the ball, the pitch, the bots' roles and the score sheet.</summary>
public class CoreBallTests
{
    static readonly StreetPitch Pitch = new();

    /// <summary>
    /// HalfSize (1, 0.7, 2.2) gives an unrotated 1500 kg box 2 across X, 1.4 up Y and 4.4 along Z.
    /// </summary>
    static BallCar Car(int id, int team, Vector3 at, Vector3 velocity) => new()
    {
        Id = id, Team = team, Position = at, Rotation = Quaternion.Identity,
        HalfSize = new Vector3(1f, 0.7f, 2.2f), Velocity = velocity, Mass = 1500f,
    };

    [Fact]
    public void Ball_CarShovesIt_AndAGoalIsCrossed()
    {
        var ball = new BallSim(Pitch);
        var contacts = new BallContact[1];
        // The car starts 4.5 behind in Z, moving +Z at 25. One 1/60 step is expected to reach the
        // ball, mark car 4 of team 0 as the last touch and leave the ball faster than 20.
        var cars = new[] { Car(4, 0, new Vector3(0f, 0.9f, -4.5f), new Vector3(0f, 0f, 25f)) };
        ball.Step(1f / 60f, cars, contacts);
        Assert.Equal((4, 0), (ball.LastTouch, ball.LastTeam));
        Assert.True(contacts[0].Touched);
        Assert.True(ball.Velocity.Z > 20f);
        var path = new List<Vector3>();
        ball.Predict(0.1f, 10, path);
        Assert.True(path[^1].Z > ball.Position.Z + 10f);
        // Team 0 attacks +Z: the far goal line is team 1's.
        ball.Set(new Vector3(0f, BallSim.Radius, Pitch.HalfLength - 0.5f), new Vector3(0f, 0f, 60f));
        ball.Step(1f / 60f, null);
        Assert.Equal(1, ball.Scored);
        // A NaN position is expected to count one rescue and put the ball back at the centre,
        // resting at its radius height.
        ball.Set(new Vector3(float.NaN, 0f, 0f), Vector3.Zero);
        ball.Step(1f / 60f, null);
        Assert.Equal((1, new Vector3(0f, BallSim.Radius, 0f)), (ball.Rescues, ball.Position));
    }

    [Fact]
    public void Ball_CarLandingOnIt_PushesItOnceATick()
    {
        // Pinned to the road, the ball meets the car again in each substep; only the first is a fresh push.
        var ball = new BallSim(Pitch);
        // The car falls at 15 onto the ball. The ball's upward speed must stay within 0 to 15, not
        // build up from a push in every substep.
        ball.Step(1f / 60f, new[] { Car(4, 0, new Vector3(0f, 4.8f, 0f), new Vector3(0f, -15f, 0f)) });
        Assert.InRange(ball.Velocity.Y, 0f, 15f);
    }

    [Fact]
    public void Pitch_KickoffFacesTheCentre_AndKerbsAreWalls()
    {
        var spots = Pitch.Kickoff(1, 3);
        Assert.Equal(3, spots.Count);
        foreach (var (at, north) in spots)
        {
            Assert.True(at.Z > 0f);
            Assert.True(Vector3.Dot(north, -at) > 0f);
        }
        Assert.Equal(new Vector3(0f, 0f, -Pitch.HalfLength), Pitch.GoalOfTeam(0));
        // GoalCrossed gives -1 for a move that crosses no goal line. For a move that does cross
        // one, it gives the owning team: here team 0, whose line is at -HalfLength.
        Assert.Equal(-1, Pitch.GoalCrossed(new Vector3(0, 0, 10), new Vector3(0, 0, 20)));
        Assert.Equal(0, Pitch.GoalCrossed(new Vector3(0, 0, -Pitch.HalfLength + 1), new Vector3(0, 0, -Pitch.HalfLength - 1)));
        Assert.True(Pitch.Clearance(new Vector3(0f, 5f, 0f)) > 4f);
        Assert.True(Pitch.Clearance(new Vector3(Pitch.HalfRoad + 1f, 0.05f, 0f)) < 0.5f);
        Assert.Equal(6, System.Linq.Enumerable.Count(Pitch.Pads(), p => p.High));
    }

    [Fact]
    public void Brain_NearestAttacks_LastKeepsAndKickoffBoosts()
    {
        var brain = new BallBrain(Pitch);
        var cars = new List<BallBotView>
        {
            new() { Id = 0, Team = 0, Position = new Vector3(0, 0, -20), Forward = Vector3.UnitZ, Grounded = true },
            new() { Id = 1, Team = 0, Position = new Vector3(0, 0, -60), Forward = Vector3.UnitZ, Grounded = true },
            new() { Id = 2, Team = 0, Position = new Vector3(0, 0, -120), Forward = Vector3.UnitZ, Grounded = true },
            new() { Id = 3, Team = 1, Position = new Vector3(0, 0, 30), Forward = -Vector3.UnitZ, Grounded = true },
        };
        var ball = new Vector3(0, BallSim.Radius, 0);
        // Car 0 is 20 from the ball, car 1 is 60 and car 2 is 120, and the roles follow that
        // order. Team 1's lone car attacks.
        brain.Look(0, cars, ball, new List<Vector3> { ball }, 0.1f, kickoff: true, goingInto: -1);
        Assert.Equal((BallRole.Attack, BallRole.Support, BallRole.Keep), (brain.RoleOf(0), brain.RoleOf(1), brain.RoleOf(2)));
        Assert.Equal(BallRole.Attack, brain.RoleOf(3));
        var aim = brain.Aim(0);
        Assert.True(aim.Boost);
        Assert.Equal(new Vector3(0, 0, 0), aim.Target);
        Assert.True(brain.Aim(2).Target.Z < -Pitch.HalfLength + 10f);
    }

    [Fact]
    public void Tally_GoalsAssistsSavesAndMvp()
    {
        var tally = new BallTally(new[] { 0, 1, 2 });
        tally.Touch(2, 1, 0, -1, 0);     // team 1 shoots at team 0's goal
        tally.Touch(0, 0, 1, 0, -1);     // team 0 clears it: a save
        tally.Touch(1, 0, 2, -1, -1);
        tally.Touch(0, 0, 3, -1, 1);     // a shot
        Assert.Equal(((int?)0, (int?)1), tally.Goal(0, 4));
        var line = tally.Of(0);
        Assert.Equal((1, 1, 1, 2), (line.Goals, line.Saves, line.Shots, line.Touches));
        Assert.Equal(BallTally.GoalPoints + BallTally.SavePoints + BallTally.ShotPoints + 2 * BallTally.TouchPoints, line.Points);
        tally.Touch(2, 1, 5, -1, -1);
        Assert.Equal(((int?)null, (int?)null), tally.Goal(0, 6));   // an own goal credits no one
        // With no team named, the top scorer, player 0, is MVP. Naming team 1 picks its only
        // player, 2.
        Assert.Equal(0, tally.Mvp(id => id == 2 ? 1 : 0, null));
        Assert.Equal(2, tally.Mvp(id => id == 2 ? 1 : 0, 1));
        Assert.Throws<System.ArgumentOutOfRangeException>(() => tally.Of(9));
    }
}
