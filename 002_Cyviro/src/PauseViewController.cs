using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// The pause panel: full-width rows, each on a plate of its own, with the keys row
    /// telling how to select and resume.
    /// </summary>
    public sealed class PauseViewController : OverlayView
    {
        readonly List<Button> rows = new List<Button>();
        readonly List<MenuPlate> plates = new List<MenuPlate>();
        VisualElement keys;
        /// <summary>
        /// -1 means no row is focused.
        /// </summary>
        int focus = -1;
        /// <summary>
        /// Holds the Loc.Version the keys row was built for, so a language change rebuilds it; -1
        /// forces the first build.
        /// </summary>
        int keysIn = -1;
        /// <summary>
        /// Nullable so the first Refresh always differs from it and builds the keys row.
        /// </summary>
        bool? pad;
        bool touch;

        static readonly Color Glass = new Color(0.030f, 0.025f, 0.070f, 0.80f);
        static readonly Color Line = new Color(1, 1, 1, 0.18f);
        static readonly Color Exit = new Color(1, 0.16f, 0.52f);
        Color accent;

        public void Initialize(PrototypeHud hud)
        {
            Load(hud, "PauseOverlay", 95);
            keys = Root.Q("pause-keys");
            TouchUi.Fit(Root.Q("pause-root"));
            Root.Query<Button>(className: "pause-row").ForEach(row => rows.Add(Unfocusable(row)));
            // The focus frame is a plate of its own, placed first so the label paints over it.
            for (int i = 0; i < rows.Count; i++)
            {
                int index = i;
                var plate = new MenuPlate(14f);
                // Inserted at index 0 so it draws under the row's label.
                rows[i].Insert(0, plate);
                plates.Add(plate);
                // The loop index is copied so each handler keeps its own row rather than the final
                // value of i.
                rows[i].clicked += () => Hud.PauseAction(index);
                rows[i].RegisterCallback<PointerEnterEvent>(_ => Hud.FocusPause(index));
            }
        }

        public void Refresh(int focused, bool padPlayer)
        {
            bool touching = TouchUi.On;
            if (padPlayer != pad || touching != touch || keysIn != Loc.Version) {
                if (keys != null)
                {
                    OverlayView.ShowKeys(
                        keys,
                        padPlayer ? "A " + Loc.T("SELECT") + "  ·  B " + Loc.T("RESUME") : "ENTER " + Loc.T("SELECT") + "  ·  ESC " + Loc.T("RESUME"));
                    keysIn = Loc.Version;
                }
            }
            pad = padPlayer;
            touch = touching;
            // The rows take the menu's accent; a touchscreen shows none of the rows' states,
            // so the focus is cleared there.
            Color accentNow = Hud != null ? Hud.MenuAccent : new Color(0f, 0.94f, 1f);
            // Clearing the focus before the compare means every row is drawn inactive while
            // touching.
            if (touching) focused = -1;
            // Restyling is skipped unless the focus or the accent has changed.
            if (focused == focus && accentNow == accent) return;
            focus = focused;
            accent = accentNow;
            for (int i = 0; i < rows.Count; i++)
            {
                bool active = i == focused;
                rows[i].EnableInClassList("pause-row-active", active);
                // The exit row keeps its own colour whatever the menu's accent.
                Color hue = rows[i].ClassListContains("pause-row-exit") ? Exit : accent;
                // The active plate's fill is the hue at 40% brightness, its border the full hue at
                // 0.95 alpha.
                if (active) plates[i].Look(
                    new Color(hue.r * 0.4f, hue.g * 0.4f, hue.b * 0.4f, 0.76f),
                    new Color(hue.r, hue.g, hue.b, 0.95f), hue, 2f);
                else plates[i].Look(Glass, Line, default, 1.5f);
            }
        }
    }
}
