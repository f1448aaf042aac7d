/*
 * Three UI Toolkit elements draw the set-selection bay with custom meshes and vectors: leaning
 * panels, dark edge fades and segmented stat bars. Each one ignores picking and paints from a
 * generateVisualContent callback. The setters on BayPlate and StatBar.Tint repaint only when a
 * value actually changes. StatBar is different: Set and Empty store targets without repainting, so
 * the owner must call Tick every frame for the bar to move and redraw.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    // The panels of the set-selection bay, painted rather than lit. Each is a leaning parallelogram
    // with a thin edge, an optional bar down its leading side and an optional band along its foot,
    // drawn as vector shapes, with an optional picture underneath.
    internal sealed class BayPlate : VisualElement
    {
        /// <summary>
        /// Horizontal shear in pixels. The top edge is shifted right by this much relative to the
        /// bottom edge.
        /// </summary>
        private readonly float lean;

        private Color fill, edge, bar, band;
        private float edgeWidth = 1.5f;
        private float bandHeight;
        private Texture picture;

        public BayPlate(float lean)
        {
            this.lean = lean;
            // Stretched over its parent and ignoring the pointer, so the plate sits behind content
            // without taking clicks.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;
            generateVisualContent += Draw;
        }

        /// <summary>
        /// A default bar colour has zero alpha, so no bar is drawn unless one is given.
        /// </summary>
        public void Look(Color fill, Color edge, Color bar = default, float edgeWidth = 1.5f)
        {
            if (this.fill == fill && this.edge == edge && this.bar == bar && Mathf.Approximately(this.edgeWidth, edgeWidth))
                return;
            this.fill = fill;
            this.edge = edge;
            this.bar = bar;
            this.edgeWidth = edgeWidth;
            MarkDirtyRepaint();
        }

        // A coloured strip along the bottom edge of the plate.
        public void Band(Color colour, float height)
        {
            if (band == colour && Mathf.Approximately(bandHeight, height))
                return;
            band = colour;
            bandHeight = height;
            MarkDirtyRepaint();
        }

        // A picture drawn beneath the fill, to the plate's own lean.
        public void Picture(Texture texture)
        {
            if (picture == texture)
                return;
            picture = texture;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// The quad's corners match the full fill outline. UVs come from each corner's position in
        /// the box, so the texture is cropped to the parallelogram rather than skewed.
        /// </summary>
        private void DrawPicture(MeshGenerationContext context, float w, float h)
        {
            // Corners in y-down content space, the fill's lean: top edge sheared right, bottom left.
            var mesh = context.Allocate(4, 6, picture);
            // Mapped through uvRegion so a texture packed into an atlas still samples only its own
            // area.
            var r = mesh.uvRegion;

            void Corner(float x, float y) => mesh.SetNextVertex(new Vertex
            {
                position = new Vector3(x, y, Vertex.nearZ),
                tint = Color.white,
                uv = new Vector2(r.xMin + r.width * (x / w), r.yMin + r.height * (1f - y / h)),
            });

            Corner(lean, 0f);
            Corner(w, 0f);
            Corner(w - lean, h);
            Corner(0f, h);
            // Two triangles sharing corners 0 and 2 cover the quad.
            foreach (var index in new ushort[] { 0, 1, 2, 0, 2, 3 })
                mesh.SetNextIndex(index);
        }

        private void Draw(MeshGenerationContext context)
        {
            var box = contentRect;
            if (box.width < 4 || box.height < 4)
                return;

            float w = box.width, h = box.height;
            // Drawn first, so the fill, band, bar and edge all paint over it. A translucent fill
            // lets it show through.
            if (picture != null)
                DrawPicture(context, w, h);
            var paint = context.painter2D;

            // The leaning quad's corners, in content space (y down): the top edge leans one way, the
            // bottom edge the other, so the plate reads as skewed rather than merely rectangular.
            void Outline(float left, float right, float top, float bottom)
            {
                // Shear falls linearly from lean at y = 0 to 0 at y = h, so any horizontal slice
                // shares the plate's slanted sides. For the full box the corners are (lean, 0),
                // (w, 0), (w − lean, h) and (0, h).
                float topShear = lean * (1f - top / h);
                float bottomShear = lean * (1f - bottom / h);
                paint.BeginPath();
                paint.MoveTo(new Vector2(left + topShear, top));
                paint.LineTo(new Vector2(right - lean + topShear, top));
                paint.LineTo(new Vector2(right - lean + bottomShear, bottom));
                paint.LineTo(new Vector2(left + bottomShear, bottom));
                paint.ClosePath();
            }

            if (fill.a > 0f)
            {
                paint.fillColor = fill;
                Outline(0f, w, 0f, h);
                paint.Fill();
            }

            if (band.a > 0f && bandHeight > 0f)
            {
                paint.fillColor = band;
                // The band's top gets a partial shear. With h = 100, lean = 20 and bandHeight =
                // 10, topShear = 2, so its top-left corner lies exactly on the plate's left side
                // at y = 90.
                Outline(0f, w, h - bandHeight, h);
                paint.Fill();
            }

            if (bar.a > 0f)
            {
                paint.fillColor = bar;
                // A right of 5 + lean gives right − lean = 5, so the bar is 5 px wide at every
                // height and follows the leading slant.
                Outline(0f, 5f + lean, 0f, h);
                paint.Fill();
            }

            if (edge.a > 0f && edgeWidth > 0f)
            {
                paint.strokeColor = edge;
                paint.lineWidth = edgeWidth;
                // Miter joins keep the parallelogram's acute corners pointed.
                paint.lineJoin = LineJoin.Miter;
                Outline(0f, w, 0f, h);
                paint.Stroke();
            }
        }
    }

    // The bay's scenery, none of it lit: dark fades in from the left, right, top and foot of the box.
    internal sealed class BayScrim : VisualElement
    {
        /// <summary>
        /// Fade depths in pixels and peak alphas (0–1). The depths do not scale with the box, so on
        /// a box narrower than Left + Right the side fades overlap.
        /// </summary>
        private const float Left = 640f;
        private const float Foot = 340f;
        private const float Top = 210f;
        private const float Right = 520f;
        private const float LeftDark = 0.86f;
        private const float FootDark = 0.9f;
        private const float TopDark = 0.6f;
        private const float RightDark = 0.55f;

        public BayScrim()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0f;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            var box = contentRect;
            if (box.width < 4 || box.height < 4)
                return;

            float w = box.width, h = box.height;
            // The four bands overlap in the corners, and their alphas stack there, making the
            // corners darkest. The side fades vary across x and the top and foot fades vary down
            // y.
            Fade(context, new Rect(0, 0, Left, h), LeftDark, 0f, LeftDark, 0f);
            Fade(context, new Rect(w - Right, 0, Right, h), 0f, RightDark, 0f, RightDark);
            Fade(context, new Rect(0, 0, w, Top), TopDark, TopDark, 0f, 0f);
            Fade(context, new Rect(0, h - Foot, w, Foot), 0f, 0f, FootDark, FootDark);
        }

        // Smoothstepped fade over a box, darkest at the corners with the larger alpha: when the left
        // corners differ top to bottom it runs down the box, otherwise across it.
        private static void Fade(MeshGenerationContext context, Rect box, float topLeft, float topRight, float bottomLeft, float bottomRight)
        {
            Color32 Tint(float dark, float share)
            {
                // Smoothstep, 3s² − 2s³. With LeftDark 0.86 at t = 0.25, share = 1 − t = 0.75,
                // which eases to 0.84375, giving alpha ≈ 185.
                share = share * share * (3f - 2f * share);
                // Color32 is a struct, so this copies Dark and only the copy's alpha changes.
                var c = Dark;
                c.a = (byte)(255f * dark * share);
                return c;
            }

            const int steps = 8;
            // Differing left values mean the gradient runs down the box, built from horizontal
            // strips. Equal values make it run across, built from vertical strips.
            bool horizontal = !Mathf.Approximately(topLeft, bottomLeft);
            // Nine rows of two vertices (18) and eight quads of two triangles (48 indices).
            var mesh = context.Allocate((steps + 1) * 2, steps * 6, null);
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                Vector3 a, b;
                Color32 ca, cb;
                if (horizontal)
                {
                    float y = Mathf.Lerp(box.yMin, box.yMax, t);
                    a = new Vector3(box.xMin, y, Vertex.nearZ);
                    b = new Vector3(box.xMax, y, Vertex.nearZ);
                    // Share is 1 at the darker end, so the darkest alpha lands on the side whose
                    // value is larger.
                    float share = topLeft > bottomLeft ? 1f - t : t;
                    ca = cb = Tint(Mathf.Max(topLeft, bottomLeft), share);
                }
                else
                {
                    float x = Mathf.Lerp(box.xMin, box.xMax, t);
                    a = new Vector3(x, box.yMin, Vertex.nearZ);
                    b = new Vector3(x, box.yMax, Vertex.nearZ);
                    float share = topLeft > topRight ? 1f - t : t;
                    ca = cb = Tint(Mathf.Max(topLeft, topRight), share);
                }
                mesh.SetNextVertex(new Vertex { position = a, tint = ca });
                mesh.SetNextVertex(new Vertex { position = b, tint = cb });
            }
            for (int i = 0; i < steps; i++)
            {
                // Vertices q and q+1 are one pair, q+2 and q+3 the next. The two branches order
                // them so that every triangle winds the same way on screen.
                ushort q = (ushort)(i * 2);
                if (horizontal)
                {
                    mesh.SetNextIndex(q); mesh.SetNextIndex((ushort)(q + 1)); mesh.SetNextIndex((ushort)(q + 3));
                    mesh.SetNextIndex(q); mesh.SetNextIndex((ushort)(q + 3)); mesh.SetNextIndex((ushort)(q + 2));
                }
                else
                {
                    mesh.SetNextIndex(q); mesh.SetNextIndex((ushort)(q + 2)); mesh.SetNextIndex((ushort)(q + 3));
                    mesh.SetNextIndex(q); mesh.SetNextIndex((ushort)(q + 3)); mesh.SetNextIndex((ushort)(q + 1));
                }
            }
        }

        private static readonly Color32 Dark = new Color32(4, 3, 10, 255);
    }

    // A horizontal row of leaning segments: the share is lit, the gain after it shows in gold and
    // the rest stays unlit.
    internal sealed class StatBar : VisualElement
    {
        private const int Segments = 26;
        private const float Gap = 3f;
        /// <summary>
        /// Gap between segments and horizontal shear of each segment, both in pixels.
        /// </summary>
        private const float Lean = 4f;

        private float share;
        private float gain;
        private static readonly Color Unlit = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color Gold = new Color(1f, 0.72f, 0f);

        private Color lit = new Color(0f, 0.94f, 1f);
        /// <summary>
        /// Animated values that Draw actually uses, chasing share and gain through Tick.
        /// </summary>
        private float shownShare, shownGain;

        public StatBar()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public void Set(float share, float gain)
        {
            this.share = Mathf.Clamp01(share);
            // Gain is limited to what share leaves, so share + gain never exceeds 1. For example,
            // share 0.8 with gain 0.5 keeps gain 0.2.
            this.gain = Mathf.Clamp(gain, 0f, 1f - this.share);
        }

        // Recolours the lit segments.
        public void Tint(Color colour)
        {
            if (lit == colour) return;
            lit = colour;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Resets only the shown values, so subsequent Ticks grow the bar from empty. Nothing
        /// repaints until the next Tick.
        /// </summary>
        public void Empty() => shownShare = shownGain = 0f;

        // Eases the shown fill toward the set values, snapping once they are close.
        public void Tick(float dt)
        {
            if (Mathf.Approximately(shownShare, share) && Mathf.Approximately(shownGain, gain))
                return;
            float k = dt * 9f;
            // Frame-rate-independent exponential ease. At dt = 1/60 the rate is about 0.139, so
            // about 14% of the remaining gap closes each frame and about 63% after 1/9 s.
            float rate = 1f - Mathf.Exp(-k);
            // Within 0.002 the value snaps to the target, so the early return above eventually
            // stops further repaints.
            shownShare = Mathf.Abs(share - shownShare) < 0.002f ? share : Mathf.Lerp(shownShare, share, rate);
            shownGain = Mathf.Abs(gain - shownGain) < 0.002f ? gain : Mathf.Lerp(shownGain, gain, rate);
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            var box = contentRect;
            if (box.width < 4f || box.height < 2f)
                return;

            var paint = context.painter2D;
            // Lean is taken off the width so that the last segment's sheared top edge ends inside
            // the box. With width 264, pitch = 10 and each segment is 7 px wide.
            float pitch = (box.width - Lean) / Segments;
            float width = pitch - Gap;

            for (int i = 0; i < Segments; i++)
            {
                // Colour is chosen by segment centre. With shownShare 0.5 and shownGain 0.1,
                // segments 0–12 are lit, 13–15 are gold and the rest are unlit.
                float position = (i + 0.5f) / Segments;
                paint.fillColor = position <= shownShare ? lit
                    : position <= shownShare + shownGain ? Gold
                    : Unlit;

                float x = i * pitch;
                paint.BeginPath();
                paint.MoveTo(new Vector2(x + Lean, 0f));
                paint.LineTo(new Vector2(x + Lean + width, 0f));
                paint.LineTo(new Vector2(x + width, box.height));
                paint.LineTo(new Vector2(x, box.height));
                paint.ClosePath();
                paint.Fill();
            }
        }
    }
}
