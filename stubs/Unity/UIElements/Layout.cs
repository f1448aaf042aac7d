// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): layout from the kept style values. A
// plain flexbox: children flow in a column (or a row), sized by their width/height (pixels or
// percent), else by their content (text is measured from its length and font size); flex-grow
// shares the room left, flex-shrink takes back an overflow; justify/align place them; absolute
// children sit at their left/top/right/bottom. Margins, padding and border widths count.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        internal Rect layoutRect;
        /// <summary>The rect last told to GeometryChanged callbacks.</summary>
        internal Rect reportedRect = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
        /// <summary>Set on a scroll view's content: it may run longer than its box along the main axis.</summary>
        internal bool unbounded;
        /// <summary>How far a scroll view's viewport has moved its content.</summary>
        internal Vector2 scroll;
        internal bool stylesResolved;

        public Rect layout => layoutRect;
        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                float l = r.borderLeftWidth + r.paddingLeft, t = r.borderTopWidth + r.paddingTop;
                return new Rect(l, t, Math.Max(0, layoutRect.width - l - r.borderRightWidth - r.paddingRight), Math.Max(0, layoutRect.height - t - r.borderBottomWidth - r.paddingBottom));
            }
        }
        public Rect paddingRect
        {
            get
            {
                var r = resolvedStyle;
                return new Rect(r.borderLeftWidth, r.borderTopWidth, Math.Max(0, layoutRect.width - r.borderLeftWidth - r.borderRightWidth), Math.Max(0, layoutRect.height - r.borderTopWidth - r.borderBottomWidth));
            }
        }

        /// <summary>The layout rect moved by the translate and scaled about the transform origin.</summary>
        public Rect localBound
        {
            get
            {
                // The stub leaves rotation out, unlike Unity, whose localBound and worldBound take
                // the element's rotate into the box they return; a rotated element here gets the
                // box of its unrotated rect.
                var r = resolvedStyle;
                Vector3 t = r.translate, s = r.scale.value, o = r.transformOrigin;
                return new Rect(layoutRect.x + t.x + o.x * (1 - s.x), layoutRect.y + t.y + o.y * (1 - s.y), layoutRect.width * s.x, layoutRect.height * s.y);
            }
        }

        /// <summary>The element's bounds in panel space.</summary>
        public Rect worldBound
        {
            get
            {
                var b = localBound;
                for (var p = hierarchyParent; p != null; p = p.hierarchyParent)
                {
                    var pb = p.localBound;
                    var ps = p.resolvedStyle.scale.value;
                    b = new Rect(pb.x + b.x * ps.x, pb.y + b.y * ps.y, b.width * ps.x, b.height * ps.y);
                }
                return b;
            }
        }

        /// <summary>
        /// The stub builds this matrix back from worldBound, so it carries only scale and
        /// translation and no rotation, unlike Unity's worldTransform.
        /// </summary>
        public Matrix4x4 worldTransform
        {
            get
            {
                var b = worldBound;
                var m = new Matrix4x4();
                m.m00 = layoutRect.width > 0 ? b.width / layoutRect.width : 1;
                m.m11 = layoutRect.height > 0 ? b.height / layoutRect.height : 1;
                m.m22 = 1; m.m33 = 1;
                m.m03 = b.x; m.m13 = b.y;
                return m;
            }
        }

        /// <summary>Displayed: neither it nor an ancestor has display none or is hidden.</summary>
        internal bool Shown
        {
            get
            {
                if (resolvedStyle.visibility != Visibility.Visible) return false;
                for (var e = this; e != null; e = e.hierarchyParent) if (e.inlineStyle.display.keyword == StyleKeyword.Undefined && e.inlineStyle.display.value == DisplayStyle.None) return false;
                return true;
            }
        }

        bool Displayed => !(inlineStyle.display.keyword == StyleKeyword.Undefined && inlineStyle.display.value == DisplayStyle.None);
        bool Absolute => inlineStyle.position.keyword == StyleKeyword.Undefined && inlineStyle.position.value == Position.Absolute;

        internal void Relayout()
        {
            if (attachedPanel != null) attachedPanel.layoutWanted = true;
        }

        internal void StyleChanged(string property) => Relayout();

        internal void StylesChanged()
        {
            stylesResolved = false;
            foreach (var c in children) c.StylesChanged();
            Relayout();
        }

        /// <summary>The size the content asks for (without padding or border) when nothing constrains it.</summary>
        protected internal virtual Vector2 MeasureContent()
        {
            bool row = IsRow;
            float main = 0, cross = 0;
            foreach (var c in children)
            {
                if (!c.Displayed || c.Absolute) continue;
                var size = c.Measure();
                var r = c.resolvedStyle;
                float w = size.x + r.marginLeft + r.marginRight, h = size.y + r.marginTop + r.marginBottom;
                if (row) { main += w; cross = Math.Max(cross, h); }
                else { main += h; cross = Math.Max(cross, w); }
            }
            return row ? new Vector2(main, cross) : new Vector2(cross, main);
        }

        bool IsRow
        {
            get
            {
                var d = resolvedStyle.flexDirection;
                return d == FlexDirection.Row || d == FlexDirection.RowReverse;
            }
        }

        /// <summary>The border-box size: set sizes in pixels, else the content's.</summary>
        internal Vector2 Measure()
        {
            if (!Displayed) return Vector2.zero;
            var r = resolvedStyle;
            var s = inlineStyle;
            bool fixedW = ResolvedStyle.IsSet(s.width) && s.width.value.unit == LengthUnit.Pixel;
            bool fixedH = ResolvedStyle.IsSet(s.height) && s.height.value.unit == LengthUnit.Pixel;
            Vector2 content = fixedW && fixedH ? Vector2.zero : MeasureContent();
            float w = fixedW ? s.width.value.value : content.x + r.paddingLeft + r.paddingRight + r.borderLeftWidth + r.borderRightWidth;
            float h = fixedH ? s.height.value.value : content.y + r.paddingTop + r.paddingBottom + r.borderTopWidth + r.borderBottomWidth;
            return new Vector2(Clamp(w, s.minWidth, s.maxWidth, 0), Clamp(h, s.minHeight, s.maxHeight, 0));
        }

        static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            if (ResolvedStyle.IsSet(max)) v = Math.Min(v, max.value.Of(basis));
            if (ResolvedStyle.IsSet(min)) v = Math.Max(v, min.value.Of(basis));
            return Math.Max(0, v);
        }

        /// <summary>Places the element at <paramref name="rect"/> (in its parent's space) and lays out its children.</summary>
        internal void Arrange(Rect rect)
        {
            layoutRect = rect;
            if (!Displayed) return;
            var r = resolvedStyle;
            var s = inlineStyle;
            float padL = r.borderLeftWidth + r.paddingLeft, padT = r.borderTopWidth + r.paddingTop;
            float innerW = Math.Max(0, rect.width - padL - r.borderRightWidth - r.paddingRight);
            float innerH = Math.Max(0, rect.height - padT - r.borderBottomWidth - r.paddingBottom);
            bool row = IsRow;
            float innerMain = row ? innerW : innerH, innerCross = row ? innerH : innerW;

            // All flowing children go on a single line and flexWrap is never read, unlike Unity,
            // where a wrapping container starts a new line once its children overflow the main
            // axis.
            var flow = new List<VisualElement>();
            foreach (var c in children) if (c.Displayed && !c.Absolute) flow.Add(c);
            int n = flow.Count;
            var main = new float[n];
            var cross = new float[n];
            var before = new float[n];
            var after = new float[n];
            float used = 0, grow = 0, shrink = 0;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cr = c.resolvedStyle;
                var cs = c.inlineStyle;
                var natural = c.Measure();
                StyleLength mainLength = row ? cs.width : cs.height, crossLength = row ? cs.height : cs.width;
                before[i] = row ? cr.marginLeft : cr.marginTop;
                after[i] = row ? cr.marginRight : cr.marginBottom;
                float crossMargins = row ? cr.marginTop + cr.marginBottom : cr.marginLeft + cr.marginRight;
                if (ResolvedStyle.IsSet(cs.flexBasis)) main[i] = cs.flexBasis.value.Of(innerMain);
                else main[i] = ResolvedStyle.IsSet(mainLength) ? mainLength.value.Of(innerMain) : (row ? natural.x : natural.y);
                var align = cr.alignSelf == Align.Auto ? r.alignItems : cr.alignSelf;
                if (ResolvedStyle.IsSet(crossLength)) cross[i] = crossLength.value.Of(innerCross);
                else cross[i] = align == Align.Stretch ? Math.Max(0, innerCross - crossMargins) : (row ? natural.y : natural.x);
                used += main[i] + before[i] + after[i];
                if (!c.unbounded)
                {
                    grow += cr.flexGrow;
                    shrink += cr.flexShrink * main[i];
                }
            }

            float free = innerMain - used;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cr = c.resolvedStyle;
                if (c.unbounded) { main[i] = Math.Max(main[i], innerMain - before[i] - after[i]); continue; }
                if (free > 0 && grow > 0) main[i] += free * cr.flexGrow / grow;
                else if (free < 0 && shrink > 0) main[i] = Math.Max(0, main[i] + free * cr.flexShrink * main[i] / shrink);
                var cs = c.inlineStyle;
                main[i] = row ? Clamp(main[i], cs.minWidth, cs.maxWidth, innerMain) : Clamp(main[i], cs.minHeight, cs.maxHeight, innerMain);
                cross[i] = row ? Clamp(cross[i], cs.minHeight, cs.maxHeight, innerCross) : Clamp(cross[i], cs.minWidth, cs.maxWidth, innerCross);
            }

            float total = 0;
            for (int i = 0; i < n; i++) total += main[i] + before[i] + after[i];
            float left = Math.Max(0, innerMain - total), start = 0, gap = 0;
            switch (r.justifyContent)
            {
                case Justify.Center: start = left / 2; break;
                case Justify.FlexEnd: start = left; break;
                case Justify.SpaceBetween: gap = n > 1 ? left / (n - 1) : 0; break;
                case Justify.SpaceAround: gap = n > 0 ? left / n : 0; start = gap / 2; break;
                case Justify.SpaceEvenly: gap = left / (n + 1); start = gap; break;
            }

            // Children are placed in child order even for RowReverse and ColumnReverse, which
            // IsRow only uses to pick the axis, unlike Unity, which lays a reversed container's
            // children out from its far end in reverse order.
            float at = start;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cr = c.resolvedStyle;
                at += before[i];
                var align = cr.alignSelf == Align.Auto ? r.alignItems : cr.alignSelf;
                float crossBefore = row ? cr.marginTop : cr.marginLeft, crossAfter = row ? cr.marginBottom : cr.marginRight;
                float offset = crossBefore;
                if (align == Align.Center) offset = crossBefore + (innerCross - crossBefore - crossAfter - cross[i]) / 2;
                else if (align == Align.FlexEnd) offset = innerCross - crossAfter - cross[i];
                var place = row ? new Rect(padL + at, padT + offset, main[i], cross[i]) : new Rect(padL + offset, padT + at, cross[i], main[i]);
                place.position -= scroll;
                // A relative element is moved by its own left/top without taking room from the others.
                var cs = c.inlineStyle;
                // The stub moves a relative child only by left and top and never reads right or
                // bottom here, unlike Unity, which shifts a relative element by right or bottom
                // when left or top is not set.
                if (ResolvedStyle.IsSet(cs.left)) place.x += cs.left.value.Of(innerW);
                if (ResolvedStyle.IsSet(cs.top)) place.y += cs.top.value.Of(innerH);
                c.Arrange(place);
                at += main[i] + after[i] + gap;
            }

            // Absolute children are placed against the padding box.
            float boxW = Math.Max(0, rect.width - r.borderLeftWidth - r.borderRightWidth), boxH = Math.Max(0, rect.height - r.borderTopWidth - r.borderBottomWidth);
            foreach (var c in children)
            {
                if (!c.Displayed || !c.Absolute) continue;
                var cs = c.inlineStyle;
                var cr = c.resolvedStyle;
                var natural = c.Measure();
                bool hasL = ResolvedStyle.IsSet(cs.left), hasR = ResolvedStyle.IsSet(cs.right), hasT = ResolvedStyle.IsSet(cs.top), hasB = ResolvedStyle.IsSet(cs.bottom);
                float l = hasL ? cs.left.value.Of(boxW) : 0, rr = hasR ? cs.right.value.Of(boxW) : 0;
                float t = hasT ? cs.top.value.Of(boxH) : 0, b = hasB ? cs.bottom.value.Of(boxH) : 0;
                float w = ResolvedStyle.IsSet(cs.width) ? cs.width.value.Of(boxW) : hasL && hasR ? boxW - l - rr - cr.marginLeft - cr.marginRight : natural.x;
                float h = ResolvedStyle.IsSet(cs.height) ? cs.height.value.Of(boxH) : hasT && hasB ? boxH - t - b - cr.marginTop - cr.marginBottom : natural.y;
                w = Clamp(w, cs.minWidth, cs.maxWidth, boxW);
                h = Clamp(h, cs.minHeight, cs.maxHeight, boxH);
                float x = hasL ? l + cr.marginLeft : hasR ? boxW - rr - cr.marginRight - w : padL - r.borderLeftWidth + cr.marginLeft;
                float y = hasT ? t + cr.marginTop : hasB ? boxH - b - cr.marginBottom - h : padT - r.borderTopWidth + cr.marginTop;
                c.Arrange(new Rect(r.borderLeftWidth + x, r.borderTopWidth + y, w, h));
            }
            LaidOut();
        }

        /// <summary>Called after the children have their places (a scroll view fits its scrollers here).</summary>
        internal virtual void LaidOut() {}

        /// <summary>Collects the elements whose rect moved since they were last told.</summary>
        internal void CollectMoved(List<VisualElement> moved)
        {
            if (!RectsEqual(reportedRect, layoutRect)) moved.Add(this);
            if (!Displayed) return;
            foreach (var c in children) c.CollectMoved(moved);
        }

        static bool RectsEqual(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
    }
}
