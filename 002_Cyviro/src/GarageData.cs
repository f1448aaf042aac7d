using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// One car's saved styling: its paint and each style choice.
    /// </summary>
    [Serializable]
    public sealed class CarBuild
    {
        public string Car = "";
        public int Paint, Underglow, Finish, Pattern, Decal, Rim, Glow, Plate, Stance;

        /// <summary>The style kinds <see cref="Style"/> and <see cref="SetStyle"/> know.</summary>
        public static readonly string[] Kinds = { "underglow", "finish", "pattern", "decal", "rim", "glow", "plate", "stance" };

        public int Style(string kind)
        {
            switch (kind)
            {
                case "underglow": return Underglow;
                case "finish": return Finish;
                case "pattern": return Pattern;
                case "decal": return Decal;
                case "rim": return Rim;
                case "glow": return Glow;
                case "plate": return Plate;
                case "stance": return Stance;
                // An unknown kind reads as 0, and SetStyle ignores it.
                default: return 0;
            }
        }

        public void SetStyle(string kind, int value)
        {
            switch (kind)
            {
                case "underglow": Underglow = value; break;
                case "finish": Finish = value; break;
                case "pattern": Pattern = value; break;
                case "decal": Decal = value; break;
                case "rim": Rim = value; break;
                case "glow": Glow = value; break;
                case "plate": Plate = value; break;
                case "stance": Stance = value; break;
            }
        }
    }

    [Serializable]
    public sealed class DecorBuild
    {
        public int Style, Tint, Floor, Wall, Lights, PropsLeft, PropsRight, Sign;
    }

    [Serializable]
    public sealed class GarageData
    {
        /// <summary>The garage sizes, by name and number of bays.</summary>
        public static readonly (string Name, int Bays)[] Sizes = { (Loc.N("Street Garage"), 3), (Loc.N("Double Garage"), 5), (Loc.N("Grand Garage"), 8) };

        public int Version = 1;
        public int Size;
        public int Driven;
        public int BayCount => Bays.Length;
        public string DrivenCar => Driven >= 0 && Driven < Bays.Length ? Bays[Driven] ?? "" : "";
        /// <summary>
        /// A new garage is the smallest size, its bays null until filled.
        /// </summary>
        public string[] Bays = new string[Sizes[0].Bays];
        public List<CarBuild> Builds = new List<CarBuild>();
        public DecorBuild Decor = new DecorBuild();

        /// <summary>A garage of another size: cars that fit stay, and the driven car keeps a bay.</summary>
        public void MoveInto(int size)
        {
            size = Mathf.Clamp(size, 0, Sizes.Length - 1);
            string drove = DrivenCar;
            // Shrinking drops the cars in the bays past the new count.
            string[] bigger = new string[Sizes[size].Bays];
            Array.Copy(Bays, bigger, Mathf.Min(Bays.Length, bigger.Length));
            Size = size;
            Bays = bigger;
            Driven = BayOf(drove);
            if (Driven >= 0) return;
            // A driven car that no longer fits takes the last bay, displacing the car there.
            Driven = Bays.Length - 1;
            Bays[Driven] = drove;
        }

        /// <summary>How the car is built, creating its record if it has none.</summary>
        public CarBuild Build(string car)
        {
            if (car == null) car = "";
            CarBuild build = Builds.Find(b => b.Car == car);
            // Unknown cars get a record with all styles 0, so Build never returns null.
            if (build == null) Builds.Add(build = new CarBuild { Car = car });
            return build;
        }

        public int BayOf(string car)
        {
            // Empty and null names never match a bay, so empty bays are never treated as a car.
            return string.IsNullOrEmpty(car) ? -1 : Array.IndexOf(Bays, car);
        }

        public void Put(int bay, string car)
        {
            if (bay < 0 || bay >= Bays.Length) return;
            int from = BayOf(car);
            // A car is in one bay at most: moving it clears the bay it left.
            if (from >= 0 && from != bay) Bays[from] = "";
            // The car already in the target bay is overwritten without being moved elsewhere.
            Bays[bay] = car ?? "";
            Build(car);
        }

        /// <summary>The car's bay, else the first empty one it is put in, or -1 on a full lot.</summary>
        public int Add(string car)
        {
            Build(car);
            int at = BayOf(car);
            if (at >= 0) return at;
            at = Array.FindIndex(Bays, string.IsNullOrEmpty);
            if (at >= 0) Bays[at] = car;
            return at;
        }

        /// <summary>Driven onto the drive: parked if it had no bay.</summary>
        public void Drive(string car, int paint)
        {
            int bay = BayOf(car);
            // A driven index out of range clamps into the bays, so the car takes the last or first
            // bay.
            if (bay < 0) Put(bay = Mathf.Clamp(Driven, 0, Bays.Length - 1), car);
            Driven = bay;
            Build(car).Paint = Mathf.Max(0, paint);
        }

        /// <summary>A garage built from the older separate settings, so the first launch
        /// with a garage looks exactly as the last one did.</summary>
        public static GarageData FromBefore(string driven, int paint, IReadOnlyDictionary<string, int> styles, IReadOnlyList<string> offered)
        {
            GarageData data = new GarageData();
            // Bays start as empty strings, not null, for the lookups below.
            for (int i = 0; i < data.Bays.Length; i++) data.Bays[i] = "";
            // With no earlier driven car, the first offered car is driven; with none offered, the
            // name is empty.
            if (string.IsNullOrEmpty(driven) && offered.Count > 0) driven = offered[0];
            data.Drive(driven ?? "", paint);
            CarBuild build = data.Build(driven);
            foreach (KeyValuePair<string, int> style in styles) build.SetStyle(style.Key, style.Value);
            foreach (string car in offered)
            {
                if (data.BayOf(car) >= 0) continue;
                // Stops at the first car that finds the lot full.
                if (data.Add(car) < 0) break;
            }
            return data;
        }
    }
}
