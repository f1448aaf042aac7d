/*
 * Builds and caches the text for every pause-menu row and carries out the actions chosen from that
 * menu. PrepareMenu sets which optional rows are visible and then calls LabelMenu. LabelMenu packs
 * the current settings, menu state, update progress and localisation version into one number and
 * rebuilds the cached label array only when that number or the row count changes. For each row,
 * MenuLabel picks the text, marking pending choices in cyan, and hands some item families to other
 * value helpers. DownloadShown smooths the download percentage shown on the Update row, and
 * NextMapZoom toggles and saves the minimap view.
 */
using System;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Runs the pause-menu action at the given index: 0 resumes, 1 starts a match, 2 and 3 open
        /// the garage or the audio settings list, and 4 leaves for the front door. Any other index
        /// does nothing. Index 1 is ignored for a network joiner so that only the host can start a
        /// match.
        /// </summary>
        void HandlePauseAction(int index)
        {
            switch (index)
            {
                case 0:
                    SetPaused(false);
                    break;
                case 1:
                    if (NetSession.IsJoiner) break;
                    StartMatch();
                    break;
                case 2:
                    OpenSettings(GarageFirst, ListScreen.Garage);
                    break;
                case 3:
                    OpenSettings(PauseMenu.Item.AudioGroup, ListScreen.Settings);
                    break;
                case 4:
                    // A local player launch outside a networked match goes back to the front door
                    // by reloading. In every other case BeginFrontDoor is used instead.
                    if (PrototypeArena.PlayerLaunch && !NetSession.InMatch)
                    {
                        PrototypeArena.ReturnToFrontDoor();
                        Reload();
                    }
                    else BeginFrontDoor();
                    break;
            }
        }

        /// <summary>
        /// Returns a short English name for a selectable item; pad drops the "(V)" key hint from
        /// Sound when a gamepad is in use. Look and any item not listed here all return "Look".
        /// </summary>
        static string ChoiceName(PauseMenu.Item item, bool pad)
        {
            switch (item)
            {
                case PauseMenu.Item.Sensitivity: return "Sensitivity";
                case PauseMenu.Item.Sound: return pad ? "Sound" : "Sound (V)";
                case PauseMenu.Item.Mode: return "Mode";
                case PauseMenu.Item.Finale: return "Finale";
                case PauseMenu.Item.Drop: return "Drop";
                case PauseMenu.Item.Decal: return "Decal";
                case PauseMenu.Item.Pattern: return "Pattern";
                case PauseMenu.Item.PaintFinish: return "Finish";
                case PauseMenu.Item.Underglow: return "Underglow";
                case PauseMenu.Item.Vehicle: return "Car";
                case PauseMenu.Item.Cars: return "Cars";
                case PauseMenu.Item.Place: return "Place";
            }
            return "Look";
        }

        /// <summary>
        /// Sets the visibility of the Update, Install and Sensitivity rows before labelling.
        /// Sensitivity is shown only while mouse steering is on.
        /// </summary>
        void PrepareMenu()
        {
            menu.Show(PauseMenu.Item.Update, UpdateOffered);
            menu.Show(PauseMenu.Item.Install, MoveOffered);
            menu.Show(PauseMenu.Item.Sensitivity, HumanDriver.MouseSteering);
            LabelMenu();
        }

        /// <summary>
        /// Returns the smoothed download fraction from 0 to 1 for the Update row and advances the
        /// smoother once for each call. When no download is running, it resets the smoother and the
        /// tick clock and returns 0.
        /// </summary>
        float DownloadShown(Updater updates)
        {
            if (updates.State != Updater.Stage.Working)
            {
                downloadShown.Reset();
                downloadTickAt = -1f;
                return 0f;
            }
            float now = Time.unscaledTime;
            // Reports the real progress together with an upper bound 0.05 ahead, capped at 1. For
            // example, progress 0.97 gives the bound 1.0, not 1.02.
            downloadShown.Report(updates.Progress, Mathf.Min(1f, updates.Progress + 0.05f));
            // On the first tick after a reset, downloadTickAt is -1, so the elapsed time is 0.
            // Unscaled time keeps the smoothing moving even when Time.timeScale is changed.
            downloadShown.Tick(downloadTickAt < 0f ? 0f : now - downloadTickAt);
            downloadTickAt = now;
            return downloadShown.Shown;
        }

        /// <summary>
        /// Recomputes menuLabels only when something that a label depends on has changed. Every
        /// input is folded into one long key by multiplying by a radix and adding the next field,
        /// and the key is compared with menuLabelled.
        /// </summary>
        void LabelMenu()
        {
            var updates = arena.Updates;
            long version = menu.Version;
            // Worked example: version 3, volume 2, pad in use and weather mode 1 give
            // ((3*8+2)*2+1)*4+1 = 213. The camera mode and the sensitivity divided by 25 with
            // integer division are folded in next.
            long settled = ((version * 8 + volume) * 2 + (PlayerDevice.Pad ? 1 : 0)) * 4 + (int)PrototypeArena.WeatherMode;
            settled = (settled * 4 + (int)ChaseCamera.Mode) * 8 + mouseSensitivity / 25;
            // Boolean settings are added as separate bit weights (1, 4, 8, 16, 32, 64, 512), with
            // the occlusion level times 128. Multiplying by 1024 first keeps room for all of them.
            settled =
                settled * 1024 +
                (NewsRadio.On ? 512 : 0) +
                (soundOn ? 1 : 0) +
                (HumanDriver.MouseSteering ? 4 : 0) +
                (PadRumble.On ? 8 : 0) +
                (Screen.fullScreenMode == FullScreenMode.Windowed ? 16 : 0) +
                (ChaseCamera.Steady ? 32 : 0) +
                (ScreenEffects.MotionBlur ? 64 : 0) +
                (int)ScreenEffects.AmbientOcclusion * 128;
            settled = (settled * 8 + menu.Underglow) * 8 + menu.PaintFinish;
            settled = settled * 32 + FramePacing.Shown;
            // When an updater exists, its stage, move stage and download percent join the key; the
            // percent runs from 0 to 100, hence radix 101. This is also the only place here where
            // DownloadShown advances, so the smoothed value read by the Update label is refreshed
            // once per LabelMenu call.
            if (updates != null) settled = ((settled * 7 + (int)updates.State) * 3 + (int)updates.Moving) * 101 + Mathf.FloorToInt(DownloadShown(updates) * 100f);
            // Progress and localisation versions are folded in last, so a level change or a
            // language switch also relabels every row.
            long asking = (settled * 997 + PlayerProgress.Version) * 31 + Loc.Version;
            // Skips the work when nothing changed and the array still matches the row count. A
            // change in row count alone forces a rebuild.
            if (asking == menuLabelled && menuLabels.Length == menu.Items.Count) return;
            menuLabelled = asking;
            // Allocates a new array only when the row count differs. Otherwise the existing array
            // is overwritten in place.
            if (menuLabels.Length != menu.Items.Count) menuLabels = new string[menu.Items.Count];
            for (int i = 0; i < menu.Items.Count; i++)
            {
                // A failing label affects only its own row. The warning is logged and the enum
                // name is shown instead, so the rest of the menu still fills in.
                try { menuLabels[i] = MenuLabel(menu.Items[i]); }
                catch (Exception error) { Debug.LogWarning($"[Cyviro] MenuLabel failed on {menu.Items[i]}: {error.Message}"); menuLabels[i] = menu.Items[i].ToString(); }
            }
        }

        /// <summary>
        /// Returns the display text for one menu row. Next wraps text in a cyan rich-text colour
        /// tag when its setting differs from the applied one.
        /// </summary>
        string MenuLabel(PauseMenu.Item item)
        {
            string Next(string words, bool changed) => changed ? "<color=#00F0FF>" + words + "</color>" : words;
            // Catalog entry for the selected place. It is null when there is no catalog or when
            // Place is out of range, and the Place and Cars cases below handle that null.
            ArenaEntry entry = arena.Catalog != null && menu.Place >= 0 && menu.Place < arena.Catalog.Arenas.Length ? arena.Catalog.Arenas[menu.Place] : null;
            // Group, decor, extra and upgrade items are handled by their own helpers before the
            // switch is reached.
            if (PauseMenu.IsGroup(item)) return GroupValue(item);
            if (PauseMenu.IsDecor(item)) return DecorValue(item);
            if (PauseMenu.IsExtra(item)) return ExtraValue(item);
            if (PauseMenu.IsUpgrade(item)) return UpgradeValue(item);
            switch (item)
            {
                // The checks below run in order of priority. A chosen LAN host comes first, then a
                // chosen online listing, then online modes 1, 2 and 3. Otherwise the label is
                // Start, or "Start for everyone" when this machine is the link host and at least
                // one player has joined or is waiting.
                case PauseMenu.Item.Start:
                    LanBeacon.Found beacon = ChosenHost();
                    if (beacon != null) return JoinedTo(beacon) ? Loc.T("Waiting for the host…") : Next(Loc.T("Join"), true);
                    if (ChosenListing() != null) return Next(Loc.T("Join"), true);
                    NetSession session = NetSession.Current;
                    if (menu.Online == 1)
                    {
                        if (session == null || !session.Public) return Next(Loc.T("Play online"), true);
                        if (!session.Hosts) return Loc.T("Waiting for the host…");
                    }
                    if (menu.Online == 2 && !HostingOnline)
                        return Next(Loc.T("Host online"), true);
                    if (menu.Online == 3)
                    {
                        if (session != null && session.Online && !session.Hosts) return Loc.T("Waiting for the host…");
                        return Next(Loc.T("Join"), true);
                    }
                    return Next(session != null && session.Link != null && session.Link.IsHost && session.Joined + session.Waiting > 0 ? Loc.T("Start for everyone") : Loc.T("Start"), true);
                case PauseMenu.Item.Resume:
                    return arena.Session.Phase == MatchPhase.MatchEnded ? Loc.T("Back to the results") : Loc.T("Resume");
                case PauseMenu.Item.Restart:
                    if (NetSession.IsJoiner) return Loc.T("The host starts the next match");
                    if (menu.Pending) return Next(Loc.T("Start new match"), true);
                    return NetSession.InMatch ? Loc.T("Restart for everyone") : Loc.T("Restart match");
                case PauseMenu.Item.Online: return OnlineLabel();
                case PauseMenu.Item.Place:
                    // The custom arena's name takes priority until the player picks another place.
                    // Otherwise the catalog title is used, or an empty string when there is no
                    // entry.
                    string name = (PrototypeArena.CustomArenaOverride != null && !menu.PlaceChanged ? PrototypeArena.CustomArenaOverride.Name : null) ?? (entry != null ? entry.Title : "");
                    return Next(name.ToUpperInvariant(), menu.PlaceChanged);
                case PauseMenu.Item.Cars:
                    // The map size comes from the arena that the entry picks for this car count,
                    // and it is Small without an entry. Only medium and large maps add a suffix,
                    // for example "6 cars · medium map".
                    ArenaSize sized = entry != null ? entry.SizeOf(entry.ArenaFor(menu.Cars)) : ArenaSize.Small;
                    return Next(Loc.F("{0, plural, one {# car} other {# cars}}", menu.Cars) + (sized == ArenaSize.Small ? "" : " · " + (sized == ArenaSize.Medium ? Loc.T("medium map") : Loc.T("large map"))), menu.CarsChanged || menu.PlaceChanged);
                case PauseMenu.Item.Vehicle: return Next(menu.Vehicle == 1 ? Loc.T("Muscle (Heavy Ram)") : menu.Vehicle == 2 ? Loc.T("Interceptor (Speed & Boost)") : Loc.T("Tuner (Drift & Agility)"), menu.VehicleChanged);
                // Drive is range-checked against offeredCars; when it is out of range, an empty
                // name is shown.
                case PauseMenu.Item.Drive: return Next(menu.Drive < offeredCars.Count ? offeredCars[menu.Drive].Name.ToUpperInvariant() : "", menu.DriveChanged);
                case PauseMenu.Item.Bay: return Loc.F("Slot {0}", menu.Bay + 1);
                case PauseMenu.Item.GarageSize:
                    return Loc.T(GarageData.Sizes[menu.GarageSize].Name) + " · " + Loc.F("{0, plural, one {# slot} other {# slots}}", GarageData.Sizes[menu.GarageSize].Bays);
                case PauseMenu.Item.Paint:
                    // When there is no car or the paint index is out of range, the row shows "Its
                    // own".
                    string[] offered = menu.Drive < offeredCars.Count ? offeredCars[menu.Drive].Paints : null;
                    return Next(offered != null && menu.Paint < offered.Length ? Loc.T(offered[menu.Paint]) : Loc.T("Its own"), menu.PaintChanged);
                // LockTag is appended outside Next, so the lock marker is never coloured.
                case PauseMenu.Item.Underglow: return Next("Underglow: " + VehicleStyling.UnderglowName((UnderglowPreset)menu.Underglow), menu.UnderglowChanged) + LockTag(item);
                case PauseMenu.Item.PaintFinish: return Next("Finish: " + VehicleStyling.FinishName((PaintFinish)menu.PaintFinish), menu.PaintFinishChanged) + LockTag(item);
                case PauseMenu.Item.Pattern: return Next("Pattern: " + VehicleStyling.PatternName((CarPattern)menu.Pattern), menu.PatternChanged) + LockTag(item);
                case PauseMenu.Item.Decal: return Next("Decal: " + VehicleStyling.DecalName((CarDecal)menu.Decal), menu.DecalChanged) + LockTag(item);
                case PauseMenu.Item.Drop: return Next("Drop: " + VehicleStyling.DropName((DropExplosion)menu.Drop), menu.DropChanged) + LockTag(item);
                case PauseMenu.Item.Finale: return Next("Finale: " + VehicleStyling.FinaleName((FinaleExplosion)menu.Finale), menu.FinaleChanged) + LockTag(item);
                case PauseMenu.Item.Mode:
                    string mode;
                    // Teams gives the odd car to the first side. For example, 5 cars gives "3 v
                    // 2".
                    if (menu.Mode == GameMode.Teams) mode = Loc.F("Teams, {0} v {1}", (menu.Cars + 1) / 2, menu.Cars / 2);
                    else if (menu.Mode == GameMode.Wreck) mode = Loc.T("Wreck: damage scores");
                    else if (menu.Mode == GameMode.LastCarRunning) mode = Loc.T("Wreck: last car running");
                    else if (menu.Mode == GameMode.Throwdown) mode = Loc.T("Throwdown: the toy island");
                    else if (menu.Mode == GameMode.ThrowdownCity) mode = Loc.T("Throwdown: the melting city");
                    else if (menu.Mode == GameMode.Sprint) mode = Loc.T("Sprint: A to B");
                    else if (menu.Mode == GameMode.Circuit) mode = Loc.F("Circuit: {0, plural, one {# lap} other {# laps}}", RacePlan.Laps);
                    else if (menu.Mode == GameMode.Drift) mode = Loc.T("Drift: alone, for points");
                    else if (menu.Mode == GameMode.Drag) mode = Loc.T("Drag: one on one");
                    else if (menu.Mode == GameMode.Zombies) mode = Loc.T("Hitzom: run down the dead");
                    else if (menu.Mode == GameMode.Hitball) mode = Loc.F("Hitball: football, {0} v {1}", PrototypeArena.CarsFor(GameMode.Hitball, menu.Cars) / 2, PrototypeArena.CarsFor(GameMode.Hitball, menu.Cars) / 2);
                    else mode = Loc.T("Free-for-all");
                    // Teams and Hitball labels include the car count, so a pending car change also
                    // highlights the mode.
                    return Next(mode, menu.ModeChanged || ((menu.Mode == GameMode.Teams || menu.Mode == GameMode.Hitball) && menu.CarsChanged));
                case PauseMenu.Item.Look:
                    WorldLook pick = arena.Looks != null && menu.Look >= 0 && menu.Look < arena.Looks.Length ? arena.Looks[menu.Look] : null;
                    return Next(pick != null ? Loc.Upper(Loc.T(pick.Title)) : Loc.T("Plain"), menu.LookChanged);
                case PauseMenu.Item.Sound:
                    // Volume is stored in steps of 25 percent. For example, volume 3 shows "75%".
                    return soundOn ? string.Format("{0}%", volume * 25) : Loc.T("off");
                case PauseMenu.Item.EffectsLevel: return LevelOf("Cyviro.EffectsVolume");
                case PauseMenu.Item.MusicLevel: return MusicLevel;
                case PauseMenu.Item.AmbientLevel: return LevelOf("Cyviro.AmbientVolume");
                case PauseMenu.Item.Contrast: return Loc.T(ContrastNames[ContrastLevel.Now]);
                case PauseMenu.Item.Traffic: return "Traffic: " + (PrototypeArena.TrafficOn ? PrototypeArena.TrafficName(PrototypeArena.TrafficLevel) : Loc.T("Off"));
                case PauseMenu.Item.Difficulty:
                    string level;
                    if (BotDriver.Difficulty == BotDriver.Level.Easy) level = Loc.T("Easy");
                    else if (BotDriver.Difficulty == BotDriver.Level.Normal) level = Loc.T("Normal");
                    else if (BotDriver.Difficulty == BotDriver.Level.Hard) level = Loc.T("Hard");
                    else if (BotDriver.Difficulty == BotDriver.Level.Expert) level = Loc.T("Expert");
                    else level = Loc.T("Insane");
                    return "Bots: " + level;
                case PauseMenu.Item.Home: return HomeName();
                case PauseMenu.Item.Multiplayer:
                    if (MatchRules.IsRace(menu.Mode) || menu.Mode == GameMode.Zombies || MatchRules.IsBall(menu.Mode))
                        return Loc.T("Soon: solo for now");
                    // Race, zombie and ball modes have no quick match yet. For other modes the
                    // seat count comes from QuickMatchSeats, and the bot wait is a fixed 30
                    // seconds.
                    return Loc.F("{0, plural, one {# player} other {# players}} · bots after {1:0} s", QuickMatchSeats(menu.Mode), 30f);
                case PauseMenu.Item.Private:
                    // The count of listed private games is treated as 0 while a session is already
                    // running, so the hint is shown instead.
                    int open = NetSession.Current != null ? 0 : NetCloud.Listed.Count;
                    if (open <= 0) return Loc.T("Host, or join with a code");
                    return Loc.F("{0} open · host or join", open);
                case PauseMenu.Item.Route: return RouteLabel();
                case PauseMenu.Item.MapPick: return Loc.T("Anywhere on Earth");
                case PauseMenu.Item.Licences: return Loc.T("OpenStreetMap and more");
                case PauseMenu.Item.Account: return AccountLabel();
                case PauseMenu.Item.Laps: return Loc.F("{0, plural, one {# lap} other {# laps}}", RacePlan.Laps);
                case PauseMenu.Item.Weather: return "Weather: " + WeatherName(PrototypeArena.WeatherMode);
                case PauseMenu.Item.Steer: return "Steer: " + (HumanDriver.MouseSteering ? Loc.T("mouse") : Loc.T("keys and stick"));
                case PauseMenu.Item.Sensitivity: return string.Format("{0}%", mouseSensitivity);
                case PauseMenu.Item.Rumble: return "Rumble " + (PadRumble.On ? Loc.T("on") : Loc.T("off"));
                case PauseMenu.Item.NewsRadio: return "News radio " + (NewsRadio.On ? Loc.T("on") : Loc.T("off"));
                case PauseMenu.Item.Display: return "Display: " + (Screen.fullScreenMode == FullScreenMode.Windowed ? Loc.T("window") : Loc.T("full screen"));
                case PauseMenu.Item.View: return "Camera: " + ViewName(ChaseCamera.Mode);
                case PauseMenu.Item.Shake: return "Camera shake " + (ChaseCamera.Steady ? Loc.T("off") : Loc.T("on"));
                // An occlusion value of 0 reads off, On reads on, and any other value reads high.
                case PauseMenu.Item.AmbientOcclusion: return "Ambient occlusion " + ((int)ScreenEffects.AmbientOcclusion == 0 ? Loc.T("off") : ScreenEffects.AmbientOcclusion == ScreenEffects.Occlusion.On ? Loc.T("on") : Loc.T("high"));
                case PauseMenu.Item.MotionBlur: return "Motion blur " + (ScreenEffects.MotionBlur ? Loc.T("on") : Loc.T("off"));
                case PauseMenu.Item.FrameRate: return FrameRateLabel();
                case PauseMenu.Item.Install:
                    if (arena.Updates == null) return Loc.T("Move to Applications");
                    if (arena.Updates.Moving == Updater.MoveStage.Moving) return Loc.T("Moving to Applications…");
                    return arena.Updates.Moving == Updater.MoveStage.Failed ? Loc.F("Move failed: {0}", arena.Updates.Problem) : Next(Loc.T("Move to Applications"), true);
                case PauseMenu.Item.Update:
                    if (arena.Updates == null) return Loc.T("Update");
                    switch (arena.Updates.State)
                    {
                        case Updater.Stage.Available: return Next(arena.Updates.MoveOffered ? Loc.F("Update to {0}: move first", arena.Updates.Offered) : Loc.F("Update to {0}", arena.Updates.Offered), true);
                        // Uses the value that DownloadShown smoothed during the latest LabelMenu
                        // call, rounded down to a whole percent.
                        case Updater.Stage.Working: return Loc.F("Downloading {0}… {1}%", arena.Updates.Offered, Mathf.FloorToInt(downloadShown.Shown * 100f));
                        case Updater.Stage.Ready: return Next(Loc.F("Restart into {0}", arena.Updates.Offered), true);
                        default: return Loc.T("Update failed · try again");
                    }
                // Remaining items are tried against each helper in turn, and the first non-null
                // result wins. An item that no helper knows is labelled "Quit".
                default: return BetaValue(item) ?? MineValue(item) ?? VideoValue(item) ?? LanguageValue(item) ?? "Quit";
            }
        }
        /// <summary>
        /// Describes the sign-in state of the account. The progress service's problem is shown
        /// first, and a guest falls back to the Steam problem when the service has none.
        /// </summary>
        static string AccountLabel()
        {
            string troubled = PlayerProgress.Problem;
            switch (PlayerProgress.Now)
            {
                case PlayerProgress.State.SigningIn: return Loc.T("Signing in…");
                case PlayerProgress.State.InBrowser: return Loc.T("Sign in in your browser");
                case PlayerProgress.State.Guest:
                    troubled ??= SteamAccount.Problem != null ? "Steam: " + SteamAccount.Problem : null;
                    return troubled == null ? Loc.T("Guest on this device") : Loc.F("Guest · {0}", troubled);
                case PlayerProgress.State.Steam:
                    return troubled == null ? Loc.F("Steam: {0} · level {1}", SteamName().ToUpperInvariant(), PlayerProgress.Level) : "Steam · " + troubled;
                case PlayerProgress.State.Linked: return Loc.F("Unity account · level {0}", PlayerProgress.Level);
                case PlayerProgress.State.Offline: return troubled == null ? Loc.T("Offline · try again") : Loc.F("Offline: {0} · try again", troubled);
                default: return Loc.T("Not signed in");
            }
        }
        /// <summary>
        /// Removes angle brackets so the Steam name cannot open or close rich-text tags like those
        /// Next adds. Names longer than 24 characters keep their first 24 and gain an ellipsis; a
        /// 30-character name, for example, shows 24 characters plus "…".
        /// </summary>
        static string SteamName()
        {
            string name = SteamAccount.Name.Replace("<", "").Replace(">", "").Trim();
            return name.Length <= 24 ? name : name.Substring(0, 24) + "…";
        }

        /// <summary>
        /// Only the auto choice shows a number, the rate from FramePacing.Rate.
        /// </summary>
        static string FrameRateLabel()
        {
            switch (FramePacing.Chosen)
            {
                case FramePacing.Choice.Max: return "Frame rate: " + Loc.T("max");
                case FramePacing.Choice.Steady: return "Frame rate: " + Loc.T("60 steady");
                default: return "Frame rate: " + Loc.F("auto ({0})", FramePacing.Rate);
            }
        }

        /// <summary>
        /// Zoom 0 is the automatic, heading-up map; zoom 1 shows the whole place.
        /// </summary>
        bool headingUp => mapZoom == 0;

        /// <summary>
        /// Toggles between the two map zooms, saves the choice under the preference key and shows a
        /// callout. The callout names the control for the next toggle: D-pad down on a gamepad, N
        /// otherwise.
        /// </summary>
        void NextMapZoom()
        {
            mapZoom = (mapZoom + 1) % 2;
            Preferences.Set("Cyviro.MapView", mapZoom);
            Callout(Loc.F("MAP: {0}", mapZoom == 0 ? Loc.T("AUTO") : Loc.T("THE WHOLE PLACE")), new Color(0.36f, 0.94f, 1f), false, Loc.F("{0} FOR THE NEXT", PlayerDevice.Pad ? "D-PAD DOWN" : "N"));
        }
    }
}
