using System;
using System.Globalization;
using System.Threading.Tasks;
using Cyviro.Core;
using Steamworks;
using Unity.Services.Authentication;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// Signs a Steam player in to the Unity account service with a Steam ticket, and links
    /// Steam to the signed-in account or switches to the account Steam already belongs to.
    ///
    /// Steam starts only when the game was launched for it.
    /// </summary>
    public sealed class SteamAccount : MonoBehaviour
    {
        /// <summary>
        /// Sent as the ticket identity both when asking Steam for a ticket and when signing in or
        /// linking, so the two values must match.
        /// </summary>
        public const string Identity = "unityauthenticationservice";

        /// <summary>The Steamworks SDK's test application.</summary>
        const string Spacewar = "480";

        static readonly TimeSpan TicketWait = TimeSpan.FromSeconds(10);

        static Callback<GetTicketForWebApiResponse_t> answered;
        static TaskCompletionSource<string> asked;
        static HAuthTicket ticketAsked = HAuthTicket.Invalid;

        /// <summary>Steam is running, this copy of the game was launched through it.</summary>
        public static bool Ready { get; private set; }

        /// <summary>Why Steam's account was not answered, for the sign-in window.</summary>
        public static string Problem { get; private set; }

        public enum Step { Nothing, Link, Switch }

        /// <summary>
        /// What an account needs with a Steam account asking, from the ids alone.
        /// </summary>
        public static Step StepFor(string playersSteamId, string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
                return Step.Nothing;

            if (string.IsNullOrEmpty(playersSteamId))
                return Step.Link;

            // A Switch happens only when the stored Steam id is a plain unsigned number and
            // differs from the running one. An id in any other form is left as it is.
            return playersSteamId != steamId
                && ulong.TryParse(playersSteamId, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                ? Step.Switch : Step.Nothing;
        }

        /// <summary>
        /// Signs in with the Steam ticket, where Steam runs and nobody is signed in.
        /// </summary>
        /// <returns>Whether the sign-in succeeded.</returns>
        public static async Task<bool> TrySignIn()
        {
            // A cached session token means someone already signed in, so a Steam sign-in is not
            // forced over it.
            if (!Ready || AuthenticationService.Instance.SessionTokenExists)
                return false;

            try
            {
                IAuthenticationService auth = AuthenticationService.Instance;
                string ticket = await Ticket();

                await auth.SignInWithSteamAsync(ticket, Identity);
                return true;
            }
            catch (Exception error)
            {
                Failed("Signing in with Steam", error);
                return false;
            }
        }

        /// <summary>
        /// Links Steam to the signed-in account if it has none. Where the Steam account belongs
        /// to another account, signs out of this one, keeping its token, and signs in with the ticket.
        /// </summary>
        public static async Task Join()
        {
            if (!Ready)
                return;

            IAuthenticationService current = AuthenticationService.Instance;

            Step step = StepFor(current.PlayerInfo?.GetSteamId(), Id);

            if (step == Step.Nothing)
                return;

            try
            {
                if (step == Step.Link)
                {
                    // Linking fails with AccountAlreadyLinked when this Steam account already
                    // belongs to another player. Execution then falls through to the switch.
                    try
                    {
                        string link = await Ticket();

                        await current.LinkWithSteamAsync(link, Identity);
                        Problem = null;
                        return;
                    }
                    catch (AuthenticationException error)
                        when (error.ErrorCode == AuthenticationErrorCodes.AccountAlreadyLinked)
                    {
                        // The ticket's account owns this one. Take it.
                    }
                }

                // A new ticket is requested, because asking for one cancels the previous ticket.
                string ticket = await Ticket();

                Debug.Log("[Cyviro] Steam: signing in as the account's own player, leaving " +
                    current.PlayerId + " behind.");

                // false keeps the stored credentials, so an anonymous sign-in can return to the
                // player that was left.
                current.SignOut(false);

                try
                {
                    await current.SignInWithSteamAsync(ticket, Identity);
                }
                catch (Exception)
                {
                    // The player keeps the account that was signed in.
                    await current.SignInAnonymouslyAsync();
                    // After going back to the previous account, the error is rethrown so that
                    // Failed records the Problem.
                    throw;
                }

                Problem = null;
            }
            catch (Exception error)
            {
                Failed("Linking Steam", error);
            }
        }

        static void Failed(string doing, Exception error)
        {
            Problem = NetCloud.Explain(error);
            Debug.LogWarning("[Cyviro] " + doing + ": " + Problem + " (" + error.GetType().Name + ": " + error.Message + ")");
        }

        /// <summary>
        /// The language Steam runs this game in, where Steam runs.
        /// </summary>
        public static string GameLanguage
            => Ready ? SteamApps.GetCurrentGameLanguage() : "";

        /// <summary>
        /// The Steam persona name, where Steam runs.
        /// </summary>
        public static string Name => Ready ? SteamFriends.GetPersonaName() : "";

        /// <summary>
        /// The Steam id of the signed-in Steam user, where Steam runs.
        /// </summary>
        public static string Id => Ready ? SteamUser.GetSteamID().m_SteamID.ToString(CultureInfo.InvariantCulture) : "";

        static bool Wanted()
        {
            // Batch-mode servers and -netplay runs never start Steam. Outside the editor, only
            // -steam starts it.
            if (Application.isBatchMode || LaunchOptions.Current.Has("-netplay"))
                return false;

            if (LaunchOptions.Current.Has("-steam"))
                return true;

            if (!Application.isEditor)
                return false;

            try
            {
                string beside = System.IO.File.ReadAllText("steam_appid.txt").Trim();
                // In the editor Steam starts only for a real app id, not the SDK test application.
                return beside.Length > 0 && beside != Spacewar;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void OnLaunch()
        {
            if (!Wanted())
                return;

            try
            {
                // Steamworks.NET fails far from the cause on a platform or a DLL it was never
                // built for, so both are checked before the game depends on it.
                if (!Packsize.Test())
                    throw new InvalidOperationException("Steamworks.NET was built for another platform");

                if (!DllCheck.Test())
                    throw new InvalidOperationException("the wrong steam_api library");

                if (SteamAPI.InitEx(out string explanation) != ESteamAPIInitResult.k_ESteamAPIInitResult_OK)
                    throw new InvalidOperationException(string.IsNullOrEmpty(explanation) ? "Steam did not start" : explanation);
            }
            catch (Exception error)
            {
                Failed("Starting Steam", error);
                return;
            }

            // Ready is set only after a successful init, so every Steam call guarded by Ready is
            // skipped when init failed.
            Ready = true;

            var actor = new GameObject("Steam");
            DontDestroyOnLoad(actor);
            actor.AddComponent<SteamAccount>();

            SteamCloud.Pull();

            Debug.Log("[Cyviro] Steam started.");
        }

        void Update()
        {
            // Steam callbacks, including ticket answers, are only delivered from here. Without
            // this object, Ticket would always time out.
            SteamAPI.RunCallbacks();
            SteamCloud.Tick();
        }

        void OnApplicationQuit()
        {
            // The outstanding ticket is cancelled before Shutdown, while the API is still running.
            if (ticketAsked != HAuthTicket.Invalid)
                SteamUser.CancelAuthTicket(ticketAsked);

            SteamCloud.Push();

            SteamAPI.Shutdown();

            Ready = false;
        }

        static async Task<string> Ticket()
        {
            if (!Ready)
                throw new InvalidOperationException("Steam is not running");

            // The callback object is kept in a static field so it stays registered and is created
            // only once.
            answered ??= Callback<GetTicketForWebApiResponse_t>.Create(Answered);

            if (ticketAsked != HAuthTicket.Invalid)
                SteamUser.CancelAuthTicket(ticketAsked);

            TaskCompletionSource<string> waiting = asked = new TaskCompletionSource<string>();
            ticketAsked = SteamUser.GetAuthTicketForWebApi(Identity);

            Task timeout = Task.Delay(TicketWait);

            // If Steam never answers within TicketWait, this throws TimeoutException. The ticket
            // request is left open until the next request or quit.
            if (await Task.WhenAny(waiting.Task, timeout) != waiting.Task)
                throw new TimeoutException("no ticket from Steam");

            return await waiting.Task;
        }

        static void Answered(GetTicketForWebApiResponse_t answer)
        {
            // Answers for a ticket that is no longer the latest one are ignored, so a cancelled
            // request cannot complete a newer wait.
            if (asked == null || answer.m_hAuthTicket != ticketAsked)
                return;

            if (answer.m_eResult != EResult.k_EResultOK)
            {
                asked.TrySetException(new InvalidOperationException("Steam refused a ticket: " + answer.m_eResult));
                return;
            }

            asked.TrySetResult(
                BitConverter.ToString(answer.m_rgubTicket, 0, (int)answer.m_cubTicket).Replace("-", string.Empty));
        }
    }
}
