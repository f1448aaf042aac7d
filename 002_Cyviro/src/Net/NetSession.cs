using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Cyviro.Core;
using Unity.Collections;
using Unity.Services.CloudCode;
using Unity.Services.Multiplayer;

namespace Cyviro.Net
{
    /// <summary>
    /// The online session around matches. It survives scene loads, so leaving a match and
    /// loading the arena again does not take it with it. It finds or opens a room over Unity's
    /// services or the LAN, connects the copies over a `NetLink` and decides when each match
    /// begins. Only the host listens.
    /// </summary>
    public sealed class NetSession : UnityEngine.MonoBehaviour
    {
        public static NetSession Current { get; private set; }
        public static MatchSetup Setup => Current != null ? Current.setup : null;
        public static bool InMatch => Setup != null;

        /// <summary>The words for the menu to show after a session ends or fails.</summary>
        public static string Notice;

        public NetLink Link { get; private set; }
        public bool Online { get; private set; }
        public bool Hosts { get; private set; }

        /// <summary>A copy that hosts matches without playing in them.</summary>
        public bool Serves { get; private set; }

        /// <summary>Host seats in this copy's room: none for a copy that only serves invisibly.</summary>
        private int HostSeats => Serves ? 0 : 1;
        public bool Connecting => Online && Link == null;

        /// <summary>Online sessions listed with the rest: found from the front door.</summary>
        public bool Public { get; private set; }

        /// <summary>Let in while a match runs: this copy plays from the next one.</summary>
        public bool NextMatch { get; private set; }
        public int Waiting => waiting.Count;

        public static bool IsHostCopy => Current != null && Current.Link != null && Current.Link.IsHost;
        public static bool IsJoiner => Current != null && Current.Link != null && !Current.Link.IsHost;

        /// <summary>The host copy that only serves matches: hosting with no player in it.</summary>
        public static bool IsServerCopy => Current != null && Current.Serves && Current.Link != null
                                        && Current.Link.IsHost;

        public const float AnswerSeconds = 8f;
        public const float QuickPatience = 30f;
        public const float FullCountdown = 3f;

        /// <summary>The most people a game takes, the host included.</summary>
        private const int MostPeople = 8;

        private static ushort port = NetLink.DefaultPort;
        private static string address = "127.0.0.1";

        /// <summary>Matches one dedicated copy hosts before standing down.</summary>
        private static int matchesWanted = 1;
        /// <summary>The room waits for this many people before starting (self-test).</summary>
        private static int waitFor = 1;
        /// <summary>Seconds into a match after which a joiner leaves on purpose (self-test).</summary>
        private static float leaveAfter = float.PositiveInfinity;

        /// <summary>Seconds into a match after which a joiner goes dark (self-test): <see cref="InTheDark"/>.</summary>
        private static float dropAfter = float.NaN;
        private static float dropFor = 12f;
        private bool darkOver;
        public ushort HostPort { get; private set; }
        public string HostAddress { get; private set; } = "";

        /// <summary>The code others type to join this copy's online session.</summary>
        public string Code { get; private set; } = "";

        /// <summary>The id this copy's LAN announcement carries, when it hosts one.</summary>
        public int AnnouncedId => announcer?.Id ?? 0;

        /// <summary>The player id on a room member's seat ("" for a local-only seat).</summary>
        public string PlayerIdOf(int slot) { return seatPlayers.TryGetValue(slot, out string id) ? id : ""; }

        /// <summary>The ranked queue a dedicated copy serves, if any.</summary>
        public static string RankedQueue { get; private set; }

        private static double Now => UnityEngine.Time.realtimeSinceStartupAsDouble;

        private static string logPath;
        private static string codePath;
        private static string profile;
        private static string onlineWay;
        private static float lagSeconds;
        private static float jitterSeconds;
        private static bool withBot;
        private static bool fromCommandLine;
        private System.IO.StreamWriter log;
        private string matchQueue;
        private ISession cloud;
        private LanBeacon announcer;
        private readonly Dictionary<int, int> joinerSlots = new Dictionary<int, int>();
        private readonly Dictionary<int, string> playerIds = new Dictionary<int, string>();
        private readonly Dictionary<int, string> seatPlayers = new Dictionary<int, string>();
        private readonly Dictionary<int, Loadout> wearing = new Dictionary<int, Loadout>();
        private Loadout? sentWearing;
        private readonly HashSet<int> waiting = new HashSet<int>();
        private double nextMatchAt = double.PositiveInfinity;
        private int matches, matchesEnded;
        private bool leaveAfterPoll;
        private bool backToFrontDoor;
        private MatchSetup setup;
        private readonly NetWriter writer = new NetWriter();
        private double nextPing;
        private double startedAt, matchStartedAt;
        private double endedAt = double.PositiveInfinity;

        /// <summary>When an injected drop ends, NaN before one began.</summary>
        private double darkUntil = double.NaN;

        /// <summary>Bytes sent and received, by message kind, since this copy's session began.</summary>
        public readonly long[] SentBytes = new long[32];
        public readonly long[] ReceivedBytes = new long[32];
        public readonly int[] SentMessages = new int[32];
        public readonly int[] ReceivedMessages = new int[32];

        /// <summary>Round trip per joiner seat.</summary>
        public readonly Dictionary<int, float> RoundTrips = new Dictionary<int, float>();
        public float RoundTrip { get; private set; }
        public NetMatch Match { get; set; }

        /// <summary>The placeholder driver beside a remote driver — for testing the plumbing alone.</summary>
        public bool DrivesWithBot { get; private set; }

        public int Joined => joinerSlots.Count;
        public bool Welcomed { get; private set; }

        public int SlotOf(int peer)
        {
            return joinerSlots.TryGetValue(peer, out int slot) ? slot : -1;
        }

        public int PeerOf(int slot)
        {
            foreach (KeyValuePair<int, int> e in joinerSlots)
                if (e.Value == slot) return e.Key;
            return -1;
        }

        /// <summary>Each joiner's name, as the host learned it.</summary>
        private readonly Dictionary<int, string> names = new Dictionary<int, string>();

        // The room's own slot list, ready flags and the seconds counting down. Joiners count
        // down for themselves from the roster, so they see the same timer without waiting for
        // a roster packet every frame.
        public string HostName { get; private set; } = "";
        public int QuickSeats { get; private set; }

        /// <summary>The mode this room plays.</summary>
        public GameMode QuickMode { get; private set; }

        /// <summary>This copy's own seat in the room, local or on whoever hosts it.</summary>
        public int QuickSlot { get; private set; }
        public bool Ready { get; private set; }

        /// <summary>Give up instead of starting alone when nobody came.</summary>
        public bool AloneIfEmpty { get; set; }
        public bool NobodyCame { get; private set; }
        private readonly HashSet<int> readyPeers = new HashSet<int>();
        private string[] seated = new string[0];
        private bool[] seatedReady = new bool[0];
        private byte[] seatedClass = new byte[0];
        public IReadOnlyList<string> Seated => seated;
        public IReadOnlyList<bool> SeatReady => seatedReady;
        public IReadOnlyList<byte> SeatClass => seatedClass;
        private double rosterAt;
        private int roomVersion;
        private bool rosterDue;
        private int moves;
        private const int MostMoves = 2;
        private float aloneFrom = -1f;

        /// <summary>How long losing your link waits for the host before the match ends without you.</summary>
        public const float RejoinSeconds = 60f;

        /// <summary>How long a host may stay silent in a match before a joiner counts it as lost.</summary>
        public const float QuietSeconds = 3f;
        private const float RedialSeconds = 3f;

        /// <summary>NaN when nobody is counting.</summary>
        private double botsAt = double.NaN;
        private double startsAt = double.NaN;
        private double roomOpenedAt = double.NaN;
        private double readyAt = double.NaN;
        private int seatedVersion = -1;
        /// <summary>
        /// Negative means no countdown; otherwise the seconds left, never below zero.
        /// </summary>
        public float BotsIn => double.IsNaN(botsAt) ? -1f : UnityEngine.Mathf.Max(0f, (float)(botsAt - Now));
        public float StartsIn => double.IsNaN(startsAt) ? -1f : UnityEngine.Mathf.Max(0f, (float)(startsAt - Now));

        public static int SeatsFor(GameMode mode)
        {
            // Team modes take six seats; every other mode takes four.
            return MatchRules.IsTeamPlay(mode) ? 6 : 4;
        }

