// Stand-in for the game's Cloud Code module "CyviroProgress" on Unity's servers: a plain local game server that keeps
// each player's record in a file (LocalServices.cs) and answers from the game's own rules in Cyviro.Core
// (Progression, GarageShop, SeasonTrack, DailyPlace, Ranked). Players call it through CloudCodeService; the match
// server's ReportMatch comes through Call with no player, as a service account would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Cyviro.Core;
using Unity.Services.Core;
namespace Unity.Services.CloudCode
{
    internal static class CloudCodeModules
    {
        const string Progress = "CyviroProgress";

        /// <summary>Runs one function of a module with its arguments as JSON and gives its answer as JSON.
        /// <paramref name="player"/> is the signed-in caller, or null for the server's service account.</summary>
        internal static string Call(string module, string function, string argsJson, string player)
        {
            if (module != Progress) throw new CloudCodeException(CloudCodeExceptionReason.NotFound, 404, "No module named " + module + " is deployed.");
            JsonElement args;
            try { args = JsonDocument.Parse(string.IsNullOrEmpty(argsJson) ? "{}" : argsJson).RootElement; }
            catch (JsonException error) { throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, "The arguments are not JSON.", error); }
            DateTime now = DateTime.UtcNow;
            // Every call, from any game process on this machine, waits here on one shared lock
            // file, so module calls run strictly one at a time; Unity's hosted Cloud Code has no
            // such machine-wide lock.
            using (LocalServices.Lock("cloudcode"))
            {
                object answer;
                switch (function)
                {
                    case "ReportMatch":
                        if (player != null) throw new CloudCodeException(CloudCodeExceptionReason.Unauthorized, 403, "ReportMatch is for the match server's service account.");
                        answer = ReportMatch(Argument<ServerMatch>(args, "report"), now);
                        break;
                    case "GetDailyPlaces":
                        answer = DailyPlaces(now);
                        break;
                    case "GetProgress":
                    case "SubmitMatch":
                    case "ImportCareer":
                    case "BuyCar":
                    case "BuyUpgrade":
                        if (player == null) throw new CloudCodeException(CloudCodeExceptionReason.Unauthorized, 401, function + " needs a signed-in player.");
                        var record = Load<ProgressRecord>(RecordPath(player)) ?? new ProgressRecord();
                        answer = ForPlayer(function, args, record, now);
                        Save(RecordPath(player), record);
                        break;
                    default:
                        throw new CloudCodeException(CloudCodeExceptionReason.NotFound, 404, "The module " + module + " has no function " + function + ".");
                }
                return JsonSerializer.Serialize(answer, answer.GetType(), LocalServices.Json);
            }
        }

        static MatchXp ForPlayer(string function, JsonElement args, ProgressRecord record, DateTime now)
        {
            switch (function)
            {
                case "SubmitMatch":
                    return Progression.Score(Argument<MatchFacts>(args, "facts"), record, now);
                case "ImportCareer":
                    return SeasonTrack.Stand(record, Progression.Import(Argument<int>(args, "points"), record), now);
                case "BuyCar":
                {
                    var shop = GarageShop.BuyCar(record, Argument<string>(args, "car"));
                    return Standing(record, now, shop);
                }
                case "BuyUpgrade":
                {
                    if (!Enum.TryParse<GarageShop.Part>(Argument<string>(args, "part"), out var part))
                        throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, "No such part: " + Argument<string>(args, "part"));
                    var shop = GarageShop.Upgrade(record, Argument<string>(args, "car"), part, Argument<int>(args, "level"));
                    return Standing(record, now, shop);
                }
                default:
                    return Standing(record, now, null);
            }
        }

        /// <summary>Where the player stands, with the season and the shop's verdict when there was one.</summary>
        static MatchXp Standing(ProgressRecord record, DateTime now, GarageShop.Answer? shop)
        {
            var result = Progression.Standing(record, SeasonTrack.Stand(record, new MatchXp(), now));
            result.Shop = shop?.ToString();
            return result;
        }

        /// <summary>Deals today's place, and tomorrow's from the announce hour, into the shared schedule.</summary>
        static DailyPlaceAnswer DailyPlaces(DateTime now)
        {
            string schedulePath = Path.Combine(Folder, "daily-schedule.json");
            var schedule = Load<DailySchedule>(schedulePath) ?? new DailySchedule();
            var votes = Load<PlaceVotes>(Path.Combine(Folder, "place-votes.json")) ?? new PlaceVotes();
            if (DailyPlace.Plan(schedule, votes, now)) Save(schedulePath, schedule);
            return DailyPlace.Answer(schedule, now);
        }

        /// <summary>Grades every signed-in person of a finished match, and rates them when the match was ranked.</summary>
        static ServerAnswer ReportMatch(ServerMatch report, DateTime now)
        {
            if (report == null) throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, "No report.");
            var players = new List<ReportedPlayer>();
            foreach (var seat in report.Seats ?? new List<ServerSeat>())
            {
                if (!seat.Person || string.IsNullOrEmpty(seat.PlayerId)) continue;
                var record = Load<ProgressRecord>(RecordPath(seat.PlayerId)) ?? new ProgressRecord();
                players.Add(new ReportedPlayer { PlayerId = seat.PlayerId, Xp = Progression.Score(report.Facts(seat), record, now) });
                Save(RecordPath(seat.PlayerId), record);
            }
            var ranked = report.RankedMatch();
            if (ranked != null)
            {
                var records = new Dictionary<string, RankedRecord>();
                foreach (var place in ranked.Places) records[place.PlayerId] = Load<RankedRecord>(RankedPath(place.PlayerId));
                List<RankedResult> results;
                try { results = Ranked.Apply(ranked, records, now); }
                catch (ArgumentException error) { throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, error.Message, error); }
                foreach (var pair in records) Save(RankedPath(pair.Key), pair.Value);
                foreach (var result in results)
                {
                    var player = players.FirstOrDefault(p => p.PlayerId == result.PlayerId);
                    if (player != null) player.Ranked = result;
                }
            }
            return new ServerAnswer { Players = players };
        }

        static string Folder => LocalServices.Folder("cloudcode");
        static string RecordPath(string player) => Path.Combine(LocalServices.Folder("cloudcode/players"), LocalServices.FileName(player) + ".json");
        static string RankedPath(string player) => Path.Combine(LocalServices.Folder("cloudcode/ranked"), LocalServices.FileName(player) + ".json");

        static T Load<T>(string path) where T : class => LocalServices.Read<T>(path);
        static void Save(string path, object value) { if (value != null) LocalServices.Write(path, value); }

        static T Argument<T>(JsonElement args, string name)
        {
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value))
                throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, "Missing argument: " + name);
            try { return value.Deserialize<T>(LocalServices.Json); }
            catch (JsonException error) { throw new CloudCodeException(CloudCodeExceptionReason.InvalidArgument, 400, "Argument " + name + " is not a " + typeof(T).Name, error); }
        }
    }
}
