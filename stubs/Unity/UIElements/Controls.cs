// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the controls. Text elements keep and
// measure their text; a Button calls clicked (and its Clickable's handlers) when a click or a
// submit reaches it (a click on one of its children too); fields keep a value, send ChangeEvent<T>
// when it changes (while on a panel) and clamp to their range; a Toggle flips on a click; a
// ScrollView moves its content by its scroll offset, which its scrollers and the mouse wheel drive.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public partial class TemplateContainer : VisualElement
    {
        public TemplateContainer() {}
    }

    public partial class BindableElement : VisualElement
    {
    }

    public partial interface ITextSelection
    {
    }

    public partial class TextElement : BindableElement
    {
        string shown = "";

        public string text
        {
            get => shown;
            set
            {
                value ??= "";
                if (value == shown) return;
                shown = value;
                Relayout();
            }
        }

        public bool enableRichText { get; set; } = true;
        public bool displayTooltipWhenElided { get; set; } = true;
        public bool parseEscapeSequences { get; set; }
        /// <summary>
        /// Always null in this stub, while Unity's TextElement gives its selection state here.
        /// </summary>
        public ITextSelection selection => null;

        /// <summary>The size the text takes at this element's font size: an average glyph is 0.55 em wide, a line 1.2 em high.</summary>
        public Vector2 MeasureTextSize(string t, float w, VisualElement.MeasureMode wm, float h, VisualElement.MeasureMode hm)
        {
            var r = resolvedStyle;
            if (string.IsNullOrEmpty(t)) return new Vector2(0, r.fontSize * 1.2f);
            if (enableRichText) t = Regex.Replace(t, "<[^>]*>", "");
            float widest = 0;
            var lines = t.Split('\n');
            // Each line is measured at a fixed width per character with no wrapping at w. Unity
            // shapes the text with the font's glyph metrics and wraps it when white-space allows.
            foreach (var line in lines) widest = Math.Max(widest, line.Length * (r.fontSize * 0.55f + r.letterSpacing));
            var size = new Vector2(widest, lines.Length * r.fontSize * 1.2f);
            if (wm == VisualElement.MeasureMode.Exactly) size.x = w;
            else if (wm == VisualElement.MeasureMode.AtMost) size.x = Math.Min(size.x, w);
            if (hm == VisualElement.MeasureMode.Exactly) size.y = h;
            else if (hm == VisualElement.MeasureMode.AtMost) size.y = Math.Min(size.y, h);
            return size;
        }

        /// <summary>True when the text runs wider than the box and is cut with an ellipsis.</summary>
        public bool isElided => resolvedStyle.textOverflow == TextOverflow.Ellipsis && MeasureTextSize(shown, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined).x > contentRect.width;

        protected internal override Vector2 MeasureContent()
        {
            var own = base.MeasureContent();
            if (shown.Length == 0) return own;
            var words = MeasureTextSize(shown, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined);
            return new Vector2(Math.Max(own.x, words.x), Math.Max(own.y, words.y));
        }
    }

    public partial class Label : TextElement
    {
        public Label() {}
        public Label(string t) { text = t; }
    }

    /// <summary>What a button does when clicked.</summary>
    public partial class Clickable
    {
        public Clickable() {}
        public Clickable(Action a) { clicked += a; }
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;

        internal void Invoke(EventBase e)
        {
            clickedWithEventInfo?.Invoke(e);
            clicked?.Invoke();
        }
    }

    public partial class Button : TextElement
    {
        Clickable press = new Clickable();

        public Button()
        {
            focusable = true;
            // A click on a label inside the button bubbles up to it, as Unity's Clickable hears it.
            RegisterCallback<ClickEvent>(e => { if (e.target != this && enabledInHierarchy) press.Invoke(e); });
        }
        public Button(Action a) : this() { clicked += a; }

        public event Action clicked
        {
            add => press.clicked += value;
            remove => press.clicked -= value;
        }

        public Clickable clickable { get => press; set => press = value ?? new Clickable(); }
        public Background iconImage { get; set; }

        public override void HandleEvent(EventBase e)
        {
            // Unity's Clickable reacts to pointer down and up through its manipulator. Here only a
            // ClickEvent or NavigationSubmitEvent reaching the enabled button invokes it.
            if ((e is ClickEvent || e is NavigationSubmitEvent) && enabledInHierarchy) press.Invoke(e);
        }
    }

    public partial class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; }
        public Color tintColor { get; set; } = new Color(1, 1, 1, 1);
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
        public Rect sourceRect { get; set; }
    }

    public partial class ScrollView : VisualElement
    {
        readonly VisualElement viewport = new VisualElement { name = "unity-content-viewport" };
        readonly VisualElement content = new VisualElement { name = "unity-content-container", unbounded = true };
        readonly Scroller vertical = new Scroller { name = "unity-vertical-scroller" };
        readonly Scroller horizontal = new Scroller { name = "unity-horizontal-scroller" };
        ScrollViewMode scrollMode;

        public ScrollView() : this(ScrollViewMode.Vertical) {}

        public ScrollView(ScrollViewMode m)
        {
            viewport.style.flexGrow = 1;
            viewport.style.overflow = Overflow.Hidden;
            viewport.hierarchy.Add(content);
            hierarchy.Add(viewport);
            foreach (var s in new[] { vertical, horizontal })
            {
                // The scrollers take no room: they only carry the offset.
                s.style.position = Position.Absolute;
                // The scrollers stay hidden whatever verticalScrollerVisibility and
                // horizontalScrollerVisibility say, where Unity shows them by those settings and
                // the content size.
                s.style.display = DisplayStyle.None;
                hierarchy.Add(s);
            }
            vertical.valueChanged += v => scrollOffset = new Vector2(scrollOffset.x, v);
            horizontal.valueChanged += v => scrollOffset = new Vector2(v, scrollOffset.y);
            mode = m;
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport => viewport;
        public Scroller verticalScroller => vertical;
        public Scroller horizontalScroller => horizontal;
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public float scrollDecelerationRate { get; set; } = 0.135f;
        public float elasticity { get; set; } = 0.1f;
        public float mouseWheelScrollSize { get; set; } = 18;
        public float verticalPageSize { get; set; } = -1;

        public ScrollViewMode mode
        {
            get => scrollMode;
            set
            {
                scrollMode = value;
                viewport.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            }
        }

        /// <summary>How far the content is scrolled, kept within the content's overhang once laid out.</summary>
        public Vector2 scrollOffset
        {
            get => viewport.scroll;
            set
            {
                var v = new Vector2(Math.Max(0, Math.Min(value.x, MaxOffset.x)), Math.Max(0, Math.Min(value.y, MaxOffset.y)));
                if (float.IsNaN(v.x)) v.x = 0;
                if (float.IsNaN(v.y)) v.y = 0;
                if (v == viewport.scroll) return;
                viewport.scroll = v;
                Relayout();
                vertical.Follow(v.y);
                horizontal.Follow(v.x);
            }
        }

        /// <summary>The content's overhang past the viewport (unbounded before the first layout).</summary>
        Vector2 MaxOffset => viewport.layoutRect.height <= 0 && viewport.layoutRect.width <= 0
            ? new Vector2(float.MaxValue, float.MaxValue)
            : new Vector2(Math.Max(0, content.layoutRect.width - viewport.layoutRect.width), Math.Max(0, content.layoutRect.height - viewport.layoutRect.height));

        internal override void LaidOut()
        {
            var max = MaxOffset;
            vertical.highValue = max.y;
            horizontal.highValue = max.x;
            if (viewport.scroll.x > max.x || viewport.scroll.y > max.y) scrollOffset = viewport.scroll;
        }

        /// <summary>Scrolls the least that shows the whole of <paramref name="c"/>.</summary>
        public void ScrollTo(VisualElement c)
        {
            if (c == null || !content.Contains(c)) return;
            var box = c.worldBound;
            var inside = content.worldBound;
            float top = box.y - inside.y, left = box.x - inside.x;
            var offset = scrollOffset;
            float viewH = viewport.layoutRect.height, viewW = viewport.layoutRect.width;
            if (top < offset.y) offset.y = top;
            else if (top + box.height > offset.y + viewH) offset.y = top + box.height - viewH;
            if (left < offset.x) offset.x = left;
            else if (left + box.width > offset.x + viewW) offset.x = left + box.width - viewW;
            scrollOffset = offset;
        }

        public override void HandleEvent(EventBase e)
        {
            if (e is WheelEvent wheel)
            {
                var d = wheel.delta;
                scrollOffset += scrollMode == ScrollViewMode.Horizontal ? new Vector2(d.y * mouseWheelScrollSize, 0) : new Vector2(d.x * mouseWheelScrollSize, d.y * mouseWheelScrollSize);
            }
        }
    }

    public partial class Scroller : VisualElement
    {
        float at, low, high;
        readonly Slider bar = new Slider();

        public Scroller() { hierarchy.Add(bar); }

        public float value
        {
            get => at;
            set
            {
                float v = Math.Max(low, Math.Min(value, high));
                if (v == at) return;
                at = v;
                bar.SetValueWithoutNotify(v);
                valueChanged?.Invoke(v);
            }
        }

        /// <summary>Takes the scroll view's offset as its value, telling valueChanged when it moved.</summary>
        internal void Follow(float v)
        {
            if (v == at) return;
            at = v;
            bar.SetValueWithoutNotify(v);
            valueChanged?.Invoke(v);
        }
        public float highValue { get => high; set { high = value; bar.highValue = value; if (at > high) this.value = high; } }
        public float lowValue { get => low; set { low = value; bar.lowValue = value; if (at < low) this.value = low; } }
        public Slider slider => bar;
        public event Action<float> valueChanged;
    }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; } void SetValueWithoutNotify(T v);
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> c, EventCallback<ChangeEvent<T>> cb)
        {
            if (!(c is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(cb);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> c, EventCallback<ChangeEvent<T>> cb)
        {
            if (!(c is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(cb);
            return true;
        }
    }

    public partial class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        TValueType current;
        Label caption;

        public BaseField() { focusable = true; }

        /// <summary>Setting a different value tells ChangeEvent callbacks (while on a panel).</summary>
        public TValueType value
        {
            get => current;
            set
            {
                var next = Clean(value);
                if (EqualityComparer<TValueType>.Default.Equals(current, next)) return;
                var old = current;
                SetValueWithoutNotify(next);
                if (attachedPanel == null) return;
                using (var e = ChangeEvent<TValueType>.GetPooled(old, next)) Events.Dispatch(e, this);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType v)
        {
            current = Clean(v);
            Relayout();
        }

        /// <summary>The value a field keeps for the one given (a slider keeps it in range).</summary>
        internal virtual TValueType Clean(TValueType v) => v;

        public string label
        {
            get => caption?.text;
            set
            {
                if (string.IsNullOrEmpty(value)) { caption?.RemoveFromHierarchy(); caption = null; return; }
                if (caption == null)
                {
                    caption = new Label();
                    caption.AddToClassList("unity-base-field__label");
                    hierarchy.Insert(0, caption);
                }
                caption.text = value;
            }
        }

        public Label labelElement => caption;
    }

    public partial class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        public bool isReadOnly { get; set; }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public string text => value?.ToString() ?? "";
        public void SelectAll() => SelectRange(0, text.Length);
        public bool isDelayed { get; set; }
        /// <summary>
        /// Both stay null here, where Unity's text fields give selection and editing objects.
        /// </summary>
        public TextSelection textSelection => null;
        public TextEdition textEdition => null;
        public bool hideMobileInput { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool autoCorrection { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public char maskChar { get; set; } = '*';
        public void SelectRange(int a, int b) { selectIndex = a; cursorIndex = b; }

        protected internal override Vector2 MeasureContent()
        {
            var r = resolvedStyle;
            // Width is the character count (at least one) times 0.55 em, with no multiline
            // handling or password mask, rather than Unity's font-based measure.
            return new Vector2(Math.Max(1, text.Length) * r.fontSize * 0.55f, r.fontSize * 1.2f);
        }
    }

    public partial class TextSelection
    {
    }

    public partial class TextEdition
    {
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
        public TextField(string l) : this() { label = l; }
        public TextField(int m, bool ml, bool pw, char mc) : this() { maxLength = m; multiline = ml; isPasswordField = pw; maskChar = mc; }
        public bool multiline { get; set; }

        internal override string Clean(string v)
        {
            v ??= "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }

    public partial class BaseSlider<TValueType> : BaseField<TValueType>
    {
        TValueType low, high;

        public TValueType lowValue { get => low; set { low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => high; set { high = value; SetValueWithoutNotify(this.value); } }
        public bool showInputField { get; set; }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool inverted { get; set; }

        /// <summary>Keeps the value between the two ends, whichever is larger.</summary>
        internal override TValueType Clean(TValueType v)
        {
            var c = Comparer<TValueType>.Default;
            TValueType min = c.Compare(low, high) <= 0 ? low : high, max = c.Compare(low, high) <= 0 ? high : low;
            return c.Compare(v, min) < 0 ? min : c.Compare(v, max) > 0 ? max : v;
        }
    }

    public partial class Slider : BaseSlider<float>
    {
        public Slider() : this(0, 10) {}
        public Slider(float a, float b) { lowValue = a; highValue = b; }
        public Slider(string l, float a, float b) : this(a, b) { label = l; }
    }

    public partial class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(0, 10) {}
        public SliderInt(int a, int b) { lowValue = a; highValue = b; }
    }

    public partial class Toggle : BaseField<bool>
    {
        readonly Label words = new Label();

        public Toggle() { hierarchy.Add(words); }
        public Toggle(string l) : this() { label = l; }
        public string text { get => words.text; set => words.text = value; }

        public override void HandleEvent(EventBase e)
        {
            if ((e is ClickEvent || e is NavigationSubmitEvent) && enabledInHierarchy) value = !value;
        }
    }

    public partial class DropdownField : BaseField<string>
    {
        public DropdownField() {}
        public List<string> choices { get; set; } = new List<string>();
        public int index
        {
            get => choices?.IndexOf(value) ?? -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public partial class ProgressBar : VisualElement {}
    public partial class Foldout : BindableElement {}
    public partial class ListView : VisualElement {}
    public partial class Box : VisualElement {}
    public partial class IMGUIContainer : VisualElement {}
    public partial class PopupWindow : TextElement {}
    public partial class RadioButton : BaseField<bool> {}
    public partial class RadioButtonGroup : BaseField<int> {}
    public partial class GroupBox : BindableElement {}
    public partial class TwoPaneSplitView : VisualElement {}
    public partial class TabView : VisualElement {}
    public partial class Tab : VisualElement {}

    public partial class UxmlElementAttribute : System.Attribute
    {
        public UxmlElementAttribute(params object[] a) {}
    }

    public partial class UxmlAttribute : System.Attribute
    {
        public UxmlAttribute(params object[] a) {}
    }
}
