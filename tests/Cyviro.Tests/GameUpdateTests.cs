using System.Reflection;
using UnityEngine;
using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

[Collection("Game")]
public class GameUpdateTests
{
    // The update check of a Mac player started with -feed: the feed on the local server offers a newer version.
    [Fact]
    public void TheUpdateCheckFindsTheVersionTheFeedOffers()
    {
        Fresh();
        Serve();
        File.WriteAllText(Path.Combine(Files, "appcast.json"),
            "{\"version\":\"99.1\",\"url\":\"" + Url + "Cyviro-99.1.zip\",\"sha256\":\"00\",\"team\":\"T\",\"size\":1}");
        var current = typeof(LaunchOptions).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
        current.SetValue(null, new LaunchOptions(new[] { "-feed", Url + "appcast.json" }));
        StandIn.Platform = RuntimePlatform.OSXPlayer;
        try
        {
            Updater updater = Updater.Shared; // as the arena's set-up takes it; its Start checks the feed
            for (int frame = 0; frame < 2000 && updater.State is Updater.Stage.Idle or Updater.Stage.Checking; frame++)
            {
                StandIn.RunFrames(1);
                Thread.Sleep(5);
            }
            Assert.Equal(Updater.Stage.Available, updater.State);
            Assert.Equal("99.1", updater.Offered);
        }
        finally
        {
            StandIn.Platform = null;
            current.SetValue(null, null);
        }
    }
}
