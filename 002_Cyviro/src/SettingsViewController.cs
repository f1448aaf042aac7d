/*
 * Runs the settings overlay. Rows are created on demand and kept in parallel per-row lists. Each
 * Refresh writes only the text, icons, meters and arrows that changed. A glow tick every 16 ms
 * scrolls long texts and eases the docked plates toward the focused row. Opening and closing set
 * per-row transition timing and toggle fold classes. Initialize must run before Refresh, because
 * AddRow adds into rowsBox. Clicks, hovers and steps go out through Hud, and focus comes back in
 * through Refresh's focused argument.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro {
    // The SETTINGS box: rows are BUILT rather than listed — each Refresh
    // tops the box up to the given row count, so a setting added later
    // appears here with no UI edit.
    public sealed class SettingsViewController : OverlayView {
        /// <summary>
        /// One pair per row, for the value label and the detail label, ticked every glow frame with
        /// whether that row has focus.
        /// </summary>
        readonly List<(TextScroll value, TextScroll note)> scrolls = new();
        /// <summary>
        /// Holds the Loc.Version the keys strip was last built for; it starts at -1 so the first
        /// Refresh compares against a value no build has set yet.
        /// </summary>
        int keysIn = -1;
        private VisualElement rowsBox;
        /// <summary>
        /// Every per-row list below is indexed by row number. AddRow appends exactly one entry to
        /// each, so they always have the same length as rows.
        /// </summary>
        private readonly List<Button> rows = new();
        private readonly List<Label> names = new(), values = new();
        private readonly List<VisualElement> arrows = new();
        private readonly List<Label> details = new();
        private readonly List<VisualElement> icons = new();
        private readonly List<string> iconNames = new();
        private readonly List<VisualElement> meters = new();
        /// <summary>
        /// Caches the level last drawn per row; -1 means the meter is hidden.
        /// </summary>
        private readonly List<int> meterLevels = new();
        private readonly List<MenuPlate> plates = new();
        /// <summary>
        /// Each row's focus light, from 0 to 1, eased by Glow while docked.
        /// </summary>
        private readonly List<float> lits = new();
        private VisualElement foot;
        private VisualElement keysBox, track, thumb;
        private ScrollView scroll;
        private Color accent = new(0.36f, 0.94f, 1f);
        private Label hint, title;
        /// <summary>
        /// These hold the last hint, keys and ask state, so Refresh only rebuilds when one of them
        /// differs.
        /// </summary>
        private string hintWas, keysWas;
        private bool askingWas;
        /// <summary>
        /// Holds the unscaled time of the previous Glow, used to work out the frame step.
        /// </summary>
        private float ticked;
        /// <summary>
        /// A value of -1 means no row has focus.
        /// </summary>
        private int focus = -1;
        /// <summary>
        /// A value of -1 means no hero row.
        /// </summary>
        private int hero = -1;
        /// <summary>
        /// Static, so the texture is loaded once and shared by every instance.
        /// </summary>
        private static Texture2D heroArt;
        private static readonly Color Glass = new(0.030f, 0.025f, 0.070f, 0.76f);
        private static readonly Color Line = new(1, 1, 1, 0.16f);
        private bool docked;
        private bool shown;
        private IVisualElementScheduledItem hiding;
        // The settings screen's own reveal, in seconds: the rows roll out
        // one after another and the keys slide in after them. Closing folds
        // the same way, faster, and the screen leaves only after its own beat.
        private const float UnfoldAfter = 0.22f;
        /// <summary>
        /// With 10 rows, the last row starts at 0.22 + 9 × 0.022 = 0.418 s and the foot at 0.22 +
        /// 10 × 0.022 = 0.44 s.
        /// </summary>
        private const float RowStep = 0.022f;
        private const float Unfold = 0.16f;
        /// <summary>
        /// With 10 rows, the screen hides after (0.09 + 10 × 0.006) × 1000 + 20 = 170 ms.
        /// </summary>
        private const float FoldStep = 0.006f;
        private const float Fold = 0.09f;

        /// <summary>
        /// Looks up the parts the rest of the class uses, wires the scroll bar and starts the glow
        /// timer. Each lookup may come back null, and the later methods check for that.
        /// </summary>
        public void Initialize(PrototypeHud hud) {
            Load(hud, "SettingsOverlay", 96);

            Safe("settings-root");
            rowsBox = Root.Q<VisualElement>("settings-rows");
            scroll = Root.Q<ScrollView>("settings-scroll");
            // With no ScrollView, track and thumb stay null and Track is never wired, so its
            // unchecked use of them is never reached.
            if (scroll != null) {
                scroll.mouseWheelScrollSize = 56f;
                // Fingers scroll the list too.
                scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
                // A thin bar shows where the list sits; it only shows while
                // the rows overflow the box.
                track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("scroll-track");
                thumb = new VisualElement { pickingMode = PickingMode.Ignore };
                thumb.AddToClassList("scroll-thumb");
                track.Add(thumb);
                // Adding the track to the ScrollView's own hierarchy keeps it outside the scrolled
                // content, so it stays still while the rows move.
                scroll.hierarchy.Add(track);
                // Track reruns when the scroll position changes or when the content or viewport
                // changes size.
                scroll.verticalScroller.valueChanged += _ => Track();
                scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => Track());
                scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => Track());
            }
            hint = Root.Q<Label>("settings-hint");
            foot = Root.Q<VisualElement>("settings-foot");
            keysBox = Root.Q<VisualElement>("settings-keys");
            title = Root.Q<Label>(null, "settings-title");
            // Glow runs every 16 ms for the life of the element and returns at once while the
            // screen is hidden.
            Root.schedule.Execute(Glow).Every(16);
        }

        public void SetAccent(Color colour) {
            // Returns when the colour is unchanged, so calling this every frame costs nothing.
            // Glow reads accent on each tick, so the plates pick up a new colour by themselves.
            if (colour == accent) return;
            accent = colour;
            LightIcons();
            if (thumb != null) thumb.style.backgroundColor = colour;
        }

        void Track() {
            // The thumb mirrors the scroll's own model: the content box's
            // height against the viewport's, its top where that model
            // offsets the box. Nothing to move while the box fits.
            float content = scroll.contentContainer.layout.height;
            float view = scroll.contentViewport.layout.height;
            // The 1-pixel slack keeps the bar hidden when a rounding difference is all that
            // separates the two heights.
            bool scrolls = content > view + 1f;
            track.style.display = scrolls ? DisplayStyle.Flex : DisplayStyle.None;
            if (!scrolls) return;
            // For example, with content 600, view 300 and offset 150, the thumb's top sits at 25%
            // and its height is 50%.
            thumb.style.top = Length.Percent(100f * scroll.scrollOffset.y / content);
            thumb.style.height = Length.Percent(100f * view / content);
        }

        void LightIcons() {
            // The focused row's icon takes the accent; the rest keep their
            // stylesheet tint.
            for (int i = 0; i < icons.Count; i++)
                icons[i].style.unityBackgroundImageTintColor =
                    i == focus ? accent : new StyleColor(StyleKeyword.Null);
        }

        void KeepInView() {
            // Deferred past the new layout, then scrolled just far enough to
            // show the focused row, clamped at the top.
            if (scroll == null || focus < 0 || focus >= rows.Count) return;
            // The row is captured now, so the deferred step measures the row that had focus at
            // call time.
            var row = rows[focus];
            scroll.schedule.Execute(() => {
                // Skips the step if the row has left the panel or is hidden, since its layout
                // would mean nothing.
                if (row.panel == null || row.style.display == DisplayStyle.None) return;
                float gap = docked ? 8f : 0f;
                // The row's top in content coordinates is the box's offset plus the row's offset
                // inside the box.
                float top = rowsBox.layout.y + row.layout.y;
                float view = scroll.contentViewport.layout.height;
                float at = scroll.scrollOffset.y;
                if (top - gap < at) at = top - gap;
                else if (top + row.layout.height + gap > at + view) at = top + row.layout.height + gap - view;
                scroll.scrollOffset = new Vector2(0, Mathf.Max(0f, at));
            });
        }

        void Glow() {
            if (!shown) return;
            float now = Time.unscaledTime;
            // The clamp caps one step at 0.1 s, so the first tick after reopening, when ticked is
            // stale, does not snap the lights.
            float dt = Mathf.Clamp(now - ticked, 0f, 0.1f);
            ticked = now;
            for (int i = 0; i < scrolls.Count; i++) {
                scrolls[i].value.Tick(i == focus, now);
                scrolls[i].note.Tick(i == focus, now);
            }
            if (!docked) return;
            for (int i = 0; i < plates.Count; i++) {
                if (rows[i].style.display == DisplayStyle.None) continue;
                // A full swing takes 0.12 s. At 16 ms ticks that is about 0.13 of the range per
                // tick.
                lits[i] = Mathf.MoveTowards(lits[i], i == focus ? 1f : 0f, dt / 0.12f);
                float lit = Mathf.SmoothStep(0f, 1f, lits[i]);
                bool hero = i == this.hero;
                // Moves the plate from Glass toward 40% accent, and its edge from Line (60%-alpha
                // accent on the hero) toward 95% accent. The third colour's alpha follows lit but
                // stays at 1 on the hero, and the last value grows from 1.5 to 2.
                plates[i].Look(Color.Lerp(Glass, new Color(accent.r * 0.4f, accent.g * 0.4f, accent.b * 0.4f, 0.72f), lit),
                    Color.Lerp(hero ? new Color(accent.r, accent.g, accent.b, 0.6f) : Line, new Color(accent.r, accent.g, accent.b, 0.95f), lit),
                    new Color(accent.r, accent.g, accent.b, hero ? 1f : lit), Mathf.Lerp(1.5f, 2f, lit));
                // Only the hero plate has a picture, and it brightens from 0.72 to 1 as the row
                // lights.
                if (hero) plates[i].PictureLevel(Mathf.Lerp(0.72f, 1f, lit));
            }
        }

        public void SetDocked(bool front) {
            // While docked the plates show behind the rows; otherwise they
            // are hidden.
            if (front == docked || Root == null) return;
            docked = front;
            var screen = Root.Q("settings-root");
            if (screen != null) {
                screen.EnableInClassList("screen-docked", front);
                // While docked the screen element itself stops catching pointer events.
                screen.pickingMode = front ? PickingMode.Ignore : PickingMode.Position;
            }
            foreach (var plate in plates)
                plate.style.display = front ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void SetHeadless(bool headless) {
            // The null checks make this a no-op before loading or when the root element is
            // missing.
            Root?.Q("settings-root")?.EnableInClassList("screen-headless", headless);
        }

        public override void SetVisible(bool visible) {
            // Not built yet: just show, as everywhere else does.
            if (rowsBox == null) { base.SetVisible(visible); return; }
            // The shown flag makes repeated calls with the same value do nothing, so an open does
            // not restart and a close is not scheduled twice.
            if (visible == shown) return;
            shown = visible;
            if (visible) {
                // Open again before the leave finished: drop the scheduled
                // hide so it can't fire onto the screen we're rebuilding.
                hiding?.Pause();
                base.SetVisible(true);
                // Rows and the keys fold, then roll out one row at a time
                // from the next frame.
                rowsBox.AddToClassList("rows-folded");
                // Setting zero timing first makes the foot fold instantly instead of animating
                // out.
                if (foot != null) { Timing(foot, 0f, 0f); foot.AddToClassList("hint-folded"); }
                // Each open starts at the top of the list; KeepInView then scrolls to the focused
                // row.
                if (scroll != null) scroll.scrollOffset = Vector2.zero;
                Root.schedule.Execute(() => {
                    for (int i = 0; i < rows.Count; i++) Timing(rows[i], Unfold, UnfoldAfter + i * RowStep);
                    rowsBox.RemoveFromClassList("rows-folded");
                    KeepInView();
                    if (foot == null) return;
                    // The foot waits one more step than the last row, so it arrives after all the
                    // rows.
                    Timing(foot, Unfold, UnfoldAfter + rows.Count * RowStep);
                    foot.RemoveFromClassList("hint-folded");
                }).StartingIn(16);
                return;
            }
            // Reverse of the open, a touch faster (FoldStep); the screen
            // stays up until the fold has run.
            for (int i = 0; i < rows.Count; i++) Timing(rows[i], Fold, i * FoldStep);
            rowsBox.AddToClassList("rows-folded");
            if (foot != null) { Timing(foot, Fold, 0f); foot.AddToClassList("hint-folded"); }
            // The handle is kept so a reopen can pause this hide.
            hiding = Root.schedule.Execute(() => base.SetVisible(false));
            // The extra 20 ms lets the last row's transition finish before the screen goes.
            hiding.StartingIn((long)((Fold + rows.Count * FoldStep) * 1000f) + 20);
        }

        /// <summary>
        /// Sets a single duration and delay on the element; the stylesheet decides which properties
        /// these transitions apply to.
        /// </summary>
        static void Timing(VisualElement row, float seconds, float delay) {
            row.style.transitionDuration = Delay(seconds);
            row.style.transitionDelay = Delay(delay);
        }

        /// <summary>
        /// Wraps a number of seconds as a one-entry TimeValue list. It serves for durations as well
        /// as delays.
        /// </summary>
        static StyleList<TimeValue> Delay(float seconds) =>
            new StyleList<TimeValue>(new List<TimeValue> { seconds });

        public VisualElement Screen => Root?.Q("settings-root");

        public void SetTitle(string text) {
            // Skips the assignment when the text already matches.
            if (title != null && title.text != text) title.text = text;
        }

        /// <summary>
        /// rowNames sets the visible row count, and rowValues is read at every visible index, so it
        /// needs at least as many entries. The optional lists may be null or shorter: a missing
        /// entry means no detail, no icon, a hidden meter or shown arrows.
        /// </summary>
        public void Refresh(IReadOnlyList<string> rowNames, IReadOnlyList<string> rowValues, int focused, bool padPlayer, string note = null, bool choices = true, string keys = null, bool asking = false, IReadOnlyList<string> rowDetails = null, IReadOnlyList<string> rowIcons = null, IReadOnlyList<bool> rowSteps = null, int heroRow = -1, IReadOnlyList<int> rowLevels = null) {
            while (rows.Count < rowNames.Count) AddRow();
            // The hero is set after rows are added, so SetHero's range check sees the new count.
            if (heroRow != hero) SetHero(heroRow);
            for (int i = 0; i < rows.Count; i++) {
                bool shown = i < rowNames.Count;
                rows[i].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (!shown) continue;
                if (names[i].text != rowNames[i]) names[i].text = rowNames[i];
                if (values[i].text != rowValues[i]) values[i].text = rowValues[i];
                // A null or missing detail becomes "", which also clears the row-has-detail class.
                var words = rowDetails != null && i < rowDetails.Count ? rowDetails[i] ?? "" : "";
                if (details[i].text != words) {
                    details[i].text = words;
                    rows[i].EnableInClassList("row-has-detail", words.Length > 0);
                }
                var icon = rowIcons != null && i < rowIcons.Count ? rowIcons[i] : null;
                // Comparing against the cached name means Icon() is looked up only when a row's
                // icon changes.
                if (iconNames[i] != icon) {
                    iconNames[i] = icon;
                    var art = Icon(icon);
                    icons[i].style.backgroundImage = art != null ? new StyleBackground(art) : new StyleBackground(StyleKeyword.Null);
                    rows[i].EnableInClassList("row-has-icon", art != null);
                }
                // The level as lights: the first `level` meter steps are lit.
                int level = rowLevels != null && i < rowLevels.Count ? rowLevels[i] : -1;
                if (meterLevels[i] != level) {
                    meterLevels[i] = level;
                    meters[i].style.display = level >= 0 ? DisplayStyle.Flex : DisplayStyle.None;
                    // Level 2 lights steps 0 and 1. Level 0 shows the meter unlit, and any level
                    // of 4 or more lights all four steps.
                    for (int m = 0; m < meters[i].childCount; m++) meters[i][m].EnableInClassList("meter-lit", m < level);
                }
                // choices = false hides every row's arrows. Otherwise an explicit false in
                // rowSteps hides them for that row only.
                bool steps = choices && (rowSteps == null || i >= rowSteps.Count || rowSteps[i]);
                arrows[i].style.display = steps ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // A focus of -1 or past the end leaves no row active and no icon accented, and
            // KeepInView does nothing.
            if (focused != focus) {
                focus = focused;
                for (int i = 0; i < rows.Count; i++)
                    rows[i].EnableInClassList("pause-row-active", i == focused);
                LightIcons();
                KeepInView();
            }
            // Builds the default strip when no keys are given, with pad buttons or keyboard keys
            // and the change hint only when choices are on.
            keys ??= (choices ? $"‹ › {Loc.T("CHANGE")}  ·  " : "")
                + (padPlayer ? $"A {Loc.T("SELECT")}  ·  B {Loc.T("BACK")}" : $"ENTER {Loc.T("SELECT")}  ·  ESC {Loc.T("BACK")}");
            // Rebuilt when the keys, the ask state or the language change.
            if (keys != keysWas || asking != askingWas || keysIn != Loc.Version) {
                // Without a keys box the caches are not updated, so this check passes again on
                // every Refresh.
                if (keysBox is not null) {
                    ShowKeys(keysBox, keys);
                    BackOnKeys(keysBox, () => Hud.BackClicked());
                    keysBox.EnableInClassList("screen-keys-ask", asking);
                    keysWas = keys; keysIn = Loc.Version;
                    askingWas = asking;
                }
            }
            // A null or empty note gives "", which hides the hint.
            var words2 = string.IsNullOrEmpty(note) ? "" : Loc.Upper(note);
            if (words2 != hintWas && hint != null) {
                hint.text = words2;
                hint.style.display = words2.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // The ask class is only updated when the hint text changes.
                hint.EnableInClassList("screen-hint-ask", asking);
            }
            // The cache is updated even when there is no hint label, so the comparison above stays
            // cheap.
            hintWas = words2;
        }

        void SetHero(int row) {
            // The hero row's art goes into its plate — a pale illustration
            // faded from the left.
            if (hero >= 0 && hero < rows.Count) {
                rows[hero].RemoveFromClassList("row-hero");
                plates[hero].Picture(null, 0f, MenuPlate.Fade.None, 0.5f, 0.6f);
            }
            hero = row;
            // An out-of-range row is still stored as hero but gets no art, and Refresh only calls
            // SetHero again when heroRow changes.
            if (hero < 0 || hero >= rows.Count) return;
            // The texture is loaded on first use only.
            if (heroArt == null) heroArt = Resources.Load<Texture2D>("UI/Art/menu_quick");
            rows[hero].AddToClassList("row-hero");
            plates[hero].Picture(heroArt, 0.4f, MenuPlate.Fade.Left, 0.62f, 0.7f);
        }

        void AddRow() {
            // index is captured by the callbacks below, so each row always reports its own
            // position.
            int index = rows.Count;
            var row = Unfocusable(new Button());
            row.AddToClassList("pause-row");
            row.AddToClassList("settings-row");
            var tube = new VisualElement { pickingMode = PickingMode.Ignore };
            tube.AddToClassList("row-tube");
            row.Add(tube);
            // A new plate follows the current docked state, because SetDocked only touches plates
            // that already exist.
            var plate = new MenuPlate(12f) { style = { display = docked ? DisplayStyle.Flex : DisplayStyle.None } };
            row.Add(plate);
            plates.Add(plate);
            // A new row starts unlit.
            lits.Add(0f);
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("pause-row-bar");
            row.Add(bar);
            // The row's icon rides its own lane; the name, value, and detail
            // share a column beside it.
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("menu-icon");
            row.Add(icon);
            var text = new VisualElement { pickingMode = PickingMode.Ignore };
            text.AddToClassList("settings-text");
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("settings-line");
            text.Add(line);
            var name = new Label { pickingMode = PickingMode.Ignore };
            name.AddToClassList("pause-row-label");
            line.Add(name);
            // The value clips to its column; a longer one scrolls through
            // (TextScroll).
            var vClip = new VisualElement { pickingMode = PickingMode.Ignore };
            vClip.AddToClassList("text-clip");
            line.Add(vClip);
            var value = new Label { pickingMode = PickingMode.Ignore };
            value.AddToClassList("settings-value");
            vClip.Add(value);
            var meter = new VisualElement { pickingMode = PickingMode.Ignore };
            meter.AddToClassList("row-meter");
            // Four meter steps, hidden until a level is given.
            for (int i = 0; i < 4; i++) {
                var step = new VisualElement { pickingMode = PickingMode.Ignore };
                step.AddToClassList("meter-step");
                meter.Add(step);
            }
            meter.style.display = DisplayStyle.None;
            line.Add(meter);
            var detail = new Label { pickingMode = PickingMode.Ignore };
            detail.AddToClassList("settings-detail");
            text.Add(detail);
            scrolls.Add((new TextScroll(value), new TextScroll(detail)));
            row.Add(text);
            // Steppable settings wear their own arrows.
            var steps = new VisualElement { pickingMode = PickingMode.Ignore };
            steps.AddToClassList("row-steps");
            steps.Add(StepButton("‹", index, -1));
            steps.Add(StepButton("›", index, 1));
            row.Add(steps);
            // A click goes to SettingsClick, and hovering moves focus through FocusSetting, both
            // with the row's fixed index.
            row.clicked += () => Hud.SettingsClick(index);
            row.RegisterCallback<PointerEnterEvent>(_ => Hud.FocusSetting(index));
            // This needs rowsBox, which Initialize looks up.
            rowsBox.Add(row);
            rows.Add(row);
            names.Add(name);
            values.Add(value);
            arrows.Add(steps);
            details.Add(detail);
            icons.Add(icon);
            // The caches start at values that match the empty state: no icon and a hidden meter. A
            // first Refresh with no icon or level therefore does no extra work.
            iconNames.Add(null);
            meters.Add(meter);
            meterLevels.Add(-1);
        }

        /// <summary>
        /// Makes an arrow that calls SettingsStep with its row and a direction of -1 or +1, and
        /// stops its ClickEvent from propagating further.
        /// </summary>
        Button StepButton(string sign, int row, int direction) {
            var b = Unfocusable(new Button { text = sign });
            b.AddToClassList("row-step");
            b.AddToClassList("pause-row-key");
            b.RegisterCallback<ClickEvent>(click => { click.StopPropagation(); Hud.SettingsStep(row, direction); });
            return b;
        }
    }
}
