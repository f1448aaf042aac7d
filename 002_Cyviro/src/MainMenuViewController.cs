/*
 * Builds and runs the main menu screen on a UI Toolkit document. It loads the layout and style
 * sheets, finds the named front cards and mode-pick cards, and inserts a drawn plate behind each
 * one. A Tick scheduled every 16 ms eases each plate's lit level toward whether its card is
 * active, focused or opened, then colours it from the hud's accent or the mode colours, with a
 * short flash after a press. Clicks and pointer-enter events go to the hud, which calls back into
 * SetSubmenu, SetModePick, Press, PressPick, Refresh and SetVisible; these mostly toggle USS
 * classes and transition timings. Initialize must run first, because every other method reads the
 * root and the elements it binds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// The top-level menu screen as a UI document. One accent light runs
    /// through it, cyan by default.
    /// </summary>
    public sealed class MainMenuViewController : MonoBehaviour
    {
        // 0 quick drive, 1 custom drive, then garage, season, settings.
        Button[] cards;
        /// <summary>
        /// Index into cards of the highlighted front card. Starting at -1 makes the first Refresh
        /// always apply the active class.
        /// </summary>
        int activeCard = -1;
        /// <summary>
        /// Each scrolling label paired with the index of its card. Tick lets a label scroll only
        /// while its card is active and the picker is closed.
        /// </summary>
        readonly List<(int card, TextScroll scroll)> scrolls = new List<(int, TextScroll)>();

        // One plate drawn behind each front card.
        MainMenuViewController.Plate[] plates;
        /// <summary>
        /// Four accent colours, indexed directly by PickColours.
        /// </summary>
        public static readonly Color[] ModeColours =
        {
            new Color(0.30f, 0.93f, 1.00f),
            new Color(1.00f, 0.27f, 0.66f),
            new Color(1.00f, 0.64f, 0.16f),
            new Color(0.44f, 1.00f, 0.30f),
        };

        // The sign colours by position: zombie, sprint, flag.
        public static readonly Color[] PickColours =
        {
            ModeColours[3],
            ModeColours[1],
            ModeColours[0],
        };

        /// <summary>
        /// Glass is the dark translucent fill of an unlit plate and the feedback tag. Line is the
        /// faint edge of unlit front cards other than the drive card.
        /// </summary>
        static readonly Color Glass = new Color(0.03f, 0.025f, 0.07f, 0.76f);
        static readonly Color Line = new Color(1f, 1f, 1f, 0.20f);

        // The slant of each kind of plate: the mode cards, their play buttons
        // and the small tags.
        const float PickLean = 44f;
        const float PlayLean = 14f;
        const float TagLean = 8f;
        const float BlockSlope = 0.163f;   // Slope of the sloped card edges.
        /// <summary>
        /// Gap between the slanted cards, in layout units. LayOutBlock also treats it as the
        /// smallest card height it will lay out.
        /// </summary>
        const float BlockGap = 8f;
        /// <summary>
        /// Tick also scales the drive card's picture flash by this value.
        /// </summary>
        const float ComeBack = 0.2f;       // Delay before the branding returns.
        /// <summary>
        /// Picks, PickArt, PickSubject and PickColours are parallel arrays indexed by mode card.
        /// PickArt names textures under UI/Art, and PickSubject is the per-card value passed to
        /// MenuPlate.Picture.
        /// </summary>
        static readonly string[] Picks = { "pick-zombie", "pick-sprint", "pick-flag" };
        static readonly string[] PickArt = { "results_zombie", "results_race", "results_flag" };
        static readonly float[] PickSubject = { 0.7f, 0.76f, 0.77f };
        VisualElement pickBox;
        VisualElement[] picks;
        Plate[] pickPlates;
        Plate[] playPlates;
        Label[] pickSigns;
        VisualElement pickRow;
        /// <summary>
        /// -1 means no card. SetModePick sets both of these to -2 whenever the picker opens or
        /// closes. Its next call then always reapplies the classes, and an opened card that arrives
        /// with the opening is not flashed as a press.
        /// </summary>
        int pickFocus = -1;
        int pickOpened = -1;
        bool pickShown;

        MenuPlate feedbackPlate;
        Label pilotTitle;
        Label pilotSub;
        Label flagMeta;
        Label driveMeta;
        Label carValue;
        Label settingsValue;
        Label seasonValue;
        Label keyMove;
        Label keyMoveLabel;
        Label keyGo;
        Label keyGoLabel;
        Label keyHide;
        Label keyHideLabel;
        /// <summary>
        /// True while the settings card shows UPDATE instead of the settings line.
        /// </summary>
        bool updateWaiting;
        /// <summary>
        /// Time of the last Tick, used to work out the easing step. SetVisible resets it, so the
        /// first step after showing is near zero.
        /// </summary>
        float ticked;
        /// <summary>
        /// When the menu last became visible. SetSubmenu skips transitions within 0.05 s of this
        /// time.
        /// </summary>
        float shownAt = -10f;
        /// <summary>
        /// Last time the accent was read from the hud. The value -10 forces a read on the next
        /// Tick.
        /// </summary>
        float accentAt = -10f;
        Color accent = new Color(0f, 0.94f, 1f);

        /// <summary>
        /// The order matters. The document must exist before elements are bound, and binding fills
        /// the cards and picks arrays that RegisterEvents walks. Refresh(0) then highlights the
        /// first card.
        /// </summary>
        public void Initialize(PrototypeHud parentHud)
        {
            hud = parentHud;
            EnsureUIDocument();
            BindElements();
            RegisterEvents();
            Refresh(0);
            RefreshMenuData();
        }

        /// <summary>
        /// Reuses an existing UIDocument or adds one. It applies the tree and panel settings only
        /// if Resources has them, and gives the document sorting order 90.
        /// </summary>
        void EnsureUIDocument()
        {
            uiDocument = GetComponent<UIDocument>();
            if (uiDocument == null) uiDocument = gameObject.AddComponent<UIDocument>();
            VisualTreeAsset tree = Resources.Load<VisualTreeAsset>("UI/MainMenuOverlay");
            if (tree != null) uiDocument.visualTreeAsset = tree;
            PanelSettings panel = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            if (panel != null) uiDocument.panelSettings = panel;
            uiDocument.sortingOrder = 90f;

            root = uiDocument.rootVisualElement;
            // The tree is cloned only into an empty root, so a root that already holds the layout
            // does not get a second copy.
            if (tree != null && root != null && root.childCount == 0) tree.CloneTree(root);
            if (root == null) return;

            hud?.Theme(root);
            UiText.Apply(root);
            // Each sheet is added at most once. Missing sheets and sheets already attached are
            // skipped.
            foreach (string path in new[] { "UI/SynthwaveTokens", "UI/MainMenuOverlay" })
            {
                StyleSheet sheet = Resources.Load<StyleSheet>(path);
                if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
            }
            // Pins the root to all four edges so it fills the panel.
            root.style.position = Position.Absolute;
            root.style.left = root.style.top = root.style.right = root.style.bottom = 0f;
        }

        /// <summary>
        /// Looks up every element by name. A missing element stays null, and later code checks for
        /// it before use.
        /// </summary>
        void BindElements()
        {
            if (root == null) return;
            menuRoot = root.Q("menu-root");
            branding = root.Q("branding-box");
            pickBox = root.Q("mode-pick");
            pickRow = root.Q("pick-cards");
            pilotTitle = root.Q<Label>("pilot-status-title");
            pilotSub = root.Q<Label>("pilot-status-sub");
            flagMeta = root.Q<Label>("pick-flag-meta");
            driveMeta = root.Q<Label>("drive-meta");
            carValue = root.Q<Label>("bar-garage-value");
            settingsValue = root.Q<Label>("bar-settings-value");
            seasonValue = root.Q<Label>("bar-season-value");
            keyMove = root.Q<Label>("key-move");
            keyMoveLabel = root.Q<Label>("key-move-label");
            keyGo = root.Q<Label>("key-go");
            keyGoLabel = root.Q<Label>("key-go-label");
            keyHide = root.Q<Label>("key-hide");
            keyHideLabel = root.Q<Label>("key-hide-label");

            // The hide key and its label work as a back button only while the picker is shown.
            // ShowKeys switches their picking mode to match.
            foreach (Label key in new[] { keyHide, keyHideLabel })
                key?.RegisterCallback<ClickEvent>(_ =>
                {
                    if (pickShown) hud?.BackClicked();
                });

            root.Q("menu-backdrop")?.Add(new MenuScrim());
            TouchUi.Fit(menuRoot, new[] { "menu-backdrop" });
            TouchUi.Corners(menuRoot, new[] { "branding-box", "menu-wallet" });

            // Both arrays match Cards in length. A slot stays null when its element is absent.
            cards = new Button[Cards.Length];
            plates = new Plate[Cards.Length];
            for (int i = 0; i < Cards.Length; i++)
            {
                cards[i] = root.Q<Button>(Cards[i]);
                if (cards[i] == null) continue;
                // Card 0 is the drive card. Only it gets the picture, and it scrolls its
                // drive-line labels instead of rail-value labels.
                bool drive = i == 0;
                Plate plate = new Plate { Shape = MenuPlate.Sloped(BlockSlope) };
                // The block is laid out again whenever any card's geometry changes. LayOutBlock
                // writes only values that differ by more than 0.5, so the feedback settles.
                cards[i].RegisterCallback<GeometryChangedEvent>(_ => LayOutBlock());
                if (drive)
                    plate.Shape.Picture(Resources.Load<Texture2D>("UI/Art/menu_quick"), 0.34f, MenuPlate.Fade.Left, 0.62f, 0.7f);
                // Inserting at index 0 draws the plate behind the card's own children.
                cards[i].Insert(0, plate.Shape);
                plates[i] = plate;
                foreach (Label label in cards[i].Query<Label>(className: "rail-name").ToList())
                    scrolls.Add((i, new TextScroll(label)));
                foreach (Label label in cards[i].Query<Label>(className: drive ? "drive-line" : "rail-value").ToList())
                    scrolls.Add((i, new TextScroll(label)));
            }

            picks = new VisualElement[Picks.Length];
            pickPlates = new Plate[Picks.Length];
            playPlates = new Plate[Picks.Length];
            pickSigns = new Label[Picks.Length];
            for (int i = 0; i < Picks.Length; i++)
            {
                VisualElement pick = picks[i] = root.Q(Picks[i]);
                if (pick == null) continue;
                Plate plate = new Plate { Shape = new MenuPlate(PickLean) };
                plate.Shape.Picture(Resources.Load<Texture2D>("UI/Art/" + PickArt[i]), 0f, MenuPlate.Fade.Foot, PickSubject[i], 0.72f);
                pick.Insert(0, plate.Shape);
                pickPlates[i] = plate;
                pickSigns[i] = pick.Q<Label>(className: "pick-sign");
                // Each sign's text colour is fixed by position from PickColours.
                if (pickSigns[i] != null) pickSigns[i].style.color = PickColours[i];
                Button play = pick.Q<Button>(className: "pick-play");
                if (play != null)
                {
                    playPlates[i] = new Plate { Shape = new MenuPlate(PlayLean) };
                    play.Insert(0, playPlates[i].Shape);
                }
            }

            Button feedback = root.Q<Button>("menu-feedback");
            if (feedback != null)
            {
                feedbackPlate = new MenuPlate(TagLean);
                // The feedback tag is styled once here; Tick never restyles it.
                feedbackPlate.Look(Glass, new Color(1f, 0.16f, 0.52f, 0.9f), default(Color), 1.5f);
                feedback.Insert(0, feedbackPlate);
            }

            // Runs whether or not the menu is shown; Tick returns at once while it is hidden.
            root.schedule.Execute(Tick).Every(16);
        }

        /// <summary>
        /// Animates the plates on each scheduled run.
        /// </summary>
        void Tick()
        {
            if (!IsVisible || plates == null) return;
            float now = Time.unscaledTime;
            // The step is clamped to 0.1 s so a long gap cannot jump the easing. For example, a
            // 0.5 s hitch moves Lit by at most 0.1 / 0.14 ≈ 0.71.
            float step = Mathf.Clamp(now - ticked, 0f, 0.1f);
            ticked = now;

            // The accent is polled about every 0.3 s. A change rewrites only the drive meta colour
            // here, because the plates read accent on every tick anyway.
            if (hud != null && now - accentAt > 0.3f)
            {
                accentAt = now;
                Color colour = hud.MenuAccent;
                if (colour != accent)
                {
                    accent = colour;
                    if (driveMeta != null) driveMeta.style.color = accent;
                }
            }

            foreach (var (card, scroll) in scrolls)
                scroll.Tick(card == activeCard && !pickShown, now);

            // For front cards, the fill blends from Glass to 42% accent as lit rises, then toward
            // near-opaque accent by 60% of the flash. The rule line is fully visible on the drive
            // card and fades with lit on the others. Border width runs from 1.5 to 2.2.
            for (int i = 0; i < plates.Length; i++)
            {
                Plate plate = plates[i];
                if (plate == null) continue;
                float lit = Ease(plate, i == activeCard && !pickShown, step, now, out float flash);
                bool drive = i == 0;
                Color fill = Color.Lerp(Glass, new Color(accent.r * 0.42f, accent.g * 0.42f, accent.b * 0.42f, 0.7f), lit);
                fill = Color.Lerp(fill, new Color(accent.r, accent.g, accent.b, 0.85f), flash * 0.6f);
                Color edge = Color.Lerp(drive ? new Color(accent.r, accent.g, accent.b, 0.6f) : Line,
                    new Color(accent.r, accent.g, accent.b, 0.95f), lit);
                Color rule = new Color(accent.r, accent.g, accent.b, drive ? 1f : lit);
                plate.Shape.Look(fill, edge, rule, Mathf.Lerp(1.5f, 2.2f, lit));
                // The picture level runs from 0.7 unlit to 1 lit. A press can lift it to about 1.2
                // for an instant.
                if (drive) plate.Shape.PictureLevel(Mathf.Lerp(0.7f, 1f, lit) + flash * ComeBack);
            }

            // Mode plates update only while the picker is shown. A card lights when it is focused
            // or opened; the | evaluates both bools.
            for (int i = 0; pickShown && i < pickPlates.Length; i++)
            {
                Plate plate = pickPlates[i];
                if (plate == null) continue;
                bool opened = i == pickOpened;
                float lit = Ease(plate, i == pickFocus | opened, step, now, out float flash);
                Color colour = PickColours[i];
                plate.Shape.Look(new Color(0.016f, 0.012f, 0.04f, 1f),
                    new Color(colour.r, colour.g, colour.b, Mathf.Lerp(0.42f, 1f, lit)),
                    new Color(colour.r, colour.g, colour.b, opened ? 1f : 0f),
                    Mathf.Lerp(1.5f, 3f, lit));
                // The picture rests at 0.5. It rises to 1 for the opened card, or to 0.86 for a
                // card that is only focused.
                plate.Shape.PictureLevel(Mathf.Lerp(0.5f, opened ? 1f : 0.86f, lit) + flash * 0.25f);

                Plate play = playPlates[i];
                if (play == null) continue;
                // This plate's Lit always eases toward 0, so only its flash is used: it brightens
                // the face toward white by up to half.
                Ease(play, false, step, now, out float playFlash);
                Color face = Color.Lerp(new Color(colour.r * 0.62f, colour.g * 0.62f, colour.b * 0.62f, 0.94f),
                    Color.white, playFlash * 0.5f);
                play.Shape.Look(face, new Color(colour.r, colour.g, colour.b, 1f), new Color(1f, 1f, 1f, 0.9f), 2f);
            }
        }

        /// <summary>
        /// Lit moves linearly and covers the full 0 to 1 range in 0.14 s, so a 16 ms step moves it
        /// about 0.11. The return value is Lit smoothstepped. The flash is exp(-elapsed / 0.11): 1
        /// at the press, about 0.40 after 0.1 s, and effectively 0 for the default PressedAt of
        /// -10.
        /// </summary>
        static float Ease(Plate plate, bool chosen, float step, float now, out float flash)
        {
            plate.Lit = Mathf.MoveTowards(plate.Lit, chosen ? 1f : 0f, step / 0.14f);
            flash = Mathf.Exp(-(now - plate.PressedAt) / 0.11f);
            return Mathf.SmoothStep(0f, 1f, plate.Lit);
        }

        /// <summary>
        /// Wires the menu's elements to the hud. Each handler copies the loop index into a local,
        /// so every closure keeps its own card or mode.
        /// </summary>
        void RegisterEvents()
        {
            Button feedback = root?.Q<Button>("menu-feedback");
            if (feedback != null)
            {
                // This button and the cards below are made non-focusable, so they take no keyboard
                // focus of their own.
                feedback.focusable = false;
                feedback.clicked += () => hud?.OpenFeedback();
            }

            for (int i = 0; cards != null && i < cards.Length; i++)
            {
                int card = i;
                if (cards[i] == null) continue;
                cards[i].focusable = false;
                cards[i].RegisterCallback<ClickEvent>(evt => hud?.FrontCardClicked(card));
                cards[i].RegisterCallback<PointerEnterEvent>(evt => hud?.FocusFrontCard(card));
            }

            for (int i = 0; picks != null && i < picks.Length; i++)
            {
                int mode = i;
                if (picks[i] == null) continue;
                picks[i].RegisterCallback<ClickEvent>(evt => hud?.ModeCardClicked(mode));
                picks[i].RegisterCallback<PointerEnterEvent>(evt => hud?.FocusModeCard(mode));
                Button play = picks[i].Q<Button>(className: "pick-play");
                if (play == null) continue;
                play.focusable = false;
                play.RegisterCallback<ClickEvent>(evt =>
                {
                    // The play button sits inside its pick card. Stopping propagation keeps the
                    // click from also reaching the card's own ModeCardClicked handler.
                    evt.StopPropagation();
                    hud?.ModePlayClicked(mode);
                });
            }

            root?.Q("pick-crumbs")?.RegisterCallback<ClickEvent>(evt => hud?.ModesBackClicked());
        }

        /// <summary>
        /// Acts only when visibility changes. Hiding calls Settle to drop submenu state. Showing
        /// resets the timers, so the first step is near zero and the accent is re-read at once,
        /// then plays the entrance and refreshes the data.
        /// </summary>
        public void SetVisible(bool visible)
        {
            bool wasVisible = IsVisible;
            if (root != null) root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible && wasVisible) Settle();
            if (visible && !wasVisible)
            {
                shownAt = ticked = Time.unscaledTime;
                accentAt = -10f;
                Enter();
                RefreshMenuData();
            }
        }

        /// <summary>
        /// Toggles the studio class on the menu root.
        /// </summary>
        public void SetStudio(bool on)
        {
            menuRoot?.EnableInClassList("menu-studio", on);
        }

        /// <summary>
        /// A card index of 0 or more sends the front cards away for a submenu; -1 brings them back.
        /// Cards leave at i × 25 ms, so card 4 goes at 0.1 s. They return at 0.26 + i × 0.03 s,
        /// from 0.26 s to 0.38 s. The branding comes back after ComeBack (0.2 s) over 0.22 s, just
        /// before the first card.
        /// </summary>
        public void SetSubmenu(int card)
        {
            if (cards == null || card == submenuCard) return;
            bool away = card >= 0;
            bool instant = Time.unscaledTime - shownAt < 0.05f;
            submenuCard = card;
            menuRoot?.EnableInClassList("submenu", away);

            if (branding != null)
            {
                branding.style.transitionDelay = new StyleList<TimeValue>(new List<TimeValue> { away ? 0f : ComeBack });
                branding.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { away ? 0.1f : 0.22f });
            }

            for (int i = 0; i < cards.Length; i++)
            {
                Button c = cards[i];
                if (c == null) continue;
                // Cards ignore the pointer while away or while the picker is shown. SetModePick
                // and Settle apply the same rule.
                c.pickingMode = away || pickShown ? PickingMode.Ignore : PickingMode.Position;
                c.EnableInClassList("card-away", away);
                c.style.transitionDuration = instant
                    ? new StyleList<TimeValue>(new List<TimeValue> { 0f })
                    : new StyleList<TimeValue>(StyleKeyword.Null);
                c.style.transitionDelay = new StyleList<TimeValue>(
                    new List<TimeValue> { away ? i * 0.025f : 0.26f + i * 0.03f });
            }
        }

        /// <summary>Open or close the mode picker and mark the focused and
        /// opened cards.</summary>
        public void SetModePick(bool open, int focus, int opened)
        {
            if (picks == null || pickBox == null) return;

            if (open != pickShown)
            {
                pickShown = open;
                pickBox.EnableInClassList("pick-open", open);
                menuRoot?.EnableInClassList("picking", open);
                for (int k = 0; cards != null && k < cards.Length; k++)
                    if (cards[k] != null)
                        cards[k].pickingMode = open || submenuCard >= 0
                            ? PickingMode.Ignore : PickingMode.Position;

                // Each card enters with its own delay when the picker opens.
                for (int k = 0; open && k < picks.Length; k++)
                {
                    VisualElement card = picks[k];
                    if (card == null) continue;
                    card.AddToClassList("pick-enter");
                    // Each iteration captures its own card. The enter class is removed after 30,
                    // 90 and 150 ms, so the cards enter one after another.
                    card.schedule.Execute(() => card.RemoveFromClassList("pick-enter"))
                        .StartingIn(30 + k * 60);
                }

                // The -2 sentinel forces the focus and opened updates below to run on this same
                // call.
                pickFocus = pickOpened = -2;
            }
            if (!open) return;

            // On touch screens the opened card is also the focused one.
            if (TouchUi.On) focus = opened;

            if (focus != pickFocus)
            {
                pickFocus = focus;
                for (int k = 0; k < picks.Length; k++)
                    picks[k]?.EnableInClassList("pick-focused", k == focus);
            }

            if (opened != pickOpened)
            {
                // A change of opened card counts as a press only after the picker has already been
                // open. For example, opening with card 1 already opened goes from -2 to 1 with no
                // flash, while a later change from 1 to 2 flashes card 2.
                bool committed = opened >= 0 && pickOpened != -2;
                pickOpened = opened;
                pickRow?.EnableInClassList("pick-some-opened", opened >= 0);
                for (int k = 0; k < picks.Length; k++)
                    picks[k]?.EnableInClassList("pick-opened", k == opened);
                if (committed) PressPick(opened);
            }

            ShowKeys();
        }

        /// <summary>Flash a mode card and its play button as pressed.</summary>
        public void PressPick(int card)
        {
            // Out-of-range or missing cards are ignored. Setting PressedAt starts the flash that
            // Tick fades out, and the pressed class is removed after 110 ms.
            if (picks == null || card < 0 || card >= picks.Length || picks[card] == null) return;
            if (pickPlates[card] != null) pickPlates[card].PressedAt = Time.unscaledTime;
            if (playPlates[card] != null) playPlates[card].PressedAt = Time.unscaledTime;
            VisualElement pressed = picks[card];
            pressed.AddToClassList("card-pressed");
            pressed.schedule.Execute(() => pressed.RemoveFromClassList("card-pressed")).StartingIn(110);
        }

        /// <summary>
        /// Adds entrance classes and removes them shortly afterwards, so the USS transitions
        /// animate from the entered state. The branding is skipped while a submenu is open. Cards
        /// clear at 60, 105, 150, 195 and 240 ms.
        /// </summary>
        void Enter()
        {
            if (branding != null && submenuCard < 0)
            {
                branding.AddToClassList("head-enter");
                branding.schedule.Execute(() => branding.RemoveFromClassList("head-enter")).StartingIn(40);
            }
            for (int i = 0; cards != null && i < cards.Length; i++)
            {
                Button card = cards[i];
                if (card == null) continue;
                card.AddToClassList("card-enter");
                card.schedule.Execute(() => card.RemoveFromClassList("card-enter")).StartingIn(60 + i * 45);
            }
        }

        /// <summary>
        /// Runs on hiding, so the menu next appears at the front cards. It also clears the inline
        /// transition timings that SetSubmenu wrote.
        /// </summary>
        void Settle()
        {
            submenuCard = -1;
            menuRoot?.RemoveFromClassList("submenu");
            if (cards == null) return;
            foreach (Button card in cards)
            {
                if (card == null) continue;
                card.RemoveFromClassList("card-away");
                card.style.transitionDelay = StyleKeyword.Null;
                card.style.transitionDuration = StyleKeyword.Null;
                card.pickingMode = pickShown ? PickingMode.Ignore : PickingMode.Position;
            }
        }

        /// <summary>
        /// Front-card counterpart of PressPick. Only the plate flash and a 110 ms pressed class are
        /// applied.
        /// </summary>
        public void Press(int card)
        {
            if (cards == null || card < 0 || card >= cards.Length || cards[card] == null) return;
            if (plates[card] != null) plates[card].PressedAt = Time.unscaledTime;
            Button pressed = cards[card];
            pressed.AddToClassList("card-pressed");
            pressed.schedule.Execute(() => pressed.RemoveFromClassList("card-pressed")).StartingIn(110);
        }

        /// <summary>
        /// Reads the inline display style, which SetVisible is the one to write.
        /// </summary>
        public bool IsVisible => root != null && root.style.display == DisplayStyle.Flex;

        /// <summary>
        /// Sizes the slanted block from the heights of the first three cards; lean is how far a
        /// sloped edge shifts across a card's height. With a drive height of 100, a cell height of
        /// 50, and widths of 400 and 300, lean is 16.3 and quietLean is 8.15. Each small card then
        /// becomes (700 − 8.3 − 16.3 + 24.45 − 16) / 3 ≈ 227.95 wide, and the second card overlaps
        /// the first by 8.3.
        /// </summary>
        void LayOutBlock()
        {
            if (cards == null || cards[0] == null || cards[1] == null || cards[2] == null) return;
            VisualElement drive = cards[0], second = cards[1], cell = cards[2];
            float outer = drive.resolvedStyle.height;
            float quiet = cell.resolvedStyle.height;
            // Resolved sizes are NaN before the first layout, so the method waits for real values.
            if (float.IsNaN(outer) || float.IsNaN(quiet) || outer < BlockGap || quiet < BlockGap) return;
            float lean = BlockSlope * outer;
            float quietLean = BlockSlope * quiet;
            float width = (drive.resolvedStyle.width + second.resolvedStyle.width
                - (lean - BlockGap) - lean + 3f * quietLean - 2 * BlockGap) / 3f;
            Margin(second, left: -(lean - BlockGap));
            for (int i = 2; i < cards.Length; i++)
                if (cards[i] != null)
                {
                    // Writing only on a difference over 0.5 keeps the geometry callbacks from
                    // looping.
                    if (Mathf.Abs(cards[i].resolvedStyle.width - width) > 0.5f)
                        cards[i].style.width = width;
                    Margin(cards[i], right: -(quietLean - BlockGap));
                }
            // The row holding the small cards.
            if (cell.parent != null)
                Margin(cell.parent, top: BlockGap, right: lean + 2 * quietLean + 2f * BlockSlope * BlockGap - BlockGap);
        }

        /// <summary>
        /// Writes each given margin only when the resolved value differs by more than 0.5; null
        /// arguments are left alone.
        /// </summary>
        static void Margin(VisualElement element, float? left = null, float? top = null, float? right = null)
        {
            if (left.HasValue && Mathf.Abs(element.resolvedStyle.marginLeft - left.Value) > 0.5f) element.style.marginLeft = left.Value;
            if (top.HasValue && Mathf.Abs(element.resolvedStyle.marginTop - top.Value) > 0.5f) element.style.marginTop = top.Value;
            if (right.HasValue && Mathf.Abs(element.resolvedStyle.marginRight - right.Value) > 0.5f) element.style.marginRight = right.Value;
        }

        UIDocument uiDocument;
        VisualElement root;
        VisualElement menuRoot;
        VisualElement branding;
        PrototypeHud hud;

        // The front cards by element name, in focus order.
        static readonly string[] Cards =
        {
            "front-drive",
            "front-custom",
            "bar-garage",
            "bar-season",
            "bar-settings",
        };

        /// <summary>
        /// Index of the card whose submenu is open, or -1 when the front cards are shown.
        /// </summary>
        int submenuCard = -1;

        /// <summary>Set the pilot status headline and sub line.</summary>
        public void SetStatus(string title, string sub)
        {
            if (pilotTitle != null && pilotTitle.text != title) pilotTitle.text = title;
            if (pilotSub != null && pilotSub.text != sub) pilotSub.text = sub;
        }

        /// <summary>
        /// The -1 values force the first SetBadges call to write the line.
        /// </summary>
        int badgedGames = -1, badgedIn = -1;

        /// <summary>
        /// Loc.Version changing also rewrites the line, so a language switch is picked up.
        /// </summary>
        public void SetBadges(int openGames, bool update)
        {
            // The line is written again only when the count or the language
            // changes.
            if (openGames != badgedGames || badgedIn != Loc.Version)
            {
                badgedGames = openGames;
                badgedIn = Loc.Version;
                if (flagMeta != null) flagMeta.text = openGames > 0
                    ? Loc.F("ONLINE · {0} OPEN", openGames)
                    : Loc.T("ONLINE · 4 PLAYERS");
            }

            // The settings value is rewritten only when the update flag flips. Without a hud it is
            // left empty rather than calling SettingsLine.
            if (update == updateWaiting) return;
            updateWaiting = update;
            if (settingsValue != null) settingsValue.text = update
                ? Loc.T("UPDATE") : hud != null ? SettingsLine() : "";
        }

        // The menu's own data - the car, the settings and the season line -
        // is written only when it has changed.
        int shownVersion = -1, shownIn = -1;

        /// <summary>
        /// The menu data is rewritten when the menu's Version or the language version changes. The
        /// focused card is clamped to 0–4 (7 becomes 4, -1 becomes 0), and on touch screens it is
        /// always card 0.
        /// </summary>
        public void Refresh(int focusedCard)
        {
            if (hud != null && hud.Menu != null
                && (hud.Menu.Version != shownVersion || shownIn != Loc.Version))
            {
                shownVersion = hud.Menu.Version;
                shownIn = Loc.Version;
                RefreshMenuData();
            }

            focusedCard = TouchUi.On ? 0 : Mathf.Clamp(focusedCard, 0, Cards.Length - 1);
            if (focusedCard == activeCard || cards == null) return;
            activeCard = focusedCard;

            for (int i = 0; i < cards.Length; i++)
                cards[i]?.EnableInClassList("menu-card-active", i == activeCard);
        }

        /// <summary>
        /// Returns the upper-cased, localised look title, falling back to the hud's sound level if
        /// that is null.
        /// </summary>
        string SettingsLine()
        {
            string look = Loc.Upper(Loc.T(hud.LookTitle));
            return look ?? hud.SoundLevel;
        }

        /// <summary>Fill the cards in from the menu's own settings.</summary>
        public void RefreshMenuData()
        {
            if (hud == null || hud.Menu == null) return;
            PauseMenu menu = hud.Menu;

            // The hud's drive name wins when present. Otherwise the vehicle index picks a name,
            // where 1 and 2 are named and any other value falls to TUNER.
            Set(carValue, hud.DriveName?.ToUpperInvariant()
                ?? (menu.Vehicle == 1 ? Loc.T("MUSCLE") : menu.Vehicle == 2 ? Loc.T("INTERCEPTOR") : Loc.T("TUNER")));
            Set(settingsValue, updateWaiting ? Loc.T("UPDATE") : SettingsLine());

            // A new season level is marked as new.
            bool seasonNew = PlayerProgress.SeasonNew;
            Set(seasonValue, seasonNew
                ? Loc.F("LV {0} · ★ NEW", PlayerProgress.SeasonLevel)
                : Loc.F("{0} · LV {1}", SeasonViewController.SeasonName(Ranked.SeasonFor(System.DateTime.UtcNow)), PlayerProgress.SeasonLevel));
            seasonValue?.EnableInClassList("bar-value-new", seasonNew);
            ShowKeys();
        }

        /// <summary>
        /// Writes the key hints for the current device and picker state. The go label reads PLAY
        /// only when the opened mode card is also the focused one. The hide key is shown while
        /// picking, or while PrototypeArena.Cruising is true.
        /// </summary>
        void ShowKeys()
        {
            bool pad = PlayerDevice.Pad;
            Set(keyMove, pickShown ? "◄ ►" : "▲ ▼");
            Set(keyMoveLabel, Loc.T("CHOOSE"));
            Set(keyGo, pad ? "A" : "ENTER");
            Set(keyGoLabel, pickShown && pickOpened >= 0 && pickOpened == pickFocus
                ? Loc.T("PLAY") : Loc.T("OPEN"));
            if (keyHide == null) return;
            Set(keyHide, pickShown ? (pad ? "B" : "ESC") : pad ? "START" : "TAB");
            Set(keyHideLabel, pickShown ? Loc.T("BACK") : Loc.T("DRIVE"));
            DisplayStyle hide = pickShown || PrototypeArena.Cruising
                ? DisplayStyle.Flex : DisplayStyle.None;
            keyHide.style.display = hide;
            if (keyHideLabel != null) keyHideLabel.style.display = hide;

            // While picking, the hide key doubles as the way back.
            foreach (Label label in new[] { keyHide, keyHideLabel })
                if (label != null)
                {
                    label.pickingMode = pickShown ? PickingMode.Position : PickingMode.Ignore;
                    label.EnableInClassList("key-click", pickShown);
                }
        }

        /// <summary>
        /// Writes only when the text differs, and ignores a null label.
        /// </summary>
        static void Set(Label label, string text)
        {
            if (label != null && label.text != text) label.text = text;
        }

        /// <summary>
        /// Animation state for one card: Shape is the drawn element, Lit is the eased 0–1 level,
        /// and PressedAt is the last press time. Its default of -10 keeps the flash near zero until
        /// the first press.
        /// </summary>
        sealed class Plate
        {
            public MenuPlate Shape;
            public float Lit;
            public float PressedAt = -10f;
        }
    }
}
