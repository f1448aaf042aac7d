/*
 * Describes each catalog vehicle as serializable inspector data and derives from it what traffic,
 * the Garage and driving need. VehicleEntry holds one vehicle's fields; its properties read the
 * Use flags, Kind and Wheels, and LoadModel turns the Model path into a loaded prefab. Each entry
 * carries a list of UnlockCondition, and each condition turns its kind and amount into a localized
 * sentence through Loc.F.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    // One vehicle of the catalog, all of it inspector data: where it comes
    // from in the pack, what it costs in the Garage, how it is earned, how
    // often traffic drives it, the body its drivable car is built with and
    // its upgrade tables. Its model and its drivable car are Resources paths.
    [Serializable]
    public sealed class VehicleEntry
    {
        [Tooltip("The vehicle's key, which saves and the Garage use: its " +
                 "model's name. Never changed once players own it.")]
        public string Id = "";

        [Tooltip("The name the Garage shows.")]
        public string DisplayName = "";

        [Tooltip("Where it comes from in the pack, such as Racing/A Class or " +
                 "Urban/Police.")]
        public string Group = "";

        /// <summary>
        /// Kind and Wheels together decide CanDrive.
        /// </summary>
        public VehicleKind Kind;

        /// <summary>
        /// Use is read as bit flags: InTraffic and InGarage each test one bit, so an entry can be
        /// in both, either or neither.
        /// </summary>
        public VehicleUse Use;

        [Tooltip("The wheels its colliders have in the pack.")]
        public int Wheels = 4;

        [Tooltip("The pack's model (meshes only), the asset the model and " +
                 "the drivable car are made from.")]
        public string Source = "";

        [Tooltip("Resources path of its model, a variant of the pack's " +
                 "(traffic and the Garage's previews), or empty.")]
        public string Model = "";

        [Tooltip("Resources path of the car players drive, a Realistic Car " +
                 "Controller Pro car built from the model, or empty.")]
        public string Drivable = "";

        [Min(1), Tooltip("How often it drives in traffic against the others, " +
                         "in shares: a town car's 8 against a truck's 1.")]
        public int TrafficShare = 1;

        [Header("Garage")]
        [Min(0), Tooltip("What it costs in the Garage.")]
        public int Price;

        [Min(0), Tooltip("What a player gets for selling it, such as one won " +
                         "from another player.")]
        public int SellPrice;

        [Tooltip("Every player has it from the start.")]
        public bool StartsOwned;

        [Header("How it is earned")]
        [Min(0), Tooltip("The season track's level that gives it " +
                         "(docs/SEASON-TRACK.md), or 0 for none.")]
        public int SeasonLevel;

        [Min(1), Tooltip("The account level (Core/Progression) from which " +
                         "the Garage offers it for credits.")]
        public int UnlockLevel = 1;

        [Tooltip("What else a player has to have done before the Garage " +
                 "offers it, all of them.")]
        public List<UnlockCondition> Conditions = new List<UnlockCondition>();

        [Tooltip("The city rival who drives it and gives it when beaten, as " +
                 "City/Neighbourhood (META-PLAN §3), or empty.")]
        public string Rival = "";

        [Header("Body (applies when the drivable car is built)")]
        [Min(100)]
        public float Mass = 1300f;

        public DriveWheels Drive = DriveWheels.Rear;

        [Tooltip("What the Garage calls the paints its drivable car comes in " +
                 "(CyviroRccpPaint), the one it was built in first; empty " +
                 "for a car of one paint.")]
        public string[] Paints = new string[0];

        [Tooltip("The Realistic Engine Sounds 2 engine its drivable car plays " +
                 "(CyviroRCCP/Resources/EngineSounds), or empty for its " +
                 "group's.")]
        public string EngineSound = "";

        /// <summary>
        /// The three upgrade tables; VehiclePerformance resizes them to ten levels before it reads
        /// them.
        /// </summary>
        public VehiclePerformance Performance = new VehiclePerformance();

        public bool InTraffic
        {
            get { return (Use & VehicleUse.Traffic) != 0; }
        }

        public bool InGarage
        {
            get { return (Use & VehicleUse.Garage) != 0; }
        }

        // Only a four-wheeled car or a two-wheeled motorcycle can be driven.
        public bool CanDrive
        {
            get
            {
                // A six-wheeled Car and a four-wheeled Motorcycle are both false, as is every
                // other kind, whatever its wheels.
                return (Kind == VehicleKind.Car && Wheels == 4)
                    || (Kind == VehicleKind.Motorcycle && Wheels == 2);
            }
        }

        // The display name, or the Id when there is none.
        public string Name
        {
            // Only null or "" falls back to the Id; a display name of spaces is shown as it is.
            get { return string.IsNullOrEmpty(DisplayName) ? Id : DisplayName; }
        }

        public GameObject LoadModel()
        {
            // An empty path returns null without calling Resources; Resources.Load also returns
            // null when nothing sits at the path, so callers have to check.
            return string.IsNullOrEmpty(Model) ? null : Resources.Load<GameObject>(Model);
        }
    }

    // One thing a player has to have done before the Garage offers a vehicle.
    [Serializable]
    public sealed class UnlockCondition
    {
        public UnlockKind Kind;

        [Min(1)]
        public int Amount = 1;

        [Tooltip("For OwnsVehicle: the Id of the vehicle the player has to own.")]
        public string Vehicle = "";

        public string Describe()
        {
            // Each counted kind passes Amount to a plural pattern with a one form and an other
            // form, so the wording follows the number.
            switch (Kind)
            {
                case UnlockKind.MatchesPlayed: return Loc.F("{0, plural, one {play # match} other {play # matches}}", Amount);
                case UnlockKind.MatchesWon: return Loc.F("{0, plural, one {win # match} other {win # matches}}", Amount);
                case UnlockKind.Captures: return Loc.F("{0, plural, one {capture the flag # time} other {capture the flag # times}}", Amount);
                case UnlockKind.Steals: return Loc.F("{0, plural, one {steal the flag # time} other {steal the flag # times}}", Amount);
                case UnlockKind.CarsWon: return Loc.F("{0, plural, one {win # car from other players} other {win # cars from other players}}", Amount);
                // Shows the vehicle's raw Id rather than its display name, with a placeholder when
                // no Id was set.
                case UnlockKind.OwnsVehicle: return Loc.F("own the {0}", string.IsNullOrEmpty(Vehicle) ? "(no vehicle chosen)" : Vehicle);
                // Kinds without a sentence of their own fall back to the enum's name.
                default: return Kind.ToString();
            }
        }
    }
}
