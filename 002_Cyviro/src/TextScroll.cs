using UnityEngine;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>A name too long for its button, scrolled along while the button is chosen.</summary>
    public sealed class TextScroll
    {
        const float Speed = 48f;
        const float Pause = 1.3f;

        readonly Label label;
        float since = -1f;

        public TextScroll(Label label)
        {
            this.label = label;

            // one line, cut off at the edge
            label.style.whiteSpace = WhiteSpace.NoWrap;
            // Overflow must be hidden for the ellipsis to show.
            label.style.overflow = Overflow.Hidden;
            label.style.textOverflow = TextOverflow.Ellipsis;

            // the word runs past the parent's edge while it is being read
            if (label.parent != null) label.parent.style.overflow = Overflow.Hidden;
        }

        /// <summary>
        /// Call every frame, after the button has been laid out, because its
        /// width is measured against the width its parent has.
        /// </summary>
        public void Tick(bool chosen, float now)
        {
            // The room the label has is its parent's content width less its own margins.
            float window = label.parent != null ? label.parent.contentRect.width - label.resolvedStyle.marginLeft - label.resolvedStyle.marginRight : 0f;
            // Along is how many pixels the text is wider than its room; anything not chosen,
            // unlaid out or empty gives zero.
            float along = chosen && window > 0f && !string.IsNullOrEmpty(label.text) ? Natural() - window : 0f;

            // Up to two pixels of excess is not worth scrolling, and the ellipsis covers it.
            if (along <= 2f)
            {
                // put the label back the way the stylesheet laid it out
                if (since < 0f) return;
                since = -1f;

                label.style.width = StyleKeyword.Null;
                label.style.translate = StyleKeyword.Null;
                label.style.textOverflow = TextOverflow.Ellipsis;
                return;
            }
            if (since < 0f) since = now;

            // wider than its parent, so that the word sweeps by while the button
            // stays where it was put
            label.style.width = window + along;
            label.style.textOverflow = TextOverflow.Clip;
            // The travel time is the excess over Speed; 96 pixels too wide takes two seconds each
            // way.
            label.style.translate = new Translate(-along * Along(now - since, along / Speed), 0);
        }

        /// <summary>
        /// Letter spacing and padding are added by hand on top of the measured text.
        /// </summary>
        float Natural() => label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x
                         + label.resolvedStyle.letterSpacing * label.text.Length
                         + label.resolvedStyle.paddingLeft + label.resolvedStyle.paddingRight;

        /// <summary>Where along its travel the word is at time <paramref name="t"/>, between 0 and 1.</summary>
        /// <remarks>
        /// It rests at the start, eases to the end, rests there, and eases back.
        /// </remarks>
        public static float Along(float t, float travel)
        {
            // A full cycle is two rests and two trips; with a two second trip it is 6.6 seconds.
            float period = 2f * (Pause + travel);
            float phase = Mathf.Repeat(t, period);
            if (phase < Pause) return 0f;
            if (phase < Pause + travel) return Mathf.SmoothStep(0f, 1f, (phase - Pause) / travel);
            // 2.6 is two Pauses, the end of the rest at the far side.
            if (phase < 2.6f + travel) return 1f;
            return Mathf.SmoothStep(1f, 0f, (phase - 2.6f - travel) / travel);
        }
    }
}
