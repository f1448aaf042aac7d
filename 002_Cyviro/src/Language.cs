using System;
using System.Collections.Generic;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using T = Cyviro.Core.Loc;

namespace Cyviro {
    /// <summary>
    /// Which language the game speaks, and how a player changes it - from the
    /// launch options, the prefs, Steam's own setting and the system language,
    /// in that order.
    /// </summary>
    public static class Language {
        /// <summary>
        /// The languages the menu lists, each with its name in itself where
        /// given; a missing name is read from the language's table.
        /// </summary>
        public static readonly (string Code, string Name)[] Spoken = {
            ("en", "English"),
            ("tr", "Türkçe"),
            ("de", "Deutsch"),
            ("fr", "Français"),
            ("es", "Español"),
            ("pt-BR", "Português (Brasil)"),
            ("pl", "Polski"),
            ("zh-Hans", null),
            ("ja", null),
        };

        private static readonly Dictionary<string, string> names = new Dictionary<string, string>();

        /// <summary>The language's own name for itself - from the list, else from
        /// its table, else the code itself.</summary>
        public static string NameOf(string code) {
            // A null Name in Spoken falls through to the table lookup.
            foreach ((string listed, string name) in Spoken) {
                if (listed == code && name != null) {
                    return name;
                }
            }

            // "xx" has no table; it is named here and loaded with an empty table by Use.
            if (code == "xx") {
                return "Pseudo";
            }
            // Misses are cached too (as null), so a missing asset is loaded only once.
            if (!names.TryGetValue(code, out string name2)) {
                TextAsset asset = Resources.Load<TextAsset>("I18n/" + code);
                name2 = asset != null ? JsonUtility.FromJson<Table>(asset.text)?.name : null;
                names[code] = name2;
            }
            return string.IsNullOrEmpty(name2) ? code : name2;
        }

        /// <summary>The launch options speak first, then the player's own choice,
        /// then Steam's setting, then the machine's language.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void OnLaunch() => Use(Chosen(), keep: false);

        /// <summary>Once Steam is there, where the player has not chosen his own
        /// language and the launch options do not name one: Steam's setting is
        /// used if the game speaks it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void OnSteam() {
            // A saved language the game speaks, a forced one, or batch mode all keep Steam from
            // overriding at startup.
            if (Forced() != null || Application.isBatchMode
                || Speaks(Preferences.Text("Cyviro.Language", ""))) {
                return;
            }
            string offered = OfSteam(SteamAccount.GameLanguage);
            // Not kept, so a later change in Steam's setting still applies on the next launch.
            if (Speaks(offered) && offered != T.Code) {
                Use(offered, keep: false);
            }
        }

        /// <summary>Moves to the next language the game speaks and remembers the choice.</summary>
        public static void Next() => Step(1);

        /// <summary>
        /// Moves to the next - or, with a negative <paramref name="direction"/>,
        /// the previous - language the game speaks, wrapping at the ends.
        /// </summary>
        public static void Step(int direction, bool keep = true) {
            // If the current code is not listed (say "xx"), at is -1 and stepping forward lands on
            // the first entry, backward on the last-but-one.
            int at = Array.FindIndex(Spoken, spoken => spoken.Code == T.Code);
            // Adding the length before the second modulo keeps the index non-negative: from 0
            // backward, (-1 % 9 + 9) % 9 = 8.
            Use(Spoken[((at + (direction < 0 ? -1 : 1)) % Spoken.Length + Spoken.Length) % Spoken.Length].Code, keep);
        }

        public static void Use(string code, bool keep) {
            // English and the pseudo language have no asset; English keeps the empty table, so
            // text is shown as its key.
            TextAsset asset = code == "en" || code == "xx" ? null : Resources.Load<TextAsset>("I18n/" + code);
            // An unknown or missing code falls back to English, and that is what is saved when
            // keep is set.
            if (asset == null && code != "xx") {
                code = "en";
            }

            var table = new Dictionary<string, string>();
            string[] keep_ = null;
            if (asset != null) {
                Table file = JsonUtility.FromJson<Table>(asset.text);
                keep_ = file?.keep;
                if (file?.lines != null) {
                    foreach (Line line in file.lines) {
                        // Lines with an empty side are skipped so a blank translation never
                        // replaces the English.
                        if (!string.IsNullOrEmpty(line.en) && !string.IsNullOrEmpty(line.to)) {
                            table[line.en] = line.to;
                        }
                    }
                }
            }

            T.Use(code, table, keep_);
            if (keep) {
                Preferences.Set("Cyviro.Language", code);
            }
            // Menus already built are redrawn in the new language.
            UiText.Reapply();
        }

        [Serializable]
        private sealed class Table {
            public string name;
            public string[] keep;
            public Line[] lines;
        }

        [Serializable]
        private sealed class Line {
            public string en;
            public string to;
        }

        /// <summary>Steam's language name as a language code; null for one
        /// not mapped.</summary>
        private static string OfSteam(string steam) => steam switch {
            "turkish" => "tr",
            "german" => "de",
            "french" => "fr",
            "spanish" => "es",
            "latam" => "es-419",
            "brazilian" => "pt-BR",
            "polish" => "pl",
            "russian" => "ru",
            "ukrainian" => "uk",
            "schinese" => "zh-Hans",
            "tchinese" => "zh-Hant",
            "koreana" => "ko",
            "italian" => "it",
            "japanese" => "ja",
            "english" => "en",
            _ => null,
        };

        /// <summary>The platform's language as a language code, English for
        /// any not mapped.</summary>
        private static string OfSystem(SystemLanguage system) => system switch {
            SystemLanguage.Turkish => "tr",
            SystemLanguage.German => "de",
            SystemLanguage.French => "fr",
            SystemLanguage.Spanish => "es",
            SystemLanguage.Portuguese => "pt-BR",
            SystemLanguage.Polish => "pl",
            SystemLanguage.Russian => "ru",
            SystemLanguage.Ukrainian => "uk",
            SystemLanguage.ChineseSimplified => "zh-Hans",
            SystemLanguage.ChineseTraditional => "zh-Hant",
            SystemLanguage.Korean => "ko",
            SystemLanguage.Italian => "it",
            SystemLanguage.Japanese => "ja",
            SystemLanguage.Chinese => "zh-Hans",
            _ => "en",
        };

        private static string Forced() {
            // A forced language is not checked against Spoken; Use falls back to English if it has
            // no table.
            string option = LaunchOptions.Current.Value("-lang");
            return string.IsNullOrEmpty(option) ? null : option;
        }

        private static string Chosen() {
            string forced = Forced();
            if (forced != null) {
                return forced;
            }
            // Batch runs ignore saved and platform settings so their output is in English.
            if (Application.isBatchMode) {
                return "en";
            }

            string saved = Preferences.Text("Cyviro.Language", "");
            if (Speaks(saved)) {
                return saved;
            }

            // What the player sets in his library beats what the machine's
            // locale says.
            string steam = OfSteam(SteamAccount.GameLanguage);
            // A Steam language the game does not list, such as "ru", falls through to the system
            // language.
            if (Speaks(steam)) {
                return steam;
            }

            // The system language may name a code with no table; Use then falls back to English.
            return OfSystem(Application.systemLanguage);
        }

        private static bool Speaks(string code) =>
            !string.IsNullOrEmpty(code) && Array.FindIndex(Spoken, spoken => spoken.Code == code) >= 0;
    }
}
