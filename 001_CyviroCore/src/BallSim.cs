using System;
using System.Collections.Generic;
using System.Numerics;

namespace Cyviro.Core;

/// <summary>
/// The ball a match is played with, and nothing that knows about a flag or a goal being judged.
/// Logic only — it keeps no time of its own, and the same cars always meet it the same way.
/// </summary>
public sealed class BallSim
{
	public const float
		Radius           = 2.1f,
		Mass             = 260f,
		Gravity          = 14.7f,
		Drag             = 0.0306f, // 1/s, so it loses about 3% a second
		MaxSpeed         = 100f, MaxSpin = 6f,
		Restitution      = 0.6f,
		Friction         = 0.35f,   // of the normal speed, a bounce
		RestBelow        = 1.5f,    // a bounce slower than this dies instead, or the ball would jitter forever
		CarFriction      = 2f,      // what a car's corner wants to carry over, before what's in the touch
		// Where the push on a fresh touch puts it.
		PushUpScale      = 0.35f,   // how much of the push comes off the ball's own height
		PushForwardKeep  = 0.65f,   // the share of the push a low, slow meeting gets
		PushMostSpeed    = 104f;    // what a touch can add all told — a little over the ball's own cap

	public const int Substeps = 4;

	/// <summary>Where it is now.</summary>
	public Vector3 Position { get; private set; }
	public Vector3 Velocity { get; private set; }
	public Vector3 Spin    { get; private set; }

	/// <summary>How many times it has been put back on the spot because it ended up someplace there is no pitch.</summary>
	public int Rescues { get; private set; }

	/// <summary>Who hit it last, and for whom: -1 before the first touch.</summary>
	public int LastTouch { get; private set; } = -1;
	public int LastTeam { get; private set; } = -1;

	/// <summary>Which goal the ball crossed this tick, else -1.</summary>
	public int Scored { get; private set; } = -1;

	public StreetPitch Pitch { get; }
	readonly HashSet<int> touching = new();        // who touched it LAST tick — resting on one isn't another push
	readonly HashSet<int> touchingNow = new();
	BallSim ghost;

	public BallSim(StreetPitch pitch) { Pitch = pitch ?? throw new ArgumentNullException(nameof(pitch)); Spot(); }

	/// <summary>
	/// Back to the middle of its own spot, nothing on it.
	/// </summary>
	public void Spot()
	{
		Position = new Vector3(0f, Radius, 0f);
		Velocity = Spin = Vector3.Zero;
		LastTouch = LastTeam = -1;
		touching.Clear();
	}

	/// <summary>Put it somewhere — a test, or a score reset. Not a touch.</summary>
	public void Set(Vector3 position, Vector3 velocity, Vector3 spin = default)
	{ Position = position; Velocity = velocity; Spin = spin; }

	/// <param name="contacts">Optional, parallel to cars: what each one's meeting with the ball was,
	///   zeroed at the start of the tick. Logic ignores it completely.</param>
	public void Step(float dt, IReadOnlyList<BallCar> cars, BallContact[] contacts = null)
	{
		if (!(dt > 0f)) return;
		if (contacts != null) Array.Clear(contacts, 0, contacts.Length);
		touchingNow.Clear();
		Scored = -1;
		// Four substeps per tick so a fast ball can't pass through a car or a wall in one step;
		// 100 units/s over a 1/60 s tick moves about 0.42 per substep, well under the 2.1 radius.
		float h = dt / Substeps;
		for (int i = 0; i < Substeps; i++)
		{
			var was = Position;
			Fly(h);
			if (cars != null)
				for (int c = 0; c < cars.Count; c++)
					Meet(cars[c], h * (i + 0.5f), contacts != null && c < contacts.Length ? contacts : null, c);
			Bounce();
			// The first goal crossed in the tick is kept; later substeps can't overwrite it.
			if (Scored < 0) Scored = Pitch.GoalCrossed(was, Position);
		}
		touching.Clear();
		// The touches of this tick become last tick's, for the fresh-push check in Meet.
		touching.UnionWith(touchingNow);

		// Anything not finite, or below the pitch by more than a ball's own depth, goes back on the spot.
		if (!Finite(Position) || !Finite(Velocity) || !Finite(Spin) || Pitch.Clearance(Position) < -Radius)
		{ Rescues++; Spot(); }
	}

	/// <summary>
	/// Where it goes over the next bit, assuming no one touches it.
	/// A copy of the rules, not of the object: the real ball keeps having touches as it goes along.
	/// </summary>
	public void Predict(float dt, int steps, List<Vector3> path)
	{
		path.Clear();
		// One ghost is kept and reused, so predicting doesn't allocate a ball every frame. Its
		// Rescues and touches are its own.
		ghost ??= new BallSim(Pitch);
		ghost.Set(Position, Velocity, Spin);
		for (int i = 0; i < steps; i++) { ghost.Step(dt, null); path.Add(ghost.Position); }
	}

	void Fly(float h)
	{
		var v = Velocity + new Vector3(0f, -Gravity * h, 0f);
		v *= 1f - Drag * h;
		if (v.LengthSquared() > MaxSpeed * MaxSpeed) v = Vector3.Normalize(v) * MaxSpeed;
		Velocity = v;
		if (Spin.LengthSquared() > MaxSpin * MaxSpin) Spin = Vector3.Normalize(Spin) * MaxSpin;
		Position += Velocity * h;
	}

