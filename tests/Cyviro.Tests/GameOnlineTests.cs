using System.Net;
using System.Net.Sockets;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using Xunit;

namespace Cyviro.Tests;

/// <summary>Network play on this machine: copies of the game started with -netplay host / join / server, meeting on 127.0.0.1.</summary>
[Collection("Game")]
public class GameOnlineTests
{
    // The host waits for one joiner and starts the match; the joiner's match is the host's: its session mirrors the
    // host's and the events in it are the ones the host sent. A bot drives the joiner's car (-netbot), seen on both
    // copies, and the joiner says goodbye as it leaves, so the host holds no seat for it.
    [Fact]
    public void AJoinerPlaysTheHostsMatch()
    {
        string port = FreePort(), root = Root();
        var joined = new ManualResetEventSlim();
        var host = Copy(nameof(Host), Path.Combine(root, "host"), port, joined);
        var joiner = Copy(nameof(Join), Path.Combine(root, "joiner"), port, joined);
        try { Assert.True(Task.WaitAll(new[] { host, joiner }, 200_000), "the copies did not finish"); }
        finally { joined.Set(); }
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    static void Host(string data, string port, ManualResetEventSlim joined)
    {
        var spawns = new Spawns();
        string log = Path.Combine(data, "net.jsonl");
        string Gone() => File.Exists(log) ? File.ReadLines(log).FirstOrDefault(line => line.Contains("\"what\":\"disconnected\"")) : null;
        Checked(data, arena => spawns.Drove(arena, 1) && Gone() != null, arena =>
        {
            Assert.True(spawns.Drove(arena, 1), "the joiner's car stood still on the host");
            Assert.Contains("\"bye\":true", Gone());
        }, "-netplay", "host", "-netport", port, "-netwait", "1", "-netlog", log,
            "-mode", "ffa", "-cars", "3", "-traffic", "off", "-arena", "Foundation fixture");
    }

    static void Join(string data, string port, ManualResetEventSlim joined)
    {
        var spawns = new Spawns();
        try
        {
            Checked(data, arena => Mirrored(arena) && spawns.Drove(arena, arena.LocalParticipant), arena =>
            {
                Assert.True(NetSession.IsJoiner && NetSession.InMatch, "no match joined");
                Assert.True(Mirrored(arena), "the host's match did not come over");
                Assert.True(spawns.Drove(arena, arena.LocalParticipant), "the bot did not drive the joiner's car");
            }, "-netplay", "join", "-netaddress", "127.0.0.1", "-netport", port, "-netbot",
                "-mode", "ffa", "-cars", "3", "-traffic", "off", "-arena", "Foundation fixture");
        }
        finally { joined.Set(); }
    }

    static bool Mirrored(PrototypeArena arena) => NetSession.InMatch && arena.Session.IsMirror && arena.Session.Elapsed > 3
        && arena.Session.History.Any(e => e.Kind == MatchEventKind.FlagSpawned);

    // A server, with no car of its own, seats two joiners from its first seat on and plays the place it was given;
    // both joiners' cars drive on it.
    [Fact]
    public void AServerShowsEveryJoinersCar()
    {
        string port = FreePort(), root = Root();
        var over = new ManualResetEventSlim();
        var copies = new[] { Copy(nameof(Serve), Path.Combine(root, "server"), port, over),
            Copy(nameof(JoinServer), Path.Combine(root, "joiner1"), port, over),
            Copy(nameof(JoinServer), Path.Combine(root, "joiner2"), port, over) };
        try { Assert.True(Task.WaitAll(copies, 200_000), "the copies did not finish"); }
        finally { over.Set(); }
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    static void Serve(string data, string port, ManualResetEventSlim over)
    {
        var spawns = new Spawns();
        try
        {
            Checked(data, arena => NetSession.InMatch && spawns.Drove(arena, 0) && spawns.Drove(arena, 1), arena =>
            {
                Assert.Equal("Foundation fixture", NetSession.Setup.Place);
                Assert.True(spawns.Drove(arena, 0), "the first seat's car stood still on the server");
                Assert.True(spawns.Drove(arena, 1), "the second seat's car stood still on the server");
            }, "-netplay", "server", "-netport", port, "-netwait", "2",
                "-mode", "ffa", "-cars", "2", "-traffic", "off", "-arena", "Foundation fixture");
        }
        finally { over.Set(); }
    }

    static void JoinServer(string data, string port, ManualResetEventSlim over) =>
        GameCopy.Play(data, 150, _ => over.IsSet, _ => { }, "-netplay", "join", "-netaddress", "127.0.0.1", "-netport", port,
            "-netbot", "-mode", "ffa", "-cars", "2", "-traffic", "off", "-arena", "Foundation fixture");

    /// <summary>Where each car of an arena stood when it was first seen; a car has driven once it is 5 m from there.</summary>
    sealed class Spawns
    {
        PrototypeArena seen;
        Vector3[] at = Array.Empty<Vector3>();

        public bool Drove(PrototypeArena arena, int slot)
        {
            if (arena != seen || at.Length < arena.Vehicles.Count)
            {
                seen = arena;
                at = arena.Vehicles.Select(car => car.Motor.Body.position).ToArray();
            }
            return slot < at.Length && Vector3.Distance(at[slot], arena.Vehicles[slot].Motor.Body.position) > 5f;
        }
    }

    /// <summary>GameCopy.Play for 150 s, failing when the game quit on its own (its match over) before it was checked.</summary>
    static void Checked(string data, Func<PrototypeArena, bool> done, Action<PrototypeArena> check, params string[] flags)
    {
        bool looked = false;
        GameCopy.Play(data, 150, done, arena => { looked = true; check(arena); }, flags);
        Assert.True(looked, "the game quit before it was checked");
    }

    static Task Copy(string method, string data, string port, ManualResetEventSlim signal) =>
        Task.Factory.StartNew(() => GameCopy.Run(typeof(GameOnlineTests), method, data, port, signal), TaskCreationOptions.LongRunning);

    static string Root() => Path.Combine(Path.GetTempPath(), "cyviro-game-online", Guid.NewGuid().ToString("N"));

    static string FreePort()
    {
        Environment.SetEnvironmentVariable("CYVIRO_BEACON_ADDRESS", "127.0.0.1");
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint).Port.ToString();
    }
}
