// Stand-in for Unity: JsonUtility. Writes and reads the fields Unity serialises (public or [SerializeField], not
// readonly or [NonSerialized]): numbers, bools, strings, enums as numbers, arrays and lists, nested serialisable
// classes and structs (Vector3, Color ... by their fields). Missing fields keep their initial values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static IEnumerable<FieldInfo> Serialized(Type t)
        {
            var chain = new List<Type>();
            for (Type k = t; k != null && k != typeof(object) && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && k != typeof(ValueType); k = k.BaseType) chain.Insert(0, k);
            foreach (Type k in chain)
            {
                foreach (FieldInfo f in k.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeFieldAttribute>() == null) continue;
                    // Any field with a compiler-made name is skipped here. That includes an
                    // auto-property backing field marked [field: SerializeField], which Unity
                    // writes and reads under its generated name.
                    if (f.Name.Contains('<')) continue;
                    yield return f;
                }
            }
        }

        static bool IsList(Type t, out Type element)
        {
            element = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            return element != null;
        }

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
        static bool Nested(Type t) => !Plain(t) && !typeof(Object).IsAssignableFrom(t) && (t.IsValueType || t.GetCustomAttribute<SerializableAttribute>() != null || t.Namespace == typeof(Vector3).Namespace);

        public static string ToJson(object o) => ToJson(o, false);
        public static string ToJson(object o, bool p)
        {
            if (o == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, o, p, 0);
            return sb.ToString();
        }

        static void Indent(StringBuilder sb, bool pretty, int depth) { if (pretty) sb.Append('\n').Append(' ', depth * 4); }

        static void WriteObject(StringBuilder sb, object o, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Serialized(o.GetType()))
            {
                Type t = f.FieldType;
                if (!Plain(t) && !IsList(t, out _) && !Nested(t) && !typeof(Object).IsAssignableFrom(t)) continue;
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                sb.Append(JsonSerializer.Serialize(f.Name)).Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(o), t, pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            if (t == typeof(string)) { sb.Append(JsonSerializer.Serialize((string)v ?? "")); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (Plain(t)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object u && u ? u.GetInstanceID() : 0).Append('}'); return; }
            if (IsList(t, out Type element))
            {
                sb.Append('[');
                bool first = true;
                if (v is IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, element, pretty, depth + 1);
                    }
                }
                if (!first) Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? Activator.CreateInstance(t, true), pretty, depth);
        }

        public static T FromJson<T>(string j)
        {
            if (string.IsNullOrWhiteSpace(j)) return default;
            // The new object is made by reflection for any T, including types derived from
            // UnityEngine.Object such as MonoBehaviour. Unity's FromJson throws an
            // ArgumentException for those and leaves them to FromJsonOverwrite.
            object target = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(j, target, out target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string j, object o) => FromJsonOverwrite(j, o, out _);

        static void FromJsonOverwrite(string j, object o, out object result)
        {
            if (string.IsNullOrWhiteSpace(j)) { result = o; return; }
            JsonDocument doc;
            try { doc = JsonDocument.Parse(j, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                result = Fill(doc.RootElement, o);
            }
        }

        static object Fill(JsonElement e, object target)
        {
            foreach (FieldInfo f in Serialized(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (Read(value, f.FieldType, f.GetValue(target), out object read)) f.SetValue(target, read);
            }
            return target;
        }

        static bool Read(JsonElement e, Type t, object current, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string)) { value = e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText(); return true; }
                if (t == typeof(bool)) { value = e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0; return e.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number; }
                if (t.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) { value = Enum.ToObject(t, e.GetInt64()); return true; }
                    if (e.ValueKind == JsonValueKind.String && Enum.TryParse(t, e.GetString(), true, out object parsed)) { value = parsed; return true; }
                    return false;
                }
                if (Plain(t))
                {
                    if (e.ValueKind != JsonValueKind.Number) return false;
                    value = Convert.ChangeType(e.GetDouble(), t == typeof(char) ? typeof(int) : t, CultureInfo.InvariantCulture);
                    if (t == typeof(long)) value = e.GetInt64();
                    else if (t == typeof(ulong)) value = e.GetUInt64();
                    if (t == typeof(char)) value = (char)(int)value;
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(t)) return false;
                if (IsList(t, out Type element))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        object seed = Plain(element) || IsList(element, out _) ? null : Activator.CreateInstance(element, true);
                        items.Add(Read(item, element, seed, out object read) ? read : seed ?? (element.IsValueType ? Activator.CreateInstance(element) : null));
                    }
                    if (t.IsArray)
                    {
                        var array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        value = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(t);
                        foreach (object item in items) list.Add(item);
                        value = list;
                    }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                value = Fill(e, current ?? Activator.CreateInstance(t, true));
                return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    public partial struct Hash128 : IEquatable<Hash128>
    {
        ulong lo, hi;
        /// <summary>A 128-bit hash of the text (two 64-bit FNV-1a runs with different seeds).</summary>
        public static Hash128 Compute(string s)
        {
            // These seeds and mixing steps are not Unity's Hash128 algorithm. The same text gives
            // a different hash here than in Unity, so hashes saved by Unity will not match ones
            // computed here.
            ulong a = 14695981039346656037UL, b = 0x9E3779B97F4A7C15UL;
            foreach (char c in s ?? "")
            {
                a = (a ^ c) * 1099511628211UL;
                b = (b ^ c) * 0x100000001B3UL + 0x632BE59BD9B4E019UL;
            }
            return new Hash128 { lo = a, hi = b };
        }
        public bool Equals(Hash128 o) => lo == o.lo && hi == o.hi;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(lo, hi);
        public override string ToString() => hi.ToString("x16") + lo.ToString("x16");
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }
}
