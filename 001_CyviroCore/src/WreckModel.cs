using System.Collections.Generic;
using System.Linq;

namespace Cyviro.Core;

/// <summary>The outcome of one strike, for the record and the effects to agree on.</summary>
public readonly struct WreckHit(int scorer, double points, bool wrecked, double taken = 0)
{
	public readonly int Scorer = scorer;
	public readonly double Points = points;
	public readonly bool Wrecked = wrecked;

	/// <summary>How much the strike actually took off the car, after protection and only what it had left.</summary>
	public readonly double Taken = taken;
}

/// <summary>Health, wrecking, credit and respawns for a set of cars, with no vehicle, map or network in it.</summary>
public sealed class WreckTally
{
	public const double Health = 100;
	public const double RespawnDelay = 5;
	/// <summary>
	/// Seconds of immunity after a respawn. It is also checked against the attacker, so a freshly
	/// respawned car cannot deal damage.
	/// </summary>
	public const double Protection = 2;
	/// <summary>
	/// A bonus added to the points for the strike that wrecks a car. It is scaled by worth like the
	/// rest.
	/// </summary>
	public const double FinalBlow = 25;

	/// <summary>How long afterward a blast still counts for whoever landed the last hit: a car flying off is credited, not forgiven for happening in the air.</summary>
	public const double Credit = 5;
	/// <summary>
	/// When set, wrecked cars are never returned by Due and so never respawn.
	/// </summary>
	private readonly bool lastCar;
	private readonly Dictionary<int, Car> cars = [];
	/// <summary>
	/// The participants in insertion order. Capture and Restore rely on it, so both ends must be
	/// built from the same list.
	/// </summary>
	private readonly List<int> order = [];
	private readonly List<int> due = [];

	/// <summary>Seven values a car contributes to a capture, in this order.</summary>
	public const int Fields = 7;

	public WreckTally(IEnumerable<int> participants, bool lastCar = false)
	{
		this.lastCar = lastCar;
		foreach (var id in participants)
		{
			cars[id] = new Car();
			order.Add(id);
		}
	}

	/// <summary>The state, as seven numbers per car that a wire can carry.</summary>
	public double[] Capture()
	{
		// Example: 4 cars give 28 values. Car i starts at i * 7.
		var values = new double[order.Count * Fields];
		for (var i = 0; i < order.Count; i++)
		{
			var car = cars[order[i]];
			var at = i * Fields;
			values[at] = car.Health;
			values[at + 1] = car.Wrecked ? 1 : 0;
			values[at + 2] = car.WreckedAt;
			values[at + 3] = car.ProtectedUntil;
			values[at + 4] = car.Dealt;
			values[at + 5] = car.Best;
			values[at + 6] = car.Wrecks;
		}
		return values;
	}

	public void Restore(double[] state)
	{
		// A snapshot whose length does not match is ignored entirely, so a different roster never
		// gets half-applied.
		if (state == null || state.Length != order.Count * Fields) return;
		for (var i = 0; i < order.Count; i++)
		{
			var car = cars[order[i]];
			var at = i * Fields;
			car.Health = state[at];
			car.Wrecked = state[at + 1] > 0;
			car.WreckedAt = state[at + 2];
			car.ProtectedUntil = state[at + 3];
			car.Dealt = state[at + 4];
			car.Best = state[at + 5];
			// The wreck count was stored as a double, so it is cast back to an integer.
			car.Wrecks = (int)state[at + 6];
		}
	}

	/// <summary>How many are still running.</summary>
	public int Running
	{
		get
		{
			var n = 0;
			foreach (var car in cars.Values) if (!car.Wrecked) n++;
			return n;
		}
	}

	public double HealthOf(int id) => cars[id].Health;
	public double DealtBy(int id) => cars[id].Dealt;
	public int WrecksBy(int id) => cars[id].Wrecks;
	public double BestHitBy(int id) => cars[id].Best;
	public double PointsOf(int id) => cars[id].Points;
	public bool IsWrecked(int id) => cars[id].Wrecked;
	public bool IsProtected(int id, double now) => now < cars[id].ProtectedUntil;

	/// <summary>Seconds until back on track, 0 when on track.</summary>
	public double BackIn(int id, double now) => cars[id].Wrecked ? System.Math.Max(0, cars[id].WreckedAt + RespawnDelay - now) : 0;

