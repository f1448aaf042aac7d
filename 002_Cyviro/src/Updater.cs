using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Networking;
using HDebug = UnityEngine.Debug;
using SApp = UnityEngine.Application;
using SEnv = System.Environment;
using SLoc = Cyviro.Core.Loc;
using SRuntimePlatform = UnityEngine.RuntimePlatform;

namespace Cyviro
{
    /// <summary>The new version, found, fetched, and installed. Silent unless there is one.</summary>
    public sealed class Updater : MonoBehaviour
    {
        /// <summary>
        /// Checking and Working are the busy states, and Check ignores calls made during them.
        /// Failed keeps the release, so Retry can return to Available without asking the feed
        /// again.
        /// </summary>
        public enum Stage { Idle, Checking, UpToDate, Available, Working, Ready, Failed }
        public enum MoveStage { None, Moving, Failed }

        /// <summary>Whether this copy is the Steam release.</summary>
        public const bool Steam = false;

        /// <summary>The answer to "is there an update?", as a small file host can give it.</summary>
        public const string DefaultFeed = "https://updates.example/appcast.json";

        /// <summary>The team a new version must be signed by. An update signed by anyone else is not installed.</summary>
        public const string Team = "YOUR_TEAM_ID";

        /// <summary>
        /// Field names must match the feed's JSON keys exactly, because JsonUtility maps by name. A
        /// missing key leaves the field null or zero. The top-level url and sha256 describe the Mac
        /// zip, and windows describes the installer.
        /// </summary>
        [Serializable]
        sealed class Release
        {
            public string version, url, sha256, team;
            public string minimumSystemVersion;
            public long size;
            public Installer windows;
        }

        [Serializable]
        sealed class Installer
        {
            public string url, sha256;
            public long size;
        }

        /// <summary>Cyviro unpacks a fresh download, outside where it is running, and then this copy quits.</summary>
        const string StagedName = ".Cyviro-update";

        public Stage State { get; private set; } = Stage.Idle;
        public float Progress { get; private set; }
        public string Offered { get; private set; } = "";
        public string Problem { get; private set; } = "";

        /// <summary>A question about where Cyviro is installed, on its own track.</summary>
        public MoveStage Moving { get; private set; } = MoveStage.None;

        /// <summary>Whether Cyviro is running from somewhere it should not: a translocated or mounted image, or Downloads.</summary>
        public bool MoveOffered => misplaced && Moving != MoveStage.Moving;

        /// <summary>
        /// One per process. Shared creates it on first use, on an object that survives scene loads.
        /// </summary>
        static Updater shared;
        Release release;
        string staged;
        bool misplaced;

        /// <summary>The states in which an update is on offer or under way.</summary>
        public static bool Offers(Stage stage) =>
            stage == Stage.Available || stage == Stage.Working || stage == Stage.Ready || stage == Stage.Failed;
        public static Updater Shared
        {
            get
            {
                // Unity's != also treats a destroyed component as null, so a destroyed updater is
                // replaced by a new one.
                if (shared != null) return shared;
                var go = new GameObject("Updater");
                DontDestroyOnLoad(go);
                return shared = go.AddComponent<Updater>();
            }
        }

        /// <summary>Whether an update is left to the browser rather than done here.</summary>
        public static bool ByBrowser => false;

        /// <summary>
        /// The version a feed offers when it is newer than <paramref name="current"/> and has
        /// something to download for this platform; otherwise null.
        /// </summary>
        public static string OfferedIn(string feed, string current, bool windows)
        {
            Release release;
            // Malformed JSON throws, and that counts as no offer. A null feed is parsed as an
            // empty string.
            try { release = JsonUtility.FromJson<Release>(feed ?? ""); }
            catch (Exception) { return null; }
            // A version that is equal, older, or not purely digits offers nothing. For example,
            // feed "1.2" against current "1.2.0" compares equal and gives null.
            if (release == null || string.IsNullOrEmpty(release.version) || !Newer(release.version, current)) return null;
            // Windows is offered only its own installer entry. The top-level url is never used for
            // it.
            if (windows) return release.windows != null && !string.IsNullOrEmpty(release.windows.url)
                ? release.version : null;
            return !string.IsNullOrEmpty(release.url) ? release.version : null;
        }

        static string Feed => LaunchOptions.Current.Value("-feed") ?? DefaultFeed;
        static string Bundle => BundleAt(SApp.dataPath);

