/*
 * Holds fixed tables of garage decor options (styles, tints, floors, walls, lights, prop corners,
 * neon signs) and maps a slot plus an integer choice to an entry. Lookups clamp the choice into
 * range, so out-of-range stored values still resolve to a real entry. Step changes the choice held
 * in a DecorBuild with wrap-around, and Get reads it back. NameOf gives the localised label, and
 * ItemOf gives a language-independent id; both are built from the stored English name.
 */
using System;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;
using Object = UnityEngine.Object;

namespace Cyviro
{
    /// <summary>
    /// The garage room: style, tint, floor, wall, lights, the two prop corners and the neon
    /// sign are chosen per slot. Every choice is an index into the slot's list, and each list
    /// keeps a valid entry at every index so any build can be shown.
    /// </summary>
    public static class GarageDecor
    {
        /// <summary>
        /// Each slot maps to one table through Count and EnglishOf, and to one DecorBuild field
        /// through Get and Step. Every switch sends unlisted values to its default arm, so any
        /// value other than the first seven is treated as Sign.
        /// </summary>
        public enum Slot
        {
            Style, Tint, Floor, Wall, Lights, PropsLeft, PropsRight, Sign
        }

        /// <summary>
        /// One row of Styles, pairing a name with a shell colour.
        /// </summary>
        public readonly struct Style
        {
            public readonly string Name;
            /// <summary>Primary shell colour.</summary>
            public readonly Color Shell;
            public Style(string name, Color shell)
            {
                Name = name;
                Shell = shell;
            }
        }

        public readonly struct Tint
        {
            public readonly string Name;
            /// <summary>Everything structural takes it.</summary>
            public readonly Color Arch;
            /// <summary>The second accent, rimming the car.</summary>
            public readonly Color Accent;
            public Tint(string name, Color arch, Color accent)
            {
                Name = name;
                Arch = arch;
                Accent = accent;
            }
        }

        /// <summary>
        /// When Colour is null, the lighting takes its colour from the tint; Mode sets how the
        /// lights animate.
        /// </summary>
        public readonly struct Lights
        {
            public readonly string Name;
            /// <summary>Null follows the tint's own palette.</summary>
            public readonly Color? Colour;
            public readonly LightMode Mode;
            public Lights(string name, Color? colour, LightMode mode)
            {
                Name = name;
                Colour = colour;
                Mode = mode;
            }
        }

        /// <summary>A corner's prop set: model name, local offset and yaw in degrees per piece.</summary>
        public readonly struct Props
        {
            public readonly string Name;
            public readonly (string, Vector3, float)[] Pieces;
            /// <summary>
            /// Because pieces is params, a set given only a name, like the Empty corner, gets a
            /// zero-length Pieces array rather than null.
            /// </summary>
            public Props(string name, params (string, Vector3, float)[] pieces)
            {
                Name = name;
                Pieces = pieces;
            }
        }

        /// <summary>
        /// Lamps entries pick one of these modes: the first three entries are Steady, the last two
        /// are Breathe and Chase.
        /// </summary>
        public enum LightMode { Steady, Breathe, Chase }

        /// <summary>
        /// Declared in the same order as WallNames, so a wall choice index names the matching value
        /// here.
        /// </summary>
        public enum Wall { Stripes, Signs, Tools, Bare }

        /// <summary>
        /// Shared accent colours, combined in pairs by the Tints table below.
        /// </summary>
        private static readonly Color Cyan = new Color(0.30f, 0.93f, 1f);
        private static readonly Color Pink = new Color(1f, 0.27f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.64f, 0.16f);
        private static readonly Color Green = new Color(0.44f, 1f, 0.30f);
        private static readonly Color White = new Color(0.95f, 0.97f, 1f);
        private static readonly Color Violet = new Color(0.62f, 0.36f, 1f);

        public static readonly Style[] Styles = {
            new Style(Loc.N("Neon Loft"), new Color(0.11f, 0.10f, 0.13f)),
            new Style(Loc.N("Concrete Workshop"), new Color(0.30f, 0.29f, 0.28f)),
            new Style(Loc.N("Chrome Showroom"), new Color(0.62f, 0.63f, 0.66f)),
            new Style(Loc.N("Midnight"), new Color(0.03f, 0.03f, 0.05f))
        };

