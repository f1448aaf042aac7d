using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Tints the underglow tubes through a property block, so every car keeps its shared material,
    /// and drives the lamps' colour and intensity from the same hue and energy.
    /// </summary>
    public sealed class UnderglowMotion : MonoBehaviour
    {
        public GlowMotion Motion;
        public float Glow = 2f;
        public float Intensity = 13f;
        public Color Colour;
        public Renderer[] Tubes = new Renderer[0];
        public Light[] Lamps = new Light[0];
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        MaterialPropertyBlock block;
        bool steady;

        void Update()
        {
            // A colour with zero alpha is the glow off: like Steady, it is written only once after a
            // frame that was neither, with no energy, so tubes and lamps go dark. The null block a
            // Steady frame writes hands the tubes back their material's own colour.
            bool off = Colour.a <= 0f;
            if ((off || Motion == GlowMotion.Steady) && steady)
            {
                return;
            }

            // Marks a Steady or off frame, so that a later switch to either still runs one more
            // frame and clears the tubes.
            steady = off || Motion == GlowMotion.Steady;
            var seconds = Time.time;
            var (hue, energy) = off ? (Colour, 0f) : Motion switch
            {
                GlowMotion.Pulse => (Colour, 0.25f + 0.75f * Mathf.Pow(.5f + .5f * Mathf.Sin(seconds * 7f), 2f)),
                GlowMotion.Breathe => (Colour, 0.45f + 0.55f * (.5f + .5f * Mathf.Sin(seconds * 1.7f))),
                GlowMotion.Cycle => (Color.HSVToRGB(Mathf.Repeat(seconds * 0.12f, 1f), 0.85f, 1f), 1f),
                _ => (Colour, 1f)
            };
            // Created on first use, so a car that never lights up never allocates a block.
            block ??= new MaterialPropertyBlock();
            // The shader takes a linear colour. With Glow 2 and energy 0.5 the tint is just the
            // linear colour, above 1 for each channel once Glow is greater.
            var tint = hue.linear * Glow * energy;
            block.SetVector(BaseColorId, new Vector4(tint.r, tint.g, tint.b, 1f));
            foreach (var tube in Tubes)
            {
                if (tube != null) tube.SetPropertyBlock(Motion == GlowMotion.Steady ? null : block);
            }
            foreach (var light in Lamps)
            {
                if (light != null)
                {
                    light.color = hue;
                    // Lamps take the gamma colour and only the energy scales them, not Glow.
                    light.intensity = Intensity * energy;
                }
            }
        }
    }
}
