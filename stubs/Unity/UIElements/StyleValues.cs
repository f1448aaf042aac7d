// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the value types styles are made of
// (lengths, angles, times, transforms, backgrounds, shadows) with the conversions the game uses.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial struct Length : IEquatable<Length>
    {
        enum Mode : byte { Value, Auto, None }
        float v; LengthUnit u; Mode mode;

        public Length(float v) : this(v, LengthUnit.Pixel) {}
        public Length(float v, LengthUnit u) { this.v = v; this.u = u; mode = Mode.Value; }
        public static Length Percent(float v) => new Length(v, LengthUnit.Percent);
        public static Length Pixels(float v) => new Length(v, LengthUnit.Pixel);
        public static Length Auto() => new Length { mode = Mode.Auto };
        public static Length None() => new Length { mode = Mode.None };
        public float value { get => v; set => v = value; }
        public LengthUnit unit { get => u; set => u = value; }
        public bool IsAuto() => mode == Mode.Auto;
        public bool IsNone() => mode == Mode.None;
        public static implicit operator Length(float v) => new Length(v);
        public bool Equals(Length o) => v == o.v && u == o.u && mode == o.mode;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => v.GetHashCode() ^ (int)u;
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => mode != Mode.Value ? mode.ToString().ToLowerInvariant() : v + (u == LengthUnit.Percent ? "%" : "px");

        /// <summary>Pixels, a percentage taken of <paramref name="basis"/>.</summary>
        internal float Of(float basis) => u == LengthUnit.Percent ? basis * v / 100f : v;
    }

    public partial struct TimeValue
    {
        public TimeValue(float v) : this(v, TimeUnit.Second) {}
        public TimeValue(float v, TimeUnit u) { value = v; unit = u; }
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public static implicit operator TimeValue(float v) => new TimeValue(v);
    }

    public partial struct Translate
    {
        readonly Length tx, ty; readonly float tz;
        public Translate(Length x, Length y) : this(x, y, 0) {}
        public Translate(Length x, Length y, float z) { tx = x; ty = y; tz = z; }
        public Length x => tx;
        public Length y => ty;
        public float z => tz;
        public static Translate None() => new Translate(0, 0, 0);
    }

    public partial struct Scale
    {
        Vector3 s;
        public Scale(Vector2 s) { this.s = new Vector3(s.x, s.y, 1); }
        public Scale(Vector3 s) { this.s = s; }
        public Vector3 value { get => s; set => s = value; }
        public static Scale None() => new Scale(new Vector3(1, 1, 1));
    }

    public partial struct Rotate
    {
        Angle a;
        public Rotate(Angle a) { this.a = a; }
        /// <summary>The turn about the screen's axis (z) that the quaternion holds.</summary>
        public Rotate(Quaternion q) { a = Angle.Radians(2f * (float)Math.Atan2(q.z, q.w)); }
        public Angle angle { get => a; set => a = value; }
        public static Rotate None() => new Rotate(Angle.Degrees(0));
    }

    public partial struct TransformOrigin
    {
        public TransformOrigin(Length x, Length y) : this(x, y, 0) {}
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50), 0);
    }

    public partial struct Background
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public RenderTexture renderTexture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public static Background FromRenderTexture(RenderTexture r) => new Background { renderTexture = r };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
    }

    public partial struct BackgroundPosition
    {
        public BackgroundPosition(BackgroundPositionKeyword k) : this(k, 0) {}
        public BackgroundPosition(BackgroundPositionKeyword k, Length o) { keyword = k; offset = o; }
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
    }

    public partial struct BackgroundRepeat
    {
        public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; }
        public Repeat x { get; set; }
        public Repeat y { get; set; }
    }

    public partial struct BackgroundSize
    {
        public BackgroundSize(Length x, Length y) { this.x = x; this.y = y; sizeType = BackgroundSizeType.Length; }
        public BackgroundSize(BackgroundSizeType t) { x = default; y = default; sizeType = t; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSizeType sizeType { get; set; }
    }

    public partial struct Cursor
    {
    }

    public partial struct TextShadow
    {
        public Vector2 offset; public float blurRadius; public Color color;
    }

    public partial struct EasingFunction
    {
        public EasingFunction(EasingMode m) { mode = m; }
        public EasingMode mode { get; set; }
        public static implicit operator EasingFunction(EasingMode m) => new EasingFunction(m);
    }

    public partial struct StylePropertyName
    {
        readonly string n;
        public StylePropertyName(string n) { this.n = n; }
        public static implicit operator StylePropertyName(string n) => new StylePropertyName(n);
        public override string ToString() => n;
    }

    public partial struct FontDefinition
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    public partial struct Angle
    {
        public Angle(float v) : this(v, AngleUnit.Degree) {}
        public Angle(float v, AngleUnit u) { value = v; unit = u; }
        public static Angle Degrees(float v) => new Angle(v, AngleUnit.Degree);
        public static Angle Radians(float v) => new Angle(v, AngleUnit.Radian);
        public static Angle Turns(float v) => new Angle(v, AngleUnit.Turn);
        public static Angle None() => new Angle(0);
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public float ToDegrees()
        {
            switch (unit)
            {
                case AngleUnit.Radian: return value * 180f / (float)Math.PI;
                case AngleUnit.Gradian: return value * 0.9f;
                case AngleUnit.Turn: return value * 360f;
                default: return value;
            }
        }

        public float ToRadians() => ToDegrees() * (float)Math.PI / 180f;
        public static implicit operator Angle(float v) => new Angle(v);
    }

    public partial struct FilterFunction
    {
    }

    public partial class FilterFunctionDefinition
    {
    }

    public partial struct CustomStyleProperty<T>
    {
        readonly string n;
        public CustomStyleProperty(string n) { this.n = n; }
        public string name => n;
    }
}
