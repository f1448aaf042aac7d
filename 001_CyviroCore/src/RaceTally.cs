using System;
using System.Collections.Generic;

namespace Cyviro.Core
{
    /// <summary>
    /// The shared source of truth for a race in progress: how far each player has
    /// got and when they are done.
    ///
    /// Pure: no clock, no graph, no socket. The caller passes the time in.
    /// <para><b>(next, laps, distance, finished, lap started, best lap, stolen)</b> per car -
    /// <see cref="Fields"/> numbers in every <see cref="Capture"/>.</para>
    /// </summary>
    public sealed class RaceTally
    {
        /// <summary>Numbers per car, and the stride of every <see cref="Capture"/>.</summary>
        public const int Fields = 7;
        public RaceRoute Route { get; }
        public int Laps { get; }

        private readonly Dictionary<int, Car> cars = new Dictionary<int, Car>();
        private readonly List<int> order = new List<int>();
        private readonly List<int> ids = new List<int>();

        public RaceTally(RaceRoute route, IEnumerable<int> ids, int laps = 1)
        {
            Route = route ?? throw new ArgumentNullException(nameof(route));
            // Several laps only make sense on a loop; a sprint or strip is always one lap.
            if (laps < 1 || (laps > 1 && !route.Loop)) throw new ArgumentOutOfRangeException(nameof(laps));
            Laps = laps;
            foreach (int id in ids)
            {
                // A duplicate id throws here from Dictionary.Add.
                cars.Add(id, new Car());
                order.Add(id);
                this.ids.Add(id);
            }
        }

        public IReadOnlyList<int> Ids => ids;

        public int NextCheckpoint(int id) => cars[id].Next;
        public double Raced(int id) => cars[id].Distance;
        /// <summary>
        /// While racing Next is a valid index; a finished car is pinned to the last checkpoint, so
        /// this stays in range.
        /// </summary>
        public int NextNode(int id) => Route.Checkpoints[cars[id].Next];

        /// <summary>The route index of the checkpoint the car passed last, or 0 before the first.</summary>
        public int LastNode(int id) => cars[id].Next != 0 ? Route.Checkpoints[cars[id].Next - 1] : 0;
        /// <summary>
        /// A finished car reports the last lap rather than one past it.
        /// </summary>
        public int LapOf(int id) => Math.Min(Laps, cars[id].LapsDone + 1);
        public bool Finished(int id) => !double.IsNaN(cars[id].Finished);
        public double FinishTime(int id) => cars[id].Finished;
        public double BestLap(int id) => cars[id].BestLap;
        public double Stolen(int id) => cars[id].Stolen;

        /// <summary>How many cars have finished so far.</summary>
        public int FinishedCount { get; private set; }

        /// <summary>Every car has finished.</summary>
        public bool AllFinished => FinishedCount == cars.Count;

        /// <returns>
        /// <c>true</c> if this advanced the car. A <c>false</c> means the car has
        /// already finished, or the checkpoint is not the one it is due at.
        /// </returns>
        public bool Pass(int id, int checkpoint, double time)
        {
            Car car = cars[id];
            if (Finished(id) || checkpoint != car.Next) return false;

            car.Next++;
            // Passing the final checkpoint rolls Next back to 0 for the next lap.
            if (car.Next >= Route.Checkpoints.Length)
            {
                // The last checkpoint closes a lap.
                car.LapsDone++;
                // BestLap starts at infinity, so the first lap always sets it; the first lap is
                // timed from LapStarted 0.
                car.BestLap = Math.Min(car.BestLap, time - car.LapStarted);
                car.LapStarted = time;
                car.Next = 0;

                if (car.LapsDone >= Laps)
                {
                    car.Finished = time;
                    // Parks Next on the last checkpoint so NextNode stays in range and Pass can
                    // never match again: Finished is checked first.
                    car.Next = Route.Checkpoints.Length - 1; // a non-loop route's last node
                    FinishedCount++;
                }
            }
            return true;
        }

        /// <summary>
        /// The car's distance raced, from how far along the route it is on its
        /// current lap. A finished car keeps the distance it had.
        /// </summary>
        public void Measure(int id, float along)
        {
            Car car = cars[id];
            if (!Finished(id))
                car.Distance = car.LapsDone * (double)Route.Length + along;
        }

