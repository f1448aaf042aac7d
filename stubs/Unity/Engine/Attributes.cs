// Stand-in for Unity: attributes. Most are markers the editor reads; RequireComponent, DefaultExecutionOrder and
// RuntimeInitializeOnLoadMethod carry what GameObject.AddComponent, the player loop and StandIn.Boot act on.
using System;

namespace UnityEngine
{
    public partial class TooltipAttribute : Attribute
    {
        /// <summary>
        /// Arguments are dropped, so the tooltip text Unity's attribute exposes is not kept.
        /// </summary>
        public TooltipAttribute(params object[] a) { }
    }
    public partial class MinAttribute : Attribute
    {
        public MinAttribute(params object[] a) { }
    }
    public partial class HeaderAttribute : Attribute
    {
        public HeaderAttribute(params object[] a) { }
    }
    public partial class RangeAttribute : Attribute
    {
        /// <summary>
        /// Arguments are dropped, so there are none of the min and max fields Unity's
        /// RangeAttribute exposes.
        /// </summary>
        public RangeAttribute(params object[] a) { }
    }
    public partial class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } public CreateAssetMenuAttribute() { }
    }
    public partial class DisallowMultipleComponentAttribute : Attribute
    {
        public DisallowMultipleComponentAttribute(params object[] a) { }
    }
    public partial class SerializeFieldAttribute : Attribute
    {
        public SerializeFieldAttribute(params object[] a) { }
    }
    public partial class HideInInspectorAttribute : Attribute
    {
        public HideInInspectorAttribute(params object[] a) { }
    }
    public partial class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute(params object[] a) { }
    }
    public partial class MultilineAttribute : Attribute
    {
        public MultilineAttribute(params object[] a) { }
    }
    public partial class ExecuteAlwaysAttribute : Attribute
    {
        public ExecuteAlwaysAttribute(params object[] a) { }
    }
    public partial class ExecuteInEditModeAttribute : Attribute
    {
        public ExecuteInEditModeAttribute(params object[] a) { }
    }
    public partial class AddComponentMenuAttribute : Attribute
    {
        public AddComponentMenuAttribute(params object[] a) { }
    }
    public partial class ContextMenuAttribute : Attribute
    {
        public ContextMenuAttribute(params object[] a) { }
    }
    public partial class SerializeReferenceAttribute : Attribute
    {
        public SerializeReferenceAttribute(params object[] a) { }
    }
    public partial class ColorUsageAttribute : Attribute
    {
        public ColorUsageAttribute(params object[] a) { }
    }
    public partial class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(params object[] a) { }
    }
    public partial class DelayedAttribute : Attribute
    {
        public DelayedAttribute(params object[] a) { }
    }
    public partial class InspectorNameAttribute : Attribute
    {
        public InspectorNameAttribute(params object[] a) { }
    }
    public partial class HelpURLAttribute : Attribute
    {
        public HelpURLAttribute(params object[] a) { }
    }
    public partial class SelectionBaseAttribute : Attribute
    {
        public SelectionBaseAttribute(params object[] a) { }
    }
    public partial class ImageEffectOpaqueAttribute : Attribute
    {
        public ImageEffectOpaqueAttribute(params object[] a) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public partial class RequireComponentAttribute : Attribute
    {
        public readonly Type[] Types;
        public RequireComponentAttribute(Type a) { Types = new[] { a }; }
        public RequireComponentAttribute(Type a, Type b) { Types = new[] { a, b }; }
        public RequireComponentAttribute(Type a, Type b, Type c) { Types = new[] { a, b, c }; }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public partial class DefaultExecutionOrderAttribute : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }
}