	/// <summary>An explosion: a car hurt, and whoever fired it credited. A car already wrecked, or in its protection window, is untouched.</summary>
	public WreckHit Hit(int attacker, int victim, double damage, double now, double worth = 1)
	{
		if (attacker == victim || !cars.TryGetValue(attacker, out var who) || !cars.TryGetValue(victim, out var whom))
			return default;
		// A wrecked or still-protected attacker does nothing and does not mark the victim as
		// touched.
		if (who.Wrecked || IsProtected(attacker, now)) return new WreckHit(-1, 0, false);
		// The touch is recorded before Damage runs, so it is recorded even if the victim turns out
		// to be protected.
		whom.LastHitter = attacker;
		whom.LastHitAt = now;
		return Damage(whom, attacker, damage, now, worth);
	}

	/// <summary>Damage with no credit: a mine, a zombie's claws. The last car to have touched the victim is credited within the credit time, so a kill there still counts.</summary>
	public WreckHit Hurt(int victim, double damage, double now, double worth = 1)
	{
		if (!cars.TryGetValue(victim, out var car)) return default;
		// Only the hitter within Credit seconds earns points. Otherwise the damage still lands,
		// but nobody is credited.
		var scorer = now - car.LastHitAt <= Credit ? car.LastHitter : -1;
		return Damage(car, scorer, damage, now, worth);
	}

	/// <summary>The rider of the last car to have touched them, if that touch could still be their wreck.</summary>
	public int ToucherOf(int victim, double now) => cars.TryGetValue(victim, out var car)
		? now - car.LastHitAt <= Credit && car.LastHitter != victim ? car.LastHitter : -1 : -1;

	/// <summary>Forgets the last touch, so a blast that has nothing to do with the last car to hit them, a mine somebody dropped, is not counted against them.</summary>
	public void Untouched(int victim)
	{
		if (!cars.TryGetValue(victim, out var car)) return;
		car.LastHitter = -1;
		car.LastHitAt = double.NegativeInfinity;
	}

	/// <summary>Repair: a worn car back toward full, by this share of what it is missing. Nothing for a car out of action.</summary>
	public double Repair(int id, double share)
	{
		var car = cars[id];
		if (car.Wrecked) return 0;
		// The share is clamped to [0, 1]. Example: health 60 with share 0.5 heals 20.
		var healed = (Health - car.Health) * System.Math.Max(0, System.Math.Min(1, share));
		car.Health += healed;
		return healed;
	}

	/// <summary>Cars whose wait is over, for the host to send back out; the same list every tick, so it must be applied or nothing changes.</summary>
	public List<int> Due(double now)
	{
		due.Clear();
		// The list is reused and cleared on every call. Callers must not keep it across calls.
		if (lastCar) return due;
		foreach (var pair in cars) if (pair.Value.Wrecked && now >= pair.Value.WreckedAt + RespawnDelay) due.Add(pair.Key);
		// Sorted so the host respawns cars in a fixed order whatever the dictionary order is.
		due.Sort();
		return due;
	}

	public void Respawned(int id, double now)
	{
		var car = cars[id];
		car.Wrecked = false;
		car.Health = Health;
		car.ProtectedUntil = now + Protection;
		// It is back on track: nobody caused this, even if whoever hit it has not let go yet.
		car.LastHitter = -1;
		car.LastHitAt = double.NegativeInfinity;
	}

	private WreckHit Damage(Car car, int scorer, double damage, double now, double worth)
	{
		// Written as !(damage > 0) so that NaN is also rejected, along with zero and negative
		// damage.
		if (car.Wrecked || now < car.ProtectedUntil || !(damage > 0)) return new WreckHit(-1, 0, false);
		// Only the health the car had left counts. This value feeds the points, Dealt and Best.
		var taken = System.Math.Min(car.Health, damage);
		car.Health -= taken;
		var blown = car.Health <= 0;
		if (blown) { car.Wrecked = true; car.WreckedAt = now; }
		// The victim is hurt and possibly wrecked even when there is no valid scorer.
		if (scorer < 0 || !cars.TryGetValue(scorer, out var who)) return new WreckHit(-1, 0, blown, taken);

		// Example: 30 taken on a kill at worth 1 gives (30 + 25) * 1 = 55 points.
		var points = (taken + (blown ? FinalBlow : 0)) * worth;
		who.Points += points;
		who.Dealt += taken;
		if (taken > who.Best) who.Best = taken;
		if (blown) who.Wrecks++;
		return new WreckHit(scorer, points, blown, taken);
	}

	private sealed class Car
	{
		public double Points, Dealt, Best;
		public double Health = WreckTally.Health;
		public bool Wrecked;
		public double WreckedAt = double.NegativeInfinity;
		public double ProtectedUntil = double.NegativeInfinity;
		public int Wrecks;
		public int LastHitter = -1;
		public double LastHitAt = double.NegativeInfinity;
	}
}
