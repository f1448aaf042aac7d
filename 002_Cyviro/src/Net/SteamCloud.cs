/*
 * Copies a fixed list of preferences to one JSON file in Steam remote storage and back. Pack
 * gathers the keys that exist under a time stamp, and Apply takes a file's values only when its
 * stamp beats the one kept under Cyviro.CloudSaved. Pull feeds the cloud file to Apply. Tick calls
 * Push at most every 30 seconds, and Push writes only when an unstamped pack differs from the
 * last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Cyviro.Net
{
    // Steam Cloud as the player's own save: the preferences the player set,
    // written to one file in the Steam account.
    public static class SteamCloud
    {
        public const string FileName = "cyviro-save.json";
        /// <summary>
        /// The last unstamped pack Push saw; it stays null until Push first runs.
        /// </summary>
        private static string written;
        /// <summary>
        /// Tick waits until this unscaled time; at 0 the first Tick pushes at once.
        /// </summary>
        private static float checkAt;
        private const float CheckEvery = 30f;

        // The stamp of the last save this machine read or wrote; 0 if none.
        private static long Known
        {
            get => long.TryParse(Preferences.Text("Cyviro.CloudSaved", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)
                ? n : 0L;
        }

        /// <summary>
        /// A value for one of these keys is restored only if it parses back as an int.
        /// </summary>
        private static readonly string[] Numbers =
        {
            "Cyviro.Drive", "Cyviro.DrivePaint", "Cyviro.Difficulty", "Cyviro.CameraView",
            "Cyviro.SteadyCamera", "Cyviro.Look", "Cyviro.Weather", "Cyviro.TrafficLevel",
            "Cyviro.NewsRadio", "Cyviro.Matches", "Cyviro.Wins", "Cyviro.Sound",
            "Cyviro.Volume", "Cyviro.Music", "Cyviro.MusicVolume", "Cyviro.EffectsVolume",
            "Cyviro.AmbientVolume", "Cyviro.Contrast", "Cyviro.Rumble", "Cyviro.MouseSteering",
            "Cyviro.MouseSensitivity", "Cyviro.SeenRules"
        };

        private static readonly string[] Texts =
        {
            "Cyviro.Garage", "Cyviro.PlayerName", "Cyviro.HomeLatitude", "Cyviro.HomeLongitude",
            "Cyviro.HomePlace", "Cyviro.PlacesPlayed"
        };

        /// <summary>
        /// Keys and values are parallel arrays, since JsonUtility does not serialize dictionaries.
        /// </summary>
        [Serializable]
        private sealed class Save
        {
            public long Saved;
            public string[] Keys;
            public string[] Values;
        }

        /// <summary>
        /// Numbers come before Texts, each in list order, so equal preferences always give an equal
        /// string. With only Cyviro.Wins set to 3, Pack(0) holds Saved 0, Keys [Cyviro.Wins] and
        /// Values ["3"].
        /// </summary>
        public static string Pack(long saved)
        {
            List<string> keys = new List<string>();
            List<string> values = new List<string>();
            foreach (string key in Numbers)
            {
                // A preference never touched is not written at all.
                if (Preferences.Has(key))
                {
                    keys.Add(key);
                    values.Add(Preferences.Number(key, 0).ToString(CultureInfo.InvariantCulture));
                }
            }
            foreach (string key in Texts)
            {
                if (Preferences.Has(key))
                {
                    keys.Add(key);
                    values.Add(Preferences.Text(key, ""));
                }
            }
            Save save = new Save { Saved = saved, Keys = keys.ToArray(), Values = values.ToArray() };
            return JsonUtility.ToJson(save);
        }

        /// <summary>
        /// Returns the stamp to hold from now on: known for a malformed, mismatched or not-newer
        /// file, otherwise the file's Saved. With known 100, a file stamped 100 returns 100 and
        /// changes nothing; one stamped 150 is applied and returns 150.
        /// </summary>
        public static long Apply(string file, long known)
        {
            Save save;
            // JsonUtility throws ArgumentException on malformed JSON, and that is treated as no
            // usable file.
            try { save = JsonUtility.FromJson<Save>(file); } catch (ArgumentException) { return known; }
            if (save == null || save.Keys == null || save.Values == null || save.Keys.Length != save.Values.Length)
                return known;
            // Nothing written after what we already hold: the known stamp
            // comes back unchanged.
            if (save.Saved <= known) return known;
            // Unknown keys and unparsable numbers are skipped one at a time; the rest of the file
            // still applies.
            for (int i = 0; i < save.Keys.Length; i++)
            {
                if (Array.IndexOf(Texts, save.Keys[i]) >= 0)
                    Preferences.Keep(save.Keys[i], save.Values[i] ?? "");
                else if (Array.IndexOf(Numbers, save.Keys[i]) >= 0
                    && int.TryParse(save.Values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                    Preferences.Keep(save.Keys[i], number);
            }
            Preferences.Save();
            return save.Saved;
        }

        // If the cloud's copy is newer than the last one this player read,
        // it becomes theirs.
        public static void Pull()
        {
            if (!Steamworks.SteamRemoteStorage.FileExists(FileName)) return;
            int size = Steamworks.SteamRemoteStorage.GetFileSize(FileName);
            byte[] file = new byte[size];
            // An empty file or a short read changes nothing.
            if (size <= 0 || Steamworks.SteamRemoteStorage.FileRead(FileName, file, size) != size) return;
            long known = Known;
            long saved = Apply(Encoding.UTF8.GetString(file), known);
            if (saved == known) return;

            // Mark the cloud's own stamp as read.
            Preferences.Set("Cyviro.CloudSaved", saved.ToString(CultureInfo.InvariantCulture));
            Debug.Log("[Cyviro] Steam Cloud: took the save another machine left.");
        }

        /* Checked twice a minute, written only when something has actually
        changed. */
        public static void Tick()
        {
            if (Time.unscaledTime < checkAt) return;
            checkAt = Time.unscaledTime + CheckEvery;
            Push();
        }

        public static void Push()
        {
            // Stamp 0 keeps the clock out of the comparison; with the real time in it, every pack
            // would differ.
            string packed = Pack(0);
            if (packed == written) return;

            // The first pass does not overwrite a file already in the cloud.
            bool first = written == null;
            // This is set before the cloud check, so a skipped first pass still waits for a change
            // before any write.
            written = packed;
            if (first && Steamworks.SteamRemoteStorage.FileExists(FileName)) return;

            // Unix seconds in UTC, comparable across machines whatever their time zone.
            long saved = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            byte[] file = Encoding.UTF8.GetBytes(Pack(saved));
            if (!Steamworks.SteamRemoteStorage.FileWrite(FileName, file, file.Length))
            {
                Debug.LogWarning("[Cyviro] Steam Cloud: the save was not written.");
                return;
            }
            // Holding its own stamp keeps a later Pull from applying this machine's file again,
            // since Apply needs a strictly newer stamp.
            Preferences.Set("Cyviro.CloudSaved", saved.ToString(CultureInfo.InvariantCulture));
        }
    }
}
