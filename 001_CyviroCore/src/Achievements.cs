using System;
using System.Collections.Generic;

namespace Cyviro.Core;

/// <summary>What one match did for the player's own life.</summary>
public sealed class MatchFeats
{
	public int   Walkers;       // people flattened, in all their forms
	public int   BestChain;     // longest streak of steals in a row
	public int   Reflected;     // shots flung back the way they came
	public int   Dodged;        // shots sidestepped on purpose
	public bool  Robbed;        // the flag got away at least once
	public float Metres;        // how far you drove
	public float LongestAir;    // most seconds in the air at one time
	public bool  PickedPlace;   // one off your own scale
	public bool  OwnRoute;      // a route of your own ran start to finish
	public float Rain, Mist;    // seconds of each, for the weathers worth having
	public int   Places;        // places driven before
}

/// <summary>
/// The list handed out for what a match asked of you — steps towards being good at the thing.
/// </summary>
public static class Achievements
{
	public const string MatchesStat = "matches", WinsStat = "wins", FlagsStat = "flags", StealsStat = "steals",
		WrecksStat = "wrecks", WalkersStat = "walkers", KmStat = "km", PlacesStat = "places", OnlineStat = "online";

	public const string Behemoth = "BEHEMOTH", FirstUpgrade = "FIRST_UPGRADE", NewCar = "NEW_CAR";

	// One match, one time.
	static readonly string[] OneMatch =
	{
		"FIRST_MATCH", "FIRST_WIN", "FIRST_FLAG", "HAT_TRICK", "FIRST_STEAL", "STEALS_5", "UNTOUCHABLE",
		"FIRST_WRECK", "WRECKS_5", "LAST_CAR", "RACE_WIN", "DRIFT_WIN", "DRAG_WIN", "OWN_ROUTE", "HITZOM_DONE",
		"CHAIN_25", "OWN_PLACE", "ONLINE_WIN", "REFLECT", "DODGE", "HANG_TIME", "DOWNPOUR", "MIST",
	};

	// One count, rolling on. (id, stat, target)
	public static readonly (string Id, string Stat, int Target)[] Counted =
	{
		("WINS_25", WinsStat, 25), ("WINS_100", WinsStat, 100),
		("MATCHES_100", MatchesStat, 100),
		("FLAGS_100", FlagsStat, 100),
		("STEALS_100", StealsStat, 100),
		("WRECKS_250", WrecksStat, 250),
		("WALKERS_1000", WalkersStat, 1000),
		("PLACES_5", PlacesStat, 5), ("PLACES_20", PlacesStat, 20),
		("KM_100", KmStat, 100), ("KM_1000", KmStat, 1000),
		("ONLINE_25", OnlineStat, 25),
	};

	/// <summary>
	/// Every id there is: the one-match names, the counted ones, then the three given out
	/// elsewhere. A new id added to only one list leaves All short.
	/// </summary>
	public static IEnumerable<string> All()
	{
		foreach (string id in OneMatch) yield return id;
		foreach (var c in Counted)      yield return c.Id;
		yield return Behemoth; yield return FirstUpgrade; yield return NewCar;
	}

	/// <summary>The stats a match adds — name and amount. Pure: nothing is stored yet.</summary>
	public static IEnumerable<(string Stat, int By)> Counts(MatchFacts match, MatchFeats feats)
	{
		yield return (MatchesStat, 1);
		if (match.Won)             yield return (WinsStat, 1);
		if (match.Deliveries > 0)  yield return (FlagsStat, match.Deliveries);
		if (match.Steals > 0)      yield return (StealsStat, match.Steals);
		if (match.Knockouts > 0)   yield return (WrecksStat, match.Knockouts);
		if (feats.Walkers > 0)     yield return (WalkersStat, feats.Walkers);
		// Rounded to whole kilometres per match, so 499 m adds nothing and 1500 m adds 2
		// (Math.Round sends halves to even). Short drives never add up across matches.
		int km = (int)Math.Round(feats.Metres / 1000);
		if (km > 0)                yield return (KmStat, km);
		if (match.People >= 2)     yield return (OnlineStat, 1);
	}

	// What is worth earning on a match of this shape.
	public const int   HatTrickFlags = 3, ManySteals = 5, ManyWrecks = 5, LongChain = 25;
	public const float HangSeconds = 3f, Downpour = 0.5f, ThickMist = 0.5f;

	/// <summary>The names a match earns, before what's already been had is thrown away.</summary>
	public static IEnumerable<string> Earned(MatchFacts match, MatchFeats feats)
	{
		// Every match earns this one; throwing away what has already been had is left to the
		// caller.
		yield return "FIRST_MATCH";

		// An unknown or misspelt mode string leaves mode null, so no mode-bound name below is
		// earned and nothing throws.
		GameMode? mode = Enum.TryParse(match.Mode, out GameMode m) ? m : (GameMode?)null;
		if (match.Won)             yield return "FIRST_WIN";
		if (match.Deliveries > 0)  yield return "FIRST_FLAG";
		if (match.Deliveries >= HatTrickFlags) yield return "HAT_TRICK";
		if (match.Steals > 0)      yield return "FIRST_STEAL";
		if (match.Steals >= ManySteals) yield return "STEALS_5";
		// Needs at least one delivery, so a win with no flags taken is never untouchable.
		if (match.Won && match.Deliveries > 0 && !feats.Robbed) yield return "UNTOUCHABLE";
		if (match.Knockouts > 0)   yield return "FIRST_WRECK";
		if (match.Knockouts >= ManyWrecks) yield return "WRECKS_5";
		if (match.Won && mode == GameMode.LastCarRunning) yield return "LAST_CAR";
		if (match.Won && (mode == GameMode.Sprint || mode == GameMode.Circuit)) yield return "RACE_WIN";
		if (match.Won && mode == GameMode.Drift) yield return "DRIFT_WIN";
		if (match.Won && mode == GameMode.Drag)  yield return "DRAG_WIN";
		if (feats.OwnRoute)        yield return "OWN_ROUTE";
		// Finishing a zombies match is enough; unlike the other mode names it does not need a win.
		if (mode == GameMode.Zombies) yield return "HITZOM_DONE";
		if (feats.BestChain >= LongChain) yield return "CHAIN_25";
		if (feats.PickedPlace)     yield return "OWN_PLACE";
		if (match.Won && match.People >= 2) yield return "ONLINE_WIN";
		if (feats.Reflected > 0)   yield return "REFLECT";
		if (feats.Dodged > 0)      yield return "DODGE";
		if (feats.LongestAir >= HangSeconds) yield return "HANG_TIME";
		if (feats.Rain >= Downpour) yield return "DOWNPOUR";
		if (feats.Mist >= ThickMist) yield return "MIST";
	}

	/// <summary>True when a quarter of this count has just been reached, short of the target itself.</summary>
	public static bool Milestone(int before, int now, int target)
	{
		// Reaching or passing the target itself is never a milestone here; the achievement for it
		// is left to whoever checks Counted.
		if (now >= target) return false;
		// Integer division counts the quarters passed: with target 100, before 24 and now 25 gives
		// 0 then 1, so true. The 4L widening keeps now * 4 from overflowing near int.MaxValue. A
		// target of zero or less would divide by zero once now is below it.
		return now * 4L / target > before * 4L / target;
	}
}