	// Anything in it is pushed out the way it came — the floor, a wall's plane, the underside of the
	// barrier — and the surface's grip is where the spin comes from.
	void Bounce()
	{
		float gap = Pitch.Clearance(Position, out var n);
		if (gap >= Radius) return;
		Position += n * (Radius - gap);
		float into = Vector3.Dot(Velocity, n);
		if (into >= 0f) return;                       // it was on its way out anyway
		// Below RestBelow the bounce has no rebound: it only stops going in, so a resting ball
		// settles.
		float rebound = -into < RestBelow ? 0f : Restitution;
		float hit = -(1f + rebound) * into;
		Velocity += n * hit;
		Grip(n, Vector3.Zero, Friction * hit);
	}

	/// <summary>
	/// What the surface gripping the ball does to it, this pass — the sliding turns into spin, up to a cap.
	/// </summary>
	void Grip(Vector3 n, Vector3 surface, float most)
	{
		var moving = Velocity + Vector3.Cross(Spin, -n * Radius) - surface;
		var across = moving - n * Vector3.Dot(moving, n);
		float slide = across.Length();
		if (slide < 1e-4f) return;
		var with = across / slide;
		// 2/7 of the slip is what it takes to roll without sliding on a solid ball, capped by the
		// friction that was given.
		float take = MathF.Min(slide * 2f / 7f, most);
		Velocity -= with * take;
		Spin     += Vector3.Cross(n, with) * (5f * take / (2f * Radius));
	}

	// The car in its place `ahead` seconds from now, turned on by its own spin, pushes the ball out of
	// it the short way and takes away the speed the ball had into it, shared by the two masses.
	void Meet(BallCar car, float ahead, BallContact[] contacts, int index)
	{
		var centre = car.Position + car.Velocity * ahead;
		// How far round the car has swung at that time.
		var turned = car.Spin.LengthSquared() > 1e-8f
			? Quaternion.Normalize(Quaternion.CreateFromAxisAngle(Vector3.Normalize(car.Spin), car.Spin.Length() * ahead) * car.Rotation)
			: car.Rotation;
		var inv = Quaternion.Conjugate(turned);
		var local = Vector3.Transform(Position - centre, inv);
		var near = Vector3.Clamp(local, -car.HalfSize, car.HalfSize);
		var gap = local - near;
		float along = gap.Length();
		Vector3 n; float pushed;
		if (along > 1e-4f)
		{
			if (along >= Radius) return;             // outside it's nothing at all
			n = gap / along;                         // the corner or edge the ball's kissing, from the car towards the ball
			pushed = Radius - along;
		}
		else
		{
			// It's inside the box — push it out the short way, the wall it's nearest to.
			var into = car.HalfSize - Vector3.Abs(local);
			n = into.X < into.Y && into.X < into.Z ? new Vector3(MathF.Sign(local.X), 0, 0)
			  : into.Y < into.Z ? new Vector3(0, MathF.Sign(local.Y), 0)
			  : new Vector3(0, 0, MathF.Sign(local.Z));
			// A ball centred exactly on the car's middle has no sign to go by, so it goes out
			// upwards.
			if (n == Vector3.Zero) n = Vector3.UnitY;
			pushed = Radius + MathF.Min(into.X, MathF.Min(into.Y, into.Z));
		}
		Vector3 outside = Vector3.Transform(n, turned);
		Vector3 contact = centre + Vector3.Transform(near, turned);
		Position += outside * pushed;
		bool fresh = touchingNow.Add(car.Id) && !touching.Contains(car.Id);
		LastTouch = car.Id;
		LastTeam  = car.Team;

		var carries = car.Velocity + Vector3.Cross(car.Spin, contact - centre);
		var meeting = Velocity - carries;
		float speed = Vector3.Dot(meeting, outside);     // how fast it's coming at the car, outside
		var put = Vector3.Zero;
		if (speed < 0f)
		{
			// The share of the closing speed the ball loses rises with the car's mass. A car of
			// 1000 against the 260 ball takes away about 79%; a massless car takes all of it.
			float share = car.Mass > 0f ? car.Mass / (car.Mass + Mass) : 1f;
			float lose = -speed * share;
			Velocity += outside * lose;
			put -= outside * lose * Mass;
			Grip(outside, carries, CarFriction * lose);
			// The extra push is only for a car that wasn't touching last tick or earlier this tick,
			// so one resting on the ball doesn't keep launching it.
			if (fresh) Velocity += Push(car, centre, turned, meeting.Length());
		}
		if (contacts != null)
		{
			contacts[index].Touched = true;
			contacts[index].Impulse += put;
			contacts[index].Point = contact;
		}
	}

	// The extra push a fresh touch gives, mostly away from the car's centre.
	Vector3 Push(BallCar car, Vector3 at, Quaternion turned, float meeting)
	{
		var to = Position - at;
		to.Y *= PushUpScale;                          // what's above the car barely listens to the sideways part
		if (to.LengthSquared() < 1e-6f) return Vector3.Zero;
		to = Vector3.Normalize(to);
		var ahead = Vector3.Transform(Vector3.UnitZ, turned);
		to -= ahead * Vector3.Dot(to, ahead) * (1f - PushForwardKeep);   // mostly aside, some of it ahead too
		if (to.LengthSquared() < 1e-6f) return Vector3.Zero;
		float full = MathF.Min(meeting, PushMostSpeed);
		return Vector3.Normalize(to) * full * PushShare(full);
	}

	/// <summary>How much of a push goes the way of the car, for how hard it was going.</summary>
	public static float PushShare(float speed)
	{
		if (speed <= 11.3f) return PushForwardKeep;
		// Eases from 0.65 at 11.3 down to 0.55 at 52, then to 0.30 at 104 and beyond. At 31.65 it
		// gives 0.60.
		if (speed <= 52f)   return PushForwardKeep - 0.1f * (speed - 11.3f) / 40.7f;
		return 0.55f - 0.25f * MathF.Min(1f, (speed - 52f) / 52f);
	}

	static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
