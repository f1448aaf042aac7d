// Stand-in for Unity: Object (ids, names, destroyed-equals-null, Destroy at end of frame, Instantiate, Find*) and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public partial class Object
    {
        static int lastId;
        internal int id = Interlocked.Increment(ref lastId);
        internal bool destroyed;
        string objectName;

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName ?? "";
        internal virtual void SetName(string value) => objectName = value;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public EntityId GetEntityId() => new(id);
        public override string ToString() => $"{name} ({GetType().Name})";

        internal static bool Alive(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (Alive(o)) PlayerLoop.DestroyLater(o, t); }
        public static void DestroyImmediate(Object o) { if (Alive(o)) PlayerLoop.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        /// <summary>Called on the copy that Instantiate makes with MemberwiseClone, to copy what the copy must not share.</summary>
        internal virtual void OnCloned() { }

        public static T Instantiate<T>(T o) where T : Object => (T)Instantiate((Object)o);
        public static T Instantiate<T>(T o, Transform p) where T : Object
        {
            T copy = Instantiate(o);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(p, false);
            return copy;
        }
        public static T Instantiate<T>(T o, Transform p, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(o);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(p, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T o, Vector3 p, Quaternion r) where T : Object
        {
            T copy = Instantiate(o);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(p, r);
            return copy;
        }
        public static T Instantiate<T>(T o, Vector3 p, Quaternion r, Transform parent) where T : Object
        {
            T copy = Instantiate(o, parent);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(p, r);
            return copy;
        }
        public static Object Instantiate(Object o)
        {
            if (!Alive(o)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (o is GameObject go) return Cloner.Clone(go);
            if (o is Component c)
            {
                GameObject copy = Cloner.Clone(c.gameObject);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            var clone = (Object)o.MemberwiseClone();
            clone.FreshIdentity();
            clone.objectName = o.name + "(Clone)";
            clone.OnCloned();
            if (clone is ScriptableObject so) ScriptableObject.Created(so);
            return clone;
        }

        internal void FreshIdentity()
        {
            id = Interlocked.Increment(ref lastId);
            destroyed = false;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive i) where T : Object => FindAll<T>(i == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored in this stub: results come in the order of GameObject.all, then
        /// each object's components, then the live ScriptableObjects. Unity sorts by instance ID
        /// when FindObjectsSortMode.InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive i, FindObjectsSortMode m) where T : Object => FindAll<T>(i == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive i) where T : Object => FindAll<T>(i == FindObjectsInactive.Include).ToArray();

        internal static IEnumerable<T> FindAll<T>(bool inactive) where T : Object
        {
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!Alive(go) || !inactive && !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.components.ToArray())
                {
                    // As in Unity, a disabled component on an active object is found too.
                    if (c is T t && Alive(c)) yield return t;
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object))
            {
                foreach (ScriptableObject so in ScriptableObject.live.ToArray()) if (so is T t && Alive(so)) yield return t;
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return !Alive(b);
            if (b is null) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o is null ? !Alive(this) : o is Object other && this == other;
        public override int GetHashCode() => id;
    }

    public partial struct EntityId : IEquatable<EntityId>
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public bool IsValid() => value != 0;
        public static EntityId None => default;
        public bool Equals(EntityId o) => value == o.value;
        public static bool operator ==(EntityId a, EntityId b) => a.value == b.value;
        public static bool operator !=(EntityId a, EntityId b) => a.value != b.value;
        public override bool Equals(object o) => o is EntityId e && e.value == value;
        public override int GetHashCode() => value;
        public static implicit operator int(EntityId e) => e.value;
        public override string ToString() => value.ToString();
    }

    public partial class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> live = new();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            Created(so);
            return so;
        }

        internal static void Created(ScriptableObject so)
        {
            live.Add(so);
            Messages m = Messages.For(so.GetType());
            PlayerLoop.Call(so, m.Awake);
            PlayerLoop.Call(so, m.OnEnable);
        }
    }

    /// <summary>Copies a GameObject hierarchy for Instantiate, pointing references inside the copy at the copy.</summary>
    static class Cloner
    {
        public static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(original, null, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component from && pair.Value is Component to && from is not Transform) CopyFields(from, to, map);
            }
            foreach (var pair in map)
            {
                if (pair.Value is Component c) c.OnCloned();
            }
            root.transform.SetLocalPositionAndRotation(original.transform.position, original.transform.rotation);
            root.transform.localScale = original.transform.localScale;
            if (root.activeInHierarchy) PlayerLoop.Activate(root);
            return root;
        }

        static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, true) { layer = original.layer, tag = original.tag, isStatic = original.isStatic };
            go.SetActiveRaw(original.activeSelf);
            map[original] = go;
            map[original.transform] = go.transform;
            Transform t = go.transform, o = original.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = o.localPosition; t.localRotation = o.localRotation; t.localScale = o.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                map[c] = go.AddComponentRaw(c.GetType());
            }
            foreach (Transform child in o.children.ToArray()) Copy(child.gameObject, t, map);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Engine parts copy all their state; the game's scripts copy what Unity serialises
            // (public or [SerializeField] fields), lists and arrays copied, references into the
            // copied hierarchy pointed at the copy.
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsInitOnly || f.IsNotSerialized || !f.IsPublic && f.GetCustomAttribute<SerializeFieldAttribute>() == null)) continue;
                    f.SetValue(to, Map(f.GetValue(from), map, !engine));
                }
            }
            if (from is Behaviour fb && to is Behaviour tb) tb.enabledRaw = fb.enabledRaw;
        }

        static object Map(object value, Dictionary<Object, Object> map, bool deep)
        {
            if (value is Object ov) return map.TryGetValue(ov, out Object mapped) ? mapped : value;
            if (!deep) return value;
            if (value is Array array && array.GetType().GetElementType() is Type element && !element.IsPrimitive)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i), map, false), i);
                return copy;
            }
            if (value is System.Collections.IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Map(item, map, false));
                return copy;
            }
            // Other values, such as instances of [Serializable] classes held in a script's fields,
            // are handed to the copy by reference in this stub. Unity's Instantiate gives the copy
            // its own instances of them.
            return value is Array a ? a.Clone() : value;
        }
    }
}
