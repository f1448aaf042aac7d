// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): style values. Each Style* value carries
// a keyword (Undefined = the value is set; Null = not set). An element's inline style (IStyle) keeps
// every value set on it and reads back Null for the others; setting one lays the panel out again.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    interface IStyleValue
    {
        StyleKeyword keyword { get; set; }
    }

    public partial struct StyleEnum<T> : IStyleValue where T : struct, IConvertible
    {
        T v; StyleKeyword k;
        public StyleEnum(T v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { v = default; this.k = k; }
        public T value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.k == b.k && EqualityComparer<T>.Default.Equals(a.v, b.v);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => v.GetHashCode() ^ (int)k;
        public override string ToString() => k == StyleKeyword.Undefined ? v.ToString() : k.ToString();
    }

    public partial struct StyleList<T> : IStyleValue
    {
        List<T> v; StyleKeyword k;
        public StyleList(List<T> v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleList(StyleKeyword k) { v = null; this.k = k; }
        public List<T> value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
        public static implicit operator StyleList<T>(StyleKeyword k) => new StyleList<T>(k);
    }

    public partial struct StyleLength : IStyleValue
    {
        /// <summary>
        /// Only StyleEnum defines ==, Equals, GetHashCode and ToString here. This and the other
        /// Style* structs have no == operator and fall back to default struct equality, unlike
        /// Unity, which defines these members on each style struct.
        /// </summary>
        Length v; StyleKeyword k;
        public StyleLength(Length v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleLength(float v) : this(new Length(v)) {}
        public StyleLength(StyleKeyword k) { v = default; this.k = k; }
        public Length value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }
    public partial struct StyleFloat : IStyleValue
    {
        float v; StyleKeyword k;
        public StyleFloat(float v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { v = default; this.k = k; }
        public float value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }
    public partial struct StyleInt : IStyleValue
    {
        int v; StyleKeyword k;
        public StyleInt(int v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { v = default; this.k = k; }
        public int value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }
    public partial struct StyleColor : IStyleValue
    {
        Color v; StyleKeyword k;
        public StyleColor(Color v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { v = default; this.k = k; }
        public Color value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }
    public partial struct StyleBackground : IStyleValue
    {
        Background v; StyleKeyword k;
        public StyleBackground(Background v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) {}
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) {}
        public StyleBackground(StyleKeyword k) { v = default; this.k = k; }
        public Background value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }
    public partial struct StyleTranslate : IStyleValue
    {
        Translate v; StyleKeyword k;
        public StyleTranslate(Translate v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { v = default; this.k = k; }
        public Translate value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }
    public partial struct StyleScale : IStyleValue
    {
        Scale v; StyleKeyword k;
        public StyleScale(Scale v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { v = default; this.k = k; }
        public Scale value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }
    public partial struct StyleRotate : IStyleValue
    {
        Rotate v; StyleKeyword k;
        public StyleRotate(Rotate v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { v = default; this.k = k; }
        public Rotate value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }
    public partial struct StyleTransformOrigin : IStyleValue
    {
        TransformOrigin v; StyleKeyword k;
        public StyleTransformOrigin(TransformOrigin v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { v = default; this.k = k; }
        public TransformOrigin value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }
    public partial struct StyleFont : IStyleValue
    {
        Font v; StyleKeyword k;
        public StyleFont(Font v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { v = default; this.k = k; }
        public Font value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
    }
    public partial struct StyleFontDefinition : IStyleValue
    {
        FontDefinition v; StyleKeyword k;
        public StyleFontDefinition(FontDefinition v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font f) : this(FontDefinition.FromFont(f)) {}
        public StyleFontDefinition(StyleKeyword k) { v = default; this.k = k; }
        public FontDefinition value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
    }
    public partial struct StyleCursor : IStyleValue
    {
        Cursor v; StyleKeyword k;
        public StyleCursor(Cursor v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleCursor(StyleKeyword k) { v = default; this.k = k; }
        public Cursor value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        /// <summary>
        /// There is no implicit conversion from Cursor here, unlike Unity, which has one.
        /// </summary>
        public static implicit operator StyleCursor(StyleKeyword k) => new StyleCursor(k);
    }
    public partial struct StyleTextShadow : IStyleValue
    {
        TextShadow v; StyleKeyword k;
        public StyleTextShadow(TextShadow v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword k) { v = default; this.k = k; }
        public TextShadow value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
    }
    public partial struct StyleBackgroundPosition : IStyleValue
    {
        BackgroundPosition v; StyleKeyword k;
        public StyleBackgroundPosition(BackgroundPosition v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { v = default; this.k = k; }
        public BackgroundPosition value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
    }
    public partial struct StyleBackgroundRepeat : IStyleValue
    {
        BackgroundRepeat v; StyleKeyword k;
        public StyleBackgroundRepeat(BackgroundRepeat v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword k) { v = default; this.k = k; }
        public BackgroundRepeat value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
    }
    public partial struct StyleBackgroundSize : IStyleValue
    {
        BackgroundSize v; StyleKeyword k;
        public StyleBackgroundSize(BackgroundSize v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { v = default; this.k = k; }
        public BackgroundSize value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
    }
    public partial struct StyleRatio : IStyleValue
    {
        float v; StyleKeyword k;
        public StyleRatio(float v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleRatio(StyleKeyword k) { v = default; this.k = k; }
        public float value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleRatio(StyleKeyword k) => new StyleRatio(k);
    }
    public partial struct StyleMaterialDefinition : IStyleValue
    {
        Material v; StyleKeyword k;
        public StyleMaterialDefinition(Material v) { this.v = v; k = StyleKeyword.Undefined; }
        public StyleMaterialDefinition(StyleKeyword k) { v = default; this.k = k; }
        public Material value { get => v; set { v = value; k = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => k; set => k = value; }
        public static implicit operator StyleMaterialDefinition(StyleKeyword k) => new StyleMaterialDefinition(k);
    }

    /// <summary>The style set on one element in code or in its UXML style attribute.</summary>
    sealed class InlineStyle : IStyle
    {
        readonly VisualElement owner;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement o) { owner = o; }

        internal bool Has(string n) => values.ContainsKey(n);

        T Get<T>(string n) where T : struct, IStyleValue
        {
            if (values.TryGetValue(n, out var v)) return (T)v;
            var unset = new T();
            unset.keyword = StyleKeyword.Null;
            return unset;
        }

        void Set<T>(string n, T v) where T : struct, IStyleValue
        {
            if (v.keyword == StyleKeyword.Null) values.Remove(n);
            else values[n] = v;
            // Every set reports a change to the owner, even one that stores the same value again.
            // Unity's inline style reports no change when the new value equals the one already
            // set.
            owner.StyleChanged(n);
        }

        public StyleEnum<Align> alignContent { get => Get<StyleEnum<Align>>(nameof(alignContent)); set => Set(nameof(alignContent), value); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(nameof(alignItems)); set => Set(nameof(alignItems), value); }
        public StyleEnum<Align> alignSelf { get => Get<StyleEnum<Align>>(nameof(alignSelf)); set => Set(nameof(alignSelf), value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(nameof(backgroundColor)); set => Set(nameof(backgroundColor), value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(nameof(backgroundImage)); set => Set(nameof(backgroundImage), value); }
        public StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(nameof(backgroundPositionX)); set => Set(nameof(backgroundPositionX), value); }
        public StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(nameof(backgroundPositionY)); set => Set(nameof(backgroundPositionY), value); }
        public StyleBackgroundRepeat backgroundRepeat { get => Get<StyleBackgroundRepeat>(nameof(backgroundRepeat)); set => Set(nameof(backgroundRepeat), value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(nameof(backgroundSize)); set => Set(nameof(backgroundSize), value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(nameof(borderBottomColor)); set => Set(nameof(borderBottomColor), value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(nameof(borderBottomLeftRadius)); set => Set(nameof(borderBottomLeftRadius), value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(nameof(borderBottomRightRadius)); set => Set(nameof(borderBottomRightRadius), value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(nameof(borderBottomWidth)); set => Set(nameof(borderBottomWidth), value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(nameof(borderLeftColor)); set => Set(nameof(borderLeftColor), value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(nameof(borderLeftWidth)); set => Set(nameof(borderLeftWidth), value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(nameof(borderRightColor)); set => Set(nameof(borderRightColor), value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(nameof(borderRightWidth)); set => Set(nameof(borderRightWidth), value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(nameof(borderTopColor)); set => Set(nameof(borderTopColor), value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(nameof(borderTopLeftRadius)); set => Set(nameof(borderTopLeftRadius), value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(nameof(borderTopRightRadius)); set => Set(nameof(borderTopRightRadius), value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(nameof(borderTopWidth)); set => Set(nameof(borderTopWidth), value); }
        public StyleLength bottom { get => Get<StyleLength>(nameof(bottom)); set => Set(nameof(bottom), value); }
        public StyleColor color { get => Get<StyleColor>(nameof(color)); set => Set(nameof(color), value); }
        public StyleCursor cursor { get => Get<StyleCursor>(nameof(cursor)); set => Set(nameof(cursor), value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(nameof(display)); set => Set(nameof(display), value); }
        public StyleLength flexBasis { get => Get<StyleLength>(nameof(flexBasis)); set => Set(nameof(flexBasis), value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(nameof(flexDirection)); set => Set(nameof(flexDirection), value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(nameof(flexGrow)); set => Set(nameof(flexGrow), value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(nameof(flexShrink)); set => Set(nameof(flexShrink), value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(nameof(flexWrap)); set => Set(nameof(flexWrap), value); }
        public StyleLength fontSize { get => Get<StyleLength>(nameof(fontSize)); set => Set(nameof(fontSize), value); }
        public StyleLength height { get => Get<StyleLength>(nameof(height)); set => Set(nameof(height), value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(nameof(justifyContent)); set => Set(nameof(justifyContent), value); }
        public StyleLength left { get => Get<StyleLength>(nameof(left)); set => Set(nameof(left), value); }
        public StyleLength letterSpacing { get => Get<StyleLength>(nameof(letterSpacing)); set => Set(nameof(letterSpacing), value); }
        public StyleLength marginBottom { get => Get<StyleLength>(nameof(marginBottom)); set => Set(nameof(marginBottom), value); }
        public StyleLength marginLeft { get => Get<StyleLength>(nameof(marginLeft)); set => Set(nameof(marginLeft), value); }
        public StyleLength marginRight { get => Get<StyleLength>(nameof(marginRight)); set => Set(nameof(marginRight), value); }
        public StyleLength marginTop { get => Get<StyleLength>(nameof(marginTop)); set => Set(nameof(marginTop), value); }
        public StyleLength maxHeight { get => Get<StyleLength>(nameof(maxHeight)); set => Set(nameof(maxHeight), value); }
        public StyleLength maxWidth { get => Get<StyleLength>(nameof(maxWidth)); set => Set(nameof(maxWidth), value); }
        public StyleLength minHeight { get => Get<StyleLength>(nameof(minHeight)); set => Set(nameof(minHeight), value); }
        public StyleLength minWidth { get => Get<StyleLength>(nameof(minWidth)); set => Set(nameof(minWidth), value); }
        public StyleFloat opacity { get => Get<StyleFloat>(nameof(opacity)); set => Set(nameof(opacity), value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(nameof(overflow)); set => Set(nameof(overflow), value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(nameof(paddingBottom)); set => Set(nameof(paddingBottom), value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(nameof(paddingLeft)); set => Set(nameof(paddingLeft), value); }
        public StyleLength paddingRight { get => Get<StyleLength>(nameof(paddingRight)); set => Set(nameof(paddingRight), value); }
        public StyleLength paddingTop { get => Get<StyleLength>(nameof(paddingTop)); set => Set(nameof(paddingTop), value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(nameof(position)); set => Set(nameof(position), value); }
        public StyleLength right { get => Get<StyleLength>(nameof(right)); set => Set(nameof(right), value); }
        public StyleRotate rotate { get => Get<StyleRotate>(nameof(rotate)); set => Set(nameof(rotate), value); }
        public StyleScale scale { get => Get<StyleScale>(nameof(scale)); set => Set(nameof(scale), value); }
        public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(nameof(textOverflow)); set => Set(nameof(textOverflow), value); }
        public StyleTextShadow textShadow { get => Get<StyleTextShadow>(nameof(textShadow)); set => Set(nameof(textShadow), value); }
        public StyleLength top { get => Get<StyleLength>(nameof(top)); set => Set(nameof(top), value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(nameof(transformOrigin)); set => Set(nameof(transformOrigin), value); }
        public StyleList<TimeValue> transitionDelay { get => Get<StyleList<TimeValue>>(nameof(transitionDelay)); set => Set(nameof(transitionDelay), value); }
        public StyleList<TimeValue> transitionDuration { get => Get<StyleList<TimeValue>>(nameof(transitionDuration)); set => Set(nameof(transitionDuration), value); }
        public StyleList<StylePropertyName> transitionProperty { get => Get<StyleList<StylePropertyName>>(nameof(transitionProperty)); set => Set(nameof(transitionProperty), value); }
        public StyleList<EasingFunction> transitionTimingFunction { get => Get<StyleList<EasingFunction>>(nameof(transitionTimingFunction)); set => Set(nameof(transitionTimingFunction), value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(nameof(translate)); set => Set(nameof(translate), value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>(nameof(unityBackgroundImageTintColor)); set => Set(nameof(unityBackgroundImageTintColor), value); }
        public StyleFont unityFont { get => Get<StyleFont>(nameof(unityFont)); set => Set(nameof(unityFont), value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(nameof(unityFontDefinition)); set => Set(nameof(unityFontDefinition), value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(nameof(unityFontStyleAndWeight)); set => Set(nameof(unityFontStyleAndWeight), value); }
        public StyleEnum<OverflowClipBox> unityOverflowClipBox { get => Get<StyleEnum<OverflowClipBox>>(nameof(unityOverflowClipBox)); set => Set(nameof(unityOverflowClipBox), value); }
        public StyleLength unityParagraphSpacing { get => Get<StyleLength>(nameof(unityParagraphSpacing)); set => Set(nameof(unityParagraphSpacing), value); }
        public StyleInt unitySliceBottom { get => Get<StyleInt>(nameof(unitySliceBottom)); set => Set(nameof(unitySliceBottom), value); }
        public StyleInt unitySliceLeft { get => Get<StyleInt>(nameof(unitySliceLeft)); set => Set(nameof(unitySliceLeft), value); }
        public StyleInt unitySliceRight { get => Get<StyleInt>(nameof(unitySliceRight)); set => Set(nameof(unitySliceRight), value); }
        public StyleInt unitySliceTop { get => Get<StyleInt>(nameof(unitySliceTop)); set => Set(nameof(unitySliceTop), value); }
        public StyleFloat unitySliceScale { get => Get<StyleFloat>(nameof(unitySliceScale)); set => Set(nameof(unitySliceScale), value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(nameof(unityTextAlign)); set => Set(nameof(unityTextAlign), value); }
        public StyleColor unityTextOutlineColor { get => Get<StyleColor>(nameof(unityTextOutlineColor)); set => Set(nameof(unityTextOutlineColor), value); }
        public StyleFloat unityTextOutlineWidth { get => Get<StyleFloat>(nameof(unityTextOutlineWidth)); set => Set(nameof(unityTextOutlineWidth), value); }
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get => Get<StyleEnum<TextOverflowPosition>>(nameof(unityTextOverflowPosition)); set => Set(nameof(unityTextOverflowPosition), value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(nameof(visibility)); set => Set(nameof(visibility), value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(nameof(whiteSpace)); set => Set(nameof(whiteSpace), value); }
        public StyleLength width { get => Get<StyleLength>(nameof(width)); set => Set(nameof(width), value); }
        public StyleLength wordSpacing { get => Get<StyleLength>(nameof(wordSpacing)); set => Set(nameof(wordSpacing), value); }
        public StyleLength fontSize_ { get => Get<StyleLength>(nameof(fontSize_)); set => Set(nameof(fontSize_), value); }
        public StyleEnum<TextAutoSizeMode> unityTextAutoSize { get => Get<StyleEnum<TextAutoSizeMode>>(nameof(unityTextAutoSize)); set => Set(nameof(unityTextAutoSize), value); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get<StyleEnum<ScaleMode>>(nameof(unityBackgroundScaleMode)); set => Set(nameof(unityBackgroundScaleMode), value); }
        public StyleList<FilterFunction> filter { get => Get<StyleList<FilterFunction>>(nameof(filter)); set => Set(nameof(filter), value); }
        public StyleRatio aspectRatio { get => Get<StyleRatio>(nameof(aspectRatio)); set => Set(nameof(aspectRatio), value); }
    }
}
