/*
 * Runs the HUD each frame. Update decides which view controllers are visible from the pause,
 * front-menu, world-map, season, settings and lobby flags and the session phase. It then feeds
 * telemetry, the event feed and hints, tracks g-force, recoveries and stuck time, and finally
 * routes keyboard and gamepad input. The visibility pass always runs, and the early returns for
 * lost focus, loading, the world map and the season view only cut off the input handling after it.
 * SetPaused ties the paused flag to the time scale, audio pause and menu opening, and losing focus
 * or a gamepad both call it. OnGUI wraps Draw to count allocations, and Draw scales IMGUI to a
 * reference height and draws the HUD, the pause menu or the results fallback.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Cyviro.Core;
using Cyviro.Net;
namespace Cyviro
{
    /// <summary>
    /// The production HUD: menus, pause, results, telemetry, and event feed.
    /// </summary>
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>True once drawing the HUD has allocated memory.</summary>
        public static bool Counted
        {
            get;
            private set;
        }

        public void OpenPauseMenu()
        {
            SetPaused(true);
        }

        /// <summary>
        /// Text is ignored unless a join code is being typed; otherwise it is appended to the
        /// current code through SetCode.
        /// </summary>
        public void TypeCode(string text)
        {
            if (TypingCode)
            {
                SetCode(joinCode + text);
            }
        }

        public string CodeTyped
        {
            get
            {
                return joinCode;
            }
        }

        /// <summary>
        /// Acts on whichever menu entry currently has focus, the same as choosing it directly.
        /// </summary>
        public void Press()
        {
            Choose(menu.Focus);
        }

        void Update()
        {
            PanelFit.Apply();
            ComeHome();
            if (mainMenuViewController != null)
            {
                // The front menu counts as visible only while paused at the front page with
                // neither the world map nor the season view open; most of the main-menu calls
                // below key off this.
                var isFrontMenuVisible = paused && menu.Front && !worldMapOpen && !seasonOpen;
                ChaseCamera.Showcase = paused && menu.Front && !PrototypeArena.Cruising;
                ChaseCamera.MenuFraming = PrototypeArena.Cruising && isFrontMenuVisible;
                // Cruising and online matches never freeze time (see SetPaused), so keys are
                // redirected to the menu here instead of the game stopping.
                HumanDriver.KeysToMenu = (PrototypeArena.Cruising || NetSession.InMatch) && (paused || worldMapOpen);
                mainMenuViewController.SetVisible(isFrontMenuVisible && !lobbyOpen);
                // -1 tells the main menu to show no submenu when settings are closed or the front
                // menu is hidden.
                mainMenuViewController.SetSubmenu(isFrontMenuVisible && settingsOpen ? frontCardFocus : -1);
                mainMenuViewController.SetModePick(isFrontMenuVisible && modePickOpen && !lobbyOpen, modePickFocus, modePickOpened);
                ShowLobby(isFrontMenuVisible && lobbyOpen);

                if (isFrontMenuVisible)
                {
                    mainMenuViewController.Refresh(frontCardFocus);
                    // The cloud room list is only browsed while there is no network session.
                    if (NetSession.Current == null)
                    {
                        NetCloud.Look(null, null);
                    }

                    // Status text is rebuilt at most four times a second, 0.25 s apart in unscaled
                    // time, so it keeps updating while the game is paused.
                    if (Time.unscaledTime >= nextFrontStatus)
                    {
                        nextFrontStatus = Time.unscaledTime + 0.25f;
                        var (status, detail) = FrontStatus();
                        mainMenuViewController.SetStatus(status, detail);
                    }

                    // The rooms badge reads 0 whenever a network session exists.
                    mainMenuViewController.SetBadges(NetSession.Current == null ? NetCloud.RoomsOf(NetCloud.FlagRooms, NetCloud.Listed) : 0, UpdateOffered);
                }
            }

            ShowVersion();
            ShowCruiseHint();
            ShowStreetSign();
            // Null when the vehicle list is missing or has no entry at LocalPlayer; later blocks
            // test this before touching the vehicle.
            var localVehicle = arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer ? arena.Vehicles[LocalPlayer] : null;

            if (hudViewController != null)
            {
                // The live HUD hides while paused, on the world map, while cruising and once the
                // match has ended.
                var showLiveView = !paused && !worldMapOpen && (!PrototypeArena.AtFrontDoor || !paused) && !PrototypeArena.Cruising && (arena.Session == null || arena.Session.Phase != MatchPhase.MatchEnded);
                hudViewController.SetVisible(showLiveView);

                if (showLiveView && arena.Session != null)
                {
                    // Label fallback order: arena name, Throwdown Island, the Hitball pitch, the
                    // catalog title when SelectedIndex is in range, and finally Proving Grounds.
                    var locationLabel = arena.Arena != null
                        ? arena.Arena.Name
                        : arena.Throwdown
                            ? Loc.T("Throwdown Island, Cyviro")
                            : arena.Ball != null
                                ? Loc.T("Hitball pitch, Cyviro")
                                : arena.Catalog != null && arena.Catalog.SelectedIndex < arena.Catalog.Arenas.Length
                                    ? arena.Catalog.Arenas[arena.Catalog.SelectedIndex].Title
                                    : Loc.T("Proving Grounds");
                    hudViewController.UpdateTelemetry(arena.Session, localVehicle, smoothedGForce, locationLabel);
                    hudViewController.VeilControlsHint(streetTracker != null && streetTracker.JustEntered(Time.unscaledTime, 2.8f));

                    var session = arena.Session;
                    // The title changes only for a first match against easy bots; the rules lines
                    // are passed only while ShowsRules allows them, otherwise null.
                    hudViewController.ShowBriefing(
                        firstMatch && BotDriver.Difficulty == BotDriver.Level.Easy
                            ? Loc.T("FIRST MATCH · EASY BOTS")
                            : Loc.T("HOW IT WORKS"),
                        HudViewController.ModeName(session.Rules.Mode),
                        ShowsRules(rulesSeen, session.Phase, session.Elapsed) ? RulesLines() : null);
                    // Ball controls show only in a ball match, for the first BallKeysSeconds of
                    // session time, and never after the match ends.
                    hudViewController.ShowBallKeys(
                        arena.Ball != null && session.Elapsed < BallKeysSeconds && session.Phase != MatchPhase.MatchEnded
                            ? BallKeys(PlayerDevice.Pad)
                            : null);
                    hudViewController.ShowFeed(feedLines, 9f);
                    CalloutWaiting();
                }
            }

            WatchMusic();

            if (pauseViewController != null)
            {
                // Pause view hides at the front page, on the world map and while settings are
                // open, because those have their own views.
                var showPauseView = paused && !menu.Front && !worldMapOpen && !settingsOpen;
                pauseViewController.SetVisible(showPauseView);
                if (showPauseView)
                {
                    pauseViewController.Refresh(pauseMenuFocus, PlayerDevice.Pad);
                }
            }

            if (settingsViewController != null)
            {
                var showSettingsView = paused && settingsOpen && !worldMapOpen;
                // Docking, headless mode and accent are set again every frame, whether or not the
                // view is showing.
                settingsViewController.SetDocked(true);
                settingsViewController.SetHeadless(true);
                settingsViewController.SetAccent(MenuAccent);
                settingsViewController.SetVisible(showSettingsView && !GarageBayOpen);
                if (showSettingsView)
                {
                    RefreshSettingsView();
                }
                ShowGarageStudio(showSettingsView && GarageBayOpen);
                if (seasonOpen)
                {
                    ShowSeasonPreview();
                }
            }

            if (!paused && !PrototypeArena.Cruising)
            {
                CoachRam();
            }

            if (resultsViewController != null)
            {
                // Results show only after the match ends and while neither paused nor on the world
                // map.
                resultsViewController.SetVisible(!paused && !worldMapOpen && arena.Session != null && arena.Session.Phase == MatchPhase.MatchEnded);
            }

            // The version text is refreshed once a second so the online tag stays current without
            // rebuilding it every frame.
            if (Time.unscaledTime >= nextVersionShown)
            {
                nextVersionShown = Time.unscaledTime + 1f;
                versionShown = versionLine + OnlineTag();
            }

            if (arena.Session != null)
            {
                // Names are rebuilt when the language version has changed since they were built.
                if (names != null && namesLanguage != Loc.Version)
                {
                    BuildNames(arena.Session);
                }
                var session = arena.Session;
                var history = session.History;
                // Min keeps the start index from going negative when more events were recorded
                // than History holds. E.g. seenEvents 10, RecordedEvents 14, History.Count 3 gives
                // added 3 and announces indexes 0 to 2. If RecordedEvents drops below seenEvents,
                // added is negative and nothing is announced.
                var added = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
                for (var index = history.Count - added; index < history.Count; index++)
                {
                    Announce(history[index]);
                }
                // Resynced every frame, so each event is announced at most once.
                seenEvents = session.RecordedEvents;

                UpdateRoute();
                UpdateStreetTracker();

                if (arena.Vehicles != null
                    && arena.Vehicles.Count > LocalPlayer
                    && arena.Vehicles[LocalPlayer] != null
                    && arena.Vehicles[LocalPlayer].Motor != null)
                {
                    var localMotor = arena.Vehicles[LocalPlayer].Motor;
                    if (localMotor.Body != null)
                    {
                        // deltaTime is 0 while time is frozen, so it is floored to keep the
                        // division finite.
                        var dt = Mathf.Max(0.0001f, Time.deltaTime);
                        var vel = localMotor.Body.linearVelocity;
                        var accel = (vel - lastVelocity) / dt;
                        lastVelocity = vel;
                        // In the vehicle's own frame x is sideways and z is forward; dividing by
                        // 9.81 turns m/s² into g.
                        Vector3 localAccel = localMotor.transform.InverseTransformDirection(accel);
                        var rawG = new Vector2(localAccel.x / 9.81f, localAccel.z / 9.81f);
                        // The blend factor is deltaTime × 10 clamped to 1: about 0.17 per frame at
                        // 60 fps, and an immediate snap once a frame takes 0.1 s or more.
                        smoothedGForce = Vector2.Lerp(smoothedGForce, rawG, Mathf.Clamp01(Time.deltaTime * 10f));
                    }
                }

                // Reads the local vehicle's last recovery, skipped while the session has no
                // vehicle at LocalPlayer.
                if (localVehicle != null && localVehicle.LastRecovery != lastRecovery)
                {
                    lastRecovery = localVehicle.LastRecovery;
                    Flash(Color.white, 0.25f);
                    Callout(Loc.T("RECOVERED"), Color.white, false, Loc.T("Back on the road"));
                }
            }

            if (arena.Session != null
                && arena.Session.Participants.Count > LocalPlayer
                && arena.Session.Participants[LocalPlayer].Controller == ControllerType.LocalHuman
                && localVehicle != null)
            {
                // Same vehicle as localVehicle, which the condition above guarantees is not null.
                var local = arena.Vehicles[LocalPlayer].Motor;
                CountPlayTime(local);
                // Counts as trying only while in play, unpaused, without power cut or spin-out,
                // and with more than half throttle either way.
                var trying = arena.Session.InPlay && !paused && !local.PowerCut && !local.SpinOut
                    && Mathf.Abs(local.Commands.Throttle) > 0.5f;
                stuckFor = StuckTime(stuckFor, trying, local.Speed, Time.deltaTime);
                // The hint appears after more than 3 s of trying without moving.
                if (stuckFor > 3f && !stuckHinted)
                {
                    // One hint per struggle; moving again re-arms it.
                    stuckHinted = true;
                    Callout(Loc.T("STUCK?"), Color.white, false,
                        Loc.F("{0} puts you back on the road", PlayerDevice.Pad ? "Y" : "R"));
                }
                // Between 1 and 4 speed the stuck timer resets but the hint stays spent; only more
                // than 4 re-arms it.
                if (Mathf.Abs(local.Speed) > 4f)
                {
                    stuckHinted = false;
                }
            }

            // Opening the world map on start takes precedence; the menu on start waits until the
            // session reaches Countdown.
            if (worldMapOnStart && arena != null && arena.Session != null)
            {
                worldMapOnStart = false;
                SetPaused(true);
                OpenWorldMap();
            }
            else if (menuOnStart && arena.Session != null && arena.Session.Phase == MatchPhase.Countdown)
            {
                menuOnStart = false;
                SetPaused(true);
            }

            if (paused)
            {
                UpdateOnline();
            }
            else
            {
                // Room browsing stops whenever the game is not paused.
                NetSession.StopBrowsing();
            }

            // Everything above still ran this frame; only input handling is skipped while
            // unfocused or behind the loading screen or beta panel.
            if (!Application.isFocused || LoadingScreen.Up || BetaPanel.Up)
            {
                return;
            }

            // The world map and season view take all input for the frame when open.
            if (worldMapOpen && worldMap != null)
            {
                worldMap.Navigate();
                return;
            }

            if (seasonOpen && seasonView != null)
            {
                seasonView.Navigate();
                return;
            }

            var keyboard = Keyboard.current;
            var quitKey = (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame);
            // Tab is ignored while typing a name or code and while the world map or lobby is open.
            var tabBack = keyboard != null && keyboard.tabKey.wasPressedThisFrame
                && !TypingName && !TypingCode && !worldMapOpen && !lobbyOpen;
            // While cruising, Tab toggles between the front door and driving, and the sound is
            // chosen from the paused state after the switch.
            if (tabBack && PrototypeArena.Cruising)
            {
                if (paused)
                {
                    SetPaused(false);
                }
                else
                {
                    BeginFrontDoor();
                }
                PlayUi(paused ? ProceduralSounds.UiSelect : ProceduralSounds.UiBack, 0.5f);
                return;
            }
            // Outside cruising, Tab behaves exactly like Escape or Start.
            quitKey |= tabBack;
            // The first matching branch wins. E.g. Escape while paused in settings closes settings
            // instead of unpausing, and at the front page with modes or the lobby open it steps
            // back from those.
            if (quitKey && PrototypeArena.Cruising && !paused)
            {
                BeginFrontDoor();
            }
            else if (quitKey && paused && settingsOpen)
            {
                CloseSettings();
            }
            else if (quitKey && paused && menu.Front && (modePickOpen || lobbyOpen))
            {
                BackFromModes();
            }
            else if (quitKey && arena.Session != null && !(paused && menu.Front))
            {
                SetPaused(!paused);
            }
            else if (paused)
            {
                // Menu navigation runs only on frames where no back key was handled.
                NavigateMenu();
            }
            else if (arena.Session != null && arena.Session.Phase == MatchPhase.MatchEnded)
            {
                // After the match, input goes to rating and the return home.
                NavigateRating();
                HomeFromResults();
            }

            // Back and forth between cars without opening the menu.
            if (!paused && Gamepad.current != null && Gamepad.current.selectButton.wasPressedThisFrame)
            {
                NextView(true);
            }

            // Song keys run whether or not a keyboard exists.
            SongKeys();

            // The touch keyboard is given the current name draft or join code while either is
            // being typed.
            if (TypingName)
            {
                TouchUi.Typing(nameDraft, 1);
            }
            else if (TypingCode)
            {
                TouchUi.Typing(joinCode, 2);
            }

            // Everything below needs a keyboard, so the gamepad D-pad zoom below is also skipped
            // without one.
            if (keyboard == null)
            {
                return;
            }

            // While typing, the keyboard goes only to the text, so no hotkey below fires.
            if (TypingName)
            {
                EditName();
                return;
            }

            if (TypingCode)
            {
                EditCode();
                return;
            }

            if (keyboard.vKey.wasPressedThisFrame)
            {
                ToggleSound();
            }
            if (keyboard.f1Key.wasPressedThisFrame)
            {
                showControls = !showControls;
            }
            if (keyboard.tKey.wasPressedThisFrame && arena.Traffic != null)
            {
                arena.Traffic.SetOn(!arena.Traffic.On);
                // Mirrored into the static so the choice outlives this arena.
                PrototypeArena.TrafficOn = arena.Traffic.On;
                Callout(arena.Traffic.On ? Loc.T("TRAFFIC ON") : Loc.T("TRAFFIC OFF"), Color.white, false,
                    arena.Traffic.On ? Loc.T("Civilian cars take to the streets") : Loc.T("The streets are yours"));
            }
            var big = Application.isEditor || Debug.isDebugBuild;
            // Only the editor and debug builds switch arenas from the keyboard.
            if (big && !paused && !NetSession.InMatch && !PrototypeArena.Cruising && keyboard.f2Key.wasPressedThisFrame)
            {
                if (ArenaChoices > 1)
                {
                    // Scenes with their own catalog cycle in-scene; otherwise the next scene loads.
                    arena.Catalog.Select(arena.Catalog.SelectedIndex + 1);
                    UnityEngine.SceneManagement.SceneManager.LoadScene(
                        UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
                }
                else if (UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings > 1)
                {
                    // Wraps to the first scene after the last, e.g. with 3 scenes index 2 loads
                    // index 0.
                    UnityEngine.SceneManagement.SceneManager.LoadScene(
                        (UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex + 1)
                        % UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings);
                }
            }
            if (keyboard.nKey.wasPressedThisFrame
                || (!paused && Gamepad.current != null && Gamepad.current.dpad.down.wasPressedThisFrame))
            {
                NextMapZoom();
            }
            if (big && !paused && !NetSession.InMatch && keyboard.pKey.wasPressedThisFrame && arena.Session != null)
            {
                // Cycles even car counts: 3 gives (1 + 1) × 2 = 4, 4 gives 6, 7 gives 8, and 8 or
                // more returns to 2.
                PrototypeArena.ChooseCars(arena.Session.Participants.Count >= 8
                    ? 2
                    : (arena.Session.Participants.Count / 2 + 1) * 2);
                UnityEngine.SceneManagement.SceneManager.LoadScene(
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            }
            if (big && !paused && !NetSession.InMatch && keyboard.mKey.wasPressedThisFrame && arena.Session != null)
            {
                // The mode steps through underlying values 0 to 3 and wraps from 3 back to 0.
                PrototypeArena.ChooseMode((GameMode)(((int)arena.Session.Rules.Mode + 1) % 4));
                UnityEngine.SceneManagement.SceneManager.LoadScene(
                    UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            }
            // View cycling is blocked while the studio is shown.
            if (keyboard.cKey.wasPressedThisFrame && !StudioShown)
            {
                NextView(true);
            }
            if (keyboard.oKey.wasPressedThisFrame && arena.News != null)
            {
                ToggleNews();
            }
            if (keyboard.kKey.wasPressedThisFrame)
            {
                ToggleMusic();
            }
            if (keyboard.jKey.wasPressedThisFrame)
            {
                CycleUnderglow();
            }

            if (keyboard.uKey.wasPressedThisFrame && arena.Weather != null)
            {
                NextWeather(true);
            }

            if (!paused && !NetSession.InMatch && keyboard.lKey.wasPressedThisFrame)
            {
                var look = arena.NextLook();
                // A negative result means there is no other look, so nothing reloads.
                if (look >= 0)
                {
                    // Looks are baked into the arena, so changing one starts it again.
                    arena.ChooseLook(look);
                    styleSwitched = true;
                    UnityEngine.SceneManagement.SceneManager.LoadScene(
                        UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
                }
            }
        }

        public PauseMenu Menu
        {
            get { return menu; }
        }
        public bool Paused
        {
            get { return paused; }
        }
        /// <summary>
        /// Every call closes settings, after restoring the player's own styling if they were open.
        /// </summary>
        void SetPaused(bool value)
        {
            paused = value;
            if (settingsOpen)
            {
                WearOwnStyling();
            }

            settingsOpen = false;

            // Onlines keep rolling; there is nothing to pause, and freezing their clock would
            // hand everyone else the match.
            var hold = paused && !NetSession.InMatch && !PrototypeArena.Cruising;
            // Only an offline, non-cruising pause freezes time and audio; unpausing always
            // restores scale 1.
            Time.timeScale = hold ? 0f : 1f;
            AudioListener.pause = hold;

            if (paused)
            {
                // The menu is opened only when pausing, not when resuming.
                OpenMenu();
            }
        }

        /// <summary>
        /// Losing focus pauses only an unfinished offline match driven by a local human, outside
        /// the editor and batch mode; while cruising it returns to the front door instead.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (focused || paused || Application.isEditor || Application.isBatchMode || arena == null || arena.Session == null || NetSession.InMatch)
            {
                return;
            }

            if (PrototypeArena.Cruising)
            {
                BeginFrontDoor();
                return;
            }

            var session = arena.Session;

            if (session.Participants.Count <= LocalPlayer
                || session.Participants[LocalPlayer].Controller != ControllerType.LocalHuman
                || session.Phase == MatchPhase.MatchEnded)
            {
                return;
            }

            SetPaused(true);
        }


        /// <summary>
        /// Whether the rules card should be showing; pure so a test can check the gate.
        /// </summary>
        public static bool ShowsRules(bool seen, MatchPhase phase, double elapsed)
        {
            // The capture pause shows the card at any time, the countdown only before 10 s: 9.5
            // gives true, 10 gives false. Once seen it never shows.
            return !seen && (phase == MatchPhase.CapturePause || (phase == MatchPhase.Countdown && elapsed < 10));
        }

        /// <summary>
        /// How long the player has effectively not moved while trying to.
        /// </summary>
        public static float StuckTime(float stuckFor, bool trying, float speed, float dt)
        {
            // Time accumulates only while trying at speed below 1. E.g. stuckFor 2.9, dt 0.2,
            // speed 0.5 gives 3.1, and any speed of 1 or more resets it to 0.
            return trying && Mathf.Abs(speed) < 1f ? stuckFor + dt : 0f;
        }


        /// <summary>A controller being plugged or unplugged must not read as the player asking to quit.</summary>
        void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // A keyboard swapped in must be the one that types names and codes.
            if (device is Keyboard && change == InputDeviceChange.Added && Keyboard.current != typingKeyboard)
            {
                // The old keyboard is unsubscribed first so only one keyboard feeds typed text.
                if (typingKeyboard != null)
                {
                    typingKeyboard.onTextInput -= OnTextInput;
                }
                typingKeyboard = Keyboard.current;
                if (typingKeyboard != null)
                {
                    typingKeyboard.onTextInput += OnTextInput;
                }
            }

            // Past this point only a gamepad being removed or disconnected matters.
            if ((change != InputDeviceChange.Removed && change != InputDeviceChange.Disconnected) || !(device is Gamepad))
            {
                return;
            }

            // Pausing here applies only when the player is on a pad, offline, and not already
            // paused.
            if (paused || arena == null || arena.Session == null || !PlayerDevice.Pad || NetSession.InMatch)
            {
                return;
            }

            var session = arena.Session;

            if (session.Participants.Count <= LocalPlayer
                || session.Participants[LocalPlayer].Controller != ControllerType.LocalHuman
                || session.Phase == MatchPhase.MatchEnded)
            {
                return;
            }

            SetPaused(true);
        }

        void OnGUI()
        {
            // Allocations on this thread are measured around Draw; the finally block still counts
            // them if Draw throws.
            var before = System.GC.GetAllocatedBytesForCurrentThread();
            try
            {
                Draw();
            }
            finally
            {
                var delta = System.GC.GetAllocatedBytesForCurrentThread() - before;
                Allocated += delta;
                // Once set by any allocating frame it stays true; nothing here clears it.
                Counted |= delta > 0;
            }
        }

        void Draw()
        {
            // The profiler scope ends when Draw returns, on every path.
            using var profile = HudMarker.Auto();
            if (arena.Session == null)
            {
                return;
            }

            // Scale never goes below 1, so screens shorter than the reference height are not
            // shrunk; layout sizes below are in scaled units.
            hudScale = Mathf.Max(1f, Screen.height / ReferenceHeight);
            screenWidth = Screen.width / hudScale;
            screenHeight = Screen.height / hudScale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(hudScale, hudScale, 1f));

            // Styles are built on the first draw, with a null text style marking that they are not
            // built yet.
            if (text == null)
            {
                CreateStyles();
            }

            var session = arena.Session;

            if (worldMapOpen || seasonOpen)
            {
                // The view draws itself full screen.
                return;
            }

            // The HUD is drawn only on Repaint events, not layout or input passes, and never at
            // the front page or while cruising.
            if (Event.current.type == EventType.Repaint
                && (!paused || !menu.Front)
                && !PrototypeArena.Cruising)
            {
                DrawHud(session);
            }

            // Returning here keeps the results controls from drawing under the pause menu.
            if (paused)
            {
                DrawPause();
                return;
            }

            if (session.Phase == MatchPhase.MatchEnded)
            {
                var top = screenHeight / 2f + resultsHeight - 50f;
                var quitX = screenWidth / 2f;

                // IMGUI results controls are a fallback used only without a results view
                // controller.
                if (resultsViewController == null)
                {
                    if (GUI.Button(new Rect(quitX - 110f, top, 220f, 40f), Loc.T("Home"), button))
                    {
                        GoHome();
                    }

                    var hint = RatingOn
                        ? PlayerDevice.Pad ? "  ·  D-pad rates" : "  ·  Arrows rate"
                        : "";
                    GUI.Label(new Rect(0f, top + 46f, screenWidth, 22f),
                        (PlayerDevice.Pad ? Loc.T("A home") : Loc.T("Enter home")) + hint, centredSmall);
                }

                if (RatingOn && resultsViewController == null)
                {
                    // Beside the button once there is room.
                    var slot = quitX + 230f + 16f;
                    // The rating panel needs 380 plus a 16 margin past slot, which is quitX + 246.
                    // At width 1280 only 378 remains, so it goes below the button; at 1300 there
                    // is 388, so it sits beside it.
                    if (screenWidth - slot - 16f >= 380f)
                    {
                        DrawRating(slot, screenHeight / 2f - 90f, 380f);
                        return;
                    }
                    DrawRating(quitX - 190f, top + 78f, 380f);
                }
            }
        }
    }
}
