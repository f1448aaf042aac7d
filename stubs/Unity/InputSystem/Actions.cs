// Stand-in for Unity's Input System (UnityEngine.InputSystem): actions and action maps. An action
// holds binding paths and 2D-vector composites; while enabled it reads the controls they name on
// the current devices: the strongest one gives its value and its active control, a press is a
// bound button going down in this update. started/performed/canceled are raised after each input
// update when an enabled action starts or stops being pressed.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class InputAction : IDisposable
    {
        /// <summary>One binding: a path, or the parts of a composite by name (up, down, left, right).</summary>
        internal sealed class Binding
        {
            public string Path;
            public string Composite;
            public readonly Dictionary<string, string> Parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        static readonly List<InputAction> live = new List<InputAction>();
        internal readonly List<Binding> bindings = new List<Binding>();
        internal InputActionMap map;
        bool on, wasDown;

        public InputAction() {}

        /// <summary>
        /// The interactions, processors and expected control type are dropped here, as are the
        /// matching arguments of AddBinding and With below, while Unity applies them to the
        /// action's bindings.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled => on;

        public void Enable()
        {
            if (on) return;
            on = true;
            wasDown = false;
            live.Add(this);
        }

        public void Disable()
        {
            if (!on) return;
            on = false;
            live.Remove(this);
            if (wasDown) Raise(canceled, InputActionPhase.Canceled);
            wasDown = false;
        }

        public void Dispose() => Disable();

        /// <summary>The bound controls and what each reads: a control alone, or a composite's vector.</summary>
        IEnumerable<(InputControl Control, Vector2 Vector, float Strength, bool Pressed, bool Released)> Reads()
        {
            InputSystem.Sync();
            foreach (var b in bindings)
            {
                if (b.Composite == null)
                {
                    var c = InputSystem.Resolve(b.Path);
                    if (c == null) continue;
                    Vector2 v = c is Vector2Control v2 ? v2.ReadValue() : new Vector2(c.Actuation, 0);
                    yield return (c, v, c.Actuation, c.PressedThisUpdate, c.ReleasedThisUpdate);
                    continue;
                }
                float Part(string n, out InputControl control, ref bool pressed, ref bool released)
                {
                    control = b.Parts.TryGetValue(n, out var p) ? InputSystem.Resolve(p) : null;
                    if (control == null) return 0;
                    pressed |= control.PressedThisUpdate;
                    released |= control.ReleasedThisUpdate;
                    return control.Actuation;
                }
                bool down = false, up = false;
                float u = Part("up", out var cu, ref down, ref up), d = Part("down", out var cd, ref down, ref up);
                float l = Part("left", out var cl, ref down, ref up), r = Part("right", out var cr, ref down, ref up);
                var vector = new Vector2(r - l, u - d);
                float length = (float)Math.Sqrt(vector.x * vector.x + vector.y * vector.y);
                // Only a vector longer than 1 is scaled down, so up alone at 0.6 actuation yields
                // (0, 0.6); Unity's 2D vector composite by default treats each part as on or off
                // and normalizes the result, giving (0, 1).
                if (length > 1) vector = new Vector2(vector.x / length, vector.y / length);
                InputControl strongest = null;
                float most = 0;
                foreach (var (c, s) in new[] { (cu, u), (cd, d), (cl, l), (cr, r) }) if (c != null && s > most) { most = s; strongest = c; }
                yield return (strongest, vector, Math.Min(1, length), down, up);
            }
        }

        /// <summary>The bound control pushed furthest now, or null when none is.</summary>
        public InputControl activeControl
        {
            get
            {
                if (!on) return null;
                InputControl best = null;
                float most = 0;
                foreach (var r in Reads()) if (r.Control != null && r.Strength > most) { most = r.Strength; best = r.Control; }
                return best;
            }
        }

        float Strength()
        {
            float most = 0;
            foreach (var r in Reads()) most = Math.Max(most, r.Strength);
            return most;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!on) return default;
            if (typeof(TValue) == typeof(Vector2))
            {
                Vector2 best = new Vector2(0, 0);
                float most = 0;
                foreach (var r in Reads()) if (r.Strength > most) { most = r.Strength; best = r.Vector; }
                return (TValue)(object)best;
            }
            if (typeof(TValue) == typeof(float)) return (TValue)(object)Strength();
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)IsPressed();
            // Types other than Vector2, float and bool read as default here, where Unity throws
            // when the requested type does not match the value the bound control gives.
            return default;
        }

        public bool IsPressed() => on && Strength() >= ButtonControl.PressPoint;

        public bool WasPressedThisFrame()
        {
            if (!on) return false;
            bool pressed = false;
            foreach (var r in Reads()) pressed |= r.Pressed;
            return pressed && IsPressed();
        }

        public bool WasReleasedThisFrame()
        {
            if (!on) return false;
            bool released = false;
            foreach (var r in Reads()) released |= r.Released;
            return released && !IsPressed();
        }

        public bool triggered => WasPressedThisFrame();

        public InputActionSetupExtensions.BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            bindings.Add(new Binding { Path = path });
            return new InputActionSetupExtensions.BindingSyntax();
        }

        public InputActionSetupExtensions.CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            var b = new Binding { Composite = composite };
            bindings.Add(b);
            return new InputActionSetupExtensions.CompositeSyntax(b);
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>Raises started/performed and canceled for the enabled actions whose press changed.</summary>
        internal static void AfterUpdate()
        {
            foreach (var a in live.ToArray())
            {
                if (a.started == null && a.performed == null && a.canceled == null) continue;
                bool down = a.IsPressed();
                // Every action type gets started and performed once when the press begins; for a
                // Value action Unity raises performed again on each change of value, which never
                // happens here.
                if (down && !a.wasDown) { a.Raise(a.started, InputActionPhase.Started); a.Raise(a.performed, InputActionPhase.Performed); }
                else if (!down && a.wasDown) a.Raise(a.canceled, InputActionPhase.Canceled);
                a.wasDown = down;
            }
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase phase) => handlers?.Invoke(new CallbackContext(this, phase));

        public struct CallbackContext
        {
            readonly InputAction owner;
            readonly InputActionPhase phase;
            internal CallbackContext(InputAction a, InputActionPhase p) { owner = a; phase = p; }
            public TValue ReadValue<TValue>() where TValue : struct => owner != null ? owner.ReadValue<TValue>() : default;
            public InputControl control => owner?.activeControl;
            public bool performed => phase == InputActionPhase.Performed;
            public bool started => phase == InputActionPhase.Started;
            public bool canceled => phase == InputActionPhase.Canceled;
            public InputAction action => owner;
        }
    }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public static partial class InputActionSetupExtensions
    {
        /// <summary>Adds the named parts of a composite binding.</summary>
        public struct CompositeSyntax
        {
            readonly InputAction.Binding binding;
            internal CompositeSyntax(InputAction.Binding b) { binding = b; }

            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                this.binding.Parts[name] = binding;
                return this;
            }
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            var action = new InputAction(name, type, binding) { map = map };
            map.actions.Add(action);
            // Adding to an enabled map enables the new action here, whereas Unity throws
            // InvalidOperationException while the map is enabled.
            if (map.enabled) action.Enable();
            return action;
        }

        public partial struct BindingSyntax
        {
        }
    }

    public partial class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        internal bool enabled;

        public InputActionMap() {}
        public InputActionMap(string n) { name = n; }
        public string name { get; }

        public void Enable()
        {
            enabled = true;
            foreach (var a in actions) a.Enable();
        }

        public void Disable()
        {
            enabled = false;
            foreach (var a in actions) a.Disable();
        }

        public void Dispose() => Disable();
    }

    public partial class InputActionAsset : UnityEngine.ScriptableObject
    {
    }

    public enum InputActionType
    {
        Value, Button, PassThrough,
    }
}
