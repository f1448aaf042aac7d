// Stand-in for Unity: the host's entry points (not Unity API). The start (player/) sets the folders and the screen,
// registers the scene set-up, boots the game's assembly and drives the player loop with a fixed frame time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandIn
    {
        static string dataFolder = Path.Combine(Path.GetTempPath(), "cyviro-standin");

        /// <summary>Root of Application.persistentDataPath, temporaryCachePath, dataPath and streamingAssetsPath.</summary>
        public static string DataFolder
        {
            get => dataFolder;
            set { dataFolder = Path.GetFullPath(value); PlayerPrefs.Reload(); }
        }
        /// <summary>The folder Resources.Load reads (002_Cyviro/Resources).</summary>
        public static string ResourcesFolder { get; set; }
        /// <summary>The build's StreamingAssets folder (Application.streamingAssetsPath); under DataFolder when unset.</summary>
        public static string StreamingAssetsFolder { get; set; }
        public static int ScreenWidth { get; set; } = 1920;
        public static int ScreenHeight { get; set; } = 1080;
        public static bool BatchMode { get; set; }
        /// <summary>The player the stand-in runs as (Application.platform); the host's own system when unset.</summary>
        public static RuntimePlatform? Platform { get; set; }
        public static string Version { get; set; } = "1.0";
        public static string ProductName { get; set; } = "Cyviro";
        public static string CompanyName { get; set; } = "Cyviro";
        public static string SceneName { get; set; } = "Main";
        public static SystemLanguage Language { get; set; } = SystemLanguage.English;
        /// <summary>Seconds of game time per frame for RunFrames/RunUntilQuit (Time.captureDeltaTime overrides it).</summary>
        public static float FrameTime { get; set; } = 1f / 60f;
        /// <summary>Layer names for LayerMask (Unity's built-in ones; the start may name the project's).</summary>
        public static readonly string[] LayerNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
        /// <summary>Bytes the game allocated during the last frame (the "GC Allocated In Frame" recorder).</summary>
        public static long AllocatedLastFrame { get; internal set; }
        /// <summary>Pages the game asked Application.OpenURL to open.</summary>
        public static readonly List<string> OpenedUrls = new();

        internal static Action sceneSetUp;

        /// <summary>Raised at the start of every frame, after Time has advanced and before any script runs (input devices update here).</summary>
        public static event Action BeforeFrame;
        internal static void RaiseBeforeFrame() => BeforeFrame?.Invoke();
        internal static readonly Dictionary<string, Object> assets = new();
        internal static readonly List<(Type type, Func<string, Object> load)> loaders = new();

        /// <summary>Registers the code that lays out the scene; LoadScene runs it again after tearing the scene down.</summary>
        public static void SetScene(Action setUp) => sceneSetUp = setUp;

        /// <summary>Makes an asset answer Resources.Load(path) (e.g. a ScriptableObject the start builds in code).</summary>
        public static void AddAsset(string path, Object asset) => assets[path.Replace('\\', '/').Trim('/')] = asset;

        /// <summary>
        /// Registers how to load assets of a type from the Resources folder: load(path) gets the resource path
        /// without extension ("UI/HudOverlay") and returns the asset or null. Resources runs the static constructor
        /// of the requested type first, so a stand-in type can register its own loader there.
        /// </summary>
        public static void AddAssetLoader(Type type, Func<string, Object> load)
        {
            loaders.RemoveAll(l => l.type == type);
            loaders.Add((type, load));
        }

        /// <summary>The file for a resource path in ResourcesFolder with one of the extensions (any extension when none given), or null.</summary>
        public static string ResourceFile(string path, params string[] extensions)
        {
            if (ResourcesFolder == null || string.IsNullOrEmpty(path)) return null;
            string full = Path.Combine(ResourcesFolder, path.Replace('\\', '/').Trim('/'));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            if (extensions.Length > 0)
            {
                foreach (string ext in extensions) if (File.Exists(full + ext)) return full + ext;
                return null;
            }
            return Directory.GetFiles(dir, stem + ".*").Where(f => !f.EndsWith(".meta", StringComparison.Ordinal) && Path.GetFileNameWithoutExtension(f) == stem)
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>Calls the assembly's static [RuntimeInitializeOnLoadMethod] methods of one load type.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != loadType || m.GetParameters().Length != 0 || m.IsGenericMethodDefinition) continue;
                    PlayerLoop.Call(null, m);
                }
            }
        }

        /// <summary>Starts the game as the player does: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and
        /// BeforeSceneLoad initialisers, the scene set-up, then AfterSceneLoad initialisers.</summary>
        public static void Boot(Assembly game)
        {
            using var mainThread = MainThreadContext.Enter();
            RunInitializers(game, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadScene();
            RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Loads the registered scene now (tearing down the current one).</summary>
        public static void LoadScene() => UnityEngine.SceneManagement.SceneManager.Load();

        /// <summary>
        /// When set, a frame never ends before the wall clock has caught up with the game's unscaled time, so light
        /// frames run at real speed as in a player held to its frame rate (work the game waits for on other threads
        /// then gets the machine); heavier frames are not slowed. Off (the default): frames run as fast as they can.
        /// </summary>
        public static bool Paced { get; set; }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            PlayerLoop.Frame(FrameTime);
            if (!Paced) return;
            double ahead = Time.unscaledTimeAsDouble - Time.realtimeSinceStartupAsDouble - pacedFrom;
            if (ahead > 0.001) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
            else if (ahead < -0.25) pacedFrom += ahead; // far behind (a slow frame): start counting again from now
        }
        static double pacedFrom;

        /// <summary>Runs up to n frames; stops early after a frame in which Application.Quit was called. True when the game quit.</summary>
        public static bool RunFrames(int n)
        {
            for (int i = 0; i < n && !PlayerLoop.quitRequested; i++) Frame();
            return FinishIfQuit();
        }

        /// <summary>Runs frames until Application.Quit (or maxFrames), then sends the quit messages. Returns the exit code.</summary>
        public static int RunUntilQuit(int maxFrames = int.MaxValue)
        {
            for (int i = 0; i < maxFrames && !PlayerLoop.quitRequested; i++) Frame();
            Quit();
            return PlayerLoop.exitCode;
        }

        static bool FinishIfQuit()
        {
            if (!PlayerLoop.quitRequested) return false;
            Quit();
            return true;
        }

        static bool quitSent;
        /// <summary>Sends OnApplicationQuit and Application.quitting (once) and saves PlayerPrefs.</summary>
        public static void Quit()
        {
            if (quitSent) return;
            quitSent = true;
            PlayerLoop.Quit();
        }

        public static bool QuitRequested => PlayerLoop.quitRequested;
        public static int ExitCode => PlayerLoop.exitCode;

        /// <summary>Gives or takes the window's focus (OnApplicationFocus, Application.focusChanged).</summary>
        public static void Focus(bool focus)
        {
            Application.RaiseFocus(focus);
            PlayerLoop.Focus(focus);
        }
    }
}