        /// <summary>
        /// Quick play: asks the matchmaker first when it is worth asking, and otherwise (or when
        /// it finds nothing) opens or finds a quick room.
        /// </summary>
        public static NetSession QuickMatch(GameMode mode, string place, TimeSpan patience, bool open = true)
        {
            NetSession session = Create();
            session.Online = session.Public = true;
            session.HostName = place ?? "";
            session.QuickSeats = SeatsFor(mode);
            session.QuickMode = mode;
            session.Ready = fromCommandLine;

            void OpenRoom()
            {
                session.OpenOnline("quick", handler => NetCloud.PlayOnline(session.QuickSeats, place, handler, patience,
                                                                           open, NetCloud.QuickIndex(mode)));
            }

            if (NetMatchmaker.Worth && NetMatchmaker.PoolFor(mode) != null && onlineWay != "room")
                session.FindMatch("quick", OpenRoom);
            else
                OpenRoom();
            return session;
        }

        public void MakeQuick(GameMode mode, int seats)
        {
            QuickMode = mode;
            // Quick rooms are held between two and eight seats.
            QuickSeats = UnityEngine.Mathf.Clamp(seats, 2, 8);
            Ready |= fromCommandLine;
            if (Link != null && Link.IsHost) roomOpenedAt = Now;
        }

        public void SetReady(bool ready)
        {
            if (ready == Ready) return;
            Ready = ready;
            roomVersion++;
            SendReady();
        }

        private void SendReady()
        {
            if (Link == null || Link.IsHost || !Welcomed) return;
            var ready = new NetMessages.Ready { On = Ready };
            Send(0, ready.Write(writer), reliably: true);
        }

        private int FreeSlot()
        {
            // Seat 0 is the host's unless this copy only serves, so joiners start at 1 or at 0.
            int slot = HostSeats;
            while (joinerSlots.ContainsValue(slot)) slot++;
            return slot;
        }

        /// <summary>A player name from the network, capped and trimmed the same everywhere it is read.</summary>
        private static string Clean(string name)
        {
            name = (name ?? "").Trim();
            // Names are cut to sixteen characters after trimming.
            return name.Length <= 16 ? name : name.Substring(0, 16);
        }

        /// <summary>
        /// A public quick room with nobody else in it moves to a better listed room, once the
        /// listing was taken after this copy found itself alone. Two moves at most, so copies do
        /// not chase one another from room to room.
        /// </summary>
        private bool MoveToABetterRoom()
        {
            // Any joiner, any other cloud member, a serving copy, a private room or the move limit
            // cancels the move and resets the alone clock.
            if (Serves || !Public || cloud == null || joinerSlots.Count > 0 || cloud.PlayerCount > 1 || moves >= MostMoves)
            {
                aloneFrom = -1f;
                return false;
            }
            if (aloneFrom < 0f) aloneFrom = UnityEngine.Time.unscaledTime;
            NetCloud.Look(profile, cloud.Id);
            // The listing must be newer than the moment this copy found itself alone, so a room
            // list taken earlier never triggers a move.
            if (NetCloud.ListedAt < aloneFrom) return false;
            NetCloud.Listing better = NetCloud.BetterRoom(NetCloud.QuickIndex(QuickMode), cloud.Id, NetCloud.Listed);
            if (better == null) return false;
            Write("moving", $"\"from\":\"{Escape(cloud.Id)}\",\"to\":\"{Escape(better.Id)}\",\"people\":{better.Players}");
            UnityEngine.Debug.Log($"[Cyviro] Alone in a room while another is open ({better.Players} in it): leaving this one for it.");
            string place = HostName;
            GameMode mode = QuickMode;
            bool wasReady = Ready, wasAlone = AloneIfEmpty;
            int asMoved = moves + 1;
            // Create supersedes this session and clears SessionChoice on Leave, so the arena
            // choice is read before it and put back after it.
            string carried = ArenaCatalog.SessionChoice;
            NetSession next = Create();
            ArenaCatalog.SessionChoice = carried;
            next.Online = next.Public = true;
            next.HostName = place;
            next.QuickSeats = SeatsFor(mode);
            next.QuickMode = mode;
            next.Ready = wasReady;
            next.AloneIfEmpty = wasAlone;
            next.moves = asMoved;
            // A random wait of two to four seconds keeps two lone copies that move at once from
            // landing in step on each other's empty rooms.
            System.TimeSpan patience = System.TimeSpan.FromSeconds(2 + 2 * UnityEngine.Random.value);
            next.OpenOnline("quick", handler => NetCloud.PlayOnline(next.QuickSeats, place, handler, patience,
                                                                    true, NetCloud.QuickIndex(mode)));
            return true;
        }

        private void TickQuick()
        {
            if (QuickSeats <= 0 || Link == null || setup != null) return;

            // Only the copy hosting the room counts it down and may move it.
            if (!Link.IsHost) return;
            if (MoveToABetterRoom()) return;

            // A server with nobody in it keeps restarting its thirty seconds, so the countdown
            // only begins once the first joiner arrives.
            if (double.IsNaN(roomOpenedAt) || (Serves && joinerSlots.Count == 0)) roomOpenedAt = Now;
            if (fromCommandLine && !Serves) SetReady(joinerSlots.Count >= waitFor);
            if (seatedVersion != roomVersion || seated.Length != QuickSeats)
            {
                seatedVersion = roomVersion;
                var names = new string[QuickSeats];
                var ready = new bool[QuickSeats];
                var roster = new byte[QuickSeats];
                if (!Serves)
                {
                    // A copy that hosts invisibly has no seat in its own room.
                    names[0] = Clean(PlayerName.Current);
                    if (names[0].Length == 0) names[0] = "HOST";
                    ready[0] = Ready;
                    roster[0] = Loadout.ClassOf(PrototypeArena.ArchetypeOverride);
                }
                foreach (KeyValuePair<int, int> e in joinerSlots)
                    if (e.Value < names.Length)
                    {
                        names[e.Value] = this.names.TryGetValue(e.Key, out string n) && n.Length > 0 ? n : $"PLAYER {e.Value + 1}";
                        ready[e.Value] = readyPeers.Contains(e.Key);
                        roster[e.Value] = wearing.TryGetValue(e.Key, out Loadout worn) ? worn.Class : (byte)0;
                    }

                for (int i = 0; i < names.Length; i++) names[i] ??= "";
                seated = names;
                seatedReady = ready;
                seatedClass = roster;
                rosterDue = true;
            }
            int people = HostSeats + joinerSlots.Count;
            int agreed = (!Serves && Ready) ? 1 : 0;
            foreach (int peer in joinerSlots.Keys) if (readyPeers.Contains(peer)) agreed++;
            // A room with nobody in it is never settled, even though zero ready out of zero people
            // would otherwise count as agreement.
            bool settled = people > 0 && agreed >= people;
            if (settled && double.IsNaN(readyAt))
            {
                readyAt = Now;
                rosterDue = true;
            }
            else if (!settled && !double.IsNaN(readyAt))
            {
                readyAt = double.NaN;
                rosterDue = true;
            }
            // Bots fill the room thirty seconds after it opened; everyone ready starts it sooner.
            botsAt = roomOpenedAt + 30.0;
            // Everyone ready starts the room three seconds later, but never after the bots'
            // deadline. A room opened at 100 s that settles at 128 s starts at 130 s, not 131 s.
            startsAt = settled
                ? System.Math.Min(readyAt + FullCountdown, botsAt)
                : double.NaN;
            // Unsettled rooms wait for the bots' deadline. A serving copy with nobody in it never
            // starts, and its open time is pushed forward every frame above.
            if (Now >= (settled ? startsAt : botsAt))
            {
                if (!Serves || joinerSlots.Count > 0)
                {
                    // NobodyCame is left for the menu to read; the room stays open and is not
                    // started.
                    if (AloneIfEmpty && joinerSlots.Count == 0) { NobodyCame = true; return; }
                    SendRoster(true);
                    // A locked room accepts no peer at all, so nobody races the start below.
                    NetCloud.Lock(cloud);
                    StartMatch();
                    return;
                }
            }
            SendRoster(false);
        }

        private void SendRoster(bool now)
        {
            // Outside a forced send, the roster goes out once a second unless something changed.
            if (!now && !rosterDue && Now - rosterAt < 1.0) return;
            rosterDue = false;
            rosterAt = Now;
            var sent = new NetMessages.Roster
            {
                Seats = QuickSeats, Names = seated, BotsIn = BotsIn, StartsIn = StartsIn,
                Ready = seatedReady, Classes = seatedClass
            };
            foreach (int peer in joinerSlots.Keys) Send(peer, sent.Write(writer), reliably: true);
        }

