// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the UI assets, read from text files.
// A VisualTreeAsset is parsed from UXML: each element by its tag (the UI Toolkit controls, or a
// VisualElement subclass named by its full type name) with its name, class, text/label/value,
// tooltip, picking-mode, focusable and inline style attributes. A StyleSheet is parsed from USS: its
// rules are kept and their --custom properties answer customStyle. A PanelSettings asset is read
// from "key: value" lines. Each type registers its loader for Resources.Load with StandIn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public partial class VisualTreeAsset : UnityEngine.ScriptableObject
    {
        XElement document;

        static VisualTreeAsset() => StandIn.AddAssetLoader(typeof(VisualTreeAsset), p => UiAssets.Read(typeof(VisualTreeAsset), p));

        /// <summary>A tree from UXML text.</summary>
        public static VisualTreeAsset FromUxml(string uxml)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.document = XElement.Parse(uxml);
            return asset;
        }

        public TemplateContainer Instantiate() => CloneTree();

        /// <summary>Adds a fresh copy of every top element of the tree to <paramref name="t"/>.</summary>
        public void CloneTree(VisualElement t)
        {
            if (document == null || t == null) return;
            foreach (var x in document.Elements()) { var e = Build(x); if (e != null) t.Add(e); }
        }

        public TemplateContainer CloneTree()
        {
            var box = new TemplateContainer();
            CloneTree(box);
            return box;
        }

        static VisualElement Build(XElement x)
        {
            string tag = x.Name.LocalName;
            // Style and Template lines only point at other assets.
            if (tag == "Style" || tag == "Template") return null;
            var e = Make(x.Name.NamespaceName, tag);
            foreach (var a in x.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class": foreach (var c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                    case "text": if (e is TextElement te) te.text = v; else if (e is Toggle tg) tg.text = v; break;
                    // Only string, bool, float and int fields take a label here, while Unity's
                    // UXML sets label on a field of any value type.
                    case "label": if (e is BaseField<string> fs) fs.label = v; else if (e is BaseField<bool> fb) fb.label = v; else if (e is BaseField<float> ff) ff.label = v; else if (e is BaseField<int> fi) fi.label = v; break;
                    case "value": SetValue(e, v); break;
                    case "low-value": if (e is Slider s1) s1.lowValue = UssValues.Float(v); else if (e is SliderInt i1) i1.lowValue = (int)UssValues.Float(v); break;
                    case "high-value": if (e is Slider s2) s2.highValue = UssValues.Float(v); else if (e is SliderInt i2) i2.highValue = (int)UssValues.Float(v); break;
                    case "tooltip": e.tooltip = v; break;
                    case "picking-mode": e.pickingMode = v == "Ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                    case "focusable": e.focusable = v == "true"; break;
                    case "style": UssValues.Apply(e.style, v); break;
                    case "choices": if (e is DropdownField d) d.choices = v.Split(',').Select(c => c.Trim()).ToList(); break;
                }
            }
            foreach (var c in x.Elements()) { var child = Build(c); if (child != null) e.Add(child); }
            return e;
        }

        static void SetValue(VisualElement e, string v)
        {
            switch (e)
            {
                case TextField f: f.SetValueWithoutNotify(v); break;
                case Toggle t: t.SetValueWithoutNotify(v == "true"); break;
                case Slider s: s.SetValueWithoutNotify(UssValues.Float(v)); break;
                case SliderInt s: s.SetValueWithoutNotify((int)UssValues.Float(v)); break;
                case DropdownField d: d.SetValueWithoutNotify(v); break;
            }
        }

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>The element a tag stands for: a UI Toolkit type by name, else a VisualElement subclass of that full name.</summary>
        static VisualElement Make(string space, string tag)
        {
            string key = space.StartsWith("UnityEngine.UIElements") || space.Length == 0 ? tag : space + "." + tag;
            if (!types.TryGetValue(key, out var type))
            {
                type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
                if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
                {
                    type = null;
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var t = asm.GetType(key) ?? asm.GetType(tag);
                        if (t != null && typeof(VisualElement).IsAssignableFrom(t)) { type = t; break; }
                    }
                }
                types[key] = type;
            }
            if (type == null)
            {
                Debug.LogWarning("UXML: unknown element <" + tag + ">, made a VisualElement.");
                return new VisualElement();
            }
            return (VisualElement)Activator.CreateInstance(type, true);
        }
    }

    public partial class StyleSheet : UnityEngine.ScriptableObject
    {
        static StyleSheet() => StandIn.AddAssetLoader(typeof(StyleSheet), p => UiAssets.Read(typeof(StyleSheet), p));

        internal readonly List<(string Selector, Dictionary<string, string> Properties)> rules = new List<(string, Dictionary<string, string>)>();

        /// <summary>A sheet from USS text: selectors and their properties, comments dropped.</summary>
        public static StyleSheet FromUss(string uss) => Read<StyleSheet>(uss);

        internal static T Read<T>(string uss) where T : StyleSheet, new()
        {
            var sheet = CreateInstance<T>();
            uss = Regex.Replace(uss ?? "", @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match m in Regex.Matches(uss, @"([^{}]+)\{([^{}]*)\}"))
            {
                var props = new Dictionary<string, string>();
                foreach (var line in m.Groups[2].Value.Split(';'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) props[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                foreach (var selector in m.Groups[1].Value.Split(',')) sheet.rules.Add((selector.Trim(), props));
            }
            return sheet;
        }

        /// <summary>The value of a --custom property that a rule whose selector matches the element gives it (the last rule wins).</summary>
        internal bool TryCustom(VisualElement e, string property, out string value)
        {
            // Unity ranks matching rules by selector specificity before source order. Here only
            // order counts, so a later, less specific rule beats an earlier, more specific one.
            for (int i = rules.Count - 1; i >= 0; i--)
            {
                if (rules[i].Properties.TryGetValue(property, out value) && Selects(rules[i].Selector, e)) return true;
            }
            value = null;
            return false;
        }

        /// <summary>A selector matches on its last part: :root, *, #name, .class(.class…) or a type name.</summary>
        static bool Selects(string selector, VisualElement e)
        {
            // Only the last compound part of the selector is checked, so ancestor and child parts
            // are ignored. In Unity every part of a descendant or child selector must match up the
            // hierarchy.
            var parts = selector.Split(new[] { ' ', '>' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            string last = parts[parts.Length - 1];
            int pseudo = last.IndexOf(':');
            if (last == ":root") return e.hierarchyParent == null || e.hierarchyParent.name == "panel-root";
            // The pseudo-class is cut off, so a :hover or :checked rule matches whatever state the
            // element is in, where Unity applies it only in that state.
            if (pseudo >= 0) last = last.Substring(0, pseudo);
            if (last == "*" || last.Length == 0) return true;
            foreach (Match m in Regex.Matches(last, @"([.#]?)([\w-]+)"))
            {
                string kind = m.Groups[1].Value, word = m.Groups[2].Value;
                if (kind == "." && !e.ClassListContains(word)) return false;
                if (kind == "#" && e.name != word) return false;
                if (kind == "" && e.GetType().Name != word) return false;
            }
            return true;
        }
    }

    public partial class ThemeStyleSheet : StyleSheet
    {
        static ThemeStyleSheet() => StandIn.AddAssetLoader(typeof(ThemeStyleSheet), p => UiAssets.Read(typeof(ThemeStyleSheet), p));
    }

    /// <summary>Reads USS values and applies "property: value" lists to an inline style.</summary>
    static class UssValues
    {
        internal static float Float(string t) => TryFloat(t, out var f) ? f : 0;

        internal static bool TryFloat(string t, out float f) => float.TryParse(Regex.Replace(t ?? "", "(px|%|s|ms|deg)$", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        internal static bool TryColor(string t, out Color c)
        {
            c = default;
            t = t?.Trim().ToLowerInvariant() ?? "";
            if (t.StartsWith("#"))
            {
                string h = t.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
                if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)) return false;
                if (h.Length == 6) n = (n << 8) | 0xff;
                c = new Color(((n >> 24) & 255) / 255f, ((n >> 16) & 255) / 255f, ((n >> 8) & 255) / 255f, (n & 255) / 255f);
                return true;
            }
            var m = Regex.Match(t, @"^rgba?\(([^)]*)\)$");
            if (m.Success)
            {
                var p = m.Groups[1].Value.Split(',').Select(s => Float(s)).ToArray();
                if (p.Length < 3) return false;
                c = new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f, p.Length > 3 ? p[3] : 1);
                return true;
            }
            // Only these six keywords are known and any other color name gives false, though USS
            // accepts more named colors.
            switch (t)
            {
                case "white": c = new Color(1, 1, 1, 1); return true;
                case "black": c = new Color(0, 0, 0, 1); return true;
                case "transparent": c = new Color(0, 0, 0, 0); return true;
                case "red": c = new Color(1, 0, 0, 1); return true;
                case "green": c = new Color(0, 1, 0, 1); return true;
                case "blue": c = new Color(0, 0, 1, 1); return true;
            }
            return false;
        }

        static bool TryLength(string t, out Length l)
        {
            l = default;
            t = t.Trim();
            if (t == "auto") { l = Length.Auto(); return true; }
            if (!TryFloat(t, out var f)) return false;
            l = t.EndsWith("%") ? Length.Percent(f) : new Length(f);
            return true;
        }

        /// <summary>Sets each "kebab-property: value" of the list on the style; unknown ones are skipped.</summary>
        internal static void Apply(IStyle style, string list)
        {
            foreach (var line in list.Split(';'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                // Each side gets the whole value, so one-value margin or padding works. A two- to
                // four-value shorthand fails to parse as a length and is skipped, where Unity
                // spreads the values over the sides as CSS does.
                if (key == "margin" || key == "padding")
                {
                    foreach (var side in new[] { "Top", "Right", "Bottom", "Left" }) Set(style, key + side, value);
                    continue;
                }
                // The kebab name becomes camelCase and is looked up on IStyle. A shorthand with no
                // IStyle property of that name, such as border-width or flex, is dropped here,
                // while Unity's inline style expands it.
                string name = Regex.Replace(key, "-([a-z])", m => m.Groups[1].Value.ToUpperInvariant());
                if (name.StartsWith("Unity")) name = "unity" + name.Substring(5);
                Set(style, name, value);
            }
        }

        static void Set(IStyle style, string name, string value)
        {
            var prop = typeof(IStyle).GetProperty(name);
            if (prop == null) return;
            object v = Convert(prop.PropertyType, value);
            if (v != null) prop.SetValue(style, v);
        }

        static object Convert(Type t, string value)
        {
            if (t == typeof(StyleLength)) return TryLength(value, out var l) ? new StyleLength(l) : (object)null;
            if (t == typeof(StyleFloat)) return TryFloat(value, out var f) ? new StyleFloat(f) : (object)null;
            if (t == typeof(StyleInt)) return TryFloat(value, out var i) ? new StyleInt((int)i) : (object)null;
            if (t == typeof(StyleColor)) return TryColor(value, out var c) ? new StyleColor(c) : (object)null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var e = t.GetGenericArguments()[0];
                string pascal = Regex.Replace(value, "(^|-)([a-z])", m => m.Groups[2].Value.ToUpperInvariant());
                var found = Enum.GetNames(e).FirstOrDefault(n => string.Equals(n, pascal, StringComparison.OrdinalIgnoreCase));
                return found == null ? null : Activator.CreateInstance(t, Enum.Parse(e, found));
            }
            return null;
        }
    }

    /// <summary>
    /// How Resources.Load reads UI assets (each type registers its loader with StandIn): given the
    /// type asked for and a path without extension, the file with that type's extension (.uxml,
    /// .uss/.tss, .asset) is read; null when the type is no UI asset or the file is absent.
    /// </summary>
    public static partial class UiAssets
    {
        /// <summary>The asset of that type at a Resources path ("UI/HudOverlay"), or null.</summary>
        internal static UnityEngine.Object Read(Type type, string resourcePath)
        {
            string file = StandIn.ResourceFile(resourcePath, ".uxml", ".uss", ".tss", ".asset");
            return file == null ? null : Load(type, file.Substring(0, file.Length - Path.GetExtension(file).Length));
        }

        public static UnityEngine.Object Load(Type type, string pathWithoutExtension)
        {
            UnityEngine.Object asset = null;
            string name = Path.GetFileName(pathWithoutExtension);
            if (typeof(VisualTreeAsset).IsAssignableFrom(type) && File.Exists(pathWithoutExtension + ".uxml"))
                asset = VisualTreeAsset.FromUxml(File.ReadAllText(pathWithoutExtension + ".uxml"));
            else if (type == typeof(ThemeStyleSheet) && File.Exists(pathWithoutExtension + ".tss"))
                asset = StyleSheet.Read<ThemeStyleSheet>(File.ReadAllText(pathWithoutExtension + ".tss"));
            else if (typeof(StyleSheet).IsAssignableFrom(type) && type != typeof(ThemeStyleSheet) && File.Exists(pathWithoutExtension + ".uss"))
                asset = StyleSheet.FromUss(File.ReadAllText(pathWithoutExtension + ".uss"));
            else if (typeof(PanelSettings).IsAssignableFrom(type) && File.Exists(pathWithoutExtension + ".asset"))
                asset = PanelSettingsFile.Read(File.ReadAllText(pathWithoutExtension + ".asset"));
            if (ReferenceEquals(asset, null)) return null;
            asset.name = name;
            return asset;
        }
    }

    /// <summary>A PanelSettings asset as "key: value" lines (scaleMode, referenceResolution "x y", screenMatchMode, match, scale, sortingOrder, clearColor, clearDepthStencil).</summary>
    static class PanelSettingsFile
    {
        /// <summary>
        /// Unity stores a PanelSettings asset as a serialized object file. This stub reads only
        /// flat key: value lines for the keys below and leaves every other setting, such as the
        /// theme, at its default.
        /// </summary>
        internal static PanelSettings Read(string text)
        {
            var s = ScriptableObject.CreateInstance<PanelSettings>();
            foreach (var raw in text.Split('\n'))
            {
                int colon = raw.IndexOf(':');
                if (colon <= 0) continue;
                string key = raw.Substring(0, colon).Trim(), value = raw.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "scaleMode": if (Enum.TryParse(value, out PanelScaleMode mode)) s.scaleMode = mode; break;
                    case "screenMatchMode": if (Enum.TryParse(value, out PanelScreenMatchMode match)) s.screenMatchMode = match; break;
                    case "referenceResolution":
                        var xy = value.Split(new[] { ' ', ',', 'x' }, StringSplitOptions.RemoveEmptyEntries);
                        if (xy.Length == 2) s.referenceResolution = new Vector2Int((int)UssValues.Float(xy[0]), (int)UssValues.Float(xy[1]));
                        break;
                    case "match": s.match = UssValues.Float(value); break;
                    case "scale": s.scale = UssValues.Float(value); break;
                    case "sortingOrder": s.sortingOrder = UssValues.Float(value); break;
                    case "clearColor": s.clearColor = value == "true" || value == "1"; break;
                    case "clearDepthStencil": s.clearDepthStencil = value == "true" || value == "1"; break;
                }
            }
            return s;
        }
    }
}
