// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): callbacks and event dispatch. An event
// goes down from the panel's root to the target's parent (TrickleDown callbacks), reaches the
// target (all its callbacks), then, if it bubbles, goes back up (NoTrickleDown callbacks); last
// the target's own default action (HandleEvent) runs unless a callback prevented it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IEventHandler
    {
    }

    public delegate void EventCallback<TEventType>(TEventType evt);
    public delegate void EventCallback<TEventType, TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public abstract partial class CallbackEventHandler : IEventHandler
    {
        sealed class Entry { public Delegate Key; public Action<EventBase> Call; public TrickleDown Phase; public bool Once; }
        Dictionary<Type, List<Entry>> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> cb, TrickleDown t = default) where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), cb, e => cb((TEventType)e), t, false);

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> cb, TUserArgsType a, TrickleDown t = default) where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), cb, e => cb((TEventType)e, a), t, false);

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> cb, TrickleDown t = default) where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks != null && callbacks.TryGetValue(typeof(TEventType), out var list)) list.RemoveAll(x => Equals(x.Key, cb) && x.Phase == t);
        }

        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> cb, TrickleDown t = default) where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), cb, e => cb((TEventType)e), t, true);

        void Add(Type type, Delegate key, Action<EventBase> call, TrickleDown phase, bool once)
        {
            if (key == null) return;
            callbacks ??= new Dictionary<Type, List<Entry>>();
            if (!callbacks.TryGetValue(type, out var list)) callbacks[type] = list = new List<Entry>();
            // The same callback twice in the same phase is kept once.
            if (list.Exists(x => Equals(x.Key, key) && x.Phase == phase)) return;
            list.Add(new Entry { Key = key, Call = call, Phase = phase, Once = once });
        }

        /// <summary>Runs this handler's callbacks for the event in one phase.</summary>
        internal void Invoke(EventBase e, TrickleDown phase, bool both)
        {
            if (callbacks == null || !callbacks.TryGetValue(e.GetType(), out var list) || list.Count == 0) return;
            e.current = this;
            foreach (var entry in list.ToArray())
            {
                if (!both && entry.Phase != phase) continue;
                if (e.immediateStopped) break;
                if (entry.Once) list.Remove(entry);
                try { entry.Call(e); }
                catch (Exception x) { Debug.LogException(x); }
            }
        }

        /// <summary>Dispatches the event to this element at once.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            Events.Dispatch(e, this);
        }

        /// <summary>The default action of the element for an event that reached it.</summary>
        public virtual void HandleEvent(EventBase e) {}
    }

    public partial class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; } = true;
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }

        /// <summary>
        /// delegatesFocus and tabIndex are not used by this stub; Unity passes the focus on to a
        /// child when delegatesFocus is set, and orders tab navigation by tabIndex.
        /// </summary>
        public void Focus()
        {
            var c = focusController;
            if (c != null && canGrabFocus) c.Switch(this);
        }

        public void Blur()
        {
            var c = focusController;
            if (c != null && c.focusedElement == this) c.Switch(null);
        }

        public FocusController focusController => (this as VisualElement)?.attachedPanel?.focus;
        public bool canGrabFocus => this is VisualElement v && focusable && v.attachedPanel != null && v.enabledInHierarchy && v.Shown;
    }

    public partial class FocusController
    {
        Focusable focused;
        public Focusable focusedElement => focused;

        internal void Switch(Focusable next)
        {
            if (focused == next) return;
            var old = focused;
            if (old is VisualElement o)
            {
                using (var e = FocusOutEvent.GetPooled()) { e.related = next; Events.Dispatch(e, o); }
                using (var e = BlurEvent.GetPooled()) { e.related = next; Events.Dispatch(e, o); }
            }
            focused = next;
            if (next is VisualElement n)
            {
                using (var e = FocusInEvent.GetPooled()) { e.related = old; Events.Dispatch(e, n); }
                using (var e = FocusEvent.GetPooled()) { e.related = old; Events.Dispatch(e, n); }
            }
        }
    }

    static class Events
    {
        /// <summary>Sends an event to a target through its ancestors, as described at the top of the file.</summary>
        internal static void Dispatch(EventBase e, CallbackEventHandler target)
        {
            e.target = target;
            e.dispatched = true;
            var path = new List<VisualElement>();
            if (target is VisualElement t) for (var p = t.hierarchyParent; p != null; p = p.hierarchyParent) path.Add(p);

            if (e.tricklesDown)
            {
                e.phase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown, false);
            }
            if (!e.isPropagationStopped)
            {
                e.phase = PropagationPhase.AtTarget;
                target.Invoke(e, default, true);
            }
            if (e.bubbles)
            {
                e.phase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, TrickleDown.NoTrickleDown, false);
            }
            e.phase = PropagationPhase.DefaultAction;
            e.current = target;
            if (!e.isDefaultPrevented)
            {
                try { target.HandleEvent(e); }
                catch (Exception x) { Debug.LogException(x); }
            }
            e.phase = PropagationPhase.None;
        }
    }

    public abstract partial class EventBase : IDisposable
    {
        static long clock;
        internal bool dispatched, stopped, immediateStopped, prevented;
        internal PropagationPhase phase;
        internal IEventHandler current;

        /// <summary>
        /// Here the timestamp is a counter raised by one for each created event, so it only orders
        /// events; in Unity it is the creation time in milliseconds.
        /// </summary>
        protected EventBase() { timestamp = ++clock; }

        /// <summary>
        /// Empty in this stub; in Unity, Dispose returns a pooled event to its pool, so the event
        /// must not be used after it.
        /// </summary>
        public void Dispose() {}
        public long timestamp { get; private set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget => current;
        public void StopPropagation() => stopped = true;
        public void StopImmediatePropagation() { stopped = true; immediateStopped = true; }
        public void PreventDefault() => prevented = true;
        public bool isDefaultPrevented => prevented;
        public PropagationPhase propagationPhase => phase;
        public bool isPropagationStopped => stopped;
        /// <summary>Whether the event goes back up the ancestors after its target.</summary>
        public virtual bool bubbles => true;
        /// <summary>Whether the ancestors' TrickleDown callbacks see the event before its target.</summary>
        public virtual bool tricklesDown => true;
        /// <summary>
        /// Here the id is the hash code of the event's type, where Unity assigns each event type
        /// its own registered id.
        /// </summary>
        public long eventTypeId => GetType().GetHashCode();
        /// <summary>
        /// Always null in this stub; in Unity it holds the IMGUI event that the UI event was made
        /// from, when there is one.
        /// </summary>
        public IMGUIEvent_ imguiEvent => null;
        public Vector2 originalMousePosition { get; internal set; }
    }

    public partial class IMGUIEvent_
    {
    }

    public abstract partial class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static long TypeId() => typeof(T).GetHashCode();
        /// <summary>
        /// Each call makes a new event in this stub, where Unity takes one from a pool of released
        /// events and resets it.
        /// </summary>
        public static T GetPooled() => new T();
    }

    /// <summary>The events sent only to their target (enter/leave, focus, geometry, panel, style).</summary>
    public abstract class TargetOnlyEvent<T> : EventBase<T> where T : EventBase<T>, new()
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
    }

    public partial class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public string pointerType { get; internal set; } = "mouse";
        public bool isPrimary { get; internal set; } = true;
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        public Vector3 deltaPosition { get; internal set; }
        public float deltaTime { get; internal set; }
        public int clickCount { get; internal set; }
        public float pressure { get; internal set; }
        public Vector2 tilt { get; internal set; }
        public EventModifiers modifiers { get; internal set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;

        /// <summary>A pointer event at a panel position, its local position in the target's space.</summary>
        public static T GetPooled(VisualElement target, Vector2 panelPosition, int button = 0, int clickCount = 0)
        {
            var e = GetPooled();
            e.position = panelPosition;
            e.localPosition = target != null ? target.WorldToLocal(panelPosition) : panelPosition;
            e.button = button;
            e.clickCount = clickCount;
            e.originalMousePosition = panelPosition;
            return e;
        }
    }

    public partial class PointerDownEvent : PointerEventBase<PointerDownEvent> {}
    public partial class PointerUpEvent : PointerEventBase<PointerUpEvent> {}
    public partial class PointerMoveEvent : PointerEventBase<PointerMoveEvent> {}
    public partial class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; }
    public partial class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; }
    public partial class PointerOverEvent : PointerEventBase<PointerOverEvent> {}
    public partial class PointerOutEvent : PointerEventBase<PointerOutEvent> {}
    public partial class PointerCancelEvent : PointerEventBase<PointerCancelEvent> {}
    public partial class PointerCaptureOutEvent : TargetOnlyEvent<PointerCaptureOutEvent> {}
    public partial class PointerStationaryEvent : PointerEventBase<PointerStationaryEvent> {}
    public partial class ClickEvent : PointerEventBase<ClickEvent> {}

    public partial class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public Vector2 mousePosition { get; internal set; }
        public Vector2 localMousePosition { get; internal set; }
        public Vector2 mouseDelta { get; internal set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
        public EventModifiers modifiers { get; internal set; }
    }

    public partial class MouseDownEvent : MouseEventBase<MouseDownEvent> {}
    public partial class MouseUpEvent : MouseEventBase<MouseUpEvent> {}
    public partial class MouseMoveEvent : MouseEventBase<MouseMoveEvent> {}
    public partial class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { public override bool bubbles => false; }
    public partial class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { public override bool bubbles => false; }
    public partial class MouseOverEvent : MouseEventBase<MouseOverEvent> {}
    public partial class MouseOutEvent : MouseEventBase<MouseOutEvent> {}

    public partial class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public EventModifiers modifiers { get; internal set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;

        public static T GetPooled(char c, KeyCode k, EventModifiers m)
        {
            var e = GetPooled();
            e.character = c;
            e.keyCode = k;
            e.modifiers = m;
            return e;
        }
    }

    public partial class KeyDownEvent : KeyboardEventBase<KeyDownEvent> {}
    public partial class KeyUpEvent : KeyboardEventBase<KeyUpEvent> {}

    public partial class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
    }

    public partial class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public Vector2 move { get; internal set; }
        public Direction direction { get; internal set; }
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }

        public static NavigationMoveEvent GetPooled(Direction d)
        {
            var e = GetPooled();
            e.direction = d;
            e.move = d == Direction.Left ? Vector2.left : d == Direction.Right ? Vector2.right : d == Direction.Up ? Vector2.up : d == Direction.Down ? Vector2.down : Vector2.zero;
            return e;
        }
    }

    public partial class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> {}
    public partial class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> {}

    public partial class FocusEventBase<T> : TargetOnlyEvent<T> where T : FocusEventBase<T>, new()
    {
        internal Focusable related;
        public Focusable relatedTarget => related;
    }

    public partial class FocusEvent : FocusEventBase<FocusEvent> {}
    public partial class BlurEvent : FocusEventBase<BlurEvent> {}
    public partial class FocusInEvent : FocusEventBase<FocusInEvent> { public override bool bubbles => true; }
    public partial class FocusOutEvent : FocusEventBase<FocusOutEvent> { public override bool bubbles => true; }

    public partial class GeometryChangedEvent : TargetOnlyEvent<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public partial class AttachToPanelEvent : TargetOnlyEvent<AttachToPanelEvent>
    {
        internal IPanel origin, destination;
        public IPanel destinationPanel => destination;
        public IPanel originPanel => origin;
    }

    public partial class DetachFromPanelEvent : TargetOnlyEvent<DetachFromPanelEvent>
    {
        internal IPanel origin, destination;
        public IPanel destinationPanel => destination;
        public IPanel originPanel => origin;
    }

    public partial class CustomStyleResolvedEvent : TargetOnlyEvent<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public partial class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public partial class InputEvent : EventBase<InputEvent>
    {
        /// <summary>
        /// Unity fills these through InputEvent.GetPooled(previousData, newData), which this stub
        /// lacks, so here they can only be set from inside the assembly.
        /// </summary>
        public string previousData { get; internal set; }
        public string newData { get; internal set; }
    }

    public partial class TransitionEndEvent : TargetOnlyEvent<TransitionEndEvent> {}
    public partial class TooltipEvent : EventBase<TooltipEvent> {}
}
