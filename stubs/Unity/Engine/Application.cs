// Stand-in for Unity: Application (paths under the start's data folder, StreamingAssets where the start sets it,
// Quit, events, the cloud project id from STANDIN_CLOUD_PROJECT_ID), Debug to the console, Screen/Display sized from
// the start's setting, PlayerPrefs kept in a file, SystemInfo, Cursor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public delegate void LowMemoryCallback();

    public static partial class Application
    {
        static string Folder(params string[] parts)
        {
            string path = Path.Combine(StandIn.DataFolder, Path.Combine(parts));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string persistentDataPath => Folder("persistent");
        public static string temporaryCachePath => Folder("cache");
        public static string dataPath => Folder("Data");
        public static string streamingAssetsPath => StandIn.StreamingAssetsFolder ?? Folder("Data", "StreamingAssets");
        public static string version => StandIn.Version;
        public static string productName => StandIn.ProductName;
        public static string companyName => StandIn.CompanyName;
        /// <summary>
        /// A fixed text; Unity reports the version of the engine that is running.
        /// </summary>
        public static string unityVersion => "6000.2 (stand-in)";
        public static string identifier => StandIn.CompanyName + "." + StandIn.ProductName;
        public static string absoluteURL => "";
        public static string buildGUID => "00000000000000000000000000000000";
        /// <summary>The Unity Cloud project the build is linked to: STANDIN_CLOUD_PROJECT_ID, else the stand-in's own.</summary>
        public static string cloudProjectId => Environment.GetEnvironmentVariable("STANDIN_CLOUD_PROJECT_ID") is string set && set.Length > 0 ? set : "standin-project";

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static bool isMobilePlatform => false;
        public static bool isBatchMode => StandIn.BatchMode;
        public static RuntimePlatform platform => StandIn.Platform ??
            (OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer);
        public static SystemLanguage systemLanguage => StandIn.Language;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Always NotReachable; Unity reports the device's actual network state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;

        public static void Quit() => Quit(0);
        public static void Quit(int c)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                {
                    if (!ask()) return;
                }
            }
            PlayerLoop.quitRequested = true;
            PlayerLoop.exitCode = c;
        }

        /// <summary>Opening a page is recorded (StandIn.OpenedUrls), not done.</summary>
        public static void OpenURL(string u) { StandIn.OpenedUrls.Add(u); Debug.Log("OpenURL: " + u); }

        public static event Action quitting;
        public static event Action<bool> focusChanged;
        public static event Func<bool> wantsToQuit;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<string> deepLinkActivated;
        public static event LowMemoryCallback lowMemory;

        /// <summary>
        /// Does nothing; Unity changes which log types carry a stack trace.
        /// </summary>
        public static void SetStackTraceLogType(LogType t, StackTraceLogType s) { }

        internal static void RaiseQuitting() { quitting?.Invoke(); PlayerPrefs.Save(); }
        internal static void RaiseFocus(bool focus) { isFocused = focus; focusChanged?.Invoke(focus); }
        [ThreadStatic] static bool logging;
        internal static void RaiseLog(string message, string stack, LogType type)
        {
            if (logging) return; // a handler that logs does not call itself again
            logging = true;
            try
            {
                logMessageReceived?.Invoke(message, stack, type);
                // Both events run on the thread that logged; Unity raises logMessageReceived only
                // on the main thread, so a log from another thread reaches only the threaded event
                // there.
                logMessageReceivedThreaded?.Invoke(message, stack, type);
            }
            finally { logging = false; }
        }
    }

    public static partial class Debug
    {
        static readonly object gate = new();
        /// <summary>
        /// Always false; Unity gives true in development builds and in the editor.
        /// </summary>
        public static bool isDebugBuild => false;

        static void Write(LogType type, string message, string stack = "", string shown = null)
        {
            lock (gate)
            {
                TextWriter w = type == LogType.Log ? Console.Out : Console.Error;
                string tag = type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", LogType.Exception => "Exception: ", LogType.Assert => "Assert: ", _ => "" };
                w.WriteLine(tag + (shown ?? message));
            }
            Application.RaiseLog(message, stack, type);
        }

        public static void Log(object m) => Write(LogType.Log, m?.ToString() ?? "Null");
        public static void Log(object m, Object c) => Log(m);
        public static void LogWarning(object m) => Write(LogType.Warning, m?.ToString() ?? "Null");
        public static void LogWarning(object m, Object c) => LogWarning(m);
        public static void LogError(object m) => Write(LogType.Error, m?.ToString() ?? "Null");
        public static void LogError(object m, Object c) => LogError(m);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", e.ToString());
        public static void LogException(Exception e, Object c) => LogException(e);
        public static void LogFormat(string f, params object[] a) => Log(string.Format(CultureInfo.InvariantCulture, f, a));
        public static void LogWarningFormat(string f, params object[] a) => LogWarning(string.Format(CultureInfo.InvariantCulture, f, a));
        public static void LogErrorFormat(string f, params object[] a) => LogError(string.Format(CultureInfo.InvariantCulture, f, a));
        public static void Assert(bool c) { if (!c) Write(LogType.Assert, "Assertion failed"); }
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c) { }
    }

    public static partial class Screen
    {
        public static int width => StandIn.ScreenWidth;
        public static int height => StandIn.ScreenHeight;
        /// <summary>
        /// A fixed 96; Unity reports the display's own dpi, or 0 when unknown.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>
        /// The refresh rate is always 60 Hz here; Unity reports the display's real rate.
        /// </summary>
        public static Resolution currentResolution => new() { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new(0, 0, width, height);
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static float brightness { get; set; } = 1f;
        /// <summary>
        /// Only the stored size and mode change, at once, so width and height report the new values
        /// straight away; Unity resizes the real window and applies the switch after the current
        /// frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode m) { StandIn.ScreenWidth = w; StandIn.ScreenHeight = h; fullScreenMode = m; fullScreen = m != FullScreenMode.Windowed; }
        public static void SetResolution(int w, int h, bool f) => SetResolution(w, h, f ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int w, int h, FullScreenMode m, RefreshRate r) => SetResolution(w, h, m);
        public static DisplayInfo mainWindowDisplayInfo => new() { width = width, height = height, name = "Stand-in display", refreshRate = currentResolution.refreshRateRatio, workArea = new RectInt(0, 0, width, height) };
        public static Vector2Int mainWindowPosition { get; private set; }
        public static void GetDisplayLayout(List<DisplayInfo> l) { l.Clear(); l.Add(mainWindowDisplayInfo); }
        /// <summary>
        /// Only the position is recorded and the returned operation is already done; Unity actually
        /// moves the window and completes the operation later.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(in DisplayInfo d, Vector2Int p)
        {
            mainWindowPosition = p;
            var op = new AsyncOperation();
            op.Finish();
            return op;
        }
    }

    public partial struct Resolution
    {
        public int width { get; set; } public int height { get; set; } public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)Math.Round(refreshRateRatio.value);
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public partial struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public partial struct DisplayInfo
    {
        public int width, height; public string name; public RefreshRate refreshRate; public RectInt workArea;
    }

    public partial class Display
    {
        static readonly Display only = new();
        public static Display main => only;
        public static Display[] displays => new[] { only };
        public int systemWidth => Screen.width; public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width; public int renderingHeight => Screen.height;
        public void Activate() { }
    }

    /// <summary>Preferences kept in persistentDataPath/PlayerPrefs.json, written on Save and at quit.</summary>
    public static partial class PlayerPrefs
    {
        static Dictionary<string, string[]> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string[]> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string[]>();
                try
                {
                    if (System.IO.File.Exists(File)) values = JsonSerializer.Deserialize<Dictionary<string, string[]>>(System.IO.File.ReadAllText(File)) ?? values;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs unreadable: " + e.Message); }
                return values;
            }
        }

        /// <summary>Forgets the loaded values so the next read comes from the file (the start uses this when it changes the data folder).</summary>
        internal static void Reload() => values = null;

        static string Get(string k, string type) => Values.TryGetValue(k, out string[] v) && v.Length == 2 && v[0] == type ? v[1] : null;
        public static int GetInt(string k) => GetInt(k, 0);
        public static int GetInt(string k, int d) => Get(k, "i") is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : d;
        public static float GetFloat(string k) => GetFloat(k, 0f);
        public static float GetFloat(string k, float d) => Get(k, "f") is string s && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;
        public static string GetString(string k) => GetString(k, "");
        public static string GetString(string k, string d) => Get(k, "s") ?? d;
        public static void SetInt(string k, int v) => Values[k] = new[] { "i", v.ToString(CultureInfo.InvariantCulture) };
        public static void SetFloat(string k, float v) => Values[k] = new[] { "f", v.ToString("R", CultureInfo.InvariantCulture) };
        public static void SetString(string k, string v) => Values[k] = new[] { "s", v ?? "" };
        public static bool HasKey(string k) => Values.ContainsKey(k);
        public static void DeleteKey(string k) => Values.Remove(k);
        public static void DeleteAll() => Values.Clear();
        public static void Save()
        {
            if (values == null) return;
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public static partial class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static bool graphicsUVStartsAtTop => false; public static bool usesReversedZBuffer => false; public static bool supportsMotionVectors => false;
        public static int graphicsMemorySize_ => 0;
        public static string deviceModel => "Stand-in"; public static string deviceName => Environment.MachineName;
        /// <summary>
        /// Always the unsupported marker; on desktop Unity gives an identifier for the device.
        /// </summary>
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Null Device"; public static string graphicsDeviceVendor => "Stand-in"; public static string graphicsDeviceVersion => "NULL 1.0";
        public static int graphicsMemorySize => 0;
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => default;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static int maxTextureSize => 16384; public static bool supportsComputeShaders => false; public static bool supportsInstancing => false;
        public static int graphicsShaderLevel => 0; public static bool supportsAsyncGPUReadback => false;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown; public static float batteryLevel => -1f;
        /// <summary>
        /// Every format reports as supported; Unity asks the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat f) => true;
        public static bool SupportsTextureFormat(TextureFormat f) => true;
        public static bool IsFormatSupported(UnityEngine.Experimental.Rendering.GraphicsFormat f, UnityEngine.Experimental.Rendering.GraphicsFormatUsage u) => true;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static void SetCursor(Texture2D t, Vector2 h, CursorMode m) { }
    }
}
