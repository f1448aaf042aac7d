using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// One panel of the HUD. <c>PrototypeHud</c> sends events down to these and reads state
    /// back from them. Also builds the keys rows the overlays show under their content.
    /// </summary>
    public abstract class OverlayView : MonoBehaviour
    {
        protected VisualElement Root;
        protected PrototypeHud Hud;

        /// <summary>
        /// Only an explicit Flex counts as visible, so a root whose display was never set reads as
        /// hidden.
        /// </summary>
        public bool IsVisible => Root != null && Root.style.display == DisplayStyle.Flex;

        public virtual void SetVisible(bool visible)
        {
            if (Root != null) Root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Binds a panel, clones its tree once, and joins the common theme.</summary>
        protected void Load(PrototypeHud hud, string treeName, int sortingOrder)
        {
            Hud = hud;
            var asset = Resources.Load<VisualTreeAsset>("UI/" + treeName);
            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = Resources.Load<PanelSettings>("UI/CyviroPanelSettings");
            document.sortingOrder = sortingOrder;
            document.visualTreeAsset = asset;
            Root = document.rootVisualElement;
            // UIDocument may have built the tree from visualTreeAsset already; cloning only into
            // an empty root keeps the panel from holding its content twice.
            if (asset != null && Root.childCount == 0) asset.CloneTree(Root);
            hud?.Theme(Root);
            UiText.Apply(Root);
            Root.style.position = Position.Absolute;
            // The root is stretched over the whole panel and ignores picking, so clicks between
            // the overlay's own elements reach whatever lies beneath.
            Root.style.left = Root.style.top = Root.style.right = Root.style.bottom = 0;
            Root.pickingMode = PickingMode.Ignore;
            foreach (var panel in Root.Children()) TouchUi.Style(panel);
            // Every overlay starts hidden; the caller shows it through SetVisible.
            SetVisible(false);
        }

        /// <summary>Fits the named element to the screen, keeping the given elements whole.</summary>
        protected void Safe(string screen, params string[] whole) => TouchUi.Fit(Root.Q(screen), whole);

        /// <summary>
        /// These controls live on overlays a gamepad navigates by itself, so the pad's own
        /// focus must not stop at them. The keys row keeps its own vocabulary; a focused
        /// <c>Button</c> would add its press to whatever the row says.
        /// </summary>
        protected static Button Unfocusable(Button button)
        {
            if (button != null) button.focusable = false;
            return button;
        }

        /// <summary>The verbs an ENTER keycap stands for that a plain tap already does on a touchscreen, so no chip is drawn for them.</summary>
        private static readonly HashSet<string> Fingers = new HashSet<string>{ "SELECT", "OPEN", "CHOOSE", "OK", "TYPE", "CHANGE" };
        /// <summary>The verbs an ESC keycap stands for that a touchscreen reaches its own way, so no chip is drawn for them.</summary>
        private static readonly HashSet<string> Backs = new HashSet<string> { "BACK", "LEAVE", "RESUME", "CHOOSE NEXT" };

        private static readonly Dictionary<string, VectorImage> icons = new Dictionary<string, VectorImage>();

        /// <summary>
        /// Fills a keys row with its keycaps and labels from a prompt such as
        /// "ENTER SELECT  ·  ESC RESUME". On a touchscreen each entry becomes a tappable chip instead.
        /// </summary>
        protected static void ShowKeys(VisualElement box, string keys)
        {
            box.Clear();
            bool touch = TouchUi.On;
            box.EnableInClassList("touch-keys", touch);
            // Empty entries, such as a trailing '·', are skipped after trimming.
            foreach (var part in keys.Split('·'))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;
                // A "‹ ›" keycap holds a space of its own, so its split is fixed at three
                // characters; otherwise the first space divides key from verb, and an entry with
                // no space is all key and no verb.
                int split = entry.StartsWith("‹ ›") ? 3 : entry.IndexOf(' ');
                string key = split < 0 ? entry : entry.Substring(0, split);
                string does = split < 0 ? "" : entry.Substring(split).Trim();
                if (touch)
                {
                    TouchKey(box, key, does);
                    continue;
                }
                var cap = new Label(key) { pickingMode = PickingMode.Ignore };
                cap.AddToClassList("keycap");
                cap.AddToClassList("f-b");
                box.Add(cap);
                var label = new Label(does) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("key-label");
                label.AddToClassList("f-b");
                box.Add(label);
            }
        }

        /// <summary>Makes the row's ESC or B "BACK" pair clickable, calling <paramref name="back"/>.</summary>
        protected static void BackOnKeys(VisualElement box, System.Action back)
        {
            string label = Loc.T("BACK");
            // The row is read as keycap and label pairs from the front, so this relies on the
            // non-touch layout ShowKeys builds; a touch row of chips has no Label pairs and gets
            // no callback here.
            for (int i = 0; i + 1 < box.childCount; i += 2)
            {
                if (!(box[i] is Label cap) || !(box[i + 1] is Label does)) continue;
                if (cap.text != "ESC" && cap.text != "B") continue;
                // The label is compared with the translated "BACK", so the match follows the
                // current language.
                if (does.text != label) continue;
                foreach (var element in new VisualElement[] { cap, does })
                {
                    element.pickingMode = PickingMode.Position;
                    element.AddToClassList("key-click");
                    element.RegisterCallback<ClickEvent>(_ => back());
                }
            }
        }

        private static bool Says(HashSet<string> words, string does)
        {
            foreach (var word in words)
            {
                // A verb matches in its raw form or as Loc translates it, so prompts built either
                // way hide the same chips.
                if (does == word || does == Loc.T(word)) return true;
            }
            return false;
        }

        private static void TouchKey(VisualElement box, string key, string does)
        {
            if (key == "ESC" && Says(Backs, does)) return;
            if (key == "ENTER" && Says(Fingers, does)) return;
            int slash = key.IndexOf('/');
            // A "LEFT/RIGHT"-style key becomes two chips, one per side, and only when both halves
            // name known keys; slash > 0 rejects a key that starts with '/'.
            if (slash > 0 && TouchUi.KeyNamed(key.Substring(0, slash), out Key left) && TouchUi.KeyNamed(key.Substring(slash + 1), out Key right))
            {
                box.Add(TouchUi.Chip("‹ " + does, left, false));
                box.Add(TouchUi.Chip(does + " ›", right, false));
                return;
            }
            if (TouchUi.KeyNamed(key, out Key single))
                box.Add(TouchUi.Chip(does.Length > 0 ? does : key, single, key == "ENTER"));
        }

        /// <summary>A menu icon by name, loaded once and cached.</summary>
        public static VectorImage Icon(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A name that fails to load caches null, so later calls return null without loading
            // again.
            if (!icons.TryGetValue(name, out var icon)) icons[name] = icon = Resources.Load<VectorImage>("UI/Icons/Menu/" + name);
            return icon;
        }
    }
}
