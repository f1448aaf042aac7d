using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    // The showroom's glass over the studio scene. A rail of settings, the held
    // thing's sheet, a strip of what the rail turns to, and a foot with the keys.
    public sealed class GarageStudioViewController : OverlayView
    {
        // The pane: the ladder, the held thing's sheet, and the foot.
        readonly List<RailRow> rail = new List<RailRow>();
        const float RailStep = 0.028f;
        VisualElement railBox;
        Label crumb;
        string crumbWas;
        int railFocus = -1;

        // The strip: the thing you are choosing, tile by tile.
        readonly List<TileView> tiles = new List<TileView>();
        const float TileRoom = 224f;
        const float NarrowRoom = 130f;
        const float Thins = 4.5f;
        VisualElement tilesBox;
        VisualElement stripWindow;
        Label stripName, stripDetail, stripCount;
        string stripRow;
        int stripChosen = -1, stripShown;
        bool stripNarrow;

        // The sheet: what the rail is aimed at.
        const int DressedAfter = 750;
        readonly List<(StatBar Bar, Label Number, Label Gain)> bars = new List<(StatBar, Label, Label)>();
        readonly List<Label> angleChips = new List<Label>();
        readonly List<Label> statNames = new List<Label>();
        int wordsIn = -1;
        static readonly Color Glass = new Color(0.03f, 0.025f, 0.07f, 0.72f);
        Label kind, carName, facts, standingTag, credits, level, levels, statsHead;
        VisualElement surface, veil, angles, cameraKeys, keysBox, back;
        BayPlate statsPlate;
        string keysWas, cameraKeysWas;
        int keysIn = -1, cameraKeysIn = -1;
        bool askingWas;
        Color accent = new Color(0f, 0.94f, 1f);

        // The showroom turns: fingers on the floor, not pointers off things.
        readonly Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();
        float pinchSpan;
        const float PinchNotches = 6f;
        public event Action<Vector2> Dragged;
        public event Action<float> Zoomed;

        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "GarageStudioOverlay", 97);

            surface     = Root.Q<VisualElement>("studio-root");
            // The rail
            kind        = Root.Q<Label>("studio-kind");
            carName     = Root.Q<Label>("studio-name");
            facts       = Root.Q<Label>("studio-facts");
            standingTag = Root.Q<Label>("studio-tag");
            credits     = Root.Q<Label>("studio-credits");
            level       = Root.Q<Label>("studio-level");
            levels      = Root.Q<Label>("studio-levels");
            statsHead   = Root.Q<Label>(className: "studio-stats-head");
            // The stage
            veil        = Root.Q<VisualElement>("studio-veil");
            angles      = Root.Q<VisualElement>("studio-angles");
            keysBox     = Root.Q<VisualElement>("studio-keys");
            cameraKeys  = Root.Q<VisualElement>("studio-camera-keys");
            back        = Root.Q<VisualElement>("studio-back");
            // Back goes straight to the HUD. No StopPropagation is needed, since its press is not
            // on the floor surface.
            back?.RegisterCallback<ClickEvent>(_ => Hud.GarageBack());

            foreach (var id in new[] { "studio-head", "studio-rail", "studio-wallet", "studio-stats",
                                      "studio-strip", "studio-foot" })
            {
                Root.Q<VisualElement>(id)?.AddToClassList("studio-dressing");
            }

            var bars     = Root.Q<VisualElement>("studio-bars");
            var stats    = Root.Q<VisualElement>("studio-stats");
            if (stats != null)
            {
                statsPlate = new BayPlate(18f);
                stats.Insert(0, statsPlate);
            }

            // Four bars are built to match the four slots in Sheet, and only when the bar
            // container exists.
            for (var i = 0; i < 4 && bars != null; i++)
            {
                var line   = Part(bars, "stat-line");
                statNames.Add(Part<Label>(line, "stat-name", "f-b"));
                var number = Part<Label>(line, "stat-number", "f-bi");
                var gain   = Part<Label>(line, "stat-gain", "f-bi");
                var bar    = new StatBar();
                bar.AddToClassList("stat-bar");
                bars.Add(bar);
                this.bars.Add((bar, number, gain));
            }
            for (var i = 0; i < GaragePreview.StudioAngleNames.Length && angles != null; i++)
            {
                angleChips.Add(Part<Label>(angles, "studio-angle", "f-bi"));
            }
            Words();

            Surface();
            surface?.Insert(0, new BayScrim());
            Safe("studio-root", "", "studio-veil");

            BuildStrip();

            // The bars are stepped every 16 ms.
            Root.schedule.Execute(Tick).Every(16);
            Paint();
        }

        // Span of the two-finger pair; the ratio between two readings is the zoom,
        // so the hand has no dead zone and no count of how far it moved.
        float Span()
        {
            var a = default(Vector2);
            var b = default(Vector2);
            var i = 0;
            foreach (var p in fingers.Values)
            {
                if (i == 0) { a = p; }
                else if (i == 1) { b = p; }
                i++;
            }
            // With one finger, b stays at zero and the result is just the length of a; callers
            // only use this with two or more fingers. With three or more, only the first two the
            // dictionary yields are measured.
            return (b - a).magnitude;
        }

        void Surface()
        {
            if (surface == null) { return; }
            // The surface is the floor; the chips with callbacks sit above it, so a
            // drag that starts on a word never turns, and one that starts beside the
            // tiles does.
            surface.pickingMode = PickingMode.Position;
            surface.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only a press that landed on the floor itself is a hand.
                if (e.target != surface) { return; }
                surface.CapturePointer(e.pointerId);
                fingers[e.pointerId] = e.position;
                // The pinch base is only taken when a second finger lands. Without it, the first
                // move would compare against a stale span from an earlier pinch.
                if (fingers.Count >= 2) { pinchSpan = Span(); }
            });
            surface.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Only pointers this surface captured on a floor press move the camera, so a drag
                // that began on a row or tile and slid onto the floor is ignored.
                if (!surface.HasPointerCapture(e.pointerId)) { return; }
                if (fingers.ContainsKey(e.pointerId)) { fingers[e.pointerId] = e.position; }
                if (fingers.Count < 2)
                {
                    // With one finger down, the raw pixel delta is the turn. The move from a
                    // pinch's second finger also comes here once the first has lifted.
                    Dragged?.Invoke(e.deltaPosition);
                    return;
                }

                var span = Span();
                // Both spans must exceed 12 px before a zoom is sent; below that the ratio span /
                // pinchSpan swings wildly from tiny finger jitter, or divides by a near-zero start
                // span.
                if (pinchSpan > 12f && span > 12f)
                {
                    // The log turns the ratio into steps: apart doubles, together
                    // halves, so the feel is the same at any size of finger.
                    Zoomed?.Invoke(Mathf.Clamp(Mathf.Log(span / pinchSpan, 2f), -1f, 1f) * PinchNotches);
                }
                // The reference span moves on every reading, so each zoom is the ratio since the
                // last move, not since the pinch began.
                pinchSpan = span;
            });
            surface.RegisterCallback<PointerUpEvent>(e =>
            {
                // The finger is dropped before the capture is released, so a move that follows can
                // neither count it nor turn the camera.
                fingers.Remove(e.pointerId);
                surface.ReleasePointer(e.pointerId);
            });
            // A cancel only forgets the finger. Capture is left to the platform, and the next move
            // fails the capture check anyway.
            surface.RegisterCallback<PointerCancelEvent>(e => fingers.Remove(e.pointerId));
            surface.RegisterCallback<WheelEvent>(e =>
            {
                // The wheel gives one notch per event whatever its size, in the opposite sign to
                // delta.y. StopPropagation keeps the wheel from also scrolling anything behind the
                // overlay.
                if (e.delta.y != 0f) { Zoomed?.Invoke(-Mathf.Sign(e.delta.y)); }
                e.StopPropagation();
            });
        }

        static VisualElement Part(VisualElement parent, string style) => Part<VisualElement>(parent, style);

        static T Part<T>(VisualElement parent, string style, string font = null)
            where T : VisualElement, new()
        {
            var part = new T { pickingMode = PickingMode.Ignore };
            part.AddToClassList(style);
            if (font != null) { part.AddToClassList(font); }
            parent.Add(part);
            return part;
        }

        public override void SetVisible(bool visible)
        {
            var was = IsVisible;
            base.SetVisible(visible);
            // The reveal runs only on a hidden-to-visible change, and only once the veil exists,
            // since Cut uses the veil directly.
            if (!visible || was || veil == null) { return; }
            Cut();
            // The bars leave too, and are emptied once the screen has come back.
            surface?.AddToClassList("studio-away");
            surface?.schedule.Execute(() =>
            {
                surface.RemoveFromClassList("studio-away");
                foreach (var (bar, _, _) in bars) { bar.Empty(); }
            }).ExecuteLater(DressedAfter);
            UnfoldRail();
        }

        void Tick()
        {
            // The 16 ms tick keeps running while hidden. This makes it do nothing, so the bars are
            // not stepped off screen.
            if (!IsVisible) { return; }
            // The step is a fixed 0.016 s, not the real time passed, so a late scheduler slows the
            // bars down rather than making them jump.
            foreach (var (bar, _, _) in bars) { bar.Tick(0.016f); }
        }

        public void SetAccent(Color colour)
        {
            if (colour == accent) { return; }
            accent = colour;
            Paint();
        }

        void Paint()
        {
            foreach (var (bar, _, _) in bars) { bar.Tint(accent); }
            if (kind != null) { kind.style.color = accent; }
            if (statsHead != null) { statsHead.style.color = accent; }
            if (carName != null)
            {
                carName.style.textShadow = new TextShadow
                {
                    offset = new Vector2(0f, 2f), blurRadius = 14f,
                    color = new Color(accent.r, accent.g, accent.b, 0.55f),
                };
            }
            statsPlate?.Look(Glass, new Color(accent.r, accent.g, accent.b, 0.28f), default, 1f);
            PaintRail();
            PaintStrip();
        }

        void Words()
        {
            // The labels are rewritten only when the localisation version moves on, so calling
            // this on every Show costs just the compare.
            if (wordsIn == Loc.Version) { return; }
            wordsIn = Loc.Version;
            var names = GarageStats.Names;
            // This indexes the names by the count of created labels, so the names list must hold
            // at least four entries.
            for (var i = 0; i < statNames.Count; i++) { statNames[i].text = names[i]; }
            var chips = GaragePreview.StudioAngleNames;
            for (var i = 0; i < angleChips.Count; i++) { angleChips[i].text = chips[i]; }
        }

        public void Show(Sheet sheet)
        {
            if (Root == null || sheet == null) { return; }
            Words();
            // Coming back from the street look: the studio's dressing returns and
            // the bars start again from empty.
            if (surface != null && surface.ClassListContains("studio-street"))
            {
                surface.RemoveFromClassList("studio-street");
                Cut();
                foreach (var (bar, _, _) in bars) { bar.Empty(); }
            }
            Set(kind, sheet.Kind);
            // The name lifts when it changes and comes back shortly after.
            if (carName != null && carName.text != sheet.Name)
            {
                carName.text = sheet.Name;
                carName.AddToClassList("studio-name-off");
                // The name class comes off after 60 ms, so a quick run of new names keeps lifting;
                // each change schedules its own removal.
                carName.schedule.Execute(() => carName.RemoveFromClassList("studio-name-off")).ExecuteLater(60);
            }
            Set(facts, sheet.Facts);
            if (standingTag != null)
            {
                Set(standingTag, sheet.Tag);
                standingTag.EnableInClassList("tag-owned", sheet.Standing == Standing.Owned);
                standingTag.EnableInClassList("tag-price", sheet.Standing == Standing.ForSale);
                standingTag.EnableInClassList("tag-locked", sheet.Standing == Standing.Locked);
                standingTag.EnableInClassList("tag-hidden",
                    sheet.Standing == Standing.None || string.IsNullOrEmpty(sheet.Tag));
            }
            Set(credits, sheet.Credits);
            Set(level, sheet.Level);
            Set(levels, sheet.Levels);

            for (var i = 0; i < bars.Count; i++)
            {
                var (bar, number, gain) = bars[i];
                // This reads four entries from each array on the sheet, which Sheet always
                // allocates with size 4. A null value or gain word shows as blank.
                bar.Set(sheet.Shares[i], sheet.Gains[i]);
                Set(number, sheet.Values[i] ?? "");
                Set(gain, sheet.GainWords[i] ?? "");
            }

            for (var i = 0; i < angleChips.Count; i++)
            {
                angleChips[i].EnableInClassList("studio-angle-on", i == sheet.Angle);
            }
            // The legend rebuilds its children every call, so it is only redrawn
            // when the keys or the language change.
            if (cameraKeys != null && (sheet.Keys != cameraKeysWas || cameraKeysIn != Loc.Version))
            {
                cameraKeysWas = sheet.Keys;
                cameraKeysIn = Loc.Version;
                ShowKeys(cameraKeys, sheet.Keys);
            }
        }

        // The read-only lookings reuse this glass: the street has no rail to choose
        // on and no strip to choose from, so the name speaks for it.
        public void ShowStreet(string title)
        {
            // A second ShowStreet while the street look is already on is ignored, so the cut does
            // not replay.
            if (surface == null || surface.ClassListContains("studio-street")) { return; }
            surface.AddToClassList("studio-street");
            Set(carName, title);
            Cut();
        }

        void Cut()
        {
            // The turn is a short dark cut of the veil.
            veil.AddToClassList("studio-veil-dark");
            veil.schedule.Execute(() => veil.RemoveFromClassList("studio-veil-dark")).ExecuteLater(40);
        }

        public void ShowFoot(string keys, bool asking)
        {
            // The legend is only redrawn when the keys, the question or the
            // language change.
            if (keysBox == null || (keys == keysWas && asking == askingWas && keysIn == Loc.Version)) { return; }
            ShowKeys(keysBox, keys);
            keysBox.EnableInClassList("studio-keys-ask", asking);
            keysWas = keys;
            keysIn = Loc.Version;
            askingWas = asking;
        }

        static void Set(Label label, string text)
        {
            // Setting the text only when it differs avoids relayout for repeated identical sheets.
            // A null label is skipped.
            if (label != null && label.text != text) { label.text = text; }
        }

        // ── rail ────────────────────────────────────────────────────────────

        sealed class RailRow
        {
            public VisualElement Box, Icon;
            public BayPlate Plate;
            public Label Name, Value, Arrow;
            public string IconName;
            public bool Hovered;
        }

        void BuildRail()
        {
            railBox = Root.Q<VisualElement>("studio-rail");
            crumb = Root.Q<Label>("studio-crumb");
        }

        RailRow AddRow()
        {
            var index = rail.Count;
            var box = new VisualElement { pickingMode = PickingMode.Position };
            box.AddToClassList("rail-row");
            var row = new RailRow { Box = box, Plate = new BayPlate(12f) };
            box.Add(row.Plate);
            row.Icon = Part(box, "rail-icon");
            var text = Part(box, "rail-text");
            row.Name = Part<Label>(text, "rail-name", "f-b");
            row.Value = Part<Label>(text, "rail-value", "f-b");
            row.Arrow = Part<Label>(box, "rail-arrow", "f-b");

            box.RegisterCallback<ClickEvent>(e =>
            {
                // The index is captured when the row is created, so it is the row's position in
                // the rail, not a reference to its content. Callers must read it against the names
                // they last sent.
                Hud.GarageRowClicked(index);
                e.StopPropagation();
            });
            box.RegisterCallback<PointerEnterEvent>(_ => Hover(row, true));
            box.RegisterCallback<PointerLeaveEvent>(_ => Hover(row, false));
            railBox.Add(box);
            rail.Add(row);
            return row;
        }

        // A row is a plate that is pressed: the frame lights in the accent and the
        // ground takes a wash of it, so where the eye is is the row it chose.
        void Hover(RailRow row, bool on)
        {
            row.Hovered = on;
            // IndexOf is a linear scan. It is used so the focus test matches PaintRail's by
            // position.
            PaintRow(row, rail.IndexOf(row) == railFocus);
        }

        public void ShowRows(string where, bool nested, IReadOnlyList<string> names,
                             IReadOnlyList<string> values, IReadOnlyList<string> icons,
                             IReadOnlyList<bool> steps, int focused)
        {
            if (railBox == null) { BuildRail(); }
            if (railBox == null) { return; }
            // Rows are only ever added, never removed. Extra ones are hidden below, so the count
            // only grows to the most names ever shown.
            while (rail.Count < names.Count) { AddRow(); }

            var moved = where != crumbWas;
            if (moved)
            {
                crumbWas = where;
                if (crumb != null) { crumb.text = where; }
                back?.EnableInClassList("studio-back-on", nested);
            }

            for (var i = 0; i < rail.Count; i++)
            {
                var row = rail[i];
                var used = i < names.Count;
                row.Box.style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                if (!used) { continue; }

                Set(row.Name, names[i]);
                var value = values[i] ?? "";
                // A trailing "›" on a value means the row opens a deeper level. It is stripped off
                // the text and shown in the arrow column instead. A stepping row's "‹ ›" wins over
                // it.
                var countsDown = value.EndsWith("›");
                if (countsDown) { value = value.Substring(0, value.Length - 1).TrimEnd(); }
                Set(row.Value, value);
                row.Value.style.display = value.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // A stepping row shows both arrows; a row that opens onto more
                // shows the one.
                Set(row.Arrow, steps[i] ? "‹ ›" : countsDown ? "›" : "");

                // Only swap the glyph when it changes.
                var icon = icons != null && i < icons.Count ? icons[i] : null;
                if (row.IconName != icon)
                {
                    row.IconName = icon;
                    var glyph = Icon(icon);
                    row.Icon.style.backgroundImage = glyph != null
                        ? new StyleBackground(glyph)
                        : new StyleBackground(StyleKeyword.Null);
                }
            }

            if (focused != railFocus) { railFocus = focused; PaintRail(); }

            // Only a move of the crumb unfolds the ladder again: the cursor and
            // every stepper repaint reach here too.
            if (moved) { UnfoldRail(); }
        }

        // Each row lands after the one above, so the column folds top-down.
        void UnfoldRail()
        {
            if (railBox == null) { return; }
            railBox.AddToClassList("rail-folded");
            railBox.schedule.Execute(() =>
            {
                for (var i = 0; i < rail.Count; i++)
                {
                    // Each row waits 0.028 s more than the one above: row 10 starts 0.28 s late.
                    // Both transition slots get the same delay.
                    rail[i].Box.style.transitionDelay = new List<TimeValue> { i * RailStep, i * RailStep };
                }
                railBox.RemoveFromClassList("rail-folded");
            }).ExecuteLater(30);
            // Put the stagger away once it has run, or moving the cursor later
            // would lag behind a press.
            railBox.schedule.Execute(() =>
            {
                foreach (var r in rail) { r.Box.style.transitionDelay = new List<TimeValue> { 0f, 0f }; }
            }).ExecuteLater(700);
        }

        void PaintRail()
        {
            for (var i = 0; i < rail.Count; i++)
            {
                rail[i].Box.EnableInClassList("rail-row-on", i == railFocus);
                PaintRow(rail[i], i == railFocus);
            }
        }

        void PaintRow(RailRow row, bool chosen)
        {
            if (chosen)
            {
                row.Plate.Look(
                    new Color(accent.r * 0.42f, accent.g * 0.42f, accent.b * 0.42f, 0.62f),
                    new Color(accent.r, accent.g, accent.b, 0.9f), accent, 1.5f);
            }
            else if (row.Hovered)
            {
                row.Plate.Look(new Color(1, 1, 1, 0.07f), new Color(1, 1, 1, 0.18f));
            }
            else
            {
                // The plate resets with the same 1.5 border width as the chosen look. The hovered
                // look leaves width at the plate's defaults.
                row.Plate.Look(Color.clear, Color.clear, default, 1.5f);
            }
        }

        // ── sheet ───────────────────────────────────────────────────────────

        public enum Standing
        {
            Owned,
            ForSale,
            Locked,
            None,
        }

        public sealed class Sheet
        {
            public Standing Standing;
            public int Angle;
            public string Kind = "";
            public string Name = "";
            public string Facts = "";
            public string Tag = "";
            public string Credits = "";
            public string Level = "";
            public string Levels = "";
            public string Keys = "";
            public readonly float[] Shares = new float[4];
            public readonly float[] Gains = new float[4];
            public readonly string[] Values = new string[4];
            public readonly string[] GainWords = new string[4];
        }

        // ── strip ───────────────────────────────────────────────────────────

        public struct Tile
        {
            public string Name, Sub;
            public Color Swatch;
            public Texture Picture;
            public bool Locked;
        }

        public sealed class Strip
        {
            public string Name = "";
            public string Detail = "";
            public int Chosen = -1;
            public bool Narrow;
            public readonly List<Tile> Tiles = new List<Tile>();
        }

        sealed class TileView
        {
            public VisualElement Box;
            public BayPlate Plate;
            public Label Name, Sub;
            public bool Hovered;
            public bool Pictured;
            public Color Swatch;
        }

        void BuildStrip()
        {
            tilesBox = Root.Q<VisualElement>("strip-tiles");
            stripWindow = Root.Q<VisualElement>("strip-window");
            stripName = Root.Q<Label>("strip-name");
            stripDetail = Root.Q<Label>("strip-detail");
            stripCount = Root.Q<Label>("strip-count");
            // The row is centred on where the window opens to, and a window that
            // has not been laid out yet reports no centre to be on.
            stripWindow?.RegisterCallback<GeometryChangedEvent>(_ => PlaceTiles());
        }

        TileView AddTile()
        {
            var index = tiles.Count;
            var box = new VisualElement { pickingMode = PickingMode.Position };
            box.AddToClassList("strip-tile");
            var tile = new TileView { Box = box, Plate = new BayPlate(16f) };
            box.Add(tile.Plate);
            tile.Name = Part<Label>(box, "tile-name", "f-bi");
            tile.Sub  = Part<Label>(box, "tile-sub", "f-b");
            Part(box, "tile-lock");
            box.RegisterCallback<ClickEvent>(e =>
            {
                Hud.GarageTileClicked(index);
                e.StopPropagation();
            });
            box.RegisterCallback<PointerEnterEvent>(_ => HoverTile(tile, true));
            box.RegisterCallback<PointerLeaveEvent>(_ => HoverTile(tile, false));
            tilesBox.Add(box);
            tiles.Add(tile);
            return tile;
        }

        void HoverTile(TileView tile, bool on)
        {
            tile.Hovered = on;
            PaintTile(tile, tiles.IndexOf(tile) == stripChosen);
        }

        public void ShowStrip(Strip strip, string note, bool asking)
        {
            if (tilesBox == null) { return; }
            while (tiles.Count < strip.Tiles.Count) { AddTile(); }

            // The row changed under its name.
            var fresh = strip.Name != stripRow;
            stripRow = strip.Name;
            stripNarrow = strip.Narrow;
            stripShown = strip.Tiles.Count;
            Set(stripName, strip.Name);
            // A note replaces the row's own detail and is dressed as a question.
            Set(stripDetail, note ?? strip.Detail);
            stripDetail?.EnableInClassList("strip-detail-ask", note != null);
            // The counter only shows when a tile is chosen and there are at least two tiles, and
            // it is one-based: Chosen 0 of 5 reads "1 / 5".
            Set(stripCount, strip.Chosen >= 0 && strip.Tiles.Count > 1
                ? string.Format("{0} / {1}", strip.Chosen + 1, strip.Tiles.Count)
                : "");

            for (var i = 0; i < tiles.Count; i++)
            {
                var tile = tiles[i];
                var used = i < strip.Tiles.Count;
                tile.Box.style.display = used ? DisplayStyle.Flex : DisplayStyle.None;
                if (!used) { continue; }
                var shown = strip.Tiles[i];
                Set(tile.Name, shown.Name);
                Set(tile.Sub, shown.Sub ?? "");
                tile.Sub.style.display = string.IsNullOrEmpty(shown.Sub) ? DisplayStyle.None : DisplayStyle.Flex;
                tile.Swatch = shown.Swatch;
                tile.Pictured = shown.Picture != null;
                tile.Plate.Picture(shown.Picture);
                tile.Box.EnableInClassList("tile-locked", shown.Locked);
                tile.Box.EnableInClassList("strip-tile-narrow", strip.Narrow);
                tile.Plate.Band(shown.Swatch, 12f);
            }

            stripChosen = strip.Chosen;
            // A row has moved on: the still class drops the glide for the frame
            // the new cards arrive in, or they would whip across the window.
            tilesBox.EnableInClassList("strip-still", fresh);
            PlaceTiles();
            PaintStrip();
        }

        void PlaceTiles()
        {
            if (tilesBox == null || stripWindow == null) { return; }
            var width = stripWindow.layout.width;
            // A window not laid out yet has no width to centre on.
            if (float.IsNaN(width) || width <= 0f) { return; }
            var tile = stripNarrow ? NarrowRoom : TileRoom;
            // Worked example, wide tiles, chosen 2: at = 2.5, so the strip shifts by width/2 − 560
            // px and the middle of tile 2 sits at the window centre. Narrow strips and strips with
            // nothing chosen centre the whole row instead: 6 narrow tiles give at = 3, a shift of
            // width/2 − 390.
            var at = stripChosen >= 0 && !stripNarrow ? stripChosen + 0.5f : stripShown / 2f;
            tilesBox.style.translate = new Translate(width / 2f - at * tile, 0f);
            // The tiles thin with distance instead of clipping at the window edge:
            // the chosen card is full strength, and what you could turn to falls
            // away from it.
            for (var i = 0; i < tiles.Count && i < stripShown; i++)
            {
                var untuned = stripChosen >= 0 && !stripNarrow ? Mathf.Abs(i - stripChosen) : 0f;
                // Opacity falls linearly with distance from the chosen tile. 1 tile away is about
                // 0.80, 3 away about 0.41, and 4.5 or more bottom out at 0.12. Narrow strips and
                // strips with nothing chosen stay fully opaque.
                tiles[i].Box.style.opacity = Mathf.Lerp(1f, 0.12f, Mathf.Clamp01(untuned / Thins));
            }
        }

        void PaintStrip()
        {
            for (var i = 0; i < tiles.Count; i++)
            {
                tiles[i].Box.EnableInClassList("strip-tile-on", i == stripChosen);
                PaintTile(tiles[i], i == stripChosen);
            }
        }

        void PaintTile(TileView tile, bool chosen)
        {
            // A pictured tile keeps only 30% of the wash alpha, so the picture shows through. Its
            // idle glass is cut to 55%.
            var picture = tile.Pictured ? 0.3f : 1f;
            if (chosen)
            {
                // Picture or flat, the card takes the accent wash too, so the one
                // you are on is readable at a glance either way.
                tile.Plate.Look(
                    new Color(accent.r * 0.4f, accent.g * 0.4f, accent.b * 0.4f, 0.8f * picture),
                    accent, default, 2f);
            }
            else if (tile.Hovered)
            {
                tile.Plate.Look(new Color(0.10f, 0.09f, 0.16f, 0.85f * picture), new Color(1, 1, 1, 0.40f));
            }
            else
            {
                tile.Plate.Look(new Color(Glass.r, Glass.g, Glass.b,
                                   Glass.a * (tile.Pictured ? 0.55f : 1f)),
                                new Color(1, 1, 1, 0.14f));
            }
        }
    }
}