        private void HearRoster(NetMessages.Roster roster)
        {
            QuickSeats = roster.Seats;
            seated = roster.Names ?? new string[0];
            seatedReady = roster.Ready ?? new bool[0];
            seatedClass = roster.Classes ?? new byte[0];
            // Timers arrive as seconds remaining, so they become local deadlines. Negative means
            // no countdown.
            botsAt = roster.BotsIn < 0f ? double.NaN : Now + roster.BotsIn;
            startsAt = roster.StartsIn < 0f ? double.NaN : Now + roster.StartsIn;
        }

        private void HearReady(int peer, bool ready)
        {
            if (ready) readyPeers.Add(peer); else readyPeers.Remove(peer);
            roomVersion++;
        }

        /// <summary>
        /// Peers that said goodbye before their link closed: they left on purpose, so no seat is
        /// held for them and a joiner does not try to get back.
        /// </summary>
        private readonly HashSet<int> saidBye = new HashSet<int>();

        private void SayBye()
        {
            // Nothing goes out while an injected drop is under way. Send counts only what the link
            // accepted.
            if (Link == null || Dark) return;
            int sent = 0;
            for (int peer = 0; peer < Link.PeerCount; peer++)
                if (Link.IsConnected(peer)) { Send(peer, writer.Begin(NetKind.Bye), reliably: true); sent++; }
            if (sent == 0) return;
            // Flushed before the link is disposed beside this, so the goodbye does not go
            // with the link's outbound queue.
            Link.Flush();
            Write("bye said", $"\"to\":{sent}");
        }

        // A joiner that loses its host keeps trying to get back for a while, and if it
        // reconnects before the match ends it gets its seat back.
        // Past the allowance its place ends for it like before.
        public bool Rejoining => !double.IsNaN(rejoinUntil);
        public float RejoinLeft => Rejoining ? UnityEngine.Mathf.Max(0f, (float)(rejoinUntil - Now)) : 0f;
        private bool CanRejoin => setup != null && seatKey != 0 && !Online
                                  && !string.IsNullOrEmpty(HostAddress)
                                  && Match != null && !Match.Over;

        private int seatKey;
        private double lastHeard;
        private double nextDial;
        private bool rejoinDue;
        private double rejoinUntil = double.NaN;
        private readonly Dictionary<int, int> keys = new Dictionary<int, int>();
        private readonly Dictionary<int, HeldSeat> held = new Dictionary<int, HeldSeat>();

        private struct HeldSeat
        {
            public int Slot;
            public int Match;
            public string Name;
            public double Until;
        }

        private int KeyFor(int peer)
        {
            // Keys start at 1 because 0 means "no key" in a hello and in a welcome.
            int key = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1, int.MaxValue);
            keys[peer] = key;
            return key;
        }

        private void HoldSeat(int peer, int slot, string name)
        {
            // Seats are held only while a match is running; a drop in the room or after the end
            // frees the seat at once.
            if (!keys.TryGetValue(peer, out int key) || setup == null || Match == null || Match.Over) return;
            held[key] = new HeldSeat { Slot = slot, Match = matches, Name = name, Until = Now + RejoinSeconds };
            Write("seat held", $"\"slot\":{slot},\"for_s\":{RejoinSeconds:0}");
        }

        private void LetGoOfSeats()
        {
            if (held.Count == 0) return;
            List<int> expired = null;
            foreach (KeyValuePair<int, HeldSeat> e in held)
                if (Now > e.Value.Until)
                {
                    expired ??= new List<int>();
                    expired.Add(e.Key);
                }
            if (expired == null) return;
            foreach (int key in expired)
            {
                Write("seat let go", $"\"slot\":{held[key].Slot}");
                held.Remove(key);
            }
        }

        /// <summary>
        /// A held seat is given back only in the same match and before it expires; it is removed on
        /// any lookup, so one key can claim it once.
        /// </summary>
        private bool Rejoin(int peer, int key, string name)
        {
            int slot = -1;
            if (held.TryGetValue(key, out HeldSeat seat))
            {
                held.Remove(key);
                if (setup != null && seat.Match == matches && Now <= seat.Until) slot = seat.Slot;
            }
            else
            {
                // The same player on a new link while the old one has not noticed yet.
                int old = -1;
                // With no held seat, a key still bound to another live peer means the same player
                // came back before its old link was noticed as gone; the new link takes that seat
                // and the old one is dropped.
                foreach (KeyValuePair<int, int> e in keys)
                    if (e.Value == key && e.Key != peer && joinerSlots.ContainsKey(e.Key)) old = e.Key;
                if (old >= 0)
                {
                    slot = joinerSlots[old];
                    joinerSlots.Remove(old);
                    names.Remove(old);
                    keys.Remove(old);
                    Link.Drop(old);
                }
            }
            // An unknown or stale key falls through and the caller treats the hello as a fresh
            // join.
            if (slot < 0) return false;
            joinerSlots[peer] = slot;
            keys[peer] = key;
            names[peer] = name;
            roomVersion++;
            var welcome = new NetMessages.Welcome { Slot = slot, Key = key };
            Send(peer, welcome.Write(writer), reliably: true);
            Write("rejoined", $"\"peer\":{peer},\"slot\":{slot}");
            if (setup != null) Match?.Back(slot, peer);
            return true;
        }

        private void TickRejoin()
        {
            // A long hitch on this copy is not the host going quiet.
            if (UnityEngine.Time.unscaledDeltaTime > 1f) lastHeard = System.Math.Max(lastHeard, Now);
            if (!Rejoining)
            {
                // Silence is timed from the later of the last packet and the match start, so the
                // quiet while a scene loads is not taken as a lost host.
                bool quiet = Link.IsConnected(0) && setup != null && Now - System.Math.Max(lastHeard, matchStartedAt) > QuietSeconds;
                bool dropped = rejoinDue;
                rejoinDue = false;
                // The drop flag is cleared even when no rejoin can follow, so a stale drop cannot
                // start one later.
                if (!(dropped || quiet) || !CanRejoin) return;
                rejoinUntil = Now + RejoinSeconds;
                Write("lost", $"\"why\":\"{(dropped ? "dropped" : "quiet")}\",\"slot\":{setup.Slot}");
                Redial();
                return;
            }
            if (Now > rejoinUntil)
            {
                rejoinUntil = double.NaN;
                Write("gave up", $"\"slot\":{setup?.Slot ?? -1}");
                if (fromCommandLine) { Quit("could not get back"); return; }
                Notice = Loc.T("Lost the connection to the match");
                leaveAfterPoll = true;
                backToFrontDoor = true;
                return;
            }
            // While the link is still down, a new dial is made every RedialSeconds until the
            // allowance runs out.
            if (!Link.IsConnected(0) && Now >= nextDial) Redial();
        }

        private void Redial()
        {
            nextDial = Now + RedialSeconds;
            saidBye.Clear();
            // Link is nulled and its handlers unhooked before it is disposed, because Attach
            // refuses any new link while one is set and the old link's events must not reach this
            // session.
            NetLink old = Link;
            Link = null;
            old.Connected    -= OnConnected;
            old.Disconnected -= OnDisconnected;
            old.Received     -= OnReceived;
            old.Dispose();
            Attach(NetLink.Join(HostAddress, HostPort));
        }

