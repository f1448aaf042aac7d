/*
 * Fills and animates an end-of-match results overlay. Initialize must run first: it finds the
 * named elements in the loaded layout, paints the two shade gradients and builds the rating chips
 * once. Show takes a Sheet, sets the text, art and colours, and rebuilds the rows, stats and
 * accolades. Show leaves rowsShown and yourRow behind for Enter and Update to use. Enter replays
 * the entrance by adding enter classes and removing them on staggered delays, and Update drives
 * the three flickers while the overlay is visible.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed class ResultsViewController : OverlayView
    {
        /// <summary>
        /// These are found by name in Initialize and are null when the layout lacks them; career,
        /// league, keys and rating are checked before use.
        /// </summary>
        private Label kicker, title, titleGlow, place, xp, credits, levelUp, level, toNext, league;
        private Label[] headings;
        private VisualElement art, header, side, rowsBox, career, fill;
        private VisualElement stats, accoladesBox, rating, keys;
        /// <summary>
        /// card is created once in Initialize. yourRow is replaced by every Show and stays null
        /// when no row is marked as yours, which Burn allows.
        /// </summary>
        private NeonCanvas card, yourRow;

        /// <summary>
        /// Each glowing element has its own flicker: Enter ignites all three, and Update reads
        /// them.
        /// </summary>
        private readonly NeonFlicker cardFlicker = new NeonFlicker(1, 23, false, true);
        private readonly NeonFlicker rowFlicker = new NeonFlicker(1, 61, false, true);
        private readonly NeonFlicker signFlicker = new NeonFlicker(1, 7, false, true);
        /// <summary>
        /// Each entry holds one question's row and its answer buttons, in RatingCard.Questions
        /// order, so ShowRating can match question q and answer a by index.
        /// </summary>
        private readonly List<(VisualElement card, List<Button> chosen)> questions = new List<(VisualElement, List<Button>)>();
        /// <summary>
        /// Holds the row elements from the latest Show, in rank order; Enter uses their count and
        /// index to stagger the entrance.
        /// </summary>
        private readonly List<VisualElement> rowsShown = new List<VisualElement>();
        /// <summary>
        /// Holds the version and focus of the last card painted; ShowRating skips repainting while
        /// both still match.
        /// </summary>
        private int ratingShown = -1, focusShown = -1;

        private const float StatLargest = 34, StatSmallest = 20;

        /// <summary>
        /// A new array is built on every read, so the headings follow the current language; Show
        /// uses it when Sheet.Columns is null.
        /// </summary>
        private static string[] FlagHeadings => new[] { Core.Loc.T("CAPTURES"), Core.Loc.T("STEALS"), Core.Loc.T("POSSESSION") };
        private static readonly Color WonGrade = Color.white, LostGrade = new Color(0.55f, 0.44f, 0.62f), DrawnGrade = new Color(0.62f, 0.62f, 0.7f);

        public enum Mood { Won, Lost, Drawn }
        /// <summary>
        /// Show reads Title, Rows, Stats and Accolades without null checks, so these must be set.
        /// Art, Place, Columns, Career and Season may be null. A non-null Columns needs at least
        /// three entries, one for each heading label.
        /// </summary>
        public struct Sheet
        {
            public string Title, Kicker, Place;
            public Color Color;
            public Mood Mood;
            public string Art;
            public IReadOnlyList<(string name, string score, string columnA, string columnB, bool you)> Rows;
            public IReadOnlyList<string> Columns;
            public (int Xp, int Level, float Fill, bool LevelUp, int ToNext, string LeagueLine)? Career;
            public (string Line, float Fill, string Note, string Unlock)? Season;
            public IReadOnlyList<(string number, string label)> Stats;
            public IReadOnlyList<(string Title, string Winner, string Detail, Color Color)> Accolades;
            public bool Pad, Rates;
        }

        public void Initialize(PrototypeHud hud)
        {
            // Load must come first, because every Root query below depends on it.
            Load(hud, "ResultsOverlay", 94);
            Safe("results-root", "results-art", "results-shade-left", "results-shade-bottom");

            art = Root.Q("results-art"); header = Root.Q("results-header"); side = Root.Q("results-side");
            kicker = Root.Q<Label>("results-kicker"); title = Root.Q<Label>("results-title"); titleGlow = Root.Q<Label>("results-title-glow"); place = Root.Q<Label>("results-place");
            rowsBox = Root.Q<VisualElement>("results-rows");
            career = Root.Q<VisualElement>("results-career"); xp = Root.Q<Label>("results-xp");
            credits = Root.Q<Label>("results-credits"); levelUp = Root.Q<Label>("results-levelup"); level = Root.Q<Label>("results-level"); toNext = Root.Q<Label>("results-tonext");
            league = Root.Q<Label>("results-league");
            fill = Root.Q<VisualElement>("results-fill");
            stats = Root.Q<VisualElement>("results-combat"); accoladesBox = Root.Q<VisualElement>("results-accolades"); keys = Root.Q<VisualElement>("results-hint");
            // Show fills these three labels by index, so their order matches the three value cells
            // of each row.
            headings = new[] { Root.Q<Label>("results-th-score"), Root.Q<Label>("results-th-steals"), Root.Q<Label>("results-th-held") };

            var home = Unfocusable(Root.Q<Button>("results-home"));
            if (home != null) home.clicked += () => Hud.GoHome();

            card = new NeonCanvas(NeonCanvas.Form.Card, 22, 3.2f, 70, 17, 0.82f);
            // Inserting at index 0 places the card first among its siblings, so it draws beneath
            // them.
            Root.Q("results-you")?.Insert(0, card);

            Shades();
            BuildRating();
        }

        // The dimming belongs to the interface, not the picture - a gradient built in code rather than painted into the art.
        private void Shades()
        {
            // Builds a one-pixel-thick strip, either horizontal or vertical, whose alpha runs from
            // `from` to `to` along the curve k^power. Size must be at least 2, or k divides by
            // zero. Example: size 256, from 0.95, power 0.9 at i=128 gives k≈0.502, k^0.9≈0.538
            // and alpha≈0.44.
            Texture2D Ramp(int size, bool across, float from, float to, float power)
            {
                var t = new Texture2D(across ? size : 1, across ? 1 : size, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "Results shade" };
                for (int i = 0; i < size; i++)
                {
                    float k = i / (float)(size - 1);
                    var col = new Color(0.023529412f, 0.015686275f, 0.047058824f, Mathf.Lerp(from, to, Mathf.Pow(k, power)));
                    if (across) t.SetPixel(i, 0, col);
                    else t.SetPixel(0, i, col);
                }
                // Apply uploads the pixels set above, and nothing shows until it runs.
                t.Apply();
                return t;
            }
            // Pixel 0 of each strip carries the strongest alpha (0.95 across, 0.92 up the column),
            // and the far end fades to clear.
            Root.Q("results-shade-left").style.backgroundImage = Ramp(256, true, 0.95f, 0, 0.9f);
            Root.Q("results-shade-bottom").style.backgroundImage = Ramp(128, false, 0.92f, 0, 0.8f);
        }

        public override void SetVisible(bool visible)
        {
            // Every reveal replays the entrance: the sign fires, the card warms up, the rows come in and the accolades follow.
            if (visible && !IsVisible) { base.SetVisible(true); Enter(); }
            else base.SetVisible(visible);
        }

        private void Enter()
        {
            float now = Time.unscaledTime;
            signFlicker.Ignite(now, 0.15f);
            cardFlicker.Ignite(now, 0.55f);
            // The row flicker's ignite value grows by 0.07 per row, in step with the 70 ms row
            // stagger below; with five rows it is 0.8.
            rowFlicker.Ignite(now, 0.45f + 0.07f * rowsShown.Count);
            foreach (var (el, cls) in new[] { (art, "art-enter"), (header, "head-enter"), (side, "side-enter"), (accoladesBox, "accolades-enter") })
                el?.AddToClassList(cls);
            foreach (var row in rowsShown) row.AddToClassList("row-enter");
            // The enter classes are applied now and removed no sooner than 16 ms later, so the
            // starting state is styled before it is taken away.
            Root.schedule.Execute(() =>
            {
                Settle(art, "art-enter", 0); Settle(header, "head-enter", 60);
                // Row i settles at 260+70i ms and the accolades at 320+70n. That puts the
                // accolades 130 ms after the last row, or at 320 ms when there are no rows.
                for (int i = 0; i < rowsShown.Count; i++) Settle(rowsShown[i], "row-enter", 260 + 70 * i);
                Settle(side, "side-enter", 380); Settle(accoladesBox, "accolades-enter", 320 + 70 * rowsShown.Count);
            }).StartingIn(16);
        }

        /// <summary>
        /// A delay of zero or less removes the class at once; otherwise the removal is scheduled on
        /// the element's own scheduler.
        /// </summary>
        private static void Settle(VisualElement element, string enter, long after)
        {
            if (element == null) return;
            if (after <= 0) { element.RemoveFromClassList(enter); return; }
            element.schedule.Execute(() => element.RemoveFromClassList(enter)).ExecuteLater(after);
        }

        private void Update()
        {
            if (!IsVisible) return;
            // Unscaled time keeps the glow animating when Time.timeScale is 0.
            float now = Time.unscaledTime;
            Burn(card, cardFlicker, now);
            Burn(yourRow, rowFlicker, now);
            float sign = signFlicker.Level(0, now, false);
            // The title never drops below 0.15 opacity while its glow can reach 0; at a sign level
            // of 0.5 the title is at 0.575.
            title.style.opacity = Mathf.Lerp(0.15f, 1f, sign);
            titleGlow.style.opacity = sign;
        }

        /// <summary>
        /// A null canvas is skipped, which covers a sheet with no row of yours; otherwise full
        /// focus is set, channel 0 is lit from the flicker and the canvas renders.
        /// </summary>
        private static void Burn(NeonCanvas neon, NeonFlicker flicker, float now)
        {
            if (neon == null) return;
            neon.Focus = 1f;
            neon.SetLevel(0, flicker.Level(0, now, true));
            neon.Render(now);
        }

        public void Show(Sheet sheet)
        {
            for (int i = 0; i < headings.Length; i++)
                if (headings[i] != null) headings[i].text = (sheet.Columns ?? FlagHeadings)[i];

            const string Set = "UI/Art/results_";
            // A missing named art falls back to the flag art, and if that is missing too the
            // background is cleared.
            var texture = Resources.Load<Texture2D>(Set + (sheet.Art ?? "flag")) ?? Resources.Load<Texture2D>(Set + "flag");
            art.style.backgroundImage = texture != null ? new StyleBackground(texture) : new StyleBackground(StyleKeyword.Null);
            // Won reads uncoloured, lost and drawn dimmed: the copy carries the verdict, not the colour.
            art.style.unityBackgroundImageTintColor = (sheet.Mood == Mood.Won ? WonGrade : sheet.Mood == Mood.Lost ? LostGrade : DrawnGrade);

            kicker.text = sheet.Kicker;
            place.text = StreetTracker.Caps(sheet.Place ?? "");
            title.text = titleGlow.text = sheet.Title;
            // Short names get the full size; longer ones step down.
            int size = sheet.Title.Length > 18 ? 64 : sheet.Title.Length > 12 ? 84 : 112;
            title.style.fontSize = titleGlow.style.fontSize = size;
            var neon = sheet.Color;
            // The title is pushed 20% from white toward the sheet colour. Its glow uses the colour
            // with RGB scaled to 55% and alpha kept.
            title.style.color = Color.Lerp(Color.white, neon, 0.2f);
            title.style.unityTextOutlineWidth = 2;
            title.style.unityTextOutlineColor = neon;
            title.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 12, color = neon };
            titleGlow.style.color = neon * new Color(0.55f, 0.55f, 0.55f, 1f);
            titleGlow.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 44, color = neon };
            card.Tint = neon;

            // With Pad and Rates both set, the hint reads "A HOME  ·  D-PAD RATE", with the words
            // localized. Without Rates only the home part shows.
            if (keys != null)
                ShowKeys(keys, (sheet.Pad ? "A " + Core.Loc.T("HOME") : "ENTER " + Core.Loc.T("HOME")) +
                               (sheet.Rates ? (sheet.Pad ? "  ·  D-PAD " : "  ·  ARROWS ") + Core.Loc.T("RATE") : ""));

            // Resetting these keeps Enter and Update to this sheet's rows. If several rows are
            // marked as yours, each gets a canvas, but only the last one is kept in yourRow and
            // burned.
            rowsBox.Clear(); rowsShown.Clear(); yourRow = null;
            for (int i = 0; i < sheet.Rows.Count; i++)
            {
                var row = sheet.Rows[i];
                var el = new VisualElement();
                el.AddToClassList("results-row");
                el.EnableInClassList("results-row-you", row.you);
                if (row.you)
                {
                    // The canvas is added before the cells, so it draws behind them.
                    yourRow = new NeonCanvas(NeonCanvas.Form.Card, 10, 2.2f, 30, 7, 0.9f) { Tint = neon };
                    el.Add(yourRow);
                }
                var position = Cell((i + 1).ToString(), "results-pos", "f-bi");
                // The first row is highlighted as position 1 whoever holds it; numbering is
                // 1-based.
                position.EnableInClassList("results-pos-1", i == 0);
                el.Add(position);
                el.Add(Cell(row.name, "results-col-name", "results-name", "f-b"));
                var score = Cell(row.score, "results-col", "results-score", "f-b");
                if (row.you) score.style.color = neon;
                el.Add(score);
                el.Add(Cell(row.columnA, "results-col"));
                el.Add(Cell(row.columnB, "results-col"));
                rowsBox.Add(el);
                rowsShown.Add(el);
            }
            ShowCareer(sheet.Career);
            ShowSeason(sheet.Season);

            // Three stats share the line in equal thirds.
            stats.Clear();
            foreach (var (number, label) in sheet.Stats)
            {
                var block = new VisualElement();
                block.AddToClassList("results-stat");
                // Other counts leave the width to the stylesheet.
                if (sheet.Stats.Count == 3) block.style.width = Length.Percent(100f / 3);
                var v = new Label(number); v.AddToClassList("results-stat-value"); v.AddToClassList("f-bi");
                // Each value is sized to the width it was given once its layout is known.
                v.RegisterCallback<GeometryChangedEvent>(_ => FitWidth(v, StatLargest, StatSmallest));
                block.Add(v);
                var l = new Label(Core.Loc.Upper(label)); l.AddToClassList("results-stat-label"); l.AddToClassList("f-b");
                block.Add(l);
                stats.Add(block);
            }

            accoladesBox.Clear();
            // The box is hidden outright when the list is empty.
            accoladesBox.style.display = (sheet.Accolades.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None);
            foreach (var (title, holder, detail, color) in sheet.Accolades)
            {
                var block = new VisualElement();
                block.AddToClassList("results-accolade");
                var icon = new VisualElement();
                icon.AddToClassList("results-accolade-icon");
                icon.AddToClassList(AccoladeIcon(title));
                // The accolade colour tints both the icon and the title label.
                icon.style.unityBackgroundImageTintColor = color;
                block.Add(icon);
                var text = new VisualElement();
                var t = new Label(title); t.AddToClassList("results-accolade-title"); t.AddToClassList("f-b"); t.style.color = color; text.Add(t);
                var h = new Label(holder); h.AddToClassList("results-accolade-winner"); h.AddToClassList("f-bi"); text.Add(h);
                var d = new Label(detail); d.AddToClassList("results-accolade-detail"); d.AddToClassList("f-b"); text.Add(d);
                block.Add(text);
                accoladesBox.Add(block);
            }
            if (IsVisible) Enter();       // re-shown while open: replay the entrance
        }

        // Hidden when nothing was earned.
        public void ShowCareer((int xp, int level, float fill, bool levelUp, int toNext, string leagueLine)? earned)
        {
            if (career == null) return;
            career.style.display = earned.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            if (!earned.HasValue) return;
            // Credits are five times the XP gained, so 240 XP shows "+1,200 CR" with
            // culture-specific grouping.
            var (gained, lv, f, up, next, leagueLine) = earned.Value;
            xp.text = Core.Loc.F("+{0:N0} XP", gained);
            credits.text = Core.Loc.F("+{0:N0} CR", gained * 5);
            levelUp.style.display = (up ? DisplayStyle.Flex : DisplayStyle.None);
            level.text = Core.Loc.F("LEVEL {0}", lv);
            // A league line, when given, replaces the XP-to-next text.
            toNext.text = leagueLine ?? Core.Loc.F("{0:N0} XP TO LEVEL {1}", next, lv + 1);
            // The fill is clamped, so 1.3 draws as 100% and a negative value as 0%.
            fill.style.width = Length.Percent(Mathf.Clamp01(f) * 100f);
        }

        public void ShowSeason((string line, float fill, string note, string unlock)? season)
        {
            // The season elements are found on every call rather than kept in fields.
            var box = Root.Q("results-season");
            if (box == null) return;
            box.style.display = season.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            if (!season.HasValue) return;
            var (line, f, note, unlock) = season.Value;
            Root.Q<Label>("results-season-line").text = line;
            Root.Q<Label>("results-season-note").text = note ?? "";
            Root.Q("results-season-fill").style.width = Length.Percent(Mathf.Clamp01(f) * 100f);
            var unlocked = Root.Q<Label>("results-season-unlock");
            unlocked.text = unlock ?? "";
            // A null unlock hides the label, while a null note just blanks its text.
            unlocked.style.display = unlock != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void ShowLeague(string line)
        {
            if (league == null) return;
            league.text = line ?? "";
            // A null line hides the label as well as clearing it.
            league.style.display = line != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // The playtest rating chips: one row of answers per question, hidden until a card is shown.
        private void BuildRating()
        {
            rating = Root.Q<VisualElement>("results-rating");
            if (rating == null) return;
            var heading = new Label("PLAYTEST"); heading.AddToClassList("results-rating-title"); heading.AddToClassList("f-b"); rating.Add(heading);
            for (int q = 0; q < RatingCard.Questions.Length; q++)
            {
                var row = new VisualElement(); row.AddToClassList("results-rating-q");
                var label = new Label(RatingCard.Questions[q].ToUpperInvariant()); label.AddToClassList("results-rating-label"); label.AddToClassList("f-b"); row.Add(label);
                var chips = new List<Button>();
                for (int a = 0; a < RatingCard.Answers[q].Length; a++)
                {
                    // The C# for-loop variables are shared across iterations, so these copies give
                    // each button's handler its own question and answer indexes.
                    int question = q, answer = a;
                    var chip = Unfocusable(new Button(() => Hud.ChooseRating(question, answer)) { text = RatingCard.Answers[q][a].ToUpperInvariant() });
                    chip.AddToClassList("results-chip"); chip.AddToClassList("f-b");
                    row.Add(chip); chips.Add(chip);
                }
                rating.Add(row);
                questions.Add((row, chips));
            }
            // The chips start hidden until ShowRating receives a card.
            rating.style.display = DisplayStyle.None;
        }

        public void ShowRating(RatingCard card)
        {
            if (rating == null) return;
            // The display is set before the early return, so passing null hides the chips even
            // when nothing else changes.
            rating.style.display = card == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (card == null || (card.Version == ratingShown && card.Focus == focusShown)) return;
            ratingShown = card.Version; focusShown = card.Focus;
            for (int q = 0; q < questions.Count; q++)
            {
                questions[q].card.EnableInClassList("results-rating-q-focus", q == card.Focus);
                for (int a = 0; a < questions[q].chosen.Count; a++)
                    questions[q].chosen[a].EnableInClassList("results-chip-chosen", card.Chosen(q) == a);
            }
        }

        private static void FitWidth(Label label, float largest, float smallest)
        {
            // The current content width and resolved font size are the inputs; a zero width or
            // size, or empty text, means layout is not ready and nothing changes.
            float width = label.contentRect.width, size = label.resolvedStyle.fontSize;
            if (width <= 0 || size <= 0 || string.IsNullOrEmpty(label.text)) return;
            float measured = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            if (measured <= 0) return;
            // The resolved style is the size the Label would be laid out at if the line did not change anything, so this
            // does not oscillate: a second pass measures the same text at the size the first one chose.
            float next = Mathf.Clamp(Mathf.Floor(size * width / measured), smallest, largest);
            // Changes under one point are ignored, which ends the geometry-change loop.
            if (Mathf.Abs(next - size) >= 1) label.style.fontSize = next;
        }

        private static Label Cell(string text, params string[] classes)
        {
            // Every cell gets results-cell, followed by the extra classes in the order given.
            var label = new Label(text); label.AddToClassList("results-cell");
            foreach (var cls in classes) label.AddToClassList(cls);
            return label;
        }

        /// <summary>
        /// The keys are English titles; AccoladeIcon also compares each one with its translation.
        /// </summary>
        private static readonly (string title, string icon)[] AccoladeIcons =
        {
            ("WRECKING BALL", "icon-overdrive"), ("BIGGEST HIT", "icon-overdrive"), ("DRIFT KING", "icon-nitro"),
            ("BOOST THIEF", "icon-nitro"), ("FASTEST LAP", "icon-nitro"), ("LONGEST CHAIN", "icon-nitro"),
            ("PHANTOM CARRIER", "icon-flag"), ("NEW RECORD", "icon-flag"),
        };

        // Matches the English title or its translation.
        private static string AccoladeIcon(string title)
        {
            foreach (var (name, icon) in AccoladeIcons)
                if (title == name || title == Core.Loc.T(name)) return icon;
            // Any title not in the table gets this icon.
            return "icon-emp";
        }
    }
}
