using Cyviro.Core;
using Steamworks;
using UnityEngine;

namespace Cyviro.Net
{
    /// <summary>
    /// What a match done and a number reached mean to Steam: stats and achievements, counted
    /// the same way as the game's own.
    /// </summary>
    public static class SteamAchievements
    {
        /// <summary>
        /// Set once for the whole run, so only the first unknown name is ever logged.
        /// </summary>
        static bool warned;

        /// <summary>
        /// A finished match: the stats it adds, the achievements it earns and the progress it shows.
        /// </summary>
        public static void Finished(MatchFacts match, MatchFeats feats)
        {
            if (!SteamAccount.Ready)
                return;

            foreach ((string stat, int gained) in Achievements.Counts(match, feats))
                if (SteamUserStats.GetStat(stat, out int now))
                    Set(stat, now + gained);

            // Kept as the highest value reached.
            if (SteamUserStats.GetStat("places", out int places) && feats.Places > places)
                Set("places", feats.Places);

            foreach (string id in Achievements.Earned(match, feats))
                Set(id);

            // A badge counted by a numeric stat, checked from the stat's value after the add.
            foreach ((string id, string stat, int target) in Achievements.Counted)
                if (SteamUserStats.GetStat(stat, out int now))
                {
                    // Stats set above are read back before StoreStats, so now already includes
                    // this match.
                    if (now >= target)
                        Set(id);
                    else if (Achievements.Milestone(now - Added(match, feats, stat), now, target))
                        Shown(id, now, target);
                }

            // Stats and achievements are stored in one call, after all the changes.
            SteamUserStats.StoreStats();
        }

        /// <summary>An achievement earned outside a match.</summary>
        public static void Unlock(string id)
        {
            if (!SteamAccount.Ready)
                return;

            Set(id);
            SteamUserStats.StoreStats();
        }

        /// <summary>What this match added to a stat, by the stat's name.</summary>
        static int Added(MatchFacts match, MatchFeats feats, string stat)
        {
            foreach ((string name, int count) in Achievements.Counts(match, feats))
                if (name == stat)
                    return count;

            return 0;
        }

        static void Set(string stat, int value)
        {
            if (!SteamUserStats.SetStat(stat, value))
                Refused(stat);
        }

        /// <summary>How far a badge not yet unlocked has got, where Steam draws its own bar.</summary>
        static void Shown(string id, int now, int target)
        {
            if (SteamUserStats.GetAchievement(id, out bool done) && !done)
                SteamUserStats.IndicateAchievementProgress(id, (uint)now, (uint)target);
        }

        static void Set(string id)
        {
            if (!SteamUserStats.SetAchievement(id))
                Refused(id);
        }

        /// <summary>
        /// Warns once that Steam does not know a stat or an achievement.
        /// </summary>
        static void Refused(string name)
        {
            if (warned)
                return;

            warned = true;
            Debug.LogWarning("[Cyviro] Steam does not know " + name + ": are the achievements published on Steamworks?");
        }
    }
}