        private void Rejoined(int slot)
        {
            rejoinUntil = double.NaN;
            // Coming back to the same seat continues the match. A different seat means the match
            // moved on, and this copy waits for the next one from the front door.
            if (setup != null && slot == setup.Slot)
            {
                Write("back", $"\"slot\":{slot}");
                return;
            }
            Write("too late", $"\"slot\":{slot}");
            QuickSlot = slot;
            NextMatch = true;
            if (!fromCommandLine) Notice = Loc.T("Back too late: you play from the next match");
            setup = null;
            Match = null;
            PrototypeArena.ReturnToFrontDoor();
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        // Writes one JSON line to the session log, when one was asked for.
        public void Write(string what, string fields)
        {
            if (log == null) return;
            string role = Link == null ? "none" : Link.IsHost ? (Serves ? "server" : "host") : "join";
            log.WriteLine($"{{\"t\":{Now:0.0000},\"role\":\"{role}\",\"what\":\"{what}\"{(fields.Length > 0 ? "," : "")}{fields}}}");
        }

        private static string Escape(string text)
        {
            return (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
        }

        private void Quit(string why)
        {
            Write("quit", $"\"why\":\"{why}\"");
            fromCommandLine = false;
            // A server withdraws its deployment so it is not left running after its match.
            if (Serves) EndDeployment();
            UnityEngine.Application.Quit();
        }

        /// <summary>Begins a match with everyone in the room, telling each joiner its seat.</summary>
        public void StartMatch()
        {
            if (Link == null || !Link.IsHost) return;
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();

            foreach (int peer in waiting)
                if (!joinerSlots.ContainsKey(peer)) joinerSlots[peer] = joinerSlots.Count + 1;
            waiting.Clear();
            held.Clear();
            nextMatchAt = double.PositiveInfinity;

            // A quick room puts whoever is there plus whoever is missing from its slot list, so
            // people already agreed keep their seat order and the bots only ever go at the end.
            int people = HostSeats + joinerSlots.Count;
            // A quick room always fields at least its seat count, with bots in the seats nobody
            // took. Any other room fields between 2 and 8 cars, but never fewer than the people
            // present.
            int cars = QuickSeats > 0
                ? UnityEngine.Mathf.Max(people, QuickSeats)
                : UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Max(people, PrototypeArena.ParticipantOverride ?? arena?.Settings.ParticipantCount ?? 4), 2, 8);
            string place = arena != null && arena.Catalog != null && arena.Catalog.Arenas.Length > 0
                ? arena.Catalog.Arenas[arena.Catalog.SelectedIndex].Label : "";
            GameMode mode = QuickSeats > 0
                ? QuickMode : PrototypeArena.ModeOverride ?? arena?.Settings.Mode ?? GameMode.FreeForAll;
            if (!MatchRules.PlaysOnline(mode)) mode = GameMode.FreeForAll; // a mode this session does not speak falls back to the game
            float matchSeconds = PrototypeArena.MatchSecondsOverride
                                 ?? arena?.Settings.SecondsFor(mode) ?? 420f;

            int dedicated = matches + 1;
            this.matches = dedicated;
            // Seats are handed out again in peer order, packed from HostSeats, so the seat a
            // joiner held in the room list can change at the start. For example, peers 3 and 1
            // with a playing host sit at slots 2 and 1.
            var slots = new List<int>(joinerSlots.Keys); slots.Sort();
            joinerSlots.Clear();
            int next = HostSeats;
            foreach (int peer in slots) joinerSlots[peer] = next++;

            var people2 = new bool[cars];
            if (!Serves) people2[0] = true;
            foreach (int slot in joinerSlots.Values) people2[slot] = true;

            seatPlayers.Clear();
            foreach (KeyValuePair<int, int> seat in joinerSlots)
                seatPlayers[seat.Value] = playerIds.TryGetValue(seat.Key, out string id) ? id : "";

            var loadouts = new Loadout[cars];
            if (!Serves) loadouts[0] = Loadout.Worn();
            foreach (KeyValuePair<int, int> e in joinerSlots)
                loadouts[e.Value] = wearing.TryGetValue(e.Key, out Loadout worn) ? worn : default;

            // Under a forced archetype, a seat with no class gets one set by its index: seat i
            // wears archetype (i + forced + 1) mod 3, so the classes rotate across the seats.
            if (PrototypeArena.ArchetypeOverride is VehicleArchetype forced)
                for (int i = 0; i < cars; i++)
                    if (loadouts[i].Class == 0)
                        loadouts[i].Class = Loadout.ClassOf((VehicleArchetype)((i + (int)forced + 1) % 3));

            foreach (KeyValuePair<int, int> e in joinerSlots)
            {
                var agreed = new MatchSetup { Slot = e.Value, Cars = cars, Place = place, Mode = mode,
                                              MatchSeconds = matchSeconds, Match = dedicated,
                                              People = people2, Reported = Serves, Loadouts = loadouts };
                Send(e.Key, NetMessages.Write(writer, agreed), reliably: true);
            }

            Write("match", $"\"match\":{dedicated},\"place\":\"{Escape(place)}\",\"cars\":{cars}," +
                            $"\"people\":{people},\"mode\":\"{mode}\",\"seconds\":{matchSeconds:0}");
            Load(new MatchSetup { Slot = 0, Cars = cars, Place = place, Mode = mode,
                                   MatchSeconds = matchSeconds, Match = dedicated, People = people2,
                                   Reported = Serves, Loadouts = loadouts });
        }

        /// <summary>Announces this host on the LAN with everything a stranger's lobby wants to show.</summary>
        private void Announce()
        {
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
            ArenaEntry entry = arena != null && arena.Catalog != null && arena.Catalog.Arenas.Length > 0
                ? arena.Catalog.Arenas[arena.Catalog.SelectedIndex] : null;
            int max = PrototypeArena.ParticipantOverride ?? arena?.Settings.ParticipantCount ?? 4;
            // The count includes the host, the seated joiners and anyone waiting.
            announcer.Announce(Now, port, PlayerName.Current, NetProtocol.Build, entry != null ? entry.Title : "",
                               max, 1 + joinerSlots.Count + waiting.Count);
        }

        private void Load(MatchSetup agreed)
        {
            // Whatever paused the last match does not carry over into this one.
            UnityEngine.Time.timeScale = 1f;
            UnityEngine.AudioListener.pause = false;

            setup = agreed;
            matchStartedAt = Now;
            endedAt = double.PositiveInfinity;
            PlayerProgress.MatchLoading();
            ArenaCatalog.SessionChoice = string.IsNullOrEmpty(agreed.Place) ? null : agreed.Place;
            Match = null;
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Under automation the next match is prepared without anyone exiting, so a session can
        /// play several matches in one launch.
        /// </summary>
        public void MatchEnded(string summary)
        {
            Write("ended", summary);
            if (!fromCommandLine) return;
            if (++matchesEnded < matchesWanted)
            {
                // Under automation only the host schedules the next match, six seconds on; joiners
                // follow its setup.
                if (Link != null && Link.IsHost) nextMatchAt = Now + 6.0;
                return;
            }
            // Leave after this copy's own results screen has been showing long enough to read.
            if (endedAt > Now + 5.0) endedAt = Now + 5.0;
        }

        // ------------------------------------------------------------ matchmaking

        /// <summary>The matchmaker's ticket, when this copy came to serve a match it was handed.</summary>
        public static Matchmade Made { get; private set; }

        /// <summary>What the matchmaker handed a dedicated copy.</summary>
        public sealed class Matchmade
        {
            public string Id, Queue, Pool;

            /// <summary>A rated queue this copy serves (its league's), "" for a casual one.</summary>
            public string League;
            public GameMode Mode;
            public List<string> Players = new List<string>();
        }

        /// <summary>What the host and every joiner agree a match is.</summary>
        public sealed class MatchSetup
        {
            public int Slot;
            public int Cars;
            public int Match;
            public GameMode Mode;
            public float MatchSeconds;
            public bool Reported;
            public string Place = "";
            public bool[] People = Array.Empty<bool>();
            public Loadout[] Loadouts = Array.Empty<Loadout>();
        }

        /// <summary>
        /// Finds a match in <paramref name="queue"/> through the matchmaker;
        /// <paramref name="mode"/> says which of the matchmaker's pools this copy asks.
        /// </summary>
        public static NetSession Matchmake(string queue, GameMode mode)
        {
            NetSession s = Create();
            s.Online = s.Public = true;
            s.QuickSeats = SeatsFor(mode);
            s.QuickMode = mode;
            s.FindMatch(queue, null);
            return s;
        }

        /// <summary>
        /// Finds the match or does without one. With <paramref name="fallback"/>, a failure falls
        /// back to opening a room instead; without it the failure is told to the player.
        /// </summary>
        private async void FindMatch(string queue, System.Action fallback)
        {
            matchQueue = queue;
            Write("matchmaking", $"\"queue\":\"{queue}\",\"pool\":\"{NetMatchmaker.PoolFor(QuickMode)}\"");

            try
            {
                await NetCloud.SignIn(profile);
                await NetCloud.Settled();
                if (Current != this) return; // closed while finding

                var found = await NetMatchmaker.Find(queue, QuickMode, () => Current == this);
                if (Current != this) return; // closed while waiting

                Write("matched", $"\"match\":\"{Escape(found.MatchId)}\"," +
                                 $"\"address\":\"{Escape(found.Address)}\",\"port\":{found.Port}");
                HostAddress = found.Address;
                HostPort = found.Port;
                Attach(NetLink.Join(found.Address, found.Port));
            }
            catch (OperationCanceledException)
            {
                // The search was given up; the ticket closed with it.
            }
            catch (Exception e)
            {
                if (Current != this) return;
                string why = NetCloud.Explain(e);
                Write("matchmaker failed", $"\"why\":\"{Escape(why)}\"");
                if (fallback != null)
                {
                    UnityEngine.Debug.Log($"[Cyviro] The matchmaker found no match ({why}); opening a room instead.");
                    fallback();
                    return;
                }
                Notice = Loc.F("No match found: {0}", why);
                if (fromCommandLine) Quit("no match");
                else Leave();
            }
        }

        private static void ReadMatchmade(LaunchOptions options)
        {
            string Read(string option, string variable)
            {
                string value = options.Value(option);
                return string.IsNullOrEmpty(value) ? System.Environment.GetEnvironmentVariable(variable) : value;
            }

            string id = Read("-netmatch", "CYVIRO_MATCH_ID");
            if (string.IsNullOrEmpty(id)) return;
            // Each option falls back to its environment variable; only a missing match id leaves
            // this copy without a ticket.
            string queue = Read("-netqueue", "CYVIRO_MATCH_QUEUE") ?? "quick";
            string pool = Read("-netpool", "CYVIRO_MATCH_POOL")
                          ?? NetMatchmaker.PoolFor(GameMode.FreeForAll);
            GameMode? mode = NetMatchmaker.ModeOf(pool);
            if (mode == null)
                UnityEngine.Debug.LogWarning($"[Cyviro] The match's pool '{pool}' is not one this build plays: a flag match instead.");

            Made = new Matchmade { Id = id, Queue = queue, Pool = pool,
                                   League = MatchQueues.League(queue, pool),
                                   Mode = mode ?? GameMode.FreeForAll,
                                   Players = MatchQueues.SplitPlayers(Read("-netplayers", "CYVIRO_MATCH_PLAYERS")) };
            RankedQueue = Made.League;
            // The ticket decides the mode, whatever the command line says.
            PrototypeArena.ModeOverride = Made.Mode;
            string place = Read("-netplace", "CYVIRO_MATCH_PLACE");
            if (!string.IsNullOrEmpty(place)) ArenaCatalog.SessionChoice = place;
        }

        /// <summary>Opens the room the matchmaker's ticket describes.</summary>
        private void OpenMatchmade()
        {
            if (Made == null) return;
            MakeQuick(Made.Mode, SeatsFor(Made.Mode));
            Write("matchmade", $"\"match\":\"{Escape(Made.Id)}\",\"queue\":\"{Escape(Made.Queue)}\"," +
                               $"\"pool\":\"{Escape(Made.Pool)}\",\"players\":{Made.Players.Count}," +
                               $"\"league\":\"{Escape(Made.League ?? "")}\"");
        }

        /// <summary>Who may be here: the matchmaker's reservation, or nobody in particular when there is none.</summary>
        private static bool Admits(string playerId)
        {
            // With no ticket, or a ticket naming no players, everyone is let in. Otherwise a hello
            // with an unrecognised player id is refused.
            return Made == null || Made.Players.Count == 0 || Made.Players.Contains(playerId);
        }

        /// <summary>The report id for this copy's match: the ticket's, so the matchmaker's ledger reads it.</summary>
        internal string ReportId()
        {
            // Only the first match of a matchmade copy reports under the ticket's id. Later
            // matches get fresh ids, so the ledger never counts one id twice.
            return Made != null && matches <= 1 ? Made.Id : Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Withdraws this server's own deployment, so a server whose match is over does not stay
        /// up for nobody: a DELETE on the URL it was handed, with its authorization header.
        /// </summary>
        private static void EndDeployment()
        {
            string url = System.Environment.GetEnvironmentVariable("ARBITRIUM_DELETE_URL");
            string token = System.Environment.GetEnvironmentVariable("ARBITRIUM_DELETE_TOKEN");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return;
            try
            {
                // The request is waited on synchronously with a five second timeout, so shutdown
                // is not held for long.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, url);
                request.Headers.TryAddWithoutValidation("authorization", token);
                var response = http.SendAsync(request).GetAwaiter().GetResult();
                UnityEngine.Debug.Log($"[Cyviro] Ending the deployment: {(int)response.StatusCode}");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Cyviro] Ending the deployment: {e.Message}");
            }
        }

        // ----------------------------------------------------------- connections

        public static NetSession Host(ushort listenPort)
        {
            NetSession session = Begin(NetLink.Host(listenPort));
            session.Hosts = true;
            // Only open to listing once the room is certain to exist: a LAN
            // browser must not be able to find the port a second copy would
            // not even be able to open.
            session.announcer = LanBeacon.Announcer();
            return session;
        }

        /// <summary>Hosts matches without playing in one: a copy with no car of its own.</summary>
        public static NetSession Serve(ushort listenPort)
        {
            NetLink link = NetLink.Host(listenPort);
            NetSession session = Create();
            session.Hosts = session.Serves = true;
            session.Attach(link);
            return session;
        }

        public static NetSession Join(string hostAddress, ushort hostPort, string name = "")
        {
            NetSession session = Begin(NetLink.Join(hostAddress, hostPort));
            session.HostName = name ?? "";
            session.HostAddress = hostAddress;
            session.HostPort = hostPort;
            return session;
        }

        /// <summary>The hosts this copy has heard announcing themselves on the LAN.</summary>
        public static IReadOnlyList<LanBeacon.Found> Browse()
        {
            if (browser == null)
            {
                try { browser = LanBeacon.Listener(); }
                catch (System.Net.Sockets.SocketException)
                {
                    Notice = Cyviro.Core.Loc.T("Cannot look for matches: another copy on this machine is looking");
                    return Array.Empty<LanBeacon.Found>();
                }
            }
            browser.Listen(Now);
            return browser.Hosts;
        }

        public static void StopBrowsing()
        {
            browser?.Dispose();
            browser = null;
        }

        private static LanBeacon browser;

        private static NetSession Begin(NetLink link)
        {
            NetSession session = Create();
            session.Attach(link);
            return session;
        }

        /// <summary>Whatever session is in progress is superseded: its socket closes with it.</summary>
        private static NetSession Create()
        {
            // Only one session exists at a time: the previous one leaves, says goodbye and closes
            // its socket first.
            if (Current != null) Current.Leave();
            var gameObject = new UnityEngine.GameObject("Online session");
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            var session = gameObject.AddComponent<NetSession>();
            Current = session;
            session.DrivesWithBot = withBot;
            session.startedAt = Now;
            if (logPath != null)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(logPath)));
                session.log = new System.IO.StreamWriter(logPath, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            }
            return session;
        }

