using System.Net;
using System.Net.Sockets;
using Cyviro.Core;
using Cyviro.Net;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Network play on this machine: two copies of the game started with -netplay host / join, meeting on 127.0.0.1.</summary>
[Collection("Game")]
public class GameOnlineTests
{
    // The host waits for one joiner and starts the match; the joiner's match is the host's: its session mirrors the
    // host's and the events in it are the ones the host sent.
    [Fact]
    public void AJoinerPlaysTheHostsMatch()
    {
        Environment.SetEnvironmentVariable("CYVIRO_BEACON_ADDRESS", "127.0.0.1");
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        string port = ((IPEndPoint)socket.LocalEndPoint).Port.ToString();
        socket.Close();
        string root = Path.Combine(Path.GetTempPath(), "cyviro-game-online", Guid.NewGuid().ToString("N"));
        var joined = new ManualResetEventSlim();
        Task Copy(string method, string data) => Task.Factory.StartNew(() => GameCopy.Run(typeof(GameOnlineTests), method, data, port, joined),
            TaskCreationOptions.LongRunning);
        var host = Copy(nameof(Host), Path.Combine(root, "host"));
        var joiner = Copy(nameof(Join), Path.Combine(root, "joiner"));
        try { Assert.True(Task.WaitAll(new[] { host, joiner }, 200_000), "the copies did not finish"); }
        finally { joined.Set(); }
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    static void Host(string data, string port, ManualResetEventSlim joined)
    {
        GameCopy.Play(data, 150, _ => joined.IsSet, _ => { }, "-netplay", "host", "-netport", port, "-netwait", "1",
            "-mode", "ffa", "-cars", "3", "-traffic", "off", "-arena", "Foundation fixture");
    }

    static void Join(string data, string port, ManualResetEventSlim joined)
    {
        try
        {
            GameCopy.Play(data, 150, Mirrored, arena =>
            {
                Assert.True(NetSession.IsJoiner && NetSession.InMatch, "no match joined");
                Assert.True(Mirrored(arena), "the host's match did not come over");
            }, "-netplay", "join", "-netaddress", "127.0.0.1", "-netport", port, "-netbot",
                "-mode", "ffa", "-cars", "3", "-traffic", "off", "-arena", "Foundation fixture");
        }
        finally { joined.Set(); }
    }

    static bool Mirrored(PrototypeArena arena) => NetSession.InMatch && arena.Session.IsMirror && arena.Session.Elapsed > 3
        && arena.Session.History.Any(e => e.Kind == MatchEventKind.FlagSpawned);
}
