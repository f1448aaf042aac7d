// Stand-in for Unity: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event, GUIUtility). Draws nothing;
// keeps the values set, measures text roughly (a fixed width per character) and answers buttons as not pressed.
using System;

namespace UnityEngine
{
    public partial class Event
    {
        static Event repaint;
        EventType eventType;
        bool used;
        public static Event current => repaint;
        public EventType type => used ? EventType.Used : eventType;
        /// <summary>
        /// Key code and mouse position are fixed at None and zero for every event, whereas Unity
        /// fills them from real input.
        /// </summary>
        public KeyCode keyCode => KeyCode.None;
        public Vector2 mousePosition => Vector2.zero;
        public void Use() => used = true;
        internal static void BeginRepaint() => repaint = new Event { eventType = EventType.Repaint };
        internal static void EndRepaint() => repaint = null;
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            // Only these fields, normal, padding and margin are copied; border, overflow and the
            // active, focused, hover and onNormal states stay new and empty, whereas Unity's copy
            // constructor copies the whole style.
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap; richText = o.richText; font = o.font;
            clipping = o.clipping; imagePosition = o.imagePosition; contentOffset = o.contentOffset; fixedHeight = o.fixedHeight; fixedWidth = o.fixedWidth; stretchWidth = o.stretchWidth;
            normal = new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background };
            padding = new RectOffset(o.padding.left, o.padding.right, o.padding.top, o.padding.bottom);
            margin = new RectOffset(o.margin.left, o.margin.right, o.margin.top, o.margin.bottom);
        }
        public static GUIStyle none => new();
        public GUIStyleState normal { get; set; } = new(); public GUIStyleState active { get; set; } = new(); public GUIStyleState focused { get; set; } = new();
        public GUIStyleState hover { get; set; } = new(); public GUIStyleState onNormal { get; set; } = new();
        public RectOffset border { get; set; } = new(); public RectOffset overflow { get; set; } = new(); public RectOffset padding { get; set; } = new(); public RectOffset margin { get; set; } = new();
        public Vector2 contentOffset { get; set; } public ImagePosition imagePosition { get; set; } public TextClipping clipping { get; set; }
        public int fontSize { get; set; } public FontStyle fontStyle { get; set; } public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; } public bool richText { get; set; } = true; public Font font { get; set; }
        public float fixedHeight { get; set; } public float fixedWidth { get; set; } public bool stretchWidth { get; set; }

        float Size => fontSize > 0 ? fontSize : 13f;
        /// <summary>Text size at about 0.55 em per character and 1.2 em per line.</summary>
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = (c?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.55f + padding.left + padding.right, lines.Length * Size * 1.2f + padding.top + padding.bottom);
        }
        public float CalcHeight(GUIContent c, float w)
        {
            Vector2 one = CalcSize(c);
            float inner = Math.Max(1f, w - padding.left - padding.right);
            int rows = wordWrap ? Math.Max(1, (int)Math.Ceiling((one.x - padding.left - padding.right) / inner)) : 1;
            return (one.y - padding.top - padding.bottom) * rows + padding.top + padding.bottom;
        }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; }
    }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; }
        public int left, right, top, bottom;
        public int horizontal => left + right; public int vertical => top + bottom;
    }

    public partial class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string t) { text = t; }
        public string text { get; set; } = "";
        public static GUIContent none => new();
    }

    public static partial class GUI
    {
        static GUISkin skinValue;
        public static Color color { get; set; } = Color.white; public static Color backgroundColor { get; set; } = Color.white; public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; } public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity; public static bool enabled { get; set; } = true;
        public static GUISkin skin { get => skinValue ??= ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static void Label(Rect r, string t) { }
        public static void Label(Rect r, string t, GUIStyle s) { }
        public static void Label(Rect r, GUIContent t, GUIStyle s) { }
        public static bool Button(Rect r, string t) => false;
        public static bool Button(Rect r, string t, GUIStyle s) => false;
        public static bool Button(Rect r, GUIContent t, GUIStyle s) => false;
        public static void Box(Rect r, GUIContent t, GUIStyle s) { }
        public static void Box(Rect r, string t) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode s) { }
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new() { fontSize = 13 };
        public GUIStyle box { get; set; } = new() { fontSize = 13 };
        public GUIStyle button { get; set; } = new() { fontSize = 13 };
    }

    public static partial class GUILayout
    {
        public static void Label(string t) { }
        public static void Label(string t, GUIStyle s) { }
        public static bool Button(string t) => false;
    }

    public static partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; } public static int keyboardControl { get; set; }
        public static void ExitGUI() { }
        /// <summary>
        /// The point comes back unchanged, ignoring GUI.matrix and any clipping, whereas Unity maps
        /// it through them.
        /// </summary>
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
        public static void RotateAroundPivot(float a, Vector2 p) => GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, a)) * Matrix4x4.Translate(-p) * GUI.matrix;
        public static void ScaleAroundPivot(Vector2 s, Vector2 p) => GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Scale(new Vector3(s.x, s.y, 1)) * Matrix4x4.Translate(-p) * GUI.matrix;
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white; public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 a, Vector3 b) { } public static void DrawWireSphere(Vector3 c, float r) { } public static void DrawWireCube(Vector3 c, Vector3 s) { }
        public static void DrawSphere(Vector3 c, float r) { } public static void DrawCube(Vector3 c, Vector3 s) { }
    }

    /// <summary>The old input manager: no device is pressed (the game reads the Input System stand-in).</summary>
    public static partial class Input
    {
        public static bool GetKey(KeyCode k) => false; public static bool GetKeyDown(KeyCode k) => false; public static bool GetKeyUp(KeyCode k) => false;
        public static Vector3 mousePosition => Vector3.zero; public static bool GetMouseButton(int b) => false; public static bool GetMouseButtonDown(int b) => false;
        public static float GetAxis(string a) => 0f; public static int touchCount => 0; public static bool anyKey => false; public static bool anyKeyDown => false;
    }

    public partial class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static TouchScreenKeyboard Open(string t) => Open(t, TouchScreenKeyboardType.Default);
        public static TouchScreenKeyboard Open(string t, TouchScreenKeyboardType k) => Open(t, k, true, false, false);
        public static TouchScreenKeyboard Open(string t, TouchScreenKeyboardType k, bool a, bool m, bool s) => new() { text = t, active = true };
        public static TouchScreenKeyboard Open(string t, TouchScreenKeyboardType k, bool a, bool m, bool s, bool alert, string placeholder) => Open(t, k, a, m, s);
        public string text { get; set; } public bool active { get; set; } public Status status => active ? Status.Visible : Status.Done;
        public static bool isSupported => false; public static bool visible => false; public static Rect area => Rect.zero; public static bool hideInput { get; set; }
    }
}
