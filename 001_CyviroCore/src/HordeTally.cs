using System;
using System.Collections.Generic;

namespace Cyviro.Core {
    /// <summary>What the horde is worth to its drivers. The host keeps one
    /// and settles hits into it; broadcasting Capture() puts every number
    /// on every screen.
    /// No clock, no RNG: a chain is seconds between your kills, so time is
    /// an argument. MP: Deterministic.</summary>
    public sealed class HordeTally {
        /// <summary>How long a kill stays part of your chain.</summary>
        public const double ChainWindow = 3.0;
        /// <summary>Kills per multiplier step.</summary>
        public const int PerStep = 5;
        public const int MaxMultiplier = 5;
        /// <summary>What a thrown kill is worth, whatever the walker.</summary>
        public const int Thrown = 20;

        /// <summary>What a wound is worth: it chains like a kill but is
        /// not counted as one.</summary>
        public const int Wounded = 100;

        public const int Fields = 5;

        private readonly Dictionary<int, Car> cars = new Dictionary<int, Car>();
        private readonly List<int> ids = new List<int>();

        /// <summary>
        /// Any kind not listed, including one added later, is worth 25.
        /// </summary>
        public static int Worth(WalkerKind kind) {
            switch (kind) {
                case WalkerKind.Shambler: return 10;
                case WalkerKind.Runner: return 30;
                case WalkerKind.Grabber: return 15;
                case WalkerKind.Brute: return 60;
                case WalkerKind.Bomber: return 25;
                case WalkerKind.Behemoth: return 500;
                default: return 25;
            }
        }

        /// <summary>
        /// Chains 1 to 5 give ×1, 6 to 10 give ×2, and so on; chain 21 and above stays at ×5. A
        /// chain of 0 or less counts as ×1.
        /// </summary>
        public static int MultiplierFor(int chain) =>
            Math.Min(MaxMultiplier, 1 + Math.Max(0, chain - 1) / PerStep);

        /// <summary>
        /// A repeated id keeps its first place in ids but gets a fresh Car; the order of ids fixes
        /// each car's slot in Capture and Restore, so every peer must pass the same order.
        /// </summary>
        public HordeTally(IEnumerable<int> participants) {
            foreach (int id in participants) {
                if (!cars.ContainsKey(id)) ids.Add(id);
                cars[id] = new Car();
            }
        }

        public HordeKill Kill(int car, WalkerKind kind, double now, bool thrown = false) =>
            Score(car, kind, now, thrown ? Thrown : Worth(kind));

        /// <summary>Bumper-worth for a Behemoth shaken loose: scored and
        /// chained like a kill, but the car's own kill count does not
        /// move.</summary>
        public HordeKill Wound(int car, double now) =>
            Score(car, WalkerKind.Behemoth, now, Wounded, down: false);

        /// <summary>The driver stopped driving (a mode ended, a swap
        /// landed): drop the chain, keep the points.</summary>
        public void Break(int car) {
            // Setting Last to negative infinity makes the next kill fail the window test and start
            // at chain 1.
            if (cars.TryGetValue(car, out Car c)) c.Last = double.NegativeInfinity;
        }

        private HordeKill Score(int car, WalkerKind kind, double now, int worth, bool down = true) {
            // An unknown car scores nothing and keeps no state, so a late joiner cannot grow the
            // table or change slot layout.
            if (!cars.TryGetValue(car, out Car c))
                return new HordeKill(car, kind, 0, 0, 1);
            // A kill exactly ChainWindow seconds after the last one still chains. With Last at
            // negative infinity the gap is infinite and the chain restarts.
            c.Chain = now - c.Last <= ChainWindow ? c.Chain + 1 : 1;
            c.Last = now;
            c.Best = Math.Max(c.Best, c.Chain);
            if (down) c.Kills++;
            int multiplier = MultiplierFor(c.Chain);
            // Multiplied in int: a Behemoth at ×5 is 2500 per kill; a long match can overflow
            // Points only in the billions.
            int points = worth * multiplier;
            c.Points += points;
            return new HordeKill(car, kind, points, c.Chain, multiplier);
        }

        public int PointsOf(int car) => cars.TryGetValue(car, out Car c) ? c.Points : 0;
        public int KillsOf(int car) => cars.TryGetValue(car, out Car c) ? c.Kills : 0;
        public int BestChainOf(int car) => cars.TryGetValue(car, out Car c) ? c.Best : 0;
        /// <summary>
        /// Reads 0 once the window has lapsed, even though the stored Chain keeps its old value
        /// until the next kill.
        /// </summary>
        public int ChainOf(int car, double now) =>
            cars.TryGetValue(car, out Car c) && now - c.Last <= ChainWindow ? c.Chain : 0;
        public double ChainLeft(int car, double now) =>
            cars.TryGetValue(car, out Car c) ? Math.Max(0, ChainWindow - (now - c.Last)) : 0;

        // ----- network: five values per slot -----

        public double[] Capture() {
            // Five doubles per slot, in this order: points, kills, chain, best, last kill time.
            // Restore reads the same order.
            var state = new double[ids.Count * 5];
            for (int i = 0; i < ids.Count; i++) {
                Car c = cars[ids[i]]; int b = i * 5;
                state[b] = c.Points; state[b + 1] = c.Kills; state[b + 2] = c.Chain;
                state[b + 3] = c.Best; state[b + 4] = c.Last;
            }
            return state;
        }

        /// <summary>The slot <paramref name="keep"/> keeps its own count;
        /// every other slot takes the broadcast. Absent or wrong-sized
        /// state: false, and nothing is written.</summary>
        public bool Restore(double[] state, int keep = -1) {
            // The length check is the only guard that both sides share the same participants; same
            // count with a different order would write onto the wrong cars.
            if (state == null || state.Length != ids.Count * 5) return false;
            for (int i = 0; i < ids.Count; i++) {
                if (ids[i] == keep) continue;
                Car c = cars[ids[i]]; int b = i * 5;
                c.Points = Count(state[b]); c.Kills = Count(state[b + 1]);
                c.Chain = Count(state[b + 2]); c.Best = Count(state[b + 3]);
                // NaN or positive infinity for the last time would break the window test, so both
                // reset to no chain.
                c.Last = double.IsNaN(state[b + 4]) || double.IsPositiveInfinity(state[b + 4])
                    ? double.NegativeInfinity : state[b + 4];
            }
            return true;
        }

        /// <summary>
        /// Clamped to 0..int.MaxValue and rounded; NaN reads as 0.
        /// </summary>
        private static int Count(double value) =>
            double.IsNaN(value) ? 0 : (int)Math.Round(Math.Max(0, Math.Min(int.MaxValue, value)));

        private sealed class Car {
            public int Points;
            public int Chain;
            public int Best;
            public int Kills;
            public double Last = double.NegativeInfinity;
        }
    }
}