        internal void Attach(NetLink link)
        {
            // A link that arrives after this session has been superseded, or while one is still
            // attached, is disposed at once so its socket does not stay open.
            if (Current != this || Link != null) { link.Dispose(); return; }
            Link = link;
            // A public session learns whether it hosts only once it has been placed in a room.
            if (Public) Hosts = link.IsHost;
            link.LagSeconds = lagSeconds;
            link.JitterSeconds = jitterSeconds;
            startedAt = Now;
            link.Connected     += OnConnected;
            link.Disconnected  += OnDisconnected;
            link.Received      += OnReceived;
            Write("started", $"\"role\":\"{(link.IsHost ? (Serves ? "server" : "host") : "join")}\",\"version\":\"{UnityEngine.Application.version}\"," +
                              $"\"protocol\":19,\"lag_ms\":{lagSeconds * 1000f:0}," +
                              $"\"loss_pct\":{NetLink.LossPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}," +
                              $"\"online\":{(Online ? "true" : "false")}");
        }

        /// <summary>This copy's side of the line is gone; wind the session down.</summary>
        public void Leave()
        {
            if (Current == this) Current = null;
            announcer?.Dispose();
            announcer = null;
            SayBye();
            Link?.Dispose();
            Link = null;
            NetCloud.Close(cloud);
            cloud = null;
            // setup is cleared, so InMatch reads false straight away, before the object is
            // destroyed at frame end.
            setup = null;
            log?.Dispose();
            log = null;
            // This copy's place choice does not leak into whatever the arena is loaded as next.
            ArenaCatalog.SessionChoice = null;
            UnityEngine.Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            announcer?.Dispose();
            SayBye();
            Link?.Dispose();
            NetCloud.Close(cloud);
            cloud = null;
            log?.Dispose();
        }

