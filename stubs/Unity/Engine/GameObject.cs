// Stand-in for Unity: GameObject (components, [RequireComponent], active state, tags, layers, Find) and Component/Behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool keptOnLoad;
        bool active = true;
        Transform ownTransform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string n) : this(n, true) { }
        public GameObject(string n, params Type[] c) : this(n, true)
        {
            foreach (Type t in c) AddComponent(t);
        }
        internal GameObject(string n, bool _)
        {
            name = n;
            all.Add(this);
            ownTransform = (Transform)AddComponentRaw(typeof(Transform));
        }

        public UnityEngine.SceneManagement.Scene scene => keptOnLoad ? UnityEngine.SceneManagement.Scene.Kept : UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        public Transform transform => ownTransform;
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = ownTransform; t != null; t = t.parentRaw)
                {
                    if (!t.gameObject.active) return false;
                }
                return true;
            }
        }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public GameObject gameObject => this;

        public void SetActive(bool v)
        {
            if (active == v || destroyed) return;
            bool was = activeInHierarchy;
            active = v;
            bool now = activeInHierarchy;
            if (!was && now) PlayerLoop.Activate(this);
            else if (was && !now) PlayerLoop.Deactivate(this);
        }
        internal void SetActiveRaw(bool v) => active = v;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (t == typeof(Transform)) return ownTransform;
            foreach (RequireComponentAttribute need in t.GetCustomAttributes<RequireComponentAttribute>(true))
            {
                foreach (Type required in need.Types)
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }
            Component c = AddComponentRaw(t);
            if (activeInHierarchy) PlayerLoop.Awaken(c);
            return c;
        }

        /// <summary>Makes and attaches the component without calling its messages.</summary>
        internal Component AddComponentRaw(Type t)
        {
            if (t.IsAbstract || !typeof(Component).IsAssignableFrom(t)) throw new ArgumentException($"Cannot add component of type {t}");
            var c = (Component)Activator.CreateInstance(t, true);
            c.owner = this;
            components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }
        public Component GetComponent(Type t)
        {
            foreach (Component c in components) if (t.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive)
        {
            var list = new List<T>();
            Collect(this, inactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T GetComponentInParent<T>()
        {
            // Unlike Unity, whose GetComponentInParent<T>() by default skips GameObjects that are
            // inactive in the hierarchy, this walk checks every ancestor whatever its active
            // state; the plural GetComponentsInParent below does the same.
            for (Transform t = ownTransform; t != null; t = t.parentRaw)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> l) { l.Clear(); l.AddRange(components.OfType<T>()); }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) { var list = new List<T>(); Collect(this, inactive, list, false); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> l) => GetComponentsInChildren(false, l);
        public void GetComponentsInChildren<T>(bool inactive, List<T> l) { l.Clear(); Collect(this, inactive, l, false); }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = ownTransform; t != null; t = t.parentRaw) list.AddRange(t.gameObject.components.OfType<T>());
            return list.ToArray();
        }

        static bool Collect<T>(GameObject go, bool inactive, List<T> into, bool first)
        {
            if (!inactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    into.Add(t);
                    if (first) return true;
                }
            }
            foreach (Transform child in go.ownTransform.children)
            {
                if (Collect(child.gameObject, inactive, into, first) && first) return true;
            }
            return false;
        }

        public static GameObject Find(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            string path = n.TrimStart('/');
            foreach (GameObject go in all)
            {
                if (!Alive(go) || !go.activeInHierarchy) continue;
                if (!path.Contains('/')) { if (go.name == path) return go; continue; }
                if (go.transform.Path().EndsWith(path, StringComparison.Ordinal)) return go;
            }
            return null;
        }
        public static GameObject FindWithTag(string t)
        {
            // A tag that is not defined matches nothing here, so the method gives null, whereas
            // Unity's FindWithTag throws a UnityException for an undefined tag.
            foreach (GameObject go in all) if (Alive(go) && go.activeInHierarchy && go.tag == t) return go;
            return null;
        }
        public bool CompareTag(string t) => tag == t;

        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var go = new GameObject(t.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Mesh(t);
            go.AddComponent<MeshRenderer>();
            switch (t)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Unity gives a Quad primitive a MeshCollider; here it gets no collider at all.
                case PrimitiveType.Quad: break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public void SendMessage(string m)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && Alive(mb)) PlayerLoop.Call(mb, Messages.For(mb.GetType()).Named(m));
            }
        }
    }

    public partial class Component : Object
    {
        internal GameObject owner;

        internal override string GetName() => owner != null ? owner.name : base.GetName();
        internal override void SetName(string value) { if (owner != null) owner.name = value; else base.SetName(value); }

        /// <summary>Called once the component is attached to its GameObject, before any message.</summary>
        internal virtual void Attached() { }
        /// <summary>Called when the component is destroyed, after OnDestroy.</summary>
        internal virtual void Detached() { }

        public Transform transform => owner?.transform;
        public GameObject gameObject => owner;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => owner.GetComponentInChildren<T>(inactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public void GetComponents<T>(List<T> l) => owner.GetComponents(l);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => owner.GetComponentsInChildren<T>(inactive);
        public void GetComponentsInChildren<T>(List<T> l) => owner.GetComponentsInChildren(l);
        public void GetComponentsInChildren<T>(bool inactive, List<T> l) => owner.GetComponentsInChildren(inactive, l);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();
        public bool CompareTag(string t) => owner.CompareTag(t);
        public void SendMessage(string m) => owner.SendMessage(m);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledRaw = true;
        public bool enabled
        {
            get => enabledRaw;
            set
            {
                if (enabledRaw == value) return;
                enabledRaw = value;
                if (this is MonoBehaviour mb && !destroyed && owner != null && owner.activeInHierarchy) PlayerLoop.EnabledChanged(mb, value);
            }
        }
        public bool isActiveAndEnabled => enabledRaw && owner != null && !destroyed && owner.activeInHierarchy;
    }

    /// <summary>Meshes for GameObject.CreatePrimitive: a unit cube, and a coarse sphere stretched for capsule and cylinder.</summary>
    static class Primitives
    {
        public static Mesh Mesh(PrimitiveType t)
        {
            var mesh = new Mesh { name = t.ToString() };
            var v = new List<Vector3>();
            var tri = new List<int>();
            if (t == PrimitiveType.Cube)
            {
                Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (Vector3 f in n)
                {
                    Vector3 a = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up, b = Vector3.Cross(f, a);
                    int s = v.Count;
                    v.Add((f - a - b) * 0.5f); v.Add((f - a + b) * 0.5f); v.Add((f + a + b) * 0.5f); v.Add((f + a - b) * 0.5f);
                    tri.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
            }
            else if (t == PrimitiveType.Quad || t == PrimitiveType.Plane)
            {
                float h = t == PrimitiveType.Plane ? 5f : 0.5f;
                if (t == PrimitiveType.Plane) { v.Add(new(-h, 0, -h)); v.Add(new(-h, 0, h)); v.Add(new(h, 0, h)); v.Add(new(h, 0, -h)); }
                else { v.Add(new(-h, -h, 0)); v.Add(new(-h, h, 0)); v.Add(new(h, h, 0)); v.Add(new(h, -h, 0)); }
                tri.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            }
            else
            {
                const int rings = 8, segments = 12;
                // Capsule and Cylinder both come out as this sphere stretched to 2 units tall and
                // 1 unit wide, which matches Unity's overall size but not a cylinder's flat caps
                // or a capsule's straight middle.
                float stretch = t == PrimitiveType.Sphere ? 1f : 2f;
                for (int r = 0; r <= rings; r++)
                {
                    float phi = Mathf.PI * r / rings;
                    for (int s = 0; s <= segments; s++)
                    {
                        float th = 2 * Mathf.PI * s / segments;
                        v.Add(new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi) * stretch, Mathf.Sin(phi) * Mathf.Sin(th)) * 0.5f);
                    }
                }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = r * (segments + 1) + s, b = a + segments + 1;
                        tri.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
            }
            mesh.SetVertices(v);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
