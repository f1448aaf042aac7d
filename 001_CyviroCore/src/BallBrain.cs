using System;
using System.Collections.Generic;
using System.Numerics;

namespace Cyviro.Core;

/// <summary>
/// The flaggers that can play ball. Logic only.
/// </summary>
public sealed class BallBrain
{
	/// <summary>How often the roles are looked at — they change slowly, and the swap would jitter.</summary>
	public const double RoleEvery = 0.25;

	const float
		Keep       = 0.40f,  // a nearer-to-goal man is worth this much "sooner"
		Pace       = 30f,    // what the aiming thinks it can drive over
		Behind     = 3.6999998f, // how far behind the ball to get, so the car goes THROUGH it
		SupportBack= 45f,    // how far behind the ball a supporter sits
		DodgeReach = 7f,     // a flip at a ball this close is worth a second to turn the nose
		JumpLow    = 3.5f, JumpHigh = 7.5f, // the band you can reach with a jump
		JumpReach  = 9f,
		Square     = 0.8f;   // cos 37°

	readonly StreetPitch pitch;
	IReadOnlyList<BallBotView> cars;
	IReadOnlyList<Vector3> path;
	float pathStep;
	Vector3 ball;
	bool kickoff;

	readonly Dictionary<int, BallRole> roles = new();
	readonly Dictionary<int, float>    soonest = new();
	readonly List<int>                 order = new();
	double nextRoles = double.NegativeInfinity;
	int goingInto = -1;

	public BallBrain(StreetPitch pitch) => this.pitch = pitch ?? throw new ArgumentNullException(nameof(pitch));

	public BallRole RoleOf(int id) => roles.TryGetValue(id, out var r) ? r : BallRole.Attack;

	/// <summary>What the ball is doing. Call once a frame, before asking anything about a car.</summary>
	public void Look(double time, IReadOnlyList<BallBotView> cars, Vector3 ball, IReadOnlyList<Vector3> path,
		float step, bool kickoff, int goingInto)
	{
		this.cars = cars; this.ball = ball; this.path = path; pathStep = step;
		this.kickoff = kickoff; this.goingInto = goingInto;
		// A kickoff recasts roles at once, whatever the clock, so no car keeps a role from before
		// the restart.
		if (time < nextRoles && !kickoff) return;
		nextRoles = time + RoleEvery;
		foreach (int team in new[] {0, 1}) Cast(team);
	}

	void Cast(int team)
	{
		order.Clear(); soonest.Clear();
		foreach (var c in cars) if (c.Team == team) { order.Add(c.Id); soonest[c.Id] = Soonest(c); }
		order.Sort((a, b) =>
		{
			// The current attacker is judged Keep seconds sooner, so a rival must be clearly
			// quicker before the role swaps. Without it two cars near level would trade the role
			// each look.
			float sa = soonest[a] - (RoleOf(a) == BallRole.Attack ? Keep : 0f);
			float sb = soonest[b] - (RoleOf(b) == BallRole.Attack ? Keep : 0f);
			// Equal times fall back to id order, so the sort gives the same roles every run.
			return sa == sb ? a.CompareTo(b) : sa.CompareTo(sb);
		});
		// Negative when the ball sits on the half this team attacks away from, that is, its own
		// half.
		bool defending = ball.Z * StreetPitch.Attacks(team) < 0f;
		for (int i = 0; i < order.Count; i++)
			roles[order[i]] = i == 0 ? BallRole.Attack
				: (i == order.Count - 1 && (order.Count > 2 || defending)) ? BallRole.Keep
				: BallRole.Support;
	}

	float Soonest(BallBotView car)
	{
		var toBall = Flat(ball - car.Position);
		float dist = toBall.Length();
		// A car already past the ball, on the goal side of it, is held back 1.5 s to cover the
		// drive round.
		float past = Vector3.Dot(Flat(car.Position - ball), Shooting(car.Team, ball)) > 0f ? 1.5f : 0f;
		float facing = dist > 0.1f ? Vector3.Dot(Flat(car.Forward), toBall / dist) : 1f;
		// Seconds to the ball at Pace, plus up to 2 × Keep for pointing the wrong way: facing
		// straight away adds 0.8 s.
		return dist / Pace + past + (1f - facing) * Keep;
	}

	/// <summary>The aim for the car at this roster index.</summary>
	public BallAim Aim(int index)
	{
		var car = cars[index];
		var role = RoleOf(car.Id);
		// An attacker whose own goal is threatened clears the ball to the side instead of
		// shooting.
		bool clearing = goingInto == car.Team && role == BallRole.Attack;
		if (kickoff)            return Kickoff(car, role);
		if (role == BallRole.Attack || clearing) return Attack(car, clearing);
		return role == BallRole.Keep ? Goalkeep(car) : Support(car);
	}