        /// <summary>Where <c>Cyviro.app</c> is, found by walking up from <c>Cyviro.app/Contents/Resources/Data</c>.</summary>
        public static string BundleAt(string dataPath)
        {
            // Walks up the parents to the first folder whose name ends in .app, ignoring case. For
            // example, "/Applications/Cyviro.app/Contents/Resources/Data" gives
            // "/Applications/Cyviro.app". With no such folder, as on Windows, the result is empty.
            for (var there = string.IsNullOrEmpty(dataPath) ? null : new DirectoryInfo(dataPath);
                 there != null; there = there.Parent)
                if (there.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return there.FullName;
            return "";
        }

        /// <summary>Only a Mac or Windows standalone updates itself, and only when someone is there to start it.</summary>
        public static bool Possible =>
            (SApp.platform == SRuntimePlatform.OSXPlayer || SApp.platform == SRuntimePlatform.WindowsPlayer) &&
            !SApp.isBatchMode && PrototypeBenchmark.Seconds <= 0 && PrototypeRecorder.Folder == null;

        void Start()
        {
            // When an update is not possible, misplaced stays false, so no move is offered either.
            if (!Possible) return;
            var bundle = Bundle;
            var parent = string.IsNullOrEmpty(bundle) ? null : Directory.GetParent(bundle);
            // Writability is probed on the folder holding the bundle. A read-only mounted image
            // counts as misplaced, and a writable volume does not.
            misplaced = Misplaced(bundle, SEnv.GetEnvironmentVariable("HOME"),
                !string.IsNullOrEmpty(bundle) && parent != null && Writable(parent.FullName));
            Check();
        }

        /// <summary>
        /// Somewhere Cyviro should move out of: a translocated read-only image, a mounted one,
        /// or Downloads. Where it lives already, and Windows, are left alone.
        /// </summary>
        public static bool Misplaced(string bundle, string home, bool writable)
        {
            if (string.IsNullOrEmpty(bundle)) return false;
            if (bundle.Contains("/AppTranslocation/")) return true;
            if (bundle.StartsWith("/Volumes/", StringComparison.Ordinal) && !writable) return true;
            // TrimEnd lets HOME match with or without a trailing slash. The comparison is ordinal,
            // so a difference in case does not match.
            return !string.IsNullOrEmpty(home) &&
                   bundle.StartsWith(home.TrimEnd('/') + "/Downloads/", StringComparison.Ordinal);
        }

        /// <summary>Applications for everyone when it can be written to, otherwise the user's own.</summary>
        public static string ApplicationsFor(string home, bool sharedWritable) =>
            sharedWritable ? "/Applications" : Path.Combine(home ?? "", "Applications");

        /// <summary>
        /// Copy this bundle to Applications, open the copy, and let this one go. Never replaces a
        /// newer copy that is already there, and never runs over one still running from a mount.
        /// </summary>
        public void Move()
        {
            if (!MoveOffered) return;
            StartCoroutine(MovingToApplications());
        }

        IEnumerator MovingToApplications()
        {
            // Clears an earlier failure so its message does not show during the new attempt.
            Moving = MoveStage.Moving; Problem = "";
            var app = Bundle;
            var directory = ApplicationsFor(SEnv.GetEnvironmentVariable("HOME"), Writable("/Applications"));
            try { Directory.CreateDirectory(directory); }
            catch (Exception error) { FailMove(SLoc.F("Could not open {0}: {1}", directory, error.Message)); yield break; }
            var target = Path.Combine(directory, "Cyviro.app");
            var existing = VersionOf(target);
            // Equal or newer counts as "already there". An empty version means no copy is there or
            // its plist could not be read, and the copy goes ahead. Empty staging tells the script
            // to open the target without replacing it.
            if (!string.IsNullOrEmpty(existing) && !Newer(SApp.version, existing))
            {
                // A newer Cyviro already lives there. Open it and step out of the way.
                Relaunch(target, "", VolumeOf(app));
                yield break;
            }
            // Copies into a hidden sibling first. The target is replaced only by the script, only
            // after the copy has finished and this process has exited.
            var staging = Path.Combine(directory, ".Cyviro-move.app");
            // ditto copies the bundle and keeps its signature and attributes intact.
            Process copy;
            try
            {
                // Removes leftovers of an earlier failed move so ditto does not merge into them.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                copy = Process.Start(new ProcessStartInfo("/usr/bin/ditto", "\"" + app + "\" \"" + staging + "\"")
                    { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (Exception error) { FailMove(SLoc.F("Could not copy Cyviro: {0}", error.Message)); yield break; }
            while (copy != null && !copy.HasExited) yield return null;
            if (copy == null || copy.ExitCode != 0 || !Directory.Exists(staging))
            { FailMove(SLoc.T("Could not copy Cyviro into Applications.")); yield break; }
            Relaunch(target, staging, VolumeOf(app));
        }

        /// <summary>Writes the move script, starts it, and lets this copy quit; anything unsafe leaves it running.</summary>
        void Relaunch(string target, string staging, string volume)
        {
            // Script arguments are: this process id, target, staging, volume, and "open". The
            // script waits for the id to exit before touching anything.
            var hand = Path.Combine(SApp.temporaryCachePath, "move.sh");
            try
            {
                File.WriteAllText(hand, MoveScript);
                Run("/bin/chmod", "+x \"" + hand + "\"", out _);
                Process.Start(new ProcessStartInfo("/bin/sh",
                        string.Format("\"{0}\" {1} \"{2}\" \"{3}\" \"{4}\" open",
                            hand, Process.GetCurrentProcess().Id, target, staging, volume))
                    { UseShellExecute = false });
                HDebug.Log("[Cyviro] Moving to " + target + "; this copy quits and that one opens.");
                // Quit is reached only once the script has started. Any exception leaves this copy
                // running, with Moving set to Failed.
                SApp.Quit();
            }
            catch (Exception error) { FailMove(SLoc.F("Could not hand over to the copy: {0}", error.Message)); }
        }

        /// <summary>
        /// Empty when the folder is missing or PlistBuddy fails. Callers treat empty as "no copy
        /// there".
        /// </summary>
        static string VersionOf(string app)
        {
            if (!Directory.Exists(app)) return "";
            if (!Run("/usr/libexec/PlistBuddy",
                    "-c \"Print :CFBundleShortVersionString\" \"" + Path.Combine(app, "Contents", "Info.plist") + "\"",
                    out var output)) return "";
            return output.Trim();
        }

        /// <summary>/Volumes/&lt;name&gt; for a running mount, so it can be ejected once the copy has moved.</summary>
        static string VolumeOf(string app)
        {
            if (string.IsNullOrEmpty(app) || !app.StartsWith("/Volumes/", StringComparison.Ordinal)) return "";
            // For example, "/Volumes/Cyviro/Cyviro.app" gives "/Volumes/Cyviro". With no slash
            // after the volume name, the result is empty.
            var end = app.IndexOf('/', "/Volumes/".Length);
            return end > 0 ? app.Substring(0, end) : "";
        }

        void FailMove(string why)
        {
            Problem = why;
            Moving = MoveStage.Failed;
            HDebug.LogWarning("[Cyviro] Move stopped: " + why);
        }

        public void Check()
        {
            if (!Possible || State == Stage.Checking || State == Stage.Working) return;
            StartCoroutine(Checking());
        }

        IEnumerator Checking()
        {
            State = Stage.Checking;
            Problem = "";
            using (var request = UnityWebRequest.Get(Feed))
            {
                // Seconds. A timeout lands in the failure branch below, like being offline.
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Problem stays empty, so a failed check shows nothing to the player.
                    State = Stage.Idle;   // offline is not news
                    HDebug.Log("[Cyviro] No answer from the update feed: " + request.error);
                    yield break;
                }
                // A parse failure leaves release null, and the check then ends in Idle, not
                // UpToDate.
                try { release = JsonUtility.FromJson<Release>(request.downloadHandler.text); }
                catch (Exception error)
                {
                    release = null;
                    HDebug.Log("[Cyviro] The update feed did not parse: " + error.Message);
                }
                var onWindows = SApp.platform == SRuntimePlatform.WindowsPlayer;
                // A null here means nothing newer with a download for this platform.
                if (release != null && OfferedIn(request.downloadHandler.text, SApp.version, onWindows) == null)
                {
                    State = Stage.UpToDate;
                    yield break;
                }
            }
            var url = SApp.platform == SRuntimePlatform.WindowsPlayer ? release?.windows?.url : release?.url;
            // On Windows a missing hash means no offer. On the Mac a missing hash is allowed, and
            // the unpacked bundle still has to pass Trustworthy.
            if (release == null || string.IsNullOrEmpty(release.version) || string.IsNullOrEmpty(url) ||
                (SApp.platform == SRuntimePlatform.WindowsPlayer && string.IsNullOrEmpty(release.windows?.sha256)))
            {
                // Never offers what it cannot fetch and check.
                State = Stage.Idle;
                yield break;
            }
            if (Newer(release.version, SApp.version))
            {
                Offered = release.version;
                State = Stage.Available;
                HDebug.Log("[Cyviro] Version " + release.version + " is out; this is " + SApp.version + ".");
            }
            else State = Stage.UpToDate;
        }

        /// <summary>Dotted numbers, bigger wins. Only digits count, so no pre-release suffix gets through.</summary>
        public static bool Newer(string candidate, string current)
        {
            // Only one to four dotted groups of one to six digits pass, so "1.2.3-beta" or "v1.2"
            // is never newer. Six digits keep each part within int range. The current version is
            // not checked, and a part that fails to parse counts as 0.
            if (!Regex.IsMatch(candidate ?? "", @"^\d{1,6}(\.\d{1,6}){0,3}$")) return false;
            var wanted = (candidate ?? "").Split('.');
            var have = (current ?? "").Split('.');
            // Missing parts count as 0, so "1.2.1" beats "1.2". Parts compare as numbers: "1.10"
            // is newer than "1.9" because 10 > 9.
            for (var part = 0; part < Math.Max(wanted.Length, have.Length); part++)
            {
                int.TryParse(part < wanted.Length ? wanted[part] : "0", out var want);
                int.TryParse(part < have.Length ? have[part] : "0", out var had);
                if (want != had) return want > had;
            }
            // Equal versions are not newer.
            return false;
        }

        /// <summary>
        /// Downloads the agreed version, checks who signed it and that it arrived intact, and
        /// leaves it ready to be put in place the next time Cyviro quits.
        /// </summary>
        public void Install()
        {
            // Only from Available, so a second call while Working does nothing.
            if (State != Stage.Available || release == null) return;
            StartCoroutine(Installing());
        }

        public void Retry()
        {
            if (State != Stage.Failed || release == null) return;
            // Moving back to Available is what lets Install's guard pass.
            State = Stage.Available;
            Install();
        }

        IEnumerator Installing()
        {
            State = Stage.Working;
            Progress = 0;
            var isWindows = SApp.platform == SRuntimePlatform.WindowsPlayer;
            // Windows has no bundle to replace; its installer is started at quit instead.
            if (!isWindows)
            {
                // If Cyviro cannot replace itself it says so BEFORE downloading.
                var bundle = Bundle;
                var folder = string.IsNullOrEmpty(bundle) ? null : Directory.GetParent(bundle)?.FullName;
                if (string.IsNullOrEmpty(bundle) || string.IsNullOrEmpty(folder) || !Writable(folder))
                {
                    Fail("Cyviro cannot update itself where it is installed. Move it to Applications and try again.");
                    yield break;
                }
            }
            var work = Path.Combine(SApp.temporaryCachePath, "update");
            try
            {
                // Removes any earlier download so the unpack and checks below see only this one.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);
            }
            catch (Exception error) { Fail("Could not make room for the download: " + error.Message); yield break; }

            var source = isWindows ? release.windows?.url : release.url;
            if (string.IsNullOrEmpty(source)) { Fail("No update download address found."); yield break; }
            var file = isWindows
                ? Path.Combine(work, "Cyviro-" + release.version + "-windows-setup.exe")
                : Path.Combine(work, "Cyviro.zip");
            using (var request = UnityWebRequest.Get(source))
            {
                request.downloadHandler = new DownloadHandlerFile(file);
                request.timeout = 600;
                var sending = request.SendWebRequest();
                // Polled instead of yielded on directly, so Progress follows the download frame by
                // frame.
                while (!sending.isDone)
                {
                    Progress = request.downloadProgress;
                    yield return null;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Fail("The download failed: " + request.error);
                    yield break;
                }
            }
            Progress = 1;

            var expected = isWindows ? release.windows?.sha256 : release.sha256;
            // The Windows installer is never kept without a hash to compare against. On the Mac,
            // an empty hash skips the comparison below.
            if (isWindows && string.IsNullOrEmpty(expected))
            {
                Fail("The download did not arrive intact.");
                yield break;
            }
            // Digest gives lowercase hex, so case is ignored in case the feed's hash is uppercase.
            if (!string.IsNullOrEmpty(expected) && !Digest(file).Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                Fail("The download did not arrive intact.");
                yield break;
            }

            if (isWindows)
            {
                // On Windows the installer is kept as downloaded and only started at quit.
                staged = file;
                State = Stage.Ready;
                HDebug.Log("[Cyviro] " + release.version + " installer is ready and will run on quit.");
                yield break;
            }

            // Extracts the zip into the same work folder. On failure, unpackFailure holds the
            // tool's output.
            if (!Run("/usr/bin/ditto", "-x -k \"" + file + "\" \"" + work + "\"", out var unpackFailure))
            {
                Fail("Could not unpack it: " + unpackFailure);
                yield break;
            }
            // The archive must hold Cyviro.app at its top level.
            var fresh = Path.Combine(work, "Cyviro.app");
            if (!Directory.Exists(fresh)) { Fail("The download did not contain Cyviro."); yield break; }

            if (!Trustworthy(fresh, out var why)) { Fail(why); yield break; }

            // staged points into the temporary cache, and the swap at quit copies from there.
            staged = fresh;
            State = Stage.Ready;
            HDebug.Log("[Cyviro] " + release.version + " is ready and will be put in place on quit.");
        }

        /// <summary>
        /// Whether a bundle is genuinely Cyviro's: its signature verifies, it is signed by the
        /// expected team, and Gatekeeper accepts it. The team check is the real one; a download
        /// signed by anyone else is refused even if its own signature is good.
        /// </summary>
        public static bool Trustworthy(string app, out string why)
        {
            // --deep --strict covers nested code too. Any nonzero exit refuses the bundle.
            if (!Run("/usr/bin/codesign", "--verify --deep --strict \"" + app + "\"", out var verification))
            {
                why = "The new version's signature is not valid, so it was not installed.";
                HDebug.LogWarning("[Cyviro] codesign refused the download: " + verification);
                return false;
            }
            // These details are used only in the log line below.
            Run("/usr/bin/codesign", "-dv --verbose=2 \"" + app + "\"", out var details);
            var team = TeamOf(app);
            // Ordinal comparison. A signature without a TeamIdentifier line gives an empty team.
            if (team != Team)
            {
                why = "The new version was signed by someone else, so it was not installed.";
                HDebug.LogWarning("[Cyviro] Signed by team '" + team + "', which is not " + Team + ". " + details);
                return false;
            }
            // Gatekeeper's own verdict.
            if (!Run("/usr/sbin/spctl", "-a -t exec \"" + app + "\"", out var gatekeeper))
            {
                why = "macOS would not accept the new version, so it was not installed.";
                HDebug.LogWarning("[Cyviro] spctl refused the download: " + gatekeeper);
                return false;
            }
            why = "";
            return true;
        }

        static string TeamOf(string app)
        {
            // Run joins stdout and stderr, so the line is found whichever stream carries it.
            Run("/usr/bin/codesign", "-dv --verbose=2 \"" + app + "\"", out var output);
            foreach (var line in (output ?? "").Split('\n'))
                if (line.StartsWith("TeamIdentifier=")) return line.Substring("TeamIdentifier=".Length).Trim();
            return "";
        }

        /// <summary>Puts the downloaded version in place once this one has let go of it.</summary>
        void OnApplicationQuit()
        {
            // Only Ready means the download passed every check.
            if (State != Stage.Ready || string.IsNullOrEmpty(staged)) return;
            if (SApp.platform == SRuntimePlatform.WindowsPlayer)
            {
                var hand = Path.Combine(SApp.temporaryCachePath, "update.cmd");
                try
                {
                    File.WriteAllText(hand, WindowsUpdateScript);
                    // The whole command after /c is wrapped in one more pair of quotes, so cmd's
                    // quote stripping leaves the quoted script path and argument intact.
                    Process.Start(new ProcessStartInfo("cmd.exe",
                            string.Format("/c \"\"{0}\" {1} \"{2}\"\"",
                                hand, Process.GetCurrentProcess().Id, staged))
                        { UseShellExecute = false, CreateNoWindow = true });
                }
                catch (Exception error) { HDebug.LogWarning("[Cyviro] Could not start the Windows update: " + error.Message); }
                return;
            }
            // An empty bundle fails the script's *.app check, so nothing is removed.
            var bundle = Bundle;
            var hand2 = Path.Combine(SApp.temporaryCachePath, "swap.sh");
            try
            {
                File.WriteAllText(hand2, SwapScript);
                Run("/bin/chmod", "+x \"" + hand2 + "\"", out _);
                Process.Start(new ProcessStartInfo("/bin/sh",
                        string.Format("\"{0}\" {1} \"{2}\" \"{3}\" open",
                            hand2, Process.GetCurrentProcess().Id, staged, bundle))
                    { UseShellExecute = false });
            }
            catch (Exception error) { HDebug.LogWarning("[Cyviro] Could not start the swap: " + error.Message); }
        }

        /// <summary>
        /// Polls the process id every 0.2 s until it is gone. Both paths must end in .app.
        /// Quarantine is removed so the moved copy is not translocated again. The volume is
        /// detached last, after the copy has opened.
        /// </summary>
        public const string MoveScript = @"#!/bin/sh
while kill -0 ""$1"" 2>/dev/null; do sleep 0.2; done
target=""$2""; staging=""$3""; volume=""$4""
case ""$target"" in *.app) ;; *) exit 1 ;; esac
if [ -n ""$staging"" ]; then
  case ""$staging"" in *.app) ;; *) exit 1 ;; esac
  [ -d ""$staging"" ] || exit 1
  rm -rf ""$target"" || exit 1
  mv ""$staging"" ""$target"" || exit 1
