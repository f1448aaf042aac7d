using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The game's saved settings, all under "Cyviro." keys in the player prefs. Numbers and flags
    /// are kept as integers (a flag is 1 or 0), so SteamCloud can copy either as a number; texts
    /// as strings.
    /// </summary>
    public static class Preferences
    {
        /// <summary>True once the key has been set, so a default can tell "never chosen" apart.</summary>
        public static bool Has(string key) => PlayerPrefs.HasKey(key);

        public static int Number(string key, int fallback = 0) => PlayerPrefs.GetInt(key, fallback);

        public static bool Flag(string key, bool fallback = false) => PlayerPrefs.GetInt(key, fallback ? 1 : 0) != 0;

        public static string Text(string key, string fallback = "") => PlayerPrefs.GetString(key, fallback);

        /// <summary>Sets and writes at once, so a choice outlives a crash.</summary>
        public static void Set(string key, int value) { Keep(key, value); Save(); }

        public static void Set(string key, bool value) => Set(key, value ? 1 : 0);

        public static void Set(string key, string value) { Keep(key, value); Save(); }

        /// <summary>Sets without writing, for many values at a time; Save writes them.</summary>
        public static void Keep(string key, int value) => PlayerPrefs.SetInt(key, value);

        public static void Keep(string key, string value) => PlayerPrefs.SetString(key, value);

        public static void Save() => PlayerPrefs.Save();
    }
}
