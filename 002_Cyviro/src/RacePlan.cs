using System;
using Cyviro.Core;

namespace Cyviro
{
    /// <summary>
    /// How the next race is routed and how long it is. The route choice and the lap count are
    /// kept as player preferences; a drawn route is kept per place and mode.
    /// </summary>
    public static class RacePlan
    {
        public const int Own = 0;
        public const int Others = 5;
        public const int Yours = 6;
        public const int FewestLaps = 1;
        public const int MostLaps = 9;

        private const string ChoiceKey = "Cyviro.RaceRoute";
        private const string LapsKey = "Cyviro.RaceLaps";

        /// <summary>The standing route choice, from Own (0) to Yours (6).</summary>
        public static int Choice
        {
            // A stored value outside Own..Yours reads back as the nearest end, so a bad preference
            // never yields an unknown choice; the setter stores the raw value.
            get { return Math.Max(Own, Math.Min(Yours, Preferences.Number(ChoiceKey, Own))); }
            set { Preferences.Set(ChoiceKey, value); }
        }

        /// <summary>How many laps a race runs, 1–9.</summary>
        public static int Laps
        {
            // Three laps when nothing is stored; the setter clamps too, so 12 is kept as 9 and 0
            // as 1.
            get { return Math.Max(FewestLaps, Math.Min(MostLaps, Preferences.Number(LapsKey, 3))); }
            set { Preferences.Set(LapsKey, Math.Max(FewestLaps, Math.Min(MostLaps, value))); }
        }

        /// <summary>The spacing a route is laid out with, defined per mode.</summary>
        public static float Spacing(GameMode mode)
        {
            if (mode == GameMode.Drag) return 100000f;
            if (mode == GameMode.Drift) return 150f;
            return 200f;
        }

        /// <summary>
        /// One key per place and mode, so a kept Drift route never replaces the Circuit route of the
        /// same place.
        /// </summary>
        private static string Key(string place, GameMode mode) { return "Cyviro.Route." + place + "." + mode; }

        /// <summary>Whether the player has kept a route for this place and mode.</summary>
        public static bool HasYours(string place, GameMode mode)
        {
            return Preferences.Text(Key(place, mode), "").Length > 0;
        }

        /// <summary>The player's own route for this place and mode, when one is kept, it loops
        /// exactly when the mode is Circuit and it has no problem for the mode; otherwise null.</summary>
        public static RaceRoute Drawn(RoadGraph graph, string place, GameMode mode)
        {
            RaceRoute saved = RaceRoute.Load(graph, Preferences.Text(Key(place, mode), ""), Spacing(mode));
            // A kept route is used only when its looping matches the mode, Circuit needing a loop and
            // every other mode an open route.
            return saved != null && saved.Loop == (mode == GameMode.Circuit) &&
                RaceRoute.Problem(saved, mode) == null ? saved : null;
        }

        /// <summary>Keeps this route as the player's own for the place and mode.</summary>
        public static void Keep(string place, GameMode mode, RaceRoute route)
        {
            Preferences.Set(Key(place, mode), route.Save());
        }

        /// <summary>The route made from the seed and the choice: a strip for Drag, a course
        /// for Drift, a circuit for Circuit and a sprint otherwise.</summary>
        public static RaceRoute Made(RoadGraph graph, GameMode mode, int seed, int choice, int heart = -1)
        {
            // Each choice shifts the seed by a multiple of 7919, so choices 1 and 2 on seed 10
            // draw from seeds 7929 and 15848 and give different routes.
            seed += choice * 7919;
            // Drag ignores the seed and is laid out from the choice alone.
            if (mode == GameMode.Drag) return RaceRoute.Strip(graph, 400f, choice);
            if (mode == GameMode.Drift) return RaceRoute.Course(graph, seed, 900f, 150f);
            if (mode == GameMode.Circuit) return RaceRoute.Circuit(graph, seed, 1500f,
                200f, heart);
            return RaceRoute.Sprint(graph, seed, 2000f, 200f, heart);
        }

        /// <summary>The route for the standing choice; for Yours the kept route of the place
        /// and mode, falling back to the Own route when none fits.</summary>
        public static RaceRoute For(RoadGraph graph, GameMode mode, int seed, string place, int heart = -1)
        {
            int choice = Choice;
            // When no kept route fits, the race falls back to the Own route rather than having
            // none.
            return choice == Yours ? Drawn(graph, place, mode) ?? Made(graph, mode, seed, Own, heart)
                : Made(graph, mode, seed, choice, heart);
        }
    }
}
