using Cyviro.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.UIElements;
using T = Cyviro.Core.Loc;

namespace Cyviro {
    /// <summary>
    /// Translates a menu's text once it is built - labels, buttons and
    /// tooltips - while keeping the English text as the key, so the same table
    /// serves every language.
    /// </summary>
    public static class UiText {
        /// <summary>
        /// One record per element: the English key and what was last written, for the text and the
        /// tooltip apart, so a later pass can tell our own write from the screen's.
        /// </summary>
        private sealed class Seen {
            public string English;
            public string Shown;
            public string EnglishTip;
            public string ShownTip;
        }

        private static readonly List<WeakReference<VisualElement>> roots = new List<WeakReference<VisualElement>>();
        /// <summary>
        /// Weak keys let a discarded element and its record be collected without any removal here.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, Seen> seen
            = new ConditionalWeakTable<VisualElement, Seen>();

        public static void Apply(VisualElement root) {
            if (root == null) {
                return;
            }

            // A root applied twice is listed once, so Reapply never translates it twice.
            if (!roots.Exists(entry => entry.TryGetTarget(out VisualElement listed) && listed == root)) {
                roots.Add(new WeakReference<VisualElement>(root));
            }

            // First pass: every element the screen holds is recorded with its
            // English text and then translated.
            root.Query<VisualElement>().ForEach(element => Translate(element, built: true));
        }

        /// <summary>
        /// Translates again everything already applied, so a change of language
        /// shows on menus that are already built.
        /// </summary>
        public static void Reapply() {
            // Roots that have been discarded and collected are dropped.
            roots.RemoveAll(entry => !entry.TryGetTarget(out _));
            foreach (WeakReference<VisualElement> entry in roots) {
                if (entry.TryGetTarget(out VisualElement root)) {
                    root.Query<VisualElement>().ForEach(element => Translate(element, built: false));
                }
            }
        }

        private static void Translate(VisualElement element, bool built) {
            var text = element as TextElement;
            if (!seen.TryGetValue(element, out Seen mark)) {
                // Nothing to translate here, or not the first pass - no record
                // is made, and the redraw pass leaves the element alone.
                if (!built || text == null && string.IsNullOrEmpty(element.tooltip)) {
                    return;
                }

                // The text is taken as English as found on the first pass; an element applied
                // after a language change would record translated text as its key.
                mark = new Seen { English = text?.text, EnglishTip = element.tooltip };
                seen.Add(element, mark);
            } else {
                // Text that no longer matches what was shown was replaced by
                // the screen itself, so the recorded key no longer applies.
                if (text != null && mark.English != null && text.text != mark.Shown) {
                    // Null rather than empty: once cleared, the key is never restored, so the
                    // element keeps whatever the screen wrote.
                    mark.English = null;
                }
                if (mark.EnglishTip != null && element.tooltip != mark.ShownTip) {
                    mark.EnglishTip = null;
                }
            }

            if (text != null && !string.IsNullOrEmpty(mark.English)) {
                // Shown is stored with the write so the next pass can see whether anything else
                // changed it.
                text.text = mark.Shown = T.T(mark.English);
            }
            if (!string.IsNullOrEmpty(mark.EnglishTip)) {
                element.tooltip = mark.ShownTip = T.T(mark.EnglishTip);
            }
        }
    }
}
