/*
 * Drives two parts of the HUD: a route toward the current goal, and the online section of the
 * pause menu. UpdateRoute re-plans at most four times a second. It measures road distances through
 * the arena graph and bumps routeVersion when the path or its colour changes. UpdateOnline reads
 * the menu's Online index and keeps the NetSession in line with it. Values 0–4 are fixed modes,
 * and every index from 5 up is a found game: cloud listings first, then LAN hosts. It refreshes
 * hosts and listed, which ChosenListing, ChosenHost and IndexOf index into. The typing, label and
 * hint members read joinCode, nameDraft and the session to build the menu's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Cyviro.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Cyviro
{
    public sealed partial class PrototypeHud : MonoBehaviour
    {
        private void UpdateRoute()
        {
            // Stays empty unless a goal exists; an empty path still counts as a route and is
            // compared against the stored one below.
            int[] path;
            (PrototypeHud.Goal current, Vector3 position) = this.CurrentGoal();
            // The goal and its position refresh on every call, while the costlier road search
            // below is throttled.
            this.goal = current;
            this.goalPosition = position;
            // unscaledTime keeps the quarter-second pacing running while the game is paused.
            if (Time.unscaledTime < this.nextRoute)
            {
                return;
            }
            this.nextRoute = Time.unscaledTime + 0.25f;
            path = Array.Empty<int>();
            // -1 means "no distance", and RouteText and ZoneText then show an empty string.
            this.routeDistance = this.carrierToZone = -1f;
            if (this.goal != PrototypeHud.Goal.None)
            {
                Vector3 start = this.arena.Vehicles[this.LocalPlayer].Motor.Body.position;
                // The start node comes from ReachableNode rather than NearestNode, because the car
                // itself is the one driving this route.
                this.routeDistance = this.RoadDistance(start, this.goalPosition, out path, true);
                // Only Chase and Protect goals have a carrier whose distance to the drop zone is
                // also shown.
                if (this.goal == PrototypeHud.Goal.Chase || this.goal == PrototypeHud.Goal.Protect)
                {
                    Vector3 destination = this.arena.Destination;
                    // With two destinations, the one nearer the goal is used. Squared lengths are
                    // compared to skip the square roots, which leaves the order unchanged.
                    if (this.arena.HasSecondaryDestination)
                    {
                        if ((this.arena.DestinationSecondary - this.goalPosition).sqrMagnitude < (destination - this.goalPosition).sqrMagnitude)
                        {
                            destination = this.arena.DestinationSecondary;
                        }
                    }
                    int[] carrierPath;
                    // The carrier's own route path is discarded; only its length feeds ZoneText.
                    this.carrierToZone = this.RoadDistance(this.goalPosition, destination, out carrierPath, false);
                }
            }
            // An unchanged path and colour keep the old route and version, so nothing redraws it
            // needlessly.
            if (Enumerable.SequenceEqual<int>(path, this.route) && PrototypeHud.GoalColor(this.goal) == this.routeColor)
            {
                return;
            }
            this.route = path;
            this.routeColor = PrototypeHud.GoalColor(this.goal);
            // The version counter marks a new path or colour, so a change can be spotted without
            // comparing arrays.
            this.routeVersion = this.routeVersion + 1;
        }

        /// <summary>
        /// Returns a distance on the horizontal plane. If the graph finds no route, the length is
        /// infinite and the result falls back to the straight flat distance between the points.
        /// Otherwise it is the route length plus the off-road legs at both ends. For example, a
        /// route of 100 with the start 3 from its node and the goal 4 from its node gives 107.
        /// </summary>
        private float RoadDistance(Vector3 from, Vector3 to, out int[] path, bool reachable = false)
        {
            // reachable picks ReachableNode for the start, otherwise NearestNode; the end always
            // uses NearestNode.
            int start = (reachable ? this.arena.ReachableNode(from) : this.arena.NearestNode(from));
            int end = this.arena.NearestNode(to);
            path = this.arena.Graph.FindRoute(start, end, out var length);
            if (float.IsInfinity(length))
            {
                return PrototypeHud.Flat(to - from).magnitude;
            }
            return (length + PrototypeHud.Flat(this.arena.NodePosition(start) - from).magnitude) + PrototypeHud.Flat(to - this.arena.NodePosition(end)).magnitude;
        }

        private string RouteText()
        {
            // The text is rebuilt only when the cached line reports its key stale for this
            // distance's key, so the string is not formatted every frame.
            if (this.routeLine.Stale(PrototypeHud.DistanceKey(this.routeDistance)))
            {
                this.routeLine.Set((this.routeDistance >= 0f ? PrototypeHud.Distance(this.routeDistance) : ""));
            }
            return this.routeLine.Text;
        }

        private string ZoneText()
        {
            if (this.zoneDistanceLine.Stale(PrototypeHud.DistanceKey(this.carrierToZone)))
            {
                this.zoneDistanceLine.Set((this.carrierToZone >= 0f ? PrototypeHud.Distance(this.carrierToZone) : ""));
            }
            return this.zoneDistanceLine.Text;
        }

        /// <summary>
        /// Dropping the height makes slopes and bridges count only their ground-plane length.
        /// </summary>
        private static Vector3 Flat(Vector3 value)
        {
            value.y = 0f;
            return value;
        }

        private void UpdateOnline()
        {
            // Until the menu has items, there is no Online choice to read or set.
            if (this.menu.Items.Count == 0)
            {
                return;
            }
            // During a match, the mode is not managed here; only the menu text is refreshed, at
            // most four times a second.
            if (NetSession.InMatch)
            {
                if (Time.unscaledTime < this.nextOnlineLook)
                {
                    return;
                }
                this.nextOnlineLook = Time.unscaledTime + 0.25f;
                this.RefreshOnlineWords();
                return;
            }
            int online = this.menu.Online;
            // On a mode change, the old notice and host failure are cleared, so the new mode
            // starts afresh.
            if (online != this.onlineWas)
            {
                this.hostFailed = false;
                NetSession.Notice = null;
                // Entering the join-with-code mode with no code typed tries the clipboard first.
                if (online == 3 && this.joinCode.Length == 0)
                {
                    this.PasteCopiedCode();
                }
            }
            // An unchanged mode is checked only every quarter second, while a new mode is handled
            // at once.
            if (online == this.onlineWas && Time.unscaledTime < this.nextOnlineLook)
            {
                return;
            }
            this.nextOnlineLook = Time.unscaledTime + 0.25f;
            NetSession current = NetSession.Current;
            if (online == 4)
            {
                // Hosting starts when there is no session, or when the current one is online or
                // not hosting. After a failed attempt it is not retried until the mode changes.
                if ((current == null || current.Online || !current.Hosts) && !this.hostFailed)
                {
                    current?.Leave();
                    try
                    {
                        NetSession.Host(NetLink.DefaultPort);
                    }
                    catch (InvalidOperationException)
                    {
                        // hostFailed stops a retry every quarter second while the port stays busy.
                        this.hostFailed = true;
                        NetSession.Notice = Loc.F("Cannot host: port {0} is in use, perhaps by another copy", new object[] { NetLink.DefaultPort });
                    }
                }
            }
            else if (online == 1)
            {
                // Mode 1 keeps only a public session and leaves any other.
                if (current != null && !current.Public)
                {
                    current.Leave();
                }
            }
            else if (online == 2)
            {
                // Mode 2 keeps only an online, hosting, non-public session, which is hosting with
                // a code.
                if (current != null && (!current.Online || !current.Hosts || current.Public))
                {
                    current.Leave();
                }
            }
            else if (online == 3)
            {
                // Mode 3 keeps only an online, non-hosting, non-public session, which is one
                // joined with a code.
                if (current != null && (!current.Online || current.Hosts || current.Public))
                {
                    current.Leave();
                }
            }
            else if (online == 0 || current != null && (current.Hosts || current.Online))
            {
                current?.Leave();
            }
            // Re-read because the branches above may have left or started a session.
            current = NetSession.Current;
            // Each new code is copied to the clipboard once. codeCopied also stops PasteCopiedCode
            // from pasting this copy's own code back in.
            if (current != null && current.Online && current.Hosts && !current.Public && current.Code.Length > 0 && current.Code != this.codeCopied)
            {
                this.codeCopied = current.Code;
                GUIUtility.systemCopyBuffer = current.Code;
            }
            if (online >= 5 || this.MultiplayerShown)
            {
                // The chosen game's key is taken before the lists are rebuilt, so the selection
                // can follow that game to its new position.
                string chosen = this.ChosenKey();
                int own = (current != null ? current.AnnouncedId : 0);
                List<LanBeacon.Found> found = new List<LanBeacon.Found>(NetSession.Browse());
                // Removes this copy's own announced host; an AnnouncedId of 0 means nothing is
                // announced and removes nothing.
                found.RemoveAll((LanBeacon.Found host) => own != 0 && host.Id == own);
                // Sorting by name, then by id, keeps the order stable between refreshes even when
                // names repeat.
                found.Sort((LanBeacon.Found a, LanBeacon.Found b) => {
                    if (a.Name != b.Name)
                    {
                        return string.CompareOrdinal(a.Name, b.Name);
                    }
                    return a.Id.CompareTo(b.Id);
                });
                this.hosts = found;
                NetCloud.Look(null, NetSession.Current?.CloudId);
                string cloudId = current?.CloudId;
                IReadOnlyList<NetCloud.Listing> listings;
                if (cloudId == null)
                {
                    listings = NetCloud.Listed;
                }
                else
                {
                    // The cloud game this session belongs to is left out of the list.
                    listings = (
                        from game in NetCloud.Listed
                        where game.Id != cloudId
                        select game).ToList<NetCloud.Listing>();
                }
                this.listed = listings;
                // Listings come first, then hosts, from index 5. For example, 2 listings and 3
                // hosts make 10 choices, indices 5–9. With none found there are still 6, so one
                // row can say "looking".
                this.menu.SetOnlineChoices(5 + Mathf.Max(1, this.listed.Count + this.hosts.Count));
                int index = this.IndexOf(chosen);
                if (index >= 0)
                {
                    this.menu.SelectOnline(5 + index);
                }
                // Re-read because SetOnlineChoices and SelectOnline can move the selection, and
                // onlineWas must hold the index actually shown.
                online = this.menu.Online;
            }
            else
            {
                // When no list is shown, browsing stops, and the one row from index 5 stays
                // available.
                NetSession.StopBrowsing();
                this.hosts = Array.Empty<LanBeacon.Found>();
                this.listed = Array.Empty<NetCloud.Listing>();
                this.menu.SetOnlineChoices(6);
            }
            // Storing the mode here is what makes the next call see it as unchanged.
            this.onlineWas = online;
            this.RefreshOnlineWords();
        }

        private void RefreshOnlineWords()
        {
            // The label, hint and Start label are joined into one string, so a single comparison
            // tells whether any of them changed.
            string str = string.Concat(new string[] { this.MenuLabel(PauseMenu.Item.Online), "|", this.OnlineHint(), "|", this.MenuLabel(PauseMenu.Item.Start) });
            if (str == this.onlineWords)
            {
                return;
            }
            this.onlineWords = str;
            // Refresh runs only on a real change in that text.
            this.menu.Refresh();
        }

        private LanBeacon.Found ChosenHost()
        {
            LanBeacon.Found item;
            if (NetSession.InMatch)
            {
                return null;
            }
            // Hosts follow the listings. For example, Online 8 with 2 listings gives host 1.
            int count = this.menu.Online - 5 - this.listed.Count;
            if ((count < 0 ? true : count >= this.hosts.Count))
            {
                return null;
            }
            item = this.hosts[count];
            return item;
        }

        private NetCloud.Listing ChosenListing()
        {
            NetCloud.Listing item;
            if (NetSession.InMatch)
            {
                return null;
            }
            // Listings start at index 5, so Online 6 is listing 1.
            int count = this.menu.Online - 5;
            if ((count < 0 ? true : count >= this.listed.Count))
            {
                return null;
            }
            item = this.listed[count];
            return item;
        }

        /// <summary>
        /// The key names the selected game by source and id, not by row, so IndexOf can find the
        /// same game after the lists are rebuilt; it is null when nothing is chosen.
        /// </summary>
        private string ChosenKey()
        {
            NetCloud.Listing listing = this.ChosenListing();
            if (listing != null)
            {
                return string.Concat("online ", listing.Id);
            }

            LanBeacon.Found found = this.ChosenHost();
            if (found == null)
            {
                return null;
            }
            return string.Concat("near ", found.Id.ToString());
        }

        /// <summary>
        /// The reverse of ChosenKey: the game's row offset in the combined list, or -1. For
        /// example, host 0's key with 2 listings gives 2.
        /// </summary>
        private int IndexOf(string key)
        {
            if (key == null)
            {
                return -1;
            }
            for (int i = 0; i < this.listed.Count; i++)
            {
                if (string.Concat("online ", this.listed[i].Id) == key)
                {
                    return i;
                }
            }
            for (int j = 0; j < this.hosts.Count; j++)
            {
                if (string.Concat("near ", this.hosts[j].Id.ToString()) == key)
                {
                    return this.listed.Count + j;
                }
            }
            return -1;
        }

        /// <summary>
        /// True only for a non-host link whose host address and port both match this host.
        /// </summary>
        private static bool JoinedTo(LanBeacon.Found host)
        {
            NetSession current = NetSession.Current;
            return (host == null || !(current != null) || current.Link == null || current.Link.IsHost || !(current.HostAddress == host.Address) ? false : current.HostPort == host.Port);
        }

        private void JoinHost(LanBeacon.Found host)
        {
            if (PrototypeHud.JoinedTo(host))
            {
                return;
            }
            // A host on another protocol build is not joined; a notice names both versions
            // instead.
            if (host.Version != NetProtocol.Build)
            {
                NetSession.Notice = Loc.F("{0} plays {1}; this copy is {2}", new object[] { host.Name, NetProtocol.Shown(host.Version), Application.version });
                return;
            }
            NetSession.Current?.Leave();
            NetSession.Notice = null;
            NetSession.Join(host.Address, host.Port, host.Name);
        }

        /// <summary>
        /// The current scene is reloaded after returning to the front door, so the arena starts
        /// over alone.
        /// </summary>
        private void LeaveOnline()
        {
            NetSession.Current?.Leave();
            PrototypeArena.ReturnToFrontDoor();
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// True for an online, hosting, non-public session, which is hosting with a code.
        /// </summary>
        private static bool HostingOnline
        {
            get
            {
                NetSession current = NetSession.Current;
                return (!(current != null) || !current.Online || !current.Hosts ? false : !current.Public);
            }
        }

        private static string PlaceOf(NetSession session)
        {
            if (!string.IsNullOrEmpty(session.HostName))
            {
                return session.HostName;
            }
            return Loc.T("online");
        }

        /// <summary>
        /// Does nothing while a public session exists; otherwise it joins or opens a public game
        /// for the arena chosen in the menu.
        /// </summary>
        private void PlayOnline()
        {
            NetSession current = NetSession.Current;
            if (current != null && current.Public)
            {
                return;
            }
            current?.Leave();
            NetSession.Notice = null;
            // The title is empty when there is no catalog or it has no arenas. The wait is 2 s
            // plus twice patience.NextDouble() seconds; for example, 0.5 gives 3 s.
            NetSession.PlayOnline((!(this.arena.Catalog != null) || this.arena.Catalog.Arenas.Length == 0 ? "" : this.arena.Catalog.Arenas[this.menu.Place].Title), TimeSpan.FromSeconds(2 + 2 * PrototypeHud.patience.NextDouble()), true);
            this.RefreshOnlineWords();
        }

        private void JoinListing(NetCloud.Listing game)
        {
            NetSession current = NetSession.Current;
            // Only with a public session that does not host does it return early: when that
            // session is already in this cloud game, or when a join to it is under way.
            if ((current == null || !current.Public || current.Hosts ? false : current.CloudId == game.Id || this.joiningGame == game.Id))
            {
                return;
            }
            this.joiningGame = game.Id;
            NetSession.Current?.Leave();
            NetSession.Notice = null;
            NetSession.JoinListed(game);
            // After joining, the view switches to mode 1. Setting onlineWas to 1 too means the
            // next UpdateOnline does not treat this as a mode change that clears the notice; mode
            // 1 also keeps the public session.
            NetSession.StopBrowsing();
            this.menu.SelectOnline(1);
            this.onlineWas = 1;
            this.RefreshOnlineWords();
        }

        private void HostOnline()
        {
            // If already hosting with a code, the existing session and its code are kept.
            if (PrototypeHud.HostingOnline)
            {
                return;
            }
            NetSession.Current?.Leave();
            NetSession.Notice = null;
            NetSession.HostOnline(PlayerName.Current);
            this.RefreshOnlineWords();
        }

        private void JoinWithCode()
        {
            NetSession current = NetSession.Current;
            // Already joined with this same code, so there is nothing to do.
            if (current != null && current.Online && !current.Hosts && !current.Public && current.Code == this.joinCode)
            {
                return;
            }
            if (this.joinCode.Length == 0)
            {
                this.PasteCopiedCode();
            }
            // With a pad, an empty code opens the on-screen keyboard. If it opens, the player is
            // told to type and then press A, and no join starts.
            if ((this.joinCode.Length != 0 ? false : PlayerDevice.Pad && Cyviro.Net.SteamDeck.ShowKeyboard()))
            {
                NetSession.Notice = Loc.T("Type the host's code, then A joins");
                this.RefreshOnlineWords();
                return;
            }
            // Still empty, so a notice explains where the code must come from.
            if (this.joinCode.Length == 0)
            {
                NetSession.Notice = (PlayerDevice.Pad ? Loc.T("Copy the host's code on this computer first: it is read from there") : Loc.T("Type or paste the host's code first"));
                this.RefreshOnlineWords();
                return;
            }
            current?.Leave();
            NetSession.Notice = null;
            NetSession.JoinOnline(this.joinCode);
            this.RefreshOnlineWords();
        }

        private bool TypingCode
        {
            // True only while paused, with menu items, outside a match. Without the multiplayer
            // panel, the Online item must be focused in mode 3 and the menu must not be on its
            // front page. With the panel shown, the focused row must be the Code row.
            get
            {
                if (!this.paused || this.menu.Items.Count <= 0 || NetSession.InMatch)
                {
                    return false;
                }
                if (!this.MultiplayerShown)
                {
                    if (this.menu.Front || this.menu.Focused != PauseMenu.Item.Online)
                    {
                        return false;
                    }
                    return this.menu.Online == 3;
                }
                return this.FocusedMultiplayerRow.Item1 == PrototypeHud.MultiplayerRow.Code;
            }
        }

        private bool TypingName
        {
            get
            {
                // True only while a name edit is open and the panel's Name row has focus.
                return (!this.editingName ? false : this.MultiplayerShown && this.FocusedMultiplayerRow.Item1 == PrototypeHud.MultiplayerRow.Name);
            }
        }

        private bool Typing
        {
            get
            {
                return (this.TypingCode ? true : this.TypingName);
            }
        }

        /// <summary>
        /// Adds one typed character to the code or the name. It is ignored when the window is
        /// unfocused, and while Ctrl or Command is held, so a paste shortcut's "v" is not typed as
        /// text.
        /// </summary>
        private void OnTextInput(char typed)
        {
            if (!this.Typing || !Application.isFocused)
            {
                return;
            }
            Keyboard current = Keyboard.current;
            if (current != null && (current.leftCommandKey.isPressed || current.rightCommandKey.isPressed || current.leftCtrlKey.isPressed || current.rightCtrlKey.isPressed))
            {
                return;
            }
            if (!this.TypingName)
            {
                // Each code character goes through SetCode, so it is cleaned and an old
                // code-joined session is left.
                this.SetCode(string.Concat(this.joinCode, typed.ToString()));
                return;
            }
            // A name may hold at most 16 characters: letters, digits, the four listed marks, and
            // single spaces that neither start it nor follow another space. For example, after
            // "Ann " a second space is refused.
            if (this.nameDraft.Length < 16 && (char.IsLetterOrDigit(typed) || "-_.\'".IndexOf(typed) >= 0 || typed == ' ' && this.nameDraft.Length > 0 && !this.nameDraft.EndsWith(" ")))
            {
                this.nameDraft = string.Concat(this.nameDraft, typed.ToString());
            }
        }

        /// <summary>
        /// Backspace removes the last character. A paste is added to the end of the draft and the
        /// whole draft is then run through PlayerName.Clean.
        /// </summary>
        private void EditName()
        {
            Keyboard current = Keyboard.current;
            if (current.backspaceKey.wasPressedThisFrame && this.nameDraft.Length > 0)
            {
                this.nameDraft = this.nameDraft.Substring(0, this.nameDraft.Length - 1);
            }
            if ((current.leftCommandKey.isPressed || current.rightCommandKey.isPressed || current.leftCtrlKey.isPressed || current.rightCtrlKey.isPressed) && current.vKey.wasPressedThisFrame)
            {
                this.nameDraft = PlayerName.Clean(this.nameDraft + GUIUtility.systemCopyBuffer);
            }
        }

        /// <summary>
        /// The first call opens an edit from the current name; on a pad it opens only if the
        /// on-screen keyboard appears. The second call saves the draft and closes the edit.
        /// </summary>
        private void EditOrKeepName()
        {
            if (!this.editingName)
            {
                if (PlayerDevice.Pad && !Cyviro.Net.SteamDeck.ShowKeyboard())
                {
                    return;
                }
                this.editingName = true;
                this.nameDraft = PlayerName.Current;
                return;
            }
            else
            {
                PlayerName.Choose(this.nameDraft);
                this.editingName = false;
                return;
            }
        }

        private string NameHint()
        {
            if (!this.editingName)
            {
                if (!PlayerDevice.Pad)
                {
                    return Loc.T("Players who find or join your games see this name. Enter changes it");
                }
                return Loc.T("Players who find or join your games see this name. Change it with a keyboard");
            }
            return Loc.T("Type a name · Enter keeps it · Esc forgets it");
        }

        /// <summary>
        /// Unlike the name, a paste replaces the whole code rather than adding to it.
        /// </summary>
        private void EditCode()
        {
            Keyboard current = Keyboard.current;
            if (current.backspaceKey.wasPressedThisFrame && this.joinCode.Length > 0)
            {
                this.SetCode(this.joinCode.Substring(0, this.joinCode.Length - 1));
            }
            if ((current.leftCommandKey.isPressed || current.rightCommandKey.isPressed || current.leftCtrlKey.isPressed || current.rightCtrlKey.isPressed) && current.vKey.wasPressedThisFrame)
            {
                this.SetCode(GUIUtility.systemCopyBuffer);
            }
        }

        private void SetCode(string code)
        {
            // The code is cleaned before comparing, so an input that cleans to the current code
            // changes nothing.
            code = NetCloud.CleanCode(code);
            if (code == this.joinCode)
            {
                return;
            }
            this.joinCode = code;
            NetSession current = NetSession.Current;
            // A session joined with a code belongs to the old code, so it is left when the code
            // changes.
            if ((current != null && current.Online && !current.Hosts && !current.Public ? true : false))
            {
                current.Leave();
            }
            NetSession.Notice = null;
            this.RefreshOnlineWords();
        }

        private void PasteCopiedCode()
        {
            string systemCopyBuffer = GUIUtility.systemCopyBuffer ?? "";
            string str = NetCloud.CleanCode(systemCopyBuffer);
            // The clipboard is taken only if it cleans to 4–8 characters, is at most 12 long once
            // trimmed, and is not the code this copy put there. Longer clipboard text is then not
            // mistaken for a code.
            if (str.Length >= 4 && str.Length <= 8 && systemCopyBuffer.Trim().Length <= 12 && str != this.codeCopied)
            {
                this.joinCode = str;
            }
        }

        /// <summary>
        /// Empty outside a match or without a link. A client shows its round trip in ms: a
        /// RoundTrip of 0.045 reads 45 ms. A host shows who has joined, plus how many wait for the
        /// next match.
        /// </summary>
        private static string OnlineTag()
        {
            NetSession current = NetSession.Current;
            if (!NetSession.InMatch || !(current != null) || current.Link == null)
            {
                return "";
            }
            return " · " + (!current.Link.IsHost ? Loc.F("online · {0:0} ms", new object[] { current.RoundTrip * 1000f }) : (current.Waiting <= 0 ? Loc.F("hosting {0}", new object[] { PrototypeHud.Friends(current.Joined) }) : Loc.F("hosting {0} (+{1} next match)", new object[] { PrototypeHud.Friends(current.Joined), current.Waiting })));
        }

        private string OnlineHint()
        {
            // A pending notice, such as a host failure or a version mismatch, replaces every other
            // hint.
            if (!string.IsNullOrEmpty(NetSession.Notice))
            {
                return NetSession.Notice;
            }
            NetSession netSession = NetSession.Current;
            if (NetSession.InMatch)
            {
                return (netSession == null || netSession.Link == null || !netSession.Link.IsHost ? Loc.T("Select to leave and play alone") : Loc.T("Select to stop hosting: everyone goes back to playing alone"));
            }
            switch (this.menu.Online)
            {
                case 0:
                    {
                        if (!this.MultiplayerShown)
                        {
                            return Loc.T("Right to play online with anyone, with friends by a code, or on this network");
                        }
                        return Loc.T("Host a game anyone online sees and joins, or join one of theirs");
                    }
                case 1:
                    {
                        if (netSession == null || !netSession.Public)
                        {
                            return Loc.T("Select to join an open game online, or to open one anyone can join");
                        }
                        if (netSession.Connecting)
                        {
                            return Loc.T("Signing in and looking for a game…");
                        }
                        if (netSession.Hosts)
                        {
                            // With no one joined or waiting, the hint says the game is listed and
                            // that Start plays on meanwhile.
                            return (netSession.Joined + netSession.Waiting <= 0 ? Loc.T("Your game is listed for anyone on this version, under Multiplayer. Start plays on meanwhile") : Loc.T("Your game is open to anyone on this version. Start begins it for everyone"));
                        }
                        if (!netSession.Welcomed)
                        {
                            return Loc.T("Connecting to the host…");
                        }
                        return (!netSession.NextMatch ? Loc.T("In. The host starts the match") : Loc.T("A match is under way: you play from the next one"));
                    }
                case 2:
                    {
                        if (netSession == null || !netSession.Online || !netSession.Hosts)
                        {
                            return Loc.T("Select to host a match friends anywhere join with its code");
                        }
                        if (netSession.Connecting)
                        {
                            return Loc.T("Signing in to Unity's services and making the match…");
                        }
                        // The code was already put on the clipboard by UpdateOnline, which is why
                        // the hint says "copied". The Start note appears once someone has joined.
                        return Loc.F("Code {0}, copied: send it to your friends, who join with it under Multiplayer", new object[] { netSession.Code }) + (netSession.Joined > 0 ? string.Concat(" · ", Loc.T("Start begins it for everyone")) : "");
                    }
                case 3:
                    {
                        if (netSession != null && netSession.Online && !netSession.Hosts)
                        {
                            if (!netSession.Welcomed)
                            {
                                return (!netSession.Connecting ? Loc.T("Connecting to the host…") : Loc.T("Finding the match…"));
                            }
                            return Loc.T("In. The host starts the match");
                        }
                        if (this.joinCode.Length > 0)
                        {
                            return (!PlayerDevice.Pad ? Loc.T("Enter joins · Backspace corrects") : Loc.T("A joins"));
                        }
                        return (!PlayerDevice.Pad ? Loc.T("Type or paste the host's code, then Enter") : Loc.T("Copy the host's code on this computer, then A joins it"));
                    }
                case 4:
                    {
                        // The local address is looked up until one is found and then cached; a
                        // null result is looked up again on the next call.
                        this.localAddress = this.localAddress ?? Cyviro.Net.LanBeacon.LocalAddress();
                        return (this.localAddress != null ? Loc.F("This Mac is {0}.", new object[] { this.localAddress }) + " " : "") + Loc.T("Friends on this network find this match under Multiplayer") + (netSession != null && netSession.Joined > 0 ? string.Concat(" · ", Loc.T("Start begins it for everyone")) : "");
                    }
                default:
                    {
                        NetCloud.Listing listing = this.ChosenListing();
                        if (listing != null)
                        {
                            return Loc.F("An open game online, {0} of {1} in. Start joins", new object[] { listing.Players, listing.MaxPlayers });
                        }
                        LanBeacon.Found found = this.ChosenHost();
                        if (found == null)
                        {
                            // Shows a failed online look if there is one, and says the search
                            // still goes on in the local network.
                            return (NetCloud.LookFailed != null ? Loc.F("Cannot look online: {0}. Looking on this network…", new object[] { NetCloud.LookFailed }) : Loc.T("Looking for games online and on this network…"));
                        }
                        // The text comes in three forms: one for a host already joined, one for a
                        // host on the same build, and one that also names another build's version.
                        return (string.IsNullOrEmpty(found.Place) ? "" : string.Concat(found.Place, " · ")) + (PrototypeHud.JoinedTo(found) ? Loc.F("{0} cars · {1} in. The host starts the match", new object[] { found.Cars, found.People }) : (found.Version == NetProtocol.Build ? Loc.F("{0} cars · {1} in. Start joins", new object[] { found.Cars, found.People }) : Loc.F("{0} cars · {1} in · plays {2}. Start joins", new object[] { found.Cars, found.People, NetProtocol.Shown(found.Version) })));
                    }
            }
        }

        private string OnlineLabel()
        {
            NetSession netSession = NetSession.Current;
            // Records whether a host name exists, so each label can choose between naming the host
            // and a generic wording.
            bool flag = netSession != null && !string.IsNullOrEmpty(netSession.HostName);
            if (NetSession.InMatch && netSession != null)
            {
                if (netSession.Link == null || !netSession.Link.IsHost)
                {
                    if (!netSession.Public)
                    {
                        return (flag ? Loc.F("Online with {0}", new object[] { netSession.HostName }) : Loc.T("Online with the host"));
                    }
                    return (flag ? Loc.F("Online · the {0} game", new object[] { netSession.HostName }) : Loc.T("Online · the online game"));
                }
                if (!netSession.Public)
                {
                    return Loc.F("Hosting · {0}", new object[] { PrototypeHud.Friends(netSession.Joined) });
                }
                // A public host counts itself, so Joined plus one players are shown.
                return Loc.F("Playing online · {0}", new object[] { PrototypeHud.Players(netSession.Joined + 1) });
            }
            switch (this.menu.Online)
            {
                case 0:
                    return Loc.T("Online: off");
                case 1:
                    {
                        if (netSession == null || !netSession.Public)
                        {
                            return Loc.T("Play online");
                        }
                        if (netSession.Connecting)
                        {
                            return Loc.T("Play online · finding a game…");
                        }
                        if (netSession.Hosts)
                        {
                            if (netSession.Joined + netSession.Waiting <= 0)
                            {
                                return Loc.T("Playing online · waiting for players");
                            }
                            // The count includes this host as well as joined and waiting players.
                            // The colour tag marks that someone is in.
                            return "<color=#FF9F1C>" + Loc.F("Playing online · {0} in", new object[] { PrototypeHud.Players(1 + netSession.Joined + netSession.Waiting) }) + "</color>";
                        }
                        if (!netSession.Welcomed)
                        {
                            return Loc.T("Play online · joining…");
                        }
                        if (!netSession.NextMatch)
                        {
                            return (flag ? Loc.F("In the {0} game", new object[] { netSession.HostName }) : Loc.T("In the online game"));
                        }
                        return (flag ? Loc.F("In the {0} game · next match", new object[] { netSession.HostName }) : Loc.T("In the online game · next match"));
                    }
                case 2:
                    {
                        if (netSession == null || !netSession.Online || !netSession.Hosts)
                        {
                            return Loc.T("Host online");
                        }
                        if (netSession.Connecting)
                        {
                            return Loc.T("Hosting online · starting…");
                        }
                        if (netSession.Joined <= 0)
                        {
                            return Loc.F("Hosting online · code {0}", new object[] { netSession.Code });
                        }
                        return "<color=#FF9F1C>" + Loc.F("Hosting online · {0} in", new object[] { PrototypeHud.Friends(netSession.Joined) }) + "</color>";
                    }
                case 3:
                    {
                        if (netSession != null && netSession.Online && !netSession.Hosts)
                        {
                            if (netSession.Welcomed)
                            {
                                return (flag ? Loc.F("In {0}'s match", new object[] { netSession.HostName }) : Loc.T("In the host's match"));
                            }
                            return Loc.F("Joining {0}…", new object[] { netSession.Code });
                        }
                        // A trailing underscore is shown as a cursor while the code is being
                        // typed.
                        return (this.joinCode.Length > 0 || this.TypingCode ? Loc.F("Join with a code: {0}", new object[] { this.joinCode + (this.TypingCode ? "_" : "") }) : Loc.T("Join with a code"));
                    }
                case 4:
                    {
                        // A LAN host is a non-online session whose link is the host; anything else
                        // shows the plain choice.
                        if (netSession == null || netSession.Online || netSession.Link == null || !netSession.Link.IsHost)
                        {
                            return Loc.T("Host on this network");
                        }
                        if (netSession.Joined <= 0)
                        {
                            return Loc.T("Hosting · waiting for friends");
                        }
                        return "<color=#FF9F1C>" + Loc.F("Hosting · {0} in", new object[] { PrototypeHud.Friends(netSession.Joined) }) + "</color>";
                    }
                default:
                    {
                        NetCloud.Listing listing = this.ChosenListing();
                        if (listing != null)
                        {
                            return Loc.F("Join {0} · {1}/{2} online", new object[] { listing.Place, listing.Players, listing.MaxPlayers });
                        }

                        LanBeacon.Found found = this.ChosenHost();
                        if (found == null)
                        {
                            return Loc.T("Games: looking…");
                        }
                        if (PrototypeHud.JoinedTo(found))
                        {
                            // JoinedTo being true means a current session with a link exists, so
                            // netSession is not null here.
                            return (!netSession.Welcomed ? Loc.F("Joining {0}…", new object[] { found.Name }) : Loc.F("In {0}'s match", new object[] { found.Name }));
                        }
                        return Loc.F("Join {0}", new object[] { found.Name });
                    }
            }
        }
    }
}
