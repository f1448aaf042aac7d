/*
 * Finds a game server through the matchmaker. Find maps the mode to a pool name and files a
 * one-player ticket tagged with the build, then polls that ticket every PollSeconds. Read turns
 * each status into either a server address, an error or a null that keeps the loop polling. Server
 * checks the address before building a Found. A ticket that ends without a match is deleted in the
 * background by Forget. When ticket creation fails for a reason NotSetUp accepts, a shared flag is
 * set that turns Worth false, and nothing in this class clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyviro.Core;
using Unity.Services.Matchmaker;
using Unity.Services.Matchmaker.Models;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// Unity's Matchmaker, for finding games. It is optional, so this reports
    /// that it is not set up rather than letting every click die on a stack
    /// trace.
    /// </summary>
    public static class NetMatchmaker
    {
        /// <summary>
        /// Find waits this long before every status check, including the first, so even an instant
        /// match is reported after 1.5 seconds.
        /// </summary>
        public const float PollSeconds = 1.5f;

        static bool notSetUp;

        /// <summary>
        /// False once a ticket creation has failed with a reason that NotSetUp accepts.
        /// </summary>
        public static bool Worth
        {
            get { return !notSetUp; }
        }

        /// <summary>The pool a queue sends players to.</summary>
        public static string PoolFor(GameMode mode)
        {
            switch (mode)
            {
                case GameMode.FreeForAll:     return "flag";
                case GameMode.Teams:          return "flag-teams";
                case GameMode.Wreck:          return "demolition";
                case GameMode.LastCarRunning: return "lastcar";
                default:                      return null;
            }
        }

        /// <summary>The mode a pool plays, or null.</summary>
        public static GameMode? ModeOf(string pool)
        {
            // Linear search over every mode, and the string comparison is ordinal, so "Flag"
            // matches no pool.
            foreach (GameMode m in Enum.GetValues(typeof(GameMode)))
                if (PoolFor(m) == pool) return m;
            return null;
        }

        /// <summary>
        /// The server to play on, once the matchmaker names one. When it ends
        /// any other way, the ticket is taken back first so nobody is matched
        /// with someone who has already left.
        /// </summary>
        public static async Task<Found> Find(string queue, GameMode mode,
                                             Func<bool> waiting)
        {
            // Checked before any network call, so a mode with no pool never creates a ticket.
            string pool = PoolFor(mode) ??
                throw new InvalidOperationException("the matchmaker has no pool for " + mode);

            List<Player> players = new List<Player>();
            players.Add(new Player(NetCloud.PlayerId,
                new Dictionary<string, object> { { "build", NetProtocol.Build } }));

            CreateTicketResponse ticket;
            try
            {
                // The pool travels as the ticket's "mode" attribute, while queue names the queue
                // itself.
                ticket = await MatchmakerService.Instance.CreateTicketAsync(players,
                    new CreateTicketOptions(queue,
                        new Dictionary<string, object> { { "mode", pool } }));
            }
            catch (MatchmakerServiceException error)
                when (NotSetUp(error.Reason))
            {
                // The when filter lets every other exception pass uncaught, and this one is
                // rethrown after the flag is set.
                notSetUp = true;
                throw;
            }

            Found found = null;
            try
            {
                // The loop ends only when Read names a server or something throws: cancellation, a
                // failed or timed-out status, or a network error.
                while (found == null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(PollSeconds));
                    // waiting is checked after the delay, so a cancel can take up to PollSeconds
                    // to take effect.
                    if (!waiting()) throw new OperationCanceledException();

                    TicketStatusResponse status =
                        await MatchmakerService.Instance.GetTicketAsync(ticket.Id);
                    // Pending statuses give null here, which keeps the loop polling.
                    found = Read(status);
                }
            }
            finally
            {
                // Anything but a match would leave the ticket in the queue.
                if (found == null) Forget(ticket.Id);
            }

            return found;
        }

        /// <returns>null while the match has not been assigned a server.</returns>
        public static Found Read(TicketStatusResponse status)
        {
            // A null status or a null Value matches no case, so it returns null and polling
            // continues.
            switch (status?.Value)
            {
                case IpPortAssignment ipPort:
                    if (ipPort.Status == IpPortAssignment.StatusOptions.Found)
                        return Server(ipPort.Ip, ipPort.Port, ipPort.MatchId);
                    if (ipPort.Status == IpPortAssignment.StatusOptions.Failed
                        || ipPort.Status == IpPortAssignment.StatusOptions.Timeout)
                        throw new InvalidOperationException(
                            Why(ipPort.Status.ToString(), ipPort.Message));
                    // Statuses other than Found, Failed and Timeout fall through to null.
                    break;

                case MultiplayAssignment multiplay:
                    if (multiplay.Status == MultiplayAssignment.StatusOptions.Found)
                        return Server(multiplay.Ip, multiplay.Port, multiplay.MatchId);
                    if (multiplay.Status == MultiplayAssignment.StatusOptions.Failed
                        || multiplay.Status == MultiplayAssignment.StatusOptions.Timeout)
                        throw new InvalidOperationException(
                            Why(multiplay.Status.ToString(), multiplay.Message));
                    break;

                // A Found status with no address is still an error, because there is nothing to
                // connect to.
                case MatchIdAssignment matchId:
                    if (matchId.Status == MatchIdAssignment.StatusOptions.Found)
                        throw new InvalidOperationException(
                            "the matchmaker found a match but gave no server address");
                    break;

                case CustomAssignment custom:
                    if (custom.Status == CustomAssignment.StatusOptions.Found)
                        throw new InvalidOperationException(
                            "the matchmaker found a match but gave no server address");
                    break;
            }

            return null;
        }

        static Found Server(string address, int? port, string matchId)
        {
            // Ports outside 1 to 65535 are rejected before the ushort cast, so 70000 throws
            // instead of wrapping to 4464.
            if (string.IsNullOrEmpty(address) || !port.HasValue
                || port.Value <= 0 || port.Value > 65535)
                throw new InvalidOperationException(
                    "the matchmaker's server has no address");

            // A null match id is stored as an empty string.
            return new Found
            {
                Address = address,
                Port    = (ushort)port.Value,
                MatchId = matchId ?? ""
            };
        }

        static string Why(string status, string message)
        {
            // Compares the enum's ToString name. A Failed status with message "x" gives "the
            // matchmaker could not start a match: x".
            if (status == "Timeout") return "nobody else was looking (the matchmaker timed out)";

            return "the matchmaker could not start a match"
                 + (string.IsNullOrEmpty(message) ? "" : ": " + message);
        }

        static bool NotSetUp(MatchmakerExceptionReason reason)
        {
            // BadRequest and EntityNotFound count as not set up, as does one further reason
            // compared by its raw number.
            switch (reason)
            {
                case MatchmakerExceptionReason.BadRequest:
                case MatchmakerExceptionReason.EntityNotFound:
                    return true;
                default:
                    return (int) reason == 21403;
            }
        }

        /// <summary>
        /// async void, so Find does not wait for it: the delete runs on after Find returns or
        /// throws, and its failures are only logged.
        /// </summary>
        static async void Forget(string ticketId)
        {
            try
            {
                await MatchmakerService.Instance.DeleteTicketAsync(ticketId);
            }
            catch (Exception error)
            {
                Debug.LogFormat("[Cyviro] Giving up a matchmaking ticket: {0}",
                    NetCloud.Explain(error));
            }
        }

        /// <summary>A server to play on.</summary>
        public sealed class Found
        {
            public string Address;
            /// <summary>
            /// Always within range, since Server checks it before the cast.
            /// </summary>
            public ushort Port;
            public string MatchId;
        }
    }
}