        public void Stole(int id, double boostSeconds) => cars[id].Stolen += boostSeconds;

        /// <summary>Cars ordered first to last - finished cars first, then by how far they have got.</summary>
        public IReadOnlyList<int> Order()
        {
            order.Sort((a, b) =>
            {
                Car ca = cars[a], cb = cars[b];
                bool aDone = !double.IsNaN(ca.Finished), bDone = !double.IsNaN(cb.Finished);
                if (aDone != bDone) return aDone ? -1 : 1;
                // Ties, equal times or equal distances, fall back to the id, so every peer sorts
                // the same.
                if (aDone) return ca.Finished == cb.Finished ? a.CompareTo(b) : ca.Finished.CompareTo(cb.Finished);
                return cb.Distance == ca.Distance ? a.CompareTo(b) : cb.Distance.CompareTo(ca.Distance);
            });
            return order;
        }

        /// <summary>
        /// Sorts the order again on every call; the cast holds because Order always returns the
        /// private list.
        /// </summary>
        public int PlaceOf(int id) => ((List<int>)Order()).IndexOf(id) + 1;

        /// <summary>
        /// Every car's numbers, flat, in <see cref="Ids"/> order - <see cref="Fields"/>
        /// per car: next checkpoint, laps done, distance, finish time, lap start,
        /// best lap and stolen boost.
        /// </summary>
        public double[] Capture(bool distances = true)
        {
            var result = new double[ids.Count * Fields];
            for (int k = 0; k < ids.Count; k++)
            {
                Car car = cars[ids[k]];
                int i = k * Fields;
                result[i] = car.Next;
                result[i + 1] = car.LapsDone;
                // With distances off, 0 is sent; Restore writes it back to every car but keep.
                result[i + 2] = distances ? car.Distance : 0;
                result[i + 3] = car.Finished;
                result[i + 4] = car.LapStarted;
                result[i + 5] = car.BestLap;
                result[i + 6] = car.Stolen;
            }
            return result;
        }

        /// <summary>
        /// Restores a <see cref="Capture"/> - or says no, having done nothing: on
        /// the wrong length or a counter out of its range. Non-finite numbers fall
        /// back to their defaults. The car <paramref name="keep"/> (-1: none) keeps
        /// its own progress; only its stolen boost is taken over.
        /// </summary>
        public bool Restore(double[] state, int keep = -1)
        {
            if (state == null || state.Length != ids.Count * Fields) return false;
            for (int i = 0; i < state.Length; i += Fields)
            {
                // Both counters are checked for every car before anything is written, so a bad
                // capture leaves the tally as it was.
                if (!Whole(state[i], 0, Route.Checkpoints.Length - 1) || !Whole(state[i + 1], 0, Laps))
                    return false;
            }

            // FinishedCount is rebuilt from the restored cars, keep's included.
            FinishedCount = 0;
            for (int k = 0; k < ids.Count; k++)
            {
                Car car = cars[ids[k]];
                int i = k * Fields;
                // Stolen boost is taken over even for the kept car.
                car.Stolen = Finite(state[i + 6], 0);
                if (ids[k] != keep)
                {
                    car.Next = (int)state[i];
                    car.LapsDone = (int)state[i + 1];
                    car.Distance = Finite(state[i + 2], 0);
                    // NaN means unfinished, so a non-finite finish time reads as still racing.
                    car.Finished = Finite(state[i + 3], double.NaN);
                    car.LapStarted = Finite(state[i + 4], 0);
                    // Infinity stands for no lap yet and is what Finite falls back to.
                    car.BestLap = Finite(state[i + 5], double.PositiveInfinity);
                }
                // The count is recomputed from what is now in the cars.
                if (!double.IsNaN(car.Finished)) FinishedCount++;
            }
            return true;
        }

        private static bool Whole(double value, int least, int most) =>
            value >= least && value <= most && value == Math.Floor(value);

        private static double Finite(double value, double otherwise) =>
            double.IsNaN(value) || double.IsInfinity(value) ? otherwise : value;

        private sealed class Car
        {
            public int Next;
            public int LapsDone;
            public double Distance;
            public double LapStarted;
            public double Stolen;
            public double Finished = double.NaN;
            public double BestLap = double.PositiveInfinity;
        }
    }
}
