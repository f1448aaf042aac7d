/*
 * Runs the HUD's multiplayer menu, its music controls and the per-player labels and goal used
 * during a match. Multiplayer rows are rebuilt from current state before each navigation and each
 * redraw. A click maps the row's kind to a session action and a `menu.SelectOnline` index, then
 * refreshes the menu words. `RefreshMultiplayerView` builds parallel name, icon and value lists
 * for the settings view, and `FrontStatus` sums up the session for the front screen. `WatchMusic`
 * packs the music state into one integer to detect changes and drives a lazily created mini
 * player. `BuildNames` fills per-participant tables indexed by participant id, which `Name` and
 * `Who` read first before falling back.
 */
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// Rows are collected first so the focus index refers to the current list. Any vertical
        /// input moves focus one row with wraparound, and a name edit in progress is settled before
        /// focus leaves it. The selected flag then clicks whichever row holds focus.
        /// </summary>
        void NavigateMultiplayer(int vertical, bool select)
        {
            CollectMultiplayerRows();
            if (vertical != 0)
            {
                if (editingName) EditOrKeepName();
                // Moving up adds Count-1 instead of subtracting, so the result never goes
                // negative: with 5 rows and focus 0, pressing up gives (0+4)%5 = 4, the last row.
                multiplayerFocus = (multiplayerFocus + (vertical > 0 ? 1 : multiplayerRows.Count - 1)) % multiplayerRows.Count;
                multiplayerFocusKey = RowKey(multiplayerRows[multiplayerFocus]);
                PlayUi(ProceduralSounds.UiMove, 0.4f);
            }
            if (select) MultiplayerClick(multiplayerFocus);
        }

        /// <summary>
        /// Row indices outside the list are ignored. Otherwise focus jumps to the clicked row, any
        /// earlier host failure flag is cleared, and the row kind decides the action. Every kind
        /// except Name goes on to record the online selection and refresh the words after the
        /// switch.
        /// </summary>
        void MultiplayerClick(int row)
        {
            if (row < 0 || row >= multiplayerRows.Count) return;
            multiplayerFocus = row;
            multiplayerFocusKey = RowKey(multiplayerRows[row]);
            hostFailed = false;
            PlayUi(ProceduralSounds.UiSelect, PopupStack);
            var session = NetSession.Current;
            var (kind, index) = multiplayerRows[row];
            if (editingName && kind != MultiplayerRow.Name) EditOrKeepName();
            switch (kind)
            {
                case MultiplayerRow.Name: EditOrKeepName(); return;
                case MultiplayerRow.Host:
                    menu.SelectOnline(1);
                    // A listed game this client already hosts starts the match on a second click
                    // once it has finished connecting. While it is still connecting neither branch
                    // runs, so the click does nothing more.
                    if (session != null && session.Public && session.Hosts && !session.Connecting) StartHosted();
                    else if (session == null || !session.Public || !session.Hosts)
                    {
                        // Opening a listed game must tear down any direct/cloud/local online link first.
                        session?.Leave();
                        NetSession.Notice = null;
                        NetSession.HostPublic(ChosenPlaceTitle());
                    }
                    break;
                // One click joins the game under the row — the cloud's listings first, the LAN's after.
                case MultiplayerRow.Game:
                    // Game rows index the cloud listings first and LAN hosts after them. With 2
                    // listings and 3 hosts, index 3 joins hosts[1] and selects online item 8. An
                    // index past both lists does nothing.
                    if (index < listed.Count) JoinListing(listed[index]);
                    else if (index - listed.Count < hosts.Count)
                    {
                        menu.SelectOnline(5 + index);
                        JoinHost(hosts[index - listed.Count]);
                    }
                    break;
                case MultiplayerRow.Quick:
                    menu.SelectOnline(1); PlayOnline(); break;
                case MultiplayerRow.Private:
                    menu.SelectOnline(2);
                    // While hosting a private online game with at least one player joined, the
                    // click starts the match; otherwise it hosts a new private game.
                    if (HostingOnline && session.Joined > 0) StartHosted(); else HostOnline();
                    break;
                case MultiplayerRow.Code: menu.SelectOnline(3); JoinWithCode(); break;
                case MultiplayerRow.Network:
                    // Only a local-network host with at least one joiner starts from this row. Any
                    // other state just selects online item 4.
                    if (session != null && !session.Online && session.Link != null && session.Link.IsHost
                        && session.Joined > 0) StartHosted();
                    else menu.SelectOnline(4);
                    break;
                case MultiplayerRow.Leave:
                    session?.Leave(); menu.SelectOnline(0); break;
            }
            onlineWas = menu.Online;
            RefreshOnlineWords();
        }
        /// <summary>
        /// Starts by choosing the pause menu's Start item. Nothing happens if the menu currently
        /// has no Start item.
        /// </summary>
        void StartHosted()
        {
            int i = menu.IndexOf(PauseMenu.Item.Start);
            if (i >= 0) Choose(i);
        }
        (string status, string line) FrontStatus()
        {
            // Returns a headline and a detail line for the front screen. The three cases are no
            // session, a session still connecting, and a session that hosts or has joined.
            var session = NetSession.Current;
            if (session == null)
            {
                var open = NetCloud.Listed;
                // With no session and nothing listed, the screen shows tonight's place if the
                // catalog has one, or just online/offline and the records otherwise.
                if (open.Count == 0)
                {
                    DayPlaces.Refresh();
                    string records = Loc.F("LEVEL {0} · {1:N0} CR", PlayerProgress.Level, PlayerProgress.Credits);
                    ArenaEntry tonight = DayPlaceEntry(DayPlaces.Today);
                    if (tonight == null)
                        return (PlayerProgress.SignedIn ? Loc.T("ONLINE") : Loc.T("OFFLINE"), records);
                    ArenaEntry tomorrow = DayPlaces.Tomorrow != DayPlaces.Today
                        ? DayPlaceEntry(DayPlaces.Tomorrow) : null;
                    string theme = Loc.F("TONIGHT · {0}", tonight.Title.ToUpperInvariant());
                    // The detail alternates every 4 seconds between the records and tomorrow's
                    // place. At 9 s, 9/4 truncates to 2, which is even, so records show; at 13 s
                    // it is 3, so tomorrow shows. Tomorrow is null, and records always show, when
                    // it equals today or is missing from the catalog.
                    bool second = tomorrow != null && (int)(Time.unscaledTime / 4f) % 2 == 1;
                    string detail = second ? Loc.F("TOMORROW · {0}", tomorrow.Title.ToUpperInvariant()) : records;
                    return (theme, detail);
                }
                // One listing is shown at a time, advancing every 3 seconds. With 3 games at 7.5
                // s, 7.5/3 truncates to 2, so the third is shown as "3/3".
                int shown = (int)(Time.unscaledTime / 3f) % open.Count;
                var o = open[shown];
                return (Loc.F("{0, plural, one {# OPEN GAME ONLINE} other {# OPEN GAMES ONLINE}}", open.Count),
                    $"{shown + 1}/{open.Count} · {o.Place.ToUpperInvariant()} · {o.Players}/{o.MaxPlayers}");
            }
            if (session.Connecting) return (Loc.T("ONLINE"), Loc.T("CONNECTING…"));
            // The count includes the local player plus joined and waiting players: 2 joined and 1
            // waiting gives "4 IN".
            string count = Loc.F("{0} IN", 1 + session.Joined + session.Waiting);
            if (session.Hosts)
                return (session.Public ? Loc.T("HOSTING · LISTED")
                    : session.Online ? Loc.F("HOSTING · CODE {0}", session.Code) : Loc.T("HOSTING · THIS NETWORK"),
                    count);
            return (Loc.T("IN A GAME"), session.Welcomed ? Loc.Upper(PlaceOf(session)) : Loc.T("JOINING…"));
        }

        /// <summary>
        /// Finds the catalog arena whose Label matches. Returns null for an empty label, a missing
        /// catalog, or no match, since Array.Find yields the default.
        /// </summary>
        ArenaEntry DayPlaceEntry(string label)
        {
            if (string.IsNullOrEmpty(label) || arena.Catalog == null) return null;
            return System.Array.Find(arena.Catalog.Arenas, entry => entry.Label == label);
        }

        string ChosenPlaceTitle()
        {
            if (arena.Catalog == null || arena.Catalog.Arenas.Length == 0) return "";
            // Clamping keeps a stale menu.Place inside the catalog, picking the first or last
            // arena when it is out of range.
            return arena.Catalog.Arenas[Mathf.Clamp(menu.Place, 0, arena.Catalog.Arenas.Length - 1)].Title;
        }
        /// <summary>
        /// The name, icon and value lists are cleared and refilled in row order, so index i in each
        /// list and multiplayerFocus all describe the same row. The hint switches to name help
        /// while the Name row has focus.
        /// </summary>
        void RefreshMultiplayerView()
        {
            CollectMultiplayerRows();
            multiplayerNames.Clear(); multiplayerIcons.Clear(); multiplayerValues.Clear();
            var session = NetSession.Current;
            foreach (var (kind, index) in multiplayerRows)
            {
                multiplayerNames.Add(MultiplayerName(kind));
                multiplayerIcons.Add(MultiplayerIcon(kind));
                multiplayerValues.Add(MultiplayerValue(kind, index, session));
            }
            string hint = FocusedMultiplayerRow.Kind == MultiplayerRow.Name ? NameHint() : OnlineHint();
            settingsViewController.Refresh(
                multiplayerNames, multiplayerValues, multiplayerFocus, PlayerDevice.Pad, hint,
                false, null, false, null, multiplayerIcons, null, -1, null);
        }

        /// <summary>
        /// Any kind not named here, including Leave, falls through to "logout".
        /// </summary>
        static string MultiplayerIcon(MultiplayerRow kind) => kind switch
        {
            MultiplayerRow.Name => "user-edit",
            MultiplayerRow.Network => "network",
            MultiplayerRow.Code => "keyboard",
            MultiplayerRow.Private => "lock",
            MultiplayerRow.Quick => "users-group",
            MultiplayerRow.Looking => "list-search",
            MultiplayerRow.Game => "door-enter",
            MultiplayerRow.Host => "broadcast",
            _ => "logout"
        };

        /// <summary>
        /// As with the icons, every unnamed kind reads as LEAVE.
        /// </summary>
        static string MultiplayerName(MultiplayerRow kind)
            => kind switch
            {
                MultiplayerRow.Host => Loc.T("HOST GAME"),
                MultiplayerRow.Game => Loc.T("JOIN"),
                MultiplayerRow.Looking => Loc.T("OPEN GAMES"),
                MultiplayerRow.Quick => Loc.T("QUICK MATCH"),
                MultiplayerRow.Private => Loc.T("PRIVATE GAME"),
                MultiplayerRow.Code => Loc.T("JOIN WITH CODE"),
                MultiplayerRow.Network => Loc.T("HOST ON THIS NETWORK"),
                MultiplayerRow.Name => Loc.T("YOUR NAME"),
                _ => Loc.T("LEAVE")
            };

        /// <summary>
        /// Builds each row's right-hand text from the current session state. `online` only means
        /// the session has a link, which the Network case uses alongside `!session.Online` to spot
        /// a local host.
        /// </summary>
        string MultiplayerValue(MultiplayerRow kind, int index, NetSession session)
        {
            bool online = session != null && session.Link != null;
            switch (kind)
            {
                case MultiplayerRow.Host:
                    if (session == null || !session.Public || !session.Hosts) return Loc.T("OPEN TO EVERYONE ONLINE");
                    if (session.Connecting) return Loc.T("OPENING…");
                    // Friends counts joined plus waiting players. With 2 joined and 1 waiting, the
                    // row reads the phrase for 4 players plus the Enter hint.
                    int friends = session.Joined + session.Waiting;
                    if (friends <= 0) return Loc.T("LISTED · WAITING FOR PLAYERS");
                    return Loc.F("{0} IN", Loc.Upper(Players(1 + friends))) + " · " + EnterStarts;
                case MultiplayerRow.Game:
                    if (index < listed.Count)
                    {
                        // A listing is marked IN only when this client joined it as a non-host of
                        // a public session with the same cloud id.
                        var mine = session != null && session.Public && !session.Hosts && session.CloudId == listed[index].Id;
                        var city = listed[index];
                        return $"{StreetTracker.Caps(city.Place)} · {city.Players}/{city.MaxPlayers} · " +
                            Loc.T("ONLINE") + (mine ? " · " + Loc.T("IN") : "");
                    }
                    // LAN hosts use index minus the listing count, the same split MultiplayerClick
                    // uses.
                    var host = hosts[index - listed.Count];
                    string place = string.IsNullOrEmpty(host.Place) ? "" : StreetTracker.Caps(host.Place) + " · ";
                    return host.Name.ToUpperInvariant() + " · " + place + Loc.F("{0} IN", host.People) + " · " + Loc.T("THIS NETWORK") + (JoinedTo(host) ? " · " + Loc.T("IN") : "");
                case MultiplayerRow.Looking:
                    // A recorded cloud lookup failure replaces the waiting text.
                    if (NetCloud.LookFailed != null) return Loc.T("CANNOT LOOK ONLINE");
                    return Loc.T("NONE YET · HOST ONE, OR LOOKING…");
                case MultiplayerRow.Quick:
                    if (session != null && session.Public && !session.Hosts)
                        return session.Connecting ? Loc.T("FINDING A GAME…")
                            : session.Welcomed ? Loc.F("IN THE {0} GAME", Loc.Upper(PlaceOf(session))) : Loc.T("JOINING…");
                    return Loc.T("JOIN ANY OPEN GAME, OR OPEN ONE");
                case MultiplayerRow.Private:
                    if (!HostingOnline) return Loc.T("FRIENDS JOIN WITH ITS CODE");
                    if (session.Connecting) return Loc.T("STARTING…");
                    return Loc.F("CODE {0} · COPIED", session.Code) +
                        (session.Joined > 0 ? " · " + Loc.Upper(Friends(session.Joined)) + " · " + EnterStarts : "");
                case MultiplayerRow.Code:
                    if (session != null && session.Online && !session.Hosts && !session.Public)
                        return session.Welcomed ? Loc.T("IN · THE HOST STARTS") : Loc.F("JOINING {0}…", session.Code);
                    // While typing, an underscore caret follows the code. A typed code stays
                    // visible after typing stops, and the prompt shows only when it is empty.
                    return TypingCode ? joinCode + "_" : (joinCode.Length > 0 ? joinCode : Loc.T("TYPE OR PASTE A CODE"));
                case MultiplayerRow.Network:
                    if (session != null && !session.Online && online && session.Link.IsHost)
                        return session.Joined <= 0 ? Loc.T("HOSTING · WAITING FOR FRIENDS")
                            : Loc.F("{0} IN", Loc.Upper(Friends(session.Joined))) + " · " + EnterStarts;
                    return Loc.T("FRIENDS ON THIS WI-FI");
                case MultiplayerRow.Name:
                    // The draft with a caret is shown while editing, otherwise the saved name,
                    // both upper-cased.
                    return (editingName ? nameDraft + "_" : PlayerName.Current).ToUpperInvariant();
                default:
                    // Leave's text depends on whether this client hosts, since a host leaving ends
                    // the game for everyone.
                    return session != null && session.Hosts ? Loc.T("END THIS GAME FOR EVERYONE") : Loc.T("BACK TO PLAYING ALONE");
            }
        }

        /// <summary>
        /// The key name is passed as an argument rather than written into the translated text.
        /// </summary>
        static string EnterStarts => Loc.F("{0} STARTS", "ENTER");

        /// <summary>
        /// Comma and period skip songs whenever the guards allow it, but the d-pad only does so
        /// while driving: not paused, not at the front door and not in a countdown. When both
        /// directions are pressed in one frame, the backward check wins because it is tested first.
        /// </summary>
        void SongKeys()
        {
            if (Typing || worldMapOpen || BetaPanel.Up || arena.Music == null) return;
            var keyboard = Keyboard.current;
            var pad = Gamepad.current;
            bool driving = !paused && !PrototypeArena.AtFrontDoor
                && (arena.Session == null || arena.Session.Phase != MatchPhase.Countdown);
            int step =
                (keyboard != null && keyboard.commaKey.wasPressedThisFrame) ||
                (driving && pad != null && pad.dpad.left.wasPressedThisFrame) ? -1 :
                (keyboard != null && keyboard.periodKey.wasPressedThisFrame) ||
                (driving && pad != null && pad.dpad.right.wasPressedThisFrame) ? 1 : 0;
            if (step != 0) arena.Music.Skip(step);
        }

        void WatchMusic()
        {
            // Packs the music state into one number so any change touches the menu. For Started 1,
            // Count 10, not picking, reading and on: ((4099+10)*2+0)*4+2+1 = 32875.
            int state = ((MusicDirector.Started * 4099 + LocalMusic.Count) * 2
                + (LocalMusic.Picking ? 1 : 0)) * 4 + (LocalMusic.Reading ? 2 : 0) + (LocalMusic.On ? 1 : 0);
            if (state != musicState) { musicState = state; menu.Touch(); }

            // The change check runs outside play mode too; the mini player is only created and
            // ticked while playing. It is created once and parented under the HUD.
            if (!Application.isPlaying) return;
            if (miniPlayer == null)
            {
                miniPlayer = new GameObject("MiniPlayerUI").AddComponent<MiniPlayerViewController>();
                miniPlayer.transform.SetParent(transform, false);
                miniPlayer.Initialize(this);
            }

            bool inSongs = paused && settingsOpen && !worldMapOpen && listScreen == ListScreen.Jukebox;
            // A new song is announced once per Started value. songShown updates even when the
            // popup is suppressed on the jukebox screen or when the title is empty.
            if (MusicDirector.Started != songShown)
            {
                songShown = MusicDirector.Started;
                if (!inSongs && MusicDirector.NowTitle.Length > 0)
                    miniPlayer.Show(MusicDirector.NowTitle, MusicDirector.NowWhere);
            }

            // This is the exact negation of the driving test in SongKeys.
            bool onFoot = paused || PrototypeArena.AtFrontDoor
                || (arena.Session != null && arena.Session.Phase == MatchPhase.Countdown);
            miniPlayer.Tick(MusicDirector.NowSource, onFoot, inSongs);
        }
        static string SongKeysHint
        {
            get
            {
                // Pad players get the d-pad text, and keyboard players get their own layout's key
                // names. The hint is empty when no keyboard exists.
                if (PlayerDevice.Pad) return Loc.T("d-pad ‹ › while driving");
                var keyboard = Keyboard.current;
                return keyboard == null ? "" :
                    Loc.F("{0} {1} change the song", keyboard.commaKey.displayName, keyboard.periodKey.displayName);
            }
        }

        static void StepMine()
        {
            // With no folder chosen the first press opens the picker; after that it toggles the
            // player's own music.
            if (LocalMusic.Folder.Length == 0) LocalMusic.Pick();
            else LocalMusic.On = !LocalMusic.On;
        }
        /// <summary>
        /// Both this and MineIcon return null for any item other than the three music items.
        /// </summary>
        static string MineName(PauseMenu.Item item) => item switch
        {
            PauseMenu.Item.Jukebox => Loc.T("JUKEBOX"),
            PauseMenu.Item.MusicFolder => Loc.T("MUSIC FOLDER"),
            PauseMenu.Item.MyMusic => Loc.T("MY MUSIC"),
            _ => null
        };
        static string MineIcon(PauseMenu.Item item) => item switch
        {
            PauseMenu.Item.Jukebox => "player-play",
            PauseMenu.Item.MusicFolder => "list-search",
            PauseMenu.Item.MyMusic => "user",
            _ => null
        };
        static string MineDetail(PauseMenu.Item item)
        {
            if (item == PauseMenu.Item.Jukebox)
                return Loc.T("Every song of the game, and a visualizer that moves to it");
            if (item == PauseMenu.Item.MusicFolder)
                return LocalMusic.Folder.Length == 0
                    ? Loc.T("Where your songs are: ogg, mp3, wav, flac or aiff, in it and its folders")
                    : LocalMusic.Folder.Replace(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "~");
            if (item != PauseMenu.Item.MyMusic) return null;
            if (LocalMusic.Folder.Length == 0)
                return Loc.T("Your own songs in place of the game's music  ·  choose their folder first");
            if (!LocalMusic.Playing) return Loc.T("Your own songs in place of the game's music");
            return Loc.F("Now: {0}", LocalMusic.Title(LocalMusic.Current)) + "  ·  " + SongKeysHint;
        }
        string MineValue(PauseMenu.Item item)
        {
            if (item == PauseMenu.Item.Jukebox)
                return arena.Music == null ? "›"
                    : Loc.F("{0, plural, one {# song} other {# songs}}", arena.Music.Tracks.Count) + "  ›";
            if (item == PauseMenu.Item.MusicFolder)
                return LocalMusic.Picking ? Loc.T("Choosing…")
                    : LocalMusic.Folder.Length == 0 ? Loc.T("Choose") + "  ›"
                    : System.IO.Path.GetFileName(LocalMusic.Folder) + "  ›";
            if (item != PauseMenu.Item.MyMusic) return null;
            // The order matters: off comes first, then reading, then an empty folder, and only
            // then the song count.
            if (!LocalMusic.On) return Loc.T("Off");
            if (LocalMusic.Reading) return Loc.T("Reading the folder…");
            if (!LocalMusic.Playing) return Loc.T("On  ·  no songs there");
            return Loc.F("On  ·  {0, plural, one {# song} other {# songs}}", LocalMusic.Count);
        }
        /// <summary>
        /// Null ids and the local player never count as allies; others are checked against the
        /// match's teams.
        /// </summary>
        bool Ally(int? id) => id.HasValue && id.Value != LocalPlayer && arena.Session.AreTeammates(LocalPlayer, id.Value);
        /// <summary>
        /// The built table wins when the id is inside it. Otherwise the local player reads YOU, and
        /// id 2 reads "P3". A null id gives "?".
        /// </summary>
        string Name(int? id) => id.HasValue
            ? Known(id.Value, names) ? names[id.Value] : id.Value == LocalPlayer ? Loc.T("YOU") : $"P{id.Value + 1}" : "?";

        /// <summary>
        /// Uses the prebuilt painted label when known, otherwise paints the name white for the
        /// local player or in the player's arena color.
        /// </summary>
        string Who(int? id) => id.HasValue ? (Known(id.Value, painted) ? painted[id.Value] :
            Paint(Name(id), id.Value == LocalPlayer ? Color.white : arena.ColorOf(id.Value))) : "?";
        static bool Known(int id, string[] table) => table != null && id >= 0 && id < table.Length;

        internal string NameOf(int id) => Name(id);

        // The knockoff story, tagged in the loss color.
        internal void KnockedOff(int id, int by, bool gone)
        {
            // A thrower id below zero means a fall with no thrower. Gone picks the OUT tag and
            // drops the "one life left" tail.
            string tag = Paint(gone ? Loc.T("[OUT]") : Loc.T("[FELL]"), LossColor);
            Feed(by >= 0
                ? (gone ? Loc.F("{0} {1} threw {2} off", tag, Who(by), Who(id))
                        : Loc.F("{0} {1} threw {2} off · one life left", tag, Who(by), Who(id)))
                : gone ? Loc.F("{0} {1} fell",                     tag, Who(id))
                       : Loc.F("{0} {1} fell · one life left",    tag, Who(id)));
        }

        void BuildNames(MatchSession session)
        {
            // The language version is recorded alongside the tables built from it.
            namesLanguage = Loc.Version;
            int count = 0;
            // Tables are sized by the highest participant id plus one, not by the participant
            // count, so ids index them directly. Ids 0 and 3 give length 4, and slots 1 and 2 stay
            // null.
            for (int i = 0; i < session.Participants.Count; i++) count = Mathf.Max(count, session.Participants[i].ParticipantId + 1);
            names = new string[count];
            painted = new string[count];
            tags = new string[count];
            allyTags = new string[count];
            ghostTags = new string[count];
            // Threat labels cover every vehicle even when there are more vehicles than participant
            // slots.
            threatLabels = new Cached[Mathf.Max(count, arena.Vehicles.Count)];
            for (int c = 0; c < threatLabels.Length; c++) threatLabels[c] = new Cached();
            for (int i = 0; i < session.Participants.Count; i++)
            {
                int id = session.Participants[i].ParticipantId;
                names[id] = id == LocalPlayer ? Loc.T("YOU") : $"P{id + 1}";
                painted[id] = Paint(names[id], id == LocalPlayer ? Color.white : arena.ColorOf(id));
                tags[id] = $"P{id + 1}";
                allyTags[id] = Loc.F("{0} ALLY", tags[id]);
            }
        }
        /// <summary>
        /// Wraps the label in rich-text color and bold tags. The hex carries RGB only, so alpha is
        /// dropped.
        /// </summary>
        static string Paint(string label, Color color)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + "><b>" + label + "</b></color>";

        (Goal goal, Vector3 position) CurrentGoal()
        {
            // The goal is chosen by mode in priority order: wrecking, racing, hunting, then the
            // flag game. There is no goal outside play.
            MatchSession session = arena.Session;
            if (!session.InPlay) return (Goal.None, default);
            if (arena.Wrecking != null)
            {
                // A wrecking destination stays hidden until revealed and during a throwdown.
                if (!arena.DestinationRevealed || arena.Throwdown) return (Goal.None, default);
                return (Goal.Hot, arena.Destination);
            }
            if (arena.Racing != null)
            {
                if (!arena.DestinationRevealed) return (Goal.None, default);
                return (Goal.Race, arena.Destination);
            }
            if (arena.Hunting != null) return (Goal.None, default);
            if (!session.CarrierId.HasValue)
            {
                // With nobody carrying, the flag is a goal only while it is dropped or available.
                if (session.Flag != Cyviro.Core.FlagPhase.Dropped && session.Flag != Cyviro.Core.FlagPhase.Available) return (Goal.None, default);
                return (Goal.Flag, arena.FlagPosition);
            }
            int id = session.CarrierId.Value;
            if (id == LocalPlayer)
            {
                // The carrier with two scoring strips points at whichever of them is nearest.
                var destination = arena.Destination;
                if (arena.HasSecondaryDestination)
                {
                    Vector3 from = arena.Vehicles[LocalPlayer].Motor.Body.position;
                    // Comparing squared distances skips the square roots but gives the same
                    // ordering.
                    if ((arena.DestinationSecondary - from).sqrMagnitude < (destination - from).sqrMagnitude)
                        destination = arena.DestinationSecondary;
                }
                return (Goal.Deliver, destination);
            }
            // An enemy carrier is chased at its seen position, while a teammate carrier is
            // protected at its real transform.
            if (!session.AreTeammates(LocalPlayer, id)) return (Goal.Chase, arena.SeenTransform(arena.Vehicles[id]).position);
            return (Goal.Protect, arena.Vehicles[id].transform.position);
        }
        /// <summary>
        /// Flag, Chase, Protect and None all fall through to FlagColor.
        /// </summary>
        static Color GoalColor(Goal goal) => goal == Goal.Race ? PrototypeArena.RaceColor : goal == Goal.Hot ? HotZoneColor : goal == Goal.Deliver ? ZoneColor : FlagColor;

        public System.Collections.Generic.IReadOnlyList<int> Route => route;
        public Color RouteColor => routeColor;
        public Vector3 RouteTarget => goalPosition;
    }
}
