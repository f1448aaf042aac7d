using System;
using System.Collections.Generic;

namespace Cyviro.Core;

// <summary>Three weekly challenges, the same for every player, chosen by the week number rather than stored.</summary>
public static class WeeklyChallenges
{
	/// <summary>
	/// Each week's portfolio takes one challenge from each of the three bands below, so this
	/// matches the length of the array Of returns.
	/// </summary>
	public const int PerWeek = 3;

	/// <summary>Experience per challenge done, earned the moment it is done so playing through a week pays even without reaching every goal.</summary>
	public const int Xp = 300;

	/// <summary>
	/// Caps on what a single match can add to a count challenge, so one long match cannot fill a
	/// goal by itself.
	/// </summary>
	public const int MostDeliveries = 10;
	public const int MostSteals = 15;
	public const int MostKnockouts = 10;

	/// <summary>What a challenge counts, reading the tallies the result screen already logs.</summary>
	public enum Counts { Matches, Wins, TopHalf, Deliveries, Steals, Knockouts }

	/// <summary>Which family a count can lead: <c>flag</c>, <c>race</c>, <c>demolition</c> or <c>zombies</c>; null for any.</summary>
	public readonly struct Challenge(Counts what, string family, int goal, string text)
	{
		public readonly Counts What = what;
		public readonly string Family = family;
		public readonly int Goal = goal;
		public readonly string Text = text;
	}

