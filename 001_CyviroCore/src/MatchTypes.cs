namespace Cyviro.Core;

/// <summary>Who is driving a car.</summary>
public enum ControllerType { LocalHuman, Bot, RemoteHuman }

/// <summary>The modes a match can be played in.</summary>
public enum GameMode
{
	/// <summary>
	/// The challenge families match on these names as text, so renaming a mode changes which
	/// challenges it counts toward.
	/// </summary>
	FreeForAll,
	Teams,
	Wreck,
	LastCarRunning,
	Sprint,
	Circuit,
	Drift,
	Drag,
	Zombies,
	Throwdown,
	ThrowdownCity,
	/// <summary>
	/// Hitball matches no family in FamilyOf, so it only advances challenges that have no family.
	/// </summary>
	Hitball,
}

/// <summary>Where the flag is in its life.</summary>
public enum FlagPhase { Unavailable, Available, Carried, Dropped, Captured }

/// <summary>What came of a car striking another over the flag.</summary>
public enum HitResult { Ignored, TooSoft, NoFlag, Immune, Blocked, Stolen, Reflected }

/// <summary>What happened in a match, for the record and the effects.</summary>
public enum MatchEventKind
{
	FlagSpawned,
	FlagAcquired,
	FlagStolen,
	FlagDropped,
	FlagCaptured,
	ParticipantLeft,
	MatchEnded,
	MatchStarted,
	PowerUpCollected,
	PowerUpActivated,
	StealBlocked,
	VehicleRammed,
	PowerUpHit,
	SuddenDeathStarted,
	PowerUpReflected,
	PowerUpAbsorbed,
	PowerUpDodged,
	/// <summary>
	/// Scored in a Hitball match.
	/// </summary>
	GoalScored,
}

/// <summary>The stage a match is in.</summary>
public enum MatchPhase { Countdown, Playing, CapturePause, MatchEnded, SuddenDeath }