fi
/usr/bin/xattr -dr com.apple.quarantine ""$target"" 2>/dev/null
[ ""$5"" = open ] && /usr/bin/open ""$target""
[ -n ""$volume"" ] && /usr/bin/hdiutil detach ""$volume"" -quiet 2>/dev/null
exit 0
";

        /// <summary>Waits for this copy to quit, then starts the downloaded installer.</summary>
        public const string WindowsUpdateScript =
            "@echo off\r\n" +
            "setlocal\r\n" +
            "set PID=%~1\r\n" +
            "set SETUP=%~2\r\n" +
            "if \"%PID%\"==\"\" exit /b 1\r\n" +
            "if \"%SETUP%\"==\"\" exit /b 1\r\n" +
            "if not exist \"%SETUP%\" exit /b 1\r\n" +
            ":wait_loop\r\n" +
            "timeout /t 1 /nobreak >nul 2>&1 || ping 127.0.0.1 -n 2 >nul\r\n" +
            "tasklist /FI \"PID eq %PID%\" 2>nul | findstr /i \"%PID%\" >nul\r\n" +
            "if not errorlevel 1 goto wait_loop\r\n" +
            "start \"\" \"%SETUP%\"\r\n" +
            "exit 0\r\n";

        /// <summary>
        /// Copies into a hidden sibling first, so the old bundle is removed only once a full copy
        /// sits beside it and the final mv is a rename within one folder. The target must already
        /// exist.
        /// </summary>
        public const string SwapScript = @"#!/bin/sh
