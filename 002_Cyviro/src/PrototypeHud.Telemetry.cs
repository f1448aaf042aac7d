/*
 * Draws the local player's telemetry cluster, stunt and ghost-run alerts and hyperspeed streaks,
 * and supplies formatting helpers for distances, counters, team letters and video-setting rows.
 * Awake loads stored preferences into difficulty, camera, sound and volume state before anything
 * draws. Start subscribes to arena events, device changes and keyboard text input, decides whether
 * the rules briefing and an easy first match apply, and in play mode builds the menu, HUD, pause,
 * results and settings overlays as children of this object. OnDestroy removes those subscriptions
 * and destroys the generated textures. Drawing uses immediate-mode GUI: each element sets
 * GUI.color and resets it to white, and cached text lines are rebuilt only when a rounded key
 * changes.
 */
using Cyviro.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Index of the local participant, used into both arena.Vehicles and Session.Participants;
        /// callers check the list count before indexing with it.
        /// </summary>
        private int LocalPlayer { get { return arena.LocalParticipant; } }

        public int LocalPlayerIndex { get { return LocalPlayer; } }
        public PrototypeArena ArenaComponent { get { return arena; } }
        public bool IsSoundOn { get { return soundOn; } }
        public int CurrentVolume { get { return volume; } }
        public MainMenuViewController MainMenuUI { get { return mainMenuViewController; } }
        public HudViewController HudUI { get { return hudViewController; } }

        /// <summary>
        /// Zero when no catalog is loaded, so a picker sees no choices instead of a null
        /// dereference.
        /// </summary>
        private int ArenaChoices { get { return arena.Catalog != null ? arena.Catalog.Arenas.Length : 0; } }
        private int StyleChoices { get { return arena.Looks != null ? arena.Looks.Length : 0; } }

        /// <summary>
        /// Unpauses first, then swaps the main menu for the HUD; the null checks matter because the
        /// controllers exist only after Start has run in play mode.
        /// </summary>
        public void ResumeFromFrontDoor()
        {
            SetPaused(false);
            if (mainMenuViewController != null) mainMenuViewController.SetVisible(false);
            if (hudViewController != null) hudViewController.SetVisible(true);
        }

        private void Awake()
        {
            // Set in Awake so other components can reach this HUD during their own Start;
            // OnDestroy clears it only if it still points here.
            instance = this;
            arena = GetComponent<PrototypeArena>();
            useGUILayout = false;
            // Stored values are clamped before use so a bad saved number cannot become an
            // out-of-range enum; a stored difficulty of 9 becomes Levels - 1.
            mapZoom = Mathf.Clamp(Preferences.Number("Cyviro.MapView"), 0, 1);
            BotDriver.Difficulty = (BotDriver.Level)Mathf.Clamp(Preferences.Number("Cyviro.Difficulty", 1), 0, BotDriver.Levels - 1);
            // A camera view already chosen this session wins; only when Chosen is null does the
            // stored view, clamped to 0..3, apply.
            ChaseCamera.Mode = ChaseCamera.Chosen ?? (ChaseCamera.View)Mathf.Clamp(Preferences.Number("Cyviro.CameraView"), 0, 3);
            soundOn = Preferences.Flag("Cyviro.Sound", true);
            // Volume runs 1..4 and defaults to 4; silence is carried by soundOn instead, which is
            // why LevelSteps reports 0 notches when sound is off.
            volume = Mathf.Clamp(Preferences.Number("Cyviro.Volume", 4), 1, 4);
            musicOn = Preferences.Flag("Cyviro.Music", true);
            // Runs after both soundOn and volume are read, so it applies the loaded pair.
            ApplyVolume();
            mouseSensitivity = Mathf.Clamp(HumanDriver.MouseSensitivity, 50, 200);
        }

        private void Start()
        {
            // Disabling here stops Update and OnGUI and returns before any subscription;
            // OnDestroy's later removals of handlers never added are harmless in C#.
            if (PrototypeArena.Unseen) { enabled = false; return; }
            // The front door and a match get different screenshot routines, and only when a folder
            // is set.
            if (MenuShotsFolder != null) StartCoroutine(PrototypeArena.AtFrontDoor ? MenuShots() : MatchShots());
            arena.HitResolved += OnHit;
            arena.WreckDamaged += OnWreckDamaged;
            arena.HordeKilled += OnHordeKilled;
            arena.GoalScored += OnGoal;
            InputSystem.onDeviceChange += OnDeviceChange;
            // Keeps the exact keyboard it subscribed to, so OnDestroy unsubscribes that same
            // device even if Keyboard.current has changed since.
            typingKeyboard = Keyboard.current;
            if (typingKeyboard != null) typingKeyboard.onTextInput += OnTextInput;
            seenEvents = arena.Session.RecordedEvents;
            // Beginner only when the participant list reaches the local index and that slot is a
            // local human; anyone else is treated as having seen the rules.
            bool beginner = arena.Session.Participants.Count > LocalPlayer && arena.Session.Participants[LocalPlayer].Controller == ControllerType.LocalHuman;
            rulesKey = RulesKey(arena.Session.Rules.Mode);
            rulesSeen = !beginner || Preferences.Flag(rulesKey);
            // First match needs all three: briefing unseen, a zero match count and no stored
            // difficulty. It then overrides the difficulty Awake loaded with Easy.
            firstMatch = !rulesSeen && Preferences.Number("Cyviro.Matches") == 0 && !Preferences.Has("Cyviro.Difficulty");
            if (firstMatch) BotDriver.Difficulty = BotDriver.Level.Easy;
            rulesLines = Briefing(arena.Session.Rules, PlayerDevice.Pad);
            // Records the localisation version the briefing lines were built under, next to those
            // lines.
            rulesLanguage = Loc.Version;
            // Baseline for the local vehicle's recovery value, read before any frame draws.
            lastRecovery = arena.Vehicles[LocalPlayer].LastRecovery;
            // One-shot callout for a style switched before this scene; the flag is cleared right
            // after so it is shown once.
            if (styleSwitched && arena.Look != null) Callout(Loc.Upper(Loc.T(arena.Look.Title)), Color.white, false, PlayerDevice.Pad ? Loc.T("Chosen in the menu") : Loc.F("{0} switches style", "L"));
            styleSwitched = false;
            matchLog = GetComponent<MatchLog>();
            string origin = arena.Arena != null ? arena.Arena.Attribution : "";
            // Keeps the attribution text before the first " (", so "A (B)" becomes "A"; a string
            // starting with " (" has bracket 0 and is kept whole.
            int bracket = origin.IndexOf(" (");
            mapCredit = bracket > 0 ? origin.Substring(0, bracket) : origin;
            versionLine = VersionLine(Application.version, Debug.isDebugBuild);
            // The separator is added only when there is a map credit, so the footer never ends in
            // a dangling dot.
            menuFooter = string.IsNullOrEmpty(mapCredit) ? versionLine : versionLine + "  ·  " + mapCredit;
            // The overlay objects are built only in play mode; each is parented without keeping
            // world position and initialised with this HUD.
            if (Application.isPlaying)
            {
                GameObject menuGo = new GameObject("MainMenuOverlayUI");
                menuGo.transform.SetParent(transform, false);
                mainMenuViewController = menuGo.AddComponent<MainMenuViewController>();
                mainMenuViewController.Initialize(this);

                GameObject hudGo = new GameObject("HudOverlayUI");
                hudGo.transform.SetParent(transform, false);
                hudViewController = hudGo.AddComponent<HudViewController>();
                hudViewController.Initialize(this);
                // Map colours are pushed into the HUD overlay only when an arena component was
                // found.
                if (arena != null) hudViewController.SetMapColours(MapColours.Panel, MapColours.Frame);
                BuildVersionLabel();

                pauseViewController = new GameObject("PauseOverlayUI").AddComponent<PauseViewController>();
                pauseViewController.transform.SetParent(transform, false);
                pauseViewController.Initialize(this);

                resultsViewController = new GameObject("ResultsOverlayUI").AddComponent<ResultsViewController>();
                resultsViewController.transform.SetParent(transform, false);
                resultsViewController.Initialize(this);

                settingsViewController = new GameObject("SettingsOverlayUI").AddComponent<SettingsViewController>();
                settingsViewController.transform.SetParent(transform, false);
                settingsViewController.Initialize(this);

                StartBeta();
            }

            // The front-door setup runs after the overlays exist, because it works through them.
            if (PrototypeArena.AtFrontDoor) BeginFrontDoor();

            // Opens the home picker only for a player launch that is not cruising; the argument is
            // true when no home is chosen yet.
            if (PrototypeArena.AtFrontDoor && PrototypeArena.PlayerLaunch && !PrototypeArena.Cruising) OpenHomePicker(!Home.Chosen);
        }

        /// <summary>
        /// An empty version shows "?" so the line never ends in a bare "Cyviro ".
        /// </summary>
        public static string VersionLine(string version, bool development) { return "Cyviro " + (string.IsNullOrEmpty(version) ? "?" : version) + (development ? " · " + Loc.T("development build") : ""); }

        private void OnDestroy()
        {
            // Clears the shared instance only if it is still this, so a newer HUD's registration
            // is not wiped.
            if (instance == this) instance = null;
            ChaseCamera.Showcase = false;
            // Unpauses on teardown so the paused state does not outlive the HUD.
            if (paused) SetPaused(false);
            // Each handler added in Start is removed against the same arena reference.
            if (arena != null) arena.HitResolved -= OnHit;
            if (arena != null) arena.WreckDamaged -= OnWreckDamaged;
            if (arena != null) arena.HordeKilled -= OnHordeKilled;
            if (arena != null) arena.GoalScored -= OnGoal;
            if (edgeGlow != null) Destroy(edgeGlow);
            InputSystem.onDeviceChange -= OnDeviceChange;
            if (typingKeyboard != null) typingKeyboard.onTextInput -= OnTextInput;
            // Every generated texture is destroyed here; null entries, never built, are skipped.
            foreach (Texture2D t in new Texture2D[]{arrow, flagIcon, diamond, panelTexture, panelHover, solidTexture, disc, needle, glowDot, pillTexture, microPillTexture, revSegment, activeRowTexture, arcTexture, powerupHexCyan, powerupHexMagenta, speedoBgTexture, menuCardNormalTexture, menuCardActiveTexture, logoUnderlineTexture, lightningIcon})
                if (t != null) Destroy(t);
            DestroyMap();
        }

        // -----------------------------------------------------------------
        // Cyberpunk Tokyo Racing Speedometer HUD Cluster
        // -----------------------------------------------------------------
        private void DrawTelemetry(MatchSession session)
        {
            // Nothing is drawn until the local vehicle exists and has a motor.
            if (arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer) return;
            VehicleMotor m = arena.Vehicles[LocalPlayer].Motor;
            if (m == null) return;

            // The cluster sits 24 px from the right and 18 px from the bottom; on a 1920×1080
            // screen it starts at x 1556, y 924.
            float w = 340f, h = 138f;
            float x = screenWidth - w - 24f;
            float y = screenHeight - h - 18f;
            Rect cluster = new Rect(x, y, w, h);

            // Draw background
            if (speedoBgTexture != null) { 
                GUI.color = new Color(1f, 1f, 1f, 0.94f); 
                GUI.DrawTexture(cluster, speedoBgTexture); 
                GUI.color = Color.white; 
            }
            else { Panel(cluster, NeonCyan, 0.9f); }

            // Calculate metrics
            float kmh = Mathf.Abs(m.Speed) * 3.6f;
            // m/s times 3.6 gives km/h; floored at 1 so the division below cannot be by zero. At
            // 25 m/s against a 50 m/s boost top speed, the fraction is 90/180 = 0.5.
            float topKmh = Mathf.Max(1f, m.Tuning.BoostTopSpeed * 3.6f);
            float topFraction = Mathf.Clamp01(kmh / topKmh);
            // Near the top (above 85%) or with burnout charge over 0.8, shake swings between 0.3
            // and 1.0; otherwise it is 0.
            float shake = topFraction > 0.85f || m.BurnoutCharge > 0.8f ? Mathf.Sin(Time.time * 24f) * 0.35f + 0.65f : 0f;
            bool boosting = m.Boosting;

            // Draw RPM Ball-key needle indicator
            int liveKeys = Mathf.RoundToInt(topFraction * 20f);
            // Twenty segments: liveKeys lights the first N, so a 0.5 fraction lights 10.
            for (int i = 0; i < 20f; i++)
            {
                float f = i / 20f;
                bool lit = i < liveKeys;
                // The last four segments (i 16..19, f ≥ 0.8) are the red zone, tinted magenta
                // whether lit or not.
                bool redline = f >= 0.8f;
                Color segCol;
                if (!lit)
                {
                    segCol = redline ? new Color(NeonMagenta.r, NeonMagenta.g, NeonMagenta.b, 0.15f) : new Color(NeonCyan.r, NeonCyan.g, NeonCyan.b, 0.12f);
                }
                else if (redline)
                {
                    segCol = Color.Lerp(NeonMagenta, Color.white, shake * 0.8f);
                }
                else if (boosting)
                {
                    segCol = Color.Lerp(NeonCyan, NeonViolet, f);
                }
                else
                {
                    // Cyan to glow across f 0..0.65, then glow toward magenta. Red zone takes f ≥
                    // 0.8, so the second lerp peaks at i = 15: (0.75 - 0.65)/0.15 ≈ 0.67.
                    segCol = f < 0.65f ? Color.Lerp(NeonCyan, NeonCyanGlow, f / 0.65f) : Color.Lerp(NeonCyanGlow, NeonMagenta, (f - 0.65f) / 0.15f);
                }

                // Keys are 12 px wide on a 15.2 px pitch; the last ends at 18 + 19×15.2 + 12 ≈ 319
                // px, inside the 340 px cluster.
                Rect key = new Rect(x + 18f + (i * 15.2f), y + 12f, 12f, 14f);
                GUI.color = segCol;
                GUI.DrawTexture(key, revSegment != null ? revSegment : Texture2D.whiteTexture);
            }
            GUI.color = Color.white;

            // Scale labels
            Shadowed(new Rect(x + 18f, y + 28f, 14f, 12f), "0", telemetrySub, CyberMuted, 0.75f);
            // Scale marks sit under segments 0, 5, 10, 15 and 19; the last is nudged 4 px left and
            // drawn in magenta.
            Shadowed(new Rect(x + 18f + 5f * 15.2f, y + 28f, 14f, 12f), "2", telemetrySub, CyberMuted, 0.75f);
            Shadowed(new Rect(x + 18f + 10f * 15.2f, y + 28f, 14f, 12f), "4", telemetrySub, CyberMuted, 0.75f);
            Shadowed(new Rect(x + 18f + 15f * 15.2f, y + 28f, 14f, 12f), "6", telemetrySub, CyberMuted, 0.75f);
            Shadowed(new Rect(x + 18f + 19f * 15.2f - 4f, y + 28f, 14f, 12f), "8", telemetrySub, NeonMagenta, 0.85f);
            Shadowed(new Rect(x + w - 74f, y + 28f, 60f, 12f), "x1000 RPM", telemetrySub, CyberSub, 0.7f);

            // Draw Speed numeral
            int shownKmh = Shown(kmh);
            // The speed string is rebuilt only when the rounded km/h changes, not every frame.
            if (speedLine.Stale(shownKmh)) speedLine.Set(shownKmh.ToString());
            Shadowed(new Rect(x + 30f, y + 36f, 140f, 52f), speedLine.Text, clusterSpeedStyle, Color.white, 1f, 2f);
            Shadowed(new Rect(x + 116f, y + 84f, HealthBarWidth, 14f), "KM/H", clusterUnitStyle, NeonCyan, 0.9f);

            // Draw Gear indicator
            string gear = VehiclePresentation.GearOf(m);
            Shadowed(new Rect(x + 230f, y + 36f, ThreatRange, 14f), Loc.T("GEAR"), clusterUnitStyle, CyberSub, 0.9f);
            // The gear colour follows boosting, matching the bar colours below.
            Shadowed(new Rect(x + 224f, y + 46f, 64f, 48f), gear, clusterGearStyle, boosting ? NeonMagentaGlow : NeonCyanGlow, 1f, 2f);

            // Up-shift pulsing alert arrow
            if (topFraction > 0.88f || m.BurnoutCharge > 0.85f)
            {
                // A faster pulse than the segment shake; it drives both the colour blend and the
                // alpha.
                float pulse = Mathf.Sin(Time.time * 28f) * 0.35f + 0.65f;
                Shadowed(new Rect(x + 288f, y + 54f, 54f, 14f), Loc.T("▲ SHIFT"), telemetrySub, Color.Lerp(NeonMagenta, Color.white, pulse), pulse);
            }

            // Draw Nitro Boost energy gauge
            float boostFrac = m.Tuning.BoostCapacity > 0f ? Mathf.Clamp01(m.BoostEnergy / m.Tuning.BoostCapacity) : 0f;
            // The fraction is 0 when capacity is not positive, avoiding a divide by zero; 37.4
            // units of 50 shows "75%".
            int shownPct = Mathf.RoundToInt(boostFrac * 100f);
            // As with speed, the percent text is rebuilt only when the rounded value changes.
            if (boostPctLine.Stale(shownPct)) boostPctLine.Set(shownPct + "%");
            Shadowed(new Rect(x + 18f, y + 104f, 64f, 16f), Loc.T("⚡ BOOST"), telemetrySub, boosting ? Color.white : NeonCyan, 0.95f);
            DrawHorizontalBar(new Rect(x + 86f, y + 108f, 184f, 8f), boostFrac, boosting ? NeonMagenta : NeonCyan);
            Shadowed(new Rect(x + 276f, y + 104f, 44f, 16f), boostPctLine.Text, telemetryVal, Color.white, 0.95f);

            // Overdrive special gauge (Cyber-Neon)
            VehicleActor playerActor = arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer ? arena.Vehicles[LocalPlayer] : null;
            // The overdrive bar is skipped entirely when the vehicle has no ability component.
            VehicleOverdrive ability = playerActor != null ? playerActor.Overdrive : null;
            if (ability != null)
            {
                // While active the bar shows time left over a 5 s span, 2.5 s left filling half;
                // otherwise it shows charge.
                float abFrac = ability.Active ? Mathf.Clamp01(ability.TimeRemaining / 5f) : ability.Charge;
                Color abCol = ability.Active ? Color.Lerp(NeonMagentaGlow, Color.white, Mathf.Sin(Time.time * 16f) * 0.5f + 0.5f) : (ability.Charge >= 0.99f ? NeonMagentaGlow : new Color(NeonMagenta.r, NeonMagenta.g, NeonMagenta.b, 0.5f));
                DrawHorizontalBar(new Rect(x + 18f, y + 118f, 304f, 4f), abFrac, abCol);
                // The ready prompt appears at charge ≥ 0.99 and only while inactive; once active
                // the ability name replaces it.
                if (ability.Charge >= 0.99f && !ability.Active)
                {
                    float ready = Mathf.Sin(Time.time * 8f) * 0.3f + 0.7f;
                    // The prompt names the trigger on a pad and the F key otherwise.
                    string rt = PlayerDevice.Pad ? Loc.T("RT OVERDRIVE") : Loc.T("F OVERDRIVE");
                    Shadowed(new Rect(x + 18f, y + 122f, 304f, 12f), rt, telemetrySub, NeonMagentaGlow, ready);
                }
                else if (ability.Active)
                {
                    Shadowed(new Rect(x + 18f, y + 122f, 304f, 12f), ability.AbilityName, telemetrySub, Color.white);
                }
            }

            // Micro-pill legend row
            bool sl = m.Sliding, br = m.Braking, lq = m.RearLoose;
            // Three indicators along the bottom 12 px, each lit while the matching motor flag is
            // true.
            float pillY = y + h - 12f;
            Shadowed(new Rect(x + 18f, pillY, 32f, 10f), "TCS", telemetrySub, sl ? NeonCyanGlow : CyberMuted, 0.85f);
            Shadowed(new Rect(x + 54f, pillY, 32f, 10f), "ABS", telemetrySub, br ? NeonCyanGlow : CyberMuted, 0.85f);
            Shadowed(new Rect(x + 90f, pillY, 32f, 10f), "ESP", telemetrySub, lq ? NeonCyanGlow : CyberMuted, 0.85f);
        }
        
        /// <summary>
        /// Only one alert is shown per frame, by priority: an active combo (returns early), then
        /// two-wheeling, slingshot ready, drafting, burnout over 0.15, then the ghost run.
        /// </summary>
        private void DrawStuntAlerts(VehicleMotor motor, float x, float y, float width)
        {
            VehicleActor playerActor = arena != null && arena.Vehicles != null && arena.Vehicles.Count > LocalPlayer ? arena.Vehicles[LocalPlayer] : null;
            if (playerActor != null && playerActor.Combo != null && playerActor.Combo.IsActive)
            {
                StuntCombo combo = playerActor.Combo;
                int mult = combo.Multiplier;
                // Colour steps at multipliers 3, 4 and 5+; 5 and above also pulses.
                Color alertCol = mult >= 5 ? NeonCyanGlow : (mult >= 4 ? NeonMagenta : (mult >= 3 ? TokyoAmber : NeonCyan));
                // The thin bar under the pill shrinks with the combo's remaining time over a 3 s
                // span.
                float timeFrac = Mathf.Clamp01(combo.RemainingTime / 3f);
                
                float pulse = mult >= 5 ? Mathf.Sin(Time.time * 20f) * 0.25f + 0.75f : 1f;
                Pill(new Rect(x - 20f, y, width + 40f, 22f), alertCol, 0.92f * pulse);
                
                DrawHorizontalBar(new Rect(x - 15f, y + 19f, (width + 30f) * timeFrac, 2f), 1f, Color.white);
                
                // Packs multiplier and score into one key: ×3 with 1250 points gives 301250. Keys
                // stay distinct while the score is under 100000.
                int comboBucket = mult * 100000 + combo.ComboScore;
                if (comboLine.Stale(comboBucket)) comboLine.Set(mult >= 5 ? Loc.T("★ 5x MAX COMBO ★") : Loc.F("★ {0}x COMBO · {1} PTS", mult, combo.ComboScore));
                Shadowed(new Rect(x - 20f, y + 2f, width + 40f, 18f), comboLine.Text, telemetrySub, Color.white, pulse);
                return;
            }

            if (motor.TwoWheeling)
            {
                // A negative side value shows the left-pointing arrow.
                string side = motor.TwoWheelSide < 0 ? Loc.T("◀ 2-WHEEL LEAN") : Loc.T("2-WHEEL LEAN ▶");
                Pill(new Rect(x, y, width, 18f), NeonCyan, 0.85f);
                Shadowed(new Rect(x, y + 1f, width, 16f), side, telemetrySub, Color.white);
            }
            else if (motor.SlingshotReady)
            {
                float p = Mathf.Sin(Time.time * 24f) * 0.3f + 0.7f;
                Pill(new Rect(x, y, width, 18f), NeonCyanGlow, p * 0.9f);
                Shadowed(new Rect(x, y + 1f, width, 16f), Loc.T("SLINGSHOT READY >>>"), telemetrySub, Color.white, p);
            }
            else if (motor.Drafting)
            {
                Pill(new Rect(x, y, width, 18f), NeonCyan, 0.8f);
                Shadowed(new Rect(x, y + 1f, width, 16f), Loc.T("DRAFTING SLIPSTREAM"), telemetrySub, Color.white, 0.95f);
            }
            else if (motor.BurnoutCharge > 0.15f)
            {
                Pill(new Rect(x, y, width, 18f), NeonMagenta, 0.85f);
                Shadowed(new Rect(x, y + 1f, width, 16f), Loc.T("BURNOUT LAUNCH // OVERHEAT"), telemetrySub, NeonMagentaGlow);
            }
            // The arcade delivery: show the run being beaten — a live delta against your own best.
            else if (arena != null && arena.Ghost != null && arena.Ghost.IsRunning)
            {
                bool has = arena.Ghost.HasBestRun;
                if (has)
                {
                    float delta = arena.Ghost.SplitDelta; // negative = under the line
                    // Buckets to tenths to match the one-decimal text: a delta of -1.24 s gives
                    // -12, so the line changes only when the shown digit does.
                    int bucket = Mathf.RoundToInt(delta * 10f);
                    if (ghostSplitLine.Stale(bucket))
                    {
                        // A delta of exactly zero shows "-", as if under the best run.
                        string sign = delta <= 0f ? "-" : "+";
                        ghostSplitLine.Set(Loc.F("GHOST DELTA  {0}{1:0.0}s  ·  BEST {2:0.0}s", sign, Mathf.Abs(delta), arena.Ghost.BestTime));
                    }
                    // Under the line reads cyan; over it, magenta.
                    Color col = delta <= 0f ? NeonCyan : NeonMagenta;
                    Pill(new Rect(x, y, width, 18f), col, 0.85f);
                    Shadowed(new Rect(x, y + 1f, width, 16f), ghostSplitLine.Text, telemetrySub, Color.white);
                }
                else
                {
                    Pill(new Rect(x, y, width, 18f), NeonCyan, 0.85f);
                    int seconds = Mathf.FloorToInt(arena.Ghost.CurrentRunTime);
                    // The +10000 offset keeps whole-second keys apart from delta buckets, so
                    // switching from a run without a best to one with a best forces a rebuild.
                    if (ghostSplitLine.Stale(seconds + 10000)) ghostSplitLine.Set(Loc.F("DELIVERY RUN  {0}s", seconds));
                    Shadowed(new Rect(x, y + 1f, width, 16f), ghostSplitLine.Text, telemetrySub, Color.white, 0.95f);
                }
            }
        }

        /// <summary>
        /// Draws a faint 12% white track, then the fill over it; fills at or under 0.01 draw no
        /// fill, and values over 1 are clamped.
        /// </summary>
        private void DrawHorizontalBar(Rect rect, float fill, Color fillColor)
        {
            GUI.color = new Color(1f, 1f, 1f, 0.12f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            if (fill > 0.01f) { Rect r = new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fill), rect.height); GUI.color = fillColor; GUI.DrawTexture(r, Texture2D.whiteTexture); }
            GUI.color = Color.white;
        }

        private void DrawHyperspeedStreaks()
        {
            float intensity = ChaseCamera.HyperspeedIntensity;
            // Nothing draws at intensity 0.05 or below, or while paused.
            if (intensity <= 0.05f || paused) return;
            float alpha = intensity * 0.38f;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            for (int i = 0; i < 6; i++)
            {
                // Six streaks 135 px apart fall at 950 px/s on unscaled time, so slowed game time
                // does not slow them; the modulo wraps them to the top.
                float sy = (Time.unscaledTime * 950f + i * 135f) % screenHeight;
                // Streak length grows with intensity, from 50 px toward 190 px at intensity 1,
                // mirrored on both edges.
                float sxL = 50f + 140f * intensity;
                Rect ls = new Rect(0f, sy, sxL, 1.5f);
                GUI.DrawTexture(ls, Texture2D.whiteTexture);
                Rect rs = new Rect(screenWidth - sxL, sy, sxL, 1.5f);
                GUI.DrawTexture(rs, Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// The plural pattern lets Loc.F pick the singular or plural phrase from the count.
        /// </summary>
        private static string Players(int count) { return Loc.F("{0, plural, one {# player} other {# players}}", count); }
        private static string Friends(int count) { return Loc.F("{0, plural, one {# friend} other {# friends}}", count); }

        /// <summary>
        /// A range to the nearest ten metres, kilometres past the first — "143 m" told the player
        /// a fact true to the centimetre at the cost of a constantly twitching line.
        /// </summary>
        public static string Distance(float metres)
        {
            // A negative distance gives an empty string. Under 1 km it rounds to tens (143 → "140
            // m"); from there it shows kilometres to one decimal.
            if (metres < 0f) return "";
            return metres < 1000f
                ? string.Format("{0:0} m", Mathf.Round(metres / 10f) * 10f)
                : string.Format("{0:0.0} km", metres / 1000f);
        }

        /// <summary>A counter's display unit: the value rounded half up.</summary>
        public static int Shown(float value) { return Mathf.FloorToInt(value + 0.5f); }

        /// <summary>A cache key for a distance: it changes only when the shown range does.</summary>
        public static int DistanceKey(float metres)
        {
            if (metres < 0f) return -1;
            // Matches Distance's precision: tens of metres below 1 km, hundreds above, offset by
            // 100000 so the ranges never share a key. 1260 m gives 100013, matching "1.3 km".
            return metres < 1000f ? Mathf.RoundToInt(metres / 10f) : (int)Mathf.Floor(metres / 100f + 0.5f) + 100000;
        }

        /// <summary>
        /// Rich-text label: upper-cased invariantly, bold and tinted with the colour's RGB hex,
        /// alpha dropped.
        /// </summary>
        private static string Tinted(string label, Color color) { return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + "><b>" + label.ToUpperInvariant() + "</b></color>"; }
        /// <summary>
        /// Letters wrap every 26 teams: team 27 gives "B".
        /// </summary>
        private static string TeamLetter(int team) { return ((char)('A' + team % 26)).ToString(); }
        /// <summary>
        /// Only the two video items toggle anything; any other item is ignored.
        /// </summary>
        private static void ToggleVideo(PauseMenu.Item item) { if (item == PauseMenu.Item.HitEffects) ScreenEffects.HitEffects = !ScreenEffects.HitEffects; if (item == PauseMenu.Item.Aberration) ScreenEffects.Aberration = !ScreenEffects.Aberration; }
        /// <summary>
        /// The video name, icon, detail and value helpers all return null for items that are not
        /// video settings.
        /// </summary>
        private static string VideoName(PauseMenu.Item item) { switch (item) { case PauseMenu.Item.Aberration: return Loc.T("CHROMATIC ABERRATION"); case PauseMenu.Item.HitEffects: return Loc.T("HIT EFFECTS"); } return null; }
        private static string VideoIcon(PauseMenu.Item item) { switch (item) { case PauseMenu.Item.Aberration: return "palette"; case PauseMenu.Item.HitEffects: return "sparkles"; } return null; }
        private static string VideoDetail(PauseMenu.Item item) { switch (item) { case PauseMenu.Item.Aberration: return Loc.T("A colour fringe at the screen's edges at speed and on a boost"); case PauseMenu.Item.HitEffects: return Loc.T("Sparks, shards, the freeze and the screen's flash when cars collide; the sound and the shake stay"); } return null; }
        private static string VideoValue(PauseMenu.Item item) { switch (item) { case PauseMenu.Item.Aberration: return ScreenEffects.Aberration ? Loc.T("On") : Loc.T("Off"); case PauseMenu.Item.HitEffects: return ScreenEffects.HitEffects ? Loc.T("On") : Loc.T("Off"); } return null; }

        /// <summary>How many notches a level row gets; the rest draw empty.</summary>
        private int LevelSteps(PauseMenu.Item item)
        {
            // Returns -1 for rows that are not level rows. Music and sound read 0 notches while
            // switched off; otherwise the stored or default level is used.
            switch (item)
            {
                case PauseMenu.Item.AmbientLevel: return Preferences.Number("Cyviro.AmbientVolume", 4);
                case PauseMenu.Item.MusicLevel: return musicOn ? Preferences.Number("Cyviro.MusicVolume", 3) : 0;
                case PauseMenu.Item.EffectsLevel: return Preferences.Number("Cyviro.EffectsVolume", 4);
                case PauseMenu.Item.Sound: return soundOn ? volume : 0;
                default: return -1;
            }
        }
    }
}
