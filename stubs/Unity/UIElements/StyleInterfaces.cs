// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the style interfaces. resolvedStyle is
// read from the element's inline values (inherited ones from its ancestors), its size from the
// layout; customStyle reads the --custom properties of the style sheets on the element's ancestors.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IStyle
    {
        StyleEnum<Align> alignContent { get; set; } StyleEnum<Align> alignItems { get; set; } StyleEnum<Align> alignSelf { get; set; } StyleColor backgroundColor { get; set; } StyleBackground backgroundImage { get; set; } StyleBackgroundPosition backgroundPositionX { get; set; } StyleBackgroundPosition backgroundPositionY { get; set; } StyleBackgroundRepeat backgroundRepeat { get; set; } StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; } StyleLength borderBottomLeftRadius { get; set; } StyleLength borderBottomRightRadius { get; set; } StyleFloat borderBottomWidth { get; set; } StyleColor borderLeftColor { get; set; } StyleFloat borderLeftWidth { get; set; } StyleColor borderRightColor { get; set; } StyleFloat borderRightWidth { get; set; } StyleColor borderTopColor { get; set; } StyleLength borderTopLeftRadius { get; set; } StyleLength borderTopRightRadius { get; set; } StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; } StyleColor color { get; set; } StyleCursor cursor { get; set; } StyleEnum<DisplayStyle> display { get; set; } StyleLength flexBasis { get; set; } StyleEnum<FlexDirection> flexDirection { get; set; } StyleFloat flexGrow { get; set; } StyleFloat flexShrink { get; set; } StyleEnum<Wrap> flexWrap { get; set; } StyleLength fontSize { get; set; } StyleLength height { get; set; } StyleEnum<Justify> justifyContent { get; set; } StyleLength left { get; set; } StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; } StyleLength marginLeft { get; set; } StyleLength marginRight { get; set; } StyleLength marginTop { get; set; } StyleLength maxHeight { get; set; } StyleLength maxWidth { get; set; } StyleLength minHeight { get; set; } StyleLength minWidth { get; set; } StyleFloat opacity { get; set; } StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; } StyleLength paddingLeft { get; set; } StyleLength paddingRight { get; set; } StyleLength paddingTop { get; set; } StyleEnum<Position> position { get; set; } StyleLength right { get; set; } StyleRotate rotate { get; set; } StyleScale scale { get; set; } StyleEnum<TextOverflow> textOverflow { get; set; } StyleTextShadow textShadow { get; set; } StyleLength top { get; set; } StyleTransformOrigin transformOrigin { get; set; } StyleList<TimeValue> transitionDelay { get; set; } StyleList<TimeValue> transitionDuration { get; set; } StyleList<StylePropertyName> transitionProperty { get; set; } StyleList<EasingFunction> transitionTimingFunction { get; set; } StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; } StyleFont unityFont { get; set; } StyleFontDefinition unityFontDefinition { get; set; } StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } StyleEnum<OverflowClipBox> unityOverflowClipBox { get; set; } StyleLength unityParagraphSpacing { get; set; } StyleInt unitySliceBottom { get; set; } StyleInt unitySliceLeft { get; set; } StyleInt unitySliceRight { get; set; } StyleInt unitySliceTop { get; set; } StyleFloat unitySliceScale { get; set; } StyleEnum<TextAnchor> unityTextAlign { get; set; } StyleColor unityTextOutlineColor { get; set; } StyleFloat unityTextOutlineWidth { get; set; } StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; } StyleEnum<Visibility> visibility { get; set; } StyleEnum<WhiteSpace> whiteSpace { get; set; } StyleLength width { get; set; } StyleLength wordSpacing { get; set; } StyleLength fontSize_ { get; set; } StyleEnum<TextAutoSizeMode> unityTextAutoSize { get; set; } StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; } StyleList<FilterFunction> filter { get; set; } StyleRatio aspectRatio { get; set; }
    }
    public partial interface IResolvedStyle
    {
        Align alignContent { get; } Align alignItems { get; } Align alignSelf { get; } Color backgroundColor { get; } Background backgroundImage { get; } Color borderBottomColor { get; } float borderBottomLeftRadius { get; } float borderBottomRightRadius { get; } float borderBottomWidth { get; } Color borderLeftColor { get; } float borderLeftWidth { get; } Color borderRightColor { get; } float borderRightWidth { get; } Color borderTopColor { get; } float borderTopLeftRadius { get; } float borderTopRightRadius { get; } float borderTopWidth { get; } float bottom { get; } Color color { get; } DisplayStyle display { get; } StyleFloat flexBasis { get; } FlexDirection flexDirection { get; } float flexGrow { get; } float flexShrink { get; } Wrap flexWrap { get; } float fontSize { get; } float height { get; } Justify justifyContent { get; } float left { get; } float marginBottom { get; } float marginLeft { get; } float marginRight { get; } float marginTop { get; } StyleFloat maxHeight { get; } StyleFloat maxWidth { get; } StyleFloat minHeight { get; } StyleFloat minWidth { get; } float opacity { get; } float paddingBottom { get; } float paddingLeft { get; } float paddingRight { get; } float paddingTop { get; } Position position { get; } float right { get; } Rotate rotate { get; } Scale scale { get; } TextOverflow textOverflow { get; } float top { get; } Vector3 transformOrigin { get; } Vector3 translate { get; } Color unityBackgroundImageTintColor { get; } Font unityFont { get; } FontDefinition unityFontDefinition { get; } FontStyle unityFontStyleAndWeight { get; } TextAnchor unityTextAlign { get; } Visibility visibility { get; } WhiteSpace whiteSpace { get; } float width { get; } float letterSpacing { get; }
    }
    public partial interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> p, out float v); bool TryGetValue(CustomStyleProperty<int> p, out int v); bool TryGetValue(CustomStyleProperty<bool> p, out bool v); bool TryGetValue(CustomStyleProperty<Color> p, out Color v); bool TryGetValue(CustomStyleProperty<string> p, out string v); bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D v); bool TryGetValue(CustomStyleProperty<VectorImage> p, out VectorImage v);
    }

    /// <summary>
    /// This stub builds every value from inline styles set in code, together with layout sizes and
    /// the inline values of ancestors for inherited properties, so values that USS style sheets
    /// give never show up here. In Unity, resolvedStyle reports the final values after style
    /// sheets, inheritance and layout have been applied.
    /// </summary>
    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        InlineStyle s => e.inlineStyle;
        float Basis => e.hierarchyParent != null ? e.hierarchyParent.layoutRect.width : e.layoutRect.width;

        internal static bool IsSet(StyleLength l) => l.keyword == StyleKeyword.Undefined && !l.value.IsAuto() && !l.value.IsNone();
        internal static float Px(StyleLength l, float basis, float fallback) => IsSet(l) ? l.value.Of(basis) : fallback;
        static float F(StyleFloat f, float fallback) => f.keyword == StyleKeyword.Undefined ? f.value : fallback;
        static Color C(StyleColor c, Color fallback) => c.keyword == StyleKeyword.Undefined ? c.value : fallback;
        static T En<T>(StyleEnum<T> v, T fallback) where T : struct, IConvertible => v.keyword == StyleKeyword.Undefined ? v.value : fallback;

        /// <summary>An inherited value: the nearest one set on the element or an ancestor.</summary>
        T Inherited<T>(string n, Func<InlineStyle, T> read, T fallback)
        {
            for (var x = e; x != null; x = x.hierarchyParent) if (x.inlineStyle.Has(n)) return read(x.inlineStyle);
            return fallback;
        }

        public Align alignContent => En(s.alignContent, Align.FlexStart);
        public Align alignItems => En(s.alignItems, Align.Stretch);
        public Align alignSelf => En(s.alignSelf, Align.Auto);
        public Color backgroundColor => C(s.backgroundColor, new Color(0, 0, 0, 0));
        public Background backgroundImage => s.backgroundImage.value;
        public Color borderBottomColor => C(s.borderBottomColor, new Color(0, 0, 0, 0));
        public float borderBottomLeftRadius => Px(s.borderBottomLeftRadius, Basis, 0);
        public float borderBottomRightRadius => Px(s.borderBottomRightRadius, Basis, 0);
        public float borderBottomWidth => F(s.borderBottomWidth, 0);
        public Color borderLeftColor => C(s.borderLeftColor, new Color(0, 0, 0, 0));
        public float borderLeftWidth => F(s.borderLeftWidth, 0);
        public Color borderRightColor => C(s.borderRightColor, new Color(0, 0, 0, 0));
        public float borderRightWidth => F(s.borderRightWidth, 0);
        public Color borderTopColor => C(s.borderTopColor, new Color(0, 0, 0, 0));
        public float borderTopLeftRadius => Px(s.borderTopLeftRadius, Basis, 0);
        public float borderTopRightRadius => Px(s.borderTopRightRadius, Basis, 0);
        public float borderTopWidth => F(s.borderTopWidth, 0);
        public float bottom => Px(s.bottom, Basis, 0);
        public Color color => Inherited(nameof(color), x => x.color.value, new Color(0, 0, 0, 1));
        public DisplayStyle display => En(s.display, DisplayStyle.Flex);
        public StyleFloat flexBasis => IsSet(s.flexBasis) ? new StyleFloat(s.flexBasis.value.Of(Basis)) : new StyleFloat(StyleKeyword.Auto);
        public FlexDirection flexDirection => En(s.flexDirection, FlexDirection.Column);
        public float flexGrow => F(s.flexGrow, 0);
        public float flexShrink => F(s.flexShrink, 1);
        public Wrap flexWrap => En(s.flexWrap, Wrap.NoWrap);
        public float fontSize => Inherited(nameof(fontSize), x => x.fontSize.value.value, 12f);
        public float height => e.layoutRect.height;
        public Justify justifyContent => En(s.justifyContent, Justify.FlexStart);
        public float left => Px(s.left, Basis, e.layoutRect.x);
        public float marginBottom => Px(s.marginBottom, Basis, 0);
        public float marginLeft => Px(s.marginLeft, Basis, 0);
        public float marginRight => Px(s.marginRight, Basis, 0);
        public float marginTop => Px(s.marginTop, Basis, 0);
        public StyleFloat maxHeight => IsSet(s.maxHeight) ? new StyleFloat(s.maxHeight.value.Of(Basis)) : new StyleFloat(StyleKeyword.None);
        public StyleFloat maxWidth => IsSet(s.maxWidth) ? new StyleFloat(s.maxWidth.value.Of(Basis)) : new StyleFloat(StyleKeyword.None);
        public StyleFloat minHeight => IsSet(s.minHeight) ? new StyleFloat(s.minHeight.value.Of(Basis)) : new StyleFloat(StyleKeyword.Auto);
        public StyleFloat minWidth => IsSet(s.minWidth) ? new StyleFloat(s.minWidth.value.Of(Basis)) : new StyleFloat(StyleKeyword.Auto);
        public float opacity => F(s.opacity, 1);
        public float paddingBottom => Px(s.paddingBottom, Basis, 0);
        public float paddingLeft => Px(s.paddingLeft, Basis, 0);
        public float paddingRight => Px(s.paddingRight, Basis, 0);
        public float paddingTop => Px(s.paddingTop, Basis, 0);
        public Position position => En(s.position, Position.Relative);
        public float right => Px(s.right, Basis, 0);
        public Rotate rotate => s.rotate.keyword == StyleKeyword.Undefined ? s.rotate.value : Rotate.None();
        public Scale scale => s.scale.keyword == StyleKeyword.Undefined ? s.scale.value : Scale.None();
        public TextOverflow textOverflow => En(s.textOverflow, TextOverflow.Clip);
        public float top => Px(s.top, Basis, e.layoutRect.y);
        public Vector3 transformOrigin
        {
            get
            {
                var o = s.transformOrigin.keyword == StyleKeyword.Undefined ? s.transformOrigin.value : TransformOrigin.Initial();
                return new Vector3(o.x.Of(e.layoutRect.width), o.y.Of(e.layoutRect.height), o.z);
            }
        }
        public Vector3 translate
        {
            get
            {
                if (s.translate.keyword != StyleKeyword.Undefined) return new Vector3(0, 0, 0);
                var t = s.translate.value;
                return new Vector3(t.x.Of(e.layoutRect.width), t.y.Of(e.layoutRect.height), t.z);
            }
        }
        public Color unityBackgroundImageTintColor => C(s.unityBackgroundImageTintColor, new Color(1, 1, 1, 1));
        public Font unityFont => Inherited(nameof(unityFont), x => x.unityFont.value, null);
        public FontDefinition unityFontDefinition => Inherited(nameof(unityFontDefinition), x => x.unityFontDefinition.value, default(FontDefinition));
        public FontStyle unityFontStyleAndWeight => Inherited(nameof(unityFontStyleAndWeight), x => x.unityFontStyleAndWeight.value, FontStyle.Normal);
        public TextAnchor unityTextAlign => Inherited(nameof(unityTextAlign), x => x.unityTextAlign.value, TextAnchor.UpperLeft);
        public Visibility visibility => Inherited(nameof(visibility), x => x.visibility.value, Visibility.Visible);
        public WhiteSpace whiteSpace => Inherited(nameof(whiteSpace), x => x.whiteSpace.value, WhiteSpace.Normal);
        public float width => e.layoutRect.width;
        public float letterSpacing => Inherited(nameof(letterSpacing), x => x.letterSpacing.value.value, 0f);
    }

    /// <summary>The --custom properties that the style sheets on an element or its ancestors give it.</summary>
    sealed class CustomStyle : ICustomStyle
    {
        readonly VisualElement e;
        internal CustomStyle(VisualElement e) { this.e = e; }

        bool Find(string n, out string text)
        {
            for (var x = e; x != null; x = x.hierarchyParent)
            {
                if (x.sheets == null) continue;
                for (int i = x.sheets.Count - 1; i >= 0; i--) if (x.sheets[i].TryCustom(e, n, out text)) return true;
            }
            text = null;
            return false;
        }

        public bool TryGetValue(CustomStyleProperty<float> p, out float v) { v = 0; return Find(p.name, out var t) && UssValues.TryFloat(t, out v); }
        public bool TryGetValue(CustomStyleProperty<int> p, out int v) { v = 0; if (!Find(p.name, out var t) || !UssValues.TryFloat(t, out var f)) return false; v = (int)Math.Round(f); return true; }
        public bool TryGetValue(CustomStyleProperty<bool> p, out bool v) { v = false; return Find(p.name, out var t) && bool.TryParse(t, out v); }
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color v) { v = default; return Find(p.name, out var t) && UssValues.TryColor(t, out v); }
        public bool TryGetValue(CustomStyleProperty<string> p, out string v) { bool ok = Find(p.name, out v); v = v?.Trim('"', '\''); return ok; }
        /// <summary>
        /// The Texture2D and VectorImage lookups in this stub always return false with null, even
        /// when a style sheet sets the property. Unity resolves the asset that the property's
        /// resource() or url() value points to.
        /// </summary>
        public bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D v) { v = null; return false; }
        public bool TryGetValue(CustomStyleProperty<VectorImage> p, out VectorImage v) { v = null; return false; }
    }
}