        /// <summary>Whether this copy has the place a host plays.</summary>
        private static bool Knows(string place)
        {
            if (string.IsNullOrEmpty(place)) return true;
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
            ArenaCatalog catalog = arena != null ? arena.Catalog : null;
            // With no catalog to check against, any place is accepted.
            return catalog == null || Array.Exists(catalog.Arenas, entry => entry.Label == place);
        }

        private void OnConnected(int peer)
        {
            Write("connected", $"\"peer\":{peer}");
            if (!Link.IsHost)
            {
                var hello = new NetMessages.Hello { Build = NetProtocol.Build, Name = PlayerName.Current,
                                                    Key = seatKey, PlayerId = NetCloud.PlayerId };
                Send(0, hello.Write(writer), reliably: true);
            }
        }

        private void OnDisconnected(int peer)
        {
            int slot = SlotOf(peer);
            // Remove both tests for and clears the goodbye flag, so a later link on the same peer
            // number starts clean.
            bool bye = saidBye.Remove(peer);
            Write("disconnected", $"\"peer\":{peer},\"slot\":{slot},\"bye\":{(bye ? "true" : "false")}");
            if (Link != null && Link.IsHost)
            {
                // A seat is held only for a peer that vanished without saying goodbye.
                if (slot >= 0 && !bye) HoldSeat(peer, slot, names.TryGetValue(peer, out string name) ? name : "");
                waiting.Remove(peer);
                joinerSlots.Remove(peer);
                names.Remove(peer);
                keys.Remove(peer);
                playerIds.Remove(peer);
                wearing.Remove(peer);
                readyPeers.Remove(peer);
                roomVersion++;
                RoundTrips.Remove(slot);
                if (slot >= 0) Match?.Left(slot);
            }
            else
            {
                // A joiner that can still get back sets a flag and lets TickRejoin begin redialing
                // on the next frame.
                if (CanRejoin && !bye) { rejoinDue = true; return; }
                if (fromCommandLine) { Quit("the host went"); return; }
                bool inMatch = setup != null;
                Notice = inMatch ? Loc.T("The host left the match")
                       : string.IsNullOrEmpty(HostName) ? Loc.T("The host stopped hosting")
                       : Loc.F("{0} stopped hosting", HostName);
                leaveAfterPoll = true;
                backToFrontDoor = inMatch;
            }
        }

        private void OnReceived(int peer, byte[] data)
        {
            lastHeard = Now;
            // Only message kinds below the counter size are counted; an empty packet or a larger
            // kind byte is still handled, just not tallied.
            if (data.Length != 0 && data[0] < ReceivedBytes.Length)
            {
                ReceivedBytes[data[0]] += data.Length;
                ReceivedMessages[data[0]]++;
            }
            var reader = new NetReader(data);
            NetKind kind = reader.Kind();
            switch (kind)
            {
                case NetKind.Hello when Link.IsHost:
                {
                    NetMessages.Hello.Read(ref reader, out NetMessages.Hello hello);
                    string build = hello.Build ?? "";
                    if (build != NetProtocol.Build)
                    {
                        Write("refused", $"\"peer\":{peer},\"version\":\"{Escape(build)}\"");
                        var wrongBuild = new NetMessages.Refuse { Why = NetProtocol.Refusal(build) };
                        Send(peer, wrongBuild.Write(writer), reliably: true);
                        return;
                    }
                    playerIds[peer] = MatchQueues.IsPlayerId(hello.PlayerId) ? hello.PlayerId : "";
                    if (!Admits(playerIds[peer]))
                    {
                        Write("refused", $"\"peer\":{peer},\"player\":\"{Escape(playerIds[peer])}\"");
                        var notInMatch = new NetMessages.Refuse { Why = Loc.N("This server holds a match you are not in.") };
                        Send(peer, notInMatch.Write(writer), reliably: true);
                        return;
                    }
                    // A rejoin is tried before the full check, so a player returning to a held
                    // seat is never turned away as full.
                    if (hello.Key != 0 && Rejoin(peer, hello.Key, Clean(hello.Name))) return;
                    // At most eight people in total, waiting joiners included. A quick room that
                    // has not started also stops at its seat count.
                    if (HostSeats + joinerSlots.Count + waiting.Count >= MostPeople
                        || (QuickSeats > 0 && setup == null && HostSeats + joinerSlots.Count >= QuickSeats))
                    {
                        var full = new NetMessages.Refuse { Why = Loc.N("The game is full.") };
                        Send(peer, full.Write(writer), reliably: true);
                        return;
                    }
                    names[peer] = Clean(hello.Name);
                    roomVersion++;
                    // During a match a newcomer gets slot -1 and a key, and waits until StartMatch
                    // seats it for the next match.
                    if (setup != null)
                    {
                        waiting.Add(peer);
                        Write("waiting", $"\"peer\":{peer},\"version\":\"{build}\",\"waiting\":{waiting.Count}");
                        var later = new NetMessages.Welcome { Slot = -1, Key = KeyFor(peer) };
                        Send(peer, later.Write(writer), reliably: true);
                        return;
                    }
                    joinerSlots[peer] = FreeSlot();
                    Write("joined", $"\"peer\":{peer},\"version\":\"{build}\",\"joiners\":{joinerSlots.Count},\"player\":\"{Escape(playerIds[peer])}\"");
                    var seated = new NetMessages.Welcome { Slot = joinerSlots[peer], Key = KeyFor(peer) };
                    Send(peer, seated.Write(writer), reliably: true);
                    return;
                }
                case NetKind.Welcome:
                {
                    if (!NetMessages.Welcome.Read(ref reader, out NetMessages.Welcome welcome)) return;
                    Welcomed = true;
                    // A welcome with key 0 keeps the key already held, so a rejoin cannot wipe it
                    // out.
                    if (welcome.Key != 0) seatKey = welcome.Key;
                    // Clearing the last sent loadout makes the host hear this copy's loadout again
                    // on every welcome, including a rejoin on a new link.
                    sentWearing = null;
                    SendWearing();
                    if (Ready) SendReady();
                    if (Rejoining) { Rejoined(welcome.Slot); return; }
                    QuickSlot = welcome.Slot;
                    NextMatch = welcome.Slot < 0;
                    Write("welcome", $"\"slot\":{welcome.Slot}");
                    return;
                }
                case NetKind.Refuse:
                {
                    NetMessages.Refuse.Read(ref reader, out NetMessages.Refuse refused);
                    string why = refused.Why ?? "";
                    Write("refused", $"\"why\":\"{Escape(why)}\"");
                    if (fromCommandLine) { Quit("refused"); return; }
                    Notice = Loc.F("Not let in: {0}", Loc.T(why));
                    leaveAfterPoll = true;
                    return;
                }
                case NetKind.Setup when !Link.IsHost:
                {
                    // A setup whose slot falls outside its car count is dropped, so People and
                    // Loadouts are never read past their end.
                    if (!NetMessages.Read(ref reader, out MatchSetup agreed) || agreed.Slot < 0 || agreed.Slot >= agreed.Cars) return;
                    Write("setup", $"\"match\":{agreed.Match},\"slot\":{agreed.Slot},\"place\":\"{Escape(agreed.Place)}\",\"cars\":{agreed.Cars}");
                    if (!Knows(agreed.Place))
                    {
                        Write("unknown place", $"\"place\":\"{Escape(agreed.Place)}\"");
                        if (fromCommandLine) { Quit("unknown place"); return; }
                        Notice = Loc.F("The host plays {0}, which this copy does not have", agreed.Place);
                        leaveAfterPoll = true;
                        backToFrontDoor = setup != null;
                        return;
                    }
                    NextMatch = false;
                    Load(agreed);
                    return;
                }
                case NetKind.Wearing when Link.IsHost:
                {
                    if (!NetMessages.Wearing.Read(ref reader, out NetMessages.Wearing worn)) return;
                    wearing[peer] = worn.Worn;
                    roomVersion++;
                    return;
                }
                case NetKind.Ready when Link.IsHost:
                {
                    if (NetMessages.Ready.Read(ref reader, out NetMessages.Ready ready)) HearReady(peer, ready.On);
                    return;
                }
                case NetKind.Bye:
                    saidBye.Add(peer);
                    Write("bye", $"\"peer\":{peer}");
                    return;
                case NetKind.Roster when !Link.IsHost:
                {
                    if (NetMessages.Roster.Read(ref reader, out NetMessages.Roster roster)) HearRoster(roster);
                    return;
                }
                case NetKind.Earned when !Link.IsHost:
                {
                    if (!NetMessages.Earned.Read(ref reader, out NetMessages.Earned earned)) return;
                    Write("earned", $"\"counted\":{(earned.Counted ? "true" : "false")},\"gained\":{earned.Gained},\"level\":{earned.Level}," +
                                    $"\"note\":\"{Escape(earned.Note ?? "")}\",\"ranked\":{(earned.Ranked ? "true" : "false")}," +
                                    $"\"ranked_counted\":{(earned.RankedCounted ? "true" : "false")}," +
                                    $"\"lp\":{earned.Lp},\"lp_before\":{earned.LpBefore},\"placing\":{earned.Placing}," +
                                    $"\"tier\":\"{Escape(earned.Tier ?? "")}\",\"ranked_note\":\"{Escape(earned.RankedNote ?? "")}\"");
                    PlayerProgress.FromServer(earned);
                    return;
                }
                case NetKind.Ping when Link.IsHost:
                {
                    if (NetMessages.Ping.Read(ref reader, out NetMessages.Ping ping))
                        Send(peer, ping.Write(writer, NetKind.Pong), reliably: true);
                    return;
                }
                case NetKind.Pong when !Link.IsHost:
                {
                    if (!NetMessages.Ping.Read(ref reader, out NetMessages.Ping pong)) return;
                    float trip = (float)(Now - pong.Sent);
                    // An exponential average that weighs each new sample at 20 percent; the first
                    // sample sets the value outright.
                    RoundTrip = RoundTrip <= 0f ? trip : UnityEngine.Mathf.Lerp(RoundTrip, trip, 0.2f);
                    return;
                }
                default:
                    Match?.Received(peer, kind, reader);
                    return;
            }
        }

