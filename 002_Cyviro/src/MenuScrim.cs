/*
 * Darkens the whole screen with one flat near-black quad, then adds three gradient bands along the
 * left, top and bottom edges, each darkest at its screen edge. Draw sizes every band from the
 * element's content rect, and Fade builds each band as a strip of slices whose alpha follows a
 * smoothstep. Where bands overlap in a corner, their alpha stacks.
 */
namespace Cyviro
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>The dark that keeps the pages' own text readable over the backdrop.</summary>
    internal sealed class MenuScrim : VisualElement
    {
        /// <summary>
        /// Left is the left band's width in pixels, capped at the screen width in Draw; Foot and
        /// Top are the bottom and top bands' heights.
        /// </summary>
        private const float Left = 760f;

        private const float Foot = 200f;

        private const float Top = 250f;

        /// <summary>
        /// Peak opacity of each band at its screen edge, before the smoothstep eases it off.
        /// </summary>
        private const float LeftDark = 0.62f;

        private const float FootDark = 0.5f;

        private const float TopDark = 0.66f;

        private const float Dim = 0.26f;

        /// <summary>
        /// Each band is made of Steps slices, so one band writes 11 vertex pairs and 60 indices.
        /// </summary>
        private const int Steps = 10;

        // Near black, so it reads as darkening rather than tinting the picture.
        private static readonly Color32 Dark = new Color32(0x04, 0x03, 0x0a, 0xff);

        public MenuScrim()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.right = style.bottom = style.top = style.left = 0f;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            Rect rect = contentRect;
            if (rect.width < 4f || rect.height < 4f)
            {
                return;
            }

            float width = rect.width;
            float height = rect.height;

            // One even layer over the whole screen.
            Color32 white = Dark;
            white.a = 0x42;

            // Allocated before the bands, so the bands draw over this even layer.
            MeshWriteData dim = context.Allocate(4, 6);
            dim.SetNextVertex(new Vertex { position = new Vector3(0f, 0f, Vertex.nearZ), tint = white });
            dim.SetNextVertex(new Vertex { position = new Vector3(width, 0f, Vertex.nearZ), tint = white });
            dim.SetNextVertex(new Vertex { position = new Vector3(width, height, Vertex.nearZ), tint = white });
            dim.SetNextVertex(new Vertex { position = new Vector3(0f, height, Vertex.nearZ), tint = white });

            foreach (ushort index in new ushort[6] { 0, 1, 2, 0, 2, 3 })
            {
                dim.SetNextIndex(index);
            }

            // The left band runs across from the left edge and the top band runs down from the
            // top; the foot band is turned so its darkest row sits at the screen's bottom.
            Fade(context, new Rect(0f, 0f, Mathf.Min(Left, width), height), LeftDark, true, false);
            Fade(context, new Rect(0f, 0f, width, Top), TopDark, false, false);
            Fade(context, new Rect(0f, height - Foot, width, Foot), FootDark, false, true);
        }

        /// <summary>Darkens across one span of the screen, fully there at its edge and nothing at its far end.</summary>
        private static void Fade(MeshGenerationContext context, Rect box, float dark, bool across, bool turned)
        {
            MeshWriteData data = context.Allocate((Steps + 1) * 2, Steps * 6);

            for (int step = 0; step <= Steps; step++)
            {
                float position = step / (float)Steps;

                // The darkest rests against the screen's edge and eases off toward the middle.
                float amount = turned ? position : 1f - position;
                Color32 tint = Dark;
                // Example: LeftDark 0.62 gives alpha 158 at the edge, 79 halfway (where the
                // smoothstep is 0.5) and 0 at the far end.
                tint.a = (byte)(255f * dark * amount * amount * (3f - (2f * amount)));

                Vector3 first;
                Vector3 second;
                // Each vertex pair spans the band's thickness, so colour changes only along the
                // gradient.
                if (across)
                {
                    float x = Mathf.Lerp(box.xMin, box.xMax, position);
                    first = new Vector3(x, box.yMin, Vertex.nearZ);
                    second = new Vector3(x, box.yMax, Vertex.nearZ);
                }
                else
                {
                    float y = Mathf.Lerp(box.yMin, box.yMax, position);
                    first = new Vector3(box.xMin, y, Vertex.nearZ);
                    second = new Vector3(box.xMax, y, Vertex.nearZ);
                }

                data.SetNextVertex(new Vertex { position = first, tint = tint });
                data.SetNextVertex(new Vertex { position = second, tint = tint });
            }

            for (int step = 0; step < Steps; step++)
            {
                ushort at = (ushort)(step * 2);
                // The vertex pairs lie along y in this case and along x in the other, so the
                // indices are ordered to give every slice the same winding as the full-screen
                // quad.
                if (across)
                {
                    data.SetNextIndex(at);
                    data.SetNextIndex((ushort)(at + 2));
                    data.SetNextIndex((ushort)(at + 3));
                    data.SetNextIndex(at);
                    data.SetNextIndex((ushort)(at + 3));
                    data.SetNextIndex((ushort)(at + 1));
                }
                else
                {
                    data.SetNextIndex(at);
                    data.SetNextIndex((ushort)(at + 1));
                    data.SetNextIndex((ushort)(at + 3));
                    data.SetNextIndex(at);
                    data.SetNextIndex((ushort)(at + 3));
                    data.SetNextIndex((ushort)(at + 2));
                }
            }
        }
    }
}
