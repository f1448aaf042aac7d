using System.Globalization;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Recorded values kept on the device as player preferences.
    /// </summary>
    public static class Records
    {
        /// <summary>The value stored under this key, or none when nothing is recorded.</summary>
        public static float? Best(string key)
        {
            float value;
            // Invariant culture keeps "1.5" readable on devices whose locale writes decimals with
            // a comma; text that does not parse counts as no record.
            return float.TryParse(Preferences.Text(key, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) ? (float?)value : null;
        }

        public static void Keep(string key, float value)
        {
            // The round-trip format keeps every digit, so a time read back by Best equals the one
            // kept.
            Preferences.Set(key, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>FNV-1a over the text, as eight hex digits.</summary>
        public static string Hash(string text)
        {
            // The hash starts from the FNV offset basis; the text is hashed per UTF-16 unit, and
            // the multiply wraps round in the uint.
            uint value = 2166136261u;
            // A null text hashes the same as an empty one.
            string source = text ?? "";
            for (int index = 0; index < source.Length; index++)
                value = (value ^ source[index]) * 16777619u;
            return value.ToString("x8");
        }
    }
}
