using UnityEngine;

namespace Cyviro
{
    /// Soft-edged illumination patches, made in code rather than drawn in a paint program.
    public static class HeadlightCookie
    {
        static Texture2D lowBeam;
        static Texture2D lamp;

        /// The full cone of a headlamp's spot, in degrees.
        public const float LampCone = 70f;

        /// Roughly what a headlamp lights, seen along its own axis.
        public static Texture2D Lamp()
        {
            if (lamp != null) return lamp;
            // Cached in a static and kept out of scene saves, so every lamp shares one texture for
            // the session.
            lamp = new Texture2D(256, 256, TextureFormat.RGBA32, false, true) { name = "Headlight lamp", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            const int resolution = 256;
            // Half the cone's tangent, about 0.70 for 70 degrees, turns u into a sideways slope.
            float reach = Mathf.Tan(HeadlightCookie.LampCone * 0.5f * Mathf.Deg2Rad);
            var pixels = new Color32[resolution * resolution];
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                {
                    float u = (x + 0.5f) / resolution * 2f - 1f;
                    float v = (y + 0.5f) / resolution * 2f - 1f;
                    float side = u * reach;
                    /// A narrow bright band down the middle over a wider, dimmer wash that fades
                    /// towards the rim.
                    float wash = 1f - Smooth(0.25f, 1f, Mathf.Sqrt(u * u + v * v));
                    // The central band is Gaussian in that slope, so it narrows with the cone; the
                    // 0.15 floor is the wash off-band.
                    float beam = Mathf.Pow(wash, 1.3f) * (0.15f + 0.85f * Mathf.Exp(-side * side / 0.012f));
                    byte glow = (byte)Mathf.RoundToInt(Mathf.Clamp01(beam
                        * (0.92f + 0.08f * Mathf.PerlinNoise(u * 6f + 5.3f, v * 6f + 2.9f))) * 255f);
                    pixels[y * resolution + x] = new Color32(glow, glow, glow, glow);
                }
            lamp.SetPixels32(pixels);
            lamp.Apply(false, true);
            return lamp;
        }

        /// <summary>
        /// Hermite smoothstep; edge0 must not equal edge1, or it divides by zero.
        /// </summary>
        static float Smooth(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// A beam on the road plus a faint bloom above the cut-off, which is what makes the cone read as
        /// lit air rather than a flat triangle of texture.
        public static Texture2D LowBeam()
        {
            if (lowBeam != null) return lowBeam;
            lowBeam = new Texture2D(512, 512, TextureFormat.RGBA32, false, true) { name = "Low beam", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            const int resolution = 512;
            var pixels = new Color32[resolution * resolution];
            for (int y = 0; y < resolution; y++)
                for (int x = 0; x < resolution; x++)
                {
                    float u = (x + 0.5f) / resolution * 2f - 1f;   // -1..1, left to right
                    float v = (y + 0.5f) / resolution * 2f - 1f;   // -1..1, bottom to top
                    // The cut-off stays flat on the left and rises to the right, 0.27 per unit of
                    // u.
                    float cutoff = 0.004f + Mathf.Max(0f, u) * 0.27f;
                    float above = 1f - Smooth(cutoff - 0.03f, cutoff + 0.045f, v);
                    /// The hot spot sits just right of the axis, below the cut-off.
                    float spot = Mathf.Exp(-((u - 0.06f) * (u - 0.06f) / 0.030f + (v + 0.02f) * (v + 0.02f) / 0.0008f));
                    float pool = Mathf.Exp(-(u * u / 0.12f + (v + 0.04f) * (v + 0.04f) / 0.003f));
                    float spill = Mathf.Exp(-(u * u / 0.50f + (v + 0.12f) * (v + 0.12f) / 0.050f));
                    /// Dimmer towards the bottom, the road just in front of the lamp.
                    float fade = Mathf.Lerp(0.5f, 1f, Smooth(-0.30f, -0.06f, v));
                    /// A faint glow above the cut-off.
                    float bloom = 0.06f * (1f - above) * Mathf.Exp(-u * u / 0.30f) * Mathf.Exp(-Mathf.Max(0f, v - cutoff) * 6f);
                    float noise = 0.9f + 0.1f * Mathf.PerlinNoise(u * 7f + 3.1f, v * 22f + 1.7f);
                    float glow = (spot * 0.9f + pool * 0.5f + spill * 0.45f) * above * fade * noise + bloom;
                    // Radial falloff keeps the corners black so the clamped edge leaves no hard
                    // square.
                    float falloff = 1f - Smooth(0.45f, 1f, Mathf.Sqrt(u * u + v * v));
                    // The same value goes into all four channels, so any channel reads as the
                    // mask.
                    byte result = (byte)Mathf.RoundToInt(Mathf.Clamp01(glow) * falloff * 255f);
                    pixels[y * resolution + x] = new Color32(result, result, result, result);
                }
            lowBeam.SetPixels32(pixels);
            lowBeam.Apply(false, true);
            return lowBeam;
        }
    }
}
