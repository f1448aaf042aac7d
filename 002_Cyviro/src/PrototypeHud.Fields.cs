/*
 * Holds the shared state of the HUD MonoBehaviour: fixed tables of modes, menu routes, colours and
 * column positions, plus per-instance caches and list buffers that the HUD's other methods fill
 * and redraw from. Most formatted lines sit in Cached objects, which remember the key and
 * Loc.Version they were built for, so text is rebuilt only when the input or the language changes.
 * Caller order matters: ask Stale(key), and only when it returns true rebuild the text and call
 * Set. A few small helpers are kept here too: a " · " joiner, a style-keeping guard, and
 * coroutines that wait in real time or until a frame has finished rendering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.UIElements;
using static Cyviro.Core.Loc;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        public static readonly GameMode[] CustomModes = { GameMode.FreeForAll, GameMode.Teams, GameMode.Wreck, GameMode.LastCarRunning, GameMode.Sprint, GameMode.Circuit, GameMode.Drift, GameMode.Drag, GameMode.Zombies };

        /// <summary>
        /// Each entry ties a pause-menu item to the list screen it opens and the screen Back
        /// returns to, e.g. Decorate opens Decor and backs out to Home, which itself backs out to
        /// Garage, so Decor sits two levels below the garage.
        /// </summary>
        private static readonly (PauseMenu.Item Item, ListScreen Screen, ListScreen BackTo)[] Groups =
        {
            (PauseMenu.Item.PaintGroup, ListScreen.Paint, ListScreen.Garage), (PauseMenu.Item.Body, ListScreen.Body, ListScreen.Garage),
            (PauseMenu.Item.Lights, ListScreen.Lights, ListScreen.Garage), (PauseMenu.Item.Performance, ListScreen.Performance, ListScreen.Garage),
            (PauseMenu.Item.Effects, ListScreen.Effects, ListScreen.Garage), (PauseMenu.Item.HomeGroup, ListScreen.Home, ListScreen.Garage),
            (PauseMenu.Item.Decorate, ListScreen.Decor, ListScreen.Home), (PauseMenu.Item.AudioGroup, ListScreen.Audio, ListScreen.Settings),
            (PauseMenu.Item.Controls, ListScreen.Controls, ListScreen.Settings), (PauseMenu.Item.Graphics, ListScreen.Graphics, ListScreen.Settings),
            (PauseMenu.Item.City, ListScreen.City, ListScreen.Settings), (PauseMenu.Item.AccessGroup, ListScreen.Access, ListScreen.Settings),
            (PauseMenu.Item.AccountGroup, ListScreen.Account, ListScreen.Settings),
        };
        private static readonly Color BallCyan = new Color(0f, 0.941f, 1f);
        private static readonly Color BallMagenta = new Color(1f, 0.165f, 0.522f);
        /// <summary>
        /// Starts at -1, the same unset marker Cached uses for its language, so the first check
        /// sees a change.
        /// </summary>
        private static int ballKeysLanguage = -1;
        private static readonly string[] LicenceIcons = { "map", "license", "building-skyscraper", "file-download", "mountain", "world", "arrow-back-up" };
        private static readonly string[] HudPanels = { "radar-wrapper", "standings-card", "abilities-container", "speedometer-cluster", "callout-card" };
        private static readonly Color HealthFull = new Color(0.35f, 1.00f, 0.45f);
        private static readonly Color HealthMid = new Color(1.00f, 0.75f, 0.15f);
        private static readonly Color HealthLow = new Color(1.00f, 0.25f, 0.2f);
        /// <summary>
        /// Three x positions read by the same index as the three Headings below, so both arrays
        /// must stay the same length and order.
        /// </summary>
        private static readonly float[] Columns = { 250f, 330f, 410f };
        private static readonly string[] Headings = { "captures", "steals", "held flag" };
        private readonly List<Popup> popups = new List<Popup>();
        /// <summary>
        /// Each feed line carries its own remaining count, so lines can expire one by one rather
        /// than together.
        /// </summary>
        private readonly List<(string text, float remaining)> feedLines = new List<(string text, float remaining)>();
        public static readonly GameMode[] PickModes =
        {
            GameMode.Zombies, GameMode.Sprint, GameMode.FreeForAll
        };
        private readonly List<string> jukeboxNames = new List<string>();
        private readonly List<string> jukeboxValues = new List<string>();
        private readonly List<string> jukeboxIcons = new List<string>();
        private int jukeboxSaid = -2;
        private int jukeboxLanguage = -1;
        private ListScreen jukeboxFrom = ListScreen.Audio;
        private readonly List<string> licenceNames = new List<string>();
        private readonly List<string> licenceValues = new List<string>();
        private int licencesSaid = -1;
        private ListScreen licencesFrom = ListScreen.Settings;
        /// <summary>
        /// Static, so every HUD instance draws from one shared random sequence.
        /// </summary>
        private static readonly System.Random patience = new System.Random();
        private float lobbyReadyAt = -1f;
        private readonly LobbyViewController.Sheet lobbySheet = new LobbyViewController.Sheet();
        /// <summary>
        /// long.MinValue marks "never built", so the first computed sheet key differs and forces a
        /// fill.
        /// </summary>
        private long lobbyKey = long.MinValue;
        private readonly Cached headline = new Cached();
        private readonly Cached threatLine = new Cached();
        private readonly Cached stealLine = new Cached();
        private readonly Cached immuneLine = new Cached();
        private readonly Cached chaseImmune = new Cached();
        private readonly Cached armingLine = new Cached();
        private readonly Cached speedLine = new Cached();
        private readonly Cached powerUpLine = new Cached();
        private readonly Cached flagMarker = new Cached();
        private readonly Cached zoneMarker = new Cached();
        private readonly Cached carrierMarker = new Cached();
        private readonly Cached routeLine = new Cached();
        private readonly Cached zoneDistanceLine = new Cached();
        private readonly Cached protectLine = new Cached();
        private readonly Cached ramLine = new Cached();
        private readonly Cached countdownLine = new Cached();
        private readonly Cached resultsTitle = new Cached();
        private int rulesLanguage = -1;
        private float feedBottom = 144f;
        private readonly PauseMenu menu = new PauseMenu();
        private float endedAt = -1f;
        /// <summary>
        /// Starts as a one-character string holding a NUL, so it differs from any ordinary version
        /// text and the first comparison counts as a change.
        /// </summary>
        private string versionOffered = "\0";
        private int versionLanguage = -1;
        /// <summary>
        /// Records rank, stamina, charging state and language from the last time the hint was
        /// shown; rank -1 and language -1 mean it has not been shown yet.
        /// </summary>
        private (int rank, int stamina, bool charging, int language) cruiseHintShown = (-1, 0, false, -1);
        private List<VehicleEntry> offeredCars = new List<VehicleEntry>();

        /// <summary>
        /// Read once, when the class is first used, from the launch options; not readonly, so other
        /// code can change them after start.
        /// </summary>
        private static bool menuOnStart = LaunchOptions.Current.Has("-menu");
        private static bool worldMapOnStart = LaunchOptions.Current.Has("-worldmap");
        /// <summary>
        /// Three x positions for the result columns, read by the same index as column1 to column3
        /// in resultRows.
        /// </summary>
        private static readonly float[] ResultColumns = { 290f, 375f, 465f };
        private string[] menuLabels = Array.Empty<string>();
        private long menuLabelled = -1L;
        private readonly SmoothProgress downloadShown = new SmoothProgress();
        private float downloadTickAt = -1f;
        private float autoMetres = 288f;
        private readonly Cached onlineHeaderLine = new Cached();
        private int modePickOpened = -1;
        private readonly List<(MultiplayerRow row, int value)> multiplayerRows = new List<(MultiplayerRow, int)>();
        private readonly List<string> multiplayerNames = new List<string>();
        private readonly List<string> multiplayerValues = new List<string>();
        private readonly List<string> multiplayerIcons = new List<string>();
        private int songShown = MusicDirector.Started;
        private int namesLanguage = -1;
        private Cached[] threatLabels = Array.Empty<Cached>();
        private static readonly Vector2 ShowroomShift = new Vector2(0.27f, 0.12f);
        private int[] route = Array.Empty<int>();
        private float routeDistance = -1f;
        private float carrierToZone = -1f;
        private int drawnRouteVersion = -1;
        /// <summary>
        /// Both start as empty arrays rather than null, so code can loop over them before any
        /// search has returned.
        /// </summary>
        private IReadOnlyList<LanBeacon.Found> hosts = Array.Empty<LanBeacon.Found>();
        private IReadOnlyList<Cyviro.Net.NetCloud.Listing> listed = Array.Empty<Cyviro.Net.NetCloud.Listing>();
        private string onlineWords = "";
        private string joinCode = "";
        private string codeCopied = "";
        private int onlineWas = -1;
        /// <summary>
        /// Steps of 25 from 50 to 200; the default mouseSensitivity of 100 is the third entry,
        /// index 2.
        /// </summary>
        public static readonly int[] Sensitivities = { 50, 75, 100, 125, 150, 175, 200 };
        /// <summary>
        /// Twelve items in the order the panel lists them; reordering this array reorders the
        /// panel.
        /// </summary>
        private static readonly PauseMenu.Item[] PanelOrder =
        {
            PauseMenu.Item.Multiplayer, PauseMenu.Item.Start, PauseMenu.Item.MapPick, PauseMenu.Item.Private,
            PauseMenu.Item.Mode, PauseMenu.Item.Place, PauseMenu.Item.Route, PauseMenu.Item.Laps,
            PauseMenu.Item.Difficulty, PauseMenu.Item.Cars, PauseMenu.Item.Look, PauseMenu.Item.Weather
        };
        private string nameDraft = "";

        private readonly Cached heldPowerUpLine = new Cached();
        private readonly Cached overdriveLine = new Cached();
        private readonly List<string> quickNames = new List<string>();
        private readonly List<string> quickValues = new List<string>();
        private readonly List<string> quickIcons = new List<string>();
        private ListScreen quickFrom = ListScreen.Flag;

        private readonly Dictionary<string, ArenaData> racePlaces = new Dictionary<string, ArenaData>();
        /// <summary>
        /// The mine flag marks the local player's own row among the result lines.
        /// </summary>
        private readonly List<(string title, string column1, string column2, string column3, bool mine)> resultRows
            = new List<(string, string, string, string, bool)>();
        private float resultsHeight = 170f;
        private Color resultsColor = Color.white;
        private ResultsViewController.Mood resultsMood = ResultsViewController.Mood.Drawn;
        private readonly List<Accolade> accolades = new List<Accolade>();
        private static readonly UnityEngine.GUIContent measure = new UnityEngine.GUIContent();
        private readonly Cached combatStatsLine = new Cached();
        private readonly List<(string Value, string What)> yourStats = new List<(string, string)>();
        private readonly Dictionary<int, (string url, RenderTexture artwork)> seasonPictures = new();
        private readonly HashSet<int> seasonPicturesShown = new();
        private int volume = 4;
        private readonly Cached soundLevel = new Cached();
        private int mouseSensitivity = 100;
        private long settingsLabelled = -1L;
        /// <summary>
        /// settingsRows and the six lists after it are parallel: one settings row uses the same
        /// index in every list, so they must be added to and cleared together.
        /// </summary>
        private readonly List<int> settingsRows = new List<int>();
        private readonly List<string> settingsNames = new List<string>();
        private readonly List<string> settingsValues = new List<string>();
        private readonly List<string> settingsDetails = new List<string>();
        private readonly List<string> settingsIcons = new List<string>();
        private readonly List<bool> settingsSteps = new List<bool>();
        private readonly List<int> settingsLevels = new List<int>();
        private readonly List<VisualElement> themed = new List<VisualElement>();
        private static readonly Color Gold = new Color(1.00f, 0.72f, 0.04f);
        /// <summary>
        /// Fixed at 16 entries and reused, so the standings view never holds more than 16 rows.
        /// </summary>
        private readonly StandingEntry[] standingsBuffer = new StandingEntry[16];
        private readonly Cached standingsHeaderLine = new Cached();
        private readonly Cached distValLine = new Cached();
        private readonly Cached distSubLine = new Cached();
        private string cachedEntranceStreet = "";
        private float cachedBoxContentWidth = 300f;
        private readonly GarageStudioViewController.Strip bayStrip = new GarageStudioViewController.Strip();
        private readonly CarBuild studioBuild = new CarBuild();
        private readonly GarageStudioViewController.Sheet studioSheet = new GarageStudioViewController.Sheet();
        /// <summary>
        /// Both keys start at long.MinValue, so the studio sheet and strip are filled on first use.
        /// </summary>
        private long studioSheetKey = long.MinValue;
        private long studioStripKey = long.MinValue;
        private readonly Cached rpmLine = new Cached();
        private readonly Cached gLatLine = new Cached();
        private readonly Cached gLongLine = new Cached();
        private readonly Cached throttleLine = new Cached();
        private readonly Cached brakeLine = new Cached();
        private readonly Cached matchTimeLine = new Cached();
        private readonly Cached boostPctLine = new Cached();
        private readonly Cached ghostSplitLine = new Cached();
        private readonly Cached comboLine = new Cached();
        private static readonly CarBuild StockBuild = new CarBuild();
        private static readonly Color FlagColor = new Color(1f, 0.65f, 0.12f);
        private static readonly Color ZoneColor = new Color(0.20f, 1.00f, 0.55f);
        /// <summary>
        /// Taken from the arena's own hot colour, so the HUD marker and the arena always match.
        /// </summary>
        private static readonly Color HotZoneColor = PrototypeArena.HotColor;
        private static readonly Color LossColor = new Color(1f, 0.38f, 0.30f);
        private static readonly Color ShieldColor = new Color(0.35f, 0.75f, 1f);
        private static readonly Color ImmuneColor = new Color(0.85f, 0.95f, 1f);
        private static readonly Color SoftColor = new Color(0.82f, 0.84f, 0.88f);
        private static readonly Color NeonCyan = new Color(0f, 0.94f, 1f);
        private static readonly Color NeonCyanGlow = new Color(0.45f, 0.97f, 1f);

        private static readonly Color NeonMagenta = new Color(1f, 0.165f, 0.52f);
        private static readonly Color NeonMagentaGlow = new Color(1f, 0.45f, 0.7f);
        private static readonly Color NeonViolet = new Color(0.7f, 0.28f, 1f);
        private static readonly Color TokyoAmber = new Color(1f, 0.72f, 0f);
        private static readonly Color TokyoAmberGlow = new Color(1f, 0.86f, 0.3f);
        private static readonly Color MidnightDarkBg = new Color(0.043f, 0.031f, 0.094f, 0.9f);
        private static readonly Color MidnightPanelEdge = new Color(0f, 0.94f, 1f, 0.45f);
        private static readonly Color CyberMuted = new Color(1f, 1f, 1f, 0.65f);                                // rgba(255,255,255,.65)
        private static readonly Color CyberSub = new Color(0.42f, 0.52f, 0.65f, 0.75f);
        /// <summary>
        /// The telemetry colours alias the Tokyo and Midnight colours, so changing those changes
        /// both palettes.
        /// </summary>
        private static readonly Color TelemetryAmber = TokyoAmber;
        private static readonly Color TelemetryAmberGlow = TokyoAmberGlow;
        private static readonly Color TelemetryDarkBg = MidnightDarkBg;
        private static readonly Color TelemetryPanelEdge = MidnightPanelEdge;
        private readonly StringBuilder builder = new StringBuilder(128);
        private float hudScale = 1f;

        /// <summary>
        /// Keyed by string identity, not content, through SameString: two equal strings held in
        /// different objects get separate entries. It is static, so all HUD instances share it and
        /// the strip builder beside it.
        /// </summary>
        private static readonly Dictionary<string, string> stripped = new Dictionary<string, string>(SameString.Instance);
        private static readonly StringBuilder strip = new StringBuilder(128);
        /// <summary>
        /// Keeps only the parts whose value is nonzero and joins their text with " · "; if every
        /// value is zero or no parts are given, the none text is returned. Example: Named("Stock",
        /// (0, "Turbo"), (2, "Nitro"), (1, "Wing")) gives "Nitro · Wing".
        /// </summary>
        internal static string Named(string none, params (int value, string text)[] parts)
        {
            return parts.Any(p => p.value != 0) ? string.Join(" · ", parts.Where(p => p.value != 0).Select(p => p.text)) : none;
        }
        /// <summary>
        /// Joins the names of the current garage decor Style and Tint slots with " · ".
        /// </summary>
        internal static string FormatHomeFormAndSize() { return GarageDecor.NameOf(GarageDecor.Slot.Style, Garage.Data.Decor.Style) + " · " + GarageDecor.NameOf(GarageDecor.Slot.Tint, Garage.Data.Decor.Tint); }
        /// <summary>
        /// Five lines, ordered from the gentlest bots to the fastest, read by level index, so the
        /// order must follow the levels.
        /// </summary>
        private static readonly string[] BotLevelDetail =
        {
            N("Bots drive slower and leave you alone"),
            N("Bots drive at full pace and go for the flag"),
            N("Bots corner harder, think faster and hunt from further off"),
            N("Hard's bots with more grip and stronger engines"),
            N("The fastest bots: every moment counts")
        };
        private static readonly string[] ContrastNames = { N("Normal"), N("High"), N("Highest") };
        /// <summary>
        /// Stores a chosen value only when the item is owned. A per-car kind is kept only if a car
        /// is given; other kinds are kept even with a null car. Example: PerCar true and car null
        /// keeps nothing.
        /// </summary>
        private void Wear(int kind, PauseMenu.Item item, int value, StyleKind[] kinds, string car)
        {
            if (Owned(item))
            {
                if (car != null || !kinds[kind].PerCar) { kinds[kind].Keep(value, car); }
            }
        }
        /// <summary>
        /// Counts with realtimeSinceStartup, which ignores Time.timeScale, so the wait still ends
        /// while the game is paused; a zero or negative time ends without yielding a frame.
        /// </summary>
        internal static IEnumerator Wait(float seconds)
		{
			float until = Time.realtimeSinceStartup + seconds;
			while (Time.realtimeSinceStartup < until) { yield return null; }
		}
		/// <summary>
		/// Waits for the end of the frame so rendering is finished before Still is called, then
		/// yields one further frame.
		/// </summary>
		internal static IEnumerator Shot(string name)
		{
			yield return new WaitForEndOfFrame();
			Still(name);
			yield return null;
		}
		/// <summary>
		/// Compares strings by reference, and RuntimeHelpers.GetHashCode gives the identity hash
		/// rather than the string's content hash, so both halves agree that only the same object
		/// matches.
		/// </summary>
		private sealed class SameString : IEqualityComparer<string>
        {
            public static readonly SameString Instance = new SameString();
            public bool Equals(string a, string b) { return ReferenceEquals(a, b); }
            public int GetHashCode(string value) { return RuntimeHelpers.GetHashCode(value); }
        }
        /// <summary>
        /// Caches one formatted line together with the key and language it was built for. Stale
        /// records the new key and Loc.Version as it returns true, so a caller that gets true must
        /// call Set, or Text stays outdated while later checks return false. Example: Stale(42)
        /// first returns true, then false for 42 again, then true once the language version
        /// changes.
        /// </summary>
        private sealed class Cached
        {
            public string Text { get; private set; } = "";
            /// <summary>
            /// int.MinValue and language -1 make the first Stale call return true for any other
            /// key.
            /// </summary>
            private int key = int.MinValue;
            private int language = -1;
            public bool Stale(int key)
            {
                if (this.key == key && language == Loc.Version) { return false; }
                this.key = key;
                language = Loc.Version;
                return true;
            }
            public void Set(string text) { Text = text; }
        }

        /// <summary>
        /// Profiler markers for sampling HUD and minimap work under these names.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker HudMarker = new Unity.Profiling.ProfilerMarker("Cyviro.Hud");
        private static readonly Unity.Profiling.ProfilerMarker MinimapMarker = new Unity.Profiling.ProfilerMarker("Cyviro.Minimap");
    }
}
