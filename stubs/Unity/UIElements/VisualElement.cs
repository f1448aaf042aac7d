// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the visual tree. An element keeps its
// name, classes, children, inline style, user data and flags; Q/Query search the tree depth first
// (the element itself included); an element joins and leaves a panel with its parent, sending
// AttachToPanel/DetachFromPanel. Layout is in Layout.cs, events in Events.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement : Focusable, IEnumerable<VisualElement>
    {
        string elementName;
        readonly List<string> classes = new List<string>();
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal VisualElement hierarchyParent;
        internal RuntimePanel attachedPanel;
        internal readonly InlineStyle inlineStyle;
        readonly ResolvedStyle resolved;
        internal List<StyleSheet> sheets;
        bool enabled = true;
        Action<MeshGenerationContext> painter;
        internal bool repaintWanted = true;
        Scheduler scheduler;
        Features features;

        public VisualElement()
        {
            inlineStyle = new InlineStyle(this);
            resolved = new ResolvedStyle(this);
            focusable = false;
        }

        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved;
        public ICustomStyle customStyle => new CustomStyle(this);
        public string name { get => elementName; set => elementName = value; }
        public VisualElement parent => hierarchyParent;
        public VisualElement hierarchy_parent => hierarchyParent;
        public IPanel panel => attachedPanel;
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        /// <summary>Where Add puts children; the element itself unless a control holds an inner box.</summary>
        public virtual VisualElement contentContainer => this;

        public PickingMode pickingMode { get; set; }
        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        public bool enabledSelf => enabled;
        public bool enabledInHierarchy => enabled && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        public void SetEnabled(bool v)
        {
            enabled = v;
            EnableInClassList("unity-disabled", !v);
        }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public UsageHints usageHints { get; set; }
        public string viewDataKey { get; set; }
        public LanguageDirection languageDirection { get; set; }
        public VisualElement.Hierarchy hierarchy => new Hierarchy(this);

        public Action<MeshGenerationContext> generateVisualContent
        {
            get => painter;
            set { painter = value; repaintWanted = true; }
        }
        public void MarkDirtyRepaint() => repaintWanted = true;

        public void CapturePointer(int id) { if (attachedPanel != null) attachedPanel.captures[id] = this; }
        public bool HasPointerCapture(int id) => attachedPanel != null && attachedPanel.captures.TryGetValue(id, out var e) && e == this;
        public void ReleasePointer(int id) { if (HasPointerCapture(id)) attachedPanel.captures.Remove(id); }
        public enum MeasureMode { Undefined, Exactly, AtMost }

        // ---- children (through the content container, as Unity does) ----

        public void Add(VisualElement c)
        {
            var box = contentContainer;
            if (box != this) { box.Add(c); return; }
            InsertChild(children.Count, c);
        }

        public void Insert(int i, VisualElement c)
        {
            var box = contentContainer;
            if (box != this) { box.Insert(i, c); return; }
            InsertChild(i, c);
        }

        public void Remove(VisualElement c)
        {
            var box = contentContainer;
            if (box != this) { box.Remove(c); return; }
            RemoveChild(c);
        }

        public void RemoveAt(int i) => Remove(ElementAt(i));

        public void Clear()
        {
            var box = contentContainer;
            if (box != this) { box.Clear(); return; }
            while (children.Count > 0) RemoveChild(children[children.Count - 1]);
        }

        public void RemoveFromHierarchy() => hierarchyParent?.RemoveChild(this);
        public VisualElement ElementAt(int i) => contentContainer == this ? children[i] : contentContainer.ElementAt(i);
        public VisualElement this[int i] => ElementAt(i);
        public int IndexOf(VisualElement c) => contentContainer == this ? children.IndexOf(c) : contentContainer.IndexOf(c);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        public void BringToFront() => Move(hierarchyParent?.children.Count - 1 ?? 0);
        public void SendToBack() => Move(0);
        /// <summary>
        /// Unity's PlaceBehind and PlaceInFront throw when the given element is null or is not a
        /// sibling. This stub silently does nothing in those cases.
        /// </summary>
        public void PlaceBehind(VisualElement s) { if (s?.hierarchyParent == hierarchyParent && s != this) { hierarchyParent.children.Remove(this); hierarchyParent.children.Insert(hierarchyParent.children.IndexOf(s), this); Relayout(); } }
        public void PlaceInFront(VisualElement s) { if (s?.hierarchyParent == hierarchyParent && s != this) { hierarchyParent.children.Remove(this); hierarchyParent.children.Insert(hierarchyParent.children.IndexOf(s) + 1, this); Relayout(); } }
        public void Sort(Comparison<VisualElement> c)
        {
            var box = contentContainer;
            if (box != this) { box.Sort(c); return; }
            // A stable sort: equal elements keep their order.
            var sorted = new List<VisualElement>(children);
            var order = new Dictionary<VisualElement, int>();
            for (int i = 0; i < sorted.Count; i++) order[sorted[i]] = i;
            sorted.Sort((a, b) => { int r = c(a, b); return r != 0 ? r : order[a].CompareTo(order[b]); });
            children.Clear();
            children.AddRange(sorted);
            Relayout();
        }

        /// <summary>True when <paramref name="c"/> lies anywhere under this element.</summary>
        public bool Contains(VisualElement c)
        {
            for (var e = c?.hierarchyParent; e != null; e = e.hierarchyParent) if (e == this) return true;
            return false;
        }

        /// <summary>
        /// Unity declares this method as returning T, with a class constraint. This stub returns
        /// VisualElement, so callers must cast the ancestor it finds.
        /// </summary>
        public VisualElement GetFirstAncestorOfType<T>()
        {
            for (var e = hierarchyParent; e != null; e = e.hierarchyParent) if (e is T) return e;
            return null;
        }

        void Move(int index)
        {
            if (hierarchyParent == null) return;
            var list = hierarchyParent.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
            Relayout();
        }

        internal void InsertChild(int i, VisualElement c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (c == this || c.Contains(this)) throw new InvalidOperationException("An element can't be added under itself.");
            if (c.hierarchyParent == this)
            {
                // A move among its siblings: the element stays on its panel.
                int at = children.IndexOf(c);
                children.RemoveAt(at);
                if (at < i) i--;
                children.Insert(Math.Max(0, Math.Min(i, children.Count)), c);
                Relayout();
                return;
            }
            c.hierarchyParent?.RemoveChild(c);
            // Here and in the sibling move above, an out-of-range index is clamped. Unity's Insert
            // throws ArgumentOutOfRangeException for an index below zero or above the child count.
            children.Insert(Math.Max(0, Math.Min(i, children.Count)), c);
            c.hierarchyParent = this;
            c.SetPanel(attachedPanel);
            Relayout();
        }

        internal void RemoveChild(VisualElement c)
        {
            // Removing an element that is not a child is ignored here. Unity's Remove throws
            // ArgumentException in that case.
            if (c == null || c.hierarchyParent != this) return;
            c.SetPanel(null);
            children.Remove(c);
            c.hierarchyParent = null;
            Relayout();
        }

        /// <summary>Joins or leaves a panel with every element below, telling each.</summary>
        internal void SetPanel(RuntimePanel p)
        {
            if (attachedPanel == p) return;
            var old = attachedPanel;
            if (old != null)
            {
                using (var e = DetachFromPanelEvent.GetPooled()) { e.origin = old; e.destination = p; Events.Dispatch(e, this); }
                old.Forget(this);
            }
            attachedPanel = p;
            repaintWanted = true;
            stylesResolved = false;
            if (p != null)
            {
                using (var e = AttachToPanelEvent.GetPooled()) { e.origin = old; e.destination = p; Events.Dispatch(e, this); }
            }
            foreach (var c in children.ToArray()) c.SetPanel(p);
        }

        // ---- classes ----

        public void AddToClassList(string c)
        {
            if (string.IsNullOrEmpty(c) || classes.Contains(c)) return;
            classes.Add(c);
            ClassesChanged();
        }
        public void RemoveFromClassList(string c) { if (classes.Remove(c)) ClassesChanged(); }
        public bool ClassListContains(string c) => classes.Contains(c);
        public void EnableInClassList(string c, bool e) { if (e) AddToClassList(c); else RemoveFromClassList(c); }
        public void ToggleInClassList(string c) => EnableInClassList(c, !ClassListContains(c));
        public void ClearClassList() { if (classes.Count == 0) return; classes.Clear(); ClassesChanged(); }
        public IEnumerable<string> GetClasses() => classes.ToArray();

        void ClassesChanged()
        {
            stylesResolved = false;
            Relayout();
        }

        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IExperimentalFeatures experimental => features ??= new Features(this);

        // ---- coordinates: world space is the panel's, layout is relative to the parent ----

        public bool ContainsPoint(Vector2 p) => new Rect(0, 0, layoutRect.width, layoutRect.height).Contains(p);
        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public Vector2 LocalToWorld(Vector2 p) => p + worldBound.position;
        public Rect WorldToLocal(Rect p) => new Rect(WorldToLocal(p.position), p.size);
        public Rect LocalToWorld(Rect p) => new Rect(LocalToWorld(p.position), p.size);
        public Vector2 ChangeCoordinatesTo(VisualElement d, Vector2 p) => d.WorldToLocal(LocalToWorld(p));

        public IEnumerator<VisualElement> GetEnumerator() => Children().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The element's own children, whatever its content container.</summary>
        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement o) { owner = o; }
            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public void Add(VisualElement c) => owner.InsertChild(owner.children.Count, c);
            public VisualElement this[int i] => owner.children[i];
            public void Insert(int i, VisualElement c) => owner.InsertChild(i, c);
            public void Remove(VisualElement c) => owner.RemoveChild(c);
        }

        // ---- queries ----

        public T Q<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className).First();
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => new UQueryBuilder<VisualElement>(this, name, className);

        internal bool Matches(string n, string c) => (n == null || n == elementName) && (c == null || classes.Contains(c));

        public override string ToString() => GetType().Name + (elementName != null ? " #" + elementName : "") + (classes.Count > 0 ? " ." + string.Join(" .", classes) : "");
    }

    /// <summary>The elements under a root (the root included, depth first) of a type, name and class.</summary>
    public partial struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        internal UQueryBuilder(VisualElement r, string n, string c) { root = r; name = n; className = c; }

        public List<T> ToList()
        {
            var found = new List<T>();
            Walk(root, found, false);
            return found;
        }

        public void ForEach(Action<T> a) { foreach (var e in ToList()) a(e); }

        public T First()
        {
            var found = new List<T>();
            Walk(root, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        bool Walk(VisualElement e, List<T> found, bool first)
        {
            if (e == null) return false;
            if (e is T t && e.Matches(name, className))
            {
                found.Add(t);
                if (first) return true;
            }
            foreach (var c in e.children) if (Walk(c, found, first)) return true;
            return false;
        }
    }

    public partial interface IExperimentalFeatures
    {
        UnityEngine.UIElements.Experimental.ITransitionAnimations animation { get; }
    }

    sealed class Features : IExperimentalFeatures
    {
        readonly Experimental.TransitionAnimations animations;
        internal Features(VisualElement e) { animations = new Experimental.TransitionAnimations(e); }
        public Experimental.ITransitionAnimations animation => animations;
    }

    /// <summary>The style sheets an element holds (kept; rules are not applied, custom properties are read).</summary>
    public partial struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement o) { owner = o; }
        List<StyleSheet> List => owner.sheets ??= new List<StyleSheet>();
        public void Add(StyleSheet s) { if (s != null && !List.Contains(s)) { List.Add(s); owner.StylesChanged(); } }
        public void Remove(StyleSheet s) { if (List.Remove(s)) owner.StylesChanged(); }
        public int count => owner.sheets?.Count ?? 0;
        public bool Contains(StyleSheet s) => owner.sheets != null && owner.sheets.Contains(s);
        public void Clear() { List.Clear(); owner.StylesChanged(); }
    }
}
