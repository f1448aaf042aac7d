// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): enumerations. The first member of each
// is the value an unset style or a new element starts with.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's EventModifiers also has Numeric, CapsLock and FunctionKey, which this stub lacks.
    /// </summary>
    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp, DefaultAction }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PickingMode { Position, Ignore }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Overflow { Visible, Hidden }
    public enum OverflowClipBox { PaddingBox, ContentBox }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextOverflowPosition { End, Start, Middle }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    /// <summary>Undefined: the value is set; Null: not set.</summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum TimeUnit { Second, Millisecond }
    public enum EasingMode { Ease, EaseIn, EaseOut, EaseInOut, Linear }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum Repeat { NoRepeat, Space, Round, RepeatBoth }
    public enum ScaleMode_ { StretchToFill, ScaleAndCrop, ScaleToFit }
    /// <summary>
    /// Unity's UsageHints has more flags, such as MaskContainer and DynamicColor, which this stub
    /// lacks.
    /// </summary>
    [System.Flags]
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2 }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }
    public enum ContextType { Player, Editor }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
    public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum LanguageDirection { Inherit, LTR, RTL }
    public enum TextAutoSizeMode { None, BestFit }
    public enum SelectionType { None, Single, Multiple }
    public enum FontStyle_ { Normal, Bold, Italic, BoldAndItalic }
}
