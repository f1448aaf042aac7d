using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Cyviro.Tests;

public class StartTests
{
    // The start as a user runs it: player/ with a flag match's flags, in a process of its own (the game reads the
    // process's command line), on a data folder kept between runs so the place's road model is built once. The match
    // is shorter than the benchmark, so it ends and its log is written before the run quits.
    [Fact]
    public async Task AFlagMatchWithBotsStartsPlaysAndLogs()
    {
        string data = Path.Combine(Path.GetTempPath(), "cyviro-start-tests");
        string matches = Path.Combine(data, "matches-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { typeof(Cyviro.Player.Program).Assembly.Location, "-mode", "ffa", "-cars", "4",
            "-arena", "NeonIsland", "-match", "12", "-benchmark", "20", "-matchlog", "-matchlogdir", matches, "-datafolder", data })
            start.ArgumentList.Add(arg);
        using var player = Process.Start(start);
        var output = player.StandardOutput.ReadToEndAsync();
        var errors = player.StandardError.ReadToEndAsync();
        using (var limit = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
        {
            try { await player.WaitForExitAsync(limit.Token); }
            finally { if (!player.HasExited) player.Kill(true); }
        }
        Assert.True(player.ExitCode == 0, await errors);
        Assert.Contains("[Cyviro] Benchmark Neon Island", await output);

        var log = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(matches, "*.json").Single())).RootElement;
        Assert.Equal("FreeForAll", log.GetProperty("Mode").GetString());
        Assert.Equal(4, log.GetProperty("Cars").GetInt32());
        Assert.Equal("finished", log.GetProperty("Ended").GetString());
        Assert.True(log.GetProperty("AverageSpeed").GetSingle() > 5f, "the cars did not move");
        Assert.True(log.GetProperty("Rounds").GetInt32() >= 1, "no flag came out");
        Assert.DoesNotContain("pickupNaN", log.GetProperty("Chase").GetString().Replace(" ", ""));
        Directory.Delete(matches, true);
    }
}