        /// <summary>
        /// Each tint pairs an Arch colour with a different Accent from the shared colours; Sunset,
        /// for example, is Gold with Pink.
        /// </summary>
        public static readonly Tint[] Tints = {
            new Tint(Loc.N("Synthwave"), Cyan, Pink),
            new Tint(Loc.N("Sunset"), Gold, Pink),
            new Tint(Loc.N("Toxic"), Green, Cyan),
            new Tint(Loc.N("Ice"), White, Cyan),
            new Tint(Loc.N("Royal"), Violet, Gold),
            new Tint(Loc.N("Inferno"), Pink, Gold)
        };

        /// <summary>
        /// Each tuple holds a display name (Item1) and the floor colour; EnglishOf reads Item1.
        /// </summary>
        public static readonly (string, Color)[] Floors = {
            (Loc.N("Black Epoxy"), new Color(0.06f, 0.06f, 0.07f)),
            (Loc.N("Concrete"), new Color(0.24f, 0.235f, 0.23f)),
            (Loc.N("Racing Red"), new Color(0.22f, 0.02f, 0.04f)),
            (Loc.N("Deep Blue"), new Color(0.02f, 0.05f, 0.16f))
        };

        /// <summary>
        /// The first two entries fix their own colour; the three with null colour take it from the
        /// active tint.
        /// </summary>
        public static readonly Lights[] Lamps = {
            new Lights(Loc.N("Warm"), new Color(1f, 0.82f, 0.62f), LightMode.Steady),
            new Lights(Loc.N("Cool"), new Color(0.78f, 0.88f, 1f), LightMode.Steady),
            new Lights(Loc.N("Neon"), null, LightMode.Steady),
            new Lights(Loc.N("Breathe"), null, LightMode.Breathe),
            new Lights(Loc.N("Chase"), null, LightMode.Chase)
        };

        /// <summary>
        /// Clutter by corner. The last entry is the empty corner.
        /// </summary>
        public static readonly Props[] Corners = {
            new Props(Loc.N("Workbench"),
                ("WorkbenchFull", Vector3.zero, 0f),
                ("TrashCan", new Vector3(1.1f, 0f, 0.1f), 0f)),
            new Props(Loc.N("Tyres"),
                ("CarWheel", new Vector3(-0.30f, 0f, 0.20f), 0f),
                ("CarWheel", new Vector3(0.45f, 0f, 0.25f), 15f),
                ("CarWheel", new Vector3(0.05f, 0f, 0.90f), -20f)),
            new Props(Loc.N("Shelves"),
                ("StorageShelfFull", Vector3.zero, 0f),
                ("TrashCan", new Vector3(1.0f, 0f, 0.20f), 0f)),
            new Props(Loc.N("Barrels"),
                ("Barrelfbx", Vector3.zero, 0f),
                ("Barrelfbx", new Vector3(0.75f, 0f, 0.10f), 40f),
                ("Barrelfbx", new Vector3(0.35f, 0f, 0.75f), 75f)),
            new Props(Loc.N("Fuel"),
                ("WoodenPallet", Vector3.zero, 0f),
                ("JerrycanLarge", new Vector3(-0.20f, 0.14f, 0f), 0f),
                ("Jerrycan", new Vector3(0.30f, 0.14f, 0.10f), 25f)),
            new Props(Loc.N("Empty"))
        };

        /// <summary>
        /// The right corner swaps the first two sets, so the two corners differ at the same choice.
        /// </summary>
        private static readonly int[] RightOrder = { 1, 0, 2, 3, 4, 5 };

        /// <summary>
        /// Clamps the choice into Corners first, then on the right corner looks it up through
        /// RightOrder. For example, choice 0 gives Workbench on the left and Tyres on the right;
        /// choice -3 clamps to 0. RightOrder must keep one entry per corner set, or a high
        /// right-corner choice runs past its end.
        /// </summary>
        public static Props Corner(Slot slot, int choice) =>
            Corners[slot == Slot.PropsRight ? RightOrder[Mathf.Clamp(choice, 0, Corners.Length - 1)]
                                            : Mathf.Clamp(choice, 0, Corners.Length - 1)];

