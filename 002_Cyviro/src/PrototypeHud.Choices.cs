/*
 * Runs the menu flow for both the front door and the in-match pause. OpenMenu seeds the shared
 * menu with the current arena, network and styling state and resets the input latches.
 * NavigateMenu then reads keyboard and gamepad input once per frame and routes it, in order, to
 * settings, the lobby, the mode pick, the front cards or the pause rows. Step and Choose turn a
 * row's left/right or confirm into the matching setting change or action. StartMatch commits only
 * the choices that changed, and Reload restarts the run. The rest covers screenshot capture and
 * the IMGUI pause panel, which shares pauseMenuFocus with keyboard navigation.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// The pause and setup flow: the front cards, the match pause panel and the
    /// settings rows behind them.
    /// </summary>
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Gathers every current selection from the arena, the network session and the vehicle
        /// styling, and hands it to the menu in one call. The front-door variant passes these
        /// through OpenFront, and the pause variant through Open.
        /// </summary>
        private void OpenMenu(bool front = false)
        {
            MatchSession session = arena.Session;
            // IndexOf returns -1 when the current look is not in Looks, and Max turns that into 0.
            // With no style choices the look index is always 0.
            int lookChoice = StyleChoices > 0 ? Mathf.Max(0, System.Array.IndexOf(arena.Looks, arena.Look)) : 0;

            NetSession net = NetSession.Current;
            // Nested ternaries map the session to an online row value: none → 0, public → 1,
            // online host → 2, online joiner → 3, offline host → 4, offline with a link → 5,
            // otherwise 0. Public is tested first, so a public host reads 1, not 2.
            int onlineChoice = net == null ? 0 : net.Public ? 1 : net.Online ? net.Hosts ? 2 : 3 : net.Hosts ? 4 : net.Link != null ? 5 : 0;
            // A private online joiner keeps its join code in joinCode, so the code-entry row
            // reopens with the code that is in use.
            if (net != null && net.Online && !net.Hosts && !net.Public)
            {
                joinCode = net.Code;
            }

            int vehicleChoice = (int)(PrototypeArena.ArchetypeOverride ?? PrototypeArena.ArchetypeChoice);
            StyleKind[] styling = VehicleStyling.Kinds;
            // The six styling kinds are read by position, so Kinds must keep paint, finish,
            // pattern, decal, drop and finale in that order.
            int paintChoice = styling[0].Chosen;
            int finishChoice = styling[1].Chosen;
            int patternChoice = styling[2].Chosen;
            int decalChoice = styling[3].Chosen;
            int dropChoice = styling[4].Chosen;
            int finaleChoice = styling[5].Chosen;

            // While cruising, the count comes from the override or the saved settings and is
            // clamped to 1..8; an override of 12 shows as 8. In a live match it is the session's
            // real participant count.
            int participants = PrototypeArena.Cruising ? Mathf.Clamp(PrototypeArena.ParticipantOverride ?? arena.Settings.ParticipantCount, 1, 8) : session.Participants.Count;
            GameMode mode = PrototypeArena.Cruising ? (PrototypeArena.ModeOverride ?? arena.Settings.Mode) : session.Rules.Mode;
            // Only the front door uses the cruising-aware participant count and mode; the pause
            // menu always shows the session's own values.
            if (front)
            {
                menu.OpenFront(arena.Catalog != null ? arena.Catalog.SelectedIndex : 0, ArenaChoices, participants, mode, lookChoice, StyleChoices, arena.Weather != null, UpdateOffered, Gamepad.current != null, onlineChoice, vehicleChoice, paintChoice, finishChoice, patternChoice, decalChoice, dropChoice, finaleChoice);
            }
            else
            {
                menu.Open(arena.Catalog != null ? arena.Catalog.SelectedIndex : 0, ArenaChoices, session.Participants.Count, session.Rules.Mode, lookChoice, StyleChoices, arena.Weather != null, UpdateOffered, Gamepad.current != null, onlineChoice, vehicleChoice, paintChoice, finishChoice, patternChoice, decalChoice, dropChoice, finaleChoice);
            }

            // The showroom list is rebuilt on every open, so menu.Drive indexes into the same list
            // that offeredCars holds from here on.
            offeredCars = VehicleChoice.Showroom();
            OfferCars();
            if (front) OfferBays();
            // onlineWas starts equal to the row's initial value.
            onlineWas = onlineChoice;

            // Seeding menuStick with the stick's current direction means a stick already held when
            // the menu opens is not read as a fresh push, because NavigateMenu only counts changes
            // from menuStick.
            menuStick = Gamepad.current != null ? StickDirection(Gamepad.current.leftStick.ReadValue(), Vector2Int.zero) : Vector2Int.zero;
            // Clearing the latch means a B release only acts after a B press seen while this menu
            // is open.
            menuBack = false;
            menuMouse = new Vector2(float.NaN, float.NaN);
            // Unscaled time keeps advancing even when the time scale is zero.
            menuOpenedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Sums this frame's keyboard and gamepad steps into one vertical and one horizontal value,
        /// where negative vertical means up. The first open screen in the order settings, lobby,
        /// mode pick takes all the input; otherwise the input moves the front cards or the pause
        /// rows.
        /// </summary>
        private void NavigateMenu()
        {
            if (worldMapOpen)
            {
                // The world map handles its own input while it is open
                return;
            }
            if (menu.Items.Count == 0) return;

            // Key and pad presses add together, so up on both in one frame gives -2. FrontStep
            // reads only the sign of that value, and the pause ring only checks whether it is
            // positive.
            int vertical = 0;
            int horizontal = 0;
            bool select = false;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // WASD and Space only count when the player is not typing
                bool drive = !Typing;
                if (keyboard.upArrowKey.wasPressedThisFrame || (drive && keyboard.wKey.wasPressedThisFrame)) vertical--;
                if (keyboard.downArrowKey.wasPressedThisFrame || (drive && keyboard.sKey.wasPressedThisFrame)) vertical++;
                if (keyboard.leftArrowKey.wasPressedThisFrame || (drive && keyboard.aKey.wasPressedThisFrame)) horizontal--;
                if (keyboard.rightArrowKey.wasPressedThisFrame || (drive && keyboard.dKey.wasPressedThisFrame)) horizontal++;
                select = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || (drive && keyboard.spaceKey.wasPressedThisFrame);
            }

            // A gamepad moves the same cursor, the D-pad and the stick both
            Gamepad pad = Gamepad.current;
            if (pad != null)
            {
                if (pad.dpad.up.wasPressedThisFrame) vertical--;
                if (pad.dpad.down.wasPressedThisFrame) vertical++;
                if (pad.dpad.left.wasPressedThisFrame) horizontal--;
                if (pad.dpad.right.wasPressedThisFrame) horizontal++;

                Vector2Int direction = StickDirection(pad.leftStick.ReadValue(), menuStick);
                // The stick's positive y is up, while menu vertical treats negative as up, hence
                // the subtraction. A step counts only when the direction changes from the last
                // frame, so holding the stick moves once.
                if (direction.y != menuStick.y && direction.y != 0) vertical -= direction.y;
                if (direction.x != menuStick.x && direction.x != 0) horizontal += direction.x;
                menuStick = direction;

                select |= pad.buttonSouth.wasPressedThisFrame;
                // B is latched on press and acts only on release. The release checks run in order:
                // close settings, back out of the front mode pick or lobby, then resume from the
                // pause panel.
                if (pad.buttonEast.wasPressedThisFrame) menuBack = true;
                // The latch is cleared before closing, so the same release cannot act a second
                // time on the next check.
                if (menuBack && pad.buttonEast.wasReleasedThisFrame && settingsOpen) { menuBack = false; CloseSettings(); return; }
                if (menuBack && pad.buttonEast.wasReleasedThisFrame && menu.Front && (modePickOpen || lobbyOpen)) { menuBack = false; BackFromModes(); return; }
                if (menuBack && pad.buttonEast.wasReleasedThisFrame && !menu.Front) { PlayUi(ProceduralSounds.UiBack, 0.5f); SetPaused(false); return; }
            }

            if (settingsOpen)
            {
                NavigateSettings(vertical, horizontal, select);
                return;
            }

            if (menu.Front && lobbyOpen)
            {
                // The lobby moves along one axis, so left and up both move backward and right and
                // down both move forward.
                NavigateLobby(horizontal + vertical, select);
                return;
            }

            if (menu.Front && modePickOpen)
            {
                // The mode pick reads only sideways input; up and down are ignored while it is
                // open.
                NavigateModePick(horizontal, select);
                return;
            }

            if (vertical != 0)
            {
                if (menu.Front)
                {
                    frontCardFocus = FrontStep(frontCardFocus, vertical, 0);
                    SyncFrontFocus();
                }
                else
                {
                    // The pause panel has five rows, and adding 4 mod 5 steps back one without
                    // going negative: focus 0 moving up gives 4. menu.Move keeps the menu's own
                    // cursor in step with it.
                    pauseMenuFocus = (pauseMenuFocus + (vertical > 0 ? 1 : 4)) % 5;
                    menu.Move(vertical);
                }
                PlayUi(ProceduralSounds.UiMove, 0.4f);
            }

            if (horizontal != 0)
            {
                if (menu.Front)
                {
                    frontCardFocus = FrontStep(frontCardFocus, 0, horizontal);
                    SyncFrontFocus();
                }
                else
                {
                    // On the pause panel, sideways input changes the value of the menu's focused
                    // row, not pauseMenuFocus.
                    Step(menu.Focus, horizontal);
                }
                PlayUi(ProceduralSounds.UiMove, 0.45f);
            }

            if (select)
            {
                PlayUi(ProceduralSounds.UiSelect, 0.6f);
                if (menu.Front)
                {
                    ChooseFrontCard();
                }
                else HandlePauseAction(pauseMenuFocus);
            }
        }

        /// <summary>Where the front cursor goes next. Sideways from the first two cards
        /// swaps between them; any other step walks the ring of the first card and the
        /// three cards after the second, wrapping at either end.</summary>
        public static int FrontStep(int focus, int vertical, int horizontal)
        {
            // With no vertical input, cards 0 and 1 swap with each other.
            if (vertical == 0 && focus <= 1) return focus == 0 ? 1 : 0;
            // Maps cards to ring positions before stepping: cards 0 and 1 both become 0, and cards
            // 2, 3 and 4 become 1, 2 and 3. Only the sign of the input is added, so a step of -2
            // still moves one place.
            int index = System.Math.Max(0, focus - 1) + System.Math.Sign(vertical != 0 ? vertical : horizontal);
            // Adding 4 before the second modulo keeps negatives in range: -1 becomes 3.
            index = ((index % 4) + 4) % 4;
            // Ring 0 maps back to card 0, and the rest shift up by one. From card 4, down gives
            // 3+1=4 → 0 → card 0; from card 0, up gives -1 → 3 → card 4; from card 1, down gives 1
            // → card 2. Card 1 can only be reached sideways.
            return index == 0 ? 0 : index + 1;
        }

        /// <summary>The menu row a front card keeps the shared cursor on.</summary>
        private PauseMenu.Item FrontCardItem()
        {
            // Cards 1 and 3 have no row of their own, so they keep the cursor on Start.
            return frontCardFocus switch
            {
                0 => PauseMenu.Item.Start,
                2 => GarageFirst,
                4 => PauseMenu.Item.AudioGroup,
                _ => PauseMenu.Item.Start,
            };
        }

        /// <summary>Where Garage goes first: the lot when it is offered, else the
        /// grid, else the default vehicle row.</summary>
        private PauseMenu.Item GarageFirst => menu.IndexOf(PauseMenu.Item.Bay) >= 0 ? PauseMenu.Item.Bay :
                                               menu.IndexOf(PauseMenu.Item.Drive) >= 0 ? PauseMenu.Item.Drive :
                                               PauseMenu.Item.Vehicle;

        /// <summary>The name on the box of the car selected last for the next match.</summary>
        public string DriveName => menu == null || menu.Drive >= offeredCars.Count ? null : offeredCars[menu.Drive].Name;

        /// <summary>The chosen look's title, or <c>null</c> while there is none.</summary>
        public string LookTitle => arena != null && arena.Looks != null && menu != null && menu.Look >= 0 && menu.Look < arena.Looks.Length
            ? arena.Looks[menu.Look].Title : null;

        /// <summary>Put the menu's cursor back on whichever row the card in
        /// <see cref="frontCardFocus"/> stands for.</summary>
        private void SyncFrontFocus()
        {
            // IndexOf returns a negative value when the card's row is not in the current menu, and
            // the cursor is then left where it was.
            int index = menu.IndexOf(FrontCardItem());
            if (index >= 0) menu.FocusOn(index);
        }

        private void ChooseFrontCard()
        {
            // Any card number outside 0..4 runs no action, but the view controller is still told
            // about the press.
            switch (frontCardFocus)
            {
                case 0: OpenModePick(); break;
                case 1: OpenCustomGame(); break;
                case 2:                                      // GARAGE
                    // The bays are offered first because GarageFirst looks up the Bay row in the
                    // current menu.
                    OfferBays();
                    OpenSettings(GarageFirst, ListScreen.Garage);
                    break;
                case 3: OpenSeason(); break;
                // When an update is offered, Settings opens on the Update row; otherwise it opens
                // on the audio group.
                case 4: OpenSettings(UpdateOffered ? PauseMenu.Item.Update : PauseMenu.Item.AudioGroup, ListScreen.Settings); break; // SETTINGS
            }
            // The view controller hears about the press after the action runs, and the
            // null-conditional skips this when there is no controller.
            mainMenuViewController?.Press(frontCardFocus);
        }

        /// <summary>The settings sub-screen a front-card opens, with only the modes
        /// that can happen there left in its Play row.</summary>
        private void OpenModePanel(ListScreen screen, params GameMode[] family)
        {
            // Modes are limited before the screen opens, so its Play row shows only the given
            // family from the start.
            menu.LimitModes(family);
            OpenSettings(PauseMenu.Item.Multiplayer, screen);
        }

        /// <summary>Play Alone undoes an online start without closing the menu: the
        /// menu comes back with it already on offline.</summary>
        private void PlayAlone()
        {
            // Leave runs only when a session exists. Setting the row to offline and onlineWas to 0
            // leaves the two in agreement.
            NetSession.Current?.Leave();
            menu.SelectOnline(0);
            onlineWas = 0;
        }

        /// <summary>Moves focus to a front card and re-aims the shared menu cursor;
        /// a card that already has focus is left alone.</summary>
        internal void FocusFrontCard(int card)
        {
            // Returning early here stops a pointer that rests on the focused card from repeating
            // the move sound.
            if (frontCardFocus == card) return;
            frontCardFocus = card;
            SyncFrontFocus();
            PlayUi(ProceduralSounds.UiMove, 0.35f);
        }

        /// <summary>Click-to-focus then Enter: focus the card, then act on it as its
        /// confirm does (<c>ChooseFrontCard</c> for the front cards).</summary>
        internal void FrontCardClicked(int card)
        {
            // FocusFrontCard may already play the move sound; the select sound follows, then the
            // card's action.
            FocusFrontCard(card);
            PlayUi(ProceduralSounds.UiSelect, 0.6f);
            ChooseFrontCard();
        }

        /// <summary>An analogue stick read as the D-pad it is being pushed like — held past
        /// a deadzone on each axis, with hysteresis so resting near an edge repeats nothing.</summary>
        private static Vector2Int StickDirection(Vector2 stick, Vector2Int was)
        {
            // Past 0.6 the axis counts as pushed and under 0.3 it counts as released; in between
            // it keeps the previous value. A y of 0.45 stays 1 after a push and stays 0 when
            // coming from rest.
            static int Axis(float value, int before)
            {
                if (Mathf.Abs(value) > 0.6f) return value > 0f ? 1 : -1;
                return Mathf.Abs(value) < 0.3f ? 0 : before;
            }
            return new Vector2Int(Axis(stick.x, was.x), Axis(stick.y, was.y));
        }

        /// <summary>
        /// Focuses the row and then dispatches on the row's kind. Rows with their own stepping go
        /// first, then generic choice rows, the audio and video levels, and the rows that reuse
        /// Choose. menu.Touch ends every path except the blocked online row.
        /// </summary>
        private void Step(int index, int direction)
        {
            menu.FocusOn(index);
            PauseMenu.Item item = menu.Focused;
            // This return also skips the menu.Touch at the end.
            if (item == PauseMenu.Item.Online && NetSession.InMatch)
            {
                // The online row cannot be stepped while a match is underway
                return;
            }
            if (item == PauseMenu.Item.Underglow)
            {
                StepUnderglow(direction);
            }
            else if (item == PauseMenu.Item.Bay)
            {
                StepBay(direction);
            }
            else if (PauseMenu.IsDecor(item))
            {
                StepDecor(item, direction);
            }
            else if (PauseMenu.IsExtra(item))
            {
                StepExtra(item, direction);
            }
            else if (item == PauseMenu.Item.Route)
            {
                StepRoute(direction);
            }
            else if (item == PauseMenu.Item.Laps)
            {
                StepLaps(direction);
            }
            else if (PauseMenu.IsChoice(item))
            {
                // The row's paint follows the box: flick along the cars and the
                // showroom shows each one's own colour.
                menu.Change(direction);
                // After the change, the Drive row skips cars in other bays and then unowned cars,
                // moving in the same direction as the step.
                if (item == PauseMenu.Item.Drive)
                {
                    // Skip cars standing in other bays and cars not owned
                    PastOtherBays(direction);
                    PastUnowned(direction);
                }
                // An owned car takes the paint from its saved garage build; any other car shows
                // paint 0.
                if (item == PauseMenu.Item.Drive && menu.Drive < offeredCars.Count)
                    menu.ChoosePaint(OwnsCarAt(menu.Drive) ? Garage.Data.Build(offeredCars[menu.Drive].Id).Paint : 0);
                // On the front door the choice is saved at once, so the car you pick
                // is the car you see standing there.
                if (menu.Front)
                {
                    if (item == PauseMenu.Item.Drive || item == PauseMenu.Item.Paint)
                    {
                        // Only owned cars are saved, so an unowned car in the showroom never
                        // becomes the chosen vehicle.
                        if (OwnsCarAt(menu.Drive))
                        {
                            VehicleChoice.Save(offeredCars[menu.Drive].Id, menu.Paint);
                            if (item == PauseMenu.Item.Drive) WearOwnStyling();
                        }
                    }
                }
                // The styling rows apply at once as well.
                if (item == PauseMenu.Item.PaintFinish || item == PauseMenu.Item.Pattern || item == PauseMenu.Item.Decal || item == PauseMenu.Item.Drop || item == PauseMenu.Item.Finale) ApplyStylingFromMenu();
            }
            else if (item == PauseMenu.Item.Sound)
            {
                StepVolume(direction);
            }
            else if (item == PauseMenu.Item.EffectsLevel)
            {
                StepLevel("Cyviro.EffectsVolume", direction);
            }
            else if (item == PauseMenu.Item.MusicLevel)
            {
                StepMusic(direction);
            }
            else if (item == PauseMenu.Item.MyMusic)
            {
                StepMine();
            }
            else if (item == PauseMenu.Item.AmbientLevel)
            {
                StepLevel("Cyviro.AmbientVolume", direction);
            }
            else if (item == PauseMenu.Item.Contrast)
            {
                StepContrast(direction);
            }
            else if (item == PauseMenu.Item.Sensitivity)
            {
                StepSensitivity(direction);
            }
            else if (item == PauseMenu.Item.Traffic)
            {
                StepTraffic(direction);
            }
            else if (item == PauseMenu.Item.Difficulty)
            {
                StepDifficulty(direction);
            }
            else if (item == PauseMenu.Item.AmbientOcclusion)
            {
                StepOcclusion(direction);
            }
            else if (direction < 0 && item == PauseMenu.Item.Language)
            {
                Language.Step(-1, true);
            }
            else if (direction < 0 && item == PauseMenu.Item.View)
            {
                NextView(false, -1);
            }
            else if (direction < 0 && item == PauseMenu.Item.Weather)
            {
                NextWeather(false, -1);
            }
            else if (direction < 0 && item == PauseMenu.Item.FrameRate)
            {
                // A left step adds 1 mod 3, while Choose adds 2; from choice 0, left gives 1 and
                // right or confirm gives 2.
                FramePacing.Chosen = (FramePacing.Choice)(((int)FramePacing.Chosen + 1) % 3);
            }
            else if (item == PauseMenu.Item.Steer || item == PauseMenu.Item.Rumble || item == PauseMenu.Item.NewsRadio || item == PauseMenu.Item.Shake || item == PauseMenu.Item.MotionBlur || item == PauseMenu.Item.FrameRate || item == PauseMenu.Item.HitEffects || item == PauseMenu.Item.Aberration || item == PauseMenu.Item.View || item == PauseMenu.Item.Weather || item == PauseMenu.Item.Display || item == PauseMenu.Item.Language)
            {
                Choose(index);
            }
            else if (item == PauseMenu.Item.BetaData)
            {
                Choose(index);
            }
            menu.Touch();
        }

        /// <summary>Confirming a row: a choice steps on by one, toggles flip, and
        /// actions such as Start and Install run.</summary>
        private void Choose(int index)
        {
            menu.FocusOn(index);
            menu.Touch();
            switch (menu.Focused)
            {
                // Start tries, in order: a chosen LAN host, a cloud listing, then the online row's
                // value (1 public, 2 host, 3 code). Only after all of those does it dismiss the
                // front door and start or resume.
                case PauseMenu.Item.Start:
                    Cyviro.Net.LanBeacon.Found host = ChosenHost();
                    if (host != null) { JoinHost(host); break; }
                    NetCloud.Listing listing = ChosenListing();
                    if (listing != null) { JoinListing(listing); break; }
                    if (menu.Online == 1 && (NetSession.Current == null || !NetSession.Current.Public)) { PlayOnline(); break; }
                    // The line above breaks when no public session exists, so Current is not null
                    // here. A public session that is not hosting waits instead of starting.
                    if (menu.Online == 1 && !NetSession.Current.Hosts) break;
                    // A host already online falls through to the start steps below.
                    if (menu.Online == 2 && !HostingOnline) { HostOnline(); break; }
                    if (menu.Online == 3) { JoinWithCode(); break; }
                    PrototypeArena.DismissFrontDoor();
                    // A host with anyone joined or waiting always restarts. Otherwise a pending
                    // menu change or cruising also restarts, and anything else just resumes.
                    if (NetSession.IsHostCopy && NetSession.Current.Joined + NetSession.Current.Waiting > 0)
                        StartMatch();
                    else if (menu.Pending || PrototypeArena.Cruising)
                        StartMatch();
                    else
                        SetPaused(false);
                    break;
                case PauseMenu.Item.Resume:
                    SetPaused(false);
                    break;
                case PauseMenu.Item.Restart:
                    // A joiner's copy can only be restarted by restarting for everyone, which is the host's call
                    if (!NetSession.IsJoiner) StartMatch();
                    break;
                case PauseMenu.Item.Online:
                    // During a match, confirming the online row leaves it. Before a match, it
                    // follows the same join order as Start, and offline values just step the row.
                    if (NetSession.InMatch) LeaveOnline();
                    else
                    {
                        Cyviro.Net.LanBeacon.Found beaconHost = ChosenHost();
                        if (beaconHost != null) { JoinHost(beaconHost); break; }
                        NetCloud.Listing cloudHost = ChosenListing();
                        if (cloudHost != null) { JoinListing(cloudHost); break; }
                        if (menu.Online == 1) { PlayOnline(); break; }
                        if (menu.Online == 2) { HostOnline(); break; }
                        if (menu.Online == 3) { JoinWithCode(); break; }
                        menu.Change(1);
                    }
                    break;
                case PauseMenu.Item.Underglow:
                    StepUnderglow(1);
                    break;
                case PauseMenu.Item.PaintFinish:
                case PauseMenu.Item.Pattern:
                case PauseMenu.Item.Decal:
                case PauseMenu.Item.Drop:
                case PauseMenu.Item.Finale:
                    // Confirming applies straight away rather than waiting on the next
                    // match.
                    menu.Change(1);
                    ApplyStylingFromMenu();
                    break;
                case PauseMenu.Item.Sound:
                    ToggleSound();
                    break;
                case PauseMenu.Item.EffectsLevel:
                    StepLevel("Cyviro.EffectsVolume", 1);
                    break;
                case PauseMenu.Item.MusicLevel:
                    StepMusic(1);
                    break;
                case PauseMenu.Item.MyMusic:
                    StepMine();
                    break;
                case PauseMenu.Item.MusicFolder:
                    LocalMusic.Pick();
                    break;
                case PauseMenu.Item.Jukebox:
                    OpenJukebox();
                    break;
                case PauseMenu.Item.HitEffects:
                case PauseMenu.Item.Aberration:
                    ToggleVideo(menu.Focused);
                    break;
                case PauseMenu.Item.Language:
                    Language.Next();
                    break;
                case PauseMenu.Item.AmbientLevel:
                    StepLevel("Cyviro.AmbientVolume", 1);
                    break;
                case PauseMenu.Item.Contrast:
                    StepContrast(1);
                    break;
                case PauseMenu.Item.Weather:
                    NextWeather(false, 1);
                    break;
                case PauseMenu.Item.Traffic:
                    StepTraffic(1);
                    break;
                case PauseMenu.Item.Difficulty:
                    StepDifficulty(1);
                    break;
                case PauseMenu.Item.Steer:
                    HumanDriver.MouseSteering = !HumanDriver.MouseSteering;
                    // The Sensitivity row is shown only while mouse steering is on.
                    menu.Show(PauseMenu.Item.Sensitivity, HumanDriver.MouseSteering);
                    break;
                case PauseMenu.Item.Sensitivity:
                    CycleSensitivity();
                    break;
                case PauseMenu.Item.Rumble:
                    PadRumble.On = !PadRumble.On;
                    break;
                case PauseMenu.Item.NewsRadio:
                    NewsRadio.On = !NewsRadio.On;
                    break;
                case PauseMenu.Item.BetaData:
                    Beta.Answer(!Beta.Sharing);
                    break;
                case PauseMenu.Item.Feedback:
                    OpenFeedback();
                    break;
                case PauseMenu.Item.Shake:
                    ChaseCamera.Steady = !ChaseCamera.Steady;
                    break;
                case PauseMenu.Item.AmbientOcclusion:
                    StepOcclusion(1);
                    break;
                case PauseMenu.Item.MotionBlur:
                    ScreenEffects.MotionBlur = !ScreenEffects.MotionBlur;
                    break;
                case PauseMenu.Item.FrameRate:
                    // Adding 2 mod 3 steps back by one: 0 goes to 2, and 2 goes to 1.
                    FramePacing.Chosen = (FramePacing.Choice)(((int)FramePacing.Chosen + 2) % 3);
                    break;
                case PauseMenu.Item.View:
                    NextView(false, 1);
                    break;
                case PauseMenu.Item.Display:
                    // Windowed switches to a borderless full-screen window at the display's native
                    // size; any other mode returns to a window of WindowWidth by WindowHeight.
                    if (Screen.fullScreenMode == FullScreenMode.Windowed)
                    {
                        Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
                    }
                    else
                    {
                        Screen.SetResolution(WindowWidth, WindowHeight, FullScreenMode.Windowed);
                    }
                    break;
                case PauseMenu.Item.Update:
                    // Whatever state the update is in: move it, install it, quit to
                    // finish it, or try again after a failure.
                    Updater pending = arena.Updates;
                    if (pending != null)
                    {
                        // A move offer takes priority over the update stage. After that, each
                        // stage gets its own action, and any other stage does nothing.
                        if (pending.MoveOffered) { pending.Move(); break; }
                        if (pending.State == Updater.Stage.Available) pending.Install();
                        else if (pending.State == Updater.Stage.Ready) Application.Quit();
                        else if (pending.State == Updater.Stage.Failed) pending.Retry();
                    }
                    break;
                case PauseMenu.Item.Install:
                    if (arena.Updates != null) arena.Updates.Move();
                    break;
                case PauseMenu.Item.Quit:
                    Application.Quit();
                    break;
                case PauseMenu.Item.Home:
                    OpenHomePicker(false);
                    break;
                case PauseMenu.Item.GarageSize:
                    ChangeGarage();
                    break;
                case PauseMenu.Item.Multiplayer:
                    OpenQuickMatch();
                    break;
                case PauseMenu.Item.Private:
                    // The current mode is committed before the multiplayer screen opens on its
                    // Online row.
                    PrototypeArena.ChooseMode(menu.Mode);
                    OpenSettings(PauseMenu.Item.Online, ListScreen.Multiplayer);
                    break;
                case PauseMenu.Item.Route:
                    OpenRouteEditor();
                    break;
                case PauseMenu.Item.Laps:
                    StepLaps(1);
                    break;
                case PauseMenu.Item.Place:
                    OpenWorldMap();
                    break;
                case PauseMenu.Item.MapPick:
                    OpenWorldMap();
                    break;
                case PauseMenu.Item.Licences:
                    OpenLicences();
                    break;
                case PauseMenu.Item.Account:
                    PlayerProgress.ChooseAccount();
                    break;
                default:
                    // Unlisted rows are tried as a group, an upgrade, decor and then an extra.
                    // Anything else steps its value by one.
                    if (PauseMenu.IsGroup(menu.Focused)) { OpenGroup(menu.Focused); break; }
                    if (PauseMenu.IsUpgrade(menu.Focused)) { AskPurchase(menu.Focused); break; }
                    if (PauseMenu.IsDecor(menu.Focused)) { StepDecor(menu.Focused, 1); break; }
                    if (PauseMenu.IsExtra(menu.Focused)) { StepExtra(menu.Focused, 1); break; }
                    menu.Change(1);
                    break;
            }
        }

        /// <summary>Steps a menu row from outside, for the view controllers.</summary>
        public void StepMenu(int index, int direction) => Step(index, direction);

        /// <summary>Confirm and close back into a fresh run with what was chosen.</summary>
        public void StartMatch()
        {
            // Applies only the choices whose Changed flag is set, then restarts through Reload.
            PlayUi(ProceduralSounds.UiConfirm, 0.85f);
            PrototypeArena.DismissFrontDoor();
            if (menu.PlaceChanged)
            {
                // Selecting a catalogue place clears the custom arena override, so the picked
                // place is the one that loads.
                arena.Catalog.Select(menu.Place);
                PrototypeArena.CustomArenaOverride = null;
            }
            if (menu.CarsChanged) PrototypeArena.ChooseCars(menu.Cars);
            if (menu.VehicleChanged) PrototypeArena.ChooseArchetype((VehicleArchetype)menu.Vehicle);
            if (menu.DriveChanged || menu.PaintChanged)
                if (OwnsCarAt(menu.Drive)) VehicleChoice.Save(offeredCars[menu.Drive].Id, menu.Paint);
            if (menu.ModeChanged) PrototypeArena.ChooseMode(menu.Mode);
            if (menu.LookChanged)
            {
                arena.ChooseLook(menu.Look);
                // styleSwitched records that the look changed for this run.
                styleSwitched = true;
            }
            Reload();
        }

        /// <summary>A fresh run: online, the host restarts the match for everyone;
        /// alone, the scene reloads.</summary>
        private static void Reload()
        {
            // A stand-in reload, when one has been set
            if (reloadInstead != null) { reloadInstead(); return; }
            // In a match, only the host restarts it for everyone, and a joiner returns without
            // doing anything. Before a match, a host with players joined or waiting starts a
            // networked match. Every other case reloads the active scene by its build index.
            NetSession net = NetSession.Current;
            if (net != null && net.Link != null && NetSession.InMatch)
            {
                if (net.Link.IsHost) net.StartMatch();
                return;
            }
            if (net != null && net.Link != null && net.Link.IsHost && net.Joined + net.Waiting > 0)
            {
                net.StartMatch();
                return;
            }
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>Where the screenshots land: the <c>-menushots</c> launch option,
        /// under the app's data folder on mobile when it is relative.</summary>
        internal static string MenuShotsFolder
        {
            get
            {
                // The option is read once and cached; the folder is null when the option is
                // absent.
                if (!menuShotsRead)
                {
                    menuShotsRead = true;
                    string supplied = LaunchOptions.Current.Value("-menushots");
                    // A relative path on mobile is placed under persistentDataPath. Rooted paths,
                    // and every path on other platforms, are used as given.
                    menuShotsFolder = supplied != null && Application.isMobilePlatform && !Path.IsPathRooted(supplied)
                        ? Path.Combine(Application.persistentDataPath, supplied)
                        : supplied;
                }
                return menuShotsFolder;
            }
        }

        /// <summary>Saves a screenshot under the given name.</summary>
        internal static void Still(string name)
        {
            Directory.CreateDirectory(MenuShotsFolder);
            // On mobile with a relative option, the relative name is passed as is, because
            // ScreenCapture.CaptureScreenshot places relative names under persistentDataPath on
            // mobile platforms. Elsewhere the cached folder is used.
            ScreenCapture.CaptureScreenshot(Application.isMobilePlatform && !Path.IsPathRooted(LaunchOptions.Current.Value("-menushots"))
                ? Path.Combine(LaunchOptions.Current.Value("-menushots"), name + ".png")
                : Path.Combine(MenuShotsFolder, name + ".png"));
        }

        /// <summary>The in-match stills: wait for the match to run, then shoot it, the
        /// pause panel, settings and the results, and quit.</summary>
        private IEnumerator MatchShots()
        {
            Directory.CreateDirectory(MenuShotsFolder);
            // Real time is used because it keeps counting while paused. After 60 seconds the shots
            // go ahead even if the match never started playing.
            float until = Time.realtimeSinceStartup + 60f;
            // Wait for the match to be running, keeping the game unpaused meanwhile
            while (Time.realtimeSinceStartup < until && (LoadingScreen.Up || arena.Session == null || arena.Session.Phase != MatchPhase.Playing))
            {
                // Anything that pauses the game during the wait is undone, but only once the
                // loading screen is down.
                if (paused && !LoadingScreen.Up) SetPaused(false);
                yield return null;
            }
            yield return Wait(1);
            // The game is unpaused again right before the first shot.
            if (paused) SetPaused(false);
            yield return Wait(4);
            yield return Shot("match");
            SetPaused(true);
            yield return Wait(1);
            yield return Shot("match-pause");
            OpenSettings(PauseMenu.Item.AudioGroup, ListScreen.Settings);
            yield return Wait(1.2f);
            yield return Shot("match-settings");
            // Settings are closed and the game unpaused so that the results screen can show.
            CloseSettings();
            if (paused) SetPaused(false);
            // End the run so the results show
            arena.Session.Finish();
            yield return Wait(0.3f);
            yield return Shot("match-results-opening");
            yield return Wait(2.5f);
            yield return Shot("match-results");
            Application.Quit();
        }

        private void DrawPause()
        {
            // PrepareMenu always runs first. When a settings view controller exists it draws the
            // screen, so nothing more is drawn here.
            PrepareMenu();
            if (settingsOpen && settingsViewController != null) return;
            // The front door and the settings overlay draw their own chrome;
            // only the match pause panel still needs the old IMGUI draw path.
            if (!menu.Front && pauseViewController == null) DrawPauseMenu();
        }

        /// <summary>The match pause panel drawn with IMGUI, the world dimmed behind it.</summary>
        private void DrawPauseMenu()
        {
            // This runs for every IMGUI event, so drawing is limited to Repaint, while hover and
            // GUI.Button still see every event and can take input.
            bool draw = Event.current.type == EventType.Repaint;
            Vector2 Pointer = Event.current.mousePosition;
            if (draw)
            {
                // Dim the world behind the pause, keeping it visible
                GUI.color = new Color(0.01f, 0.02f, 0.04f, 0.65f);
                GUI.DrawTexture(new Rect(0f, 0f, screenWidth, screenHeight), Texture2D.whiteTexture);
                GUI.color = Color.white;
            }

            float width = 460f;
            float height = 456f;
            // The panel is centred: on a 1920×1080 screen, x is (1920-460)/2 = 730 and y is
            // (1080-456)/2 = 312.
            float x = (screenWidth - width) * 0.5f;
            float y = (screenHeight - height) * 0.5f;
            Rect panel = new Rect(x, y, width, height);

            if (draw)
            {
                Panel(panel, NeonCyan, 0.96f, true);
                Shadowed(new Rect(x, y + 16f, width, 28f), Loc.T("PAUSED"), callout, NeonCyan, 1f, 2f);
                Shadowed(new Rect(x, y + 46f, width, 16f), Loc.T("REAL STREETS · ONE FLAG · HIT · STEAL · ESCAPE"), telemetrySub, NeonMagentaGlow, 0.95f, 1f);
            }

            float buttonTop = y + 74f;
            // The five labels line up with the mod-5 ring in NavigateMenu and with the indices
            // that HandlePauseAction takes.
            string[] pauseLabels = { Loc.T("RESUME MATCH"), Loc.T("RESTART MATCH"), Loc.T("GARAGE"), Loc.T("SETTINGS"), Loc.T("MAIN MENU") };
            for (int pi = 0; pi < pauseLabels.Length; pi++)
            {
                // Rows sit 46 apart and are 38 tall, so the fifth row starts at y+258 and ends at
                // y+296, above the hint line at y+430.
                Rect button = new Rect(x + 28f, buttonTop + pi * 46f, width - 56f, 38f);

                // Moving the pointer over a row moves the keyboard focus there, so mouse and keys
                // share one highlighted row.
                if (Event.current.type == EventType.MouseMove && button.Contains(Pointer)) pauseMenuFocus = pi;

                bool focused = pauseMenuFocus == pi;
                if (draw)
                {
                    Pill(button, focused ? NeonCyanGlow : null, focused ? 0.95f : 0.6f);
                    Shadowed(button, pauseLabels[pi], centred, focused ? Color.white : CyberMuted, 1f, 1f);
                }

                // An invisible button over the drawn pill takes the click and runs the same action
                // as confirming the row.
                if (GUI.Button(button, GUIContent.none, GUIStyle.none))
                {
                    PlayUi(ProceduralSounds.UiSelect, 0.6f);
                    HandlePauseAction(pi);
                }
            }

            if (draw)
            {
                // The hint line uses pad button letters when the player is on a pad, and key names
                // otherwise.
                bool pump = PlayerDevice.Pad;
                // A pad shows its button letters, a keyboard the key names
                Shadowed(new Rect(x, y + height - 26f, width, 18f), $"<b>{(pump ? "A" : "ENTER")}</b> {Loc.T("SELECT")}  ·  <b>{(pump ? "Y" : "M")}</b> {Loc.T("MAP")}  ·  <b>{(pump ? "B" : "ESC")}</b> {Loc.T("RESUME")}", centredSmall, Color.white, 0.9f, 1f);
            }
        }

        /// <summary>The same action a pause row's own click runs, for the view
        /// controller.</summary>
        internal void PauseAction(int index)
        {
            // Plays the same select sound as a click, so both paths sound alike.
            PlayUi(ProceduralSounds.UiSelect, 0.6f);
            HandlePauseAction(index);
        }

        /// <summary>Keeps the keyboard focus on the row the pointer last aimed at.</summary>
        internal void FocusPause(int index) => pauseMenuFocus = index;
    }
}
