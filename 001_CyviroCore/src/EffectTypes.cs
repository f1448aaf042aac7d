namespace Cyviro.Core;

/// <summary>Where an effect on a car came from.</summary>
public enum EffectSource : byte { Carrier, Own, Reach, Rule }

/// <summary>One effect running on a car.</summary>
public struct EffectState
{
	public string PowerUp;
	public EffectSource Source;
	/// <summary>
	/// Read together with Source to identify the origin of the effect.
	/// </summary>
	public int Index;
	/// <summary>
	/// The time at which the effect expires.
	/// </summary>
	public double ExpiresAt;
	/// <summary>
	/// Uses left before the effect is spent.
	/// </summary>
	public int ChargesLeft;
}

/// <summary>What an effect does to the rules around the car it is on.</summary>
[System.Flags]
public enum EffectTags
{
	/// <summary>
	/// These are bit flags, so one effect can carry several tags at once.
	/// </summary>
	None = 0,
	BlocksSteal = 1 << 0,
	SpentOnHit = 1 << 1,
	PoweredDown = 1 << 2,
	Spinning = 1 << 3,
	Sledgehammer = 1 << 4,
	EndlessBoost = 1 << 5,
	Reflects = 1 << 6,
	Ghost = 1 << 7,
	Anchored = 1 << 8,
	Absorbs = 1 << 9,
}

/// <summary>How a power-up leaves the car that uses it.</summary>
public enum PowerUpThrow { None, Seeker, Trap }

/// <summary>The situations a power-up is worth using in.</summary>
[System.Flags]
public enum PowerUpUse
{
	/// <summary>
	/// These are bit flags, so one use can cover several situations at once.
	/// </summary>
	None = 0,
	Racing = 1 << 0,
	Chasing = 1 << 1,
	Ramming = 1 << 2,
	Escaping = 1 << 3,
	Threatened = 1 << 4,
	LowBoost = 1 << 5,
	CarrierInReach = 1 << 6,
	ChasersInReach = 1 << 7,
	CarrierAhead = 1 << 8,
	ChaserBehind = 1 << 9,
	Damaged = 1 << 10,
	Targeted = 1 << 11,
}

/// <summary>What came of an effect reaching for another car.</summary>
public enum ReachResult { Missed, Hit, Reflected, Absorbed }

/// <summary>How a new effect combines with one of the same kind already running.</summary>
public enum StackMode { Replace, Refresh, Add, Multiply, Maximum, Ignore }

/// <summary>A car figure an effect can change.</summary>
public enum Stat { TopSpeed, Acceleration, BoostRecharge, StealThreshold, Impact }