	// The attacker goes straight for the ball; the others take up their places.
	BallAim Kickoff(BallBotView car, BallRole role)
	{
		if (role == BallRole.Attack)
		{
			var toBall = Flat(ball - car.Position);
			float dist = toBall.Length();
			return new BallAim { Target = Flat(ball), Speed = float.MaxValue, Boost = true, Dodge = dist < 9f, Role = role };
		}
		var to = pitch.GoalOfTeam(car.Team)
			+ new Vector3(0f, 0f, StreetPitch.Attacks(car.Team) * (role == BallRole.Keep ? 6 : 14));
		return new BallAim { Target = to, Speed = Pace, Boost = Flat(to - car.Position).Length() > 60f, Role = role };
	}

	BallAim Attack(BallBotView car, bool clearing)
	{
		var target = ball;
		float arrives = 0f;
		for (int i = 0; path != null && i < path.Count; i++)
		{
			var on = path[i];
			// Points higher than a jump can reach are skipped, so the car goes for the first
			// reachable one it can get to in time.
			if (on.Y > JumpHigh) continue;
			float then = (i + 1) * pathStep;
			// The first predicted point the car can reach at Pace by the time the ball is there.
			// If none, it aims at the ball as it is now.
			if (Flat(on - car.Position).Length() / Pace <= then) { target = on; arrives = then; break; }
		}
		var shooting = clearing ? Clearing(car.Team, target) : Shooting(car.Team, target);
		var behind = Flat(target) - shooting * Behind;
		var at = Flat(car.Position);
		float sits = Vector3.Dot(at - Flat(target), shooting);
		// Not yet behind the ball along the shot line: swing wide, 12 back and 9 to the side the
		// car is already on, rather than drive through the ball the wrong way.
		if (sits > -2f)
		{
			var aside = Vector3.Cross(Vector3.UnitY, shooting);
			int side = Vector3.Dot(at - Flat(target), aside) >= 0f ? 1 : -1;
			behind = Flat(target) - shooting * 12f + aside * side * 9f;
		}
		var toAim = Flat(target) - at;
		float distAim = toAim.Length();
		float facing = distAim > 0.1f ? Vector3.Dot(Flat(car.Forward), toAim / distAim) : 1f;
		// Boost, jump and dodge wait until the car is behind the ball and within about 37° of it.
		bool set = sits <= -2f && facing > Square;
		return new BallAim
		{
			Target = Clamp(behind), Speed = float.MaxValue, Role = BallRole.Attack,
			Boost = set && distAim > 18f,
			Jump  = set && target.Y > JumpLow && distAim < JumpReach && arrives < 0.7f,
			Dodge = set && target.Y <= JumpLow && distAim < DodgeReach,
		};
	}

	BallAim Support(BallBotView car)
	{
		float away = -StreetPitch.Attacks(car.Team) * SupportBack;
		// Mirrors half the ball's sideways offset, so the supporter covers the other side of the
		// pitch.
		var to = new Vector3(-ball.X * 0.5f, 0f, ball.Z + away);
		return new BallAim { Target = Clamp(to), Speed = Pace, Role = BallRole.Support };
	}

	BallAim Goalkeep(BallBotView car)
	{
		var goal = pitch.GoalOfTeam(car.Team);
		var toBall = Flat(ball - goal);
		// A quarter of the way to the ball, never over 14: a ball 40 away moves the keeper 10 off
		// the goal line.
		float step = MathF.Min(toBall.Length() * 0.25f, 14f);
		var to = goal + (toBall.LengthSquared() > 1e-4f ? Vector3.Normalize(toBall) * step : Vector3.Zero);
		to.Z += StreetPitch.Attacks(car.Team) * 4f;
		return new BallAim { Target = Clamp(to), Speed = 18f, Role = BallRole.Keep };
	}

	Vector3 Shooting(int team, Vector3 from)
	{
		// From behind a goal there is no line to it, so it aims at the pitch centre instead.
		var at = pitch.BehindAGoal(from) ? Vector3.Zero : pitch.GoalOfTeam(1 - team);
		var toGoal = Flat(at - from);
		return toGoal.LengthSquared() > 1e-4f ? Vector3.Normalize(toGoal) : new Vector3(0f, 0f, StreetPitch.Attacks(team));
	}

	// Away from the goal they're defending, out towards the wall on the ball's side.
	Vector3 Clearing(int team, Vector3 from)
	{
		float side = MathF.Sign(from.X == 0f ? 1f : from.X);
		return Vector3.Normalize(new Vector3(side * Square, 0f, StreetPitch.Attacks(team)));
	}

