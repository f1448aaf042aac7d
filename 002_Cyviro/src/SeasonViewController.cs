/*
 * Drives the season-track overlay. Open reads the season, its XP and the level reached, then fills
 * the header, rebuilds the challenge rows, cards and key hints, and selects a level with no
 * animation. Choose is the hub for every pick, whether from keys, stick, wheel or a card click: it
 * clamps the level, marks its card, slides the lane and frame and fills the detail panel through
 * ShowDetail and ShowState. Wearing and garage steps leave through the Wear, StepCar and StepPaint
 * delegates, and ShowCar reports the garage back. Initialize must run before Open, and a Tick
 * every 16 ms animates the neon sign, ring and frame.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.Globalization;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>The season track. The season's sign sits above the stage, and twenty-five prize cards run along a lane
    /// you walk: the arrows move a level at a time, Q/E or LB/RB move five, and A wears what you have earned. The
    /// showroom car turns under a drag, and B or Esc falls back.</summary>
    public sealed class SeasonViewController : OverlayView
    {
        // ---- the prize lightbox ------------------------------------------------------------------------------------

        VisualElement detail;            // the selected level's panel — fades and rises on a new pick
        /// <summary>
        /// Carries prize-on only for prizes with no item, meaning cash or a title, so the lightbox
        /// shows a drawn figure in place of an item capture.
        /// </summary>
        VisualElement prize;             // the cash/title prize's picture; carries prize-on
        Label detailLevel, detailWhat, detailKind, detailExtra, detailState, prizeBig, prizeSmall;

        /// <summary>
        /// Ink colour for the cash figure that Describe marks on credit-only prizes.
        /// </summary>
        static readonly Color Gold = new Color32(255, 184, 0, 255);
        static readonly Color White = Color.white;
        /// <summary>
        /// Dark ink that Describe picks for text over a bright item swatch; White is used over dark
        /// ones.
        /// </summary>
        static readonly Color Ink = new Color32(6, 4, 12, 255);

        // ---- the card pictures -------------------------------------------------------------------------------------

        readonly List<VisualElement> pictures = new();    // level N's strip picture — the capture aims at them

        // ---- the garage --------------------------------------------------------------------------------------------

        /// <summary>Steps the showroom car back or on.</summary>
        public Action<int> StepCar;
        /// <summary>Steps the showroom car's paint back or on.</summary>
        public Action<int> StepPaint;

        VisualElement garage, paintBox, swatch;
        Label carWords, paintWords, carKey, paintKey;
        string shownCar, shownPaint;
        /// <summary>
        /// Compared against Loc.Version in ShowCar, so a language switch re-translates the paint
        /// name even when the paint itself is unchanged.
        /// </summary>
        int shownPaintIn = -1;  // the language the paint words were translated in — refresh when it changes
        /// <summary>
        /// The device the key hints were last built for; ShowSeasonKeys sets it, and the garage key
        /// labels follow it.
        /// </summary>
        bool keysForPad;

        // ---- the strip ---------------------------------------------------------------------------------------------

        const float CardWidth = 156f, CardStep = 170f, LaneEnds = 88f, LaneScale = 1.15f;
        /// <summary>
        /// The strip's elements: the scrolling lane with the cards, the rail under them with its
        /// fill and the marker for the player's position.
        /// </summary>
        VisualElement strip, lane, rail, railFill, railYou;
        VisualElement frame;
        NeonCanvas frameTube;
        NeonFlicker frameFlicker;
        /// <summary>
        /// Both times start well in the past, so before the first pick the flash exponent in
        /// TickStrip is near zero and the frame is not treated as refusing.
        /// </summary>
        float flashAt = -9f, deniedUntil = -9f;
        readonly List<VisualElement> cards = new();
        /// <summary>
        /// Cyan is the frame's normal tint and Amber its tint on milestone levels.
        /// </summary>
        static readonly Color Cyan = new(0.30f, 0.93f, 1f, 1f), Magenta = new(1f, 0.27f, 0.66f, 1f), Amber = new(1f, 0.64f, 0.16f, 1f);
        /// <summary>
        /// A fixed seed, so each run hands the same sequence of seeds to the NeonFlicker instances
        /// made in BuildStrip and Open.
        /// </summary>
        readonly System.Random random = new(2027);

        // ---- the season ----------------------------------------------------------------------------------------------

        public Action Closed;
        /// <summary>
        /// Called with the chosen item's id when the player wears an earned prize.
        /// </summary>
        public Action<string> Wear;
        /// <summary>
        /// Asks whether an item is worn now; when it is unset, ShowState treats every item as not
        /// worn.
        /// </summary>
        public Func<string, bool> Wearing;

        /// <summary>
        /// The stage behind the track; it takes the showroom capture as its background and receives
        /// drags.
        /// </summary>
        VisualElement stage;
        Label kicker, sign, signGlow, where, level, xpLine, daysLeft, note;
        ProgressMeter meter;
        NeonCanvas levelRing;
        NeonFlicker signFlicker, ringFlicker;
        /// <summary>
        /// reached is the level the season XP has earned; stickWas is the stick direction from the
        /// last Navigate, so a held stick steps only once.
        /// </summary>
        int reached, season, stickWas;
        /// <summary>
        /// The chosen level, 1-based like the card tags; card i is level i + 1.
        /// </summary>
        int chosen = 1;
        /// <summary>
        /// How many levels the player has already seen unlocked, clamped to reached on Open; levels
        /// above it and at or below reached count as new.
        /// </summary>
        int seen;
        long xp;
        /// <summary>
        /// ticked is the last Tick time, used to bound the step; openedAt lets SetShowroom delay
        /// the stage light just after opening.
        /// </summary>
        float ticked, openedAt;
        Vector2 dragFrom;
        bool dragging;

        // ---- the detail panel ----------------------------------------------------------------------------------------

        void InitializeDetail()
        {
            // These queries need Root loaded, so Initialize calls this after Load, and before
            // InitializeGarage, which hooks detailState.
            detailLevel = Root.Q<Label>("detail-level");
            detailWhat = Root.Q<Label>("detail-what");
            detailKind = Root.Q<Label>("detail-kind");
            detailExtra = Root.Q<Label>("detail-extra");
            detailState = Root.Q<Label>("detail-state");
            prize = Root.Q("season-prize");
            prizeBig = Root.Q<Label>("prize-big");
            prizeSmall = Root.Q<Label>("prize-small");
        }

        /// <summary>
        /// Fills the lightbox for level at, which is 1-based. There is no bounds check here,
        /// because Choose clamps at to the built card count before calling.
        /// </summary>
        void ShowDetail(int at, bool instant)
        {
            var reward = SeasonTrack.RewardsOf(season)[at - 1];
            var look = Describe(reward);
            // Every fifth level is a milestone and gets the star wording and the detail-mile
            // class.
            detailLevel.text = at % 5 == 0 ? Loc.F("LEVEL {0} · ★ MILESTONE", at) : Loc.F("LEVEL {0}", at);
            detailLevel.EnableInClassList("detail-mile", at % 5 == 0);
            detailWhat.text = look.What;
            // A long prize word scales down so the panel keeps its width
            detailWhat.EnableInClassList("detail-what-long", look.What.Length > 12);
            // The glow takes the prize colour dimmed to 70% in red, green and blue, with full
            // alpha.
            detailWhat.style.textShadow = new StyleTextShadow(new TextShadow
            {
                offset = Vector2.zero, blurRadius = 22f,
                color = look.Colour * new Color(0.7f, 0.7f, 0.7f, 1f),
            });
            detailKind.text = look.Kind;
            detailExtra.text = look.Extra;
            // Levels past reached show as locked.
            detail.EnableInClassList("detail-locked", at > reached);
            // A wearable prize's item id — A wears it once it is earned
            ChosenItem = Wearable(reward);
            // A car prize's id
            ChosenCar = null;
            // The car id is the text after the four-character "car:" prefix; if a reward lists
            // several car items, the last one wins.
            foreach (var item in reward.Items)
                if (item.StartsWith("car:", StringComparison.Ordinal)) ChosenCar = item[4..];
            // Both helpers read ChosenItem, so it is set before they run.
            ShowPrize(reward);
            ShowState(pop: false);
            // An instant pick, such as the one Open makes, skips the rise-in.
            if (instant) return;
            // A zero duration lets detail-enter apply at once. Sixteen ms later the inline
            // duration is cleared back to the stylesheet's and the class is removed, so the panel
            // animates from the entering pose back to rest.
            detail.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new(0f) });
            detail.AddToClassList("detail-enter");
            detail.schedule.Execute(() =>
            {
                detail.style.transitionDuration = new StyleList<TimeValue>(StyleKeyword.Null);
                detail.RemoveFromClassList("detail-enter");
            }).ExecuteLater(16);
        }

        /// <summary>The lightbox's picture window for a prize with no item: the big figure is the title or the cash, the
        /// small line says which.</summary>
        void ShowPrize(SeasonReward reward)
        {
            // The last title item and the last non-title item win here, whereas Describe keeps the
            // first non-title item.
            string title = null, paint = null;
            foreach (var item in reward.Items)
                if (item.StartsWith("title:", StringComparison.Ordinal)) title = Loc.T(item[6..]);
                else paint = item;
            // plain means the reward has nothing but credits and titles; when an item is present,
            // the item's capture takes the window and the labels are left alone.
            bool plain = paint == null;
            prize.EnableInClassList("prize-on", plain);
            prize.EnableInClassList("prize-title", plain && title != null && reward.Credits == 0);
            if (!plain) return;
            // A title with zero credits shows the title over "TITLE"; otherwise the credits show
            // over "CREDITS", for example 1,500 for 1500 credits even when a title comes with
            // them.
            prizeBig.text = title != null && reward.Credits == 0 ? title : Number(reward.Credits);
            prizeSmall.text = title != null && reward.Credits == 0 ? Loc.T("TITLE") : Loc.T("CREDITS");
        }

        /// <summary>
        /// Writes the status line under the detail from chosen, reached, seen and the Wearing
        /// query; with pop set it plays a short bump.
        /// </summary>
        void ShowState(bool pop)
        {
            bool earned = chosen <= reached;
            bool wearing = earned && ChosenItem != null && (Wearing?.Invoke(ChosenItem) ?? false);
            bool isNew = earned && chosen > seen;
            string newTag = isNew ? Loc.T("NEW") + " · " : "";
            // The goal for level n is taken as n × 1200 XP. With chosen 4 and xp 2500 the line
            // reads 4800 − 2500 = 2,300 XP to go. Earned prizes read as worn, as wearable with the
            // key for the current device, or simply earned, and new ones take a NEW prefix.
            detailState.text = !earned ? Loc.F("{0} XP TO GO", Number(chosen * 1200L - xp))
                : wearing ? Loc.T("WEARING IT  ✓")
                : ChosenItem != null ? newTag + Loc.F("EARNED · {0} TO WEAR IT", PlayerDevice.Pad ? "A" : "ENTER")
                : newTag + Loc.T("EARNED");
            // state-earned and state-wearing are exclusive, and a locked level gets neither.
            detailState.EnableInClassList("state-earned", earned && !wearing);
            detailState.EnableInClassList("state-wearing", wearing);
            // The state-pop class stays on for 160 ms and is then removed by the scheduled call.
            if (!pop) return;
            detailState.AddToClassList("state-pop");
            detailState.schedule.Execute(() => detailState.RemoveFromClassList("state-pop")).ExecuteLater(160);
        }

        /// <summary>Weekly challenges under the level panel. Each of this week's challenges gets its own row with its
        /// progress and XP, followed by a count of those still open from earlier weeks.</summary>
        void ShowChallenges()
        {
            // The rows are cleared and rebuilt on each call, so repeated Opens do not pile up
            // duplicates.
            var rows = Root.Q<VisualElement>("challenges-rows");
            rows.Clear();
            var map = PlayerProgress.Challenges;
            var now = DateTime.UtcNow;
            var title = Root.Q<Label>("challenges-title");
            var next = Root.Q<Label>("challenges-next");
            // Before the first week of the rotation the rows stay empty and the counter and
            // earlier line are blanked.
            if (now < WeeklyChallenges.WeekZero)
            {
                // Before the rotation's start there is no week to show, only the date it begins.
                title.text = Loc.T("WEEKLY CHALLENGES");
                next.text = Loc.F("START {0}",
                    Loc.Upper(WeeklyChallenges.WeekZero.ToString(Loc.T(""), Loc.Culture)));
                Root.Q<Label>("challenges-earlier").text = "";
                return;
            }
            title.text = Loc.T("THIS WEEK");
            // Only this week's standings get rows; the rest are only counted below.
            foreach (var standing in map)
                if (standing.ThisWeek)
                {
                    var row = Make("challenge", rows, font: "f-bi");
                    // A challenge counts as done once progress reaches its goal, and its count
                    // reads DONE.
                    row.EnableInClassList("challenge-done", standing.Progress >= standing.Goal);
                    var text = Make("challenge-text", row, font: "f-bi");
                    var line = Make("challenge-line", text, font: "f-bi");
                    Make("challenge-words", line, Loc.Upper(Loc.T(standing.Text)), "f-bi");
                    Make("challenge-count", line, standing.Progress >= standing.Goal ? Loc.T("DONE")
                        : $"{standing.Progress} / {standing.Goal}", "f-bi");
                    var track = Make("challenge-track", text, font: "f-bi");
                    // Max(1, Goal) keeps a zero goal from dividing by zero, and the clamp caps
                    // overshoot: 3 of 2 fills 100% and 1 of 4 fills 25%.
                    Make("challenge-fill", track, font: "f-bi").style.width = Length.Percent(100f
                        * Mathf.Clamp01(standing.Progress / (float)Mathf.Max(1, standing.Goal)));
                    Make("challenge-xp", row, Loc.F("+{0} XP", standing.Xp), "f-bi");
                }
            // The time left until the next week starts, found from the current week's index plus
            // one.
            var ending = WeeklyChallenges.WeekStart(WeeklyChallenges.WeekOf(now) + 1) - now;
            var days = (int)Math.Ceiling(ending.TotalDays);
            // Days are rounded up, so 2.1 days shows 3 DAYS. At one day or less it switches to
            // hours rounded up with a floor of 1: 20.5 hours shows 21 H and 10 minutes shows 1 H.
            next.text = days <= 1
                ? Loc.F("NEW CHALLENGES IN {0} H", Math.Max(1, (int)Math.Ceiling(ending.TotalHours)))
                : Loc.F("NEW CHALLENGES IN {0, plural, one {# DAY} other {# DAYS}}", days);
            // The standings not in this week; a zero count blanks the line.
            int earlier = map.FindAll(c => !c.ThisWeek).Count;
            Root.Q<Label>("challenges-earlier").text = earlier == 0 ? ""
                : Loc.F("{0, plural, one {+# STILL OPEN FROM AN EARLIER WEEK} other {+# STILL OPEN FROM EARLIER WEEKS}}",
                    earlier);
        }

        /// <summary>The first wearable item this reward hands over, if there is one; cash-only and title-only prizes carry
        /// nothing wearable.</summary>
        static string Wearable(SeasonReward reward)
        {
            // Returns the first item, in the reward's list order, that VehicleStyling accepts as
            // wearable, or null if none does.
            foreach (string item in reward.Items)
                if (VehicleStyling.Wearable(item))
                    return item;
            return null;
        }

        /// <summary>
        /// Cached map from item id to its translated name and bar colour; it is built lazily by
        /// Items.
        /// </summary>
        static Dictionary<string, (string Word, Color32 Hex)> items;
        /// <summary>
        /// Starts at -1 so the first read always builds the table.
        /// </summary>
        static int itemsIn = -1;        // the language version the prize words were translated in
        /// <summary>
        /// Looks the word up under the "finish" context, for the one finish whose name is taken
        /// this way.
        /// </summary>
        static string StreetName(string key) => Loc.C("finish", key);

        static Dictionary<string, (string Word, Color32 Hex)> Items
        {
            get
            {
                // Rebuilt only when Loc.Version differs from the version the cache was built in,
                // so every word follows the current language.
                if (items != null && itemsIn == Loc.Version) return items;
                itemsIn = Loc.Version;
                return items = new Dictionary<string, (string Word, Color32 Hex)>
                {
                    // Keys are "kind:Name" item ids, and each value holds the translated word and
                    // the colour used for card pictures and swatches.
                    ["finish:Candy"] = (Loc.T("CANDY"), new Color32(227, 18, 58, 255)),
                    ["finish:Chrome"] = (Loc.T("CHROME"), new Color32(184, 192, 200, 255)),
                    ["finish:Pearl"] = (Loc.T("PEARL"), new Color32(240, 232, 255, 255)),
                    ["finish:Chameleon"] = (Loc.T("CHAMELEON"), new Color32(106, 31, 176, 255)),
                    ["finish:Carbon"] = (Loc.T("CARBON FIBRE"), new Color32(36, 36, 42, 255)),
                    ["finish:Brushed"] = (Loc.T("BRUSHED METAL"), new Color32(139, 147, 155, 255)),
                    ["finish:Neon"] = (Loc.T("NEON GRID"), new Color32(0, 120, 140, 255)),
                    ["finish:Pulse"] = (Loc.T("PULSE"), new Color32(255, 42, 133, 255)),
                    ["finish:Aurora"] = (Loc.T("AURORA"), new Color32(88, 36, 170, 255)),
                    ["finish:Circuit"] = (StreetName("CIRCUIT"), new Color32(0, 168, 120, 255)),
                    ["finish:Stream"] = (Loc.T("STREAM"), new Color32(57, 255, 20, 255)),
                    ["finish:Hive"] = (Loc.T("HIVE"), new Color32(255, 184, 0, 255)),
                    // The patterns
                    ["pattern:Checker"] = (Loc.T("CHECKER"), new Color32(255, 217, 31, 255)),
                    ["pattern:Hex"] = (Loc.T("HEX"), new Color32(140, 24, 76, 255)),
                    ["pattern:Flames"] = (Loc.T("FLAMES"), new Color32(255, 77, 0, 255)),
                    ["pattern:Tiger"] = (Loc.T("TIGER"), new Color32(255, 138, 0, 255)),
                    ["pattern:Camo"] = (Loc.T("CAMO"), new Color32(111, 122, 79, 255)),
                    // The four decals
                    ["decal:Star"] = (Loc.T("STAR"), new Color32(255, 184, 0, 255)),
                    ["decal:Bolt"] = (Loc.T("LIGHTNING BOLT"), new Color32(0, 200, 220, 255)),
                    ["decal:Target"] = (Loc.T("TARGET"), new Color32(255, 42, 133, 255)),
                    ["decal:FirstBang"] = (Loc.T("FIRST BANG EMBLEM"), new Color32(255, 227, 241, 255)),
                    // The three underglow colours
                    ["underglow:Ultraviolet"] = (Loc.T("ULTRAVIOLET"), new Color32(138, 43, 255, 255)),
                    ["underglow:Ice"] = (Loc.T("ICE"), new Color32(191, 246, 255, 255)),
                    ["underglow:Sunset"] = (Loc.T("SUNSET"), new Color32(255, 90, 31, 255)),
                    // The two drop explosions and the finale explosion
                    ["drop:NeonShockwave"] = (Loc.T("NEON SHOCKWAVE"), new Color32(0, 200, 220, 255)),
                    ["drop:FirstBang"] = (Loc.T("FIRST BANG"), new Color32(255, 42, 133, 255)),
                    ["finale:CheckeredBurst"] = (Loc.T("CHECKERED BURST"), new Color32(232, 232, 236, 255)),
                };
            }
        }

        /// <summary>The reward cards' colour bar, per item — exposed so other screens share one table.</summary>
        public static Color32? SwatchOf(string item) => Items.TryGetValue(item, out var f) ? f.Hex : null;

        /// <summary>
        /// Finishes that Describe labels as animated.
        /// </summary>
        static readonly HashSet<string> Animated = new() { "finish:Neon", "finish:Pulse", "finish:Aurora", "finish:Circuit", "finish:Stream", "finish:Hive" };

        /// <summary>One reward's picture and captions — the level card's window, the detail lightbox and the flash all use it.</summary>
        public readonly struct Look
        {
            /// <summary>
            /// What is the headline, Kind the category line, Extra the add-ons and Mark a figure
            /// drawn over the picture; Colour tints the picture and MarkColour inks the mark.
            /// </summary>
            public readonly string What, Kind, Extra, Mark;
            public readonly Color Colour, MarkColour;
            public Look(string what, string kind, string extra, Color colour, string mark, Color markColour)
            { What = what; Kind = kind; Extra = extra; Colour = colour; Mark = mark; MarkColour = markColour; }
        }

        /// <summary>Title and name for one reward, for the card window, the detail lightbox and the season-up flash alike.</summary>
        public static Look Describe(SeasonReward reward)
        {
            // The first non-title item is the prize being described, and the last title found is
            // kept as the title.
            string paint = null, title = null;
            foreach (string item in reward.Items)
                if (item.StartsWith("title:", StringComparison.Ordinal)) title = Loc.T(item[6..]);
                else paint ??= item;
            // A title with no other prize names the title; a title beside cash is an add-on, composed in Extra
            if (paint == null && title != null && reward.Credits == 0)
                return new(title, Loc.T("TITLE"), "", new Color32(40, 8, 30, 255), "", White);
            // Credit-only reward. For 1500 credits with a title, What reads "1,500 CREDITS", Extra
            // "+ TITLE …", and the mark is the gold figure 1,500.
            if (paint == null)
                return new(Loc.F("{0} CREDITS", Number(reward.Credits)), Loc.T("CREDITS"),
                    title != null ? Loc.F("+ TITLE {0}", title) : "", new Color32(26, 18, 0, 255), Number(reward.Credits), Gold);

            // The text before the colon is the kind, for example "finish" in "finish:Pearl", and
            // the text after it is the name.
            int colon = paint.IndexOf(':');
            string kind = paint[..colon];
            // An id not in the table falls back to its translated, upper-cased name and a default
            // dark colour. For car items the vehicle database name replaces the word when the car
            // is found.
            if (!Items.TryGetValue(paint, out var facts)) facts = (Loc.Upper(Loc.T(paint[(colon + 1)..])), new Color32(29, 20, 64, 255));
            // A car's window names the car.
            if (kind == "car" && VehicleDatabase.Load()?.Find(paint[(colon + 1)..]) is { } car)
                facts.Word = car.Name.ToUpperInvariant();

            // Known kinds get translated category words, finishes tell animated ones apart, and
            // any other kind shows in plain upper case.
            string kindWord = kind switch
            {
                "car" => Loc.T("CAR · YOURS TO DRIVE"),
                "underglow" => Loc.T("UNDERGLOW · NEW"),
                "finish" => Animated.Contains(paint) ? Loc.T("FINISH · ANIMATED") : Loc.T("FINISH"),
                "pattern" => Loc.T("PATTERN"),
                "decal" => Loc.T("DECAL"),
                "drop" => Loc.T("DROP EXPLOSION"),
                "finale" => Loc.T("FINALE EXPLOSION"),
                _ => kind.ToUpperInvariant(),
            };
            // MarkColour picks readable ink over the item's colour.
            string extra = title != null ? Loc.F("+ TITLE {0}", title) : "";
            // Title and credits join with two spaces, for example "+ TITLE X  + 200 CREDITS".
            if (reward.Credits > 0)
                extra += (extra.Length > 0 ? "  " : "") + Loc.F("+ {0} CREDITS", Number(reward.Credits));
            // An integer mean of red, green and blue above 150 counts as bright. Chrome (184, 192,
            // 200) averages 192 and takes dark ink, while Carbon (36, 36, 42) averages 38 and
            // takes white.
            bool brightSwatch = (facts.Hex.r + facts.Hex.g + facts.Hex.b) / 3 > 150;
            return new(facts.Word, kindWord, extra, facts.Hex, "", brightSwatch ? Ink : White);
        }

        // ---- the garage ----------------------------------------------------------------------------------------------
        //
        // Up the left edge: which car, then which paint on it. StepCar/StepPaint move them, and the result comes back
        // through ShowCar.

        /// <summary>The car the garage is showing, and the paint in it, for the booth to set the room.</summary>
        public void ShowCar(string car, string paint, Color colour, bool paints)
        {
            // A null or empty car hides the whole garage panel, and paints false hides only the
            // paint row.
            garage.EnableInClassList("garage-hidden", string.IsNullOrEmpty(car));
            paintBox.EnableInClassList("paint-hidden", !paints);
            // The car label is rewritten only when the car changes, and the assignment inside the
            // condition keeps shownCar in step with the label.
            if (car != shownCar) carWords.text = (shownCar = car)?.ToUpperInvariant();
            // The paint name is re-translated when the paint or the language changes, and
            // shownPaint is updated in the same expression.
            if (paint != shownPaint || shownPaintIn != Loc.Version)
                paintWords.text = Loc.Upper(Loc.T(shownPaint = paint));
            // Recorded on every call, so the next call compares against the current language.
            shownPaintIn = Loc.Version;
            // The default colour clears the inline background, so the swatch falls back to its
            // stylesheet colour.
            swatch.style.backgroundColor = colour == default
                ? new StyleColor(StyleKeyword.Null) : new StyleColor(colour);    // the paint's family colour
        }

        void InitializeGarage()
        {
            // Runs after InitializeDetail, because the click hook at the end of this method uses
            // detailState.
            garage = Root.Q("season-garage");
            paintBox = Root.Q("garage-paint-box");
            swatch = Root.Q("garage-swatch");
            carWords = Root.Q<Label>("garage-car");
            paintWords = Root.Q<Label>("garage-paint");
            carKey = Root.Q<Label>("garage-car-key");
            paintKey = Root.Q<Label>("garage-paint-key");
            // The garage heading icon comes from the shared icon lookup.
            Root.Q("garage-icon").style.backgroundImage = new StyleBackground(Icon("car"));
            // The delegate is read through a lambda at click time, so StepCar or StepPaint
            // assigned after Initialize is still the one called.
            Step("garage-car-back", () => StepCar, -1);
            Step("garage-car-on", () => StepCar, 1);
            Step("garage-paint-back", () => StepPaint, -1);
            Step("garage-paint-on", () => StepPaint, 1);
            // Clicking the state line wears the chosen prize once it is earned.
            detailState.RegisterCallback<ClickEvent>(_ =>
            {
                // Clicks on a locked or non-wearable level do nothing here, whereas TryWear would
                // play the refusal.
                if (ChosenEarned && ChosenItem != null) TryWear();
            });
        }

        /// <summary>
        /// Wires a button's click to call the supplied delegate, if set, with the given step.
        /// </summary>
        void Step(string name, Func<Action<int>> to, int step) =>
            Unfocusable(Root.Q<Button>(name)).clicked += () => to()?.Invoke(step);

        /// <summary>
        /// Up means the previous car and down the next; the paint only steps forward. It returns
        /// true when it used the input, so Navigate skips level stepping for that frame.
        /// </summary>
        bool NavigateGarage(Keyboard keys, Gamepad pad)
        {
            int car = Pressed(keys?.wKey) || Pressed(keys?.upArrowKey) || Pressed(pad?.dpad.up) ? -1
                : Pressed(keys?.sKey) || Pressed(keys?.downArrowKey) || Pressed(pad?.dpad.down) ? 1 : 0;
            if (car != 0) { StepCar?.Invoke(car); return true; }
            if (Pressed(keys?.cKey) || Pressed(pad?.buttonNorth)) { StepPaint?.Invoke(1); return true; }
            return false;
        }

        /// <summary>
        /// Rebuilds the bottom key hints for the current device and records it in keysForPad.
        /// </summary>
        void ShowSeasonKeys()
        {
            keysForPad = PlayerDevice.Pad;
            var box = Root.Q("season-keys");
            // The hint string is handed to ShowKeys, and the loop below works on the children it
            // leaves in the box.
            ShowKeys(box, keysForPad
                ? "‹ › " + Loc.T("CHOOSE") + " · LB/RB " + Loc.T("JUMP 5") + " · RS " + Loc.T("TURN") + " · A " + Loc.T("WEAR") + " · B " + Loc.T("BACK")
                : "‹ › " + Loc.T("CHOOSE") + " · Q/E " + Loc.T("JUMP 5") + " · DRAG " + Loc.T("TURN") + " · ENTER " + Loc.T("WEAR") + " · ESC " + Loc.T("BACK"));
            // The children are taken two at a time; the first of each pair is read as the key's
            // text and the second as its words.
            using var label = box.Children().GetEnumerator();
            VisualElement twin = null;
            while (label.MoveNext())
            {
                if (twin == null) { twin = label.Current; continue; }
                var chip = label.Current;
                // Back keys close the track and wear keys try to wear; any other pair stays inert.
                Action act = ((twin as Label)?.text) switch
                {
                    "B" or "ESC" => () => Closed?.Invoke(),
                    "A" or "ENTER" => TryWear,
                    _ => null,
                };
                // Both halves of a pair become clickable, since Make-style elements ignore picking
                // by default.
                if (act != null)
                    foreach (var el in new[] { twin, chip }) { el.pickingMode = PickingMode.Position; el.AddToClassList("key-click"); el.RegisterCallback<ClickEvent>(_ => act()); }
                twin = null;
            }
            // The garage's own key labels follow the same device choice as the hints.
            carKey.text = keysForPad ? "D-PAD" : "W/S";
            paintKey.text = keysForPad ? "Y" : "C";
        }

        /// <summary>
        /// Finds the strip elements, sets the lane's scale, adds the frame's neon tube and hooks
        /// the mouse wheel.
        /// </summary>
        void InitializeStrip()
        {
            strip = Root.Q("season-strip");
            lane = Root.Q("season-lane");
            rail = Root.Q("season-rail");
            railFill = Root.Q("season-rail-fill");
            railYou = Root.Q("season-rail-you");
            frame = Root.Q("season-frame");
            // Scaling from the bottom-left corner keeps the lane's left edge in place, which is
            // what the LaneScale factors in Choose assume.
            lane.style.transformOrigin = new TransformOrigin(Length.Percent(0f), Length.Percent(100f));
            lane.style.scale = new Scale(new Vector3(LaneScale, LaneScale, 1f));
            // The wheel steps the chosen card.
            frameTube = new NeonCanvas(NeonCanvas.Form.Card, 10, 2.8f, 34, 41, 0.5f) { Tint = Cyan, Body = false, Rest = 0.9f, Focus = 1f };
            // The tube is a child of the frame, so it moves with the frame's translate.
            frame.Add(frameTube);
            // A positive wheel delta picks the next level and any other delta the previous one,
            // and the event is stopped from reaching anything else.
            strip.RegisterCallback<WheelEvent>(e =>
            {
                Choose(chosen + (e.delta.y > 0 ? 1 : -1));
                e.StopPropagation();
            });
        }

        /// <summary>
        /// Does nothing until BuildStrip has made frameFlicker.
        /// </summary>
        void TickStrip(float now, float step)
        {
            if (frameFlicker == null) return;
            bool refusing = now < deniedUntil;   // a refused pick buzzes the frame
            // The flash is 1 when now equals flashAt and decays with a 0.12 s time constant, to
            // about 0.37 after 0.12 s and under 0.01 after 0.6 s.
            frameTube.Flash = Mathf.Exp(-(now - flashAt) / 0.12f);
            // While refusing, the flicker adds unrest and its level is asked for with the last
            // argument false; otherwise the tube is steady.
            frameTube.Unrest = refusing ? frameFlicker.Unrest(now) : 0f;
            frameTube.SetLevel(0, frameFlicker.Level(0, now, !refusing));
            frameTube.Render(now);
        }

        // ---- the strip and the frame --------------------------------------------------------------------------------

        void BuildStrip()
        {
            // Clears the previous build so the cards and pictures lists stay index-aligned with
            // the levels.
            foreach (var old in cards) old.RemoveFromHierarchy();
            cards.Clear();
            pictures.Clear();
            var rewards = SeasonTrack.RewardsOf(season);
            // The lane takes the season's size: its width is its cards, its rail reaches from the first to the last
            float laneWidth = LaneEnds * 2f + CardStep * rewards.Length - (CardStep - CardWidth);
            // Lane width is both end margins plus one step per card, less the last step's gap. For
            // 25 cards that is 176 + 4250 − 14 = 4412.
            lane.style.width = laneWidth;
            rail.style.left = LaneEnds;
            rail.style.width = CardStep * rewards.Length - (CardStep - CardWidth);
            // The marker sits partway across the next card. With reached 3 and Through 0.5 it is
            // at 170 × 3 + 156 × 0.5 = 588; a finished track puts it at the far end of the last
            // card.
            float yourX = (reached >= rewards.Length ? CardStep * (rewards.Length - 1) + CardWidth : CardStep * reached + CardWidth * Through);
            railFill.style.width = yourX;
            railYou.style.left = yourX;
            for (int i = 0; i < rewards.Length; i++)
            {
                int at = i + 1;
                var look = Describe(rewards[i]);
                var card = Make("season-card", lane, font: "f-bi");
                card.style.left = LaneEnds + CardStep * i;
                card.pickingMode = PickingMode.Position;
                // Each card is exactly one of past, next or ahead, relative to reached.
                card.AddToClassList(at <= reached ? "card-past" : at == reached + 1 ? "card-next" : "card-ahead");
                card.EnableInClassList("card-mile", at % 5 == 0);
                // Earned and not yet seen: the card runs its one-shot unlock.
                bool isNew = at > seen && at <= reached;
                // The isNew rule matches ShowState's NEW tag.
                card.EnableInClassList("card-new", isNew);
                Make("card-tag", card, Loc.F("LV {0}", at), "f-b");
                if (at % 5 == 0) Make("card-star", card, "★", "f-b");
                // The picture: an item prize's capture arrives through SetThumb; cash and title prizes are drawn here.
                var picture = Make("card-pic", card, font: "f-bi");
                picture.style.backgroundColor = look.Colour * new Color(0.38f, 0.38f, 0.38f, 1f);
                // Only cash and title prizes are drawn here, and item prizes wait for SetThumb.
                if (PictureItem(at) == null) DrawPrize(picture, card, rewards[i], look);
                Make("card-check", card, "✓", "f-b");
                Make("card-new-tag", card, Loc.T("NEW"), "f-b");
                Make("card-lock", card, font: "f-bi").style.backgroundImage = new StyleBackground(Icon("lock"));
                Make("card-kind", card, look.Kind, "f-b");
                Make("card-name", card, look.What, "f-bi");
                var bar = Make("card-bar", card, font: "f-bi");
                // Every card's bar gets the same fill, the player's fraction through the current
                // level.
                Make("card-bar-fill", bar, font: "f-bi").style.width = Length.Percent(100f * Through);
                card.RegisterCallback<ClickEvent>(_ => Choose(at));
                card.AddToClassList("card-enter");
                // Cards arrive in a stagger of 28 ms each after 90 ms, capped at the nineteenth
                // card: card 0 at 90 ms, card 5 at 230 ms, and all from index 18 on at 594 ms.
                int delay = 90 + 28 * Mathf.Min(i, 18);
                card.schedule.Execute(() => card.RemoveFromClassList("card-enter")).ExecuteLater(delay);
                // A new card runs its unlock 260 ms after arriving and drops the class 260 ms
                // later.
                if (isNew) card.schedule.Execute(() => card.AddToClassList("card-unlock")).ExecuteLater(delay + 260);
                if (isNew) card.schedule.Execute(() => card.RemoveFromClassList("card-unlock")).ExecuteLater(delay + 520);
                cards.Add(card);
                pictures.Add(picture);
            }
            // A fresh flicker for each build, seeded from the shared generator and lit from now.
            frameFlicker = new NeonFlicker(1, random.Next());
            frameFlicker.Ignite(Time.unscaledTime, 0.35f);
        }

        /// <summary>
        /// Draws the window for a prize with no item: the title for a title-only reward, and
        /// otherwise the credit figure.
        /// </summary>
        static void DrawPrize(VisualElement picture, VisualElement card, SeasonReward reward, Look look)
        {
            string title = null;
            foreach (var item in reward.Items) if (item.StartsWith("title:", StringComparison.Ordinal)) title = Loc.T(item[6..]);
            if (title != null && reward.Credits == 0)
            {
                card.AddToClassList("card-title");
                picture.style.backgroundColor = (Color)new Color32(40, 8, 30, 255);
                Make("card-pic-big", picture, title, "f-bi");
                Make("card-pic-small", picture, Loc.T("TITLE"), "f-b");
            }
            else
            {
                picture.style.backgroundColor = (Color)new Color32(36, 26, 4, 255);
                Make("card-pic-big", picture, Number(reward.Credits), "f-bi");
                Make("card-pic-small", picture, Loc.T("CREDITS"), "f-b");
            }
        }

        /// <summary>
        /// Remembered so SetShowroom can ignore a repeat of the same texture; Open clears it.
        /// </summary>
        RenderTexture shownStage;   // the showroom capture on the stage's back

        /// <summary>Shows a capture of level n's prize item on its card picture.</summary>
        public void SetThumb(int at, RenderTexture picture)
        {
            // Level numbers outside the built pictures and null textures are ignored.
            if (at < 1 || at > pictures.Count || picture == null) return;
            var picEl = pictures[at - 1];
            picEl.style.backgroundImage = Background.FromRenderTexture(picture);
            // The pic-ready class goes on one tick after the image is set, so its transition
            // starts from the unready look.
            picEl.schedule.Execute(() => picEl.AddToClassList("pic-ready")).ExecuteLater(16);
        }

        /// <summary>The item level n's picture should capture — a car or a wearable item, or null for cash and title
        /// prizes.</summary>
        public string PictureItem(int at)
        {
            // Returns the first car or wearable item in the reward's order, the same test
            // BuildStrip uses to decide between a capture and a drawn prize.
            var rewards = SeasonTrack.RewardsOf(season);
            if (at < 1 || at > rewards.Length) return null;
            foreach (var item in rewards[at - 1].Items)
                if (item.StartsWith("car:", StringComparison.Ordinal) || VehicleStyling.Wearable(item)) return item;
            return null;
        }

        /// <summary>
        /// Zero until the first Open builds the strip.
        /// </summary>
        public int Levels => cards.Count;

        /// <summary>
        /// The single path for every pick. instant skips the sound and the slide and detail
        /// animations.
        /// </summary>
        void Choose(int at, bool instant = false)
        {
            if (cards.Count == 0) return;
            // Out-of-range picks stop at the ends: stepping five from level 23 lands on 25.
            at = Mathf.Clamp(at, 1, cards.Count);
            if (at != chosen && !instant) PrototypeHud.PlayUi(ProceduralSounds.UiMove, 0.40f);
            chosen = at;
            for (int i = 0; i < cards.Count; i++) cards[i].EnableInClassList("card-chosen", i + 1 == at);
            // slide the lane so the card sits under the tube
            float stageWidth = strip.resolvedStyle.width > 0 ? strip.resolvedStyle.width : 1920f;
            float laneWidth = (LaneEnds * 2f + CardStep * cards.Count - (CardStep - CardWidth)) * LaneScale;
            float cardCenter = (LaneEnds + CardStep * (at - 1) + CardWidth * 0.5f) * LaneScale;
            // The lane slides to centre the card but never past its ends. With a 1920 stage and 25
            // cards, level 13 centres at 2206 × 1.15 ≈ 2537, giving x ≈ −1577; level 1 clamps to
            // 0, and level 25 clamps to 1920 − 5074 ≈ −3154.
            float x = Mathf.Clamp(stageWidth * 0.5f - cardCenter, Mathf.Min(0f, stageWidth - laneWidth), 0f);
            lane.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new(instant ? 0f : 0.30f) });
            lane.style.translate = new Translate(x, 0f);
            frame.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new(instant ? 0f : 0.18f) });
            // The frame is placed 8 points left of the card's left edge, counted from the lane's
            // origin.
            frame.style.translate = new Translate(LaneEnds + CardStep * (at - 1) - 8f, 0f);
            // A milestone's frame reads amber — every 5th level
            ChosenTint = at % 5 == 0 ? Amber : Cyan;
            frameTube.Tint = ChosenTint;
            // The flash peaks 0.12 s after a normal pick, and 0.4 s after an instant one so it
            // lands once the overlay is up.
            flashAt = Time.unscaledTime + (instant ? 0.4f : 0.12f);
            // ShowDetail runs last, since it reads the updated chosen.
            ShowDetail(at, instant);
        }

        /// <summary>
        /// Shakes the chosen card for 90 ms and makes TickStrip buzz the frame.
        /// </summary>
        void Deny()
        {
            // a refused pick: the card kicks and the frame buzzes
            if (chosen < 1 || chosen > cards.Count) return;
            var card = cards[chosen - 1];
            card.AddToClassList("card-denied");
            card.schedule.Execute(() => card.RemoveFromClassList("card-denied")).ExecuteLater(90);
            // TickStrip treats the frame as refusing for 0.6 s from now.
            deniedUntil = Time.unscaledTime + 0.6f;
            frameFlicker?.Jolt(Time.unscaledTime);
        }

        void FlashFrame() => flashAt = Time.unscaledTime;

        // ---- lifecycle ---------------------------------------------------------------------------------------------

        public void Initialize(PrototypeHud hud)
        {
            // Loads the overlay's layout, and every query below depends on it.
            Load(hud, "SeasonOverlay", 97);
            Safe("season-root", "season-stage", "season-shade-left", "season-shade-top", "season-shade-bottom");
            stage = Root.Q("season-stage");
            detail = Root.Q("season-detail");
            kicker = Root.Q<Label>("season-kicker");
            sign = Root.Q<Label>("season-sign");
            signGlow = Root.Q<Label>("season-sign-glow");
            where = Root.Q<Label>("season-where");
            level = Root.Q<Label>("season-level");
            xpLine = Root.Q<Label>("season-xp");
            daysLeft = Root.Q<Label>("season-left");
            note = Root.Q<Label>("season-note");
            // The meter shows progress only, with no seconds.
            meter = new ProgressMeter { Seconds = false };
            Root.Q("season-meter-box").Add(meter);
            levelRing = new NeonCanvas(NeonCanvas.Form.Ring, 3f, 3f, 24, 2027, 0.78f) { Tint = Cyan, Body = false, Rest = 0.85f };
            // The ring is inserted as the second child of its box.
            Root.Q("season-level-ring").Insert(1, levelRing);
            // The helpers run in order, since InitializeGarage hooks detailState, which
            // InitializeDetail finds.
            Shades();
            InitializeStrip();
            InitializeDetail();
            InitializeGarage();
            // Capturing the pointer keeps the moves and the release coming to the stage even when
            // the pointer leaves it.
            stage.RegisterCallback<PointerDownEvent>(e => { dragging = true; dragFrom = e.position; stage.CapturePointer(e.pointerId); });
            // Each move reports only the change since the last event, and dragFrom then advances,
            // so listeners get increments rather than a running total.
            stage.RegisterCallback<PointerMoveEvent>(e => { if (dragging) { ShowroomDragged?.Invoke((Vector2)e.position - dragFrom); dragFrom = e.position; } });
            stage.RegisterCallback<PointerUpEvent>(e => { dragging = false; stage.ReleasePointer(e.pointerId); });
            // Tick runs every 16 ms for the overlay's lifetime and returns early while hidden.
            Root.schedule.Execute(Tick).Every(16);
        }

        /// <summary>A drag across the stage, in panel points — it turns the showroom car.</summary>
        public event Action<Vector2> ShowroomDragged;

        /// <summary>The chosen level's wearable item id, or null.</summary>
        public string ChosenItem { get; private set; }

        /// <summary>The car the chosen level hands over, if any.</summary>
        public string ChosenCar { get; private set; }

        /// <summary>The frame's tint for the chosen level.</summary>
        public Color ChosenTint { get; private set; } = Cyan;

        /// <summary>Whether the chosen level's prize is already the player's.</summary>
        public bool ChosenEarned => chosen <= reached;
        /// <summary>
        /// The season Open last read.
        /// </summary>
        public int Season => season;
        /// <summary>
        /// The overlay's size in physical pixels. Until the panel exists and has a laid-out width,
        /// the screen size stands in.
        /// </summary>
        public Vector2Int Pixels
        {
            get
            {
                if (Root?.panel == null || Root.worldBound.width <= 0)
                    return new Vector2Int(Screen.width, Screen.height);
                return Vector2Int.RoundToInt(Root.worldBound.size * Root.panel.scaledPixelsPerPoint);
            }
        }

        /// <summary>
        /// Builds the three shade gradients and sets them as backgrounds of the shade elements.
        /// </summary>
        void Shades()
        {
            // Screen-space shade ramps behind the text. They keep the track visible while darkening the text's side
            // instead of blurring it.
            Texture2D Ramp(int size, bool across, float from, float to, float power)
            {
                // A strip one pixel thick along the other axis, clamped so stretching does not
                // wrap.
                var tex = new Texture2D(across ? size : 1, across ? 1 : size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Season shade" };
                for (int i = 0; i < size; i++)
                {
                    // t runs from 0 at the first pixel to exactly 1 at the last, because the
                    // divisor is size − 1.
                    float t = i / (float)(size - 1);
                    // The power bends the ramp: the top ramp, with power 1.6, stays faint longer
                    // before reaching 0.9.
                    float a = Mathf.Lerp(from, to, Mathf.Pow(t, power));
                    var c = new Color(6 / 255f, 4 / 255f, 12 / 255f, a);
                    if (across) tex.SetPixel(i, 0, c); else tex.SetPixel(0, i, c);
                }
                tex.Apply();
                return tex;
            }

            // Dark at the left edge fading to clear, behind the text on that side.
            Root.Q("season-shade-left").style.backgroundImage = Ramp(256, true, 0.94f, 0f, 0.8f);  // left→right
            Root.Q("season-shade-top").style.backgroundImage = Ramp(128, false, 0f, 0.90f, 1.6f);  // top→bottom, strong at the lit sign
            Root.Q("season-shade-bottom").style.backgroundImage = Ramp(128, false, 0.97f, 0f, 0.7f); // bottom→top, source v=0
        }

        /// <summary>
        /// The per-frame animation of the sign, level ring and frame.
        /// </summary>
        void Tick()
        {
            if (!IsVisible) return;
            float now = Time.unscaledTime;
            // A long gap between ticks is capped at 0.1 s, so nothing jumps after a pause.
            float step = Mathf.Clamp(now - ticked, 0f, 0.1f);
            ticked = now;
            // Before the first Open there is no flicker, and the sign shows fully lit.
            float signLevel = signFlicker != null ? signFlicker.Level(0, now, false) : 1f;   // opens lit
            // The sign keeps at least 12% opacity while its glow follows the flicker all the way
            // to zero.
            sign.style.opacity = Mathf.Lerp(0.12f, 1f, signLevel);
            signGlow.style.opacity = signLevel;
            levelRing.SetLevel(0, ringFlicker != null ? ringFlicker.Level(0, now, true) : 1f);
            levelRing.Render(now);
            TickStrip(now, step);
        }

        /// <summary>The season's sign name — "FIRST BANG" for season 0, else its number.</summary>
        public static string SeasonName(int season) => season == 0 ? Loc.T("FIRST BANG") : Loc.F("SEASON {0}", season);

        /// <summary>Opens the track on the saved season progress.</summary>
        public void Open()
        {
            // The season comes from the current UTC date, and the XP and reached level from saved
            // progress.
            season = Ranked.SeasonFor(DateTime.UtcNow);
            xp = PlayerProgress.SeasonXp;
            reached = SeasonTrack.LevelFor(xp);
            // Seen levels come back off the saved preferences.
            seen = Mathf.Clamp(Preferences.Number("Cyviro.SeasonSeenLevel", 0), 0, reached);
            // The header, season name, level and XP lines are all filled from the values just
            // read.
            kicker.text = Loc.F("SEASON {0} · FREE FOR EVERYONE", season);
            sign.text = SeasonName(season);
            signGlow.text = sign.text;
            where.text = (season == 0 ? "TIMES SQUARE, NEW YORK · " : "") + Loc.F("{0} LEVELS", 25);
            level.text = reached.ToString(CultureInfo.InvariantCulture);
            // The full track's XP, 25 levels at 1200 each.
            long cap = 30000L;
            // With reached 4 and xp 5000 the line reads "5,000 / 30,000 XP · 1,000 TO LEVEL 5",
            // since 5 × 1200 − 5000 = 1000.
            xpLine.text = reached >= 25
                ? Loc.F("{0} XP · THE TRACK IS YOURS", Number(cap))
                : Loc.F("{0} / {1} XP · {2} TO LEVEL {3}", Number(xp), Number(cap), Number((reached + 1L) * 1200L - xp), reached + 1);
            // Days are rounded up and never shown below zero.
            int daysLeft = Math.Max(0, (int)Math.Ceiling((Ranked.SeasonEnd(season) - DateTime.UtcNow).TotalDays));
            this.daysLeft.text = Loc.F("{0, plural, one {# DAY LEFT} other {# DAYS LEFT}}", daysLeft);
            // The Off and Offline states both switch the note to its offline wording.
            bool offline = PlayerProgress.Now is PlayerProgress.State.Off or PlayerProgress.State.Offline;
            note.text = offline ? Loc.T("OFFLINE · YOUR LAST SEASON PROGRESS")
                : Loc.T("XP FROM ONLINE MATCHES AND WEEKLY CHALLENGES");
            note.EnableInClassList("note-offline", offline);
            // Through is read once for the meter and the ring.
            float progress = Through;
            meter.Begin(reached >= 25 ? Loc.T("COMPLETE") : Loc.F("LEVEL {0} → {1}", reached, reached + 1));
            meter.Report(progress, null, progress);
            // A 2% floor keeps the ring from going fully dark at the start of a level.
            levelRing.Lit = Mathf.Max(0.02f, progress);
            float now = Time.unscaledTime;
            openedAt = now;
            // New flickers for each open re-ignite the sign and the ring every time the track is
            // shown.
            signFlicker = new NeonFlicker(1, random.Next());
            signFlicker.Ignite(now, 0.12f);
            ringFlicker = new NeonFlicker(1, random.Next());
            ringFlicker.Ignite(now, 0.3f);
            // Clearing shownStage makes the next SetShowroom apply even if it passes the same
            // texture as before.
            stage.RemoveFromClassList("stage-lit");
            shownStage = null;
            // the head rises in
            var head = Root.Q("season-head");
            // The head-enter class is removed after 40 ms, so the header animates in.
            head.AddToClassList("head-enter");
            head.schedule.Execute(() => head.RemoveFromClassList("head-enter")).ExecuteLater(40);
            ShowChallenges();
            // BuildStrip must come before the Choose below, since Choose does nothing without
            // cards.
            BuildStrip();
            ShowSeasonKeys();
            SetVisible(true);
            // The pick opens on the first unseen earned level, otherwise on the next level to
            // earn, capped at 25. With seen 3 and reached 6 it picks 4; with seen and reached both
            // 6 it picks 7.
            Choose(seen < reached ? seen + 1 : Math.Min(reached + 1, 25), instant: true);
            // Called after the strip and detail used seen, so this visit still shows the new
            // cards.
            PlayerProgress.SeasonSeen();   // marks the reached levels as seen
        }

        /// <summary>
        /// Only hides the overlay; the built state stays until the next Open.
        /// </summary>
        public void Close() => SetVisible(false);

        /// <summary>Deterministic entry point for screenshot QA.</summary>
        public void ChooseLevel(int level) => Choose(level);

        /// <summary>
        /// The fraction through the current level. With xp 5000 and reached 4 it is (5000 − 4800) /
        /// 1200 ≈ 0.17; a finished track reads 1.
        /// </summary>
        float Through => reached >= 25 ? 1f : (xp - reached * 1200L) / 1200f;

        /// <summary>The arrows step a level and Q/E or LB/RB step five. A wears the chosen prize, W/S or the d-pad
        /// steps the car, C or Y steps the paint, and B or Esc falls back.</summary>
        public void Navigate()
        {
            // Either device may be missing, and Pressed treats a missing control as not pressed.
            var keys = Keyboard.current;
            var pad = Gamepad.current;
            // Closing comes first, and the frame's other input is ignored.
            if (Pressed(keys?.escapeKey) || Pressed(keys?.backspaceKey) || Pressed(pad?.buttonEast) || Pressed(pad?.startButton))
            {
                Closed?.Invoke();
                return;
            }
            // Enter, Space or the south button tries to wear and ends the frame's handling.
            if (Pressed(keys?.enterKey) || Pressed(keys?.spaceKey) || Pressed(pad?.buttonSouth)) { TryWear(); return; }
            // Garage input takes precedence over level stepping.
            if (NavigateGarage(keys, pad)) return;
            int step = 0;
            // The later checks override the earlier ones, so a shoulder press in the same frame as
            // an arrow steps five.
            if (Pressed(keys?.leftArrowKey) || Pressed(keys?.aKey) || Pressed(pad?.dpad.left)) step = -1;
            if (Pressed(keys?.rightArrowKey) || Pressed(keys?.dKey) || Pressed(pad?.dpad.right)) step = 1;
            if (Pressed(keys?.qKey) || Pressed(pad?.leftShoulder)) step = -5;
            if (Pressed(keys?.eKey) || Pressed(pad?.rightShoulder)) step = 5;
            float sx = pad?.leftStick.ReadValue().x ?? 0f;
            // The stick has a dead band. Past 0.6 it points a way and under 0.3 it is centred; in
            // between it keeps the last reading. Pushing to 0.7 steps once, easing to 0.5 does not
            // repeat, and dropping to 0.2 then pushing to 0.7 steps again.
            int want = Mathf.Abs(sx) > 0.6f ? Math.Sign(sx) : Mathf.Abs(sx) < 0.3f ? 0 : stickWas;
            // A step happens only when the direction changes to a non-zero one.
            if (want != 0 && want != stickWas) step = want;
            stickWas = want;
            if (step != 0) Choose(chosen + step);
        }

        /// <summary>Wears the chosen prize once it is earned. Otherwise the pick is refused: the card kicks and the frame
        /// buzzes.</summary>
        void TryWear()
        {
            // Wears only when the level is earned and carries a wearable item. Anything else,
            // including earned cash or title levels, is refused with the kick and the back sound.
            if (ChosenItem != null && ChosenEarned)
            {
                Wear?.Invoke(ChosenItem);
                ShowState(pop: true);
                FlashFrame();
            }
            else
            {
                Deny();
                PrototypeHud.PlayUi(ProceduralSounds.UiBack, 0.45f);
            }
        }

        /// <summary>
        /// Null-safe, so absent keyboards or pads simply read as not pressed.
        /// </summary>
        static bool Pressed(UnityEngine.InputSystem.Controls.ButtonControl button) => button != null && button.wasPressedThisFrame;

        /// <summary>
        /// Whole number with the current language's digit grouping, for example 30,000.
        /// </summary>
        static string Number(long value) => value.ToString("N0", Loc.Culture);

        /// <summary>Shows the showroom capture, if one has been published, across the stage's back.</summary>
        public void SetShowroom(RenderTexture shot)
        {
            // A repeat of the same texture does nothing.
            if (shot == shownStage) return;
            shownStage = shot;
            // A null shot clears the background and turns stage-lit off. Within 0.3 s of opening,
            // the light waits 260 ms.
            stage.style.backgroundImage = shot != null ? Background.FromRenderTexture(shot) : new StyleBackground(StyleKeyword.Null);
            // Right after opening, the stage lights up a little later.
            stage.schedule.Execute(() => stage.EnableInClassList("stage-lit", shot != null)).ExecuteLater(Time.unscaledTime - openedAt < 0.3f ? 260 : 0);
        }

        /// <summary>
        /// Makes a Label when text is given, and a plain element otherwise. Picking is off so
        /// clicks pass through to the card, and the font class is added only to labels.
        /// </summary>
        static VisualElement Make(string className, VisualElement parent, string text = null, string font = "f-bi")
        {
            VisualElement element = text == null ? new VisualElement() : new Label(text);
            element.pickingMode = PickingMode.Ignore;
            element.AddToClassList(className);
            if (text != null) element.AddToClassList(font);
            parent.Add(element);
            return element;
        }
    }
}
