using System;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Color = UnityEngine.Color;

namespace Cyviro
{
    //the lobby's sheet from LobbyOverlay: the mode up top in its colour, the status and clock around it, the ready and leave
    //buttons, and one tag for each seat, pinned over the stage's world marks by PlaceTags
    public sealed class LobbyViewController : OverlayView
    {
        //one seat's tag; Empty marks a seat that is still searching for a player
        public struct Seat
        {
            public string Name, Status;
            public bool You, Ready, Empty, Bot;
        }

        //everything the lobby shows, handed over whole on each Show
        public sealed class Sheet
        {
            public string Mode = "", Where = "", Note = "", ClockLabel = "", Clock = "";
            public bool ReadyOn, Starting;
            public string ReadyWord = "", ReadySub = "";

            //0 focuses the ready button, 1 the leave button, any other value neither
            public int Focus;

            //the key hints for this screen; Colour tints the mode title and the ready button's border
            public string Keys = "";
            public Color Colour = Color.white;

            public readonly Seat[] Seats = new Seat[4];
        }

        //the four tags and their lines, built once in Initialize
        readonly VisualElement[] tags = new VisualElement[4];
        readonly Label[] tagSeats = new Label[4];
        readonly Label[] tagNames = new Label[4];
        readonly Label[] tagStatus = new Label[4];

        Label mode, where, note, clockLabel, clock, readyWord, readySub;
        VisualElement clockBox, tagsBox, keysBox, veil;

        Button ready, leave;

        string keysWas;
        int keysIn = -1;
        Color colourWas;
        bool readyWas;

        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "LobbyOverlay", sortingOrder: 95);
            Safe("lobby-root", "lobby-tags", "lobby-veil");

