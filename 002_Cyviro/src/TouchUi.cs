using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// The controls for a touch screen with no keyboard: chips that type the key
    /// they stand for, the soft keyboard replayed as key and text events, and
    /// room for the screen's safe area.
    /// </summary>
    public static class TouchUi
    {
        /// <summary>The device the chips type on.</summary>
        static Keyboard board;
        static readonly Queue<Key> waiting = new Queue<Key>();
        static bool held;

        /// <summary>
        /// The share of the side insets given to the corner elements of a screen.
        /// </summary>
        public const float CornerShare = 1f / 3f;

        static bool styledOn;

        /// <summary>
        /// Whether the touch controls are shown.
        /// </summary>
        public static bool On => TouchControls.Wanted && !PlayerDevice.Pad;

        /// <summary>
        /// Statics outlive play mode when domain reload is off, so every one is reset before the
        /// first scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AtLaunch()
        {
            board = null;
            waiting.Clear();
            held = false;
            screens.Clear();
            styled.Clear();
            lettersAfter.Clear();
            enterAfter = false;
            styledOn = false;
            pretend = null;
            typing = null;

            // a mobile with no keyboard gets the device before anything types
            // into it
            if (Application.isMobilePlatform && Keyboard.current == null) Board();
        }

        /// <summary>The device to type on, added the first time it is asked for.</summary>
        static Keyboard Board()
        {
            Run();
            // A device removed from the Input System is no longer added and is made again.
            if (board != null && board.added) return board;
            board = InputSystem.AddDevice<Keyboard>("Cyviro touch keys");
            return board;
        }

        static Runner runner;
        static void Run()
        {
            if (runner != null) return;
            runner = new GameObject("Touch UI").AddComponent<Runner>();
            // Kept across scenes so the key releases and the typing go on after a load.
            UnityEngine.Object.DontDestroyOnLoad(runner.gameObject);
        }

        /// <summary>Press a key for one frame, behind any key already going down.</summary>
        public static void Press(Key key)
        {
            if (Board() == null) return;

            // A key pressed while another is down would fold into one state, so it waits its turn.
            if (held || waiting.Count > 0) { waiting.Enqueue(key); return; }

            // A state with only this key down, all others up.
            InputSystem.QueueStateEvent(board, new KeyboardState(key));
            held = true;
        }

        /// <summary>Runs ahead of the scripts that read the keyboard.</summary>
        [DefaultExecutionOrder(-1100)]
        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                if (board != null && board.added)
                {
                    if (held)
                    {
                        // Every pressed key is let up the frame after, giving one frame down and
                        // one up per key.
                        InputSystem.QueueStateEvent(board, new KeyboardState());
                        held = false;
                    }
                    else if (waiting.Count > 0)
                    {
                        InputSystem.QueueStateEvent(board, new KeyboardState(waiting.Dequeue()));
                        held = true;
                    }
                    else
                    {
                        // the characters follow once every key before them is up
                        while (lettersAfter.Count > 0) InputSystem.QueueTextEvent(board, lettersAfter.Dequeue());
                        if (enterAfter) { enterAfter = false; Press(Key.Enter); }
                    }
                }

                Type();
            }

            void LateUpdate() => FitAll();
        }

        public static bool KeyNamed(string name, out Key key)
        {
            key = 0;
            switch (name)
            {
                case "ESC": key = Key.Escape; return true;
                case "ENTER": key = Key.Enter; return true;
                case "SPACE": key = Key.Space; return true;
                case "TAB": key = Key.Tab; return true;
                case "DELETE": key = Key.Delete; return true;
                case "BACKSPACE": key = Key.Backspace; return true;
            }

            if (name.Length == 1 && name[0] >= 'A' && name[0] <= 'Z') { key = Key.A + (name[0] - 'A'); return true; }
            // Only F1 to F9; F10 and above do not match.
            if (name.Length == 2 && name[0] == 'F' && name[1] >= '1' && name[1] <= '9') { key = Key.F1 + (name[1] - '1'); return true; }

            return false;
        }

        /// <summary>A chip: the words on a plate, which calls <paramref name="tapped"/> when pressed.</summary>
        public static Button Chip(string words, Action tapped, bool lit = false)
        {
            var chip = new Button { focusable = false };
            chip.AddToClassList("touch-chip");

            var plate = new MenuPlate(10f);
            plate.Look(lit ? new Color(0.10f, 0.32f, 0.38f, 0.9f) : new Color(0.030f, 0.025f, 0.070f, 0.82f),
                       lit ? new Color(0.36f, 0.94f, 1f, 0.95f) : new Color(1, 1, 1, 0.30f),
                       lit ? new Color(0.36f, 0.94f, 1f) : default, 1.5f);
            chip.Add(plate);

            var label = new Label(words) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("touch-chip-label");
            label.AddToClassList("f-b");
            chip.Add(label);

            chip.clicked += () => { PrototypeHud.PlayUi(ProceduralSounds.UiSelect, 0.5f); tapped?.Invoke(); };
            return chip;
        }

        public static Button Chip(string words, Key key, bool lit = false) => Chip(words, () => Press(key), lit);

        /// <summary>
        /// <c>Screen.safeArea</c>'s insets in canvas pixels, left, top, right
        /// and bottom, or those the <c>-safearea</c> launch option gives.
        /// </summary>
        public static Vector4 Insets(VisualElement root)
        {
            if (pretend == null)
            {
                string raw = LaunchOptions.Current.Value("-safearea");
                string[] parts = raw?.Split(',');
                // The option is two numbers, left and bottom; left is used for both sides and top
                // is always zero.
                pretend = parts != null && parts.Length == 2 && float.TryParse(parts[0], out float l) && float.TryParse(parts[1], out float r)
                    ? new Vector4(l, 0f, l, r) : Vector4.zero;
            }
            // An all-zero result from the option means real safe area is used.
            if (pretend.Value != Vector4.zero) return pretend.Value;

            Vector2 canvas = root != null && root.panel != null ? root.panel.visualTree.layout.size : Vector2.zero;
            // Before layout the canvas width can be zero or NaN, and no inset is given then.
            if (canvas.x <= 0f || float.IsNaN(canvas.x) || Screen.width <= 0 || Screen.height <= 0) return Vector4.zero;

            Rect area = Screen.safeArea;
            float perX = canvas.x / Screen.width, perY = canvas.y / Screen.height;

            // the safe area is measured from the bottom left, the canvas from the top left
            return new Vector4(area.xMin * perX, (Screen.height - area.yMax) * perY,
                               (Screen.width - area.xMax) * perX, area.yMin * perY);
        }

        /// <summary>
        /// Name the children of a fitted screen that keep to its corner, and so
        /// get only <see cref="CornerShare"/> of the side insets.
        /// </summary>
        public static void Corners(VisualElement screen, params string[] names)
        {
            foreach (FittedScreen found in screens)
            {
                if (found.Root == screen)
                {
                    found.Corners = names;
                    // A value no real inset takes, so the next FitAll lays the screen out again.
                    found.Fitted = new Vector4(-1, -1, -1, -1);
                }
            }
        }

        /// <summary>
        /// Keep a screen's children clear of the safe area's edges, and keep
        /// doing that for as long as the screen is up.
        /// </summary>
        /// <remarks>
        /// A child whose name is in <paramref name="bleed"/> is left to reach the
        /// panel's own edges.
        /// </remarks>
        public static void Fit(VisualElement screen, params string[] bleed)
        {
            if (screen == null) return;
            Style(screen);

            // A screen is fitted once; calling again keeps the first bleed list.
            foreach (FittedScreen found in screens) if (found.Root == screen) return;
            screens.Add(new FittedScreen { Root = screen, Bleed = bleed });
            if (TouchControls.Wanted || LaunchOptions.Current.Has("-safearea")) Run();
        }

        /// <summary>Give an element the <c>touch</c> class for as long as <see cref="On"/> holds.</summary>
        public static void Style(VisualElement element)
        {
            if (element == null || styled.Contains(element)) return;
            styled.Add(element);

            element.EnableInClassList("touch", styledOn);

            if (TouchControls.Wanted) Run();
        }

        static readonly List<VisualElement> styled = new List<VisualElement>();

        /// <summary>What the field shows, and what has been typed into it.</summary>
        static string typed = "", shown = "";
        static int typingFrame = -10;
        static int typingField, typedField;
        static bool typingShut;
        static TouchScreenKeyboard typing;

        /// <summary>
        /// Keep the soft keyboard open for a field, showing <paramref name="words"/>,
        /// for as long as this is called every frame.
        /// </summary>
        public static void Typing(string words, int field = 0)
        {
            typingFrame = Time.frameCount;
            typingField = field;
            shown = words ?? "";
        }

        /// <summary>Replay whatever the soft keyboard wrote as keys and text for the field that asked for it.</summary>
        static void Type()
        {
            if (!TouchScreenKeyboard.isSupported) return;

            // The field must have asked this frame or the last one, otherwise the keyboard is
            // shut.
            if (Time.frameCount - typingFrame > 1)
            {
                if (typing != null) typing.active = false;
                typing = null;
                typingShut = false;
                return;
            }

            if (typing != null && typingField != typedField) { typing.active = false; typing = null; typingShut = false; }

            if (typing == null)
            {
                // After the user shut the keyboard it stays shut for that field until a fresh
                // press.
                if (typingShut && typingField == typedField && (Pointer.current == null || !Pointer.current.press.wasPressedThisFrame)) return;

                typingShut = false;
                typedField = typingField;
                typed = shown;
                settledFor = 0;

                Board();
                typing = TouchScreenKeyboard.Open(shown, TouchScreenKeyboardType.Default, false, false, false, false, "");
                return;
            }

            if (typing.status == TouchScreenKeyboard.Status.Done)
            {
                Deliver(typing.text);
                // Done sends the last text and then Enter, queued behind any backspaces.
                if (lettersAfter.Count > 0) enterAfter = true;
                else Press(Key.Enter);
                typing = null;
                typingShut = true;
                return;
            }

            if (typing.status != TouchScreenKeyboard.Status.Visible) { typing = null; typingShut = true; return; }

            if (typing.text != typed)
            {
                Deliver(typing.text);
                settledFor = 0;
            }
            else if (waiting.Count > 0 || held)
            {
                settledFor = 0;
            }
            // once settled, the keyboard is given the field's own text
            else if (++settledFor > 6 && shown != typed)
            {
                typed = shown;
                typing.text = shown;
            }
        }

        static void Deliver(string now)
        {
            now ??= "";

            // remove what differs from the end, then add the rest as text
            int shared = 0;
            while (shared < now.Length && shared < typed.Length && now[shared] == typed[shared]) shared++;

            // One backspace per character of the old text past the common start.
            for (int i = typed.Length - shared; i > 0; i--) Press(Key.Backspace);
            for (int i = shared; i < now.Length; i++)
            {
                if (waiting.Count > 0 || held || lettersAfter.Count > 0) lettersAfter.Enqueue(now[i]);
                else InputSystem.QueueTextEvent(board, now[i]);
            }

            typed = now;
        }

        /// <summary>
        /// How many frames the soft keyboard's text has matched what was typed.
        /// </summary>
        static int settledFor;

        /// <summary>
        /// The insets the <c>-safearea</c> launch option gives, read once.
        /// </summary>
        static Vector4? pretend;

        /// <summary>Characters waiting for the keys queued before them.</summary>
        static readonly Queue<char> lettersAfter = new Queue<char>();

        /// <summary>Whether Enter is pressed once the waiting characters are sent.</summary>
        static bool enterAfter;

        sealed class FittedScreen
        {
            public VisualElement Root;
            public string[] Bleed;
            public string[] Corners = Array.Empty<string>();
            public Vector4 Fitted = new Vector4(-1, -1, -1, -1);
        }

        static readonly List<FittedScreen> screens = new List<FittedScreen>();

        static void FitAll()
        {
            // when On changes, and every 120 frames, the class is put right on
            // every styled element and those that are gone are dropped
            bool wanted = On;
            // The pass every 120 frames drops elements and screens that left the panel.
            bool periodic = Time.frameCount % 120 == 0;

            if (wanted != styledOn || periodic)
            {
                styledOn = wanted;
                for (int i = styled.Count - 1; i >= 0; i--)
                {
                    // Only an element with neither panel nor parent is taken as gone.
                    if (styled[i].panel == null && styled[i].parent == null) styled.RemoveAt(i);
                    else styled[i].EnableInClassList("touch", wanted);
                }
            }

            for (int s = screens.Count - 1; s >= 0; s--)
            {
                FittedScreen screen = screens[s];
                if (screen.Root.panel == null) { if (periodic && screen.Root.parent == null) screens.RemoveAt(s); continue; }
                Vector4 inset = Insets(screen.Root);
                // Margins are set only when the insets change; Fitted starts at minus ones so the
                // first pass always sets them.
                if (inset == screen.Fitted) continue;

                screen.Fitted = inset;
                foreach (VisualElement child in screen.Root.Children())
                {
                    if (Array.IndexOf(screen.Bleed, child.name) >= 0) continue;

                    float corner = Array.IndexOf(screen.Corners, child.name) >= 0 ? CornerShare : 1f;
                    child.style.marginLeft = inset.x * corner;
                    // The corner share trims only the sides; top and bottom always take the whole
                    // inset.
                    child.style.marginTop = inset.y;
                    child.style.marginRight = inset.z * corner;
                    child.style.marginBottom = inset.w;
                }
            }
        }
    }
}
