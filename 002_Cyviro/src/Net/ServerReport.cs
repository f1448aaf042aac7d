/*
 * Builds a report of a finished match from the arena's session, sends it to the Cloud Code module
 * and tells each connected human player what it earned them. MatchOver drives the flow: Build
 * captures the state, Send exchanges the service key for a token through Post and then posts the
 * report, and Tell turns the answer into one message per peer, with League adding the ranked
 * fields. Send gives back a reason instead of throwing when configuration is missing. Network and
 * parse failures throw, and MatchOver may retry once. Busy is the only shared state and is true
 * only while attempts are running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Cyviro.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Cyviro.Net
{
    /// <summary>
    /// Sends a finished match to the Cloud Code module with the server's service account and
    /// tells each connected player what the answer gave them: XP and, in a ranked queue, league points.
    /// Without a service key in the environment nothing is sent.
    /// </summary>
    public static class ServerReport
    {
        public const float MovingSpeed = 2f;

        /// <summary>
        /// Send reads these on every call. If any of the three is empty, it returns a reason and
        /// makes no request.
        /// </summary>
        const string KeyVariable = "CYVIRO_SERVICE_KEY";
        const string SecretVariable = "CYVIRO_SERVICE_SECRET";
        const string EnvironmentVariable = "CYVIRO_ENVIRONMENT_ID";

        // CYVIRO_SERVICE_URL, where set, serves both in place of Unity's hosts.
        static readonly string Services = Environment.GetEnvironmentVariable("CYVIRO_SERVICE_URL")?.TrimEnd('/');
        static readonly string TokenExchange = (Services ?? "https://services.api.unity.com") + "/auth/v2/token-exchange";
        static readonly string CloudCode = (Services ?? "https://cloud-code.services.api.unity.com") + "/v1/projects/";

        /// <summary>
        /// Applies to each of the two requests in a Send, so one attempt can wait up to twice this
        /// long.
        /// </summary>
        const int WaitSeconds = 20;

        /// <summary>A failed attempt is tried once more only if it failed within this many seconds.</summary>
        const float RetryWithin = 10f;

        /// <summary>Whether a report is on its way.</summary>
        public static bool Busy { get; private set; }

        public static async void MatchOver(
            PrototypeArena arena, NetSession net, string matchId, float[] seconds, float[] moving)
        {
            // Runs before the first await, so the standings reflect the arena at the moment of the
            // call.
            ServerMatch report = Build(arena, net, matchId, seconds, moving);

            ServerAnswer answer = null;
            string why = null;

            // Cleared in the finally, so an exception from the loop does not leave Busy stuck on
            // true.
            Busy = true;

            try
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Measured per attempt with real time, so a paused or scaled game clock does
                    // not affect the retry decision.
                    float started = Time.realtimeSinceStartup;

                    try
                    {
                        (answer, why) = await Send(report);
                        // Any return ends the loop, even one with a null answer. Only thrown
                        // errors lead to a retry.
                        break;
                    }
                    catch (Exception error)
                    {
                        why = Short(error.Message);
                        Debug.LogWarning("[Cyviro] Reporting the match" + (attempt > 0 ? " again" : "") + ": " + why);

                        // A failure after 3 seconds waits 2 seconds and tries again. One after 15
                        // seconds, such as a request timeout, does not.
                        if (attempt > 0 || Time.realtimeSinceStartup - started > RetryWithin)
                            break;

                        await Task.Delay(2000);
                    }
                }
            }
            finally { Busy = false; }

            // The reason is escaped because it goes into a hand-built JSON fragment. The report
            // itself is serialized by Json.NET.
            net.Write("report",
                $"\"sent\":{(answer != null ? "true" : "false")},\"why\":\"{Escape(why)}\",\"report\":" +
                JsonConvert.SerializeObject(report));

            // Called even when nothing was sent, so players learn the reason.
            Tell(net, report, answer, why);
        }

        /// <summary>
        /// Sends an empty report once and logs whether the service key gets an answer.
        /// </summary>
        public static async void CheckKey()
        {
            // Makes a single attempt with no retry. Failures thrown by the network or parsing are
            // only logged.
            try
            {
                (ServerAnswer answer, string why) = await Send(new ServerMatch
                {
                    MatchId = "key-check",
                    Seats = new List<ServerSeat>()
                });

                Debug.Log(answer != null
                    ? "[Cyviro] Service key: Cloud Code answers."
                    : "[Cyviro] Service key: " + why + ".");
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Cyviro] Service key: " + Short(error.Message));
            }
        }

        /// <summary>
        /// What was known at the end. Only seats taken by people carry a player id.
        /// </summary>
        static ServerMatch Build(
            PrototypeArena arena, NetSession net, string matchId, float[] seconds, float[] moving)
        {
            MatchSession session = arena.Session;

            // Computed only without wrecking. The TieBreak below reads it only in that same case,
            // so the null is never used.
            Dictionary<int, double> held = arena.Wrecking != null
                ? null : Standings.Held(session.History);

            // The tie-break is the damage dealt in a wrecking match, otherwise the held value from
            // history, or 0 for a participant absent from it.
            List<Standings.Car> standings = session.Participants.Select(p => new Standings.Car
            {
                Id = p.ParticipantId,
                Team = p.TeamId,
                Score = session.ScoreFor(p.ParticipantId),
                TieBreak = arena.Wrecking != null
                    ? arena.Wrecking.DealtBy(p.ParticipantId)
                    : held.TryGetValue(p.ParticipantId, out double heldAt) ? heldAt : 0
            }).ToList();

            Dictionary<int, (int place, bool won)> places =
                Standings.Places(standings, session.Rules.TeamPlay);

            // Without a setup, every seat counts as a bot. With People of length 2, car 3 is not a
            // person.
            bool[] people = NetSession.Setup?.People ?? Array.Empty<bool>();

            List<ServerSeat> seats = session.Participants.Select(p =>
            {
                int car = p.ParticipantId;
                bool person = car < people.Length && people[car];

                return new ServerSeat
                {
                    PlayerId = person ? net.PlayerIdOf(car) : "",
                    Person = person,
                    Team = p.TeamId,
                    Place = places[car].place,
                    Won = places[car].won,
                    Seconds = car < seconds.Length ? seconds[car] : 0f,
                    ActiveSeconds = car < moving.Length ? moving[car] : 0f,
                };
            }).ToList();

            return new ServerMatch
            {
                MatchId = matchId,
                Mode = session.Rules.Mode.ToString(),
                Queue = NetSession.RankedQueue,
                Seats = seats,
            };
        }

        /// <summary>
        /// Returns null with a reason for missing configuration, a missing token or a missing
        /// output. Errors from Post or JSON parsing reach the caller.
        /// </summary>
        static async Task<(ServerAnswer answer, string why)> Send(ServerMatch report)
        {
            string key = Environment.GetEnvironmentVariable(KeyVariable);
            string secret = Environment.GetEnvironmentVariable(SecretVariable);
            string environment = Environment.GetEnvironmentVariable(EnvironmentVariable);

            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(environment))
                return (null, Loc.N("the server has no service key"));

            string project = Application.cloudProjectId;

            if (string.IsNullOrEmpty(project))
                return (null, Loc.N("the server is not linked to Unity Cloud"));

            // HTTP Basic credentials: the UTF-8 bytes of "key:secret" in Base64.
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + secret));

            // The exchange posts an empty body. The token is read from "accessToken", and a
            // missing field yields null.
            string accessToken = JObject.Parse(await Post(
                TokenExchange + "?projectId=" + project + "&environmentId=" + environment, "", "Basic " + credentials))["accessToken"]?.ToString();

            if (string.IsNullOrEmpty(accessToken))
                return (null, Loc.N("no token for the service account"));

            // The module receives the report as its "report" parameter.
            var envelope = new Dictionary<string, object> { ["params"] = new Dictionary<string, object> { ["report"] = report } };
            string json = JsonConvert.SerializeObject(envelope);

            JObject cloudAnswer = JObject.Parse(await Post(
                CloudCode + project + "/modules/CyviroProgress/ReportMatch", json, "Bearer " + accessToken));

            // Only the "output" field of the response is read.
            ServerAnswer result = cloudAnswer["output"]?.ToObject<ServerAnswer>();
            return result != null ? (result, null) : (null, Loc.N("no answer from Cloud Code"));
        }

        static async Task<string> Post(string url, string json, string authorization)
        {
            using (var request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = WaitSeconds;
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", authorization);

                UnityWebRequestAsyncOperation sending = request.SendWebRequest();

                // Checks once per frame until the request finishes, without blocking the main
                // thread.
                while (!sending.isDone)
                    await Task.Yield();

                // The message carries the status code, the error and at most 160 characters of the
                // body.
                if (request.result != UnityWebRequest.Result.Success)
                    throw new InvalidOperationException(
                        $"{request.responseCode} {request.error}: {Short(request.downloadHandler?.text)}");

                return request.downloadHandler.text;
            }
        }

        /// <summary>
        /// What each connected person earned, from the service's answer, or why nothing was counted.
        /// </summary>
        static void Tell(NetSession net, ServerMatch report, ServerAnswer answer, string why)
        {
            // One writer is reused for every message in the loop.
            var writer = new NetWriter();

            // The seat's index in the list is the car number passed to PeerOf.
            for (int car = 0; car < report.Seats.Count; car++)
            {
                ServerSeat seat = report.Seats[car];
                // Bots and people without a connected peer are skipped.
                int peer = seat.Person ? net.PeerOf(car) : -1;

                if (peer < 0)
                    continue;

                // The answer entry is matched by player id, so seats without one never match.
                ReportedPlayer player = string.IsNullOrEmpty(seat.PlayerId)
                    ? null
                    : answer?.Players?.FirstOrDefault(p => p.PlayerId == seat.PlayerId);

                MatchXp xp = player?.Xp;

                // The note is "not signed in" when there is no player id, otherwise the send's
                // reason, otherwise "no answer for this player".
                NetMessages.Earned word = xp == null
                    ? new NetMessages.Earned
                        { Note = string.IsNullOrEmpty(seat.PlayerId)
                            ? Loc.N("not signed in")
                            : why ?? Loc.N("no answer for this player") }
                    : new NetMessages.Earned
                    {
                        Counted = true,

                        // The message carries an int.
                        Xp = (int)Math.Min(xp.Xp, int.MaxValue),
                        Gained = xp.Earned,
                        Level = xp.Level,
                        Progress = xp.Progress,
                        LevelUp = xp.LevelUp,
                        ToNext = (int)xp.ToNext,
                        Factor = xp.Factor,
                        Note = xp.Note ?? ""
                    };

                // Ranked fields are added only when the report names a queue.
                if (!string.IsNullOrEmpty(report.Queue))
                {
                    RankedResult ranked = player?.Ranked;

                    // The note is chosen for a signed-in player without a ranked result: no answer
                    // at all, fewer than two rated players, or no entry for this player.
                    string note = !string.IsNullOrEmpty(seat.PlayerId)
                        ? (answer == null ? why ?? Loc.N("no answer")
                            : report.RankedMatch() == null ? Loc.N("fewer than two rated players")
                                : Loc.N("no answer for this player"))
                        : Loc.N("not signed in");

                    // League fills the ranked fields of this same message before it is sent.
                    League(ref word, ranked, note);
                }

                net.Send(peer, word.Write(writer), reliably: true);
            }
        }

        static void League(ref NetMessages.Earned word, RankedResult ranked, string why)
        {
            // Set even without a result, so the receiver shows the ranked note.
            word.Ranked = true;

            if (ranked == null)
            {
                word.RankedNote = why;
                return;
            }

            // Null tiers and notes from the service become empty strings.
            word.RankedCounted = ranked.Counted;
            word.LpBefore = ranked.LpBefore;
            word.Lp = ranked.Lp;
            word.PlacingBefore = ranked.PlacingBefore;
            word.Placing = ranked.Placing;
            word.TierBefore = ranked.TierBefore ?? "";
            word.Tier = ranked.Tier ?? "";
            word.RankedNote = ranked.Note ?? "";
        }

        static string Short(string text)
        {
            // A 200-character message becomes its first 160 characters plus an ellipsis, with
            // newlines turned into spaces.
            text = (text ?? "").Replace('\n', ' ').Trim();
            return text.Length <= 160 ? text : text.Substring(0, 160) + "…";
        }

        /// <summary>
        /// For example, a"b followed by a newline becomes a\"b followed by a space, so the text is
        /// safe inside a JSON string.
        /// </summary>
        static string Escape(string text)
            => (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
    }
}
