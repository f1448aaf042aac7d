/*
 * Keeps one GarageData in a static field, read lazily from the "Cyviro.Garage" preference as JSON.
 * Save writes it back, and Forget clears the field so the next access to Data reads it again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The player's garage and its saved form in the preferences.
    /// </summary>
    public static class Garage
    {
        static GarageData data;

        /// <summary>The garage, loaded on first use.</summary>
        public static GarageData Data => data ?? (data = Load());
        public static bool Kept => Preferences.Has("Cyviro.Garage");
        /// <summary>
        /// Uses the current vehicle choice when its id is non-empty, else the car in the driven
        /// bay; Build creates a record if the car has none.
        /// </summary>
        public static CarBuild Driven => Data.Build(VehicleChoice.Id != "" ? VehicleChoice.Id : Data.DrivenCar);

        public static void Save()
        {
            Preferences.Set("Cyviro.Garage", JsonUtility.ToJson(Data));
        }

        /// <summary>Drops the loaded garage, so the next use loads it again.</summary>
        public static void Forget()
        {
            data = null;
        }

        static GarageData Load()
        {
            if (Kept)
            {
                // If the JSON cannot be parsed and ArgumentException is thrown, it is caught and
                // the garage is rebuilt below.
                try
                {
                    GarageData kept = JsonUtility.FromJson<GarageData>(Preferences.Text("Cyviro.Garage", ""));
                    // A save is kept only if its bay count matches its size: for example, Size 1
                    // must have exactly 5 bays.
                    if (kept != null
                        && kept.Bays != null
                        && kept.Size >= 0 && kept.Size < GarageData.Sizes.Length
                        && kept.Bays.Length == GarageData.Sizes[kept.Size].Bays)
                    {
                        // Null lists are replaced so that later code can use them without null
                        // checks.
                        if (kept.Builds == null) kept.Builds = new List<CarBuild>();
                        if (kept.Decor == null) kept.Decor = new DecorBuild();
                        return kept;
                    }
                }
                catch (System.ArgumentException)
                {
                }
            }

            // No usable garage saved: build one from the older separate settings.
            Dictionary<string, int> styles = new Dictionary<string, int>();
            foreach (StyleKind kind in VehicleStyling.Kinds)
            {
                // Only per-car style kinds are read from the older settings.
                if (kind.PerCar) styles[kind.Id] = Preferences.Number(kind.Preference, 0);
            }
            return GarageData.FromBefore(Preferences.Text("Cyviro.Drive", ""), Preferences.Number("Cyviro.DrivePaint", 0),
                styles,
                VehicleChoice.Offered().ConvertAll(car => car.Id));
        }
    }
}