	/// <summary>The Monday midnight, in UTC, from which weeks are counted.</summary>
	public static readonly DateTime WeekZero = new(2026, 11, 30, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// Floored rather than truncated, so a moment before WeekZero falls in week -1 and not week 0.
	/// </summary>
	public static int WeekOf(DateTime now) => (int)Math.Floor((now - WeekZero).TotalDays / 7);

	/// <summary>The Monday midnight, in UTC, on which the given week begins; the inverse of WeekOf.</summary>
	public static DateTime WeekStart(int week) => WeekZero.AddDays(7.0 * week);

	private static readonly Challenge[] Easy =
	[
		new(Counts.Matches, null, 5, Loc.N("Play 5 online matches")),
		new(Counts.Matches, "flag", 3, Loc.N("Play 3 Flag Capture matches")),
		new(Counts.Matches, "race", 3, Loc.N("Play 3 races")),
		new(Counts.Matches, "demolition", 3, Loc.N("Play 3 Demolition matches")),
	];

	private static readonly Challenge[] ForAMode =
	[
		new(Counts.Deliveries, "flag", 6, Loc.N("Deliver 6 flags")),
		new(Counts.Steals, "flag", 5, Loc.N("Steal the flag 5 times")),
		new(Counts.Knockouts, "demolition", 4, Loc.N("Wreck 4 cars in Demolition")),
	];

	private static readonly Challenge[] OfSkill =
	[
		new(Counts.Wins, null, 2, Loc.N("Win 2 matches")),
		new(Counts.TopHalf, null, 5, Loc.N("Finish in the top half 5 times")),
		new(Counts.Wins, "race", 1, Loc.N("Win a race")),
	];

	/// <summary>One challenge from each band, each band rotated differently by the week, so the three ask three things.</summary>
	public static Challenge[] Of(int week)
	{
		// A negative week is treated as week 0, so the modulo indices below never go negative.
		var a = Math.Max(0, week);
		// Example: week 1 picks Easy[1], ForAMode[8 % 3 = 2] and OfSkill[7 % 3 = 1]. The different
		// multipliers and offsets keep the bands from moving in step.
		return [Easy[a % Easy.Length], ForAMode[(a * 7 + 1) % ForAMode.Length], OfSkill[(a * 5 + 2) % OfSkill.Length]];
	}

	/// <summary>The first and last week to show: the current season's opening through this week.</summary>
	public static (int First, int Last) Open(DateTime now)
	{
		var season = Ranked.SeasonFor(now);
		// Weeks open from the week in which the previous season ended. The first season opens from
		// week 0.
		var from = season == 0 ? 0 : WeekOf(Ranked.SeasonEnd(season - 1));
		return (Math.Max(0, from), WeekOf(now));
	}

	// <summary>Which family a mode belongs to, so a race never counts toward a demolition challenge.</summary>
	private static string FamilyOf(string mode) => mode switch
	{
		"FreeForAll" or "Teams" => "flag",
		"Drift" or "Sprint" or "Circuit" or "Drag" => "race",
		"Wreck" or "LastCarRunning" or "Throwdown" or "ThrowdownCity" => "demolition",
		"Zombies" => "zombies",
		_ => "",
	};

	/// <summary>Logs one match against the open weeks and returns the experience earned, each challenge once.</summary>
	public static int Count(ProgressRecord record, MatchFacts facts, DateTime now, List<string> finished)
	{
		// A record loaded without a dictionary gets an empty one here, so the pruning below and
		// the writes further down need no null checks.
		record.Challenges ??= [];
		var (first, last) = Open(now);

		// Drop entries from before the open weeks so the record does not grow without limit.
		var stale = new List<string>();
		// Removal happens after the loop because a dictionary cannot be changed while it is being
		// enumerated.
		foreach (var key in record.Challenges.Keys)
			if (WeekIn(key) < first) stale.Add(key);
		foreach (var key in stale) record.Challenges.Remove(key);

		// The stale entries are pruned even when nothing is counted. A missing result or a match
		// with fewer than two people earns nothing.
		if (facts == null || facts.People < 2) return 0;
		var family = FamilyOf(facts.Mode);
		// Kept at least 1, so a missing car count still lets first place count as top half.
		var cars = Math.Max(1, facts.Cars);
		var earned = 0;

		for (var week = first; week <= last; week++)
		{
			var portfolio = Of(week);
			for (var index = 0; index < portfolio.Length; index++)
			{
				var challenge = portfolio[index];
				// A mode outside the known families maps to an empty string, so it can only match
				// challenges whose family is null.
				if (challenge.Family != null && challenge.Family != family) continue;
				var add = challenge.What switch
				{
					Counts.Matches => 1,
					Counts.Wins => facts.Won ? 1 : 0,
					Counts.TopHalf => facts.Place * 2 <= cars ? 1 : 0,
					Counts.Deliveries => Math.Max(0, Math.Min(MostDeliveries, facts.Deliveries)),
					Counts.Steals => Math.Max(0, Math.Min(MostSteals, facts.Steals)),
					Counts.Knockouts => Math.Max(0, Math.Min(MostKnockouts, facts.Knockouts)),
					_ => 0,
				};
				if (add == 0) continue;
				var key = Key(week, index);
				var had = record.Challenges.TryGetValue(key, out var existing) ? existing : 0;
				// A challenge that is already complete is skipped, so its experience is awarded
				// only once.
				if (had >= challenge.Goal) continue;
				// Progress is clamped to the goal, so a stored value never exceeds it.
				var now_ = Math.Min(challenge.Goal, had + add);
				record.Challenges[key] = now_;
				if (now_ >= challenge.Goal) { earned += Xp; finished?.Add(challenge.Text); }
			}
		}
		return earned;
	}

	/// <summary>The progress line for every challenge of this week and every earlier one still short of its goal, grouped by week from the newest.</summary>
	public static List<ChallengeStanding> Stand(ProgressRecord record, DateTime now)
	{
		var (first, last) = Open(now);
		var list = new List<ChallengeStanding>();
		for (var week = last; week >= first; week--)
		{
			var portfolio = Of(week);
			for (var index = 0; index < portfolio.Length; index++)
			{
				var progress = record.Challenges != null && record.Challenges.TryGetValue(Key(week, index), out var value) ? value : 0;
				// Earlier weeks show only unfinished challenges. This week shows all of them,
				// finished ones included.
				if (week < last && progress >= portfolio[index].Goal) continue;
				list.Add(new ChallengeStanding { Week = week, Text = portfolio[index].Text, Progress = progress, Goal = portfolio[index].Goal, Xp = Xp, ThisWeek = week == last });
			}
		}
		return list;
	}

	/// <summary>
	/// The format is "week:index", and WeekIn parses the week back out of the part before the
	/// colon.
	/// </summary>
	private static string Key(int week, int index) => week + ":" + index;

	private static int WeekIn(string key)
	{
		// A key that fails to parse returns -1, which is below every open week, so the pruning
		// drops it.
		return int.TryParse(key.Split(':')[0], out var week) ? week : -1;
	}
}

/// <summary>One challenge left on the board, with how far it has got.</summary>
public sealed class ChallengeStanding
{
	public int Week { get; set; }
	public string Text { get; set; }
	public int Progress { get; set; }
	public int Goal { get; set; }
	public int Xp { get; set; }
	public bool ThisWeek { get; set; }
}
