/*
 * Runs the HUD's pause and settings lists: opening and closing a screen, working out which menu
 * items that screen shows, routing keyboard, pad and pointer input to those rows, and building the
 * row labels the view draws. OpenSettings sets listScreen and fills settingsRows. settingsRows
 * holds indices into menu.Items, and settingsFocus is a position within settingsRows, so every
 * handler converts one to the other before calling Step or Choose. NavigateSettings and
 * SettingsClicked both end in the same Step, Choose and SettingsClick calls, while
 * RefreshSettingsView rebuilds labels only when its stamp changes. The Multiplayer and Quick
 * screens are handed to their own handlers at the top of each entry point, and the underglow
 * helpers cycle the own car's glow with a skip for near-identical colours.
 */
using System;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Fallback colour passed to UnderglowColor: the local participant's arena colour, or
        /// Accent when there is no arena.
        /// </summary>
        private Color AutoGlow => arena != null ? arena.ColorOf(arena.LocalParticipant) : Accent;

        /// <summary>Steps the own car's underglow to the next owned one, applies it and calls it out.</summary>
        public void CycleUnderglow()
        {
            // The current underglow index is read from the first styling kind's chosen value; the
            // first step already applies the near-duplicate colour skip.
            int current = VehicleStyling.Kinds[0].Chosen;
            int next = NextUnderglow(current, 1);
            // Keeps stepping past unowned presets, checked by the key "underglow:" plus the
            // preset's enum name, for at most UnderglowCount extra steps; if none is owned within
            // that, it stops on whatever preset it reached.
            for (int guard = 0; guard < VehicleStyling.UnderglowCount && !Net.PlayerProgress.Owns("underglow:" + (UnderglowPreset)next); guard++)
                next = NextUnderglow(next, 1);
            // Stores the choice, mirrors it into the menu, then applies the styling, so the car,
            // the menu and the callout all agree on the new preset.
            VehicleStyling.Kinds[0].Keep(next, null);
            menu.ChooseUnderglow(next);
            ApplyVehicleStyling();
            string name = Loc.Upper(VehicleStyling.UnderglowName((UnderglowPreset)next));
            // The callout is tinted with the glow itself; a clear colour (a preset that lights
            // nothing) would make the text invisible, so it falls back to white.
            Color glow = VehicleStyling.UnderglowColor((UnderglowPreset)next, AutoGlow);
            Callout(Loc.F("UNDERGLOW: {0}", name), glow == Color.clear ? Color.white : glow, false, Loc.F("{0} cycles · customize in pause menu", "J"));
        }

        /// <summary>Moves the chosen underglow one step through its list.</summary>
        private void StepUnderglow(int direction)
        {
            // Steps from the menu's own underglow value rather than the stored styling, then
            // applies styling from the menu.
            menu.ChooseUnderglow(NextUnderglow(menu.Underglow, direction));
            ApplyStylingFromMenu();
        }

        /// <summary>The underglow after <paramref name="current"/>, stepping past one more entry when the next
        /// one lights nearly the same colour as the current one and is not dark.</summary>
        private int NextUnderglow(int current, int direction)
        {
            int count = VehicleStyling.UnderglowCount;
            Color was = VehicleStyling.UnderglowColor((UnderglowPreset)current, AutoGlow);
            // Adding count before the modulo keeps a backward step non-negative: with 8 presets,
            // current 0 and direction -1 gives (0 - 1 + 8) % 8 = 7.
            int next = (current + direction + count) % count;
            Color now = VehicleStyling.UnderglowColor((UnderglowPreset)next, AutoGlow);
            // Sums the absolute RGB differences and ignores alpha; for example (1, 0.16, 0.2)
            // against (1, 0.2, 0.3) gives 0 + 0.04 + 0.1 = 0.14, under 0.45, so the two count as
            // the same.
            bool same = Mathf.Abs(now.r - was.r) + Mathf.Abs(now.g - was.g) + Mathf.Abs(now.b - was.b) < 0.45f;
            // Only one further entry is skipped, and only when the similar one has alpha above
            // zero, so a clear preset is never jumped over; the entry after the skip is not
            // compared again.
            return same && now.a > 0f ? (next + direction + count) % count : next;
        }

        /// <summary>Whether a screen is a game mode's own panel (its rules are shown as rows).</summary>
        private static bool IsModePanel(ListScreen screen) =>
            screen == ListScreen.Flag || screen == ListScreen.Demolition || screen == ListScreen.Race ||
            screen == ListScreen.Zombie || screen == ListScreen.Custom;

        /// <summary>Opens the list of one screen, focused on <paramref name="first"/> when the screen lists it,
        /// otherwise on its first row.</summary>
        internal void OpenSettings(PauseMenu.Item first, ListScreen screen = ListScreen.All)
        {
            // Opening any screen drops a pending restart prompt, and -1 in settingsLabelled makes
            // the next RefreshSettingsView rebuild the labels instead of reusing stale ones.
            settingsOpen = true;
            confirmRestart = false;
            listScreen = screen;
            settingsLabelled = -1;
            PlayUi(ProceduralSounds.UiSelect, PopupStack);
            // Multiplayer builds its own rows in OpenMultiplayer; Quick, Licences and Jukebox draw
            // bespoke rows, so no settings rows are collected for them.
            if (screen == ListScreen.Multiplayer) { OpenMultiplayer(); return; }
            if (screen == ListScreen.Quick || screen == ListScreen.Licences || screen == ListScreen.Jukebox) return;
            CollectSettingsRows();
            // FindIndex gives -1 when the screen does not list first, and Max turns that into the
            // first row; with no rows the focus stays 0 and FocusOn is skipped.
            settingsFocus = Mathf.Max(0, settingsRows.FindIndex(row => menu.Items[row] == first));
            if (settingsRows.Count > 0) menu.FocusOn(settingsRows[settingsFocus]);
        }

        /// <summary>
        /// Creates the garage preview component on first use and initializes it with the arena;
        /// every later call returns the same instance.
        /// </summary>
        private GaragePreview Preview()
        {
            if (garagePreview != null) return garagePreview;
            garagePreview = gameObject.AddComponent<GaragePreview>();
            garagePreview.Initialize(arena, false);
            return garagePreview;
        }

        /// <summary>The real game colour a paint menu chip stands for, to show before it is bought.</summary>
        private static Color PaintColour(string paint)
        {
            // A name whose second-to-last character is a space loses its last two characters, so
            // "Red 2" matches "Red"; null, short names and names without that suffix are matched
            // as they are.
            string name = paint != null && paint.Length > 2 && paint[paint.Length - 2] == ' '
                ? paint.Substring(0, paint.Length - 2) : paint;
            switch (name)
            {
                case "Red": return new Color(1f, 0.16f, 0.2f);
                case "Blue": return new Color(0.14f, 0.42f, 1f);
                case "Green": return new Color(0.2f, 1f, 0.38f);
                case "Orange": return new Color(1f, 0.48f, 0.08f);
                case "Yellow": return new Color(1f, 0.8f, 0.08f);
                case "Purple": return new Color(0.6f, 0.22f, 1f);
                case "Pink": return new Color(1f, 0.2f, 0.6f);
                case "Cyan": return new Color(0f, 0.9f, 1f);
                case "Silver": return new Color(0.7f, 0.82f, 1f);
                case "Grey": return new Color(0.56f, 0.64f, 0.84f);
                case "White": return new Color(0.84f, 0.92f, 1f);
                case "Black": return new Color(0.5f, 0.36f, 1f);
                // Any unknown name gives default(Color), all four components zero, which is a
                // clear colour.
                default: return default;
            }
        }

        private void CloseSettings()
        {
            // Each Escape peels back a single layer in this order: name edit, restart prompt,
            // shop, quick match, own list or group, and only then the settings themselves;
            // reordering these would close the menu under an open prompt.
            if (editingName)
            {
                editingName = false;
                // The name edits its slot only when closed, so Escape leaves the old one untouched.
                PlayUi(ProceduralSounds.UiBack, 0.5f);
                return;
            }

            if (confirmRestart)
            {
                // A first Escape steps back to the settings; only with no confirmation open does it close.
                confirmRestart = false;
                PlayUi(ProceduralSounds.UiBack, 0.5f);
                return;
            }

            // When CancelShop reports true, it has used this Escape and nothing else closes.
            if (CancelShop())
                return;
            if (listScreen == ListScreen.Quick) { LeaveQuickMatch(); return; }
            // LeaveGroup runs only when LeaveOwnList returns false, so a single Escape never backs
            // out of both.
            if (LeaveOwnList() || LeaveGroup()) return;
            // Only a full close reaches here, putting the own car and its styling back before the
            // back sound plays.
            settingsOpen = false;
            KeepOwnCar();
            WearOwnStyling();
            PlayUi(ProceduralSounds.UiBack, 0.5f);
        }

        /// <summary>A menu item the pointer touched; follows the keyboard cursor to it.</summary>
        internal void FocusSetting(int row)
        {
            // Multiplayer focus and Quick focus are tracked separately from settingsFocus; Quick
            // accepts only rows 0 to QuickRows - 1.
            if (listScreen == ListScreen.Multiplayer) { FocusMultiplayer(row); return; }
            if (listScreen == ListScreen.Quick) { if (row >= 0 && row < QuickRows) quickFocus = row; return; }
            // FocusOwnList gets the row first; an out-of-range row or one already focused returns
            // early, so hovering over the same row does not refocus the menu every time.
            if (FocusOwnList(row) || row < 0 || row >= settingsRows.Count || row == settingsFocus) return;
            settingsFocus = row;
            menu.FocusOn(settingsRows[row]);
        }

        /// <summary>A menu item clicked, applied as Enter would with its row focused.</summary>
        internal void SettingsClick(int row)
        {
            // A plain click counts as the left button, direction 1.
            SettingsClicked(row, 1);
        }

        /// <summary>A menu item clicked with the left (1) or right (-1) button.</summary>
        internal void SettingsClicked(int row, int direction)
        {
            if (listScreen == ListScreen.Multiplayer) { MultiplayerClick(row); return; }
            if (listScreen == ListScreen.Quick) { QuickClick(row); return; }
            // The row here is a position in settingsRows, not in menu.Items, so it is
            // range-checked against settingsRows.
            if (ClickOwnList(row) || row < 0 || row >= settingsRows.Count)
                return;

            // A prompt holds until it is answered; a stray click dismisses any that slipped through.
            if (shopState == ShopState.Buying || CancelShop()) return;

            // Touching a row moves the single mode cursor there, then the chosen action applies to it —
            // the same path Enter takes — so click and keyboard can never disagree.
            FocusSetting(row);
            PlayUi(ProceduralSounds.UiSelect, PopupStack);
            // Translates the list position into the menu item index that Step and Choose expect.
            int index = settingsRows[row];
            PauseMenu.Item item = menu.Items[index];
            // PlayAlone runs for Start on a mode panel, and the click still falls through to the
            // checks below.
            if (item == PauseMenu.Item.Start && IsModePanel(listScreen)) PlayAlone();
            // Left-clicking a full level row empties it and right-clicking an empty one fills it; master
            // and music switch off instead when full.
            if (IsLevel(item) && LevelSteps(item) == (direction > 0 ? 4 : 0))
            {
                // The condition above is met when a left click hits a level at 4 or a right click
                // hits one at 0. A full master or music level is switched off instead; any other
                // level takes four steps against the click, so a left click on a level at 4 steps
                // down 4, 3, 2, 1 to 0, and a right click at 0 steps up to 4.
                if (direction > 0 && item == PauseMenu.Item.Sound) ToggleSound();
                else if (direction > 0 && item == PauseMenu.Item.MusicLevel) Preferences.Set("Cyviro.Music", musicOn = false);
                else for (int step = 0; step < 4; step++) Step(index, -direction);
                // Touch runs and the click ends here, so the forward actions below do not step the
                // level again.
                menu.Touch();
                return;
            }
            // A right click on an item that does not cycle falls through to the same actions a
            // left click takes, so Place still opens the map.
            if (direction < 0 && Steps(item))
            {
                // Right-clicking a cycle value steps it back, like ‹ does.
                Step(index, -1);
                return;
            }

            // Laps steps through StepLaps rather than Step, and Place opens the world map; choices
            // and levels step forward, and everything else is chosen.
            if (item == PauseMenu.Item.Laps)
                StepLaps(1);
            else if (item == PauseMenu.Item.Place)
                OpenWorldMap();
            else if (PauseMenu.IsChoice(item) || IsLevel(item))
                Step(index, 1);
            else
                Choose(index);
        }

        /// <summary>Moves the settings cursor, steps an option, or applies the focused one. No-op when closed.</summary>
        private void NavigateSettings(int vertical, int horizontal, bool select)
        {
            // The Multiplayer and Quick screens take only vertical movement and select; horizontal
            // input is dropped for them.
            if (listScreen == ListScreen.Multiplayer) { NavigateMultiplayer(vertical, select); return; }
            if (listScreen == ListScreen.Quick) { NavigateQuick(vertical, select); return; }
            if (NavigateOwnList(vertical, select))
                return;

            // Rows are collected again on every input because a step can change the mode, and with
            // it which rows show; Laps, for example, is listed only in Circuit.
            CollectSettingsRows();
            // An empty list closes the settings rather than leaving the cursor on nothing.
            if (settingsRows.Count == 0) { settingsOpen = false; return; }
            // The list may have shrunk since the last input, so the focus is clamped back into
            // range before it indexes settingsRows.
            settingsFocus = Mathf.Clamp(settingsFocus, 0, settingsRows.Count - 1);
            // The shop gets the input first and consumes it when it reports true.
            if (ShopKeys(vertical, horizontal, select))
                return;

            if (confirmRestart)
            {
                // Confirming prompt: A restarts; with no input the prompt holds.
                if (select)
                {
                    confirmRestart = false;
                    settingsOpen = false;
                    StartMatch();
                    return;
                }
                if (vertical == 0 && horizontal == 0)
                    return;
                // Any other key backs out and is applied as usual, so the values already chosen are never
                // orphaned behind a prompt.
                confirmRestart = false;
            }

            if (vertical != 0)
            {
                // Down adds 1, and up adds Count - 1, which is -1 modulo Count; with 5 rows and
                // focus 0, up gives (0 + 4) % 5 = 4, wrapping to the bottom.
                settingsFocus = (settingsFocus + (vertical > 0 ? 1 : settingsRows.Count - 1)) % settingsRows.Count;
                menu.FocusOn(settingsRows[settingsFocus]);
                PlayUi(ProceduralSounds.UiMove, 0.4f);
            }

            if (horizontal != 0)
            {
                // Steps the focused item through its menu index, as ‹ and › do.
                Step(settingsRows[settingsFocus], horizontal);
                PlayUi(ProceduralSounds.UiMove, FlashSeconds);
            }

            if (!select)
                return;

            // Refocuses the menu so that menu.Focused, read by the checks below, matches the
            // cursor even after the list was collected again.
            menu.FocusOn(settingsRows[settingsFocus]);
            // Place opens its map, a paid item asks to be bought, a rule change asks before restarting,
            // and anything else applies as a click.
            if (menu.Focused == PauseMenu.Item.Place) SettingsClick(settingsFocus);
            else if (OffersPurchase) AskPurchase(menu.Focused);
            else if (OffersRestart) { confirmRestart = true; PlayUi(ProceduralSounds.UiSelect, PopupStack); }
            else SettingsClick(settingsFocus);
        }

        /// <summary>Every row of the open mode screen, in structural order; modes filter by each row's rules.</summary>
        private void CollectSettingsRows()
        {
            // Keeps a menu item when the screen lists it, the Custom screen's current mode shows
            // it, it is not Laps outside Circuit, and the throwdown or ball rules do not hide it.
            settingsRows.Clear();
            for (int row = 0; row < menu.Items.Count; row++)
                if (OnScreen(menu.Items[row], listScreen) && (listScreen != ListScreen.Custom ||
                        CustomShows(menu.Items[row], menu.Mode)) &&
                    !(menu.Items[row] == PauseMenu.Item.Laps && menu.Mode != GameMode.Circuit) &&
                    !IslandHides(menu.Items[row]))
                    settingsRows.Add(row);
            // A mode's own panel lists the start first, then the picks, then the rules.
            if (IsModePanel(listScreen))
                settingsRows.Sort((a, b) => System.Array.IndexOf(PanelOrder, menu.Items[a]).CompareTo(System.Array.IndexOf(PanelOrder, menu.Items[b])));
        }

        /// <summary>Rows a throwdown or ball game hides: place, map pick, multiplayer and private.</summary>
        private bool IslandHides(PauseMenu.Item item) =>
            (MatchRules.IsThrowdown(menu.Mode) || MatchRules.IsBall(menu.Mode)) &&
            (item == PauseMenu.Item.Place || item == PauseMenu.Item.MapPick || item == PauseMenu.Item.Multiplayer ||
             item == PauseMenu.Item.Private);

        /// <summary>Whether <paramref name="screen"/> lists this item. The mode panels hold their own start,
        /// picks, and rules; the global panel holds the rest.</summary>
        public static bool OnScreen(PauseMenu.Item item, ListScreen screen)
        {
            // Group screens and the next-match screen defer to InGroup instead of the panels
            // below.
            if (IsGroupScreen(screen) || screen == ListScreen.NextMatch) return InGroup(item, screen);
            switch (screen)
            {
                case ListScreen.Garage:
                    // The garage lists its bay, car, decoration groups, performance and home rows.
                    return item == PauseMenu.Item.Bay || item == PauseMenu.Item.Drive ||
                        item == PauseMenu.Item.PaintGroup || item == PauseMenu.Item.Body ||
                        item == PauseMenu.Item.Lights || item == PauseMenu.Item.Performance ||
                        item == PauseMenu.Item.Effects || item == PauseMenu.Item.HomeGroup;
                // Flag and Demolition share one row set: start, online entry points, rules, bots,
                // cars and place.
                case ListScreen.Flag:
                case ListScreen.Demolition:
                    return item == PauseMenu.Item.Start || item == PauseMenu.Item.Multiplayer ||
                        item == PauseMenu.Item.Private || item == PauseMenu.Item.Mode ||
                        item == PauseMenu.Item.Difficulty || item == PauseMenu.Item.Cars ||
                        item == PauseMenu.Item.Place;
                // The race panel swaps the online rows for route and laps.
                case ListScreen.Race:
                    return item == PauseMenu.Item.Start || item == PauseMenu.Item.Mode ||
                        item == PauseMenu.Item.Route || item == PauseMenu.Item.Laps ||
                        item == PauseMenu.Item.Difficulty || item == PauseMenu.Item.Cars ||
                        item == PauseMenu.Item.Place;
                // The custom panel adds look and weather; CollectSettingsRows filters it further
                // by the chosen mode.
                case ListScreen.Custom:
                    return item == PauseMenu.Item.Start || item == PauseMenu.Item.Private ||
                        item == PauseMenu.Item.Mode || item == PauseMenu.Item.Place || item == PauseMenu.Item.Route ||
                        item == PauseMenu.Item.Laps || item == PauseMenu.Item.Difficulty || item == PauseMenu.Item.Cars ||
                        item == PauseMenu.Item.Look || item == PauseMenu.Item.Weather;
                case ListScreen.Zombie:
                    // The zombie panel keeps only start, cars and place.
                    return item == PauseMenu.Item.Start || item == PauseMenu.Item.Cars || item == PauseMenu.Item.Place;
                case ListScreen.Settings:
                    // Settings keeps sound, the controls, graphics, the city, access, the account, update,
                    // feedback and quit.
                    return item == PauseMenu.Item.AudioGroup || item == PauseMenu.Item.Controls ||
                        item == PauseMenu.Item.Graphics || item == PauseMenu.Item.City ||
                        item == PauseMenu.Item.AccessGroup || item == PauseMenu.Item.AccountGroup ||
                        item == PauseMenu.Item.Update ||
                        item == PauseMenu.Item.Feedback || item == PauseMenu.Item.Quit;
                case ListScreen.Multiplayer:
                case ListScreen.Quick:
                case ListScreen.Licences:
                case ListScreen.Jukebox:
                    // Bespoke screens with rows of their own; never the settings list.
                    return false;
                // The global list, ListScreen.All among them, shows everything not tied to a
                // panel, the home garage, a group or an upgrade, and never Start, Resume or
                // Restart.
                default:
                    // Everything no panel, garage or group holds.
                    return item != PauseMenu.Item.Start && item != PauseMenu.Item.Resume && item != PauseMenu.Item.Restart &&
                        !PanelOnly(item) && !PauseMenu.IsHomeGarage(item) && !PauseMenu.IsGroup(item) && !PauseMenu.IsUpgrade(item);
            }
        }

        /// <summary>Items only the mode panels list; the general settings list leaves them out.</summary>
        private static bool PanelOnly(PauseMenu.Item item) =>
            item == PauseMenu.Item.Multiplayer || item == PauseMenu.Item.Private || item == PauseMenu.Item.Route ||
            item == PauseMenu.Item.Laps || item == PauseMenu.Item.MapPick;

        /// <summary>
        /// Named screens get fixed titles, and any other screen takes its group title, or SETTINGS
        /// when there is no group title.
        /// </summary>
        private static string ScreenTitle(ListScreen screen)
        {
            switch (screen)
            {
                case ListScreen.Custom: return Loc.T("CUSTOM GAME");
                case ListScreen.Zombie: return Loc.T("HITZOM");
                case ListScreen.Quick: return Loc.T("QUICK MATCH");
                case ListScreen.Race: return Loc.T("STREET RACE");
                case ListScreen.Demolition: return Loc.T("DEMOLITION");
                case ListScreen.Flag: return Loc.T("FLAG CAPTURE");
                case ListScreen.Multiplayer: return Loc.T("MULTIPLAYER");
                case ListScreen.Garage: return Loc.T("GARAGE");
                // The jukebox reads under AUDIO.
                case ListScreen.Jukebox: return Loc.T("AUDIO") + " · " + Loc.T("JUKEBOX");
                case ListScreen.Licences: return Loc.T("DATA LICENCES");
                default: return GroupTitle(screen) ?? Loc.T("SETTINGS");
            }
        }

        private void RefreshSettingsView()
        {
            settingsViewController.SetTitle(ScreenTitle(listScreen));
            if (listScreen == ListScreen.Multiplayer) { RefreshMultiplayerView(); return; }
            // RefreshQuickView can switch listScreen away from Quick; when it does, the refresh
            // carries on and draws the new screen in the same pass.
            if (listScreen == ListScreen.Quick) { RefreshQuickView(); if (listScreen == ListScreen.Quick) return; }
            if (RefreshOwnList()) return;
            PrepareMenu();
            CollectSettingsRows();
            // Max keeps the upper bound at 0 when there are no rows; Mathf.Clamp(0, 0, -1) would
            // otherwise return -1.
            settingsFocus = Mathf.Clamp(settingsFocus, 0, Mathf.Max(0, settingsRows.Count - 1));
            // Label only rows the menu has changed; rebuilding every string every frame produced garbage.
            long stamp = menuLabelled * 31 + settingsRows.Count;
            // Labels are built only while menuLabels covers every menu item, since each value is
            // read from menuLabels by menu index.
            if (stamp != settingsLabelled && menuLabels.Length == menu.Items.Count)
            {
                settingsLabelled = stamp;
                settingsNames.Clear();
                settingsValues.Clear();
                settingsDetails.Clear();
                settingsIcons.Clear();
                settingsSteps.Clear();
                settingsLevels.Clear();
                // All six lists are filled in settingsRows order, so index i in each one describes
                // the same row.
                foreach (int row in settingsRows)
                {
                    PauseMenu.Item item = menu.Items[row];
                    // Mode panels use their own names (Start reads PLAY SOLO, Mode reads RULES);
                    // other screens use the general setting names.
                    settingsNames.Add(IsModePanel(listScreen) ? PanelName(item) : SettingName(item));
                    // Start gets an empty value so its row shows only the name.
                    settingsValues.Add(item == PauseMenu.Item.Start ? "" : SettingValue(item, menuLabels[row]));
                    settingsDetails.Add(Loc.Upper(RowDetail(item)));
                    settingsIcons.Add(RowIcon(item));
                    settingsSteps.Add(Steps(item));
                    settingsLevels.Add(LevelSteps(item));
                }
            }
            // Until the labels match the rows, showing them would misalign rows against values.
            if (settingsNames.Count != settingsRows.Count) return;

            bool pad = PlayerDevice.Pad;
            string prompt = null;
            string keyboard = null;
            if (confirmRestart)
            {
                // Wording depends on whether the menu is the front screen (start) or a networked
                // match (restart for everyone), and otherwise offers a local restart.
                prompt = (menu.Front ? Loc.T("Start a match with these changes?") : Net.NetSession.InMatch
                    ? Loc.T("Restart for everyone with these changes?")
                    : Loc.T("Restart the match with these changes?"));
                // Key hints follow the active device: A and B on a pad, Enter and Esc on a
                // keyboard.
                keyboard = (pad ? "A" : "ENTER") + " " + Loc.T("YES") + "  ·  " + (pad ? "B" : "ESC") + " " + Loc.T("KEEP EDITING");
            }
            else if (OffersRestart)
            {
                keyboard = "‹ › " + Loc.T("CHANGE") + "  ·  " + (pad ? "A" : "ENTER") +
                    " " + (menu.Front ? Loc.T("APPLY & START") : Loc.T("APPLY & RESTART")) + "  ·  " + (pad ? "B" : "ESC") + " " + Loc.T("BACK");
            }
            (string overrideLine, string overrideKeyboard) = ShopFoot(pad);
            // A shop footer replaces the prompt; its key line replaces the restart hints only when
            // it supplies one.
            if (overrideLine != null) { prompt = overrideLine; keyboard = overrideKeyboard ?? keyboard; }
            // With the garage bay open, the bay rows are drawn instead of the list, carrying the
            // same prompt and busy state.
            if (GarageBayOpen) { ShowBayRows(prompt, keyboard, confirmRestart || ShopAsking); return; }
            // The view is locked while the restart prompt or a shop question is showing, matching
            // the input handlers that hold on those states.
            settingsViewController.Refresh(settingsNames, settingsValues, settingsFocus, pad, prompt, true,
                keyboard, confirmRestart || ShopAsking, settingsDetails, settingsIcons, settingsSteps,
                IsModePanel(listScreen) || listScreen == ListScreen.NextMatch ? 0 : -1, settingsLevels);
        }

        /// <summary>Whether <paramref name="item"/> cycles through values with ‹ ›.</summary>
        public static bool Steps(PauseMenu.Item item) =>
            PauseMenu.IsChoice(item) || item == PauseMenu.Item.Route || item == PauseMenu.Item.Laps || IsLevel(item) ||
            item == PauseMenu.Item.Contrast || item == PauseMenu.Item.Sensitivity ||
            item == PauseMenu.Item.Traffic || item == PauseMenu.Item.Difficulty || item == PauseMenu.Item.Weather ||
            item == PauseMenu.Item.Steer || item == PauseMenu.Item.Rumble || item == PauseMenu.Item.NewsRadio ||
            item == PauseMenu.Item.Display || item == PauseMenu.Item.View || item == PauseMenu.Item.Shake ||
            item == PauseMenu.Item.AmbientOcclusion || item == PauseMenu.Item.MotionBlur ||
            item == PauseMenu.Item.FrameRate || item == PauseMenu.Item.BetaData || item == PauseMenu.Item.MyMusic ||
            item == PauseMenu.Item.HitEffects || item == PauseMenu.Item.Aberration ||
            item == PauseMenu.Item.Language;

        /// <summary>Names the row with the HUD's existing pictogram; the board draws the rest.</summary>
        public static string RowIcon(PauseMenu.Item item)
        {
            // Named cases return their pictogram directly; other items try each lookup in turn,
            // and the first non-null result wins.
            switch (item)
            {
                case PauseMenu.Item.Start:
                case PauseMenu.Item.Resume: return "player-play";
                case PauseMenu.Item.Restart: return "refresh";
                case PauseMenu.Item.Install: return "download";
                case PauseMenu.Item.Place: return "building-skyscraper";
                case PauseMenu.Item.Cars: return "car-suv";
                case PauseMenu.Item.Vehicle: return "gauge";
                case PauseMenu.Item.Underglow: return "bulb";
                case PauseMenu.Item.PaintFinish: return "sparkles";
                case PauseMenu.Item.Pattern: return "texture";
                case PauseMenu.Item.Decal: return "sticker";
                case PauseMenu.Item.Drop: return "confetti";
                case PauseMenu.Item.Finale: return "trophy";
                case PauseMenu.Item.Drive: return "car";
                case PauseMenu.Item.Bay: return "car-garage";
                case PauseMenu.Item.Decorate: return "palette";
                case PauseMenu.Item.Paint: return "paint";
                case PauseMenu.Item.Mode: return "list-details";
                case PauseMenu.Item.Look: return "palette";
                case PauseMenu.Item.Online: return "world";
                case PauseMenu.Item.Sound: return "volume";
                case PauseMenu.Item.EffectsLevel: return "sparkles";
                case PauseMenu.Item.MusicLevel: return "broadcast";
                case PauseMenu.Item.AmbientLevel: return "building-skyscraper";
                case PauseMenu.Item.Contrast: return "shadow";
                case PauseMenu.Item.Weather: return "cloud-rain";
                case PauseMenu.Item.Traffic: return "traffic-lights";
                case PauseMenu.Item.Difficulty: return "robot";
                case PauseMenu.Item.Steer: return "steering-wheel";
                case PauseMenu.Item.Sensitivity: return "mouse";
                case PauseMenu.Item.Rumble: return "device-gamepad-2";
                case PauseMenu.Item.NewsRadio: return "broadcast";
                case PauseMenu.Item.Display: return "device-desktop";
                case PauseMenu.Item.View: return "video";
                case PauseMenu.Item.Shake: return "activity";
                case PauseMenu.Item.AmbientOcclusion: return "shadow";
                case PauseMenu.Item.MotionBlur: return "wind";
                case PauseMenu.Item.FrameRate: return "gauge";
                case PauseMenu.Item.Update: return "cloud-download";
                case PauseMenu.Item.Quit: return "power";
                case PauseMenu.Item.Home: return "car-garage";
                case PauseMenu.Item.GarageSize: return "car-garage";
                case PauseMenu.Item.Multiplayer: return "users-group";
                case PauseMenu.Item.Private: return "lock";
                case PauseMenu.Item.Route: return "route";
                case PauseMenu.Item.Laps: return "repeat";
                case PauseMenu.Item.MapPick: return "world-pin";
                case PauseMenu.Item.Licences: return "license";
                case PauseMenu.Item.Account: return "user-circle";
                default: return DecorIcon(item) ?? GroupIcon(item) ?? BetaIcon(item) ?? MineIcon(item) ??
                    VideoIcon(item) ?? LanguageIcon(item) ?? UpgradeIcon(item);
            }
        }

        /// <summary>The name a mode panel's own list uses for its start, picks and rules.</summary>
        private static string PanelName(PauseMenu.Item item)
        {
            // Overrides labels only on the mode panels; every other item keeps its general setting
            // name.
            switch (item)
            {
                case PauseMenu.Item.Private: return Loc.T("PRIVATE GAME");
                case PauseMenu.Item.Multiplayer: return Loc.T("QUICK MATCH");
                case PauseMenu.Item.Start: return Loc.T("PLAY SOLO");
                case PauseMenu.Item.Laps: return Loc.T("LAPS");
                case PauseMenu.Item.Route: return Loc.T("ROUTE");
                case PauseMenu.Item.Mode: return Loc.T("RULES");
                default: return SettingName(item);
            }
        }

        /// <summary>The name a setting shows as its row label.</summary>
        private static string SettingName(PauseMenu.Item item)
        {
            // Named cases win; other items try each naming lookup in order, and PlainName is last,
            // so a row always ends with a label.
            switch (item)
            {
                case PauseMenu.Item.Start: return Loc.T("START MATCH");
                case PauseMenu.Item.Vehicle: return Loc.T("CLASS");
                case PauseMenu.Item.Drive: return Loc.T("CAR");
                case PauseMenu.Item.Bay: return Loc.T("SLOT");
                case PauseMenu.Item.Decorate: return Loc.T("DECORATE");
                case PauseMenu.Item.PaintFinish: return Loc.T("FINISH");
                case PauseMenu.Item.Paint: return Loc.T("COLOUR");
                case PauseMenu.Item.Steer: return Loc.T("STEERING");
                case PauseMenu.Item.Difficulty: return Loc.T("BOTS");
                case PauseMenu.Item.View: return Loc.T("CAMERA");
                case PauseMenu.Item.Shake: return Loc.T("CAMERA SHAKE");
                case PauseMenu.Item.Sound: return Loc.T("MASTER");
                case PauseMenu.Item.EffectsLevel: return Loc.T("EFFECTS");
                case PauseMenu.Item.MusicLevel: return Loc.T("MUSIC");
                case PauseMenu.Item.NewsRadio: return Loc.T("NEWS RADIO");
                case PauseMenu.Item.AmbientLevel: return Loc.T("AMBIENT");
                case PauseMenu.Item.Contrast: return Loc.T("CONTRAST");
                case PauseMenu.Item.AmbientOcclusion: return Loc.T("AMBIENT OCCLUSION");
                case PauseMenu.Item.MotionBlur: return Loc.T("MOTION BLUR");
                case PauseMenu.Item.FrameRate: return Loc.T("FRAME RATE");
                case PauseMenu.Item.Install: return Loc.T("INSTALL");
                case PauseMenu.Item.Quit: return Loc.T("QUIT GAME");
                case PauseMenu.Item.Home: return Loc.T("MOVE GARAGE");
                case PauseMenu.Item.GarageSize: return Loc.T("CHANGE GARAGE");
                case PauseMenu.Item.MapPick: return Loc.T("PICK ON THE MAP");
                case PauseMenu.Item.Licences: return Loc.T("DATA LICENCES");
                default: return DecorName(item) ?? GroupName(item) ?? BetaName(item) ?? MineName(item) ??
                    VideoName(item) ?? LanguageName(item) ?? PlainName(item);
            }
        }

        /// <summary>
        /// Final fallback for labels, which never returns null.
        /// </summary>
        private static string PlainName(PauseMenu.Item item)
        {
            switch (item)
            {
                case PauseMenu.Item.Resume: return Loc.T("RESUME");
                case PauseMenu.Item.Restart: return Loc.T("RESTART");
                case PauseMenu.Item.Place: return Loc.T("PLACE");
                case PauseMenu.Item.Cars: return Loc.T("CARS");
                case PauseMenu.Item.Underglow: return Loc.T("UNDERGLOW");
                case PauseMenu.Item.Pattern: return Loc.T("PATTERN");
                case PauseMenu.Item.Decal: return Loc.T("DECAL");
                case PauseMenu.Item.Drop: return Loc.T("DROP");
                case PauseMenu.Item.Finale: return Loc.T("FINALE");
                case PauseMenu.Item.Mode: return Loc.T("MODE");
                case PauseMenu.Item.Look: return Loc.T("LOOK");
                case PauseMenu.Item.Online: return Loc.T("ONLINE");
                case PauseMenu.Item.Weather: return Loc.T("WEATHER");
                case PauseMenu.Item.Traffic: return Loc.T("TRAFFIC");
                case PauseMenu.Item.Sensitivity: return Loc.T("SENSITIVITY");
                case PauseMenu.Item.Rumble: return Loc.T("RUMBLE");
                case PauseMenu.Item.Display: return Loc.T("DISPLAY");
                case PauseMenu.Item.Update: return Loc.T("UPDATE");
                case PauseMenu.Item.Multiplayer: return Loc.T("MULTIPLAYER");
                case PauseMenu.Item.Private: return Loc.T("PRIVATE");
                case PauseMenu.Item.Route: return Loc.T("ROUTE");
                case PauseMenu.Item.Laps: return Loc.T("LAPS");
                case PauseMenu.Item.Account: return Loc.T("ACCOUNT");
                case PauseMenu.Item.Engine: return Loc.T("ENGINE");
                case PauseMenu.Item.Brakes: return Loc.T("BRAKES");
                case PauseMenu.Item.Handling: return Loc.T("HANDLING");
                // An item no case names shows its enum identifier upper-cased, without passing
                // through Loc.
                default: return item.ToString().ToUpperInvariant();
            }
        }
    }
}
