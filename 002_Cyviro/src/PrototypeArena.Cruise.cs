using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using Cyviro.WorldMap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyviro
{
    /// <summary>
    /// The front door and what the menus choose for the next load, and the cruise: the player's own car driving
    /// round home behind the menu, out of a garage on the home street.
    /// </summary>
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>The garage's plot on the home street, found before the city is raised.</summary>
        GarageSite.Lot? homeLot;

        /// <summary>Back to the front door on the next load. Time runs again, so a cruise behind the menu
        /// drives; a match's front door stops it once more when it loads.</summary>
        public static void ReturnToFrontDoor()
        {
            AtFrontDoor = true;
            Time.timeScale = 1f;
        }

        /// <summary>Leaves the front door for a match: the next load plays what was chosen, not the cruise.</summary>
        public static void DismissFrontDoor()
        {
            AtFrontDoor = false;
            CruiseRequested = false;
            Time.timeScale = 1f;
        }

        /// <summary>The mode the next match plays, kept for the next launch too.</summary>
        public static void ChooseMode(GameMode mode)
        {
            ModeOverride = mode;
            Preferences.Set("Cyviro.Mode", (int)mode);
        }

        /// <summary>The car count the next match plays with, 1 to 8, kept for the next launch too.</summary>
        public static void ChooseCars(int cars)
        {
            ParticipantOverride = Mathf.Clamp(cars, 1, 8);
            Preferences.Set("Cyviro.Cars", ParticipantOverride.Value);
        }

        /// <summary>The class the local car drives, the others taking the classes after it.</summary>
        public static void ChooseArchetype(VehicleArchetype archetype)
        {
            ArchetypeChoice = archetype;
            ArchetypeOverride = archetype;
            Preferences.Set("Cyviro.Archetype", (int)archetype);
        }

        /// <summary>The look the next load draws the city in, kept by name as the launch reads it back.</summary>
        public void ChooseLook(int look)
        {
            if (Looks == null || look < 0 || look >= Looks.Length || Looks[look] == null) return;
            LookChoice = look;
            Preferences.Set("Cyviro.Look", Looks[look].name);
        }

        /// <summary>The look after the one in use, skipping empty slots; -1 when there is no other.</summary>
        public int NextLook()
        {
            if (Looks == null) return -1;
            int now = Array.IndexOf(Looks, Look);
            for (int step = 1; step < Looks.Length; step++)
            {
                int next = ((now < 0 ? 0 : now) + step) % Looks.Length;
                if (Looks[next] != null && Looks[next] != Look) return next;
            }
            return -1;
        }

        /// <summary>A traffic level's name as the menu shows it: Low, Med or High.</summary>
        public static string TrafficName(int level) =>
            level <= 1 ? Loc.T("Low") : level == 2 ? Loc.T("Med") : Loc.T("High");

        /// <summary>The traffic cars a level runs: its share of <see cref="TrafficCars"/>, the highest of three
        /// running them all.</summary>
        public int TrafficCount(int level) => TrafficCars * Mathf.Clamp(level, 0, 3) / 3;

        /// <summary>Whether this load is the cruise: asked for (-cruise, a home just picked), or a player's front
        /// door once a home is chosen. An online match and a network test never cruise.</summary>
        void DecideCruise(bool online)
        {
            Cruising = !online && !NetSpike.Active
                && (CruiseRequested || AtFrontDoor && PlayerLaunch && Home.Chosen);
        }

        /// <summary>The catalog place that is the player's home, or null when home is not one of them.</summary>
        ArenaEntry HomeEntry() =>
            Catalog != null ? Array.Find(Catalog.Arenas, e => e != null && e.Label == Home.Place) : null;

        /// <summary>Home built here when it is no catalog place: the arena the world map built for it, else the
        /// designed default home.</summary>
        ArenaData HomeBuilt() => CustomArenaOverride ?? new NeonMesa().Build();

        /// <summary>Set when the home built from map data could not be built again this run: the designed home stands in.</summary>
        static bool homeLost;

        /// <summary>After a restart, the home the world map built: built again from the streets kept for it, as the map
        /// built it, and handed to the reload through the override, as the map hands it. False when there is none to build.</summary>
        bool RebuildHome()
        {
            if (homeLost || CustomArenaOverride != null || Home.Place.Length > 0 || !RuntimeArenaBuilder.IsCached(Home.Latitude, Home.Longitude)) return false;
            enabled = false;
            var screen = new GameObject("Loading screen").AddComponent<LoadingScreen>();
            screen.transform.SetParent(transform);
            screen.Show(Loc.T("building the city"));
            string name = string.Format(CultureInfo.InvariantCulture, "Custom ({0:0.0000}, {1:0.0000})", Home.Latitude, Home.Longitude);
            screen.Place = name;
            RuntimeArenaBuilder.BuildArenaAsync(Home.Latitude, Home.Longitude, name,
                (progress, status) => screen.Report(progress, status, RuntimeArenaBuilder.NextMilestone(progress) ?? 1f), result =>
            {
                homeLost = !result.Success;
                CustomArenaOverride = result.Arena;
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            }, CancellationToken.None);
            return true;
        }

        /// <summary>Finds the garage's plot near home and takes down the buildings standing on it, before the
        /// city is raised.</summary>
        void PrepareCruise()
        {
            homeLot = null;
            if (!Cruising || Arena == null) return;
            Point2 home = new GeoProjection(Arena.Origin, Arena.WorldScale).ToLocal(new GeoPoint(Home.Latitude, Home.Longitude));
            homeLot = GarageSite.FindLot(Arena, new Vector2(home.X, home.Z), Look != null ? Look.SidewalkWidth : 0f,
                Mathf.Max(1, Cyviro.Garage.Data.BayCount));
            if (homeLot is not { } lot || lot.Removed == null) return;
            // From the last index down, so each removal leaves the earlier indices in place.
            foreach (int taken in lot.Removed.Where(i => i >= 0 && i < Arena.Buildings.Count).Distinct().OrderByDescending(i => i))
                Arena.Buildings.RemoveAt(taken);
        }

        /// <summary>The home garage on its plot, which the local car starts in.</summary>
        void BuildGarage()
        {
            if (homeLot is { } lot) Garage = HomeGarage.Build(this, lot, transform);
        }

        /// <summary>Hands the local car to the cruise, which drives it out of the garage and round home until the
        /// player takes the wheel.</summary>
        void FinishCruise()
        {
            if (!Cruising || Garage == null || LocalParticipant >= vehicles.Count) return;
            VehicleActor car = vehicles[LocalParticipant];
            if (car.Remote || car.GetComponent<HumanDriver>() == null) return;
            car.gameObject.AddComponent<CruiseDriver>().Initialize(Garage);
        }
    }
}