        /// <summary>A neon sign on the back wall; null on the last slot, no sign.</summary>
        public static readonly (string Name, NeonGlyphs.Kind? Kind)[] Signs = {
            (Loc.N("Flag"), NeonGlyphs.Kind.Flag),
            (Loc.N("Star"), NeonGlyphs.Kind.Star),
            (Loc.N("Car"), NeonGlyphs.Kind.Car),
            (Loc.N("Skull"), NeonGlyphs.Kind.Skull),
            (Loc.N("Race"), NeonGlyphs.Kind.Race),
            (Loc.N("Gear"), NeonGlyphs.Kind.Gear),
            (Loc.N("None"), null)
        };

        /// <summary>
        /// Display names for the wall slot, given as plain strings with no separate struct.
        /// </summary>
        public static readonly string[] WallNames = {
            Loc.N("Stripes"), Loc.N("Signs"), Loc.N("Tools"), Loc.N("Bare")
        };

        /// <summary>
        /// Number of choices in the slot's table; Step wraps within this count and EnglishOf clamps
        /// to it. Both prop slots share the Corners count of six.
        /// </summary>
        public static int Count(Slot slot) => slot switch
        {
            Slot.Style => Styles.Length,
            Slot.Tint => Tints.Length,
            Slot.Floor => Floors.Length,
            Slot.Wall => WallNames.Length,
            Slot.Lights => Lamps.Length,
            Slot.PropsLeft or Slot.PropsRight => Corners.Length,
            _ => Signs.Length
        };

        /// <summary>The localised display name of a choice.</summary>
        public static string NameOf(Slot slot, int choice) => Loc.T(EnglishOf(slot, choice));

        /// <summary>
        /// Clamps first so every table index below is in range, for example 9 on Floor becomes 3.
        /// Prop slots go through Corner so the right corner reports the swapped set's name.
        /// </summary>
        private static string EnglishOf(Slot slot, int choice)
        {
            choice = Mathf.Clamp(choice, 0, Count(slot) - 1);
            return slot switch
            {
                Slot.Style => Styles[choice].Name,
                Slot.Tint => Tints[choice].Name,
                Slot.Floor => Floors[choice].Item1,
                Slot.Wall => WallNames[choice],
                Slot.Lights => Lamps[choice].Name,
                Slot.PropsLeft or Slot.PropsRight => Corner(slot, choice).Name,
                _ => Signs[choice].Name
            };
        }

        /// <summary>
        /// The marketplace id behind a choice: "decor:&lt;slot&gt;:&lt;english name without spaces&gt;",
        /// the same in every language.
        /// </summary>
        public static string ItemOf(Slot slot, int choice) =>
            $"decor:{slot.ToString().ToLowerInvariant()}:{EnglishOf(slot, choice).Replace(" ", "")}";

        /// <summary>
        /// Returns the raw stored value without clamping; callers such as Step bring it back into
        /// range themselves.
        /// </summary>
        public static int Get(DecorBuild decor, Slot slot) => slot switch
        {
            Slot.Style => decor.Style,
            Slot.Tint => decor.Tint,
            Slot.Floor => decor.Floor,
            Slot.Wall => decor.Wall,
            Slot.Lights => decor.Lights,
            Slot.PropsLeft => decor.PropsLeft,
            Slot.PropsRight => decor.PropsRight,
            _ => decor.Sign
        };

        /// <summary>
        /// Moves a slot's choice by step, wrapping at both ends, and writes the result straight
        /// into the matching DecorBuild field.
        /// </summary>
        public static void Step(DecorBuild decor, Slot slot, int step)
        {
            int count = Count(slot);
            // The double modulo keeps the result non-negative, because C# % keeps the sign of the
            // left operand. With count 4, choice 0 and step -1: (-1 % 4 + 4) % 4 = 3. With choice
            // 3 and step 5: 8 % 4 = 0. An out-of-range stored value such as 9 with step 1 becomes
            // 10 % 4 = 2.
            int to = ((Get(decor, slot) + step) % count + count) % count;
            switch (slot)
            {
                case Slot.Style: decor.Style = to; break;
                case Slot.Tint: decor.Tint = to; break;
                case Slot.Floor: decor.Floor = to; break;
                case Slot.Wall: decor.Wall = to; break;
                case Slot.Lights: decor.Lights = to; break;
                case Slot.PropsLeft: decor.PropsLeft = to; break;
                case Slot.PropsRight: decor.PropsRight = to; break;
                // Sign takes the default arm, in line with Get and Count.
                default: decor.Sign = to; break;
            }
        }
    }
}