while kill -0 ""$1"" 2>/dev/null; do sleep 0.2; done
staged=""$2""; target=""$3""; holding=""$(dirname ""$target"")/.Cyviro-update""
case ""$target"" in *.app) ;; *) exit 1 ;; esac
[ -d ""$target"" ] || exit 1
case ""$staged"" in *.app) ;; *) exit 1 ;; esac
rm -rf ""$holding"" || exit 1
/usr/bin/ditto ""$staged"" ""$holding"" || exit 1
rm -rf ""$target"" || exit 1
mv ""$holding"" ""$target"" || exit 1
/usr/bin/xattr -dr com.apple.quarantine ""$target"" 2>/dev/null
[ ""$4"" = open ] && /usr/bin/open ""$target""
exit 0
";

        void Fail(string why)
        {
            Problem = why;
            State = Stage.Failed;
            HDebug.LogWarning("[Cyviro] Update stopped: " + why);
        }

        /// <summary>
        /// Probes by actually creating and deleting a file. Any exception, such as on a read-only
        /// mount, means not writable.
        /// </summary>
        static bool Writable(string folder)
        {
            try
            {
                var probe = Path.Combine(folder, ".cyviro-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        static string Digest(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Runs a tool to the end, with its output. Never throws; a launch failure is simply an answer.</summary>
        static bool Run(string tool, string arguments, out string output)
        {
            output = "";
            try
            {
                var start = new ProcessStartInfo(tool, arguments)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(start))
                {
                    // Process.Start can return null without throwing.
                    if (process == null) return false;
                    output = (process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd()).Trim();
                    // Waits at most two minutes. A tool still running after that counts as
                    // failure.
                    process.WaitForExit(120000);
                    return process.HasExited && process.ExitCode == 0;
                }
            }
            catch (Exception error) { output = error.Message; return false; }
        }
    }
}
