using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cyviro.Core
{
    /// <summary>
    /// Everything about earning in one place: XP and credits for a match, the level curve, and
    /// carrying an old career over.
    /// </summary>
    public static class Progression
    {
        /// <summary>XP for each minute of the match.</summary>
        public const int PerMinute = 12;
        /// <summary>Placing XP for first place, scaled down to nothing for last.</summary>
        public const int PlacingMost = 40;
        public const int ForWinning = 30;
        /// <summary>For finishing in the top half without winning.</summary>
        public const int ForTopHalf = 15;
        /// <summary>Once a day, not once a match.</summary>
        public const int FirstWinOfTheDay = 200;
        /// <summary>Shorter matches don't count.</summary>
        public const float ShortestSeconds = 120;
        /// <summary>Nor do longer ones.</summary>
        public const float LongestSeconds = 900;
        /// <summary>How many matches count in one hour.</summary>
        public const int MostAnHour = 14;
        /// <summary>How much of the match the player must have been active for: Present for the
        /// placing and winning XP, Away as the least for any XP at all.</summary>
        public const float Present = 0.6f;
        public const float Away = 0.3f;
        /// <summary>Matches with nobody else in the room pay a share: half for the first ones
        /// each day, then a tenth.</summary>
        public const int BotMatchesAtHalf = 10;
        public const float WithBotsAtFirst = 0.5f;
        public const float WithBotsAfter = 0.1f;

        // The level curve.
        public const int FirstStep = 200;
        public const int StepGrowth = 70;
        public const int LongestStep = 3500;

        /// <summary>The highest level an imported career carries over to.</summary>
        public const int ImportedLevelMost = 20;

        /// <summary>Credits paid for each XP a match earned.</summary>
        public const int CreditsPerXp = 5;

        /// <summary>How many counted match ids one player keeps, so the same match can't count twice.</summary>
        const int Remembered = 20;

        /// <summary>How much the next level costs, for the level it's at - growing by the same
        /// amount each level, up to a cap.</summary>
        public static int StepAfter(int level) => Math.Min(FirstStep + StepGrowth * (Math.Max(1, level) - 1), LongestStep);

        /// <summary>The total XP a level starts at.</summary>
        public static long XpFor(int level)
        {
            // Sum of the steps below the level. XpFor(1) is 0 and XpFor(3) is 200 + 270 = 470.
            long xp = 0;
            for (var step = 1; step < level; step++) xp += StepAfter(step);
            return xp;
        }
        /// <summary>The level a running total of XP is at, read from the same curve as
        /// <see cref="StepAfter"/>.</summary>
        public static int LevelFor(long xp)
        {
            // Inverse of XpFor: 470 XP gives level 3, and 469 gives level 2. Negative XP stays at
            // level 1.
            var level = 1;
            var step = StepAfter(level);
            while (xp >= step)
            {
                xp -= step;
                level++;
                step = StepAfter(level);
            }
            return level;
        }
        /// <summary>
        /// Grades one finished match for one player: updates the record and returns what was
        /// earned and where the player now stands.
        /// </summary>
        public static MatchXp Score(MatchFacts facts, ProgressRecord record, DateTime now)
        {
            // The season track's standing is filled in even when the match is then rejected.
            var earning = SeasonTrack.Stand(record, new MatchXp(), now);
            record.Recent ??= new List<string>();
            var levelBefore = LevelFor(record.Xp);
            if (facts == null || string.IsNullOrEmpty(facts.Id)) return Standing(record, earning, levelBefore, "no match");
            if (record.Recent.Contains(facts.Id)) return Standing(record, earning, levelBefore, "already counted");

            // Remembered before anything else, whatever the outcome - the same match must never
            // land twice.
            record.Recent.Add(facts.Id);
            // Only the last Remembered ids are kept, oldest dropped first, so a very old id could
            // be counted again.
            if (record.Recent.Count > Remembered) record.Recent.RemoveRange(0, record.Recent.Count - Remembered);
            // Negated comparisons also reject a NaN length, which is reported as "too long".
            if (!(facts.Seconds >= ShortestSeconds) || !(facts.Seconds <= LongestSeconds))
                return Standing(record, earning, levelBefore, facts.Seconds < ShortestSeconds ? "too short" : "too long");
            // Counted per clock hour.
            var hour = now.ToString("yyyy-MM-dd'T'HH", CultureInfo.InvariantCulture);
            if (record.Hour != hour) { record.Hour = hour; record.HourMatches = 0; }
            // The match is already in Recent, so a match over the hour's limit is never counted
            // later.
            if (record.HourMatches >= MostAnHour) return Standing(record, earning, levelBefore, "the hour's limit");
            record.HourMatches++;
            record.Matches++;
            if (facts.Won) record.Wins++;

            // Clamped to 0 through 1. A NaN result, from missing times, lets Min return NaN and
            // Max return 0, so it reads as away.
            var presence = Math.Max(0f, Math.Min(1f, facts.ActiveSeconds / facts.Seconds));
            if (presence < Away) return Standing(record, earning, levelBefore, "away");
            // 12 XP a minute, so a 5-minute match pays 60 before the factor.
            earning.Present = (int)Math.Round(PerMinute * facts.Seconds / 60f);
            if (presence >= Present)
            {
                var cars = Math.Max(1, Math.Min(8, facts.Cars));
                var place = Math.Max(1, Math.Min(cars, facts.Place));
                // First of 8 gets 40, 4th gets round(40 * 4 / 7) = 23, and last gets 0. The car
                // count is clamped to 1 through 8.
                earning.Placing = cars > 1 ? (int)Math.Round(PlacingMost * (cars - place) / (cars - 1f)) : 0;
                // Top half means place * 2 <= cars: with 8 cars, places 2 to 4 get ForTopHalf.
                earning.Winning = facts.Won ? ForWinning : place * 2 <= cars ? ForTopHalf : 0;
                var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (facts.Won && record.FirstWinDay != day)
                {
                    earning.FirstWin = FirstWinOfTheDay;
                    record.FirstWinDay = day;
                }
            }

            earning.Factor = 1;
            if (facts.People < 2)
            {
                var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The bot-match count resets each day, so the first 10 bot matches pay half and
                // later ones a tenth.
                if (record.BotDay != day) { record.BotDay = day; record.BotMatches = 0; }
                earning.Factor = record.BotMatches < BotMatchesAtHalf ? WithBotsAtFirst : WithBotsAfter;
                record.BotMatches++;
            }
            earning.Earned = (int)Math.Round((earning.Present + earning.Placing + earning.Winning +
                earning.FirstWin) * earning.Factor);
            // Example: 60 + 40 + 30 + 200 = 330 at factor 0.5 gives 165 XP and 825 credits.
            record.Xp += earning.Earned;
            // Credits follow the XP the match itself earned.
            earning.Credits = earning.Earned * CreditsPerXp;
            record.Credits += earning.Credits;
            // The week's challenges are counted from what the match did, and add their own XP.
            earning.ChallengesDone = new List<string>();
            // Challenge XP isn't scaled by Factor and pays no credits.
            earning.ChallengeXp = WeeklyChallenges.Count(record, facts, now, earning.ChallengesDone);
            record.Xp += earning.ChallengeXp;
            // The season track gets the match's XP and the challenges' together.
            SeasonTrack.Add(record, earning, earning.Earned + earning.ChallengeXp, facts.People, now);
            return Standing(record, earning, levelBefore, presence < Present ? "partly away" : null);
        }

        /// <summary>
        /// Folds what the player brought from the old system in, once. Keeps the higher of the
        /// two levels if they'd already been earning before this existed.
        /// </summary>
        public static MatchXp Import(int careerPoints, ProgressRecord record)
        {
            var result = new MatchXp();
            var levelBefore = LevelFor(record.Xp);
            // Runs only once per record. The flag is set before the amount is known.
            if (record.Imported) return Standing(record, result, levelBefore, "already carried over");
            record.Imported = true;
            var points = Math.Max(0, careerPoints);
            // Capped, so a long old career carries over to a limited level.
            var carried = XpFor(Math.Min(Career.LevelFor(points), ImportedLevelMost));
            // Only raises XP. A player already above the carried level keeps their XP and Earned
            // stays 0.
            if (carried > record.Xp) { result.Earned = (int)(carried - record.Xp); record.Xp = carried; }
            return Standing(record, result, levelBefore, "career carried over");
        }

        /// <summary>Fills in where the player stands, for anything drawn with nothing to grade,
        /// so the progress bar reads the same two numbers everywhere.</summary>
        public static MatchXp Standing(ProgressRecord record, MatchXp result = null, int levelBefore = 0, string note = null)
        {
            result ??= new MatchXp();
            var level = LevelFor(record.Xp);
            var floor = XpFor(level);
            var step = StepAfter(level);
            result.Xp = record.Xp;
            result.Level = level;
            // Share of the current step done, from 0 up to but not including 1.
            result.Progress = (float)(record.Xp - floor) / step;
            result.ToNext = floor + step - record.Xp;
            result.LevelUp = levelBefore > 0 && level > levelBefore;
            result.Matches = record.Matches;
            result.Wins = record.Wins;
            result.Balance = record.Credits;
            // Never null, even for a record where nothing filled these in.
            result.Cars = record.Cars ?? new List<string>();
            result.Levels = record.Levels ?? new Dictionary<string, string>();
            result.Note = note;
            return result;
        }
    }

    /// <summary>
    /// What one finished match did for one player - the grader's input, kept apart so scoring
    /// stays testable without racing state.
    /// </summary>
    public sealed class MatchFacts
    {
        /// <summary>Which match, so the same one is never counted twice.</summary>
        public string Id { get; set; }
        public string Mode { get; set; }
        public int Place { get; set; }
        public int Cars { get; set; }
        public int People { get; set; }
        public float Seconds { get; set; }
        /// <summary>How much of the match the player was actually there for.</summary>
        public float ActiveSeconds { get; set; }
        public bool Won { get; set; }
        public int Deliveries { get; set; }
        public int Steals { get; set; }
        public int Knockouts { get; set; }
    }

    /// <summary>What <see cref="Progression"/> remembers between launches, per player.</summary>
    public sealed class ProgressRecord
    {
        public long Xp { get; set; }
        public long Credits { get; set; }
        public int Matches { get; set; }
        public int Wins { get; set; }
        /// <summary>How many counted matches started in the current hour.</summary>
        public int HourMatches { get; set; }
        /// <summary>How many matches today had nobody else in the room, so later ones pay less.</summary>
        public int BotMatches { get; set; }
        public string FirstWinDay { get; set; }
        public string BotDay { get; set; }

        /// <summary>The hour <see cref="HourMatches"/> counts within.</summary>
        public string Hour { get; set; }

        /// <summary>The last few ids counted, in order - a finished match lands once.</summary>
        public List<string> Recent { get; set; }
        public bool Imported { get; set; }

        public List<string> Rated { get; set; }

        public int Season { get; set; }
        public long SeasonXp { get; set; }
        public List<string> Unlocked { get; set; }

        /// <summary>This week's challenge ids to a running count toward each one's target.</summary>
        public Dictionary<string, int> Challenges { get; set; }

        public List<string> Cars { get; set; }
        public Dictionary<string, string> Levels { get; set; }
    }

    /// <summary>
    /// A match's result for one player: what it paid and where the player now stands.
    /// </summary>
    public sealed class MatchXp
    {
        /// <summary>What the match paid: its parts added up, times <see cref="Factor"/>.</summary>
        public int Earned { get; set; }
        public int Present { get; set; }
        public int Placing { get; set; }
        public int Winning { get; set; }
        public int FirstWin { get; set; }
        public float Factor { get; set; }
        public int Credits { get; set; }
        /// <summary>The balance after this match.</summary>
        public long Balance { get; set; }

        public long Xp { get; set; }
        public long ToNext { get; set; }
        public int Level { get; set; }
        public int Matches { get; set; }
        public int Wins { get; set; }
        public float Progress { get; set; }
        public bool LevelUp { get; set; }
        public string Note { get; set; }

        /// <summary>The season track's standing, beside the level.</summary>
        public int Season { get; set; }
        public long SeasonXp { get; set; }
        public int SeasonLevel { get; set; }
        public float SeasonProgress { get; set; }
        public int SeasonDaysLeft { get; set; }
        public int SeasonCredits { get; set; }
        public List<string> SeasonRewards { get; set; }
        public List<string> Unlocked { get; set; }
        /// <summary>This week's challenges and how far each has come.</summary>
        public List<ChallengeStanding> Challenges { get; set; }

        /// <summary>The week's challenges this match finished - the per-match answer behind
        /// <see cref="Challenges"/>, which is the week's running total.</summary>
        public List<string> ChallengesDone { get; set; }
        /// <summary>What they added.</summary>
        public int ChallengeXp { get; set; }

        public List<string> Cars { get; set; }
        public Dictionary<string, string> Levels { get; set; }
        public string Shop { get; set; }
    }

    /// <summary>A rule that picks a quick play room, kept apart from the room search's transport because the
    /// choosing is the part that must come out the same on two devices asking the same question.</summary>
    public static class QuickRooms
    {
        /// <summary>
        /// A listed room as quick play sees it.
        /// </summary>
        public readonly struct Room
        {
            public readonly string Id;
            public readonly int People, Seats;
            public readonly bool Locked;
            public Room(string id, int people, int seats, bool locked = false)
            {
                Id = id; People = people; Seats = seats; Locked = locked;
            }
        }

        /// <summary>The index of the room quick play should take, or -1 to open one: the fullest open
        /// room that isn't the player's own, ties broken by the lower id so every device picks the same.
        /// A room with one person in it is only taken if its id isn't above the player's own, so two
        /// lone players don't each go to the other's room.</summary>
        public static int Better(string ownId, IReadOnlyList<Room> rooms)
        {
            // Without the player's own room id there's nothing to compare lone rooms against, so a
            // room is opened instead.
            if (string.IsNullOrEmpty(ownId) || rooms == null) return -1;
            var best = -1;
            for (var index = 0; index < rooms.Count; index++)
            {
                var room = rooms[index];
                if (string.IsNullOrEmpty(room.Id) || room.Id == ownId) continue;
                if (room.Locked || room.People >= room.Seats) continue;
                // Of two lone players, only the one whose room id is higher joins the other, since
                // a lone room with a higher id than your own is skipped.
                if (room.People <= 1 && string.CompareOrdinal(room.Id, ownId) > 0) continue;
                // Among the rest: most people wins, then the ordinally lowest id. Duplicate ids
                // keep the first listed.
                if (best < 0 || room.People > rooms[best].People
                    || (room.People == rooms[best].People
                        && string.CompareOrdinal(room.Id, rooms[best].Id) < 0)) best = index;
            }
            return best;
        }
    }
}
