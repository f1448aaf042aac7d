using System.Numerics;

namespace Cyviro.Core;

/// <summary>
/// The role the bot is playing in the ball game.
/// </summary>
public enum BallRole { Attack, Support, Keep }

/// <summary>A computer player in a Hitball: where it wants to be and how hard, chosen fresh by the host every half second.</summary>
public struct BallAim
{
	/// <summary>
	/// The bot drives toward this point at the given speed.
	/// </summary>
	public Vector3 Target;
	public float Speed;
	public bool Boost;
	public bool Jump;
	public bool Dodge;
	public BallRole Role;
}

/// <summary>What one car is, reduced to what deciding needs, so the brain has nothing to do with the world it is driving in.</summary>
public struct BallBotView
{
	/// <summary>
	/// Cars are grouped by team.
	/// </summary>
	public int Id;
	public int Team;
	public Vector3 Position, Forward, Velocity;
	public bool Grounded;
}
