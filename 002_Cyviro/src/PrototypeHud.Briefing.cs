/*
 * Builds and draws the HUD's briefing, coaching and overlay chrome. Per-mode rule lines feed the
 * rules panel, and the steal and threat lines are cached behind integer keys. The ram tip and the
 * rules briefing are each marked as read in Preferences, so they show at most once per install.
 * The world map is created on first use, and its answers come back through MapAnswered to choose a
 * place and start a match. The UIToolkit overlay holds the version line and the cruise hint, which
 * ShowVersion and ShowCruiseHint refresh only when their inputs change.
 */
using Cyviro.Core;
using Cyviro.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>The preference key under which a mode's briefing counts as read; the flag modes share one.</summary>
        public static string RulesKey(GameMode mode) => mode == GameMode.FreeForAll || mode == GameMode.Teams ? "Cyviro.SeenRules" : $"Cyviro.SeenRules.{mode}";

        /// <summary>
        /// Every case shown returns four lines, and Hitball's come from BallBriefing. DrawRules
        /// places them 25 px apart from 42 px down a 150 px box, so four lines end at 142 px. The
        /// pad flag changes only the Drag shift line.
        /// </summary>
        public static string[] Briefing(MatchRules rules, bool pad)
        {
            switch (rules.Mode)
            {
                case GameMode.Wreck:
                    // Duration is in seconds and is divided by 60.0 for the "{0:0}" format, so 300
                    // s shows as "5 minutes".
                    return new[] { Loc.T("<b>Wreck</b> the others: every hit does damage by how hard it lands."), Loc.T("Damage you deal scores, a final blow <b>+25</b>; double in the <b>hot zone</b>."), Loc.T("Wrecked, you are back in 5 s. Pickups bring armour, repairs and mines."), Loc.F("Most points in <b>{0:0} minutes</b> wins.", rules.Duration / 60.0) };
                case GameMode.LastCarRunning:
                    return new[] { Loc.T("Wreck the others and <b>keep running</b>: the last car left wins."), Loc.T("The area closes round the <b>hot zone</b>: outside the red line you lose health."), Loc.T("A wrecked car comes back as a <b>ghost</b>, out of the fight."), Loc.T("Every wreck scores a point for each car still running.") };
                case GameMode.Throwdown:
                case GameMode.ThrowdownCity:
                    return new[] { Loc.T("<b>Throw them off</b> the floating island: push, ram, pulse. Nothing breaks."), Loc.T("It <b>melts from its edge</b>: when a ring turns red, get inside it."), Loc.F("A fall brings you back <b>once</b>; the second is out. Throwing a car off: <b>+{0}</b>.", 3), Loc.T("Every car out: +1 to each still up. The <b>last car on the island</b> wins.") };
                case GameMode.Sprint:
                case GameMode.Circuit:
                    // Sprint and Circuit share the last three lines. StealSpeed goes through
                    // "{0:0.#}", so 12.0 reads "12" and 12.5 reads "12.5".
                    return new[] { rules.Mode == GameMode.Sprint ? Loc.T("Race to the finish through every <b>checkpoint</b>, in order.") : Loc.T("Race the <b>laps</b> through every checkpoint, in order."), Loc.T("Follow the <b>magenta</b> beacon and arrows; the finish is <b>gold</b>."), Loc.F("Hit a car at <b>{0:0.#} m/s</b> or more to steal its boost.", rules.StealSpeed), Loc.T("First home wins.") };
                case GameMode.Drift:
                    return new[] { Loc.T("Drift the course alone for <b>points</b>: faster and wider scores more."), Loc.T("An unbroken drift raises the multiplier, up to <b>x5</b>."), Loc.T("Drive straight a moment to bank it; a wall or a car loses it."), Loc.T("Points a metre of course earn the <b>medal</b>.") };
                case GameMode.Drag:
                    // With a pad the shift line names the shoulder button; otherwise "Space" is
                    // passed in as the format argument.
                    return new[] { Loc.T("One on one down the strip: gas on <b>GO</b>, not before."), pad ? Loc.T("Shift up with <b>the right shoulder</b> just before the redline.") : Loc.F("Shift up with <b>{0}</b> just before the redline.", "Space"), Loc.T("A quick start and well-timed shifts are worth metres."), Loc.T("First over the line wins.") };
                case GameMode.Hitball:
                    return BallBriefing(rules, pad);
                case GameMode.Zombies:
                    return new[] { Loc.F("Run down the <b>walking dead</b> for points: <b>{0:0} minutes</b>. Most points wins.", rules.Duration / 60.0), Loc.T("Kills within 3 s chain: every five raise the multiplier, up to <b>x5</b>."), Loc.T("Grabbers cling: turn hard or boost. Orange <b>bombers</b> run at you and blow up: run them down first."), Loc.T("Gold <b>brutes</b> and the magenta <b>behemoth</b> bounce you back: boost into them.") };
                default:
                    // The flag modes and every other mode not listed land here. Teams reads "the
                    // other team" and the rest "everyone else". A ScoreLimit of 0 or below
                    // switches the last line to most captures at full time.
                    return new[] { Loc.T("Race to the <b>yellow flag</b> and drive through it."), Loc.T("Carry it to the <b>green drop zone</b>: that is a capture."), rules.Mode == GameMode.Teams ? Loc.F("The other team is after it. Hit its car at <b>{0:0.#} m/s</b> or more and the flag is yours.", rules.StealSpeed) : Loc.F("Everyone else is after it. Hit its car at <b>{0:0.#} m/s</b> or more and the flag is yours.", rules.StealSpeed), rules.ScoreLimit > 0 ? Loc.F("First to <b>{0}</b> captures wins. Hit the one who robbed you to take it back.", rules.ScoreLimit) : Loc.T("Most captures when time runs out wins.") };
            }
        }

        /// <summary>
        /// Once per install: when a rival holds the flag and the local player's car is within 35 m of it,
        /// a callout tells the player to ram the carrier.
        /// </summary>
        void CoachRam()
        {
            // Returns unless all of these hold: the tip is not yet seen this session, a match is
            // in play, a rival who is not a teammate carries the flag, vehicles exist, and the
            // local participant is a local human. The preference is read last and stored in
            // ramTipSeen, so once it reads true the later calls stop at the first check without
            // reading it again.
            if (ramTipSeen || !(arena.Session is { InPlay: true } m && m.CarrierId is int carrier && carrier != LocalPlayer && !m.AreTeammates(LocalPlayer, carrier) && arena.Vehicles != null) || m.Participants.Count <= LocalPlayer || m.Participants[LocalPlayer].Controller != ControllerType.LocalHuman || (ramTipSeen = Preferences.Flag("Cyviro.SeenRamTip", false)))
                return;
            // CarrierId.Value is the same value bound to carrier in the guard above.
            var gap = arena.Vehicles[m.CarrierId.Value].transform.position - arena.Vehicles[LocalPlayer].transform.position;
            // Compares squares to avoid a square root. A gap of (30, 0, 20) gives 900 + 400 =
            // 1300, which is more than 35² = 1225, so the tip waits.
            if (gap.sqrMagnitude > 35f * 35f)
                return;
            // Sets both the field and the stored preference, so the tip stays hidden for the rest
            // of the session and in later runs.
            ramTipSeen = true;
            Preferences.Set("Cyviro.SeenRamTip", true);
            Callout(Loc.T("RAM THE CARRIER"), FlagColor, true, Loc.F("Hit them at {0:0.#} m/s or more and the flag is yours",
                m.Rules.StealSpeed));
        }

        // Cached lines: rebuilt only when what they show changes.
        string StealLine(int carrier)
        {
            // Any missing vehicle, motor or body for either car yields an empty line rather than a
            // partial one.
            var s = arena.Session;
            if (arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer || arena.Vehicles.Count <= carrier
                || arena.Vehicles[LocalPlayer] == null || arena.Vehicles[carrier] == null
                || arena.Vehicles[LocalPlayer].Motor == null || arena.Vehicles[carrier].Motor == null
                || arena.Vehicles[LocalPlayer].Motor.Body == null || arena.Vehicles[carrier].Motor.Body == null)
                return "";
            // The base steal speed is scaled by the local player's StealThreshold multiplier, so
            // 10 m/s × 1.2 gives 12 m/s.
            var stealSpeed = s.Rules.StealSpeed * s.Multiplier(LocalPlayer, Stat.StealThreshold);
            var mine = arena.Vehicles[LocalPlayer].Motor.Body; var theirs = arena.Vehicles[carrier].Motor.Body;
            var gap = theirs.position - mine.position;
            // Past 60 m a closing speed means little, so the line shows the threshold and, when
            // carrierToZone is 0 or more, how far the carrier is from the drop zone.
            if (gap.sqrMagnitude > 60f * 60f)
            {
                // Packs the threshold in tenths, times 131072, together with the zone-distance key
                // into one int. A threshold of 12.0 contributes 120 × 131072 = 15728640, and the
                // text is rebuilt only when the packed key changes.
                if (ramLine.Stale(Mathf.RoundToInt((float)stealSpeed * 10f) * 131072 + DistanceKey(carrierToZone)))
                    ramLine.Set(carrierToZone >= 0
                        ? Loc.F("Ram at {0:0.#}+ m/s closing speed to steal · {1} is {2} from the drop zone",
                            (float)stealSpeed, Name(carrier), ZoneText())
                        : Loc.F("Ram at {0:0.#}+ m/s closing speed to steal", (float)stealSpeed));
                return ramLine.Text;
            }
            // The relative velocity is projected onto the direction to the carrier and clamped at
            // zero, so cars drawing apart read 0. For example, a local car at (20,0,0), the
            // carrier at (5,0,0) and a gap along +x give 15 m/s.
            var closing = Mathf.Max(0f, Vector3.Dot(mine.linearVelocity - theirs.linearVelocity, gap.normalized));
            var enough = closing >= stealSpeed;
            // Packs the shown speed, the threshold in tenths and the enough bit. A shown speed of
            // 15 with a 12.0 threshold and enough true gives (15×1024+120)×2+1 = 30961.
            if (stealLine.Stale((Shown(closing) * 1024 + Mathf.RoundToInt((float)stealSpeed * 10f)) * 2 + (enough ? 1 : 0)))
                stealLine.Set(Loc.F("Closing at {0} · {1:0.#}+ steals",
                    Paint($"{Shown(closing)} m/s", enough ? ZoneColor : SoftColor), (float)stealSpeed));
            return stealLine.Text;
        }

        // The nearest rival within 60 m, by name and distance; the route hint otherwise.
        string ThreatLine()
        {
            var s = arena.Session;
            // With no local car to measure from, the route hint stands in.
            if (arena.Vehicles == null || arena.Vehicles.Count <= LocalPlayer || arena.Vehicles[LocalPlayer] == null || arena.Vehicles[LocalPlayer].Motor == null || arena.Vehicles[LocalPlayer].Motor.Body == null)
                return Loc.T("Follow the green route on the map");
            var from = arena.Vehicles[LocalPlayer].Motor.Body.position;
            VehicleActor nearest = null; float nearestSqr = float.PositiveInfinity;
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                var b = arena.Vehicles[i];
                // Skips empty slots, the local car and teammates, so only rivals count toward the
                // nearest.
                if (b == null || b.Motor == null || b.Motor.Body == null || b.ParticipantId == LocalPlayer || s.AreTeammates(LocalPlayer, b.ParticipantId))
                    continue;
                var delta = (b.Motor.Body.position - from)
                ; var sqr = delta.sqrMagnitude;
                if (sqr < nearestSqr)
                { nearestSqr = sqr; nearest = b; }
            }
            // With no rival found, or the nearest at 60 m or more, the line falls back to the
            // route hint.
            if (nearest == null || nearestSqr >= 60f * 60f)
                return Loc.T("Follow the green route on the map");
            var distanceI = Shown(Mathf.Sqrt(nearestSqr));
            // The key keeps the low four bits of the id times 1024 plus the shown metres.
            // Participant 3 at 42 m gives 3×1024+42 = 3114.
            if (threatLine.Stale((nearest.ParticipantId & 15) * 1024 + distanceI))
                threatLine.Set(Loc.F("{0} is {1} m away",
                    Paint(Name(nearest.ParticipantId), LossColor), distanceI));
            return threatLine.Text;
        }

        /// <summary>The event feed down the right edge: each line fades out over the last 1.5 of its 9 seconds.</summary>
        void DrawFeed()
        {
            // The feed starts 144 px down. Each line takes 26 px: a 24 px pill and a 2 px gap.
            float y = 144f;
            for (int i = 0; i < feedLines.Count; i++)
            {
                var entry = feedLines[i];
                // Ages use unscaled time, so lines keep fading while a pause holds timeScale at 0.
                var age = Time.unscaledTime - entry.Item2;
                // Expired lines stay in the list but take no slot, so the lines after them move
                // up.
                if (age > 9f)
                    continue;
                // Full alpha until age 7.5 s, then linear to zero at 9 s. At age 8.25 s, (9 −
                // 8.25) / 1.5 gives 0.5.
                var fade = Mathf.Clamp01((9f - age) / 1.5f);
                var box = new Rect(screenWidth - 20f - FeedWidth, y, FeedWidth, 24f);
                Pill(box, default, 0.85f * fade);
                GUI.color = new Color(1f, 1f, 1f, fade);
                GUI.Label(new Rect(box.x, box.y, box.width - 8f, box.height), entry.Item1, feed);
                // Resets the tint so drawing after the feed is not faded.
                GUI.color = Color.white;
                y += 26f;
            }
            // Records where the feed ends, for use as a layout position.
            feedBottom = y;
        }

        /// <summary>
        /// Keeps the Briefing result and rebuilds it only when Loc.Version differs from the value
        /// it was built with.
        /// </summary>
        string[] RulesLines()
        {
            if (rulesLanguage == Loc.Version)
                return rulesLines;
            rulesLanguage = Loc.Version;
            return rulesLines = Briefing(arena.Session.Rules, PlayerDevice.Pad);
        }


        void DrawRules(MatchSession session)
        {
            // Once the briefing is read, nothing more is checked or drawn.
            if (rulesSeen)
                return;
            if (!ShowsRules(false, session.Phase, session.Elapsed))
            {
                // Out of its window during the countdown: the briefing counts as read.
                if (session.Phase == MatchPhase.Countdown) { rulesSeen = true; Preferences.Set(rulesKey, true); }
                return;
            }
            // When hudViewController exists, this panel is not drawn.
            if (hudViewController != null)
                return;
            // A 600×150 box, centred horizontally and starting 30 px below mid-screen.
            var box = new Rect((screenWidth - 600f) / 2f, screenHeight / 2f + 30f, 600f, 150f);
            // During the countdown the panel fades out between elapsed 8.5 s and 10 s; at 9.25 s,
            // (10 − 9.25) / 1.5 gives 0.5. Other phases draw at full alpha.
            var alpha = session.Phase == MatchPhase.Countdown ? Mathf.Clamp01((10f - (float)session.Elapsed) / 1.5f) : 1f;
            Panel(box, TelemetryAmber, alpha, true);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // The heading reads as a first-match notice only when firstMatch holds and bot
            // difficulty is the default value.
            Shadowed(new Rect(box.x, box.y + 10f, 600f, 26f), firstMatch && BotDriver.Difficulty == default ? Loc.T("FIRST MATCH // EASY BOTS") : Loc.T("RULES // BRIEFING"), heading, TelemetryAmber, alpha, 1.5f);
            var lines = RulesLines();
            for (int i = 0; i < lines.Length; i++)
                GUI.Label(new Rect(box.x + 24f, box.y + 42f + i * 25, 552f, 24f), lines[i], text);
            GUI.color = Color.white;
        }

        void DrawControls(MatchSession session)
        {
            // A ball in the arena switches the strip to ball controls.
            var carry = arena.Ball != null;
            var pad = PlayerDevice.Pad;
            // While paused the strip sits above the footer; otherwise it sits at the screen
            // bottom.
            var pausedBottom = paused ? screenHeight - FooterHeight : screenHeight;
            // When minimal is false only the small hint pill is drawn; when it is true the full
            // two-line strip is drawn. While paused, the strip needs the menu to end more than 62
            // px above the strip's bottom.
            bool minimal = showControls || (paused && menuBottom < pausedBottom - 62f);
            if (!minimal)
            {
                // A 138 px pill centred horizontally, 26 px above the bottom edge.
                var pill = new Rect((screenWidth - 138f) * 0.5f, pausedBottom - 26f, 138f, 20f);
                MicroPill(pill, NeonCyan, 0.85f);
                Shadowed(new Rect(pill.x, pill.y + 2f, pill.width, 16f), pad ? Loc.T("<b>Start</b>  MENU") : Loc.T("<b>F1</b>  CONTROLS"),
                    centredSmall, NeonCyanGlow, 1f, 1f);
                return;
            }
            // Full alpha when asked for or paused, softer over the race.
            var alpha = showControls || paused ? 1f : 0.8f;
            // An 840×46 strip 60 px above the bottom holds two 20 px rows, at 57 px and 37 px
            // above it.
            var strip = new Rect(16f, pausedBottom - 60f, 840f, 46f);
            Pill(strip, TelemetryAmber, alpha * 0.92f);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            if (carry)
            {
                GUI.Label(new Rect(28f, pausedBottom - 57f, 820f, 20f), BallControls(pad), small);
                GUI.Label(new Rect(28f, pausedBottom - 37f, 820f, 20f), pad ? Loc.T("The menu chooses the place, cars, mode and look") : Loc.T("The menu (Esc) chooses the place, cars, mode and look"), small);
            }
            else if (pad)
            {
                // The power-up button is appended only when the arena has pickups.
                GUI.Label(new Rect(28f, pausedBottom - 57f, 820f, 20f), Loc.T("Stick drive · South boost · West handbrake · RT overdrive · LT thrusters (power-up) · RB + stick in the air · North recover") + (arena.Pickups != null ? " · " + Loc.T("East power-up") : "") + " · " + Loc.T("LB look back · Start menu"), small);
                GUI.Label(new Rect(28f, pausedBottom - 37f, 820f, 20f), Loc.T("The menu chooses the place, cars, mode and look"), small);
            }
            else
            {
                // Optional parts are appended for mouse steering, pickups, traffic and weather.
                // The map label reads "auto" only when mapZoom is 0.
                GUI.Label(new Rect(28f, pausedBottom - 57f, 820f, 20f), Loc.T("WASD / arrows drive") + (HumanDriver.MouseSteering ? " " + Loc.T("(mouse steers)") : "") + " · " + Loc.T("Shift boost · F overdrive · Space handbrake · G thrusters (power-up) · Space + arrows in the air · R recover") + (arena.Pickups != null ? " · " + Loc.T("E power-up") : "") + " · " + Loc.T("Z look back · Esc menu · V sound · J underglow") + (arena.Traffic != null ? " · " + Loc.T("T traffic") : "") + (arena.Weather != null ? " · " + Loc.T("U weather") : "") + " · " + Loc.F("N map {0}", mapZoom == 0 ? Loc.T("auto") : Loc.T("the whole place")) + " · " + Loc.T("C camera · F1 hide"), small);
                // "Tab arena" shows when there is more than one arena choice or more than one
                // scene in the build.
                GUI.Label(new Rect(28f, pausedBottom - 37f, 820f, 20f), Loc.T("The menu (Esc) chooses the place, cars, mode and look; or straight away: M FFA/teams · P cars") + (ArenaChoices > 1 || SceneManager.sceneCountInBuildSettings > 1 ? " · " + Loc.T("Tab arena") : "") + (StyleChoices > 1 ? " · " + Loc.T("L style") : ""), small);
            }
            GUI.color = Color.white;
        }

        /// <summary>Plays an interface sound through the HUD, when there is one.</summary>
        public static void PlayUi(AudioClip clip, float volume = 0.5f)
        {
            // With no HUD instance the call does nothing.
            if (instance != null)
                instance.PlayUiSound(clip, volume);
        }

        public void PlayUiSound(AudioClip clip, float volume = 0.5f)
        {
            // Nothing plays for a null clip, with HUD sound off, or while the arena is muted.
            if (clip == null || !soundOn || PrototypeArena.Muted)
                return;
            // The source is added on first use. spatialBlend 0 keeps it flat 2D, and
            // ignoreListenerPause lets it keep playing after BeginFrontDoor pauses the
            // AudioListener.
            if (uiAudio == null)
            {
                uiAudio = gameObject.AddComponent<AudioSource>();
                uiAudio.playOnAwake = false;
                uiAudio.spatialBlend = 0f;
                uiAudio.ignoreListenerPause = true;
            }
            // Scales by the HUD volume over 4. A call at 0.5 with volume 4 plays at 0.5; with
            // volume 2 it plays at 0.25.
            uiAudio.PlayOneShot(clip, volume * (this.volume / 4f));
        }

        // ---- World map --------------------------------------------------------------------------

        WorldMapViewController WorldMapView()
        {
            // Built once and reused; later calls return the same controller.
            if (worldMap != null)
                return worldMap;

            worldMap = new GameObject("WorldMapUI").AddComponent<WorldMapViewController>();
            worldMap.transform.SetParent(transform, false);
            worldMap.Initialize(this);
            // Both callbacks are wired here, so answers from the map reach MapAnswered.
            worldMap.CatalogAt = CatalogPlaceAt;
            worldMap.Answered = MapAnswered;
            return worldMap;
        }

        public void OpenWorldMap()
        {
            PlayUi(ProceduralSounds.UiSelect, 0.6f);
            var map = WorldMapView();

            // Centre on the chosen place when it has a position; otherwise show the whole catalog.
            var place = arena.Catalog != null && arena.Catalog.Arenas.Length > 0
                ? arena.Catalog.Arenas[Mathf.Clamp(menu.Place, 0, arena.Catalog.Arenas.Length - 1)] : null;
            var focus = place != null ? place.Origin : Vector2.zero;
            // An origin of exactly zero is treated as having no position; that case opens the
            // whole catalog at 2.8 rather than centring at 11.2.
            if (focus != Vector2.zero)
                map.Open(false, true, arena.Catalog,
                    focus.x, focus.y, 11.2f, -1);
            else
                map.Open(false, true, arena.Catalog, null, null, 2.8f, -1);
            // Clears home picking, so MapAnswered handles answers from this map as place choices.
            pickingHome = false;
            worldMapOpen = true;
        }

        public void CloseWorldMap()
        {
            PlayUi(ProceduralSounds.UiBack);
            worldMapOpen = false;
            // The null check covers a map that was never created.
            worldMap?.Close();
        }

        void MapAnswered(int answer)
        {
            // An answer of 0 or more is a catalog index and −2 keeps the current place. While
            // picking home, both go to HomePicked instead and the map is not closed here.
            if (pickingHome && (answer >= 0 || answer == -2)) { HomePicked(answer); return; }
            pickingHome = false;
            if (answer >= 0)
            {
                // Clears any custom-arena override, so the catalog place chosen next is used.
                PrototypeArena.CustomArenaOverride = null;
                menu.ChoosePlace(answer);
            }
            if (answer == -2)
                menu.KeepPlace();
            CloseWorldMap();
            // Any other negative answer only closes the map; only a chosen or kept place starts a
            // match.
            if (answer >= 0 || answer == -2)
                StartMatch();
        }

        // ---- UIToolkit chrome (version line + cruise hint) --------------------------------------

        bool UpdateOffered { get => arena.Updates != null && Updater.Offers(arena.Updates.State); }

        /// <summary>
        /// True while a move is offered or any move stage is under way.
        /// </summary>
        bool MoveOffered { get => arena.Updates != null && (arena.Updates.MoveOffered || arena.Updates.Moving != Updater.MoveStage.None); }

        /// <summary>
        /// Builds the UIToolkit overlay: the version line in the top-right corner and the cruise hint
        /// along the bottom, then the street sign.
        /// </summary>
        void BuildVersionLabel()
        {
            // A separate UIDocument with sorting order 200, so this overlay sorts above documents
            // with a lower order.
            var versionDocument = new GameObject("VersionUI").AddComponent<UIDocument>();
            versionDocument.transform.SetParent(transform, false);
            versionDocument.panelSettings = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            versionDocument.sortingOrder = 200f;
            var root = versionDocument.rootVisualElement;
            // With no root, both labels stay null, so ShowVersion and ShowCruiseHint return at
            // once.
            if (root == null)
                return;
            // Ignores picking, so the full-screen overlay does not take clicks meant for what lies
            // under it.
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            // Pins all four edges to 0, so the root fills the screen.
            root.style.right = root.style.bottom = root.style.top = root.style.left = 0;
            var sheet = Resources.Load<StyleSheet>("UI/SynthwaveTokens");
            // The style sheet is optional; without it, the labels keep their inline styles.
            if (sheet != null)
                root.styleSheets.Add(sheet);

            versionLabel = new Label { pickingMode = PickingMode.Ignore };
            versionLabel.style.position = Position.Absolute;
            versionLabel.style.right = 16f;
            versionLabel.style.top = 8f;
            versionLabel.style.fontSize = 11f;
            versionLabel.style.letterSpacing = 1f;
            versionLabel.style.unityTextAlign = TextAnchor.UpperRight;
            root.Add(versionLabel);

            // The cruise hint: stretched across the screen, its text centred.
            cruiseHint = new Label { pickingMode = PickingMode.Ignore };
            cruiseHint.style.position = Position.Absolute;
            // Setting left and right to 0 stretches the label across the screen, so the centred
            // text sits mid-screen.
            cruiseHint.style.right = cruiseHint.style.left = 0;
            cruiseHint.style.bottom = 34f;
            cruiseHint.style.unityTextAlign = TextAnchor.MiddleCenter;
            cruiseHint.style.fontSize = 15f;
            cruiseHint.style.letterSpacing = 3f;
            cruiseHint.style.color = new Color(0.92f, 0.95f, 1f);
            cruiseHint.AddToClassList("f-b");
            root.Add(cruiseHint);

            // The street sign is added to the same root, so it shares the sheet and the
            // ignore-picking setting.
            MakeStreetSign(root);
        }

        void ShowCruiseHint()
        {
            if (cruiseHint == null)
                return;
            // State 0 hides the hint, 1 shows autopilot and 2 shows the player driving with a
            // countdown. Outside cruising, or while paused or on the map, the state stays 0.
            var shown = (State: 0, Seconds: 0, Pad: PlayerDevice.Pad, Language: Loc.Version);
            string line;
            if (PrototypeArena.Cruising && !paused && !worldMapOpen)
            {
                var car = arena.Vehicles.Count > LocalPlayer ? arena.Vehicles[LocalPlayer] : null;
                // The driver components are looked up again only when the local car changes, not
                // on every call.
                if (car != cruiseCar)
                {
                    cruiseCar = car;
                    cruiseDriver = car != null ? car.GetComponent<CruiseDriver>() : null;
                    cruiseHuman = cruiseDriver != null ? cruiseDriver.GetComponent<HumanDriver>() : null;
                }
                // The Home phase hides the hint. A player-driven car with a HumanDriver shows the
                // countdown, and anything else shows the autopilot line.
                shown.State = cruiseDriver != null && cruiseDriver.State == CruiseDriver.Phase.Home ? 0 : cruiseDriver != null && cruiseDriver.PlayerDriving && cruiseHuman != null ? 2 : 1;
                if (shown.State == 2)
                    shown.Seconds = Mathf.CeilToInt(5f - (Time.unscaledTime - cruiseHuman.LastInput));
            }
            var want = shown;
            // The tuple also holds the pad flag and Loc.Version, so a device switch or a
            // Loc.Version change rebuilds the line even if the state is unchanged.
            if (want == cruiseHintShown)
                return;
            cruiseHintShown = shown;
            var key = shown.Pad ? "START" : "TAB";
            line = shown.State == 0 ? null : shown.State == 2
                ? Loc.F("YOU DRIVE  ·  AUTOPILOT IN {0}  ·  {1}  MENU", shown.Seconds, key)
                : Loc.F("AUTOPILOT  ·  DRIVE TO TAKE THE WHEEL  ·  {0}  MENU", key);
            cruiseHint.text = line ?? "";
            // A null line hides the label entirely instead of leaving an empty strip.
            cruiseHint.style.display = line == null ? DisplayStyle.None : DisplayStyle.Flex;
        }

        void ShowVersion()
        {
            if (versionLabel == null)
                return;
            // No version is offered unless UpdateOffered holds.
            var offered = UpdateOffered ? arena.Updates.Offered : null;
            // The text is rebuilt only when the offered version or Loc.Version changes.
            if (offered == versionOffered && versionLanguage == Loc.Version)
                return;
            versionOffered = offered;
            versionLanguage = Loc.Version;
            versionLabel.text = "CYVIRO " + Application.version + (offered == null ? "" : " · " + Loc.F("UPDATE {0} IN SETTINGS", offered))
                + "  ·  © OPENSTREETMAP CONTRIBUTORS";
            // Quiet grey by default; amber when an update is waiting.
            versionLabel.style.color = offered == null ? new Color(0.62f, PopupStack, 0.7f, 0.7f) : new Color(1f, 0.72f, 0f);
        }

        /// <summary>
        /// The front door: the run is paused, settings are closed and the menu opens; outside cruising,
        /// time and audio stop too.
        /// </summary>
        void BeginFrontDoor()
        {
            paused = true;
            // settingsOpen is read before it is cleared, so WearOwnStyling runs only when settings
            // were actually open.
            if (settingsOpen)
                WearOwnStyling();
            settingsOpen = false;
            // Cruising keeps time and audio running. Otherwise both stop, and UI sounds still play
            // because their source ignores the listener pause.
            if (!PrototypeArena.Cruising)
            {
                Time.timeScale = 0f;
                AudioListener.pause = true;
            }
            OpenMenu(true);
        }
    }
}
