using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Cyviro.Core {
    public static class Loc {
        public const string English = "en";
        public const string Pseudo = "xx";

        /// <summary>The current locale is read thousands of times a frame by
        /// text that is rebuilt every tick: this one number lets those
        /// callers keep what they built instead of rebuilding it.</summary>
        public static int Version { get; private set; }

        public static string Code { get; private set; } = English;
        public static CultureInfo Culture { get; private set; } = CultureOf(English);

        /// <summary>Every text asked for that had no translation, once each.</summary>
        public static IEnumerable<string> Missing => missing;

        /// <summary>Switches the locale. Words in <paramref name="keepEnglish"/>
        /// keep their English capitals when text is uppercased.</summary>
        public static void Use(string code, IDictionary<string, string> entries = null,
                               IEnumerable<string> keepEnglish = null) {
            // A null or empty code means English.
            Code = string.IsNullOrEmpty(code) ? English : code;
            table = entries == null ? new Dictionary<string, string>() : new Dictionary<string, string>(entries);
            var kept = new List<string>();
            if (keepEnglish != null)
                foreach (string word in keepEnglish) if (!string.IsNullOrEmpty(word)) kept.Add(word.ToUpperInvariant());
            // Longest first, so a longer kept word is restored before a shorter one it contains.
            kept.Sort((a, b) => b.Length.CompareTo(a.Length));
            keepUpper = kept.ToArray();
            Culture = CultureOf(Code);
            // Both caches hold text of the old locale and must be emptied with it; Version tells
            // callers theirs are stale too.
            numbered.Clear();
            missing.Clear();
            Version++;
        }

        public static CultureInfo CultureOf(string code) {
            string named = code == English || code == Pseudo || string.IsNullOrEmpty(code) ? "en-US"
                : code == "tr" ? "tr-TR" : code;
            try { return CultureInfo.GetCultureInfo(named); } catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>The translation of <paramref name="english"/>, or the
        /// English itself. A text we have no translation for is recorded in
        /// <see cref="Missing"/> the first time it is asked for.</summary>
        public static string T(string english) {
            if (string.IsNullOrEmpty(english) || Code == English) return english;
            if (Code == Pseudo) return Stretch(english);
            if (table.TryGetValue(english, out string translated)) return translated;
            // A plain lookup wins; only then are embedded numbers lifted out, and a text that
            // fails both is recorded as missing.
            return Numbered(english) ?? Miss(english);
        }

        /// <summary>One English word with a context for the translator: the
        /// same word can need different translations where only the screen
        /// says which reading it has ("Team" the noun, "team" the verb).
        /// Without a line for the context, the plain translation is used.</summary>
        public static string C(string context, string english) {
            if (string.IsNullOrEmpty(english) || Code == English) return english;
            if (Code == Pseudo) return Stretch(english);
            // The context key is context, a bar, then the English; without it the word falls back
            // to T and may be recorded as missing under its plain form.
            return table.TryGetValue(context + "|" + english, out string t) ? t : T(english);
        }

        /// <summary>Marks a literal as deliberately English.</summary>
        public static string N(string english) => english;

        /// <summary>{0}, {1}, {0:N0} and {2,plural, one{#t} other{#t}} in
        /// the translated text.</summary>
        public static string F(string english, params object[] args) => Format(T(english), args);

        public static string Format(string template, params object[] args) {
            // A template with no braces is returned as is, skipping the builder.
            if (string.IsNullOrEmpty(template) || template.IndexOf('{') < 0 && template.IndexOf('}') < 0) return template;
            var text = new StringBuilder(template.Length + 16);
            Fill(template, args, text);
            return text.ToString();
        }

        /// <summary>The plural category of <paramref name="n"/> in the
        /// language <paramref name="code"/>.</summary>
        public static string PluralOf(string code, double n) {
            // Fractions and infinities are always "other"; NaN is not whole either and lands there
            // too. The sign is dropped, so -1 is "one".
            if (n != Math.Floor(n) || double.IsInfinity(n)) return "other";
            long whole = (long)Math.Abs(n);
            long units = whole % 10, tens = whole % 100;
            switch (code) {
                case "zh": case "ko": case "ja": case "zh-Hans": case "zh-Hant": return "other";
                // French and Brazilian Portuguese treat 0 and 1 alike: both "one".
                case "fr": case "pt-BR": return whole > 1 ? "other" : "one";
                case "ru": case "uk":
                    // Russian and Ukrainian: 21 is "one", 11 is "many", 22 is "few", 12 is "many",
                    // 25 is "many".
                    if (units == 1 && tens != 11) return "one"; if (units >= 2 && units <= 4 && (tens < 12 || tens > 14)) return "few"; return "many";
                case "pl":
                    // Polish: only exactly 1 is "one", so 21 is "many", while 22 is "few".
                    if (whole == 1) return "one"; if (units >= 2 && units <= 4 && (tens < 12 || tens > 14)) return "few"; return "many";
                default: return whole == 1 ? "one" : "other";
            }
        }

        /// <summary>Turkish has an uppercase I with a dot.</summary>
        public static string Upper(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            bool english = Code == English || Code == Pseudo;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++) {
                // Tags in angle brackets are copied unchanged so markup names are not uppercased;
                // an unclosed '<' is uppercased like text.
                if (text[i] == '<') { int close = text.IndexOf('>', i); if (close >= 0) { sb.Append(text, i, close - i + 1); i = close; continue; } }
                sb.Append(english ? char.ToUpperInvariant(text[i]) : char.ToUpper(text[i], Culture));
            }
            string upper = sb.ToString();
            if (english || keepUpper.Length == 0) return upper;
            // Words kept in English keep their invariant capitals.
            foreach (string kept in keepUpper) {
                // A kept word is searched for in the form the culture's uppercasing would have
                // produced; where that equals the invariant form there is nothing to undo.
                string wrong = kept.ToLowerInvariant().ToUpper(Culture);
                if (wrong != kept) upper = ReplaceWord(upper, wrong, kept);
            }
            return upper;
        }

        /// <summary>Replaces whole-word occurrences only.</summary>
        private static string ReplaceWord(string text, string from, string to) {
            int at = text.IndexOf(from, StringComparison.Ordinal);
            if (at < 0) return text;
            var sb = new StringBuilder(text.Length);
            int copied = 0;
            // A match inside a longer word is skipped, and the search moves on past it.
            for (; at >= 0; at = text.IndexOf(from, at + from.Length, StringComparison.Ordinal)) {
                bool wholeL = at == 0 || !char.IsLetter(text[at - 1]);
                bool wholeR = at + from.Length >= text.Length || !char.IsLetter(text[at + from.Length]);
                if (!wholeL || !wholeR) continue;
                sb.Append(text, copied, at - copied).Append(to);
                copied = at + from.Length;
            }
            return sb.Append(text, copied, text.Length - copied).ToString();
        }

        /// <summary>
        /// A string that carries its own numbers rather than {} holes:
        /// "Chase phase ends: 20s", "Start in 3". The numbers are lifted out
        /// into {0}, {1}, ... and the resulting template is looked up, so one
        /// translation answers for every timer and every count.
        /// </summary>
        private static string Numbered(string english) {
            // Memoised: this is called once per string per frame.
            if (numbered.TryGetValue(english, out string memo)) return memo;
            var values = new List<string>();
            var pattern = new StringBuilder(english.Length);
            for (int i = 0; i < english.Length; i++) {
                if (!char.IsDigit(english[i])) { pattern.Append(english[i]); continue; }
                int begin = i;
                // A dot or comma between digits stays inside the number, so "1,500" and "2.5" each
                // become one hole; a trailing dot ends the number.
                while (i + 1 < english.Length && (char.IsDigit(english[i + 1])
                    || ((english[i + 1] == '.' || english[i + 1] == ',') && i + 2 < english.Length && char.IsDigit(english[i + 2])))) i++;
                pattern.Append('{').Append(values.Count.ToString(CultureInfo.InvariantCulture)).Append('}');
                values.Add(english.Substring(begin, i - begin + 1));
            }
            // Misses are not memoised, so an untranslated numbered text is rescanned on every
            // call.
            if (values.Count == 0 || !table.TryGetValue(pattern.ToString(), out string template)) return null;
            string result = Format(template, values.ToArray());
            // The cache is dropped whole at 4096 entries so ever-changing timer texts cannot grow
            // it without limit.
            if (numbered.Count >= MostKept) numbered.Clear(); numbered[english] = result;
            return result;
        }

        /// <summary>Records each missing string once: the set is a
        /// checklist, not a log.</summary>
        private static string Miss(string english) {
            // Text with no letters, such as a bare number, is never recorded, and the set stops
            // growing at 4096.
            if (missing.Count < MostKept && english.Any(ch => char.IsLetter(ch))) missing.Add(english);
            return english;
        }

        /// <summary>The pseudo-locale: letters are accented, holes and tags
        /// are kept, and the string is bracketed and padded with tildes. A
        /// string with room to grow has room for a translation; a string
        /// drawn at exactly its width is the one that breaks in German.</summary>
        public static string Stretch(string english) {
            if (string.IsNullOrEmpty(english)) return english;
            var sb = new StringBuilder(english.Length * 2 + 4).Append('[');
            int holed = 0;
            for (int i = 0; i < english.Length; i++) {
                char ch = english[i];
                // Holes, including nested plural holes, and tags are copied whole so the pseudo
                // text still formats and renders.
                int close = ch == '{' ? Closing(english, i) : ch == '<' ? english.IndexOf('>', i) : -1;
                if (close > i) { sb.Append(english, i, close - i + 1); i = close; continue; }
                int plain = Plain.IndexOf(ch);
                sb.Append(plain >= 0 ? Accented[plain] : ch);
                if (char.IsLetter(ch)) holed++;
            }
            // Tildes add about 40% of the letter count, at least one: 10 letters give 4 tildes,
            // plus the two brackets.
            return sb.Append('~', (holed * 2 + 4) / 5).Append(']').ToString();
        }

        private const int MostKept = 4096;
        private const string Plain = "aceinosuyACEINOSUY";
        private const string Accented = "áçéîñöšüýÁÇÉÎÑÖŠÜÝ";
        static Dictionary<string, string> table = new Dictionary<string, string>();
        static string[] keepUpper = new string[0];
        static readonly Dictionary<string, string> numbered = new Dictionary<string, string>();
        static readonly HashSet<string> missing = new HashSet<string>();

        private static void Fill(string template, object[] args, StringBuilder text) {
            for (int i = 0; i < template.Length; i++) {
                char ch = template[i];
                // Doubled braces are escapes for a literal brace, as in string.Format.
                if (ch == '}' && i + 1 < template.Length && template[i + 1] == '}') { text.Append('}'); i++; continue; }
                if (ch != '{') { text.Append(ch); continue; }
                if (i + 1 < template.Length && template[i + 1] == '{') { text.Append('{'); i++; continue; }
                int close = Closing(template, i);
                // An unclosed brace is copied with the rest of the template as plain text.
                if (close < 0) { text.Append(template, i, template.Length - i); return; }
                Hole(template.Substring(i + 1, close - i - 1), args, text);
                i = close;
            }
        }

        /// <summary>The brace that closes the one at <paramref name="open"/>,
        /// or -1.</summary>
        private static int Closing(string template, int open) {
            int depth = 0;
            for (int i = open; i < template.Length; i++) {
                if (template[i] == '{') depth++;
                else if (template[i] == '}' && --depth == 0) return i;
            }
            return -1;
        }

        private static void Hole(string hole, object[] args, StringBuilder text) {
            int comma = hole.IndexOf(','), colon = hole.IndexOf(':');
            // Whichever of comma or colon comes first splits the index from its tail, so a format
            // with a comma after a colon still reads as a format.
            int split = comma >= 0 && (colon < 0 || comma < colon) ? comma : colon;
            int index;
            // A hole whose index is not a number or is out of range is written back as it was, so
            // a bad template shows the hole rather than throwing.
            if (!int.TryParse((split >= 0 ? hole.Substring(0, split) : hole).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || args == null || index < 0 || index >= args.Length) { text.Append('{').Append(hole).Append('}'); return; }
            object value = args[index];
            if (split == comma && comma >= 0) {
                string tail = hole.Substring(comma + 1).TrimStart();
                if (tail.StartsWith("plural", StringComparison.Ordinal)) {
                    // '#' in the chosen branch becomes the number in the current culture, then the
                    // branch is filled again so it can hold further holes.
                    string chosen = Branch(tail.Substring(tail.IndexOf(',') + 1), Category(value));
                    if (chosen != null) Fill(chosen.Replace("#", Shown(value, null)), args, text);
                    return;
                }
            }
            text.Append(Shown(value, split == colon && colon >= 0 ? hole.Substring(colon + 1) : null));
        }

        /// <summary>The number's punctuation is the LANGUAGE's, not the
        /// code's: a French reader sees "12 345", not "12,345".</summary>
        private static string Shown(object value, string format) {
            // A null argument shows as empty text.
            if (!(value is IFormattable number)) return value?.ToString() ?? "";
            return number.ToString(format, Culture);
        }

        /// <summary>The branch whose key is the number's category, else
        /// {other}.</summary>
        private static string Branch(string branches, string category) {
            string other = null;
            for (int i = 0; i < branches.Length;) {
                while (i < branches.Length && char.IsWhiteSpace(branches[i])) i++;
                int open = branches.IndexOf('{', i);
                if (open < 0) break;
                string key = branches.Substring(i, open - i).Trim();
                int close = Closing(branches, open);
                if (close < 0) break;
                string body = branches.Substring(open + 1, close - open - 1);
                // A branch matching the category wins even after {other} has been seen; {other} is
                // only the fallback.
                if (key == category) return body;
                if (key == "other") other = body;
                i = close + 1;
            }
            return other;
        }

        /// <summary>The plural category of a value in the current language;
        /// a value that is not a number is "other".</summary>
        private static string Category(object value) {
            double number;
            // Only a value that cannot be converted becomes "other"; any other conversion error,
            // such as overflow, is thrown.
            try { number = Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch (Exception error) when (error is FormatException || error is InvalidCastException) { return "other"; }
            return PluralOf(Code, number);
        }
    }
}
