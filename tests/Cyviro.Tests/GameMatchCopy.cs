using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using UnityEngine;

namespace Cyviro.Tests;

/// <summary>
/// A copy of the game as a process of its own would hold it: the game, its stand-ins and this assembly loaded again
/// in a load context of their own, so each copy starts with fresh statics (the command line read once, the scene,
/// the player loop, Application.Quit) and two copies can meet each other in one test.
/// </summary>
sealed class GameCopy : AssemblyLoadContext
{
    public GameCopy() : base(isCollectible: true) { }

    protected override Assembly Load(AssemblyName name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        return name.Name.StartsWith("xunit") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
    }

    /// <summary>Runs a static method of this assembly in a new copy (plain values in and out).</summary>
    public static object Run(Type type, string method, params object[] args)
    {
        var copy = new GameCopy();
        try { return copy.Call(type, method, args); }
        finally { copy.Unload(); }
    }

    public object Call(Type type, string method, params object[] args)
    {
        Type copied = LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName);
        // The copy runs this assembly's module set-up again, which points the process's addresses at a server of its
        // own: the environment is put back as it was.
        var environment = Environment.GetEnvironmentVariables();
        RuntimeHelpers.RunModuleConstructor(copied.Module.ModuleHandle);
        foreach (DictionaryEntry entry in environment) Environment.SetEnvironmentVariable((string)entry.Key, (string)entry.Value);
        try { return copied.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    /// <summary>
    /// In a copy: starts the game through the start (player/) with these flags, in batch mode on the data folder,
    /// until done says so (asked every few frames, from the match's set-up on) or that many seconds of the game's
    /// time have passed; then checks the arena (before the quit unloads it), quits, and makes sure the game threw nothing.
    /// </summary>
    public static void Play(string data, float seconds, Func<PrototypeArena, bool> done, Action<PrototypeArena> check, params string[] flags)
    {
        flags = flags.Concat(new[] { "-batchmode", "-datafolder", data }).ToArray();
        typeof(LaunchOptions).GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new LaunchOptions(flags));
        var thrown = new List<string>();
        Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) thrown.Add(message); };
        int frame = 0;
        Exception failed = null;
        StandIn.BeforeFrame += () =>
        {
            bool over = Time.unscaledTime > seconds;
            if (StandIn.QuitRequested || !over && ++frame % 10 != 0) return;
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
            if (!over && (arena == null || arena.Session == null || !done(arena))) return;
            try { check(arena); }
            catch (Exception e) { failed = e; }
            Application.Quit();
        };
        Cyviro.Player.Program.Main(flags);
        if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
        Xunit.Assert.Empty(thrown);
    }
}