            mode = Root.Q<Label>("lobby-mode");
            @where = Root.Q<Label>("lobby-where");
            note = Root.Q<Label>("lobby-note");
            clockBox = Root.Q("lobby-clock");
            clockLabel = Root.Q<Label>("lobby-clock-label");
            clock = Root.Q<Label>("lobby-clock-time");
            readyWord = Root.Q<Label>("lobby-ready-word");
            readySub = Root.Q<Label>("lobby-ready-sub");
            tagsBox = Root.Q("lobby-tags");
            keysBox = Root.Q("lobby-keys");
            veil = Root.Q("lobby-veil");
            ready = Unfocusable(Root.Q<Button>("lobby-ready"));
            leave = Unfocusable(Root.Q<Button>("lobby-leave"));
            if (ready != null)
            {
                ready.clicked += () => Hud.LobbyReadyClicked();
                // Hovering a button moves the lobby focus to it: 0 for ready, 1 for leave, the
                // same indices Sheet.Focus uses.
                ready.RegisterCallback<PointerEnterEvent>(_ => Hud.FocusLobby(0));
            }
            if (leave != null)
            {
                leave.clicked += () => Hud.LobbyLeaveClicked();
                leave.RegisterCallback<PointerEnterEvent>(_ => Hud.FocusLobby(1));
            }
            // If lobby-tags is missing, no tags are built and the four slots stay null, so Show
            // and PlaceTags skip every seat.
            for (int i = 0; i < tags.Length && tagsBox != null; i++)
            {
                var tag = Part(tagsBox, "lobby-tag");
                tags[i] = tag;
                tagSeats[i] = Part<Label>(tag, "lobby-tag-seat", "f-b");
                tagNames[i] = Part<Label>(tag, "lobby-tag-name", "f-bi");
                tagStatus[i] = Part<Label>(tag, "lobby-tag-status", "f-b");
            }
        }

        //a tag part that lets the pointer pass through to whatever is behind it
        static VisualElement Part(VisualElement parent, string style) => Part<VisualElement>(parent, style);

        static T Part<T>(VisualElement parent, string style, string font = null) where T : VisualElement, new()
        {
            // Tags ignore picking, so clicks and hover pass through to the ready and leave buttons
            // and to the stage behind them.
            var element = new T { pickingMode = PickingMode.Ignore };
            element.AddToClassList(style);
            if (font != null)
            {
                element.AddToClassList(font);
            }
            parent.Add(element);
            return element;
        }

        //a fresh show flashes the veil dark for a moment
        public override void SetVisible(bool visible)
        {
            // The state is read before base.SetVisible changes it, because afterwards IsVisible
            // would already report the new value.
            bool wasVisible = IsVisible;
            base.SetVisible(visible);
            // The veil flashes only on a hidden-to-shown change; showing an already visible view,
            // or hiding it, leaves the veil alone.
            if (!visible || wasVisible || veil == null)
            {
                return;
            }
            veil.AddToClassList("lobby-veil-dark");
            // The dark class comes off 40 ms later, so the flash lasts only about that long.
            veil.schedule.Execute(() => veil.RemoveFromClassList("lobby-veil-dark")).ExecuteLater(40);
        }

        public void Show(Sheet sheet)
        {
            if (Root == null || sheet == null)
            {
                return;
            }
            Set(mode, sheet.Mode);
            Set(where, sheet.Where);
            Set(note, sheet.Note);
            Set(clockLabel, sheet.ClockLabel);
            Set(clock, sheet.Clock);
            clockBox?.EnableInClassList("lobby-starting", sheet.Starting);
            Set(readyWord, sheet.ReadyWord);
            Set(readySub, sheet.ReadySub);
            // Colour and ready state are cached so the inline text shadow, outline and border
            // styles are only rebuilt when one of them changes; a colour that is unchanged is
            // never reassigned.
            if (sheet.Colour != colourWas || sheet.ReadyOn != readyWas)
            {
                colourWas = sheet.Colour;
                readyWas = sheet.ReadyOn;
                if (mode != null)
                {
                    //a glow and an outline in the mode's colour
                    mode.style.textShadow = new StyleTextShadow(new TextShadow
                        { offset = Vector2.zero, blurRadius = 20f, color = sheet.Colour });
                    mode.style.unityTextOutlineColor = sheet.Colour;
                }
                if (ready != null)
                {
                    //the ready button's border takes the mode's colour, and goes back to the stylesheet's once ready
                    var ring = sheet.ReadyOn ? new StyleColor(StyleKeyword.Null) : new StyleColor(sheet.Colour);
                    ready.style.borderTopColor = ready.style.borderLeftColor =
                        ready.style.borderRightColor = ready.style.borderBottomColor = ring;
                }
            }
            ready?.EnableInClassList("ready-on", sheet.ReadyOn);
            ready?.EnableInClassList("lobby-focused", sheet.Focus == 0);
            leave?.EnableInClassList("lobby-focused", sheet.Focus == 1);
            for (int i = 0; i < tags.Length; i++)
            {
                if (tags[i] == null)
                {
                    continue;
                }
                var seat = sheet.Seats[i];
                // Seats are numbered from one, so index 0 shows as P1; the local player's seat
                // shows YOU instead.
                Set(tagSeats[i], seat.You ? Loc.T("YOU") : Loc.F("P{0}", i + 1));
                Set(tagNames[i], seat.Name ?? "");
                Set(tagStatus[i], seat.Status ?? "");
                tags[i].EnableInClassList("tag-you", seat.You);
                // An empty seat never shows as ready, even when its Ready flag is set.
                tags[i].EnableInClassList("tag-ready", seat.Ready && !seat.Empty);
                tags[i].EnableInClassList("tag-bot", seat.Bot);
                tags[i].EnableInClassList("tag-searching", seat.Empty);
            }
            // The hints are rebuilt when the key string changes or when Loc.Version moves, so a
            // language switch redraws them even though Keys stays the same; keysIn starts at -1 so
            // the first Show always builds them.
            if (keysBox != null && (sheet.Keys != keysWas || keysIn != Loc.Version))
            {
                keysWas = sheet.Keys;
                keysIn = Loc.Version;
                OverlayView.ShowKeys(keysBox, sheet.Keys);
            }
        }

        //pins each tag over the stage's world mark for its seat; hides them all while there is no stage to show them over
        public void PlaceTags(LobbyStage stage)
        {
            var panel = Root?.panel;
            // Tags are placed only when there is a stage, it is shown, it has a view to project
            // through, and the root is attached to a panel; in any other case every tag is hidden.
            bool shown = stage != null && stage.Shown && stage.View != null && panel != null;
            for (int i = 0; i < tags.Length; i++)
            {
                var tag = tags[i];
                if (tag == null)
                {
                    continue;
                }
                tag.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                if (shown)
                {
                    // The seat's world mark is projected through the stage's view into panel
                    // coordinates, and the tag's left and top are set to that point, so it follows
                    // the seat each frame.
                    var panelPoint = RuntimePanelUtils.CameraTransformWorldToPanel(panel, stage.TagAt(i), stage.View);
                    tag.style.left = panelPoint.x;
                    tag.style.top = panelPoint.y;
                }
            }
        }

        static void Set(Label label, string text)
        {
            // The text is only assigned when it has changed, which avoids relayout on the frames
            // where Show repeats the same values.
            if (label != null && label.text != text)
            {
                label.text = text;
            }
        }
    }
}
