/*
 * Checks the career and support code through static helpers and small classes, with one fixed UTC
 * instant serving as the current time wherever a date matters. Most tests build a fresh
 * ProgressRecord, feed it MatchFacts from one helper, then compare counters on the record or on
 * the returned result. The localisation test changes Loc's static language state and restores
 * English in a finally block, so later tests read English. The remaining tests drive small
 * calculators (standings, frame governor, tyre curve, siren duty) with inputs chosen at their
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Core;
using Xunit;

namespace Cyviro.Tests;

/// <summary>What a match leaves behind (analytics, standings, XP, season, challenges, ranked,
/// queues, shop, achievements, the place of the day) and the small helpers the game runs on
/// (localisation, frame governor, tyre, siren).</summary>
public class CoreCareerTests
{
    static readonly DateTime Spring = new(2027, 4, 7, 15, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The defaults describe a won free-for-all of 300 s, with four cars, four people and three
    /// deliveries. A loss is placed third.
    /// </summary>
    static MatchFacts Facts(string id, bool won = true, int people = 4, float seconds = 300, string mode = "FreeForAll") =>
        new() { Id = id, Mode = mode, Place = won ? 1 : 3, Cars = 4, People = people, Seconds = seconds, ActiveSeconds = seconds, Won = won, Deliveries = 3 };

    [Fact]
    public void ChaseTallyAndStandings_ReadTheMatchHistory()
    {
        var s = new MatchSession(new MatchRules(scoreLimit: 2, stealImmunity: 0.5),
            new[] { new Participant(0, 0, ControllerType.Bot), new Participant(1, 1, ControllerType.Bot) });
        // Car 0 acquires after one tick of 1, car 1 takes it by a hit one tick later, then
        // captures after one more. The history should therefore hold one round, one steal and one
        // capture by car 1, with one-second pickup and possession spans.
        s.BeginRound(); s.Tick(1); s.TryAcquire(0); s.Tick(1);
        s.ReportHit(new VehicleCollisionData(1, 0, 20)); s.Tick(1); s.TryCapture(1);
        var chase = new ChaseTally(2);
        chase.Read(s.History);
        Assert.Equal((1, 1, 1, 1), (chase.Rounds, chase.Steals, chase.Captures, chase.CapturesBy[1]));
        Assert.Equal(new[] { 1.0 }, chase.Pickups);
        Assert.Equal(new[] { 1.0, 1.0 }, chase.Possessions);
        // Car 1 scored through its capture, so it is expected first with true, and car 0 second.
        var places = Standings.Places(new[]
        {
            new Standings.Car { Id = 0, Team = 0, Score = s.ScoreFor(0) },
            new Standings.Car { Id = 1, Team = 1, Score = s.ScoreFor(1) },
        }, teams: false);
        Assert.Equal((1, true), places[1]);
        Assert.Equal((2, false), places[0]);
        // With level scores, TieBreak puts car 0 first, but the flag that the outright winner got
        // above stays false.
        var level = Standings.Places(new[] { new Standings.Car { Id = 0, Score = 1, TieBreak = 2 }, new Standings.Car { Id = 1, Score = 1 } }, false);
        Assert.Equal((1, false), level[0]);
    }

    [Fact]
    public void Progression_ScoresAMatchOnce_AndCarriesAnOldCareer()
    {
        var record = new ProgressRecord();
        // The first counted win earns 60 for taking part, 40 for placing, 30 for winning and a 200
        // first-win bonus, 330 in all. Credits follow at CreditsPerXp each, and the record's Xp
        // also takes any challenge XP.
        var xp = Progression.Score(Facts("m1"), record, Spring);
        Assert.Equal((60, 40, 30, 200, 330), (xp.Present, xp.Placing, xp.Winning, xp.FirstWin, xp.Earned));
        Assert.Equal(330 * Progression.CreditsPerXp, record.Credits);
        Assert.Equal(330 + xp.ChallengeXp, record.Xp);
        // A match id already scored, or a 60 s match, returns only a note. A match with one person
        // still scores, at factor 0.5 and with no first-win bonus.
        Assert.Equal("already counted", Progression.Score(Facts("m1"), record, Spring).Note);
        Assert.Equal("too short", Progression.Score(Facts("m2", seconds: 60), record, Spring).Note);
        var bots = Progression.Score(Facts("m3", people: 1), record, Spring);
        Assert.Equal((0, 0.5f), (bots.FirstWin, bots.Factor));
        // XpFor gives the total needed to reach a level: 470 reaches level 3, and one less stays
        // at level 2.
        Assert.Equal((470L, 3, 2), (Progression.XpFor(3), Progression.LevelFor(470), Progression.LevelFor(469)));

        Assert.Equal(440, Career.Earned(2, 1, true));
        Assert.Equal(5, Career.LevelFor(Career.PointsFor(5)));
        var old = new ProgressRecord();
        // Importing an old career's points grants the XP at the start of the level they reached. A
        // huge value stops at ImportedLevelMost, and a record that has already imported refuses a
        // second import.
        Assert.Equal(Progression.XpFor(Career.LevelFor(4000)), Progression.Import(4000, old).Earned);
        Assert.Equal(Progression.XpFor(Progression.ImportedLevelMost), Progression.Import(int.MaxValue, new ProgressRecord()).Xp);
        Assert.Equal("already carried over", Progression.Import(100000, old).Note);
    }

    [Fact]
    public void SeasonTrack_GrantsTheLevelsCrossed()
    {
        // A record from an earlier season with leftover XP is reset to season 0 before the 2500 is
        // added. That is expected to reach season level 2, with one decal, 2000 credits and 55
        // days left.
        var record = new ProgressRecord { Season = -1, SeasonXp = 99999 };
        var result = new MatchXp();
        SeasonTrack.Add(record, result, 2500, people: 2, Spring);
        Assert.Equal((0, 2500L, 2), (record.Season, record.SeasonXp, result.SeasonLevel));
        Assert.Equal(new[] { "decal:Star" }, result.SeasonRewards);
        Assert.Equal(2000, result.SeasonCredits);
        Assert.Equal(55, result.SeasonDaysLeft);
        // A one-person match adds no season XP, leaving 2500; and the track tops out at level 25
        // however much XP is held.
        SeasonTrack.Add(record, result = new MatchXp(), 2500, people: 1, Spring);
        Assert.Equal(2500L, record.SeasonXp);
        Assert.Equal(((int, int)?)(1, 25), SeasonTrack.SourceOf("finish:Hive", 1));
        Assert.Null(SeasonTrack.SourceOf("finish:Hive", 0));
        Assert.Equal(25, SeasonTrack.LevelFor(long.MaxValue));
    }

    [Fact]
    public void WeeklyChallenges_CountOpenWeeksOnce()
    {
        // WeekOf and WeekStart invert each other: the instant lies inside its week, week 0 begins
        // at WeekZero and one second earlier is week -1.
        int week = WeeklyChallenges.WeekOf(Spring);
        Assert.InRange(Spring, WeeklyChallenges.WeekStart(week), WeeklyChallenges.WeekStart(week + 1).AddTicks(-1));
        Assert.Equal(WeeklyChallenges.WeekZero, WeeklyChallenges.WeekStart(0));
        Assert.Equal(-1, WeeklyChallenges.WeekOf(WeeklyChallenges.WeekZero.AddSeconds(-1)));
        var record = new ProgressRecord();
        var done = new List<string>();
        int xp = 0;
        // Five won matches are counted in turn. done collects each challenge they complete, and xp
        // sums what they pay, Xp apiece.
        for (int i = 0; i < 5; i++) xp += WeeklyChallenges.Count(record, Facts("x" + i), Spring, done);
        // Every week of the season so far is open: all three of each are met by five won flag matches.
        var (first, last) = WeeklyChallenges.Open(Spring);
        int open = (last - first + 1) * WeeklyChallenges.PerWeek;
        Assert.Equal(done.Count * WeeklyChallenges.Xp, xp);
        // The completed count must lie between one and every challenge of the open weeks, PerWeek
        // for each week from first to last. A one-person match then completes nothing.
        Assert.InRange(done.Count, 1, open);
        Assert.Equal(0, WeeklyChallenges.Count(record, Facts("y", people: 1), Spring, done));
        var board = WeeklyChallenges.Stand(record, Spring);
        Assert.Equal(WeeklyChallenges.PerWeek, board.Count(c => c.ThisWeek));
    }

    [Fact]
    public void Ranked_RatesPlacesSeasonsAndTiers()
    {
        var records = new Dictionary<string, RankedRecord>();
        RankedReport Report(string id) => new()
        {
            MatchId = id, Queue = "flag",
            Places = new List<RankedPlace> { new() { PlayerId = "a", Team = 0, Place = 1 }, new() { PlayerId = "b", Team = 1, Place = 2 } },
        };
        // Player a places above b, so a's rating mean rises above the starting Mu, b's falls, and
        // one placement match is used up. Reapplying the same id is reported as not counted.
        var first = Ranked.Apply(Report("r1"), records, Spring);
        Assert.True(records["a"].Queues["flag"].Mu > Ranked.Mu);
        Assert.True(records["b"].Queues["flag"].Mu < Ranked.Mu);
        Assert.Equal(Ranked.PlacementMatches - 1, first[0].Placing);
        Assert.False(Ranked.Apply(Report("r1"), records, Spring)[0].Counted);
        // After six matches the placement count is 0, and the tier shown is the one TierFor gives
        // for a's LP.
        for (int i = 2; i <= 6; i++) Ranked.Apply(Report("r" + i), records, Spring);
        var a = Ranked.Standing(records["a"], "flag", Spring);
        Assert.Equal(0, a.Placing);
        Assert.Equal(Ranked.Tiers[Ranked.TierFor(a.Lp)], a.Tier);
        // From the end of season 0 on, the same record is back to a full set of placement matches.
        // An unknown queue name throws.
        Assert.Equal(Ranked.PlacementMatches, Ranked.Standing(records["a"], "flag", Ranked.SeasonEnd(0)).Placing);
        Assert.Throws<ArgumentException>(() => Ranked.Apply(new RankedReport { MatchId = "q", Queue = "Bad Queue" }, records, Spring));
        // The pull toward what the rating is worth is capped, so a win still gains and a last place loses.
        Assert.Equal((25 - Ranked.Pull, -25 + Ranked.Pull), (Ranked.LpChange(1, 4, 1000, 0), Ranked.LpChange(4, 4, 0, 2000)));
        Assert.Equal((2, 3), (Ranked.TierFor(899), Ranked.TierFor(900)));
        // Seasons are calendar quarters from FirstSeason.
        Assert.Equal(0, Ranked.SeasonFor(new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc)));
        Assert.Equal(0, Ranked.SeasonFor(new DateTime(2027, 5, 31, 0, 0, 0, DateTimeKind.Utc)));
        // SeasonEnd(0) already falls in season 1, so a season's end instant belongs to the next
        // season.
        Assert.Equal(1, Ranked.SeasonFor(Ranked.SeasonEnd(0)));
        Assert.Equal(new DateTime(2027, 9, 1, 0, 0, 0, DateTimeKind.Utc), Ranked.SeasonEnd(1));
    }

    [Fact]
    public void QueuesAndQuickRooms()
    {
        // League names a league only for the ranked queue. JoinPlayers drops the repeated id, the
        // one with a space and the empty one; SplitPlayers trims around commas and drops blanks
        // and repeats.
        Assert.Equal("flag", MatchQueues.League(MatchQueues.RankedQueue, "flag"));
        Assert.Null(MatchQueues.League(MatchQueues.Quick, "flag"));
        Assert.Equal("a,b-1", MatchQueues.JoinPlayers(new[] { "a", "b-1", "a", "no way", "" }));
        Assert.Equal(new[] { "a", "b" }, MatchQueues.SplitPlayers(" a , b,,a"));
        var rooms = new[]
        {
            new QuickRooms.Room("m", 3, 8), new QuickRooms.Room("k", 3, 8), new QuickRooms.Room("full", 8, 8),
            new QuickRooms.Room("lock", 5, 8, locked: true), new QuickRooms.Room("own", 6, 8),
        };
        // For "own", the expected pick is index 1, a room with 3 of 8 places, not the full or
        // locked rooms. With one room the answer depends on the player id: -1 for "b", 0 for "d".
        Assert.Equal(1, QuickRooms.Better("own", rooms));
        Assert.Equal(-1, QuickRooms.Better("b", new[] { new QuickRooms.Room("c", 1, 8) }));
        Assert.Equal(0, QuickRooms.Better("d", new[] { new QuickRooms.Room("c", 1, 8) }));
    }

    [Fact]
    public void GarageShop_BuysAndUpgradesOneBandAtATime()
    {
        // Halley takes 20000 of the 21000 credits, and the engine's second level then costs 600.
        // Jumping straight to level 3 is refused, and with 400 left the third level is too dear.
        var record = new ProgressRecord { Credits = 21000 };
        Assert.Equal(GarageShop.Answer.Bought, GarageShop.BuyCar(record, "Halley"));
        Assert.Equal((1000L, true), (record.Credits, GarageShop.Owns(record, "Halley")));
        Assert.Equal(GarageShop.Answer.AlreadyOwned, GarageShop.CanBuyCar(record, "Halley"));
        Assert.Equal(GarageShop.Answer.UnknownCar, GarageShop.CanBuyCar(record, "Halley2"));
        Assert.Equal(GarageShop.Answer.NotNextLevel, GarageShop.Upgrade(record, "Halley", GarageShop.Part.Engine, 3));
        Assert.Equal(GarageShop.Answer.Bought, GarageShop.Upgrade(record, "Halley", GarageShop.Part.Engine, 2));
        Assert.Equal((400L, 2, 1), (record.Credits, GarageShop.LevelOf(record, "Halley", GarageShop.Part.Engine),
            GarageShop.LevelOf(record, "Halley", GarageShop.Part.Brakes)));
        Assert.Equal(GarageShop.Answer.NotEnoughCredits, GarageShop.Upgrade(record, "Halley", GarageShop.Part.Engine, 3));
        // A record that doesn't own Halley can't upgrade it, while a null record counts as owning
        // Luna.
        Assert.Equal(GarageShop.Answer.NotOwned, GarageShop.CanUpgrade(new ProgressRecord(), "Halley", GarageShop.Part.Brakes, 2));
        Assert.True(GarageShop.Owns(null, "Luna"));
    }

    [Fact]
    public void Achievements_FollowTheMatch()
    {
        var flag = Facts("a");
        // Default feats on a won match with three deliveries are expected to earn UNTOUCHABLE and
        // HAT_TRICK. Setting Robbed drops UNTOUCHABLE.
        var earned = Achievements.Earned(flag, new MatchFeats()).ToList();
        Assert.Contains("UNTOUCHABLE", earned);
        Assert.Contains("HAT_TRICK", earned);
        Assert.DoesNotContain("UNTOUCHABLE", Achievements.Earned(flag, new MatchFeats { Robbed = true }));
        Assert.Contains("DRAG_WIN", Achievements.Earned(Facts("d", mode: "Drag"), new MatchFeats()));
        Assert.Contains("HITZOM_DONE", Achievements.Earned(Facts("z", won: false, mode: "Zombies"), new MatchFeats()));
        // Counts are expected to take three flags from the deliveries, 2 km from 1500 metres, the
        // seven walkers and one online match.
        var counts = Achievements.Counts(flag, new MatchFeats { Metres = 1500, Walkers = 7 }).ToDictionary(c => c.Stat, c => c.By);
        Assert.Equal((3, 2, 7, 1), (counts[Achievements.FlagsStat], counts[Achievements.KmStat], counts[Achievements.WalkersStat], counts[Achievements.OnlineStat]));
        // Going from 24 to 25 of 100 is a milestone; reaching 100 of 100 is not.
        Assert.True(Achievements.Milestone(24, 25, 100));
        Assert.False(Achievements.Milestone(99, 100, 100));
    }

    [Fact]
    public void DailyPlace_PlansCoolsDownAndRatesOncePerDay()
    {
        var schedule = new DailySchedule();
        // A day is planned only once, so planning it again returns false. The answer names a
        // different place for the next day.
        Assert.True(DailyPlace.Plan(schedule, new PlaceVotes(), Spring));
        var answer = DailyPlace.Answer(schedule, Spring);
        Assert.Equal("2027-04-07", answer.Day);
        Assert.NotNull(answer.Tomorrow);
        Assert.NotEqual(answer.Today, answer.Tomorrow);
        Assert.False(DailyPlace.Plan(schedule, new PlaceVotes(), Spring));
        var pool = new[]
        {
            new PlaceStanding { Id = "a", City = "X", Up = 90, Down = 10 },
            new PlaceStanding { Id = "b", City = "X", Up = 50, Down = 50 },
            new PlaceStanding { Id = "c", City = "Y", Up = 10, Down = 90 },
        };
        // The best-rated place, "a", is picked. With "a" excluded, "c" is expected rather than
        // "b", which shares a's city.
        Assert.Equal("a", DailyPlace.Pick(Spring.AddDays(1), pool, Array.Empty<string>()));
        Assert.Equal("c", DailyPlace.Pick(Spring.AddDays(1), pool, new[] { "a" }));
        Assert.True(DailyPlace.Score(90, 10) > DailyPlace.Score(9, 1));
        var record = new ProgressRecord();
        // A known place may be rated once a day, so two hours later it is refused. An unknown
        // place is refused.
        Assert.True(DailyPlace.MayRate(record, "TimesSquare", Spring));
        Assert.False(DailyPlace.MayRate(record, "TimesSquare", Spring.AddHours(2)));
        Assert.False(DailyPlace.MayRate(record, "Nowhere", Spring));
    }

    [Fact]
    public void Loc_TranslatesFormatsPluralsAndUppercases()
    {
        try
        {
            // With Turkish active, a missing key comes back untranslated and is recorded in
            // Missing, and Upper maps i to the dotted capital.
            Loc.Use("tr", new Dictionary<string, string> { ["Win"] = "Kazan", ["{0} cars"] = "{0, plural, one {# araba} other {# araba}}" });
            Assert.Equal("Kazan", Loc.T("Win"));
            Assert.Equal("Lose", Loc.T("Lose"));
            Assert.Contains("Lose", Loc.Missing);
            Assert.Equal("İKİ", Loc.Upper("iki"));
            Assert.Equal("3 araba", Loc.F("{0} cars", 3));
            // Russian gives one for 21, few for 22 and many for 11; French treats 0 as one.
            Assert.Equal(("one", "few", "many", "one"), (Loc.PluralOf("ru", 21), Loc.PluralOf("ru", 22), Loc.PluralOf("ru", 11), Loc.PluralOf("fr", 0)));
            Loc.Use(Loc.English);
            Assert.Equal("IKI", Loc.Upper("iki"));
            Assert.Equal("2 DAYS", Loc.F("{0, plural, one {# DAY} other {# DAYS}}", 2));
        }
        finally { Loc.Use(Loc.English); }
    }

    [Fact]
    public void FrameGovernor_StepsDownOnLateFrames_AndHoldsOnCollapse()
    {
        var governor = new FrameGovernor(scaling: true, canHold: false);
        double now = 0, target = 1 / 60.0;
        bool changed = false;
        // Frames of 1/30 s against a 1/60 target are expected to lower the level to 2 within 40
        // frames.
        for (int i = 0; i < 40 && !changed; i++) changed = governor.Frame(now += 1 / 30.0, 1 / 30.0, target);
        Assert.True(changed);
        Assert.Equal(2, governor.Level);
        Assert.False(governor.Frame(now += 0.5, 0.5, target));
        Assert.True(governor.Resting(now + 1));

        // With canHold and settled at 3, four frames of 0.1 s are expected to hold the governor at
        // level 3, after which CanHold reads false.
        var held = new FrameGovernor(scaling: true, canHold: true, settled: 3);
        for (int i = 0; i < 4; i++) changed = held.Frame(now += 0.1, 0.1, target);
        Assert.True(changed && held.Held);
        Assert.Equal((3, false), (held.Level, held.CanHold));
    }

    [Fact]
    public void Tyre_PeaksAtItsSlipAndSlidesToItsGrip()
    {
        // Pull reaches 1 at the 8-degree peak slip and is lower on either side. It settles at the
        // 0.7 grip when sliding at 90 degrees, and it is 0 with no slip.
        var tyre = new Tyre(8, 0.7);
        double peak = 8 * Math.PI / 180;
        Assert.Equal(1.0, tyre.Pull(peak), 6);
        Assert.True(tyre.Pull(peak / 2) < 1 && tyre.Pull(peak * 2) < 1);
        Assert.Equal(0.7, tyre.Pull(Math.PI / 2), 3);
        Assert.Equal(0.0, tyre.Pull(0));
        Assert.Equal(Math.PI / 4, Tyre.SlipAngle(0.5, 0.1), 6);
        Assert.Equal(0.3, Tyre.Sideways(1, 1, 0.3), 6);
    }

    [Fact]
    public void Siren_SoundsATurnThenRests()
    {
        // The siren gives full gain at 0, half by 9.6 and silence from 10 until 30, when the next
        // turn starts. It gives 0 whenever the flag is false.
        var siren = new SirenDuty();
        Assert.Equal(1f, siren.Gain(0f, true));
        Assert.Equal(0.5f, siren.Gain(9.6f, true), 3);
        Assert.Equal(0f, siren.Gain(10f, true));
        Assert.Equal(0f, siren.Gain(29f, true));
        Assert.Equal(1f, siren.Gain(30f, true));
        Assert.Equal(0f, siren.Gain(31f, false));
    }
}