        public static void WearingChanged()
        {
            if (Current != null) Current.SendWearing();
        }

        private void SendWearing()
        {
            if (Link == null || Link.IsHost || !Welcomed) return;
            Loadout worn = Loadout.Worn();
            // An unchanged loadout is not sent again until the next welcome clears the record.
            if (sentWearing.HasValue && sentWearing.Value.Equals(worn)) return;
            sentWearing = worn;
            var wearingNow = new NetMessages.Wearing { Worn = worn };
            Send(0, wearingNow.Write(writer), reliably: true);
        }

        public void Send(int peer, NetWriter message, bool reliably)
        {
            if (Dark || Link == null || !Link.Send(peer, message.Buffer, message.Length, reliably)) return;
            byte kind = message.Buffer[0];
            if (kind >= SentBytes.Length) return;
            SentBytes[kind] += message.Length;
            SentMessages[kind]++;
        }

        // ----------------------------------------------------------- online

        public static NetSession HostOnline(string name)
        {
            NetSession session = Create();
            session.Online = session.Hosts = true;
            session.HostName = name ?? "";
            session.OpenOnline((string)null);
            return session;
        }

        public static NetSession JoinOnline(string code)
        {
            NetSession session = Create();
            session.Online = true;
            session.Code = NetCloud.CleanCode(code);
            session.OpenOnline(session.Code);
            return session;
        }

        public static NetSession PlayOnline(string place, TimeSpan patience, bool open = true)
        {
            NetSession session = Create();
            session.Online = session.Public = true;
            session.HostName = place ?? "";
            session.OpenOnline("play", handler => NetCloud.PlayOnline(MostPeople, place, handler, patience, open, null));
            return session;
        }

        public static NetSession HostPublic(string place)
        {
            NetSession session = Create();
            session.Online = session.Public = session.Hosts = true;
            session.HostName = place ?? "";
            session.OpenOnline("host", handler => NetCloud.HostPublic(MostPeople, place, handler));
            return session;
        }

        public string CloudId => cloud?.Id;

        /// <summary>The title of the arena the chooser currently shows, "" when there is none.</summary>
        public static string CurrentPlace()
        {
            var arena = UnityEngine.Object.FindAnyObjectByType<PrototypeArena>();
            ArenaEntry entry = arena != null && arena.Catalog != null && arena.Catalog.Arenas.Length > 0
                ? arena.Catalog.Arenas[arena.Catalog.SelectedIndex] : null;
            return entry == null ? "" : entry.Title;
        }

        public static NetSession JoinListed(NetCloud.Listing game)
        {
            NetSession session = Create();
            session.Online = session.Public = true;
            session.HostName = game.Place;
            session.OpenOnline("join", handler => NetCloud.JoinListed(game.Id, handler));
            return session;
        }

        /// <summary>Joins the first listed game within forty seconds, or quits (self-test).</summary>
        private static async void FindListed()
        {
            double started = Now;
            // Polls the listing twice a second for forty seconds, then gives up and quits.
            while (Now - started < 40.0)
            {
                NetCloud.Look(profile, null);
                if (NetCloud.Listed.Count > 0)
                {
                    JoinListed(NetCloud.Listed[0]);
                    return;
                }
                await Task.Delay(500);
            }
            UnityEngine.Debug.Log("[Cyviro] No game was listed.");
            UnityEngine.Application.Quit();
        }

        /// <summary>Hosts a session by code (<paramref name="code"/> null) or joins one by its code.</summary>
        private void OpenOnline(string code)
        {
            bool hosting = code == null;
            // A null code means hosting. An empty code is a join with nothing to join.
            if (!hosting && code.Length == 0)
            {
                Notice = Loc.T("Cannot join: type the host's code first");
                if (fromCommandLine) Quit("no code");
                else Leave();
                return;
            }
            OpenOnline(hosting ? "host" : "join", async handler =>
                hosting ? await NetCloud.Host(MostPeople, HostName, handler) : await NetCloud.Join(code, handler));
        }

        private async void OpenOnline(string way, Func<INetworkHandler, Task<ISession>> open)
        {
            Write("online", $"\"as\":\"{way}\"" + (Code.Length > 0 ? $",\"code\":\"{Code}\"" : ""));
            // In batch mode inside the editor the services are never contacted; the session only
            // logs its intent.
            if (UnityEngine.Application.isEditor && UnityEngine.Application.isBatchMode) return;
            try
            {
                await NetCloud.SignIn(profile);
                await NetCloud.Settled();
                // The session may have been replaced while signing in. A room opened after that is
                // closed at once, not kept.
                if (Current != this) return;
                if (NetCloud.Notice != null)
                {
                    Notice = Loc.F("Unity's services say: {0}", NetCloud.Notice);
                    NetCloud.Notice = null;
                }
                ISession opened = await open(new RelayHandler(this));
                if (Current != this)
                {
                    NetCloud.Close(opened);
                    return;
                }
                cloud = opened;
                Code = opened.Code ?? "";
                if (!opened.IsHost && !Public && !string.IsNullOrEmpty(opened.Name)) HostName = opened.Name;
                Write("session", $"\"code\":\"{Code}\",\"players\":{opened.PlayerCount}," +
                                 $"\"host\":{(opened.IsHost ? "true" : "false")},\"public\":{(Public ? "true" : "false")}");
                if (opened.IsHost && codePath != null) System.IO.File.WriteAllText(codePath, Code);
            }
            catch (Exception e)
            {
                if (Current != this) return;
                bool hosting = way == "host";
                string why = NetCloud.Explain(e);
                Notice = way == "play" || way == "quick" ? Loc.F("Cannot play online: {0}", why)
                       : hosting ? Loc.F("Cannot host online: {0}", why)
                       : Loc.F("Cannot join: {0}", why);
                UnityEngine.Debug.LogWarning($"[Cyviro] {Notice} ({e.GetType().Name}: {e.Message})");
                Write("online failed", $"\"why\":\"{Escape(e.Message)}\"");
                if (fromCommandLine) { Quit("online failed"); return; }
                // With no link yet, there is nothing to poll, so the session leaves at once.
                // Otherwise Update leaves after the next poll.
                if (Link == null) { Leave(); return; }
                leaveAfterPoll = true;
            }
        }

