using System.Globalization;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The place the game opens at: a coordinate and its name, either the player's choice stored in Preferences,
    /// a place set for the moment through Override, or the default.
    /// </summary>
    public static class Home
    {
        /// <summary>The place the game opens at when no other has been chosen.</summary>
        public static readonly (double Latitude, double Longitude, string Place) Default = (36, -30, "NeonMesa");

        /// <summary>A place that stands in for the stored one while it is set.</summary>
        public static (double Latitude, double Longitude, string Place)? Override;

        /// <summary>
        /// The stored choice counts only through its latitude key; longitude and place are read
        /// only when latitude exists.
        /// </summary>
        public static bool Chosen => Override != null || Preferences.Has("Cyviro.HomeLatitude");
        /// <summary>
        /// Override wins field by field; a stored value that fails to parse reads as 0.
        /// </summary>
        public static double Latitude => Override?.Latitude ?? (Chosen ? Read("Cyviro.HomeLatitude") : Default.Latitude);
        public static double Longitude => Override?.Longitude ?? (Chosen ? Read("Cyviro.HomeLongitude") : Default.Longitude);
        public static string Place => Override?.Place ?? (Chosen ? Preferences.Text("Cyviro.HomePlace") : Default.Place);

        public static void Choose(double latitude, double longitude, string place)
        {
            // Round-trip format under the invariant culture, so the value reads back exactly
            // whatever the locale.
            Preferences.Set("Cyviro.HomeLatitude", latitude.ToString("R", CultureInfo.InvariantCulture));
            Preferences.Set("Cyviro.HomeLongitude", longitude.ToString("R", CultureInfo.InvariantCulture));
            // A null place is stored as an empty string and is read back that way, not as the
            // default name.
            Preferences.Set("Cyviro.HomePlace", place ?? "");
        }

        static double Read(string key) =>
            double.TryParse(Preferences.Text(key), System.Globalization.NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double value) ? value : 0;

    }
}
