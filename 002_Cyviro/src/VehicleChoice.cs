using System.Collections.Generic;
using System.Linq;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
    /// <summary>The vehicle the player is in, and how far each of its systems has been worked.
    /// A new one starts at Stock; the rest only step when paid for (Upgraded).</summary>
    public static class VehicleChoice
    {
        /// <summary>The levels this round is fitted out at: the driver's own in the open world, but none
        /// at all in a match, whose cars are Stock and Stock only whatever has been worked on (2026-09-25).</summary>
        public static VehicleLevels ForMatch => NetSession.InMatch ? VehicleLevels.Stock : Levels;

        /// <summary>
        /// Empty, never null, when no car is chosen; Entry reads empty as none.
        /// </summary>
        public static string Id { get; private set; } = "";
        public static VehicleLevels Levels { get; private set; } = VehicleLevels.Stock;

        /// <summary>The paint they drive in, if not the car's own: an index into the car's records,
        /// 0 when it is the one on the body.</summary>
        public static int Paint { get; private set; }

        /// <summary>The dealer's offer: the garage cars a driver starts owning, cheapest first.</summary>
        public static System.Collections.Generic.List<VehicleEntry> Offered()
        {
            var offered = new System.Collections.Generic.List<VehicleEntry>();
            var database = VehicleDatabase.Load();
            if (database == null) return offered;
            foreach (var vehicle in database.InGarage)
            {
                // A starter car must also be drivable and have a drivable asset, so the offer
                // never holds a car the player cannot take out.
                if (vehicle.StartsOwned && vehicle.CanDrive && !string.IsNullOrEmpty(vehicle.Drivable)) offered.Add(vehicle);
            }
            return offered.OrderBy(vehicle => vehicle.Price).ToList();
        }

        /// <summary>Every car that can be shown turning: the owned ones first, then cheapest first.</summary>
        public static System.Collections.Generic.List<VehicleEntry> Showroom()
        {
            var cars = new System.Collections.Generic.List<VehicleEntry>();
            var database = VehicleDatabase.Load();
            if (database == null) return cars;
            foreach (var vehicle in database.InGarage)
            {
                if (vehicle.CanDrive && !string.IsNullOrEmpty(vehicle.Drivable) && !string.IsNullOrEmpty(vehicle.Model)) cars.Add(vehicle);
            }
            // Owned cars sort before all unowned ones, whatever their price, then cheapest first
            // inside each group.
            return cars.OrderBy(vehicle => PlayerProgress.OwnsCar(vehicle) ? 0 : 1).ThenBy(vehicle => vehicle.Price).ToList();
        }

        /// <summary>The car chosen, or none if there is no database yet.</summary>
        public static VehicleEntry Entry
        {
            get
            {
                if (string.IsNullOrEmpty(Id)) return null;
                var database = VehicleDatabase.Load();
                return database != null ? database.Find(Id) : null;
            }
        }

        /// <summary>The driver's next round, in a given car at given levels.</summary>
        public static void Choose(string id, VehicleLevels levels, int paint = 0)
        {
            Id = id ?? "";
            // A fresh copy, so the caller's value never stays tied to the chosen one.
            Levels = new VehicleLevels(levels.Engine, levels.Brakes, levels.Handling);
            // A negative paint is pulled up to 0, the body's own paint.
            Paint = Mathf.Max(0, paint);
        }

        /// <summary>Chooses the car with the levels bought for it and its paint, and keeps them: in the prefs,
        /// and as the garage's driven car, saved at once.</summary>
        public static void Save(string id, int paint)
        {
            // Levels always come from progress, not the caller, so a save can only keep levels
            // that were paid for.
            Choose(id, PlayerProgress.LevelsOf(id), paint);
            // Kept in both the prefs and the garage, so Reset can restore the choice whether a
            // garage is kept or not.
            Preferences.Set("Cyviro.Drive", Id);
            Preferences.Set("Cyviro.DrivePaint", Paint);
            Garage.Data.Drive(Id, Paint);
            Garage.Save();
        }

        public static void Clear()
        {
            Id = "";
            Levels = VehicleLevels.Stock;
            Paint = 0;
        }

        /// <summary>The car and its levels a new session starts with: the garage's driven car when a garage is kept,
        /// otherwise the one kept in the prefs.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // Forgets the cached garage first, so Kept and Data are read again and not left over
            // from a previous session.
            Garage.Forget();
            Clear();
            if (Garage.Kept)
            {
                var data = Garage.Data;
                // The paint is read from the driven car's own build, not from the prefs.
                Choose(data.DrivenCar, PlayerProgress.LevelsOf(data.DrivenCar), data.Build(data.DrivenCar).Paint);
                return;
            }
            // Prefs are read only when there is no kept garage. With neither, the choice stays
            // cleared.
            if (Preferences.Has("Cyviro.Drive"))
            {
                var saved = Preferences.Text("Cyviro.Drive", "");
                Choose(saved, PlayerProgress.LevelsOf(saved), Preferences.Number("Cyviro.DrivePaint", 0));
            }
        }

        /// <summary>Refresh the levels from the store after an upgrade is bought.</summary>
        public static void Upgraded()
        {
            Levels = PlayerProgress.LevelsOf(Id);
        }
    }
}