        /// <summary>The online session under this copy has ended.</summary>
        internal void Stopped()
        {
            // Once a leave is already queued, a later stop changes neither the notice nor the
            // route.
            if (Current != this || leaveAfterPoll) return;
            Write("stopped", "");
            if (fromCommandLine) { Quit(Hosts ? "the online session ended" : "the host went"); return; }
            bool inMatch = setup != null;
            Notice = Hosts ? Loc.T("The online session ended")
                   : inMatch ? Loc.T("The host left the match")
                   : string.IsNullOrEmpty(HostName) ? Loc.T("The host stopped hosting")
                   : Loc.F("{0} stopped hosting", HostName);
            if (Link == null) { Leave(); return; }
            leaveAfterPoll = true;
            backToFrontDoor = inMatch;
        }

        private void Update()
        {
            // While an injected drop is under way, nothing is polled, so nothing is sent or
            // received in either direction.
            if (Link == null || InTheDark()) return;
            Link.Poll(Now);

            // Leaving runs after a poll, so packets waiting in the link are handled first.
            if (leaveAfterPoll)
            {
                bool front = backToFrontDoor;
                Leave();
                if (front) { PrototypeArena.ReturnToFrontDoor(); UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex); }
                return;
            }
            if (announcer != null) Announce();

            // A host lets go of seats held too long; a joiner watches for a host it has lost.
            if (Link.IsHost) LetGoOfSeats();
            else TickRejoin();

            if (!Link.IsHost && !fromCommandLine && !Rejoining && !Link.IsConnected(0) && Now - startedAt > AnswerSeconds)
            {
                Notice = string.IsNullOrEmpty(HostName) ? Loc.T("No answer from the host") : Loc.F("No answer from {0}", HostName);
                Leave();
                return;
            }
            if (!Link.IsHost && Now >= nextPing && Link.IsConnected(0))
            {
                nextPing = Now + 1.0;
                var ping = new NetMessages.Ping { Sent = Now };
                Send(0, ping.Write(writer, NetKind.Ping), reliably: true);
            }

            TickQuick();
            // TickQuick may have moved or closed the session, which then has
            // nothing left to say or hear.
            if (Link == null) return;

            if (fromCommandLine)
            {
                // `-netwait N` holds the room until N people are in it.
                if (Link.IsHost && setup == null && QuickSeats == 0 && joinerSlots.Count >= waitFor) StartMatch();

                if (Link.IsHost && Now >= nextMatchAt) StartMatch();

                if (setup == null)
                {
                    // A copy waiting for a next match gets ten minutes; any other copy with no
                    // match quits after RejoinSeconds.
                    if (Now - startedAt > (NextMatch ? 600.0 : QuickSeats > 0 ? RejoinSeconds : RejoinSeconds)) Quit("nobody to play with");
                }
                if (Now > endedAt)
                {
                    // A server's match report is given up to a minute to be published.
                    if (!ServerReport.Busy || Now > endedAt + 60d) Quit("match over");
                }
                if (!Link.IsHost && setup != null && Now - matchStartedAt > leaveAfter) Quit("left on purpose");

                // A server whose players have all gone has no match left to serve.
                if (Serves && setup != null && joinerSlots.Count == 0 && waiting.Count == 0 && held.Count == 0) Quit("everyone left");
            }
        }

        // A copy started with `-netplay` takes its answers from the command line and never asks
        // anyone. A copy with nothing set on its command line at all is a player and ignores this.
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        private static void FromCommandLine()
        {
            LaunchOptions cli = LaunchOptions.Current;
            string netplay = cli.Value("-netplay");
            if (netplay != "host" && netplay != "join" && netplay != "server") return;
            // Numbers are written and read the same way on every machine the self-tests run on.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            address = cli.Value("-netaddress") ?? address;
            if (cli.TryPort("-netport", out ushort givenPort)) port = givenPort;
            if (cli.TryFloat("-netlag", out float netlag)) lagSeconds = UnityEngine.Mathf.Max(0f, netlag) / 1000f;
            if (cli.TryFloat("-netjitter", out float givenJitter)) jitterSeconds = UnityEngine.Mathf.Max(0f, givenJitter) / 1000f;
            if (cli.TryFloat("-netloss", out float givenLoss)) NetLink.LossPercent = UnityEngine.Mathf.Clamp(givenLoss, 0f, 100f);
            // At most seven joiners may be waited for, one fewer than the total people cap.
            if (cli.TryInt("-netwait", out int given)) waitFor = UnityEngine.Mathf.Clamp(given, 1, 7);
            withBot = cli.Has("-netbot");
            if (cli.TryFloat("-netleaveafter", out float given2)) leaveAfter = given2;
            if (cli.TryFloat("-netdropafter", out float given3)) dropAfter = UnityEngine.Mathf.Max(0f, given3);
            if (cli.TryFloat("-netdropfor", out float given4)) dropFor = UnityEngine.Mathf.Max(0f, given4);
            logPath = cli.Value("-netlog");
            codePath = cli.Value("-netcode");
            profile = cli.Value("-netprofile");
            if (cli.TryInt("-netmatches", out int givenMatches)) matchesWanted = UnityEngine.Mathf.Clamp(givenMatches, 1, 20);
            if (netplay == "server") RankedQueue = cli.Value("-netranked");
            if (netplay == "server") ReadMatchmade(cli);
            string channel = cli.Value("-netchannel");
            if (!string.IsNullOrEmpty(channel)) NetCloud.Channel = channel;

            fromCommandLine = true;
            bool onlineStarted = cli.Has("-netonline");
            onlineWay = cli.Value("-netonline");

            // A dedicated host draws nothing, so its frame rate follows the fixed step.
            if (netplay == "server") UnityEngine.Application.targetFrameRate = UnityEngine.Mathf.RoundToInt(1f / UnityEngine.Time.fixedDeltaTime);
            if (netplay == "server") ServerReport.CheckKey();
            // A server returns here, so no online or join option below applies to it.
            if (netplay == "server") { Serve(port).OpenMatchmade(); return; }
            if (onlineStarted && onlineWay == "match") { Matchmake(cli.Value("-netqueue") ?? "quick", PrototypeArena.ModeOverride ?? GameMode.FreeForAll); return; }
            if (onlineStarted && onlineWay == "room") { QuickMatch(PrototypeArena.ModeOverride ?? GameMode.FreeForAll, CurrentPlace(), netplay == "host" ? System.TimeSpan.Zero : System.TimeSpan.FromSeconds(40), netplay == "host"); return; }
            if (onlineStarted)
            {
                if (onlineWay == "quick" || onlineWay == "list" || onlineWay == "open")
                {
                    // Every route through quick play takes the place from the chooser's current one.
                    string place = CurrentPlace();
                    if (netplay == "host" && onlineWay == "open") HostPublic(place);
                    else if (netplay == "host") PlayOnline(place, System.TimeSpan.Zero, open: true);
                    else if (onlineWay == "quick") PlayOnline(place, System.TimeSpan.FromSeconds(40), open: false);
                    else FindListed();
                    return;
                }
            }
            if (netplay == "host")
            {
                if (onlineStarted) HostOnline(PlayerName.Current);
                else Host(port);
            }
            else
            {
                if (onlineStarted) JoinOnline(cli.Value("-netjoincode") ?? "");
                else if (cli.Has("-netsignin")) JoinSignedIn(address, port);
                else Join(address, port);
            }
        }

        /// <summary>
        /// Signs in as the chosen save's player before joining; a failed sign-in is logged and
        /// the join goes ahead anyway.
        /// </summary>
        private static async void JoinSignedIn(string at, ushort onPort)
        {
            try { await NetCloud.SignIn(profile); }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"[Cyviro] Signing in for the check: {NetCloud.Explain(e)}"); }
            Join(at, onPort);
        }

        /// <summary>True while an injected drop is under way.</summary>
        private bool Dark => !double.IsNaN(darkUntil) && !darkOver;

        /// <summary>
        /// A joiner asked to drop (self-test) goes silent in both directions for a while, once a
        /// set time into its match.
        /// </summary>
        private bool InTheDark()
        {
            // Only a joiner in a match drops, and only once: darkOver ends the drop for good.
            if (float.IsNaN(dropAfter) || darkOver || Link.IsHost || setup == null) return false;
            if (double.IsNaN(darkUntil))
            {
                if (Now - matchStartedAt < dropAfter) return false;
                darkUntil = Now + dropFor;
                Write("dark", $"\"for_s\":{dropFor:0}");
            }
            if (Now < darkUntil) return true;
            darkOver = true;
            Write("light", "");
            return false;
        }
    }
}
