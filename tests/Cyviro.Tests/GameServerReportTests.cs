using Xunit;
using static Cyviro.Tests.GameLocal;

namespace Cyviro.Tests;

/// <summary>A dedicated server's match: its report goes to the Cloud Code module (stubs/LocalServers on 127.0.0.1).</summary>
[Collection("Game")]
public class GameServerReportTests
{
    // Two players queue with the matchmaker and play its match on a server; the server reports the match with its
    // service key, and each player hears the server's word that the module counted it on the player's record.
    [Fact]
    public void AMatchmadeServersReportReachesThePlayersRecords()
    {
        string root = Path.GetDirectoryName(Fresh());
        int web = FreePort();
        string port = FreePort().ToString();
        var settings = new[] { ("CYVIRO_SERVICE_URL", $"http://127.0.0.1:{web}"), ("CYVIRO_SERVICE_KEY", "key"),
            ("CYVIRO_SERVICE_SECRET", "secret"), ("CYVIRO_ENVIRONMENT_ID", "production"), ("STANDIN_MATCHMAKER_SERVER", "127.0.0.1:" + port) };
        foreach (var (name, value) in settings) Environment.SetEnvironmentVariable(name, value);
        using var services = ServeWith(web, "--service", "key:secret");
        try
        {
            string[] place = { "-mode", "wreck", "-match", "5", "-traffic", "off", "-arena", "Foundation fixture" };
            Task Copy(string name, params string[] flags) => Task.Factory.StartNew(() => GameCopy.Run(typeof(GameServerReportTests),
                nameof(Play), Path.Combine(root, name), flags.Concat(place).Concat(new[] { "-netlog", Path.Combine(root, name + ".jsonl") }).ToArray()),
                TaskCreationOptions.LongRunning);
            var copies = new[] { Copy("server", "-netplay", "server", "-netport", port, "-netwait", "2") }
                .Concat(new[] { "a", "b" }.Select(player => Copy(player, "-netplay", "join", "-netonline", "match", "-netqueue", "quick", "-netprofile", player)));
            Assert.True(Task.WaitAll(copies.ToArray(), 120_000), "the copies did not finish");
            foreach (string player in new[] { "a", "b" })
                Assert.Contains("\"what\":\"earned\",\"counted\":true", File.ReadAllText(Path.Combine(root, player + ".jsonl")));
        }
        finally
        {
            services.Kill();
            foreach (var (name, _) in settings) Environment.SetEnvironmentVariable(name, null);
        }
    }

    static void Play(string data, string[] flags) => GameCopy.Play(data, 60, _ => false, _ => { }, flags);
}
