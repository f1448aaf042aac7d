using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Cyviro.Core;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>Online sessions through Unity's Multiplayer services, carried over Relay: private rooms joined by a code, public rooms found by
    /// build, channel and kind of game, and the sign-in the services need.</summary>
    public static class NetCloud
    {
        const string VersionKey = "version";
        const string ChannelKey = "channel";
        const string PlaceKey = "place";
        const string ModeKey = "mode";
        const string NoticeSeenKey = "Cyviro.ServicesNoticeSeen";
        /// <summary>
        /// How many rooms one looking asks for; rooms past this do not appear in the list.
        /// </summary>
        const int AskFor = 20;

        /// <summary>The shortest wait, in seconds, between two lookings for public rooms.</summary>
        public const float LookEvery = 4f;

        /// <summary>The longest wait, in seconds, between lookings after failures.</summary>
        public const float LongestLookWait = 32f;

        /// <summary>The most characters a typed room code keeps.</summary>
        public const int CodeMost = 12;

        static bool looking;
        /// <summary>
        /// Far enough in the past that the first looking is not held back.
        /// </summary>
        static float lookedAt = -100f;
        static float lookWait = LookEvery;
        static Task closing = Task.CompletedTask;

        /// <summary>The newest notice from the services not yet given, or null.</summary>
        public static string Notice;

        /// <summary>Why the last looking for public rooms failed, or null when it did not.</summary>
        public static string LookFailed { get; private set; }

        /// <summary>The public rooms found by the last looking.</summary>
        public static IReadOnlyList<Listing> Listed { get; private set; } = new List<Listing>();

        /// <summary>When, in unscaled time, the list was last filled, or -1 before it ever was.</summary>
        public static float ListedAt { get; private set; } = -1f;

        /// <summary>The kind a quick game of that mode is listed under.</summary>
        public static string QuickIndex(GameMode mode) => "quick:" + mode;

        public sealed class Listing
        {
            public string Id = "";
            public string Place = "";

            /// <summary>The kind of game it is inviting into, recorded on it like the place.</summary>
            public string Mode = "";
            public int Players;
            public int MaxPlayers;
            public bool Locked;
        }

        /// <summary>How many of the listed games are of that kind.</summary>
        public static int RoomsOf(string index, IReadOnlyList<Listing> games)
        {
            int count = 0;
            for (int i = 0; i < games.Count; i++)
                if (games[i].Mode == index)
                    count++;
            return count;
        }

        /// <summary>The listed game of that kind the shared tie-break prefers, or null when there is none.</summary>
        public static Listing BetterRoom(string index, string ownId, IReadOnlyList<Listing> games)
        {
            // The two lists are filled in step, so the index QuickRooms.Better returns picks the
            // matching Listing.
            var rooms = new List<QuickRooms.Room>();
            var listed = new List<Listing>();
            for (int i = 0; i < games.Count; i++)
            {
                if (games[i].Mode != index) continue;
                rooms.Add(new QuickRooms.Room(games[i].Id, games[i].Players, games[i].MaxPlayers, games[i].Locked));
                listed.Add(games[i]);
            }
            int which = QuickRooms.Better(ownId, rooms);
            return which < 0 ? null : listed[which];
        }
        public static string PlayerId =>
            UnityServices.State == ServicesInitializationState.Initialized && AuthenticationService.Instance.IsSignedIn
                ? AuthenticationService.Instance.PlayerId ?? ""
                : "";

        static System.Threading.Tasks.Task signingIn;
        static string signedInAs;

        /// <summary>Signs in to the services under the given profile, reusing the sign-in already made or under way for the same profile unless
        /// it failed. A named profile keeps two copies of the game on one machine apart as different players.</summary>
        public static Task SignIn(string profile)
        {
            profile = profile ?? "";
            // A faulted or cancelled sign-in is started over; one under way or finished is shared
            // by every caller under the same profile.
            if (signingIn != null && signedInAs == profile && !signingIn.IsFaulted && !signingIn.IsCanceled)
                return signingIn;
            signedInAs = profile;
            return signingIn = SigningIn(profile);
        }

        static async Task SigningIn(string profile)
        {
            // The services keep the profile given at their first start, so a later call under
            // another profile still runs under the first.
            if (UnityServices.State == ServicesInitializationState.Uninitialized)
            {
                var options = new InitializationOptions();
                if (profile.Length > 0) options.SetProfile(profile);
                await UnityServices.InitializeAsync(options);
            }
            if (!AuthenticationService.Instance.IsSignedIn)
                // Only the default profile tries Steam first; a named profile, or a failed Steam sign-in, plays anonymously.
                if (profile.Length > 0 || !await SteamAccount.TrySignIn())
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
            // Notices are only fetched once the service has reported that there are some.
            if (AuthenticationService.Instance.LastNotificationDate == null) return;
            try
            {
                Notice = Unseen(await AuthenticationService.Instance.GetNotificationsAsync());
            }
            catch (Exception error)
            {
                Debug.Log($"[Cyviro] Reading the services' notices: {error.Message}");
            }
        }

        /// <summary>The newest of the notices, by when the service made it, once only: null when there is none, it says nothing, or it was
        /// already given.</summary>
        static string Unseen(List<Notification> notices)
        {
            if (notices == null || notices.Count == 0) return null;
            var newest = notices[0];
            foreach (var notice in notices)
                if (string.CompareOrdinal(notice.CreatedAt ?? "", newest.CreatedAt ?? "") > 0) newest = notice;
            if (string.IsNullOrEmpty(newest.Message) || Preferences.Text(NoticeSeenKey, "") == newest.Id) return null;
            // Remembered, so the same notice is not given again.
            Preferences.Set(NoticeSeenKey, newest.Id ?? "");
            return newest.Message;
        }

        public static Task<IHostSession> Host(int players, string name, INetworkHandler handler)
        {
            var options = new SessionOptions
            {
                MaxPlayers = players,
                IsPrivate = true,
                Name = SessionName(name),
            }.WithRelayNetwork().WithNetworkHandler(handler);
            return MultiplayerService.Instance.CreateSessionAsync(options);
        }

        public static Task<ISession> Join(string code, INetworkHandler handler)
        {
            var joinOptions = new JoinSessionOptions().WithNetworkHandler(handler);
            return MultiplayerService.Instance.JoinSessionByCodeAsync(code, joinOptions);
        }

        static List<FilterOption> Kind(string mode = null)
        {
            var kind = new List<FilterOption>
            {
                // The same build and channel, with a place free.
                new FilterOption(FilterField.StringIndex1, NetProtocol.Build, FilterOperation.EqualTo),
                new FilterOption(FilterField.StringIndex2, Channel, FilterOperation.EqualTo),
                new FilterOption(FilterField.AvailableSlots, "0", FilterOperation.GreaterThan),
            };
            // With no mode the filter matches rooms of every kind, which is how Look lists them
            // all.
            return mode == null
                ? kind
                : new List<FilterOption>(kind) { new FilterOption(FilterField.StringIndex3, mode, FilterOperation.EqualTo) };
        }

        /// <summary>The options of a public room, listed with its build, channel, kind of game and place.</summary>
        static SessionOptions Public(int players, string place, INetworkHandler handler, string mode = null) => new SessionOptions
        {
            MaxPlayers = players,
            IsPrivate = false,
            Name = SessionName(place),
            SessionProperties = new Dictionary<string, SessionProperty>
            {
                // The protocol build, filtered on so only the same build finds the room.
                [VersionKey] = new SessionProperty(NetProtocol.Build, VisibilityPropertyOptions.Public, PropertyIndex.String1),
                // The channel, filtered on so development and release builds keep their rooms apart.
                [ChannelKey] = new SessionProperty(Channel, VisibilityPropertyOptions.Public, PropertyIndex.String2),
                // Which game the room is inviting into: the one asked for, or else the mode the arena is set to.
                [ModeKey] = new SessionProperty(mode ?? PrototypeArena.ModeOverride?.ToString() ?? "", VisibilityPropertyOptions.Public, PropertyIndex.String3),
                // The place, shown in the list rather than filtered on.
                [PlaceKey] = new SessionProperty(place ?? "", VisibilityPropertyOptions.Public, PropertyIndex.None),
            },
        }.WithRelayNetwork().WithNetworkHandler(handler);

        /// <summary>Joins a public room of this build, channel and kind, or, when open, makes one for others to find if none turns up in time.</summary>
        public static Task<ISession> PlayOnline(int players, string place, INetworkHandler handler, TimeSpan patience, bool open = true, string mode = null) =>
            MultiplayerService.Instance.MatchmakeSessionAsync(
                new QuickJoinOptions { Filters = Kind(mode), Timeout = patience, CreateSession = open },
                Public(players, place, handler, mode));

        /// <summary>
        /// The kind under which quick capture-the-flag rooms are listed, as built by QuickIndex.
        /// </summary>
        public static readonly string FlagRooms = QuickIndex(GameMode.FreeForAll);

        /// <summary>Two copies of the game on one machine use the same build number, so only this tells their rooms apart: development builds
        /// keep to their own rooms, away from release builds'.</summary>
        public static string Channel = Debug.isDebugBuild ? "dev" : "release";

        /// <summary>Opens a public room for others to find.</summary>
        public static async Task<ISession> HostPublic(int players, string place, INetworkHandler handler) =>
            await MultiplayerService.Instance.CreateSessionAsync(Public(players, place, handler));

        /// <summary>Joins a room from the list that named it, by its id rather than by a code typed in.</summary>
        public static Task<ISession> JoinListed(string id, INetworkHandler handler) =>
            MultiplayerService.Instance.JoinSessionByIdAsync(id, new JoinSessionOptions().WithNetworkHandler(handler));

        /// <summary>Lists the public rooms of this build and channel into <see cref="Listed"/> in the background, leaving out the player's own.
        /// Asked again at most every <see cref="LookEvery"/> seconds of unscaled time and not at all while asking; after a failure the wait doubles
        /// up to <see cref="LongestLookWait"/>, and <see cref="LookFailed"/> says why.</summary>
        public static async void Look(string profile, string own)
        {
            // Never in a headless editor run, and not again while asking or before the wait since the last asking is over.
            if ((Application.isEditor && Application.isBatchMode) || looking || Time.unscaledTime - lookedAt < lookWait) return;
            // Set before the first await, so a second call in the same frame returns at the check
            // above.
            looking = true;
            lookedAt = Time.unscaledTime;
            try
            {
                await SignIn(profile);
                var sessions = await MultiplayerService.Instance.QuerySessionsAsync(new QuerySessionsOptions
                {
                    Count = AskFor,
                    FilterOptions = Kind(),
                    SortOptions = new List<SortOption> { new SortOption(SortOrder.Ascending, SortField.AvailableSlots) },
                });
                var games = new List<Listing>();
                foreach (var session in sessions.Sessions)
                {
                    // The player's own room is left out of what they see.
                    if (session.Id == own) continue;
                    string place = session.Properties != null && session.Properties.TryGetValue(PlaceKey, out var named)
                        ? named.Value
                        : session.Name;
                    string kind = session.Properties != null && session.Properties.TryGetValue(ModeKey, out var inviting)
                        ? inviting.Value
                        : "";
                    games.Add(new Listing
                    {
                        Id = session.Id,
                        Place = string.IsNullOrEmpty(place) ? Cyviro.Core.Loc.T("A game") : place,
                        Mode = kind ?? "",
                        MaxPlayers = session.MaxPlayers,
                        Players = session.MaxPlayers - session.AvailableSlots,
                        Locked = session.IsLocked,
                    });
                }
                Listed = games;
                ListedAt = Time.unscaledTime;
                LookFailed = null;
                // A success puts the wait back to its shortest; failures doubled it: 4, 8, 16,
                // then 32.
                lookWait = LookEvery;
            }
            catch (Exception error)
            {
                lookWait = Mathf.Min(lookWait * 2f, LongestLookWait);
                LookFailed = Explain(error);
                Debug.Log($"[Cyviro] Looking for games online: {error.GetType().Name}: {error.Message}");
            }
            finally
            {
                looking = false;
            }
        }

        /// <summary>Empties the list, and lets the next looking ask straight away unless it is waiting after a failure.</summary>
        public static void Forget()
        {
            Listed = new List<Listing>();
            // A wait grown by failures is kept, so clearing the list does not cut the backoff
            // short.
            if (lookWait <= LookEvery) lookedAt = -100f;
        }

        /// <summary>Locks the host's own room so nobody else joins it, in the background. Not retried when it fails.</summary>
        public static async void Lock(ISession session)
        {
            // Only the host can change the room's properties; a player's call does nothing.
            if (session == null || !session.IsHost) return;
            try
            {
                var host = session.AsHost();
                host.IsLocked = true;
                await host.SavePropertiesAsync();
            }
            catch (Exception error)
            {
                Debug.Log($"[Cyviro] Closing the room to newcomers: {error.Message}");
            }
        }

        /// <summary>Shuts a session in the background, after any being shut before it: a host deletes the session, while a player simply leaves.</summary>
        public static void Close(ISession session)
        {
            if (session == null) return;
            // Chained so each closing starts only after the one before it finished, whether it
            // failed or not.
            closing = Closed(session, closing);
        }

        static async Task Closed(ISession session, Task before)
        {
            // A failed earlier closing is ignored so it cannot stop this one.
            try { await before; } catch (Exception) { }
            try
            {
                if (session.IsHost)
                    await session.AsHost().DeleteAsync();
                else
                    await session.LeaveAsync();
            }
            catch (Exception error)
            {
                Debug.Log($"[Cyviro] Closing the online session: {error.Message}");
            }
        }

        /// <summary>Waits until any session that was being closed has been.</summary>
        public static async Task Settled()
        {
            try { await closing; } catch (Exception) { }
        }

        /// <summary>Keeps only what a room code can hold, tidied of capitals, so the join button is only live when there is something to join with.</summary>
        public static string CleanCode(string typed)
        {
            var code = new StringBuilder();
            string text = typed ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (code.Length >= CodeMost) break;
                // Only ASCII letters and digits are kept; other letters would pass
                // char.IsLetterOrDigit alone. The twelfth kept character ends the reading.
                if (c < 128 && char.IsLetterOrDigit(c)) code.Append(char.ToUpperInvariant(c));
            }
            return code.ToString();
        }

        /// <summary>A readable reason in terms a player understands, and never more than the first line of an error: a full room, a code
        /// nobody is in, and this computer having nobody to ask all need telling apart.</summary>
        public static string Explain(Exception error)
        {
            switch (error)
            {
                case SessionException session when session.Error == SessionError.SessionNotFound:
                    return Cyviro.Core.Loc.T("no match has that code (it ends when its host leaves)");
                case SessionException session when session.Error == SessionError.SessionClosing:
                    return Cyviro.Core.Loc.T("the last game is still closing, try again");
                case SessionException session when session.Error == SessionError.RateLimitExceeded:
                    return Cyviro.Core.Loc.T("too many tries at once, wait a moment");
                // Other session errors fall through to the message below.
                case SessionException:
                    break;
                case AuthenticationException authentication when authentication.Notifications != null && authentication.Notifications.Count > 0:
                {
                    // The service gives its reason in the newest of its notices.
                    var notice = authentication.Notifications[authentication.Notifications.Count - 1];
                    foreach (var heard in authentication.Notifications)
                        if (string.CompareOrdinal(heard.CreatedAt ?? "", notice.CreatedAt ?? "") > 0) notice = heard;
                    return Cyviro.Core.Loc.F("Unity's services say: {0}", notice.Message);
                }
                case AuthenticationException:
                    return Cyviro.Core.Loc.T("could not sign in to Unity's services");
                case Unity.Services.Core.RequestFailedException core when core.ErrorCode == 1 || core.ErrorCode == 2 || core.ErrorCode == 3:
                    return Cyviro.Core.Loc.T("no answer from Unity's services: is this computer online?");
            }
            // Only the first line, so a stack or service dump is not shown; longer than 90
            // characters it is cut and ended with an ellipsis.
            string message = (error.Message ?? "").Split('\n')[0].Trim();
            if (message.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0) return Cyviro.Core.Loc.T("the match is full");
            return message.Length > 90 ? message.Substring(0, 90) + "…" : message.Length > 0 ? message : error.GetType().Name;
        }

        static string SessionName(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "Cyviro";
            // Trimmed and cut to 60 characters; an empty name becomes the game's own.
            return name.Length > 60 ? name.Substring(0, 60) : name;
        }
    }
}
