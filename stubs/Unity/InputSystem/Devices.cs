// Stand-in for Unity's Input System (UnityEngine.InputSystem): devices and the input update. A
// desktop starts with a Keyboard and a Mouse (a Gamepad or Touchscreen is added with AddDevice).
// Changes to controls are queued and applied by the next input update, which runs at the start of
// each frame: the player loop may call InputSystem.Update (then only it updates), otherwise the
// first control read in a new frame (Time.frameCount) runs it. A device that gets input becomes
// current. A run presses keys with Keyboard.current.Press/Release/Tap(Key) (or a control's
// Press/Release/Tap), types with Keyboard.current.Type(text), moves sticks and pointers with Set.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public partial class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> byName = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<InputControl> controls = new List<InputControl>();
        internal bool isAdded;

        public InputDevice() { owner = this; controlName = GetType().Name; }

        public int deviceId { get; internal set; }
        public bool added => isAdded;
        public void MakeCurrent() => InputSystem.MakeCurrent(this);
        public new string displayName => label ?? controlName;

        internal T Add<T>(T c, string name, string shown = null) where T : InputControl
        {
            c.controlName = name;
            c.label = shown;
            byName[name] = c;
            Register(c);
            return c;
        }

        void Register(InputControl c)
        {
            c.owner = this;
            controls.Add(c);
            foreach (var p in c.Parts) Register(p);
        }

        /// <summary>A control by its binding name ("w", "leftShift", "buttonSouth", "leftStick").</summary>
        internal InputControl Control(string name) => byName.TryGetValue(name, out var c) ? c : null;

        internal override void BeginUpdate() { foreach (var c in controls) c.BeginUpdate(); }
    }

    public enum Key
    {
        /// <summary>
        /// The members and their numbers differ from Unity's Key, which has more keys and, for
        /// example, puts Quote and Semicolon before Comma, so a Key cast to or from an int does not
        /// match Unity's value.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Comma, Period, Slash, Minus, Equals, Escape, Backspace, Delete, Home, End, PageUp, PageDown, LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, NumpadEnter, NumpadMinus, NumpadPlus, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public partial class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;
        readonly AnyKeyControl any, ctrl, shift, alt;

        public Keyboard()
        {
            var names = (Key[])Enum.GetValues(typeof(Key));
            keys = new KeyControl[names.Length];
            foreach (var k in names)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                keys[(int)k] = Add(new KeyControl { key = k }, char.ToLowerInvariant(n[0]) + n.Substring(1), shown.TryGetValue(k, out var s) ? s : n);
            }
            any = Add(new AnyKeyControl { parts = () => Array.FindAll(keys, x => x != null) }, "anyKey");
            ctrl = Add(new AnyKeyControl { parts = () => new ButtonControl[] { leftCtrlKey, rightCtrlKey } }, "ctrl");
            shift = Add(new AnyKeyControl { parts = () => new ButtonControl[] { leftShiftKey, rightShiftKey } }, "shift");
            alt = Add(new AnyKeyControl { parts = () => new ButtonControl[] { leftAltKey, rightAltKey } }, "alt");
        }

        public static Keyboard current => InputSystem.Current<Keyboard>();

        public KeyControl aKey => keys[(int)Key.A];
        public KeyControl bKey => keys[(int)Key.B];
        public KeyControl cKey => keys[(int)Key.C];
        public KeyControl dKey => keys[(int)Key.D];
        public KeyControl eKey => keys[(int)Key.E];
        public KeyControl fKey => keys[(int)Key.F];
        public KeyControl gKey => keys[(int)Key.G];
        public KeyControl hKey => keys[(int)Key.H];
        public KeyControl iKey => keys[(int)Key.I];
        public KeyControl jKey => keys[(int)Key.J];
        public KeyControl kKey => keys[(int)Key.K];
        public KeyControl lKey => keys[(int)Key.L];
        public KeyControl mKey => keys[(int)Key.M];
        public KeyControl nKey => keys[(int)Key.N];
        public KeyControl oKey => keys[(int)Key.O];
        public KeyControl pKey => keys[(int)Key.P];
        public KeyControl qKey => keys[(int)Key.Q];
        public KeyControl rKey => keys[(int)Key.R];
        public KeyControl sKey => keys[(int)Key.S];
        public KeyControl tKey => keys[(int)Key.T];
        public KeyControl uKey => keys[(int)Key.U];
        public KeyControl vKey => keys[(int)Key.V];
        public KeyControl wKey => keys[(int)Key.W];
        public KeyControl xKey => keys[(int)Key.X];
        public KeyControl yKey => keys[(int)Key.Y];
        public KeyControl zKey => keys[(int)Key.Z];
        public KeyControl digit0Key => keys[(int)Key.Digit0];
        public KeyControl digit1Key => keys[(int)Key.Digit1];
        public KeyControl digit2Key => keys[(int)Key.Digit2];
        public KeyControl digit3Key => keys[(int)Key.Digit3];
        public KeyControl digit4Key => keys[(int)Key.Digit4];
        public KeyControl digit5Key => keys[(int)Key.Digit5];
        public KeyControl digit6Key => keys[(int)Key.Digit6];
        public KeyControl digit7Key => keys[(int)Key.Digit7];
        public KeyControl digit8Key => keys[(int)Key.Digit8];
        public KeyControl digit9Key => keys[(int)Key.Digit9];
        public KeyControl f1Key => keys[(int)Key.F1];
        public KeyControl f2Key => keys[(int)Key.F2];
        public KeyControl f3Key => keys[(int)Key.F3];
        public KeyControl f4Key => keys[(int)Key.F4];
        public KeyControl f5Key => keys[(int)Key.F5];
        public KeyControl f6Key => keys[(int)Key.F6];
        public KeyControl f7Key => keys[(int)Key.F7];
        public KeyControl f8Key => keys[(int)Key.F8];
        public KeyControl f9Key => keys[(int)Key.F9];
        public KeyControl f10Key => keys[(int)Key.F10];
        public KeyControl f11Key => keys[(int)Key.F11];
        public KeyControl f12Key => keys[(int)Key.F12];
        public KeyControl spaceKey => keys[(int)Key.Space];
        public KeyControl enterKey => keys[(int)Key.Enter];
        public KeyControl tabKey => keys[(int)Key.Tab];
        public KeyControl backquoteKey => keys[(int)Key.Backquote];
        public KeyControl commaKey => keys[(int)Key.Comma];
        public KeyControl periodKey => keys[(int)Key.Period];
        public KeyControl slashKey => keys[(int)Key.Slash];
        public KeyControl minusKey => keys[(int)Key.Minus];
        public KeyControl equalsKey => keys[(int)Key.Equals];
        public KeyControl escapeKey => keys[(int)Key.Escape];
        public KeyControl backspaceKey => keys[(int)Key.Backspace];
        public KeyControl deleteKey => keys[(int)Key.Delete];
        public KeyControl homeKey => keys[(int)Key.Home];
        public KeyControl endKey => keys[(int)Key.End];
        public KeyControl pageUpKey => keys[(int)Key.PageUp];
        public KeyControl pageDownKey => keys[(int)Key.PageDown];
        public KeyControl leftArrowKey => keys[(int)Key.LeftArrow];
        public KeyControl rightArrowKey => keys[(int)Key.RightArrow];
        public KeyControl upArrowKey => keys[(int)Key.UpArrow];
        public KeyControl downArrowKey => keys[(int)Key.DownArrow];
        public KeyControl leftShiftKey => keys[(int)Key.LeftShift];
        public KeyControl rightShiftKey => keys[(int)Key.RightShift];
        public KeyControl leftAltKey => keys[(int)Key.LeftAlt];
        public KeyControl rightAltKey => keys[(int)Key.RightAlt];
        public KeyControl leftCtrlKey => keys[(int)Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[(int)Key.RightCtrl];
        public KeyControl leftMetaKey => keys[(int)Key.LeftMeta];
        public KeyControl rightMetaKey => keys[(int)Key.RightMeta];
        public KeyControl numpadEnterKey => keys[(int)Key.NumpadEnter];
        public KeyControl numpadMinusKey => keys[(int)Key.NumpadMinus];
        public KeyControl numpadPlusKey => keys[(int)Key.NumpadPlus];
        public KeyControl leftCommandKey => keys[(int)Key.LeftMeta];
        public KeyControl rightCommandKey => keys[(int)Key.RightMeta];
        /// <summary>
        /// Display names come from this fixed table, or from the enum name for any other key,
        /// whereas Unity takes a key's display name from the current keyboard layout.
        /// </summary>
        static readonly Dictionary<Key, string> shown = new Dictionary<Key, string> { { Key.Comma, "," }, { Key.Period, "." }, { Key.Slash, "/" }, { Key.Minus, "-" }, { Key.Equals, "=" }, { Key.Backquote, "`" }, { Key.Space, "Space" }, { Key.Escape, "Esc" }, { Key.Enter, "Enter" }, { Key.Digit0, "0" }, { Key.Digit1, "1" }, { Key.Digit2, "2" }, { Key.Digit3, "3" }, { Key.Digit4, "4" }, { Key.Digit5, "5" }, { Key.Digit6, "6" }, { Key.Digit7, "7" }, { Key.Digit8, "8" }, { Key.Digit9, "9" } };

        public ButtonControl ctrlKey => ctrl;
        public ButtonControl shiftKey => shift;
        public ButtonControl altKey => alt;
        public KeyControl this[Key k] => keys[(int)k];
        public AnyKeyControl anyKey => any;
        public event Action<char> onTextInput;

        /// <summary>Every key down that the state holds, every other key up.</summary>
        internal void Apply(KeyboardState state)
        {
            foreach (var k in keys) if (k != null) k.Apply(state.IsDown(k.keyCode) ? 1 : 0);
        }

        internal void Text(char c) => onTextInput?.Invoke(c);

        /// <summary>Holds a key down from the next input update.</summary>
        public void Press(Key k) => this[k].Press();
        /// <summary>Lets a key up from the next input update.</summary>
        public void Release(Key k) => this[k].Release();
        /// <summary>A key down for one update and up the next, as a quick press.</summary>
        public void Tap(Key k) => this[k].Tap();
        /// <summary>Text typed on the keyboard, one character per text event.</summary>
        public void Type(string text) { foreach (var c in text) InputSystem.QueueTextEvent(this, c); }
    }

    public partial class Pointer : InputDevice
    {
        internal Vector2Control at, moved;
        internal ButtonControl down;

        public static Pointer current => InputSystem.Current<Pointer>();
        public Vector2Control position => at;
        public Vector2Control delta => moved;
        public ButtonControl press => down;
    }

    public partial class Mouse : Pointer
    {
        readonly ButtonControl right, middle;
        readonly Vector2Control wheel;

        public Mouse()
        {
            at = Add(new Vector2Control(), "position");
            moved = Add(new Vector2Control { resets = true }, "delta");
            down = Add(new ButtonControl(), "leftButton");
            right = Add(new ButtonControl(), "rightButton");
            middle = Add(new ButtonControl(), "middleButton");
            wheel = Add(new Vector2Control { resets = true }, "scroll");
        }

        public static new Mouse current => InputSystem.Current<Mouse>();
        public ButtonControl leftButton => down;
        public ButtonControl rightButton => right;
        public ButtonControl middleButton => middle;
        public Vector2Control scroll => wheel;
    }

    public partial class Touchscreen : Pointer
    {
        readonly TouchControl primary;

        public Touchscreen()
        {
            // Only a primary touch exists in this stub; Unity's Touchscreen also has a touches
            // array holding several touch controls.
            primary = Add(new TouchControl(), "primaryTouch");
            at = primary.position;
            moved = primary.delta;
            down = primary.press;
        }

        public static new Touchscreen current => InputSystem.Current<Touchscreen>();
        public TouchControl primaryTouch => primary;
    }

    public partial class Gamepad : InputDevice
    {
        readonly StickControl ls, rs;
        readonly DpadControl pad;
        readonly ButtonControl lt, rt, south, north, east, west, lb, rb, start, select, lsb, rsb;

        public Gamepad()
        {
            ls = Add(new StickControl(), "leftStick");
            rs = Add(new StickControl(), "rightStick");
            pad = Add(new DpadControl(), "dpad");
            lt = Add(new ButtonControl(), "leftTrigger");
            rt = Add(new ButtonControl(), "rightTrigger");
            south = Add(new ButtonControl(), "buttonSouth");
            north = Add(new ButtonControl(), "buttonNorth");
            east = Add(new ButtonControl(), "buttonEast");
            west = Add(new ButtonControl(), "buttonWest");
            lb = Add(new ButtonControl(), "leftShoulder");
            rb = Add(new ButtonControl(), "rightShoulder");
            start = Add(new ButtonControl(), "start");
            select = Add(new ButtonControl(), "select");
            lsb = Add(new ButtonControl(), "leftStickPress");
            rsb = Add(new ButtonControl(), "rightStickPress");
        }

        public static Gamepad current => InputSystem.Current<Gamepad>();
        public static ReadOnlyCollection<Gamepad> all => InputSystem.All<Gamepad>();

        public StickControl leftStick => ls;
        public StickControl rightStick => rs;
        public ButtonControl leftTrigger => lt;
        public ButtonControl rightTrigger => rt;
        public ButtonControl buttonSouth => south;
        public ButtonControl buttonNorth => north;
        public ButtonControl buttonEast => east;
        public ButtonControl buttonWest => west;
        public ButtonControl leftShoulder => lb;
        public ButtonControl rightShoulder => rb;
        public ButtonControl startButton => start;
        public ButtonControl selectButton => select;
        public DpadControl dpad => pad;
        public ButtonControl leftStickButton => lsb;
        public ButtonControl rightStickButton => rsb;

        /// <summary>The rumble motors' speeds (kept; nothing shakes).</summary>
        public Vector2 motorSpeeds { get; private set; }
        bool paused;
        public void SetMotorSpeeds(float l, float h) => motorSpeeds = new Vector2(l, h);
        public void ResetHaptics() { motorSpeeds = new Vector2(0, 0); paused = false; }
        /// <summary>
        /// Pausing only sets a flag that nothing reads, and motorSpeeds keeps its value; in Unity,
        /// pausing stops the motors until haptics are resumed, and this stub has no ResumeHaptics.
        /// </summary>
        public void PauseHaptics() => paused = true;
    }

    public partial class Joystick : InputDevice
    {
    }

    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled,
    }

    public enum TouchPhase
    {
        None, Began, Moved, Ended, Canceled, Stationary,
    }

    public static partial class InputSystem
    {
        static readonly List<InputDevice> list = new List<InputDevice>();
        /// <summary>The added devices, the most recently used last.</summary>
        static readonly List<InputDevice> recent = new List<InputDevice>();
        static readonly List<(int Due, InputDevice Device, Action Change)> queue = new List<(int, InputDevice, Action)>();
        internal static int updateCount;
        static int updatedFrame = -1;
        static bool driven;
        static int nextId = 1;

        static InputSystem()
        {
            // A desktop player has a keyboard and a mouse from the start.
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var d = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            // The name goes to the label, so it shows in displayName while name stays the type
            // name; in Unity the name argument becomes the device's name.
            if (name != null) d.label = name;
            d.deviceId = nextId++;
            d.isAdded = true;
            list.Add(d);
            MakeCurrent(d);
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }

        public static void RemoveDevice(InputDevice d)
        {
            if (d == null || !list.Remove(d)) return;
            recent.Remove(d);
            d.isAdded = false;
            onDeviceChange?.Invoke(d, InputDeviceChange.Removed);
        }

        /// <summary>A whole keyboard state (the keys down) to take effect at the next update.</summary>
        public static void QueueStateEvent<TState>(InputDevice d, TState s, double time = -1) where TState : struct
        {
            // Only a KeyboardState on a Keyboard or a TouchState on a Touchscreen has any effect,
            // any other pair is dropped, and time is ignored, while Unity queues state events for
            // any device and stamps them with that time.
            if (d is Keyboard k && s is KeyboardState ks) Queue(d, () => k.Apply(ks));
            else if (d is Touchscreen t && s is TouchState ts) Queue(d, () => t.primaryTouch.Apply(ts));
        }

        /// <summary>A typed character, handed to onTextInput at the next update.</summary>
        public static void QueueTextEvent(InputDevice d, char c, double time = -1)
        {
            // Only a Keyboard takes text here and time is ignored; Unity delivers text events to
            // any device that receives text input.
            if (d is Keyboard k) Queue(d, () => k.Text(c));
        }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static ReadOnlyCollection<InputDevice> devices => list.AsReadOnly();

        /// <summary>The input update: the player loop calls it at the start of a frame.</summary>
        public static void Update()
        {
            driven = true;
            Step();
        }

        /// <summary>Runs the update for a new frame when the loop does not.</summary>
        internal static void Sync()
        {
            if (!driven && Time.frameCount != updatedFrame) Step();
        }

        static void Step()
        {
            updatedFrame = Time.frameCount;
            updateCount++;
            foreach (var d in list) d.BeginUpdate();
            var due = queue.FindAll(q => q.Due <= updateCount);
            queue.RemoveAll(q => q.Due <= updateCount);
            foreach (var q in due)
            {
                if (q.Device != null && !q.Device.isAdded) continue;
                if (q.Device != null) MakeCurrent(q.Device);
                q.Change();
            }
            InputAction.AfterUpdate();
        }

        /// <summary>A change for the next update (or <paramref name="later"/> updates after it).</summary>
        internal static void Queue(InputDevice d, Action change, int later = 0) => queue.Add((updateCount + 1 + later, d, change));

        internal static void MakeCurrent(InputDevice d)
        {
            if (d == null || !d.isAdded) return;
            recent.Remove(d);
            recent.Add(d);
        }

        internal static T Current<T>() where T : InputDevice
        {
            for (int i = recent.Count - 1; i >= 0; i--) if (recent[i] is T t) return t;
            return null;
        }

        internal static ReadOnlyCollection<T> All<T>() where T : InputDevice
        {
            var found = new List<T>();
            foreach (var d in list) if (d is T t) found.Add(t);
            return found.AsReadOnly();
        }

        /// <summary>The control a binding path names ("&lt;Keyboard&gt;/w", "&lt;Gamepad&gt;/leftStick"), on the current device of that kind.</summary>
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int close = path.IndexOf('>');
            if (!path.StartsWith("<") || close < 0) return null;
            // A path is read as one layout in angle brackets followed by a single top-level
            // control name, and the byName lookup holds only controls given to Add, so a path to a
            // part such as <Gamepad>/leftStick/x, a usage or a wildcard gives null here, though
            // Unity resolves them.
            string layout = path.Substring(1, close - 1), control = path.Substring(close + 1).TrimStart('/');
            InputDevice device = null;
            for (int i = recent.Count - 1; i >= 0 && device == null; i--)
            {
                for (var t = recent[i].GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                    if (t.Name == layout) { device = recent[i]; break; }
            }
            return device?.Control(control);
        }
    }
}