	Vector3 Clamp(Vector3 at)
	{
		// Targets stay 3 inside the side walls and 4 inside the ends.
		float hw = pitch.HalfWidth - 3f, hl = pitch.End - 4f;
		return new Vector3(Math.Clamp(at.X, -hw, hw), 0f, Math.Clamp(at.Z, -hl, hl));
	}

	static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);
}

/// <summary>
/// Who scored. Touches decide it — a pickup that ends in a goal for your side counts.
/// Logic only, no clock of its own: hand it what turned up on the tick you call it.
/// </summary>
public sealed class BallTally
{
	public const int GoalPoints = 100, AssistPoints = 50, SavePoints = 50, ShotPoints = 20, TouchPoints = 2;
	/// <summary>How long an assist stays open before the goal.</summary>
	public const double AssistWindow = 5.0;
	/// <summary>How often a touch is worth anything, so knocking it about all game can't price as much as one goal.</summary>
	public const double TouchEvery = 2.0;

	public sealed class Line
	{
		public int Goals, Assists, Saves, Shots, Touches, Points;
		internal bool LastWasShot;
		internal double TouchPointAt = double.NegativeInfinity;
	}

	readonly Dictionary<int, Line> lines = new();

	// Who's touched it since the last goal, in order.
	readonly List<(int Id, int Team, double At)> touches = new();

	public BallTally(IEnumerable<int> ids)
	{
		if (ids is null) throw new ArgumentNullException(nameof(ids));
		foreach (int id in ids) lines[id] = new Line();
	}

	public Line Of(int id) => lines.TryGetValue(id, out var l) ? l : throw new ArgumentOutOfRangeException(nameof(id));

	/// <param name="wasGoing">The team the ball was headed at before this touch, or -1.</param>
	/// <param name="nowGoing">The team the ball is headed at after it, or -1.</param>
	public void Touch(int id, int team, double time, int wasGoing, int nowGoing)
	{
		var line = Of(id);
		line.Touches++;
		// Touch points come at most once per TouchEvery seconds per car; the touch is still
		// counted.
		if (time - line.TouchPointAt >= TouchEvery) { line.Points += TouchPoints; line.TouchPointAt = time; }
		int pointAt = 1 - team;
		// A shot is a touch that turns the ball towards the other goal; a ball already going there
		// doesn't count again.
		line.LastWasShot = nowGoing == pointAt && wasGoing != pointAt;
		if (line.LastWasShot) { line.Shots++; line.Points += ShotPoints; }
		if (wasGoing == team && nowGoing != team) { line.Saves++; line.Points += SavePoints; }

		// Repeated touches by one car merge into one entry, so a car dribbling alone can't assist
		// itself.
		if (touches.Count > 0 && touches[^1].Id == id) touches[^1] = (id, team, time);
		else touches.Add((id, team, time));
	}

	/// <summary>The ball went in for `team`. Returns who scored and who set it up (null if no one).</summary>
	public (int? Scorer, int? Assist) Goal(int team, double time)
	{
		int? scorer = null;
		int? assist = null;
		// Only a last touch by the scoring side earns a goal. An own goal, or a goal with no
		// touch, credits no one, but the touch list still clears.
		if (touches.Count > 0 && touches[^1].Team == team)
		{
			var last = touches[^1];
			scorer = last.Id;
			var who = Of(last.Id);
			who.Goals++; who.Points += GoalPoints;
			// A goal not already counted as a shot still counts as one.
			if (!who.LastWasShot) { who.Shots++; who.Points += ShotPoints; }
			// The last touch before them that was still in time, and by one of their own.
			for (int i = touches.Count - 2; i >= 0; i--)
			{
				var t = touches[i];
				// The search stops at the first touch too old or by the other side, so an assist
				// never reaches past a turnover.
				if (time - t.At > AssistWindow || t.Team != team) break;
				if (t.Id != last.Id) { assist = t.Id; Of(t.Id).Assists++; Of(t.Id).Points += AssistPoints; break; }
			}
		}
		touches.Clear();
		// LastWasShot is cleared for everyone so a shot before this goal doesn't stop the next
		// goal counting as a shot.
		foreach (var l in lines.Values) l.LastWasShot = false;
		return (scorer, assist);
	}

	/// <summary>The highest points (a lower id wins a tie), or just one team's.</summary>
	public int? Mvp(Func<int, int> teamOf, int? team)
	{
		int? best = null;
		foreach (var l in lines)
			if (team is null || teamOf(l.Key) == team.Value)
				if (best is null || l.Value.Points > lines[best.Value].Points
					|| (l.Value.Points == lines[best.Value].Points && l.Key < best.Value)) best = l.Key;
		return best;
	}
}
