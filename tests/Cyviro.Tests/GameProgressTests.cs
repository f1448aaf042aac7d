using System.Reflection;
using Cyviro.Core;
using Cyviro.Net;
using Unity.Services.Authentication;
using UnityEngine;
using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

[Collection("Game")]
public class GameProgressTests
{
    static MatchFacts Won() => new MatchFacts
    {
        Id = Guid.NewGuid().ToString("N"), Mode = "FreeForAll", Place = 1, Cars = 4, People = 2,
        Seconds = 300, ActiveSeconds = 300, Won = true,
    };

    // A match's facts go to the module; its answer lands in the cached record the menus read.
    [Fact]
    public void AMatchPaysXpCreditsAndSeasonXp()
    {
        Fresh();
        MatchXp earned = Heard<MatchXp>(h => PlayerProgress.Submit(Won(), h));

        Assert.True(earned.Earned > 0, earned.Note);
        Assert.Equal(earned.Xp, PlayerProgress.Xp);
        Assert.Equal(earned.Earned * Progression.CreditsPerXp + earned.SeasonCredits, PlayerProgress.Credits);
        Assert.Equal(earned.Earned + earned.ChallengeXp, PlayerProgress.SeasonXp);
        Assert.Equal(earned.SeasonLevel, PlayerProgress.SeasonLevel);
    }

    // The first sign-in carries the old career's points over to the server's record, once; matches then add to it.
    [Fact]
    public void TheOldCareerIsCarriedOverAtTheFirstSignIn()
    {
        Fresh();
        Preferences.Set("Cyviro.Points", Career.PointsFor(6));
        PlayerProgress.SignIn();
        for (int wait = 0; wait < 3000 && !Preferences.Flag("Cyviro.CareerCarried"); wait++) Thread.Sleep(10);

        MatchXp earned = Heard<MatchXp>(h => PlayerProgress.Submit(Won(), h));
        Assert.Equal(Progression.XpFor(6) + earned.Earned + earned.ChallengeXp, earned.Xp);
    }

    // Launched through Steam on a new machine, the first sign-in is Steam's: the player's account holds the Steam id.
    [Fact]
    public void ASteamLaunchSignsInWithSteam()
    {
        string data = Fresh();
        var steam = new[] { ("STANDIN_STEAM", "1"), ("STANDIN_STEAM_DIR", Path.Combine(data, "..", "steam")), ("STANDIN_STEAM_ID", "76561190000000042") };
        foreach (var (name, value) in steam) Environment.SetEnvironmentVariable(name, value);
        try { Assert.Equal("Steam 76561190000000042", GameCopy.Run(typeof(GameProgressTests), nameof(SignInThroughSteam), data)); }
        finally { foreach (var (name, _) in steam) Environment.SetEnvironmentVariable(name, null); }
    }

    static string SignInThroughSteam(string data)
    {
        StandIn.BeforeFrame += () =>
        {
            if (Time.unscaledTime > 30 || PlayerProgress.Now is not (PlayerProgress.State.Off or PlayerProgress.State.SigningIn)) Application.Quit();
        };
        string[] flags = { "-steam", "-datafolder", data };
        typeof(LaunchOptions).GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new LaunchOptions(flags));
        Cyviro.Player.Program.Main(flags);
        return PlayerProgress.Now + " " + AuthenticationService.Instance.PlayerInfo?.GetSteamId();
    }
}
