using System.Numerics;

namespace Cyviro.Core;

/// <summary>What a car struck, enough to give the ball the same shove whoever is simulating.</summary>
public struct BallContact
{
	/// <summary>
	/// When this is false, the impulse and point carry no contact.
	/// </summary>
	public bool Touched;
	public Vector3 Impulse;
	public Vector3 Point;
}

/// <summary>A car, as the simulation sees it: where it is, how big its box is, and how much it weighs.</summary>
public struct BallCar
{
	public int Id, Team;
	public Vector3 Position;
	public Quaternion Rotation;
	/// <summary>
	/// Half the extents of the car's box.
	/// </summary>
	public Vector3 HalfSize;
	public Vector3 Velocity, Spin;
	/// <summary>
	/// Used to weigh the shove between the car and the ball.
	/// </summary>
	public float Mass;
}
