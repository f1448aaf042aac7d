/*
 * Draws a slanted translucent plate that fills its parent, optionally with a texture laid over
 * part of it and a glass fade across that texture. Callers set colours with Look, the picture with
 * Picture and its brightness with PictureLevel; each call stores its state and requests a repaint.
 * Draw then renders in this order: the tint quad, the picture with its fade quads, the left bar
 * and the outline. Draw, Quad and DrawPicture place every point through At, so they all share one
 * lean.
 */
namespace Cyviro
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>A slanted glass plate behind menu UI, optionally with a picture laid under its edge.</summary>
    internal sealed class MenuPlate : VisualElement
    {
        /// <summary>
        /// Gives a plate whose lean follows its height: Draw recomputes lean as height times slope
        /// on every draw, so slope 0.1 on a 300-pixel plate leans 30 pixels.
        /// </summary>
        public static MenuPlate Sloped(float slope)
        {
            return new MenuPlate(0f, slope);
        }

        /// <summary>
        /// Sets a fixed lean in pixels; with zero slope, Draw never replaces it.
        /// </summary>
        public MenuPlate(float lean) : this(lean, 0f)
        {
        }

        /// <summary>
        /// Left lays the glass opaque at the picture's start and clear at fadeShare of its width.
        /// Foot lays it clear at (1 - fadeShare) of the height and opaque at the foot. None adds no
        /// glass.
        /// </summary>
        public enum Fade
        {
            None,
            Left,
            Foot,
        }

        private const int FadeSteps = 8;

        /// <summary>
        /// Pixels that the top edge sits to the right of the foot; Draw overwrites it for sloped
        /// plates before anything reads it through At.
        /// </summary>
        private float lean;

        // The lean in proportion to height, not pixels.
        private readonly float slope;

        private Color fill;

        private Color edge;

        private Color bar;

        private Color glass = new Color(0.016f, 0.012f, 0.04f, 1f);

        private float edgeWidth = 1.5f;

        /// <summary>
        /// Share of the span, from 0 to 1, left bare before the picture starts.
        /// </summary>
        private float from;

        private Texture picture;

        private Fade fade;

        // Where the covering crop is centred, and how much of it fades back rather than ending square.
        private float focusX = 0.5f;

        /// <summary>
        /// Grey vertex tint multiplied into the picture, so 0 draws it black and 1 leaves its
        /// colours as they are.
        /// </summary>
        private float level = 1f;

        private float fadeShare = 0.6f;

        /// <summary>
        /// Ignores the pointer so clicks reach what lies behind, and stretches over its parent with
        /// zero insets; all drawing goes through Draw via generateVisualContent.
        /// </summary>
        private MenuPlate(float lean, float slope)
        {
            this.lean = lean;
            this.slope = slope;
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.right = style.bottom = style.top = style.left = 0f;
            generateVisualContent += Draw;
        }

        public void Look(Color fill, Color edge, Color bar = default, float edgeWidth = 1.5f)
        {
            // Skips the repaint when nothing changed, so calling this every frame is cheap; the
            // default bar is fully transparent, which Draw treats as no bar.
            if (this.fill == fill && this.edge == edge && this.bar == bar && Mathf.Approximately(this.edgeWidth, edgeWidth))
            {
                return;
            }

            this.fill = fill;
            this.edge = edge;
            this.bar = bar;
            this.edgeWidth = edgeWidth;
            MarkDirtyRepaint();
        }

        /// <summary>Shows a texture over the whole width, behind the glass, fading there at its end.</summary>
        public void Picture(Texture texture, float from = 0f, Fade fade = Fade.None, float focusX = 0.5f, float fadeShare = 0.6f)
        {
            picture = texture;
            // Only from is clamped here; the crop's clamp keeps focusX's window inside the texture
            // later.
            this.from = Mathf.Clamp01(from);
            this.fade = fade;
            this.focusX = focusX;
            this.fadeShare = fadeShare;
            MarkDirtyRepaint();
        }

        /// <summary>How bright the picture runs, from nothing to its true colours.</summary>
        public void PictureLevel(float amount)
        {
            amount = Mathf.Clamp01(amount);
            // Changes smaller than 0.004 skip the repaint, so a fade driven every frame stops
            // redrawing once it settles.
            if (Mathf.Abs(amount - level) < 0.004f)
            {
                return;
            }

            level = amount;
            MarkDirtyRepaint();
        }

        private Vector3 At(float x, float y, float h)
        {
            // The foot rests at the plate's own edge; toward the top it shifts right by the full lean.
            return new Vector3(x + lean * (1f - y / h), y, Vertex.nearZ);
        }

        private void Draw(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            // Below 4 pixels in either direction nothing is drawn, which also keeps At from
            // dividing by a zero height.
            if (rect.width < 4f || rect.height < 4f)
            {
                return;
            }

            if (slope > 0f)
            {
                lean = rect.height * slope;
            }

            float width = rect.width;
            float height = rect.height;
            // span is the plate's width on any one row: the foot runs from 0 to span and the top
            // from lean to width, so the slanted right edge ends at the element's corner.
            float span = width - lean;

            if (fill.a > 0f)
            {
                Quad(context, 0f, span, 0f, height, height, fill, fill, fill, fill);
            }

            // The picture sits above the tint and below the bar and edge.
            if (picture != null)
            {
                DrawPicture(context, span, height);
            }

            Painter2D paint = context.painter2D;

            void Outline(float left, float right)
            {
                paint.BeginPath();
                paint.MoveTo(At(left, 0f, height));
                paint.LineTo(At(right, 0f, height));
                paint.LineTo(At(right, height, height));
                paint.LineTo(At(left, height, height));
                paint.ClosePath();
            }

            if (bar.a > 0f)
            {
                paint.fillColor = bar;
                // A 6-pixel slanted stripe along the plate's left edge.
                Outline(0f, 6f);
                paint.Fill();
            }

            if (edge.a > 0f && edgeWidth > 0f)
            {
                paint.strokeColor = edge;
                paint.lineWidth = edgeWidth;
                paint.lineJoin = LineJoin.Miter;
                Outline(0f, span);
                paint.Stroke();
            }
        }

        /// <summary>
        /// Writes one four-corner mesh whose corners pass through At, so the quad slants like the
        /// plate; the corners go top-left, top-right, bottom-right, bottom-left, and indices 0,1,2
        /// and 0,2,3 make two triangles with each corner's colour blended across them.
        /// </summary>
        private void Quad(MeshGenerationContext context, float left, float right, float top, float bottom, float h, Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            MeshWriteData data = context.Allocate(4, 6);

            data.SetNextVertex(new Vertex { position = At(left, top, h), tint = topLeft });
            data.SetNextVertex(new Vertex { position = At(right, top, h), tint = topRight });
            data.SetNextVertex(new Vertex { position = At(right, bottom, h), tint = bottomRight });
            data.SetNextVertex(new Vertex { position = At(left, bottom, h), tint = bottomLeft });

            foreach (ushort index in new ushort[6] { 0, 1, 2, 0, 2, 3 })
            {
                data.SetNextIndex(index);
            }
        }

        private void DrawPicture(MeshGenerationContext context, float span, float h)
        {
            // Example: span 800 and from 0.25 give start 200 and width 600; a strip narrower than
            // 2 pixels is skipped.
            float start = span * from;
            float width = span - start;
            if (width < 2f)
            {
                return;
            }

            // The slanted strip's bounding box is width plus lean wide, so that is the shape the
            // picture has to cover.
            float stripAspect = (width + lean) / h;
            float aspect = (float)picture.width / Mathf.Max(1, picture.height);

            // Covers the strip: keeps whichever axis would otherwise be squashed, and crops the rest.
            float u0 = 0f;
            float u1 = 1f;
            float v0 = 0f;
            float v1 = 1f;
            // Example: a 1920×1080 picture (aspect 1.78) over a 640-by-480 box (1.33) keeps 0.75
            // of its width, and focusX 0.5 gives u from 0.125 to 0.875; near an edge, the clamp
            // slides that window back inside 0 to 1. A relatively taller picture is cropped evenly
            // from top and bottom.
            if (aspect > stripAspect)
            {
                float kept = stripAspect / aspect;
                u0 = Mathf.Clamp(focusX - kept / 2f, 0f, 1f - kept);
                u1 = u0 + kept;
            }
            else
            {
                float kept = aspect / stripAspect;
                v0 = (1f - kept) / 2f;
                v1 = v0 + kept;
            }

            // Allocated with the texture, so uv values are mapped into mesh.uvRegion instead of
            // being used as plain 0 to 1.
            MeshWriteData mesh = context.Allocate(4, 6, picture);
            Rect region = mesh.uvRegion;
            Color tint = new Color(level, level, level, 1f);

            void Corner(float x, float y)
            {
                Vector3 point = At(x, y, h);
                // u follows the slanted screen x across the bounding box rather than the plate's
                // own row, so the picture stays upright and the slant cuts it instead of shearing
                // it.
                float u = Mathf.Lerp(u0, u1, (point.x - start) / (width + lean));

                // Texture rows run up, layout rows run down: flip so the top row is the picture's top.
                float v = Mathf.Lerp(v1, v0, y / h);
                mesh.SetNextVertex(new Vertex
                {
                    position = point,
                    tint = tint,
                    uv = new Vector2(region.xMin + (region.width * u), region.yMin + (region.height * v)),
                });
            }

            // share 0 gives clear glass, 0.5 gives alpha 0.48 and 1 gives 0.96.
            Color Glass(float share)
            {
                // A smoothstep from clear to nearly opaque glass.
                float weight = share * share * (3f - (2f * share));
                return new Color(glass.r, glass.g, glass.b, weight * 0.96f);
            }

            Corner(start, 0f);
            Corner(span, 0f);
            Corner(span, h);
            Corner(start, h);

            foreach (ushort index in new ushort[6] { 0, 1, 2, 0, 2, 3 })
            {
                mesh.SetNextIndex(index);
            }

            // The fade is drawn as extra quads over the picture in FadeSteps bands, and vertex
            // colours interpolate linearly between the sampled smoothstep points.
            if (fade == Fade.None)
            {
                return;
            }

            for (int step = 0; step < FadeSteps; step++)
            {
                float at = step / (float)FadeSteps;
                float to = (step + 1) / (float)FadeSteps;

                if (fade == Fade.Left)
                {
                    // Example: width 600 and fadeShare 0.6 give a 360-pixel fade in 45-pixel
                    // bands, opaque at start and clear at its far end.
                    float left = start + (width * fadeShare * at);
                    float right = start + (width * fadeShare * to);
                    Quad(context, left, right, 0f, h, h, Glass(1f - at), Glass(1f - to), Glass(1f - at), Glass(1f - to));
                }
                else
                {
                    // Example: h 500 and fadeShare 0.6 start the fade at 200 and reach the foot in
                    // 37.5-pixel bands, clear at the top and opaque at the foot.
                    float top = h * (1f - fadeShare);
                    float foot = top + ((h - top) * at);
                    float next = top + ((h - top) * to);
                    Quad(context, start, span, foot, next, h, Glass(at), Glass(at), Glass(to), Glass(to));
                }
            }
        }
    }
}
