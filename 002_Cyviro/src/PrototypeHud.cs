/*
 * Turns match events and wreck hits into HUD feedback for the local player, and declares the state
 * the rest of the HUD class works from. Announce switches on the event kind and compares the
 * event's two participant ids with LocalPlayer to choose a wording. Events about the local player
 * usually get a big callout and a screen flash, events about others get a smaller callout, and
 * most kinds also write a feed line. UseLine builds the detail line for a power-up from its effect
 * tags and a count of cars reached. The reachedByYou field carries that count between an
 * activation event and the hit events that follow it. OnWreckDamaged turns damage reports into
 * floating score popups at the damaged car.
 */
using Cyviro.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        const float PopupSeconds = 1.8f;
        const float FeedSeconds = 9f;
        const float FlashSeconds = 0.45f;
        const float PopupStack = 0.6f;
        const int FeedLines = 6;
        int seenEvents;
        /// <summary>
        /// Count of cars hit by the local player's latest power-up. Announce sets it to zero when
        /// that power-up is activated and adds one on each PowerUpHit thrown by the local player,
        /// so UseLine can show a running total.
        /// </summary>
        int reachedByYou;
        string calloutText;
        string calloutDetail;
        Color calloutColor;
        float calloutUntil;
        float calloutBorn;
        bool calloutBig;
        (string head, Color color, string sub)? waitingCallout;
        Color flashColor;
        float flashUntil;
        float flashStrength;
        float nextHitPopup;
        BetaPanel betaPanel;

        const float StreetSignFades = 0.25f;
        const float StreetSignRises = 10f;
        VisualElement streetSign;
        Label streetSignName, streetSignPlace;
        string streetShown;
        float streetShownAt;
        bool cameHome, goingOut, cameDown, arriving;

        Texture2D edgeGlow;

        static (string label, string next)[] padBallKeys;
        static (string label, string next)[] keyBallKeys;
        static string padBallControls;
        static string keyBallControls;
        public const float BallKeysSeconds = 20f;

        bool pickingHome;
        int jukeboxFocus;
        MusicVisualizer visualizer;
        public const string OpenDataUrl = "https://opendata.example/data";
        int licenceFocus;

        public const int LobbyCars = 4;
        bool lobbyOpen, lobbyOnline, lobbyReady;
        GameMode lobbyMode;
        float lobbyOpenedAt;
        int lobbyFocus;
        string lobbyFellBack;
        (VehicleEntry entry, int cosmetic, Loadout loadout, RimFinish rim) lobbyOwn;
        LobbyStage lobbyStage;
        LobbyViewController lobbyView;

        const float MarkerMargin = 56f;
        const float TagRange = 110f, AllyTagRange = 250f;
        const float PressureRange = 60f, ThreatRange = 50f;
        const float HealthBarWidth = 58f;
        const float PanelWidth = 330f;
        const float FeedWidth = 310f;

        bool showControls;
        const float RulesSeconds = 10f;
        bool rulesSeen;
        bool firstMatch;
        bool ramTipSeen;
        const float RamTipRange = 35f;
        string[] rulesLines;
        string rulesKey;
        const float ControlsSeconds = 25f;

        Vector2 menuMouse;
        Vector2Int menuStick;
        bool menuBack;
        float menuOpenedAt;
        float menuBottom;
        static bool styleSwitched;
        static PrototypeHud instance;
        AudioSource uiAudio;
        Cyviro.WorldMap.WorldMapViewController worldMap;
        bool worldMapOpen;
        Label versionLabel, cruiseHint;
        VehicleActor cruiseCar;
        CruiseDriver cruiseDriver;
        HumanDriver cruiseHuman;

        /// <summary>
        /// Indices of the front-menu cards. DriveCard to SettingsCard cover 0 to 4, and FrontCards
        /// is 5, one past the last index.
        /// </summary>
        public const int DriveCard = 0;
        public const int CustomCard = 1;
        public const int GarageCard = 2;
        public const int SeasonCard = 3;
        public const int SettingsCard = 4;
        public const int FrontCards = 5;
        static System.Action reloadInstead;
        static string menuShotsFolder;
        static bool menuShotsRead;
        const float FooterHeight = 24f;
        int frontCardFocus;
        int pauseMenuFocus;
        const int PauseRows = 5;

        const int MapPixels = 1024;
        const float MapSize = 244f;
        const float MapInset = 8f;
        const float CornerShare = 0.09f;
        const int MapZooms = 2;
        const float AutoNear = 288f;
        const float AutoFar = 680f;
        const float MapEase = 1.5f;
        Texture2D mapStreets;
        Texture2D mapRoute;
        Material mapMaterial;
        WorldLook mapLook;
        RaceRoute mapRace;
        Color32[] mapPixels;
        Vector2 mapCorner;
        float mapSide;
        RectInt routeBox;
        int mapZoom;

        bool modePickOpen;
        int modePickFocus;
        int multiplayerFocus;
        string multiplayerFocusKey;
        float nextFrontStatus;
        int musicState;
        MiniPlayerViewController miniPlayer;

        string[] names, painted, tags, allyTags, ghostTags;
        const float RouteInterval = 0.25f;
        Goal goal;
        Vector3 goalPosition;
        float nextRoute;
        int routeVersion = -1;
        Color routeColor;
        string localAddress;
        string joiningGame;
        UnityEngine.InputSystem.Keyboard typingKeyboard;
        bool hostFailed;
        float nextOnlineLook;
        bool editingName;

        (int filled, int seats, int beat, int bots, int starts,
            bool connecting, int focus, string notice, int language) quickKey;
        string quickNote;
        int quickFocus;
        int quickFilled;
        string routePlaceKey;

        RatingCard rating;
        int ratingWritten;
        Vector2Int ratingStick;
        bool awarded;
        (int Earned, int Level, float Fill, bool Up, int ToNext, string Note)? career;
        (string jam, float bestRaw, string dates, string pull)? season;
        long seasonBefore;
        int sentPeople;
        string league;
        string sentMatch;
        float playedSeconds, movingSeconds, movedMetres, airSeconds;
        float longestAir;
        const float MovingSpeed = 2f;

        string[] resultColumns;

        SeasonViewController seasonView;
        bool seasonOpen;
        (VehicleEntry car, int place, string dates) seasonShown;

        const int WindowWidth = 1280;
        const int WindowHeight = 800;
        ListScreen listScreen;
        bool settingsOpen;
        int settingsFocus;
        bool confirmRestart;
        GaragePreview garagePreview;
        string garagePreviewFor;
        const float ShopSaysFor = 3.5f;
        ShopState shopState;
        VehicleEntry shopCar;
        PauseMenu.Item shopRow;
        int shopLevel;
        int shopPrice;
        string shopWords;
        float shopSaidAt;

        GUIStyle text, small, clock, heading, callout, detail, titleStyle, banner, bannerDetail;
        GUIStyle marker, smallMarker, tagStyle, popupBig, popupSmall, feed, speed, scoreStyle, unit;
        GUIStyle centred, centredSmall, countdown, gearStyle, badgeStyle;
        GUIStyle streetTitle, streetSub, streetCompass, streetPill;
        GUIStyle telemetryLabel, telemetryVal, telemetryBigVal, telemetrySub, telemetryCardHeader;
        GUIStyle standingsRank, standingsName, standingsScore;
        GUIStyle assistOn, assistOff, activeRowStyle;
        string title;
        Texture2D arrow, flagIcon, diamond, needle, glowDot, revSegment, activeRowTexture, arcTexture;
        GUIStyle button, panel, solidPanel, pillStyle, microPillStyle;
        Texture2D panelTexture, panelHover, solidTexture, disc, pillTexture, microPillTexture;
        Font hudFont;
        GUIStyle menuRow, menuFocus, menuName, menuValue, menuCaption, frontTitle;
        GUIStyle pickerHint, pickerName, pickerCity, pickerFacts, pickerCard;
        GUIStyle logoTitleStyle, logoSubStyle, menuCardTitleStyle, menuCardSubStyle;
        GUIStyle clusterSpeedStyle, clusterUnitStyle, clusterGearStyle, radarDistrictStyle;
        GUIStyle matchPillStyle, matchWarningStyle;
        Texture2D powerupHexCyan, powerupHexMagenta, speedoBgTexture;
        Texture2D menuCardNormalTexture, menuCardActiveTexture, logoUnderlineTexture, lightningIcon;
        GUIStyle frontSubtitle;

        StreetTracker streetTracker;
        Cyviro.World.ArenaData currentArenaData;
        const float TriggerZoom = 4f;
        GaragePreview studio;
        GarageStudioViewController studioView;
        (string, int, Color) hallTinted;
        string carTinted;
        VehicleEntry studioCar;
        (int, PaintFinish, CarPattern, CarDecal, Color, Color) studioWorn;
        PauseMenu.Item studioRow;
        Vector2 peakGForce;
        float peakGTime;

        PrototypeArena arena;
        Camera view;
        const float ReferenceHeight = 800f;
        float screenWidth;
        float screenHeight;
        bool paused;
        bool soundOn;
        bool musicOn;
        float lastRecovery;
        const float StuckHintSeconds = 3f;
        float stuckFor;
        bool stuckHinted;
        MatchLog matchLog;
        string mapCredit;
        string versionLine;
        string menuFooter;
        string versionShown;
        float nextVersionShown;
        Vector3 lastVelocity;
        Vector2 smoothedGForce;
        MainMenuViewController mainMenuViewController;
        HudViewController hudViewController;
        PauseViewController pauseViewController;
        ResultsViewController resultsViewController;
        SettingsViewController settingsViewController;

        public static long Allocated;

        /// <summary>
        /// Builds the second callout line for a power-up, or null when nothing applies. Callers
        /// then fall back to other text. The checks run in a fixed order, so an earlier match hides
        /// every later one.
        /// </summary>
        static string UseLine(PowerUpDefinition powerUp, int reached)
        {
            if (powerUp == null) return null;

            // Any Effects entry tagged BlocksSteal wins outright and ignores reached. For example,
            // guard effects of 2.4s and 4.1s keep the larger value, 4.1, which rounds up to "4s".
            if (powerUp.Effects != null)
            {
                // Starts at zero, so only positive durations can raise it. A guard whose durations
                // are all zero or less still returns, and shows 0s.
                double longest = 0d;
                bool guards = false;
                for (int i = 0; i < powerUp.Effects.Count; i++)
                {
                    EffectDefinition effect = powerUp.Effects[i];
                    if ((effect.Tags & EffectTags.BlocksSteal) != 0)
                    {
                        guards = true;
                        if (effect.Duration > longest) longest = effect.Duration;
                    }
                }
                if (guards)
                    return Loc.F("Nobody can take the flag for {0}s", new object[]{Mathf.CeilToInt((float)longest)});
            }

            // Both flags come from ReachEffects, the effects applied to cars the power-up reaches.
            // They are only read by the Reach branch further down.
            bool shutsDown = false, spinsOut = false;
            if (powerUp.ReachEffects != null)
            {
                for (int i = 0; i < powerUp.ReachEffects.Count; i++)
                {
                    EffectDefinition effect = powerUp.ReachEffects[i];
                    if ((effect.Tags & EffectTags.PoweredDown) != 0) shutsDown = true;
                    if ((effect.Tags & EffectTags.Spinning) != 0) spinsOut = true;
                }
            }

            // Traps are settled before the Reach test, so they always get a line, even with no
            // Reach. With zero cars reached, the line says the trap was dropped. With any other
            // count, the spun-out count is shown.
            if (powerUp.Throws == PowerUpThrow.Trap)
            {
                if (reached != 0)
                    return Loc.F("{0, plural, one {# car spun out} other {# cars spun out}}", new object[]{reached});
                return Loc.T("Dropped behind you");
            }
            // A seeker that has reached a car gets fixed wording. With zero cars reached it falls
            // through to the Reach checks like any other power-up.
            if (powerUp.Throws == PowerUpThrow.Seeker && reached > 0)
                return Loc.T("Spun them out");
            // A power-up that has no reach, no guard effect and is not a trap gets no line.
            // Announce then fills one in itself.
            if (powerUp.Reach <= 0d) return null;
            // At activation Announce passes 0, so this branch shows the reach radius, for example
            // "Nobody within 25 m". Later hits replace it with a count.
            if (reached == 0)
                return Loc.F("Nobody within {0:0} m", new object[]{powerUp.Reach});
            // Shut-down wording comes before spin-out wording. A power-up with both tags that
            // reaches 3 cars reads "3 cars shut down".
            if (shutsDown)
                return Loc.F("{0, plural, one {# car shut down} other {# cars shut down}}", new object[]{reached});
            if (spinsOut)
                return Loc.F("{0, plural, one {# car spun out} other {# cars spun out}}", new object[]{reached});
            return Loc.F("{0, plural, one {# car thrown clear} other {# cars thrown clear}}", new object[]{reached});
        }

        static string SystemMark(Color color)
        {
            return Paint(Loc.T("[SYSTEM]"), color);
        }

        /// <summary>
        /// Returns null for a null id. Otherwise the id goes through Loc.C under "power-up" and is
        /// then upper-cased.
        /// </summary>
        internal static string PowerUpName(string id)
        {
            return id != null ? Loc.Upper(Loc.C("power-up", id)) : null;
        }

        /// <summary>
        /// For English the raw id is only lower-cased and Loc.C is not consulted. Every other
        /// language goes through Loc.C, and the result is not lower-cased. A null id gives null on
        /// the English path.
        /// </summary>
        static string PowerUpWord(string id)
        {
            if (Loc.Code != "en") return Loc.C("power-up", id);
            return id?.ToLowerInvariant();
        }

        /// <summary>
        /// Finds the first definition whose Id matches, skipping null slots, and returns its
        /// entry's colour. White is used when the id is empty, there is no arena or list, nothing
        /// matches, or EntryFor gives null.
        /// </summary>
        Color PowerUpColor(string id)
        {
            if (string.IsNullOrEmpty(id) || arena == null) return Color.white;
            var definitions = arena.PowerUpDefinitions;
            if (definitions != null)
            {
                for (int i = 0; i < definitions.Count; i++)
                {
                    if (definitions[i] != null && definitions[i].Id == id)
                        return arena.EntryFor(definitions[i])?.Color ?? Color.white;
                }
            }
            return Color.white;
        }

        /// <summary>
        /// Two perspective flags drive every case. The mine flag means the event's main participant
        /// is the local player. The atMe flag means the other participant is. Both use a lifted
        /// nullable comparison, so an event without that id compares against no value at all. Event
        /// kinds not listed in the switch produce nothing.
        /// </summary>
        void Announce(MatchEvent e)
        {
            int? who = e.ParticipantId;
            int? other = e.OtherParticipantId;
            bool mine = who == LocalPlayer;
            bool atMe = other == LocalPlayer;

            switch (e.Kind)
            {
                case MatchEventKind.FlagSpawned:
                    Feed(Loc.F("{0} {1} active", new object[]{SystemMark(NeonCyan), Paint(Loc.T("Flag"), FlagColor)}));
                    return;

                // Other cars' pickups get a role hint. If the carrier is an ally, the hint says to
                // protect them; otherwise it says to chase and ram.
                case MatchEventKind.FlagAcquired:
                    Feed(Loc.F("{0} {1} acquired flag", new object[]{SystemMark(NeonCyan), Who(who)}));
                    if (mine)
                    {
                        Callout(Loc.T("YOU HAVE THE FLAG"), FlagColor, true, Loc.T("Reach the green drop zone"));
                        Flash(FlagColor, 0.18f);
                        return;
                    }
                    Callout(Loc.F("{0} HAS THE FLAG", new object[]{Name(who)}), FlagColor, false,
                        Ally(who) ? Loc.T("Protect them: block their chasers") : Loc.T("Chase them and ram to steal it"));
                    return;

                // Here who is the thief and other is the car that lost the flag. The thief, the
                // victim and bystanders each get their own callout, and only the first two get a
                // flash.
                case MatchEventKind.FlagStolen:
                    Feed(Loc.F("{0} {1} intercepted flag from {2}", new object[]{SystemMark(NeonCyan), Who(who), Who(other)}));
                    if (mine)
                    {
                        Callout(Loc.T("STOLEN! GO!"), FlagColor, true, Loc.T("Reach the green drop zone"));
                        Flash(FlagColor, 0.3f);
                        return;
                    }
                    if (atMe)
                    {
                        Callout(Loc.F("{0} STOLE YOUR FLAG", new object[]{Name(who)}), LossColor, true, Loc.T("Ram them back"));
                        Flash(LossColor, 0.35f);
                        return;
                    }
                    Callout(Loc.F("{0} STOLE THE FLAG", new object[]{Name(who)}), FlagColor, false, Loc.F("from {0}", new object[]{Name(other)}));
                    return;

                // Here who holds the shield and other is the car that was blocked. Both sides are
                // told how long the shield still lasts, so the attacker knows whether to keep
                // pressing.
                case MatchEventKind.StealBlocked:
                {
                    Feed(Loc.F("{0} {1} shield blocked {2}", new object[]{SystemMark(ShieldColor), Who(who), Who(other)}));
                    // The remaining BlocksSteal time comes from the session and is rounded up to
                    // whole seconds, so 1.2s shows as 2. The value is 0 when the event has no main
                    // participant, which selects the "used up" or "gone now" wording.
                    int left = who.HasValue
                        ? Mathf.CeilToInt((float)arena.Session.EffectRemaining(who.Value, EffectTags.BlocksSteal)) : 0;
                    if (mine)
                    {
                        Callout(Loc.T("YOUR SHIELD HELD"), ShieldColor, true,
                            left > 0 ? Loc.F("Safe for {0}s more", new object[]{left}) : Loc.T("The shield is used up"));
                        Flash(ShieldColor, 0.25f);
                        return;
                    }
                    if (atMe)
                    {
                        Callout(Loc.T("BLOCKED BY A SHIELD"), ShieldColor, true,
                            left > 0 ? Loc.F("It lasts {0}s more: stay on them", new object[]{left}) : Loc.T("It is gone now: hit them again"));
                        return;
                    }
                    Callout(Loc.F("{0}'S SHIELD HELD", new object[]{Name(who)}), ShieldColor, false, null);
                    return;
                }

                // There is a single callout for both sides. It is big and in the loss colour only
                // when the local player dropped the flag.
                case MatchEventKind.FlagDropped:
                    Feed(Loc.F("{0} {1} dropped flag", new object[]{SystemMark(LossColor), Who(who)}));
                    Callout(mine ? Loc.T("YOU DROPPED THE FLAG") : Loc.F("{0} DROPPED THE FLAG", new object[]{Name(who)}),
                        mine ? LossColor : FlagColor, mine, null);
                    return;

                case MatchEventKind.FlagCaptured:
                    // A missing participant id falls back to 0 through GetValueOrDefault before
                    // the session is asked for the score shown in brackets.
                    Feed(Loc.F("{0} {1} delivered (+{2})", new object[]{SystemMark(ZoneColor), Who(who), arena.Session.ScoreFor(who.GetValueOrDefault())}));
                    if (mine)
                    {
                        Callout(Loc.T("DELIVERED! +1"), ZoneColor, true, null);
                        Flash(ZoneColor, 0.3f);
                        return;
                    }
                    // A capture by someone else is worded and coloured by allegiance. An ally's
                    // capture uses the zone colour, anyone else's uses the loss colour.
                    Callout(Ally(who) ? Loc.F("{0} SCORED FOR YOUR TEAM", new object[]{Name(who)}) : Loc.F("{0} SCORED", new object[]{Name(who)}),
                        Ally(who) ? ZoneColor : LossColor, false, null);
                    return;

                // Only the local player's pickups are announced. When hudViewController exists and
                // the power-up is known, only boost refills are shown, through ShowPickup, and
                // every other pickup ends here with no callout.
                case MatchEventKind.PowerUpCollected:
                {
                    if (!mine) return;
                    PowerUpDefinition picked = arena.PowerUpById(e.Detail);
                    string describe = arena.EntryFor(picked)?.Describe();
                    if (hudViewController != null && picked != null)
                    {
                        if (picked.RefillsBoost) hudViewController.ShowPickup(picked, describe, false);
                        return;
                    }
                    // Without the view controller, boost refills stay silent. Every other pickup,
                    // including an id the arena does not know, falls through to a text callout
                    // with a key prompt.
                    if (picked != null && picked.RefillsBoost) return;
                    // The prompt names the pad or keyboard button depending on PlayerDevice.Pad.
                    // Power-ups whose entry has a ChargeSeconds above zero ask the player to hold
                    // rather than press.
                    string key = PlayerDevice.Pad ? "[B]" : "[E]";
                    PowerUpEntry entry = arena.EntryFor(picked);
                    bool charges = entry != null && entry.ChargeSeconds > 0f;
                    string prompt = charges ? Loc.F("HOLD {0} TO CHARGE", new object[]{key}) : Loc.F("{0} TO ACTIVATE", new object[]{key});
                    Callout(Loc.F("{0} READY", new object[]{PowerUpName(e.Detail)}), PowerUpColor(e.Detail), false,
                        (string.IsNullOrEmpty(describe) ? Loc.T("READY") : describe) + " // " + prompt);
                    return;
                }

                // Other players' activations only write a feed line. The local player's activation
                // resets the reach count, builds an aim line and always flashes the power-up
                // colour.
                case MatchEventKind.PowerUpActivated:
                {
                    PowerUpDefinition used = arena.PowerUpById(e.Detail);
                    if (!mine)
                    {
                        Feed(Loc.F("{0} used {1}", new object[]{Who(who), Paint(PowerUpName(e.Detail), PowerUpColor(e.Detail))}));
                        return;
                    }
                    reachedByYou = 0;
                    // Called with 0 because nothing has been reached yet. For a trap this gives
                    // "Dropped behind you", and for a reach power-up it gives the radius text.
                    string aim = UseLine(used, 0);
                    if (aim == null)
                    {
                        // Thrusters have no UseLine text, so the line lists its controls: "LT" and
                        // "RB" on a pad, "G" and "SPACE" on the keyboard. Any other power-up
                        // without text uses its entry's description.
                        if (used?.Id == "Thrusters")
                            aim = PlayerDevice.Pad
                                ? Loc.F("{0} LEAPS AND FLIES · {1} + STICK FLIPS", new object[]{"LT", "RB"})
                                : Loc.F("{0} LEAPS AND FLIES · {1} + ARROWS FLIP", new object[]{"G", "SPACE"});
                        else
                            aim = arena.EntryFor(used)?.Describe();
                    }
                    // For a seeker, the lock-on line replaces whatever came before. The target is
                    // null, and the "nothing ahead" text is shown, when the arena has no Throws or
                    // LockedOn returns no target.
                    if (used != null && used.Throws == PowerUpThrow.Seeker)
                    {
                        int? target = arena.Throws?.LockedOn(LocalPlayer);
                        aim = target.HasValue
                            ? Loc.F("Locked on to {0}", new object[]{Name(target)})
                            : Loc.T("Nothing ahead to lock on to");
                    }
                    // Boost refills get a text callout only when there is no view controller, and
                    // never reach ShowUse. Every other power-up gets both the callout and ShowUse.
                    bool refills = used != null && used.RefillsBoost;
                    if (!refills || hudViewController == null)
                        Callout(Loc.F("{0}!", new object[]{PowerUpName(e.Detail)}), PowerUpColor(e.Detail), false, aim);
                    if (!refills)
                        hudViewController?.ShowUse(used);
                    Flash(PowerUpColor(e.Detail), 0.22f);
                    return;
                }

                // The feed wording shows the roles in this event: other is the thrower and who is
                // the car that was hit. So mine means the local player was hit and atMe means the
                // local player threw.
                case MatchEventKind.PowerUpHit:
                {
                    PowerUpDefinition hitWith = arena.PowerUpById(e.Detail);
                    Color tint = PowerUpColor(e.Detail);
                    bool shutDown = false, spunOut = false;
                    // Keeps the longest PoweredDown duration among the reach effects. The
                    // shut-down callout rounds it up, so 2.5 shows as "power back in 3s".
                    double downFor = 0d;
                    if (hitWith != null && hitWith.ReachEffects != null)
                    {
                        for (int i = 0; i < hitWith.ReachEffects.Count; i++)
                        {
                            EffectDefinition effect = hitWith.ReachEffects[i];
                            if ((effect.Tags & EffectTags.PoweredDown) != 0)
                            {
                                shutDown = true;
                                if (effect.Duration > downFor) downFor = effect.Duration;
                            }
                            if ((effect.Tags & EffectTags.Spinning) != 0) spunOut = true;
                        }
                    }
                    // The verb follows the same order of precedence as UseLine: shut down, then
                    // spun out, then thrown.
                    Feed(shutDown ? Loc.F("{0} shut down {1}", new object[]{Who(other), Who(who)})
                        : spunOut ? Loc.F("{0} spun out {1}", new object[]{Who(other), Who(who)})
                        : Loc.F("{0} threw {1}", new object[]{Who(other), Who(who)}));
                    if (mine)
                    {
                        if (shutDown)
                            Callout(Loc.T("SHUT DOWN!"), tint, true,
                                Loc.F("{0}'s disrupter · power back in {1}s", new object[]{Name(other), Mathf.CeilToInt((float)downFor)}));
                        else if (spunOut)
                            Callout(Loc.T("SPUN OUT!"), tint, true, Loc.F("{0}'s {1} got you", new object[]{Name(other), PowerUpWord(e.Detail)}));
                        else
                            Callout(Loc.T("BLASTED!"), tint, true, Loc.F("by {0}'s pulse", new object[]{Name(other)}));
                        Flash(tint, 0.3f);
                        return;
                    }
                    // Each hit from the local player's power-up raises the count before the
                    // callout is rebuilt. For example, a second car caught by a trap changes the
                    // line to "2 cars spun out".
                    if (atMe)
                    {
                        string headline = Loc.F("{0}!", new object[]{PowerUpName(e.Detail)});
                        reachedByYou++;
                        Callout(headline, tint, false, UseLine(hitWith, reachedByYou));
                    }
                    return;
                }

                // Here who owns the mirror and other is the car whose attack came back. A Detail
                // of "Mirror" marks a reflected ram, so the word "ram" is used instead of a
                // power-up name.
                case MatchEventKind.PowerUpReflected:
                {
                    string what = e.Detail == "Mirror" ? Loc.T("ram") : PowerUpWord(e.Detail);
                    Color mirror = PowerUpColor("Mirror");
                    Feed(Loc.F("{0}'s {1} turned back {2}'s {3}", new object[]{Who(who), Paint(Loc.T("MIRROR"), mirror), Who(other), what}));
                    if (mine)
                        Callout(Loc.T("REFLECTED!"), mirror, true, Loc.F("{0}'s {1} bounced back", new object[]{Name(other), what}));
                    else if (atMe)
                        Callout(Loc.T("BOUNCED BACK!"), mirror, true, Loc.F("{0}'s mirror turned your {1}", new object[]{Name(who), what}));
                    // Only the two cars involved get a flash. Bystanders see just the feed line.
                    if (mine || atMe) Flash(mirror, 0.25f);
                    return;
                }

                // Here who owns the shield that took the hit and other is the attacker. Unlike a
                // reflection, this case never flashes.
                case MatchEventKind.PowerUpAbsorbed:
                {
                    Color shield = PowerUpColor("Shield");
                    string what = PowerUpWord(e.Detail);
                    Feed(Loc.F("{0}'s {1} took {2}'s {3}", new object[]{Who(who), Paint(Loc.T("SHIELD"), shield), Who(other), what}));
                    if (mine)
                        Callout(Loc.T("SHIELD HELD!"), shield, true, Loc.F("{0}'s {1} stopped · shield spent", new object[]{Name(other), what}));
                    else if (atMe)
                        Callout(Loc.T("SHIELDED"), shield, false, Loc.F("{0}'s shield took your {1}", new object[]{Name(who), what}));
                    return;
                }

                // Here who escaped and other is the car whose power-up missed. Only the two cars
                // involved get a callout, and neither gets a flash.
                case MatchEventKind.PowerUpDodged:
                {
                    Color tint = PowerUpColor(e.Detail);
                    string what = PowerUpWord(e.Detail);
                    Feed(Loc.F("{0} slipped {1}'s {2}", new object[]{Who(who), Who(other), what}));
                    if (mine)
                        Callout(Loc.T("DODGED!"), tint, true, Loc.F("{0}'s {1} shaken off", new object[]{Name(other), what}));
                    else if (atMe)
                        Callout(Loc.T("SHAKEN OFF"), tint, false, Loc.F("{0} slipped your {1}", new object[]{Name(who), what}));
                    return;
                }

                case MatchEventKind.ParticipantLeft:
                    Feed(Loc.F("{0} left the match", new object[]{Who(who)}));
                    return;
            }
        }

        /// <summary>
        /// Hits under 2 damage that do not wreck the car are ignored, so small scrapes make no
        /// popups. For example, Taken 1.5 with no wreck shows nothing.
        /// </summary>
        void OnWreckDamaged(VehicleActor victim, WreckHit hit)
        {
            if (hit.Taken < 2d && !hit.Wrecked) return;
            Vector3 at = victim.transform.position;
            // A scoring hit by the local player shows points, rounded by the {0:0} format, so 12.4
            // appears as "+12". When arena.LastCar is set, the popup shows the damage taken as a
            // negative, or the Loc.C wreck label, instead of points. This branch returns first, so
            // when the local player is both scorer and victim only the scorer popup appears.
            if (hit.Scorer == LocalPlayer)
            {
                string line = hit.Wrecked
                    ? (arena.LastCar ? Loc.C("event", "WRECK") : Loc.F("WRECK +{0:0}", new object[]{hit.Points}))
                    : (arena.LastCar ? string.Format("-{0:0}", hit.Taken) : string.Format("+{0:0}", hit.Points));
                AddPopup(line, hit.Wrecked ? HotZoneColor : FlagColor, at, hit.Wrecked);
                return;
            }
            // Damage to the local player's own car from another scorer shows the damage taken,
            // rounded, as a small loss-coloured popup.
            if (victim.ParticipantId == LocalPlayer)
                AddPopup(string.Format("-{0:0}", hit.Taken), LossColor, at, false);
        }
    }
}
