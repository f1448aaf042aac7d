using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core {
    /// <summary>The wire words for the two ways a match comes to be and what
    /// kind of people it is for - one place, so the client, the server and
    /// the coordinator cannot disagree about which word goes in which
    /// attribute.</summary>
    public static class MatchQueues {
        public const string Quick = "quick";
        /// <summary>The queue ranked matches are made in.</summary>
        public const string RankedQueue = "ranked";
        public const string ModeAttribute = "mode";
        public const string BuildData = "build";

        /// <summary>The environment variables a coordinated server reads at
        /// boot.</summary>
        public const string IdVariable = "CYVIRO_MATCH_ID";
        public const string QueueVariable = "CYVIRO_MATCH_QUEUE";
        public const string PoolVariable = "CYVIRO_MATCH_POOL";
        public const string PlayersVariable = "CYVIRO_MATCH_PLAYERS";
        public const string PlaceVariable = "CYVIRO_MATCH_PLACE";

        /// <summary>The pools that have a league.</summary>
        public static readonly string[] RankedPools = { "flag", "flag-teams", "demolition" };

        /// <summary>The league a match of this queue and pool counts toward,
        /// or null.</summary>
        public static string League(string queue, string pool) =>
            queue == RankedQueue && RankedPools.Contains(pool) ? pool : null;

        /// <summary>What the game writes into <see cref="PlayersVariable"/>
        /// and what the results callback reads back: player ids separated by
        /// commas, invalid ids and repeats dropped.</summary>
        public static string JoinPlayers(IEnumerable<string> ids) =>
            string.Join(",", (ids ?? Enumerable.Empty<string>()).Where(IsPlayerId).Distinct());

        public static List<string> SplitPlayers(string text) =>
            (text ?? "").Split(',').Select(id => id.Trim()).Where(IsPlayerId).Distinct().ToList();

        /// <summary>A player id as far as this side is concerned: short, and
        /// only letters, digits, '-' and '_'.</summary>
        public static bool IsPlayerId(string id) =>
            !string.IsNullOrEmpty(id) && id.Length <= 64
            && id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }
}
