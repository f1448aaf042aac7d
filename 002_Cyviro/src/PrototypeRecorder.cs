using System.IO;
using System.Text;
using Cyviro.Core;

namespace Cyviro {
    /// <summary>
    /// Writes a match's frames to disk as numbered JPEGs.
    /// <c>Time.captureDeltaTime</c> makes every rendered frame one 1/fps step of
    /// game time, so the recording follows match time however fast the machine
    /// can draw.
    ///
    /// <c>events.txt</c> is the match's own journal, stamped with frame and
    /// match time — the sync point against the frames.
    /// </summary>
    public sealed class PrototypeRecorder : UnityEngine.MonoBehaviour {
        public static string Folder;
        public static int Fps = 30;
        public static float From = 26;
        public static float For = 30;

        PrototypeArena arena;
        int frame;
        int seen = -1;
        readonly StringBuilder events = new StringBuilder();

        /// <summary>
        /// The command line's half of the switch: a folder, the pace, and where
        /// along the match to start taking it. A missing or non-positive number
        /// keeps the default.
        /// </summary>
        public static void ReadCommandLine(LaunchOptions options) {
            // NaN and non-positive values fail the greater-than test, so they keep the fallback as
            // well.
            float Number(string flag, float fallback) {
                if (!options.TryFloat(flag, out var value) || !(value > 0)) {
                    return fallback;
                }
                return value;
            }
            // Set even when the flag is absent, so Folder can end up null.
            Folder = options.Value("-record");
            // Rounded, then held to 10 to 120 frames a second: 240 records at 120, 0.4 at 10.
            Fps = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(Number("-recordfps", Fps)), 10, 120);
            From = Number("-recordfrom", From);
            For = Number("-recordfor", For);
        }

        void Start() {
            arena = GetComponent<PrototypeArena>();
            // Created before the first frame is written; it does nothing when the folder exists
            // already.
            Directory.CreateDirectory(Folder);
            // With vsync and the frame cap off, frames come as fast as the machine can render,
            // while captureDeltaTime keeps game time fixed per frame.
            UnityEngine.QualitySettings.vSyncCount = 0;
            UnityEngine.Application.targetFrameRate = -1;
            UnityEngine.Time.captureDeltaTime = 1f / Fps;
            events.AppendLine($"# {arena.Arena?.Name ?? "fixture"}, {arena.Vehicles.Count} cars, {Fps} fps, from {From} s for {For} s of match time");
            events.AppendLine("# frame  match-s  event  car  other  P1-involved");
            StartCoroutine(Film());
        }

        System.Collections.IEnumerator Film() {
            var end = new UnityEngine.WaitForEndOfFrame();
            while (true) {
                yield return end;
                var session = arena.Session;
                // The window is [From, From + For) of match time; an earlier match end still ends the
                // recording and writes the journal, with the events that ended it.
                if (session.Phase == MatchPhase.MatchEnded || session.Elapsed >= From + For) {
                    if (session.Phase == MatchPhase.MatchEnded && seen >= 0) Note(session);
                    break;
                }
                if (session.Elapsed < From) {
                    continue;
                }
                // The event cursor starts at the first frame inside the window, so events before
                // From never appear in the journal.
                if (seen < 0) {
                    seen = session.History.Count;
                }
                // One image per captureDeltaTime of match time.
                var image = UnityEngine.ScreenCapture.CaptureScreenshotAsTexture();
                // The frame is numbered before it is written, so files start at frame-00001,
                // counting the same frame Note stamps.
                File.WriteAllBytes(Path.Combine(Folder, $"frame-{++frame:00000}.jpg"), image.EncodeToJPG(92));
                // The screenshot texture is a fresh object each frame and is destroyed at once so
                // they do not pile up over a long take.
                UnityEngine.Object.Destroy(image);
                Note(session);
            }
            File.WriteAllText(Path.Combine(Folder, "events.txt"), events.ToString());
            UnityEngine.Debug.Log($"[Cyviro] Recorded {frame} frames at {Fps} fps to {Folder}");
            // Restores normal frame timing before quitting, for when Quit does not end play at
            // once, as in the editor.
            UnityEngine.Time.captureDeltaTime = 0;
            UnityEngine.Application.Quit();
        }

        void Note(MatchSession session) {
            var history = session.History;
            // Walks every new history entry once, keeping only the listed kinds, so the cursor
            // never misses one or repeats it.
            while (seen < history.Count) {
                var entry = history[seen];
                if (entry.Kind == MatchEventKind.FlagAcquired || entry.Kind == MatchEventKind.FlagDropped || entry.Kind == MatchEventKind.FlagStolen || entry.Kind == MatchEventKind.FlagCaptured
                    || entry.Kind == MatchEventKind.VehicleRammed || entry.Kind == MatchEventKind.MatchEnded) {
                    var involving1 = entry.ParticipantId == arena.LocalParticipant || entry.OtherParticipantId == arena.LocalParticipant;
                    // Invariant culture keeps the decimal point a dot on any machine, so the
                    // columns parse the same everywhere.
                    events.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,6}  {1,7:0.0}  {2,-13} {3,4} {4,6}  {5}",
                        frame, entry.Time, entry.Kind, entry.ParticipantId.HasValue ? $"P{entry.ParticipantId + 1}" : "-", entry.OtherParticipantId.HasValue ? $"P{entry.OtherParticipantId + 1}" : "-", involving1 ? "yes" : ""));
                }
                seen++;
            }
        }
    }
}
