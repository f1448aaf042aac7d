using System;
using System.Text;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// A car's styling: the kinds of style item a driver wears, what each choice is called, the
    /// colours the underglow presets light, and (VehicleStyling.Apply.cs) how they are laid on a car.
    /// </summary>
    public static partial class VehicleStyling
    {
        /// <summary>
        /// Every kind, in loadout order: underglow, finish, pattern, decal, drop, finale, rim, glow,
        /// plate, stance. The garage's extra rows (PauseMenu.ExtraRows) read them from index 6 on,
        /// so rim, glow, plate and stance keep that order.
        /// </summary>
        public static readonly StyleKind[] Kinds =
        {
            new StyleKind("underglow", Loc.N("Underglow"), typeof(UnderglowPreset), "Cyviro.Underglow", v => UnderglowName((UnderglowPreset)v), 0),
            new StyleKind("finish", Loc.N("Finish"), typeof(PaintFinish), "Cyviro.Finish", v => FinishName((PaintFinish)v), 0),
            new StyleKind("pattern", Loc.N("Pattern"), typeof(CarPattern), "Cyviro.Pattern", v => PatternName((CarPattern)v), 0),
            new StyleKind("decal", Loc.N("Decal"), typeof(CarDecal), "Cyviro.Decal", v => DecalName((CarDecal)v), 0),
            new StyleKind("drop", Loc.N("Drop"), typeof(DropExplosion), "Cyviro.Drop", v => DropName((DropExplosion)v), 0),
            new StyleKind("finale", Loc.N("Finale"), typeof(FinaleExplosion), "Cyviro.Finale", v => FinaleName((FinaleExplosion)v), 0),
            new StyleKind("rim", Loc.N("Rims"), typeof(RimFinish), "Cyviro.Rim", v => Named((RimFinish)v, "Stock"), 0),
            new StyleKind("glow", Loc.N("Glow"), typeof(GlowMotion), "Cyviro.Glow", v => Named((GlowMotion)v, "Steady"), 0),
            new StyleKind("plate", Loc.N("Plate"), typeof(PlateStyle), "Cyviro.Plate", v => Named((PlateStyle)v, "No plate"), 0),
            new StyleKind("stance", Loc.N("Stance"), typeof(CarStance), "Cyviro.Stance", v => Named((CarStance)v, "Stock"), 0),
        };

        public static readonly int UnderglowCount = Enum.GetValues(typeof(UnderglowPreset)).Length;
        public static readonly int FinishCount = Enum.GetValues(typeof(PaintFinish)).Length;
        public static readonly int PatternCount = Enum.GetValues(typeof(CarPattern)).Length;
        public static readonly int DecalCount = Enum.GetValues(typeof(CarDecal)).Length;
        public static readonly int DropCount = Enum.GetValues(typeof(DropExplosion)).Length;
        public static readonly int FinaleCount = Enum.GetValues(typeof(FinaleExplosion)).Length;

        /// <summary>The kind an item id ("kind:Value") belongs to, by its prefix; null for cars, titles and credits.</summary>
        public static StyleKind KindOf(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            foreach (StyleKind kind in Kinds)
                if (item.StartsWith(kind.Id + ":", StringComparison.Ordinal)) return kind;
            return null;
        }

        /// <summary>Whether an item is one a car wears: of a known kind and naming one of its values.</summary>
        public static bool Wearable(string item)
        {
            StyleKind kind = KindOf(item);
            return kind != null && kind.TryValue(item, out _);
        }

        public static string UnderglowName(UnderglowPreset preset) => Named(preset, "Auto");
        public static string FinishName(PaintFinish finish) => Named(finish, "Factory");
        public static string PatternName(CarPattern pattern) => Named(pattern, "None");
        public static string DecalName(CarDecal decal) => Named(decal, "None");
        public static string DropName(DropExplosion drop) => Named(drop, "Classic");
        public static string FinaleName(FinaleExplosion finale) => Named(finale, "Classic");

        /// <summary>
        /// A choice's name as the garage shows it: the member's words split apart ("SpeedLines" is
        /// "Speed Lines"), the zero value by its own plain name, translated.
        /// </summary>
        static string Named<T>(T value, string plain) where T : Enum
        {
            int number = Convert.ToInt32(value);
            if (number == 0) return Loc.T(plain);
            string member = Enum.GetName(typeof(T), value);
            // A value outside the enum has no member name and is shown by its number.
            if (member == null) return number.ToString();
            var words = new StringBuilder(member.Length + 4);
            for (int i = 0; i < member.Length; i++)
            {
                if (i > 0 && char.IsUpper(member[i]) && !char.IsUpper(member[i - 1])) words.Append(' ');
                words.Append(member[i]);
            }
            return Loc.T(words.ToString());
        }

        /// <summary>
        /// The light an underglow preset gives a car of the given paint: Auto follows the paint at
        /// full strength, Off is clear (no light at all), the rest are their own colours.
        /// </summary>
        public static Color UnderglowColor(UnderglowPreset preset, Color paint)
        {
            switch (preset)
            {
                case UnderglowPreset.Auto:
                    Color.RGBToHSV(paint, out float hue, out float saturation, out _);
                    // A washed-out paint (white, grey, black) lights cyan rather than a dull grey.
                    return saturation < 0.2f ? new Color(0f, 0.94f, 1f) : Color.HSVToRGB(hue, Mathf.Max(saturation, 0.75f), 1f);
                case UnderglowPreset.Cyan: return new Color(0f, 0.94f, 1f);
                case UnderglowPreset.Magenta: return new Color(1f, 0.12f, 0.82f);
                case UnderglowPreset.Gold: return new Color(1f, 0.72f, 0.12f);
                case UnderglowPreset.Green: return new Color(0.2f, 1f, 0.38f);
                case UnderglowPreset.Ultraviolet: return new Color(0.52f, 0.18f, 1f);
                case UnderglowPreset.Ice: return new Color(0.72f, 0.92f, 1f);
                case UnderglowPreset.Sunset: return new Color(1f, 0.38f, 0.16f);
                default: return Color.clear;
            }
        }

        /// <summary>
        /// The colour the livery's stripes, decal and neon rims take: the underglow's own where one
        /// is lit, so the car reads as one scheme; otherwise a hue next to the paint, or chrome
        /// silver beside a washed-out paint.
        /// </summary>
        public static Color Accent(UnderglowPreset preset, Color paint)
        {
            if (preset != UnderglowPreset.Auto && preset != UnderglowPreset.Off && Enum.IsDefined(typeof(UnderglowPreset), preset))
                return UnderglowColor(preset, paint);
            Color.RGBToHSV(paint, out float hue, out float saturation, out _);
            if (saturation < 0.3f) return new Color(0.86f, 0.88f, 0.92f);
            // Auto already lights the paint's own hue underneath, so the accent moves round from
            // it, as the showroom's arch does.
            return Color.HSVToRGB(Mathf.Repeat(hue + 0.14f, 1f), 0.95f, 1f);
        }
    }
}
