using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core
{
    public readonly struct SeasonReward
    {
        public readonly int Credits;
        public readonly string[] Items;

        public SeasonReward(int credits, params string[] items)
        {
            Credits = credits;
            Items = items;
        }
    }

    /// <summary>
    /// The season track in numbers: which item each of the 25 levels hands out, and how much
    /// XP it takes to cross a level. An entry of two strings grants two things.
    /// </summary>
    public static class SeasonTrack
    {
        public const int Levels = 25;
        public const int XpPerLevel = 1200;
        public const int LastDrawn = 1;

        /// <summary>Season 0's track.</summary>
        public static readonly SeasonReward[] FirstBang = {
            new SeasonReward(0, "decal:Star"), new SeasonReward(2000), new SeasonReward(0, "pattern:Checker"),
            new SeasonReward(0, "underglow:Ultraviolet"), new SeasonReward(0, "drop:NeonShockwave", "title:FIRST BANG ROOKIE"),
            new SeasonReward(0, "decal:Bolt"), new SeasonReward(3000, "finish:Candy"), new SeasonReward(0, "pattern:Hex"),
            new SeasonReward(0, "finish:Brushed"), new SeasonReward(5000, "finish:Pulse"),
            new SeasonReward(0, "underglow:Ice"), new SeasonReward(0, "decal:Target"), new SeasonReward(4000, "finish:Chrome"),
            new SeasonReward(0, "pattern:Camo"), new SeasonReward(0, "finale:CheckeredBurst", "title:MIDTOWN REGULAR"),
            new SeasonReward(0, "finish:Pearl"), new SeasonReward(5000, "pattern:Flames"), new SeasonReward(0, "pattern:Tiger"),
            new SeasonReward(0, "underglow:Sunset"), new SeasonReward(8000, "finish:Aurora"),
            new SeasonReward(0, "finish:Carbon"), new SeasonReward(6000, "finish:Chameleon"), new SeasonReward(6000, "decal:FirstBang"),
            new SeasonReward(0, "finish:Neon"), new SeasonReward(10000, "drop:FirstBang", "title:FIRST BANG LEGEND")
        };

        /// <summary>
        /// Season 1: three finishes, at levels 5, 15 and 25.
        /// </summary>
        public static readonly SeasonReward[] Season1 = {
            new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0),
            new SeasonReward(0, "finish:Circuit"),
            new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0),
            new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0),
            new SeasonReward(0, "finish:Stream"),
            new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0),
            new SeasonReward(0), new SeasonReward(0), new SeasonReward(0), new SeasonReward(0),
            new SeasonReward(0, "finish:Hive")
        };

        /// <summary>
        /// Season 0 has its own track; every other season number, including any past 1, gets
        /// Season1's.
        /// </summary>
        public static SeasonReward[] RewardsOf(int season) =>
            season == 0 ? FirstBang : Season1;

        /// <summary>Which season's track hands out <paramref name="item"/>, and its level on it —
        /// null when no track up to <paramref name="season"/> does.</summary>
        public static (int Season, int Level)? SourceOf(string item, int season)
        {
            // Seasons are searched from 0 upward, so an item on more than one track reports its
            // earliest source.
            for (int s = 0; s <= season; s++)
            {
                var track = RewardsOf(s);
                for (int l = 0; l < track.Length; l++)
                    if (Array.IndexOf(track[l].Items, item) >= 0)
                        return (s, l + 1);
            }

            return null;
        }

        /// <summary>
        /// Negative XP counts as 0 and the level never passes 25: 3600 XP is level 3, and 30000 or
        /// more is level 25.
        /// </summary>
        public static int LevelFor(long xp) =>
            (int)Math.Min(Levels, Math.Max(0L, xp) / XpPerLevel);

        // ---- the server's half: advance, grant, and the snapshot the match reply carries ------

        /// <summary>
        /// Folds one match into the current season's record (resetting first when the season
        /// just rolled over), grants everything newly crossed — the credits into both the
        /// record and the match's own result — and writes the standing into
        /// <paramref name="result"/>. Two people or more only.
        /// </summary>
        public static void Add(ProgressRecord record, MatchXp result, int earned, int people, DateTime now)
        {
            int season = Ranked.SeasonFor(now);
            // A record from an older season restarts at 0 XP before this match counts, so old XP
            // never grants new-season levels.
            if (record.Season != season)
            {
                record.Season = season;
                record.SeasonXp = 0;
            }

            // Taken before the XP is added, so the loop below grants only the levels this match
            // crossed; a match crossing none grants nothing.
            int before = LevelFor(record.SeasonXp);
            // Solo matches and non-positive gains leave XP unchanged but still refresh the
            // standing.
            if (people >= 2 && earned > 0)
                record.SeasonXp += earned;

            var rewards = RewardsOf(season);
            record.Unlocked ??= new List<string>();
            result.SeasonRewards ??= new List<string>();
            for (int level = before + 1; level <= LevelFor(record.SeasonXp); level++)
            {
                // Levels are 1-based, the array 0-based; LevelFor caps at 25, so the index stays
                // within the 25 entries.
                var reward = rewards[level - 1];
                record.Credits += reward.Credits;
                result.SeasonCredits += reward.Credits;
                foreach (var item in reward.Items)
                    if (!record.Unlocked.Contains(item))
                        record.Unlocked.Add(item);
                result.SeasonRewards.AddRange(reward.Items);
            }

            Stand(record, result, now);
        }

        /// <summary>
        /// The current standing for any snapshot, with the owner's unlocks and weekly challenges.
        /// </summary>
        public static MatchXp Stand(ProgressRecord record, MatchXp result, DateTime now)
        {
            int season = Ranked.SeasonFor(now);
            // A record still stamped with an older season reads as 0 XP rather than carrying stale
            // progress.
            long xp = record.Season == season ? record.SeasonXp : 0L;
            int level = LevelFor(xp);
            result.Season = season;
            result.SeasonLevel = level;
            result.SeasonXp = xp;
            // Fraction of the current level: 3000 XP is level 2 and (3000 - 2400) / 1200 = 0.5. At
            // the top level the bar shows full.
            result.SeasonProgress = level >= Levels ? 1f : (xp - level * XpPerLevel) / (float)XpPerLevel;
            // Rounded up, so any part of a day left counts as a whole day.
            result.SeasonDaysLeft = (int)Math.Ceiling((Ranked.SeasonEnd(season) - now).TotalDays);
            result.Unlocked = record.Unlocked ?? new List<string>();
            result.Challenges = WeeklyChallenges.Stand(record, now);
            return result;
        }
    }
}
