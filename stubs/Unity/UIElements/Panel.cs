// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): panels and documents. Each PanelSettings
// asset has one panel; a UIDocument puts its root (its visual tree asset cloned into it) on that
// panel, ordered by sortingOrder. The panel's size is the screen's divided by the settings' scale.
// Panels.Update lays the panels out, sends GeometryChanged/CustomStyleResolved, runs the schedules
// and calls generateVisualContent for elements marked dirty (nothing is drawn). It runs once a
// frame: every live UIDocument runs it from a coroutine (after Update), and the player loop may
// call it too.
// Panels.Find/Click let a run or a test find a shown element by name and click it as a user would; the mouse's
// wheel (InputSystem's Mouse.scroll) goes as a WheelEvent to the element under the mouse, once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IPanel
    {
        VisualElement visualTree { get; } VisualElement Pick(Vector2 p); ContextType contextType { get; } float scaledPixelsPerPoint { get; } FocusController focusController { get; } VisualElement PickAll(Vector2 p, List<VisualElement> l);
    }

    public partial interface IRuntimePanel : IPanel
    {
        PanelSettings panelSettings { get; }
    }

    sealed class RuntimePanel : IRuntimePanel
    {
        readonly PanelSettings settings;
        readonly VisualElement root = new VisualElement();
        internal readonly FocusController focus = new FocusController();
        internal readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        internal bool layoutWanted = true;
        Vector2 laidOutSize;

        internal RuntimePanel(PanelSettings s)
        {
            settings = s;
            root.name = "panel-root";
            root.pickingMode = PickingMode.Ignore;
            root.attachedPanel = this;
        }

        public VisualElement visualTree => root;
        public ContextType contextType => ContextType.Player;
        public FocusController focusController => focus;
        public PanelSettings panelSettings => settings;
        internal float SortingOrder => Panels.None(settings) ? 0 : settings.sortingOrder;


        /// <summary>Panel points per screen pixel, from the settings' scale mode.</summary>
        public float scaledPixelsPerPoint
        {
            get
            {
                if (Panels.None(settings)) return 1;
                var target = settings.targetTexture;
                var screen = !Panels.None(target) && target.width > 0 ? new Vector2(target.width, target.height) : Panels.ScreenSize;
                float scale;
                switch (settings.scaleMode)
                {
                    case PanelScaleMode.ScaleWithScreenSize:
                        var reference = settings.referenceResolution;
                        float rx = reference.x > 0 ? screen.x / reference.x : 1, ry = reference.y > 0 ? screen.y / reference.y : 1;
                        if (settings.screenMatchMode == PanelScreenMatchMode.Shrink) scale = Math.Min(rx, ry);
                        else if (settings.screenMatchMode == PanelScreenMatchMode.Expand) scale = Math.Max(rx, ry);
                        else scale = (float)Math.Pow(2, Math.Log(rx, 2) * (1 - settings.match) + Math.Log(ry, 2) * settings.match);
                        scale *= settings.scale > 0 ? settings.scale : 1;
                        break;
                    default:
                        scale = settings.scale > 0 ? settings.scale : 1;
                        break;
                }
                return scale > 0 && !float.IsNaN(scale) ? scale : 1;
            }
        }

        /// <summary>The panel in points: its target texture's size, else the screen's, over the scale.</summary>
        internal Vector2 Size
        {
            get
            {
                var target = Panels.None(settings) ? null : settings.targetTexture;
                var pixels = !Panels.None(target) && target.width > 0 ? new Vector2(target.width, target.height) : Panels.ScreenSize;
                return pixels / scaledPixelsPerPoint;
            }
        }

        internal void Forget(VisualElement e)
        {
            foreach (var id in new List<int>(captures.Keys)) if (captures[id] == e) captures.Remove(id);
            if (focus.focusedElement == e) focus.Switch(null);
        }

        /// <summary>Puts a document's root on the panel among the others by sorting order.</summary>
        internal void Place(VisualElement documentRoot, float order)
        {
            int at = 0;
            while (at < root.children.Count && (root.children[at].userDataOrder <= order || root.children[at] == documentRoot)) at++;
            documentRoot.userDataOrder = order;
            root.InsertChild(at, documentRoot);
        }

        public VisualElement Pick(Vector2 p) => PickIn(root, p);

        public VisualElement PickAll(Vector2 p, List<VisualElement> l)
        {
            l?.Clear();
            Collect(root, p, l);
            l?.Reverse();
            return Pick(p);
        }

        static VisualElement PickIn(VisualElement e, Vector2 p)
        {
            if (!e.Shown) return null;
            for (int i = e.children.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(e.children[i], p);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(p) ? e : null;
        }

        static void Collect(VisualElement e, Vector2 p, List<VisualElement> l)
        {
            if (!e.Shown || l == null) return;
            if (e.pickingMode == PickingMode.Position && e.worldBound.Contains(p)) l.Add(e);
            foreach (var c in e.children) Collect(c, p, l);
        }

        /// <summary>Lays out, tells moved elements, resolves custom styles and repaints.</summary>
        internal void Update()
        {
            for (int pass = 0; pass < 4; pass++)
            {
                var size = Size;
                if (!layoutWanted && size == laidOutSize) break;
                layoutWanted = false;
                laidOutSize = size;
                root.layoutRect = new Rect(0, 0, size.x, size.y);
                foreach (var c in root.children.ToArray()) c.Arrange(Fill(c, size));
                var moved = new List<VisualElement>();
                foreach (var c in root.children) c.CollectMoved(moved);
                foreach (var e in moved)
                {
                    var old = e.reportedRect;
                    e.reportedRect = e.layoutRect;
                    e.repaintWanted = true;
                    if (e.attachedPanel != this) continue;
                    using (var evt = GeometryChangedEvent.GetPooled(old, e.layoutRect)) Events.Dispatch(evt, e);
                }
            }
            ResolveStyles(root);
            Repaint(root);
        }

        /// <summary>A document root covers the panel, less any edges or size set on it.</summary>
        static Rect Fill(VisualElement e, Vector2 size)
        {
            var s = e.inlineStyle;
            float Edge(StyleLength l, float basis) => ResolvedStyle.Px(l, basis, 0);
            float left = Edge(s.left, size.x), top = Edge(s.top, size.y);
            float w = ResolvedStyle.IsSet(s.width) ? s.width.value.Of(size.x) : size.x - left - Edge(s.right, size.x);
            float h = ResolvedStyle.IsSet(s.height) ? s.height.value.Of(size.y) : size.y - top - Edge(s.bottom, size.y);
            return new Rect(left, top, Math.Max(0, w), Math.Max(0, h));
        }

        void ResolveStyles(VisualElement e)
        {
            if (!e.stylesResolved && e.attachedPanel == this)
            {
                e.stylesResolved = true;
                using (var evt = CustomStyleResolvedEvent.GetPooled()) Events.Dispatch(evt, e);
            }
            foreach (var c in e.children.ToArray()) ResolveStyles(c);
        }

        void Repaint(VisualElement e)
        {
            if (!e.Shown || e.attachedPanel != this) return;
            if (e.repaintWanted && e.generateVisualContent != null)
            {
                e.repaintWanted = false;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception x) { Debug.LogException(x); }
            }
            else e.repaintWanted = false;
            foreach (var c in e.children.ToArray()) Repaint(c);
        }
    }

    public partial class VisualElement
    {
        /// <summary>The sorting order of a document root on its panel.</summary>
        internal float userDataOrder;
    }

    public partial class UIDocument : UnityEngine.MonoBehaviour
    {
        VisualElement root;
        PanelSettings settings;
        VisualTreeAsset tree;
        float order;

        /// <summary>The document's root, made (with its tree cloned in) the first time it is asked for.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer { name = (ReferenceEquals(gameObject, null) ? "UIDocument" : gameObject.name) + "-container" };
                    tree?.CloneTree(root);
                    Panels.documents.Add(this);
                    Place();
                }
                return root;
            }
        }

        public PanelSettings panelSettings
        {
            get => settings;
            set { settings = value; if (root != null) Place(); }
        }

        /// <summary>Setting a tree on a document that has its root rebuilds the root from it.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => tree;
            set
            {
                tree = value;
                if (root == null) return;
                root.Clear();
                tree?.CloneTree(root);
            }
        }

        public float sortingOrder
        {
            get => order;
            set { order = value; if (root != null) Place(); }
        }

        public UIDocument parentUI => null;
        public IRuntimePanel runtimePanel => root?.attachedPanel;

        /// <summary>Shown while the component is alive, enabled and on an active object.</summary>
        internal bool Live => !Panels.None(this) && isActiveAndEnabled;

        /// <summary>Puts the root on its panel (in sorting order) while the document is live, takes it off otherwise.</summary>
        internal void Place()
        {
            if (root == null) return;
            if (!Live) { root.RemoveFromHierarchy(); return; }
            Panels.For(settings).Place(root, order);
            // A live document keeps the panels updating once a frame, after the scripts' Update.
            if (Time.frameCount - tickedFrame > 1) { tickedFrame = Time.frameCount; StartCoroutine(Ticks()); }
        }

        int tickedFrame = -10;

        System.Collections.IEnumerator Ticks()
        {
            while (Live)
            {
                yield return null;
                tickedFrame = Time.frameCount;
                Panels.Update();
            }
        }

        void OnEnable() => Place();
        void OnDisable() => root?.RemoveFromHierarchy();
        void OnDestroy() => root?.RemoveFromHierarchy();
    }

    public partial class PanelSettings : UnityEngine.ScriptableObject
    {
        static PanelSettings() => StandIn.AddAssetLoader(typeof(PanelSettings), p => UiAssets.Read(typeof(PanelSettings), p));

        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public float scale { get; set; } = 1;
        public float referenceDpi { get; set; } = 96;
        public float fallbackDpi { get; set; } = 96;
        public float sortingOrder { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
        public bool clearDepthStencil { get; set; } = true;
        public PanelTextSettings textSettings { get; set; }
        public Func<Vector2, Vector2> SetScreenToPanelSpaceFunction_placeholder;
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> f) => SetScreenToPanelSpaceFunction_placeholder = f;
        public DynamicAtlasSettings dynamicAtlasSettings { get; set; }
        public PanelRenderMode renderMode { get; set; }
    }

    public partial class PanelTextSettings : UnityEngine.ScriptableObject
    {
    }

    public partial class DynamicAtlasSettings
    {
    }

    public static partial class RuntimePanelUtils
    {
        /// <summary>A screen point (origin bottom left) in the panel's space (origin top left).</summary>
        public static Vector2 ScreenToPanel(IPanel p, Vector2 s)
        {
            var screen = Panels.ScreenSize;
            float k = p != null ? p.scaledPixelsPerPoint : 1;
            return new Vector2(s.x, screen.y - s.y) / k;
        }

        public static Vector2 CameraTransformWorldToPanel(IPanel p, Vector3 w, Camera c)
        {
            if (c == null) return new Vector2(float.NaN, float.NaN);
            Vector3 s = c.WorldToScreenPoint(w);
            return ScreenToPanel(p, new Vector2(s.x, s.y));
        }
    }

    /// <summary>
    /// The panels of the running game, for the player loop and for runs and tests: Update once a
    /// frame; Find a shown element by name (the top document first); Click it (pointer enter,
    /// down, up, then click: a Button calls its clicked, ClickEvent callbacks run); ClickAt a panel
    /// point; SetValue on a field as typing or choosing would.
    /// </summary>
    public static class Panels
    {
        static readonly Dictionary<PanelSettings, RuntimePanel> panels = new Dictionary<PanelSettings, RuntimePanel>(ReferenceEqualityComparer.Instance);
        static RuntimePanel loose;
        internal static readonly List<UIDocument> documents = new List<UIDocument>();
        static int updatedFrame = -1;

        internal static RuntimePanel For(PanelSettings s)
        {
            if (None(s)) return loose ??= new RuntimePanel(null);
            if (!panels.TryGetValue(s, out var p)) panels[s] = p = new RuntimePanel(s);
            return p;
        }

        /// <summary>No object: a null reference or a destroyed one.</summary>
        internal static bool None(UnityEngine.Object o) => ReferenceEquals(o, null) || o == null;

        /// <summary>The screen in pixels (1920×1080 while the engine reports none).</summary>
        internal static Vector2 ScreenSize => Screen.width > 0 && Screen.height > 0 ? new Vector2(Screen.width, Screen.height) : new Vector2(1920, 1080);

        /// <summary>Every panel, the one drawn last (on top) first.</summary>
        public static IEnumerable<IPanel> All
        {
            get
            {
                var all = new List<RuntimePanel>(panels.Values);
                if (loose != null) all.Add(loose);
                all.Sort((a, b) => b.SortingOrder.CompareTo(a.SortingOrder));
                return all;
            }
        }

        /// <summary>Runs the schedules and updates every panel; once a frame however often it is called.</summary>
        public static void Update()
        {
            int frame = Time.frameCount;
            if (frame == updatedFrame && frame != 0) return;
            updatedFrame = frame;
            UpdateNow();
            Wheel();
        }

        /// <summary>The mouse wheel as the UI's input module hands it on: a WheelEvent to the element under the pointer,
        /// its delta in lines (20 scroll units a line, y turned to point down).</summary>
        static void Wheel()
        {
            var mouse = InputSystem.Mouse.current;
            Vector2 scroll = mouse != null ? mouse.scroll.ReadValue() : default;
            if (scroll == Vector2.zero) return;
            foreach (RuntimePanel p in All)
            {
                var at = RuntimePanelUtils.ScreenToPanel(p, mouse.position.ReadValue());
                var hit = p.Pick(at);
                if (hit == null) continue;
                using var e = WheelEvent.GetPooled();
                e.delta = new Vector3(scroll.x, -scroll.y) / 20f;
                e.mousePosition = at;
                e.localMousePosition = hit.WorldToLocal(at);
                Events.Dispatch(e, hit);
                return;
            }
        }

        /// <summary>Runs the schedules and updates every panel now.</summary>
        public static void UpdateNow()
        {
            // A document whose object was switched off or destroyed leaves its panel, and comes back when on again.
            foreach (var d in documents.ToArray())
            {
                bool gone = Panels.None(d);
                if (gone || d.Live != (d.rootVisualElement.attachedPanel != null)) d.Place();
                if (gone) documents.Remove(d);
            }
            Scheduler.Tick();
            foreach (RuntimePanel p in All) p.Update();
        }

        /// <summary>The first shown element of that name (and type, and class), searching the top document first.</summary>
        public static T Find<T>(string name, string className = null) where T : VisualElement
        {
            UpdateNow();
            foreach (RuntimePanel p in All)
            {
                var roots = p.visualTree.children;
                for (int i = roots.Count - 1; i >= 0; i--)
                {
                    foreach (var e in roots[i].Query<T>(name, className).ToList()) if (e.Shown) return e;
                }
            }
            return null;
        }

        public static VisualElement Find(string name) => Find<VisualElement>(name);

        /// <summary>Clicks the shown element of that name; false when there is none or it is disabled.</summary>
        public static bool Click(string name) => Click(Find(name));

        /// <summary>Clicks an element at its centre as a pointer would.</summary>
        public static bool Click(VisualElement e)
        {
            if (e == null || e.attachedPanel == null || !e.Shown || !e.enabledInHierarchy) return false;
            UpdateNow();
            var at = e.worldBound.center;
            using (var enter = PointerEnterEvent.GetPooled(e, at)) Events.Dispatch(enter, e);
            if (e.focusable) e.Focus();
            using (var down = PointerDownEvent.GetPooled(e, at, 0, 1)) { down.pressedButtons = 1; Events.Dispatch(down, e); }
            var up = e.attachedPanel != null && e.attachedPanel.captures.TryGetValue(0, out var held) ? held : e;
            using (var evt = PointerUpEvent.GetPooled(up, at, 0, 1)) Events.Dispatch(evt, up);
            if (e.attachedPanel == null) return true;
            using (var click = ClickEvent.GetPooled(e, at, 0, 1)) Events.Dispatch(click, e);
            return true;
        }

        /// <summary>Clicks where the shown text of that wording sits (a label that ignores the pointer passes the click to what lies under it).</summary>
        public static bool ClickText(string text)
        {
            foreach (RuntimePanel p in All)
            {
                var roots = p.visualTree.children;
                for (int i = roots.Count - 1; i >= 0; i--)
                {
                    foreach (var e in roots[i].Query<TextElement>().ToList())
                    {
                        if (e.text != text || !e.Shown) continue;
                        return e.pickingMode == PickingMode.Position ? Click(e) : ClickAt(e.worldBound.center);
                    }
                }
            }
            return false;
        }

        /// <summary>Clicks whatever a pointer at that panel point would hit.</summary>
        public static bool ClickAt(Vector2 point)
        {
            UpdateNow();
            foreach (RuntimePanel p in All)
            {
                var hit = p.Pick(point);
                if (hit != null) return Click(hit);
            }
            return false;
        }

        /// <summary>Sets a field's value as a user would (its ChangeEvent is sent); false when no shown field of that name and type.</summary>
        public static bool SetValue<T>(string name, T value)
        {
            foreach (RuntimePanel p in All)
            {
                foreach (var root in p.visualTree.children)
                {
                    foreach (var e in root.Query<VisualElement>(name).ToList())
                    {
                        if (e.Shown && e is INotifyValueChanged<T> field) { field.value = value; return true; }
                    }
                }
            }
            return false;
        }
    }
}
