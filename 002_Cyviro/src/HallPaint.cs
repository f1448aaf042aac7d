using UnityEngine;

namespace Cyviro
{
    /// <summary>A surface finish for the hall: a solid colour, or an unlit surface glowing on
    /// one light channel.</summary>
    internal struct HallPaint
    {
        public Color Surface;
        public float Metal;
        public float Smooth;
        public float Glow;
        public int Channel;

        /// <summary>The light channels a lit paint glows on: the strips lit along the ribs, masts
        /// and bands; the strip printed round the brim; and the lamps.</summary>
        public const int Box = 0, Strip = 1, Lamp = 2;

        /// <summary>
        /// Fields left out of the initialiser stay zero, so Glow is 0 and Channel is 0.
        /// </summary>
        public static HallPaint Solid(float r, float g, float b, float metal, float smooth)
        {
            return new HallPaint { Surface = new Color(r, g, b), Metal = metal, Smooth = smooth };
        }

        /// <summary>
        /// The surface is black with no metal, so all that shows is the glow on the given channel.
        /// </summary>
        public static HallPaint Lit(int channel, float glow)
        {
            return new HallPaint { Surface = Color.black, Metal = 0f, Smooth = 0.3f, Glow = glow, Channel = channel };
        }
    }
}
