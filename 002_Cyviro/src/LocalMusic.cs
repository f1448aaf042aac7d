using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Cyviro
{
    /// <summary>
    /// Music that lives on the player's machine instead of inside the game — a
    /// folder of `.ogg` / `.wav` / `.mp3` / `.aif` / `.flac` files.
    ///
    /// Reads and shuffles the folder in the background, turns paths into
    /// `file://` addresses and extensions into clip types, drops a song that
    /// will not play, and opens the system folder dialog through PowerShell.
    /// </summary>
    public static class LocalMusic
    {
        /// <summary>The most songs one folder read keeps.</summary>
        public const int MaxSongs = 2000;

        /// <summary>
        /// Matched case-insensitively, in this order. Both `.aif` and `.aiff` map to AIFF.
        /// </summary>
        static readonly (string, AudioType)[] Kinds =
        {
            (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG),
            (".aif", AudioType.AIFF), (".aiff", AudioType.AIFF), (".flac", AudioType.UNKNOWN),
        };

        static string[] songs = Array.Empty<string>();

        static string listed;
        static Task<string[]> reading;
        static Task<string> picking;
        static readonly System.Random order = new System.Random();
        static string folder;

        /// <summary>The chosen folder as saved in the preferences —
        /// empty until one has been chosen.</summary>
        public static string Folder => folder ?? (folder = Preferences.Text("Cyviro.MusicFolder", ""));

        /// <summary>True while the player's own songs are chosen and a folder is set.</summary>
        public static bool On
        {
            get => Preferences.Flag("Cyviro.MyMusic", false) && Folder.Length > 0;
            set => Preferences.Set("Cyviro.MyMusic", value);
        }

        /// <summary>
        /// `listed == Folder` keeps a list read for an earlier folder from counting once the folder
        /// has changed.
        /// </summary>
        public static bool Playing => On && songs.Length > 0 && listed == Folder;

        /// <summary>True while the folder is being read.</summary>
        public static bool Reading => reading != null;

        public static bool Picking => picking != null;

        public static int Count => songs.Length;

        /// <summary>
        /// Until the current folder has been read, callers see no songs, never those of an earlier
        /// folder.
        /// </summary>
        public static IReadOnlyList<string> Songs => listed == Folder ? songs : Array.Empty<string>();

        /// <summary>Bumped each time the songs change.</summary>
        public static int Version { get; private set; }

        /// <summary>Index of the current song in the list.</summary>
        public static int At { get; private set; }

        public static string Current => songs.Length > 0 ? songs[At] : null;

        /// <summary>Checks the folder-dialog and reading tasks, and starts a new
        /// read when the folder is not the one last listed.</summary>
        public static void Poll()
        {
            if (picking is { IsCompleted: true })
            {
                // A faulted or cancelled dialog task counts as no choice, so the saved folder
                // stays as it was.
                var chosen = picking.Status == TaskStatus.RanToCompletion ? picking.Result : null;
                picking = null;
                if (!string.IsNullOrEmpty(chosen) && Directory.Exists(chosen))
                {
                    Preferences.Set("Cyviro.MusicFolder", folder = chosen);
                    On = true;
                    // Clearing `listed` forces a fresh read even when the same folder is chosen
                    // again.
                    listed = null;
                }
            }

            if (reading is { IsCompleted: true })
            {
                // A failed read leaves an empty list rather than the old one. The selection goes
                // back to the first song.
                songs = reading.Status == TaskStatus.RanToCompletion ? reading.Result : Array.Empty<string>();
                reading = null;
                At = 0;
                Version++;
            }
            if (Folder.Length > 0 && reading == null && listed != Folder)
            {
                // The folder and seed are taken here on the calling thread so the background read
                // works only on its own copies. Setting `listed` first stops the next Poll from
                // starting the same read again. Each read gets its own `Random`, so the shared
                // `order` is never touched from the worker.
                var last = listed = Folder;
                var seed = order.Next();
                // Scan sorts by name and Shuffled then reorders that array in place. The song
                // order therefore depends only on the folder's contents and the seed.
                reading = Task.Run(() => Shuffled(Scan(last), new System.Random(seed)));
            }
        }

        /// <summary>Moves the selection by whole steps, going around the ends.</summary>
        public static void Step(int direction) => At = Wrap(At + direction, songs.Length);

        /// <summary>
        /// Works for negative indices too. Wrap(-1,5) = 4, Wrap(7,5) = 2. An empty list always
        /// gives 0.
        /// </summary>
        public static int Wrap(int index, int count) =>
            count <= 0 ? 0 : ((index % count) + count) % count;

        /// <summary>Takes a song off the list, staying where the selection was:
        /// what was next comes in its place.</summary>
        public static void Drop(string song)
        {
            var (list, at) = Without(songs, At, song);
            // `Without` hands back the same array when the song is absent, so this reference test
            // means "nothing removed".
            if (list == songs) return;
            songs = list;
            At = at;
            Version++;
        }

        public static (string[] songs, int at) Without(string[] list, int at, string song)
        {
            var index = Array.IndexOf(list, song);
            if (index < 0) return (list, at);
            var shorter = new List<string>(list);
            shorter.RemoveAt(index);
            // With [a,b,c,d] and at 2 (c): dropping b gives at 1, still c. Dropping c keeps 2,
            // which is now d. Dropping d at 3 gives Wrap(3,3) = 0, back to the start.
            return (shorter.ToArray(),
                Wrap(index < at ? at - 1 : at, shorter.Count));
        }

        public static string Title(string song) =>
            string.IsNullOrEmpty(song) ? "" : Path.GetFileNameWithoutExtension(song).Replace('_', ' ').Trim();

        public static bool IsSong(string file) =>
            Kind(file) >= 0 && !Path.GetFileName(file).StartsWith(".", StringComparison.Ordinal);

        public static AudioType TypeOf(string file)
        {
            var found = Kind(file);
            return found >= 0 ? Kinds[found].Item2 : AudioType.UNKNOWN;
        }

        static int Kind(string file)
        {
            var extension = Path.GetExtension(file);
            for (var kind = 0; kind < Kinds.Length; kind++)
                if (string.Equals(Kinds[kind].Item1, extension, StringComparison.OrdinalIgnoreCase)) return kind;
            return -1;
        }

        /// <summary>A folder's songs, subfolders included, up to `MaxSongs` and
        /// sorted by name (dot-files are left out); an unreadable folder gives
        /// what could be read.</summary>
        public static string[] Scan(string folder)
        {
            var found = new List<string>();
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    if (!IsSong(file)) continue;
                    found.Add(file);
                    // The cap is reached in the order the file system lists files, before sorting.
                    // A larger folder therefore keeps whichever files came first.
                    if (found.Count >= MaxSongs) break;
                }
            }
            catch (Exception) { /* read on as much as could be read */ }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found.ToArray();
        }

        static string[] Shuffled(string[] list, System.Random random)
        {
            // An unbiased Fisher–Yates shuffle. Index 0 needs no swap of its own.
            for (var index = list.Length - 1; index > 0; index--)
            {
                var swap = random.Next(index + 1);
                (list[index], list[swap]) = (list[swap], list[index]);
            }
            return list;
        }

        /// <summary>`file://` address for loading the file through Unity, each
        /// path part escaped except a leading drive.</summary>
        public static string UriOf(string file)
        {
            var parts = file.Replace('\\', '/').Split('/');
            for (var part = 0; part < parts.Length; part++)
                if (part != 0 || !parts[part].EndsWith(":", StringComparison.Ordinal))
                    parts[part] = Uri.EscapeDataString(parts[part]);
            var joined = string.Join("/", parts);
            return joined.StartsWith("/", StringComparison.Ordinal) ? "file://" + joined : "file:///" + joined;
        }

        /// <summary>Loads a local song streamed from the file rather than
        /// decompressed all at once.</summary>
        public static UnityWebRequest Request(string song)
        {
            var request = UnityWebRequestMultimedia.GetAudioClip(UriOf(song), TypeOf(song));
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
            return request;
        }

        /// <summary>The song a finished load decoded, or none when the load failed
        /// or gave no playable clip.</summary>
        public static AudioClip Clip(UnityWebRequest done)
        {
            try
            {
                if (done.result != UnityWebRequest.Result.Success) return null;
                var decoded = DownloadHandlerAudioClip.GetContent(done);
                // A clip of zero length counts as not music. It is destroyed here because nothing
                // else holds it.
                if (decoded != null && decoded.length > 0f) return decoded;
                if (decoded != null) UnityEngine.Object.Destroy(decoded);
            }
            catch (Exception) { /* not music */ }
            return null;
        }

        /// <summary>Opens the operating system's folder dialog through
        /// `powershell.exe -STA`, answered on its console.</summary>
        public static void Pick()
        {
            // Only one dialog runs at a time. Repeated calls while it is open do nothing.
            if (picking != null) return;
            var start = Folder.Length > 0 && Directory.Exists(Folder)
                ? Folder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            var prompt = Loc.T("Choose the folder of your music");
            picking = Task.Run(() => AskForFolder(start, prompt));
        }

        static string AskForFolder(string start, string prompt)
        {
            // A topmost WinForms owner window keeps the dialog in front.
            var script =
                "Add-Type -AssemblyName System.Windows.Forms\n" +
                "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" +
                "$owner = New-Object System.Windows.Forms.Form -Property @{ TopMost = $true; ShowInTaskbar = $false }\n" +
                "$dialog = New-Object System.Windows.Forms.FolderBrowserDialog\n" +
                "$dialog.Description = '" + prompt.Replace("'", "''") + "'\n" +
                "$dialog.SelectedPath = '" + start.Replace("'", "''") + "'\n" +
                "if ($dialog.ShowDialog($owner) -eq [System.Windows.Forms.DialogResult]::OK) { $dialog.SelectedPath }";
            // `-EncodedCommand` takes Base64 of UTF-16LE text. This spares the script any quoting
            // on the command line.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            return Ask("powershell.exe", "-NoProfile -NonInteractive -STA -EncodedCommand " + encoded, null);
        }

        /// <summary>What a command printed, without trailing separators, or none
        /// when it failed, printed nothing or could not be started.</summary>
        static string Ask(string tool, string arguments, string input)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(tool, arguments)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    RedirectStandardInput = input != null, StandardOutputEncoding = System.Text.Encoding.UTF8,
                });
                if (process == null) return null;
                if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
                // Output is read to the end before waiting. Waiting first could block once the
                // output pipe fills.
                var line = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                // A cancelled dialog prints nothing, and that gives null. Trailing slashes are cut
                // so the folder compares equal to the saved one.
                return process.ExitCode == 0 && line.Length > 0 ? line.TrimEnd('/', '\\') : null;
            }
            catch (Exception) { return null; }
        }
    }
}
