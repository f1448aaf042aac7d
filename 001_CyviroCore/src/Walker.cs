namespace Cyviro.Core;

/// <summary>What happened between the horde and the cars.</summary>
public enum HordeEventKind
{
	Hit,
	Latched,
	ThrownOff,
	Bumped,
	Wounded,
	Lit,
	Blasted,
	/// <summary>
	/// Set to 8 explicitly, which leaves 7 unused. Emerged follows as 9.
	/// </summary>
	Stomped = 8,
	Emerged,
}

/// <summary>One zombie on the map.</summary>
public struct Walker
{
	public bool Alive;
	public WalkerKind Kind;
	public WalkerState State;
	public float X;
	public float Z;
	public float Height;
	public float Heading;
	public float Speed;
	public float Gait;
	public int From;
	public int To;
	public float Along;
	public float Side;
	public float AimSide;
	public float Pace;
	public float Since;
	public float Ready;
	/// <summary>
	/// Integer hit points.
	/// </summary>
	public int Health;
	/// <summary>
	/// Read together with Slot to know which car and position this walker is attached to.
	/// </summary>
	public int Car;
	public int Slot;
	public float Grip;
}

/// <summary>The sorts of zombie.</summary>
public enum WalkerKind { Shambler, Runner, Grabber, Brute, Bomber, Behemoth }

/// <summary>What a zombie is doing.</summary>
public enum WalkerState { Walking, Fleeing, Rushing, Latched }
