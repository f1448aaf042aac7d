using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

namespace Cyviro.Tests;

/// <summary>
/// What the game tests share: a fresh data folder (prefs, persistentDataPath) and services folder per test, the game's
/// Resources, and one copy of the local replacement server (stubs/LocalServers) on 127.0.0.1, where the game's
/// feedback address points from the first moment (Beta reads it once).
/// </summary>
static class GameLocal
{
    // Below the range the system hands out for outgoing connections, so none of the game's own requests can take the
    // port before the server is started on it, minutes later.
    public static readonly int Port = Enumerable.Range(20000 + System.Random.Shared.Next(10000), 2000).First(port =>
    {
        try { var probe = new TcpListener(IPAddress.Loopback, port); probe.Start(); probe.Stop(); return true; }
        catch (SocketException) { return false; }
    });
    public static string Url => $"http://127.0.0.1:{Port}/";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyviro-game-tests", Environment.ProcessId.ToString());
    public static string Files => Path.Combine(Root, "files");
    public static string Store => Path.Combine(Root, "store");
    static Process server;

    [ModuleInitializer]
    internal static void PointAddressesHere()
    {
        Environment.SetEnvironmentVariable("CYVIRO_FEEDBACK_API", Url + "api/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (server != null && !server.HasExited) server.Kill();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }

    /// <summary>A new player on a new machine: empty prefs and an empty record on the services.</summary>
    public static string Fresh()
    {
        string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("STANDIN_SERVICES_DIR", Path.Combine(folder, "services"));
        StandIn.ResourcesFolder ??= typeof(Cyviro.Player.Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Resources").Value;
        StandIn.DataFolder = Path.Combine(folder, "data");
        Garage.Forget();
        return StandIn.DataFolder;
    }

    /// <summary>The game's answer to a call that reports through a callback, waited for.</summary>
    public static T Heard<T>(Action<Action<T>> call)
    {
        var heard = new TaskCompletionSource<T>();
        call(answer => heard.TrySetResult(answer));
        Assert.True(heard.Task.Wait(30_000), "no answer");
        return heard.Task.Result;
    }

    /// <summary>Starts LocalServers once, serving Files and keeping posts in Store.</summary>
    public static void Serve()
    {
        if (server != null) return;
        Directory.CreateDirectory(Files);
        server = ServeWith(Port, "--files", Files, "--store", Store);
    }

    /// <summary>Starts a copy of LocalServers on the port, with these arguments and the services folder set now.</summary>
    public static Process ServeWith(int port, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "LocalServers.dll"), "--port", port.ToString() }.Concat(args))
            start.ArgumentList.Add(arg);
        var started = Process.Start(start);
        started.StandardOutput.ReadLine(); // "Serving on ..."
        return started;
    }

    /// <summary>Stops the server (as when the machine is offline); Serve starts it again.</summary>
    public static void Unserve()
    {
        if (server == null) return;
        server.Kill();
        server.WaitForExit();
        server = null;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
