/*
 * Gives each neon glyph kind the square box its mesh is fitted by.
 */
using UnityEngine;

namespace Cyviro
{
    public static class NeonGlyphs
    {
        public enum Kind { Flag, Race, Crash, Skull, Pin, Car, Gear, Star }

        public static float Box(Kind kind) => kind <= Kind.Skull ? 64f : 32f;
    }
}
