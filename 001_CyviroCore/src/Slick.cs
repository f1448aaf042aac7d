/*
 * Mutable value type grouping five floats and one ulong; assignments copy every field.
 */
namespace Cyviro.Core
{
    public struct Slick
    {
        public float X;
        public float Z;
        public float Height;
        public float Flight;
        public float Left;
        public ulong Caught;


    }
}
