using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudCode;
using Unity.Services.Core;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>XP, levels, the season track, credits and the garage, as the cloud code module
    /// keeps them. The local record is only a cache, read at once anywhere, refreshed from every
    /// answer the module gives.</summary>
    public static class PlayerProgress
    {
        /// <summary>The module deployed in the project.</summary>
        public const string Module = "CyviroProgress";

        /// <summary>Whose record this is.</summary>
        public enum State { Off, SigningIn, Offline, Guest, InBrowser, Steam, Linked }

        /// <summary>Where the account stands — nothing to say until it has been checked.</summary>
        public static State Now { get; private set; } = State.Off;

        /// <summary>An account exists and its record is mine: Guest, Steam or Linked alike.</summary>
        public static bool SignedIn => Now == State.Guest || Now == State.InBrowser || Now == State.Steam || Now == State.Linked;

        /// <summary>The reason of the last call that did not land, in words to say — or null.</summary>
        public static string Problem { get; private set; }

        /// <summary>The last call could not reach the server at all.</summary>
        public static bool Unreachable { get; private set; }

        /// <summary>Bumped whenever anything above changes.</summary>
        public static int Version { get; private set; }

        // ----- The record as this client knows it: a cache from the last answer -----
        /// <summary>Until the server has answered, the XP is carried over from the old career points.</summary>
        public static long Xp => Preferences.Has("Cyviro.ProgressXp")
            ? Preferences.Number("Cyviro.ProgressXp", 0)
            : Progression.XpFor(Math.Min(Career.LevelFor(Preferences.Number("Cyviro.Points", 0)), 20));
        public static int Level => Progression.LevelFor(Xp);
        /// <summary>What the races have paid, and the shop charges.</summary>
        public static long Credits => Preferences.Number("Cyviro.ProgressCredits", 0);
        public static MatchXp Standing => Progression.Standing(new ProgressRecord { Xp = Xp });
        /// <summary>
        /// Season XP only counts while the stored season is the current one; after the season turns
        /// it reads as 0 until the server answers.
        /// </summary>
        public static long SeasonXp => Preferences.Number("Cyviro.ProgressSeason", -1) == Ranked.SeasonFor(DateTime.UtcNow) ? Preferences.Number("Cyviro.ProgressSeasonXp", 0) : 0;
        public static int SeasonLevel => SeasonTrack.LevelFor(SeasonXp);
        public static bool SeasonNew => SeasonLevel > Preferences.Number("Cyviro.SeasonSeenLevel", 0);
        public static void SeasonSeen() => Preferences.Set("Cyviro.SeasonSeenLevel", SeasonLevel);

        /// <summary>What the season track has unlocked, as the server last said.</summary>
        private static HashSet<string> unlocked = new HashSet<string>();
        /// <summary>
        /// The parsed set is rebuilt only when the stored text changes, and the same set instance
        /// is returned until then. unlockedText starts as null, so the first read always parses,
        /// even when the stored text is empty.
        /// </summary>
        public static HashSet<string> Unlocked
        {
            get
            {
                var ownText = Preferences.Text("Cyviro.ProgressUnlocked", "");
                if (ownText != unlockedText)
                {
                    unlockedText = ownText;
                    unlocked = new HashSet<string>(ownText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                return unlocked;
            }
        }
        private static string unlockedText;

        /// <summary>Your weekly challenges as the server last stood them; until one of this week's
        /// has been heard, this week's come straight from the table.</summary>
        public static List<ChallengeStanding> Challenges
        {
            get
            {
                var generated = DateTime.UtcNow;
                var text = Preferences.Text("Cyviro.ProgressChallenges", "");
                var stood = new List<ChallengeStanding>();
                foreach (var row in text.Split('\n'))
                {
                    // The limit of six parts keeps a '|' inside the challenge text in parts[5].
                    // Rows that do not parse are skipped.
                    var parts = row.Split(new[] { '|' }, 6);
                    // The stored ThisWeek flag in parts[4] is not read; ThisWeek is worked out
                    // again from the week number, so old rows stop counting as current when the
                    // week turns.
                    if (parts.Length == 6
                        && int.TryParse(parts[0], out var week)
                        && int.TryParse(parts[1], out var progress)
                        && int.TryParse(parts[2], out var goal)
                        && int.TryParse(parts[3], out var bounty))
                        stood.Add(new ChallengeStanding
                        {
                            Week = week,
                            Progress = progress,
                            Goal = goal,
                            Xp = bounty,
                            ThisWeek = week == WeeklyChallenges.WeekOf(generated),
                            Text = parts[5],
                        });
                }
                // If no stored row belongs to this week, the whole list comes from the table for
                // an empty record, and older stored rows are dropped.
                return stood.Exists(challenge => challenge.ThisWeek)
                    ? stood
                    : WeeklyChallenges.Stand(new ProgressRecord(), generated);
            }
        }

        /// <summary>An item the season track does not hand out is owned outright; the rest once unlocked.</summary>
        public static bool Owns(string item) =>
            SeasonTrack.SourceOf(item, Ranked.SeasonFor(DateTime.UtcNow)) == null || Unlocked.Contains(item);

        /// <summary>The cars bought, as the server last said.</summary>
        private static HashSet<string> carsBought = new HashSet<string>();
        /// <summary>
        /// This is cached the same way as Unlocked: the set is reparsed only when the stored text
        /// differs from carsText.
        /// </summary>
        public static HashSet<string> Bought
        {
            get
            {
                var ownText = Preferences.Text("Cyviro.ProgressCars", "");
                if (ownText != carsText)
                {
                    carsText = ownText;
                    carsBought = new HashSet<string>(ownText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                return carsBought;
            }
        }
        /// <summary>A car that needs no payment is owned outright (VehicleEntry.StartsOwned); the
        /// rest are bought ones.</summary>
        public static bool OwnsCar(VehicleEntry car) => car != null && (car.StartsOwned || Bought.Contains(car.Id));
        private static string carsText;

        private static readonly Dictionary<string, string> levelsBought = new Dictionary<string, string>();
        /// <summary>What the car is kitted out as — stock until heard otherwise.</summary>
        public static VehicleLevels LevelsOf(string car)
        {
            var ownText = Preferences.Text("Cyviro.ProgressLevels", "");
            // The cache of levels is rebuilt only when the stored text changes.
            if (ownText != levelsText)
            {
                levelsText = ownText;
                levelsBought.Clear();
                foreach (var pair in ownText.Split('\n'))
                {
                    var equals = pair.IndexOf('=');
                    // A row with no '=', or with '=' first, has no car name and is skipped.
                    if (equals > 0)
                        levelsBought[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                }
            }
            // A null car, or a car with no stored row, reads as stock.
            return car != null && levelsBought.TryGetValue(car, out var levels) ? VehicleLevels.Parse(levels) : VehicleLevels.Stock;
        }
        private static string levelsText;

        /// <summary>Everything above as it last stood.</summary>
        public static ProgressRecord LastHeard()
        {
            // Bought is read first to refresh the cars cache, and LevelsOf(null) is called only to
            // refresh levelsBought before it is copied.
            var chosen = Bought;
            LevelsOf(null);
            // Copies are handed out, so changes to the returned record do not touch the caches.
            return new ProgressRecord { Xp = Xp, Credits = Credits, Cars = new List<string>(chosen), Levels = new Dictionary<string, string>(levelsBought) };
        }

        /// <summary>Buys a car in the Garage with the credits the races paid. The answer comes back
        /// with the shop's verdict, or null; ask <see cref="Problem"/> then.</summary>
        public static async void BuyCar(string car, Action<GarageShop.Answer?> heard) => heard?.Invoke(await Shop("BuyCar", new Dictionary<string, object> { ["car"] = car }));
        public static async void BuyUpgrade(string car, Upgrade part, int level, Action<GarageShop.Answer?> heard) => heard?.Invoke(await Shop("BuyUpgrade", new Dictionary<string, object> { ["car"] = car, ["part"] = part.ToString(), ["level"] = level }));

        private static async Task<GarageShop.Answer?> Shop(string function, Dictionary<string, object> args)
        {
            try
            {
                await NetCloud.SignIn(LaunchOptions.Current.Value("-netprofile"));
                // Heard ignores a null answer, and a null answer, or a Shop value that is not a
                // known name, comes back as a null verdict.
                var standing = await Call(function, args);
                Heard(standing);
                // The state is only worked out again when no account was held yet, since the shop
                // call itself signs in.
                if (!SignedIn) Became(Account());
                return standing != null && Enum.TryParse<GarageShop.Answer>(standing.Shop, out var answer) ? answer : (GarageShop.Answer?)null;
            }
            catch (Exception error) { Failed("Buying in the Garage", error); return null; }
        }

        /// <summary>Signs in once the first scene has loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void OnLaunch()
        {
            if (Application.isBatchMode || LaunchOptions.Current.Has("-netplay")) return; // no window to explain a sign-in browser into
            SignIn();
        }

        /// <summary>First connection, and again whenever asked. Best-effort: the game never waits on it.</summary>
        public static async void SignIn()
        {
            // A second sign-in would start another flow while one is running or the browser is
            // still asking.
            if (Now == State.SigningIn || Now == State.InBrowser) return; // in flight, or a browser is asking the player
            Became(State.SigningIn);
            try
            {
                await NetCloud.SignIn(LaunchOptions.Current.Value("-netprofile"));
                await SteamAccount.Join();
                var points = Preferences.Number("Cyviro.Points", 0);
                // The old career is imported only once, and only when it has points. Otherwise the
                // server's record is simply fetched.
                if (!Preferences.Flag("Cyviro.CareerCarried", false) && points > 0)
                {
                    Heard(await Call("ImportCareer", new Dictionary<string, object> { ["points"] = points }));
                }
                else
                {
                    Heard(await Call("GetProgress"));
                }
                // The flag is set only after the call returned. If it threw, Failed runs instead
                // and the import is tried again on the next sign-in.
                Preferences.Set("Cyviro.CareerCarried", true);
                Became(Account());
            }
            catch (Exception error)
            {
                Failed("Signing in", error);
            }
        }

        /// <summary>How long a result waits for the match server's word when none has come yet.</summary>
        private static readonly TimeSpan ServerWait = TimeSpan.FromSeconds(20);
        private static NetMessages.Earned? serverWord;
        private static TaskCompletionSource<NetMessages.Earned?> serverWait;

        /// <summary>What the match server said about the race: hands over the word heard already,
        /// else waits, briefly, for it. Reports this race's standing or null, and this race's
        /// ranked result or null.</summary>
        public static async void AwaitServer(Action<MatchXp, RankedResult> heard)
        {
            // The stored word is taken and cleared at once, so one word from the match server
            // answers only one question and cannot be handed to the next race's result.
            var serverWord = PlayerProgress.serverWord;
            PlayerProgress.serverWord = null;
            if (!serverWord.HasValue)
            {
                // A later call replaces serverWait with its own source; this call keeps its own in
                // waiting, so its timeout and its result stay its own.
                var waiting = serverWait = new TaskCompletionSource<NetMessages.Earned?>();
                // The word is used only if it came within ServerWait (20 seconds); after that,
                // serverWord stays null and the race is reported without a standing.
                if (await Task.WhenAny(waiting.Task, Task.Delay(ServerWait)) == waiting.Task) serverWord = waiting.Task.Result;
                // The source is cleared only if it is still this call's, so a newer call's source
                // is never dropped.
                if (serverWait == waiting) serverWait = null;
            }
            MatchXp standing = null;
            if (serverWord.HasValue && serverWord.Value.Counted)
            {
                var telegram = serverWord.Value;
                standing = new MatchXp
                {
                    Earned = telegram.Gained, Xp = telegram.Xp, Level = telegram.Level,
                    Progress = telegram.Progress, LevelUp = telegram.LevelUp, ToNext = telegram.ToNext,
                    Note = string.IsNullOrEmpty(telegram.Note) ? null : telegram.Note, Factor = telegram.Factor,
                    Credits = telegram.Gained * 5,
                };
                // Balance is the cached credits plus this race's pay, so Heard stores the new
                // total. With 1,000 cached and 600 paid, it stores 1,600.
                standing.Balance = Credits + standing.Credits;
                Heard(standing);
            }
            else
            {
                // The server's own note explains why the race was not counted, when it sent one;
                // otherwise the message is the generic one.
                Problem = serverWord?.Note is string note && note.Length > 0 ? Loc.T(note) : Loc.T("no word from the match server");
                // This branch is about the match server's word, not about reaching the cloud
                // services, so Unreachable is cleared.
                Unreachable = false;
                Version++;
            }
            // The ranked result depends only on the word's Ranked flag, so a race that earned no
            // XP can still report a ranked result.
            var ranked = serverWord.HasValue && serverWord.Value.Ranked
                ? new RankedResult
                {
                    Counted = serverWord.Value.RankedCounted,
                    LpBefore = serverWord.Value.LpBefore, Lp = serverWord.Value.Lp,
                    PlacingBefore = serverWord.Value.PlacingBefore, Placing = serverWord.Value.Placing,
                    TierBefore = serverWord.Value.TierBefore, Tier = serverWord.Value.Tier,
                    Note = string.IsNullOrEmpty(serverWord.Value.RankedNote) ? null : serverWord.Value.RankedNote,
                }
                : null;
            // This always runs, with null standing and null ranked when no word came.
            heard?.Invoke(standing, ranked);
        }

        /// <summary>Called when a word arrives from the match server: to whoever is waiting right
        /// now, else kept for the next question.</summary>
        public static void FromServer(NetMessages.Earned word)
        {
            // TrySetResult is false when the waiting source has already completed; the word is
            // then kept in serverWord for the next AwaitServer instead of being lost.
            if (serverWait != null && serverWait.TrySetResult(word)) return;
            serverWord = word;
        }

        /// <summary>Called when a race begins: a word already on the device is the previous race's.</summary>
        public static void MatchLoading() => serverWord = null;

        /// <summary>The match's facts to the module: its answer comes back with the earnings and
        /// the standing. Reports the standing heard, or null.</summary>
        public static async void Submit(MatchFacts facts, Action<MatchXp> heard)
        {
            MatchXp result = null;
            try
            {
                await NetCloud.SignIn(LaunchOptions.Current.Value("-netprofile"));
                result = await Call("SubmitMatch", new Dictionary<string, object> { ["facts"] = facts });
                Heard(result);
                if (!SignedIn) Became(Account());
            }
            catch (Exception error)
            {
                Failed("Sending the match", error);
            }
            // This runs with null when the call failed or returned nothing.
            heard?.Invoke(result);
        }

        // ----- Whose record this is -----------------------------------------------------
        /// <summary>Links a Unity account to the current one; if that account belongs to another
        /// player already, signs in as it instead.</summary>
        private static async void LinkUnityAccount()
        {
            // InBrowser is set before the token is asked for, so SignIn and ChooseAccount treat a
            // sign-in page as still in flight.
            Became(State.InBrowser);
            try
            {
                var token = await UnityAccountToken();
                var account = AuthenticationService.Instance;
                try
                {
                    // When linking fails because the Unity account already belongs to another
                    // player, the guest session is signed out and replaced by that player's
                    // account. The guest's record is then no longer in use here.
                    await account.LinkWithUnityAsync(token);
                }
                catch (AuthenticationException error) when (error.ErrorCode == AuthenticationErrorCodes.AccountAlreadyLinked)
                {
                    Debug.Log($"[Cyviro] The Unity account is another player's already: signing in as it, leaving the guest {account.PlayerId}.");
                    account.SignOut();
                    await account.SignInWithUnityAsync(token);
                }
                // The record is fetched again because the account may now be a different player's.
                Heard(await Call("GetProgress"));
                Became(Account());
            }
            catch (Exception error)
            {
                Failed("Linking a Unity account", error);
            }
        }

        /// <summary>Moves the sign-in on from wherever it stands.</summary>
        public static void ChooseAccount()
        {
            // Guest and Steam go on to linking a Unity account. InBrowser reopens the page for the
            // sign-in already waiting. Linked and other states sign in again, and SigningIn is
            // left alone.
            switch (Now)
            {
                case State.Guest:
                case State.Steam:
                    LinkUnityAccount();
                    break;
                case State.InBrowser:
                    OpenBrowser();
                    break;
                case State.Linked:
                    SignIn();
                    break;
                case State.SigningIn:
                    break;
                default:
                    SignIn();
                    break;
            }
        }

        private static readonly TimeSpan BrowserWait = TimeSpan.FromMinutes(5);
        /// <summary>The Unity sign-in waiting on the browser's answer. Only ever set while one is waiting.</summary>
        private static TaskCompletionSource<string> browser;

        /// <summary>A Unity account token: the existing session's if still signed in, otherwise the
        /// sign-in page is opened and the caller waits for the answer.</summary>
        private static async Task<string> UnityAccountToken()
        {
            var accounts = PlayerAccountService.Instance;
            if (accounts.IsSignedIn) return accounts.AccessToken;
            // browser is set before the page opens, so OpenBrowser and Failed can see that a
            // sign-in is waiting.
            var waiting = browser = new TaskCompletionSource<string>();
            Action signedIn = () => waiting.TrySetResult(accounts.AccessToken);
            Action<RequestFailedException> signInFailed = error => waiting.TrySetException(error);
            accounts.SignedIn += signedIn;
            accounts.SignInFailed += signInFailed;
            try
            {
                OpenBrowser();
                if (await Task.WhenAny(waiting.Task, Task.Delay(BrowserWait)) != waiting.Task)
                {
                    // After five minutes without an answer, the pending sign-in is cancelled so
                    // that a late answer does not land.
                    accounts.SignOut();
                    throw new TimeoutException("no answer from the browser");
                }
                return await waiting.Task;
            }
            finally
            {
                accounts.SignedIn -= signedIn;
                accounts.SignInFailed -= signInFailed;
                // The handlers are removed and browser is cleared only if it is still this wait's,
                // whatever way the wait ended.
                if (browser == waiting) browser = null;
            }
        }

        private static async void OpenBrowser()
        {
            // The waiting source is captured before the await, so a failure to open the page fails
            // that sign-in even if browser changes meanwhile.
            var waiting = browser;
            if (waiting == null) return;
            try { await PlayerAccountService.Instance.StartSignInAsync(); }
            catch (Exception error) { waiting.TrySetException(error); }
        }

        private static Task<MatchXp> Call(string function, Dictionary<string, object> args = null) =>
            CloudCodeService.Instance.CallModuleEndpointAsync<MatchXp>(Module, function, args);

        private static void Heard(MatchXp standing)
        {
            if (standing == null) return;
            Unreachable = false;
            // Preferences holds these as int, so larger values are clamped. A value of
            // 3,000,000,000 is stored as 2,147,483,647.
            Preferences.Set("Cyviro.ProgressXp", (int)Math.Min(standing.Xp, int.MaxValue));
            Preferences.Set("Cyviro.ProgressCredits", (int)Math.Min(standing.Balance, int.MaxValue));
            if (standing.Unlocked != null)
            {
                // A new season starts the seen level over
                if (standing.Season != Preferences.Number("Cyviro.ProgressSeason", -1))
                    Preferences.Set("Cyviro.SeasonSeenLevel", 0);
                // Season, season XP and unlocks are only stored when the answer carries Unlocked,
                // so an answer without them leaves the cached season untouched.
                Preferences.Set("Cyviro.ProgressSeason", standing.Season);
                Preferences.Set("Cyviro.ProgressSeasonXp", (int)Math.Min(standing.SeasonXp, int.MaxValue));
                Preferences.Set("Cyviro.ProgressUnlocked", string.Join(",", standing.Unlocked));
            }
            if (standing.Challenges != null)
                Preferences.Set("Cyviro.ProgressChallenges", string.Join("\n", standing.Challenges.ConvertAll(challenge =>
                    $"{challenge.Week}|{challenge.Progress}|{challenge.Goal}|{challenge.Xp}|{(challenge.ThisWeek ? 1 : 0)}|{challenge.Text}")));
            if (standing.Cars != null) Preferences.Set("Cyviro.ProgressCars", string.Join(",", standing.Cars));
            if (standing.Levels != null)
            {
                var hooked = new List<string>();
                foreach (var bought in standing.Levels) hooked.Add(bought.Key + "=" + bought.Value);
                Preferences.Set("Cyviro.ProgressLevels", string.Join("\n", hooked));
            }
            Version++;
        }

        private static State Account()
        {
            var account = AuthenticationService.Instance;
            if (!account.IsSignedIn) return State.Offline;
            var info = account.PlayerInfo;
            // A Unity ID takes precedence over a Steam ID, so an account holding both counts as
            // Linked.
            if (!string.IsNullOrEmpty(info?.GetUnityId())) return State.Linked;
            if (!string.IsNullOrEmpty(info?.GetSteamId())) return State.Steam;
            return State.Guest;
        }

        private static void Became(State state)
        {
            // Offline keeps the last Problem, so the reason the sign-in failed stays on show.
            if (state != State.Offline) Problem = null;
            Now = state;
            Version++;
        }

        private static void Failed(string doing, Exception error)
        {
            Problem = Explain(error);
            Unreachable = Disconnected(error);
            Debug.LogWarning($"[Cyviro] {doing}: {Problem} ({error.GetType().Name}: {error.Message})");
            // A sign-in page still open is still waiting; a session that is still good keeps its account.
            var good = UnityServices.State == ServicesInitializationState.Initialized && AuthenticationService.Instance.IsSignedIn;
            // An open sign-in page still counts as InBrowser. Otherwise a session that is still
            // initialized and signed in keeps its account state, and anything else is Offline.
            Now = browser != null ? State.InBrowser : good ? Account() : State.Offline;
            Version++;
        }

        /// <summary>The errors that say the server could not be reached at all.</summary>
        private static bool Disconnected(Exception error) =>
            error is CloudCodeException cloud
                ? cloud.Reason == CloudCodeExceptionReason.NoInternetConnection || cloud.Reason == CloudCodeExceptionReason.ServiceUnavailable
                : error is RequestFailedException request && (request.ErrorCode == CommonErrorCodes.TransportError || request.ErrorCode == CommonErrorCodes.Timeout || request.ErrorCode == CommonErrorCodes.ServiceUnavailable);

        /// <summary>Unity's own errors, in words to say.</summary>
        private static string Explain(Exception error)
        {
            switch (error)
            {
                case PlayerAccountsException sign when sign.ErrorCode == 10102:
                    return Loc.T("Unity sign-in is not set up in this build");
                case CloudCodeException cloud when cloud.Reason == CloudCodeExceptionReason.NotFound:
                    return Loc.T("XP module not deployed");
                case CloudCodeException cloud when cloud.Reason == CloudCodeExceptionReason.NoInternetConnection:
                    return Loc.T("no answer from Unity's services: is this device online?");
                case TimeoutException _:
                    return Loc.T("no answer from the browser");
                default:
                    // Anything not matched above is explained by NetCloud.
                    return NetCloud.Explain(error);
            }
        }
    }
}
