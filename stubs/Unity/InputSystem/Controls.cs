// Stand-in for Unity's Input System (UnityEngine.InputSystem.Controls): the controls of a device.
// A control holds its value for the current input update; a button knows whether it went down or
// up in this update (wasPressedThisFrame/wasReleasedThisFrame). Values change only when the Input
// System updates (at the start of a frame), from state queued by the game or by a run: Press,
// Release, Tap and Set queue such changes.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public partial class InputControl
    {
        internal InputDevice owner;
        internal string controlName, label;

        public string name => controlName;
        public string path => owner == null || owner == this ? "/" + controlName : owner.path + "/" + controlName;
        public InputDevice device => owner;
        public string displayName => label ?? controlName;

        /// <summary>How far the control is pushed, 0 to 1 (a stick's length), for actions.</summary>
        internal virtual float Actuation => 0;
        internal virtual bool PressedThisUpdate => false;
        internal virtual bool ReleasedThisUpdate => false;
        /// <summary>Called at the start of every input update, before queued changes apply.</summary>
        internal virtual void BeginUpdate() {}
        /// <summary>The controls inside this one (a stick's axes and directions).</summary>
        internal virtual IEnumerable<InputControl> Parts => Array.Empty<InputControl>();
        public override string ToString() => path;
    }

    public partial class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue stored;

        public TValue ReadValue()
        {
            InputSystem.Sync();
            return Current;
        }

        internal virtual TValue Current => stored;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl : UnityEngine.InputSystem.InputControl<float>
    {
        internal const float PressPoint = 0.5f;
        int pressedIn = -1, releasedIn = -1;

        public bool isPressed { get { InputSystem.Sync(); return Down; } }
        public bool wasPressedThisFrame { get { InputSystem.Sync(); return PressedThisUpdate; } }
        public bool wasReleasedThisFrame { get { InputSystem.Sync(); return ReleasedThisUpdate; } }

        internal virtual bool Down => stored >= PressPoint;
        internal override bool PressedThisUpdate => pressedIn == InputSystem.updateCount;
        internal override bool ReleasedThisUpdate => releasedIn == InputSystem.updateCount;
        internal override float Actuation => Math.Abs(Current);

        /// <summary>Applies a value now (inside an input update), noting a press or release.</summary>
        internal void Apply(float v)
        {
            bool was = stored >= PressPoint, now = v >= PressPoint;
            stored = v;
            if (now && !was) pressedIn = InputSystem.updateCount;
            if (!now && was) releasedIn = InputSystem.updateCount;
        }

        /// <summary>Holds the button down from the next input update.</summary>
        public void Press() => InputSystem.Queue(device, () => Apply(1));
        /// <summary>Lets the button up from the next input update.</summary>
        public void Release() => InputSystem.Queue(device, () => Apply(0));
        /// <summary>Down for one update, up the update after.</summary>
        public void Tap() { Press(); InputSystem.Queue(device, () => Apply(0), 1); }
        /// <summary>An analog value (a trigger), from the next input update.</summary>
        public void Set(float v) => InputSystem.Queue(device, () => Apply(v));
    }

    public partial class KeyControl : ButtonControl
    {
        internal UnityEngine.InputSystem.Key key;
        public UnityEngine.InputSystem.Key keyCode => key;
    }

    /// <summary>A button that is down while any of its parts is (any key; shift as either shift).</summary>
    public partial class AnyKeyControl : ButtonControl
    {
        internal Func<IEnumerable<ButtonControl>> parts;
        internal override bool Down { get { foreach (var p in parts()) if (p.Down) return true; return false; } }
        internal override float Current => Down ? 1 : 0;
        internal override bool PressedThisUpdate { get { foreach (var p in parts()) if (p.PressedThisUpdate) return true; return false; } }
        internal override bool ReleasedThisUpdate
        {
            get
            {
                if (Down) return false;
                foreach (var p in parts()) if (p.ReleasedThisUpdate) return true;
                return false;
            }
        }
    }

    public partial class AxisControl : UnityEngine.InputSystem.InputControl<float>
    {
        internal override float Actuation => Math.Abs(Current);
    }

    /// <summary>Two axes; a stick or d-pad also has direction buttons that follow them.</summary>
    public partial class Vector2Control : UnityEngine.InputSystem.InputControl<UnityEngine.Vector2>
    {
        readonly AxisControl ax = new AxisControl { controlName = "x" }, ay = new AxisControl { controlName = "y" };
        /// <summary>Deltas and scrolls last one update, then read zero.</summary>
        internal bool resets;

        public AxisControl x => ax;
        public AxisControl y => ay;
        internal override UnityEngine.Vector2 Current => new UnityEngine.Vector2(ax.stored, ay.stored);
        internal override float Actuation { get { var v = Current; return (float)Math.Sqrt(v.x * v.x + v.y * v.y); } }

        internal virtual void Apply(UnityEngine.Vector2 v)
        {
            ax.stored = v.x;
            ay.stored = v.y;
        }

        internal override void BeginUpdate()
        {
            if (resets) Apply(new UnityEngine.Vector2(0, 0));
        }

        internal override IEnumerable<UnityEngine.InputSystem.InputControl> Parts => new UnityEngine.InputSystem.InputControl[] { ax, ay };

        /// <summary>The value from the next input update.</summary>
        public void Set(UnityEngine.Vector2 v) => InputSystem.Queue(device, () => Apply(v));
    }

    /// <summary>A two-axis control that also reads as four direction buttons (a stick, a d-pad).</summary>
    public abstract class DirectionsControl : Vector2Control
    {
        readonly ButtonControl u = new ButtonControl { controlName = "up" }, d = new ButtonControl { controlName = "down" }, l = new ButtonControl { controlName = "left" }, r = new ButtonControl { controlName = "right" };
        public ButtonControl up => u;
        public ButtonControl down => d;
        public ButtonControl left => l;
        public ButtonControl right => r;
        internal override IEnumerable<UnityEngine.InputSystem.InputControl> Parts => new UnityEngine.InputSystem.InputControl[] { x, y, u, d, l, r };

        internal override void Apply(UnityEngine.Vector2 v)
        {
            base.Apply(v);
            u.Apply(Math.Max(0, v.y)); d.Apply(Math.Max(0, -v.y)); r.Apply(Math.Max(0, v.x)); l.Apply(Math.Max(0, -v.x));
        }
    }

    public partial class StickControl : DirectionsControl { }

    public partial class DpadControl : DirectionsControl { }

    public partial class TouchControl : UnityEngine.InputSystem.InputControl<UnityEngine.InputSystem.LowLevel.TouchState>
    {
        readonly ButtonControl pressed = new ButtonControl { controlName = "press" };
        readonly Vector2Control at = new Vector2Control { controlName = "position" }, moved = new Vector2Control { controlName = "delta", resets = true };
        readonly IntegerControl id = new IntegerControl { controlName = "touchId" };
        readonly TouchPhaseControl stage = new TouchPhaseControl { controlName = "phase" };

        public ButtonControl press => pressed;
        public Vector2Control position => at;
        public Vector2Control delta => moved;
        public IntegerControl touchId => id;
        public TouchPhaseControl phase => stage;
        internal override float Actuation => pressed.Actuation;
        internal override UnityEngine.InputSystem.LowLevel.TouchState Current => new UnityEngine.InputSystem.LowLevel.TouchState { touchId = id.stored, position = at.Current, delta = moved.Current, phase = stage.stored };

        internal override void BeginUpdate()
        {
            moved.BeginUpdate();
            if (stage.stored == UnityEngine.InputSystem.TouchPhase.Began || stage.stored == UnityEngine.InputSystem.TouchPhase.Moved) stage.stored = UnityEngine.InputSystem.TouchPhase.Stationary;
            else if (stage.stored == UnityEngine.InputSystem.TouchPhase.Ended) stage.stored = UnityEngine.InputSystem.TouchPhase.None;
        }

        /// <summary>A whole touch state at once (from QueueStateEvent).</summary>
        internal void Apply(UnityEngine.InputSystem.LowLevel.TouchState t)
        {
            id.stored = t.touchId;
            at.Apply(t.position);
            moved.Apply(t.delta);
            stage.stored = t.phase;
            bool touching = t.phase == UnityEngine.InputSystem.TouchPhase.Began || t.phase == UnityEngine.InputSystem.TouchPhase.Moved || t.phase == UnityEngine.InputSystem.TouchPhase.Stationary;
            pressed.Apply(touching ? 1 : 0);
        }

        /// <summary>A finger down at a screen point from the next input update.</summary>
        public void Begin(UnityEngine.Vector2 point) => InputSystem.Queue(device, () => { id.stored++; at.Apply(point); stage.stored = UnityEngine.InputSystem.TouchPhase.Began; pressed.Apply(1); });
        /// <summary>The finger moved to a screen point.</summary>
        public void Move(UnityEngine.Vector2 point) => InputSystem.Queue(device, () => { moved.Apply(point - at.Current); at.Apply(point); stage.stored = UnityEngine.InputSystem.TouchPhase.Moved; });
        /// <summary>The finger lifted.</summary>
        public void End() => InputSystem.Queue(device, () => { stage.stored = UnityEngine.InputSystem.TouchPhase.Ended; pressed.Apply(0); });

        internal override IEnumerable<UnityEngine.InputSystem.InputControl> Parts => new UnityEngine.InputSystem.InputControl[] { pressed, at, moved, id, stage };
    }

    public partial class IntegerControl : UnityEngine.InputSystem.InputControl<int>
    {
    }

    public partial class TouchPhaseControl : UnityEngine.InputSystem.InputControl<UnityEngine.InputSystem.TouchPhase>
    {
    }
}
