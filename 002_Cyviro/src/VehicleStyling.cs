using System;
using System.Collections.Generic;
using System.Linq;
using Cyviro.Net;
using UnityEngine;

namespace Cyviro
{
    /// <summary>One kind of style item, as a place to read it from: where the choice is kept, which values
    /// it has, and which item in a player's progress each value is.</summary>
    public sealed class StyleKind
    {
        /// <summary>
        /// Id is also the prefix of every item id of this kind, as "Id:EnumName".
        /// </summary>
        public readonly string Id;
        public readonly string Name;
        public readonly string Preference;
        public readonly System.Type Type;
        readonly Func<int, string> name;
        readonly int[] startsOwned;

        public StyleKind(string id, string name, System.Type type, string preference, Func<int, string> nameOf, params int[] startsOwned)
        {
            Id = id;
            Name = name;
            Type = type;
            Preference = preference;
            this.name = nameOf;
            this.startsOwned = startsOwned;
        }

        /// <summary>
        /// Every value of the enum in Type, as ints. Type must be an enum, or GetValues throws.
        /// </summary>
        public IEnumerable<int> Values => Enum.GetValues(Type).Cast<object>().Select(Convert.ToInt32);
        /// <summary>
        /// The item id depends on the enum member's name, so renaming a member changes the id a
        /// player owns.
        /// </summary>
        public string ItemOf(int value) => Id + ":" + Enum.GetName(Type, value);
        public string NameOf(int value) => name(value);
        public bool StartsOwned(int value) => Array.IndexOf(startsOwned, value) >= 0;

        /// <summary>The value an item id names, when the item is one of this kind's.</summary>
        public bool TryValue(string item, out int value)
        {
            value = 0;
            // Ordinal match on "Id:", so a kind whose Id is the start of another's does not take
            // that one's items.
            if (item == null || !item.StartsWith(Id + ":", StringComparison.Ordinal)) return false;
            // What follows the colon must be an exact member name. An unknown name returns false,
            // with value left at 0.
            var key = item.Substring(Id.Length + 1);
            foreach (var candidate in Values)
            {
                if (Enum.GetName(Type, candidate) == key)
                {
                    value = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>True for one the garage dresses cars in: the value the driver left on one car
        /// does not follow to another, so it reads and keeps the car's own.</summary>
        public bool PerCar => Array.IndexOf(CarBuild.Kinds, Id) >= 0;

        public int Chosen => ChosenOn(null);

        /// <summary>The value on one named car's build; the one being driven when it has none.</summary>
        public int ChosenOn(string car)
        {
            // Kinds that are not per car are one value across all cars, kept in the prefs, 0 when
            // unset.
            if (!PerCar) return Preferences.Number(Preference, 0);
            return BuildOf(car).Style(Id);
        }

        /// <summary>Sets the value: on the car's own build where it is a per-car one (BuildOf), and the
        /// garage is saved at once; on the prefs where it is not.</summary>
        public void Keep(int value, string car = null)
        {
            if (!PerCar)
            {
                Preferences.Set(Preference, value);
                return;
            }
            BuildOf(car).SetStyle(Id, value);
            // Saved at once, so a per-car choice is not lost if the game stops before the next
            // save.
            Garage.Save();
        }

        /// <summary>The car's own build when one is named; otherwise the one being driven.</summary>
        static CarBuild BuildOf(string car)
        {
            return !string.IsNullOrEmpty(car) ? Garage.Data.Build(car) : Garage.Driven;
        }

        /// <summary>The worn one: the chosen value when it is among them and owned; otherwise the starter.</summary>
        public int Worn()
        {
            var chosen = Chosen;
            // A value outside the enum, or one not owned, falls back to 0, the starter value every
            // kind must have.
            return Enum.IsDefined(Type, chosen) && PlayerProgress.Owns(ItemOf(chosen)) ? chosen : 0;
        }
    }

    /// <summary>The style items a driver has chosen as their own. Down a wire they travel together, and
    /// the unknown ones are filled with what a car starts with (see Loadout.Checked).</summary>
    public struct Loadout
    {
        /// <summary>
        /// One byte each, so no kind may have values above 255. Fields are in wire order, and Class
        /// sits between Finale and Rim.
        /// </summary>
        public byte Underglow, Finish, Pattern, Decal, Drop, Finale, Class, Rim, Glow, Plate;

        /// <summary>A declared chassis, down a wire, as one byte: one more than its archetype. None, 0, is the car's own character.</summary>
        public static byte ClassOf(VehicleArchetype? archetype)
        {
            // One is added so that 0 can stand for no declared chassis; archetype n is sent as
            // n+1.
            return archetype.HasValue ? (byte)(1 + (int)archetype.Value) : (byte)0;
        }

        /// <summary>What the driver wears now, in loadout order: underglow, finish, pattern, decal, drop, finale, class, rim, glow, plate.</summary>
        public static Loadout Worn()
        {
            var styling = VehicleStyling.Kinds;
            return new Loadout
            {
                Underglow = (byte)styling[0].Worn(), Finish = (byte)styling[1].Worn(),
                Pattern = (byte)styling[2].Worn(), Decal = (byte)styling[3].Worn(),
                Drop = (byte)styling[4].Worn(), Finale = (byte)styling[5].Worn(),
                Class = ClassOf(PrototypeArena.ArchetypeOverride),
                Rim = (byte)styling[6].Worn(), Glow = (byte)styling[7].Worn(), Plate = (byte)styling[8].Worn()
            };
        }

        /// <summary>The same loadout with anything this game does not know about set back to what a car starts with.</summary>
        public Loadout Checked()
        {
            // A byte from another player can hold any value. Each one not defined here becomes 0,
            // so a newer client's item shows as the starter.
            return new Loadout
            {
                Underglow = Valid(0, Underglow), Finish = Valid(1, Finish),
                Pattern = Valid(2, Pattern), Decal = Valid(3, Decal),
                Drop = Valid(4, Drop), Finale = Valid(5, Finale),
                Class = Class > 0 && Enum.IsDefined(typeof(VehicleArchetype), Class - 1) ? Class : (byte)0,
                Rim = Valid(6, Rim), Glow = Valid(7, Glow), Plate = Valid(8, Plate)
            };
        }

        static byte Valid(int kind, byte value) =>
            Enum.IsDefined(VehicleStyling.Kinds[kind].Type, (int)value) ? value : (byte)0;

        /// <summary>
        /// The starter value 0 has no item, so it gives null.
        /// </summary>
        public string DropItem => Drop != 0 ? VehicleStyling.Kinds[4].ItemOf(Drop) : null;
        public string FinaleItem => Finale != 0 ? VehicleStyling.Kinds[5].ItemOf(Finale) : null;
    }
}
