using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>The bars on the garage's car card. Each stat is drawn as a share of its range
    /// across the garage's cars; the lowest point on a bar is a sliver, never nothing, so the
    /// weakest car still shows what it has.</summary>
    public static class GarageStats
    {
        public enum Stat { Speed, Accel, Handling, Brakes }

        public const int Count = 4;
        /// <summary>
        /// The lowest bar fill, so a car at the bottom of the range still shows 8%.
        /// </summary>
        private const float Least = 0.08f;

        /// <summary>The title of each stat, in the same order as <see cref="Stat"/>.</summary>
        public static string[] Names => new[]
        {
            Loc.T("SPEED"), Loc.T("ACCEL"), Loc.T("HANDLING"), Loc.T("BRAKES"),
        };

        /// <summary>One stat, in its own unit, at the given levels.</summary>
        public static float Measure(VehicleEntry car, VehicleLevels levels, Stat stat)
        {
            if (car == null || car.Performance == null) return 0f;
            var s = car.Performance.At(levels);
            // Mass is floored at 100, so a missing or tiny mass can't inflate the per-kilogram
            // stats.
            float mass = Mathf.Max(100f, car.Mass);
            switch (stat)
            {
                case Stat.Speed: return s.TopSpeed;
                // torque per kilogram
                case Stat.Accel: return s.Torque / mass;
                // Grip is floored at 0.1, so zero grip still leaves some handling from steering.
                case Stat.Handling: return s.SteerAngle * Mathf.Max(0.1f, s.Grip);
                default: return s.BrakeTorque / mass;
            }
        }

        /// <summary>One car's share of one bar, against the range of the given cars.</summary>
        public static float Share(VehicleEntry car, VehicleLevels levels, Stat stat, IEnumerable<VehicleEntry> cars)
        {
            return Share(Measure(car, levels, stat), Range(cars, stat));
        }

        /// <summary>A measure's point on a bar, between the sliver and full.</summary>
        public static float Share(float measure, (float Low, float High) range)
        {
            // When all cars measure the same, or the range is empty, every bar is full.
            if (range.High <= range.Low) return 1f;
            return Mathf.Lerp(Least, 1f, Mathf.InverseLerp(range.Low, range.High, measure));
        }

        private static (float Low, float High)[] ranges;
        private static VehicleDatabase rangesOf;

        /// <summary>The lowest measure at stock and the highest at full levels across the given
        /// cars; (0, 1) where there are none.</summary>
        public static (float Low, float High) Range(IEnumerable<VehicleEntry> cars, Stat stat)
        {
            float low = float.MaxValue, high = float.MinValue;
            // Full levels are taken as 10 in each of the three.
            var all = new VehicleLevels(10, 10, 10);
            foreach (var c in cars)
            {
                if (c == null || c.Performance == null) continue;
                low = Mathf.Min(low, Measure(c, VehicleLevels.Stock, stat));
                high = Mathf.Max(high, Measure(c, all, stat));
            }
            // With no usable car, low stays above high, and (0, 1) is returned.
            return low <= high ? (low, high) : (0f, 1f);
        }

        /// <summary>One car's share of one bar, against the range of the garage's drivable cars
        /// that have a model. Recomputed only when the database changes.</summary>
        public static float Share(VehicleEntry car, VehicleLevels levels, Stat stat)
        {
            var db = VehicleDatabase.Load();
            if (db == null) return 0f;
            // The cache is keyed by database instance, so it is rebuilt whenever Load returns a
            // different object.
            if (ranges == null || rangesOf != db)
            {
                rangesOf = db;
                var owned = new List<VehicleEntry>();
                foreach (var c in db.InGarage)
                    if (c.CanDrive && !string.IsNullOrEmpty(c.Model)) owned.Add(c);
                ranges = new (float Low, float High)[Count];
                for (int i = 0; i < Count; i++) ranges[i] = Range(owned, (Stat)i);
            }
            return Share(Measure(car, levels, stat), ranges[(int)stat]);
        }

        /// <summary>The number a bar stands for, in its own unit.</summary>
        public static string Value(VehicleEntry car, VehicleLevels levels, Stat stat)
        {
            if (car == null || car.Performance == null) return "";
            var s = car.Performance.At(levels);
            switch (stat)
            {
                case Stat.Speed: return Loc.Format("{0:0} KM/H", s.TopSpeed);
                case Stat.Accel: return Loc.Format("{0:N0} NM", s.Torque);
                case Stat.Handling: return Loc.Format("{0:0}°", s.SteerAngle);
                default: return Loc.Format("{0:N0} NM", s.BrakeTorque);
            }
        }

        /// <summary>What going from one set of levels to the other adds on this bar, or empty
        /// where it adds less than half a unit. Handling is given as a percentage.</summary>
        public static string Gain(VehicleEntry car, VehicleLevels from, VehicleLevels to, Stat stat)
        {
            if (car == null || car.Performance == null) return "";
            if (stat == Stat.Handling)
            {
                float before = Measure(car, from, stat);
                // Handling is a product, so its gain is a ratio; a zero base shows no gain.
                float percent = before > 0f ? (Measure(car, to, stat) / before - 1f) * 100f : 0f;
                return percent >= 0.5f ? Loc.F("+{0:0}%", percent) : "";
            }
            var s = car.Performance.At(from);
            var t = car.Performance.At(to);
            float gain
                = stat == Stat.Speed ? t.TopSpeed - s.TopSpeed
                : stat == Stat.Accel ? t.Torque - s.Torque
                :                      t.BrakeTorque - s.BrakeTorque;
            // {0:N0} rounds, so gains under 0.5 would print as +0 and are hidden.
            return gain >= 0.5f ? Loc.Format("+{0:N0}", gain) : "";
        }

        /// <summary>The car's class tag, "SPORTS · CLASS B", from a group written as
        /// "kind/class".</summary>
        public static string Kind(VehicleEntry car)
        {
            string group = car == null ? "" : car.Group ?? "";
            string[] kind = group.Split('/');
            // A group without "/" or with nothing after it is translated whole.
            if (kind.Length < 2 || kind[1].Length == 0) return Loc.Upper(Loc.T(group));
            string klass = kind[1].Trim();
            // "B Class" becomes "CLASS B"; any other class name is translated as it is.
            if (!klass.EndsWith(" Class", System.StringComparison.Ordinal))
                return Loc.Upper(Loc.T(kind[0])) + " · " + Loc.Upper(Loc.T(klass));
            return Loc.F("{0} · CLASS {1}", Loc.Upper(Loc.T(kind[0])),
                klass.Substring(0, klass.Length - " Class".Length).ToUpperInvariant());
        }

        /// <summary>"RWD · 1,355 KG".</summary>
        public static string Facts(VehicleEntry car)
        {
            if (car == null) return "";
            string drive = car.Drive == DriveWheels.Front ? Loc.T("FWD")
                : car.Drive == DriveWheels.All ? Loc.T("AWD") : Loc.T("RWD");
            return Loc.Format("{0} · {1:N0} KG", drive, car.Mass);
        }
    }
}
