// Stand-in for Unity: Shader (names, property ids, globals), Material and MaterialPropertyBlock as kept property values,
// and the renderers (MeshFilter, MeshRenderer, LineRenderer, TrailRenderer ...) keeping their settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Named values of any kind, keyed by Shader.PropertyToID.</summary>
    sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> values = new();
        internal void Put(int id, object v) => values[id] = v;
        internal T Take<T>(int id, T none) => values.TryGetValue(id, out object v) && v is T t ? t : none;
        internal void CopyFrom(PropertyValues o) { foreach (var kv in o.values) values[kv.Key] = kv.Value; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> found = new();
        internal static readonly PropertyValues globals = new();
        static readonly HashSet<string> globalKeywords = new();

        public static int PropertyToID(string n)
        {
            lock (ids)
            {
                // Ids are handed out as 1, 2, 3 in the order names are first asked for, so the
                // numbers differ from Unity's. In both, the same name gives the same id within a
                // run.
                if (!ids.TryGetValue(n, out int id)) ids[n] = id = ids.Count + 1;
                return id;
            }
        }
        /// <summary>A plain shader of that name (the stand-in has no shader code to look for).</summary>
        public static Shader Find(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            // Any non-empty name yields a shader, made once and reused while it lives. Unity
            // returns null for a name that matches no shader, so a null check on Find never sees a
            // miss here.
            if (!found.TryGetValue(n, out Shader s) || !s) found[n] = s = new Shader { name = n };
            return s;
        }
        /// <summary>
        /// This is fixed at 2000 for every shader, where Unity reports the queue the shader
        /// declares.
        /// </summary>
        public int renderQueue => 2000;
        public bool isSupported => true;
        public static void WarmupAllShaders() { }
        public static void EnableKeyword(string k) => globalKeywords.Add(k);
        public static void DisableKeyword(string k) => globalKeywords.Remove(k);
        public static float GetGlobalFloat(int n) => globals.Take(n, 0f);
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static void SetGlobalFloat(int n, float v) => globals.Put(n, v);
        public static void SetGlobalFloat(string n, float v) => SetGlobalFloat(PropertyToID(n), v);
        public static void SetGlobalInt(int n, int v) => globals.Put(n, (float)v);
        public static void SetGlobalInt(string n, int v) => SetGlobalInt(PropertyToID(n), v);
        public static void SetGlobalColor(int n, Color c) => globals.Put(n, (Vector4)c);
        public static void SetGlobalVector(int n, Vector4 v) => globals.Put(n, v);
        public static void SetGlobalTexture(int n, Texture t) => globals.Put(n, t);
        public static void SetGlobalMatrix(int n, Matrix4x4 m) => globals.Put(n, m);
        public static void SetGlobalFloatArray(int n, float[] v) => globals.Put(n, (float[])v.Clone());
        public static void SetGlobalFloatArray(string n, float[] v) => SetGlobalFloatArray(PropertyToID(n), v);
        public static void SetGlobalVectorArray(int n, Vector4[] v) => globals.Put(n, (Vector4[])v.Clone());
        public static void SetGlobalVectorArray(string n, Vector4[] v) => SetGlobalVectorArray(PropertyToID(n), v);
    }

    public partial class Material : Object
    {
        PropertyValues props = new();
        HashSet<string> keywords = new();
        Dictionary<string, string> tags = new();
        static readonly int ColorId = Shader.PropertyToID("_Color"), BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex"), BaseMapId = Shader.PropertyToID("_BaseMap");

        public Material(Shader s) { shader = s; name = s != null ? s.name : ""; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue; enableInstancing = m.enableInstancing;
            props.CopyFrom(m.props); keywords = new HashSet<string>(m.keywords); tags = new Dictionary<string, string>(m.tags);
        }
        internal override void OnCloned()
        {
            var p = new PropertyValues(); p.CopyFrom(props); props = p;
            keywords = new HashSet<string>(keywords); tags = new Dictionary<string, string>(tags);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// This reads -1 until it is set. Unity's getter gives the shader's queue when the material
        /// does not override it.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        public Color color
        {
            get => props.values.ContainsKey(ColorId) ? GetColor(ColorId) : props.values.ContainsKey(BaseColorId) ? GetColor(BaseColorId) : Color.white;
            set { SetColor(ColorId, value); SetColor(BaseColorId, value); }
        }
        public Texture mainTexture
        {
            get => GetTexture(MainTexId) ?? GetTexture(BaseMapId);
            set { SetTexture(MainTexId, value); SetTexture(BaseMapId, value); }
        }

        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetColor(int n, Color c) => props.Put(n, (Vector4)c);
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int n, float v) => props.Put(n, v);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetInt(int n, int v) => SetFloat(n, v);
        public void SetInteger(int n, int v) => SetFloat(n, v);
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public void SetVector(int n, Vector4 v) => props.Put(n, v);
        public void SetTexture(string n, Texture t) => SetTexture(Shader.PropertyToID(n), t);
        public void SetTexture(int n, Texture t) => props.Put(n, t);
        public void SetMatrix(int n, Matrix4x4 m) => props.Put(n, m);
        public void SetBuffer(int n, GraphicsBuffer b) => props.Put(n, b);
        public void SetFloatArray(string n, float[] v) => SetFloatArray(Shader.PropertyToID(n), v);
        public void SetFloatArray(int n, float[] v) => props.Put(n, (float[])v.Clone());
        public void SetFloatArray(int n, List<float> v) => props.Put(n, v.ToArray());
        public void SetVectorArray(string n, Vector4[] v) => SetVectorArray(Shader.PropertyToID(n), v);
        public void SetVectorArray(int n, Vector4[] v) => props.Put(n, (Vector4[])v.Clone());
        public void SetVectorArray(int n, List<Vector4> v) => props.Put(n, v.ToArray());

        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Color GetColor(int n) => props.Take(n, Vector4.zero);
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public float GetFloat(int n) => props.Take(n, 0f);
        public Vector4 GetVector(int n) => props.Take(n, Vector4.zero);
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public Texture GetTexture(int n) => props.Take<Texture>(n, null);
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        /// <summary>
        /// This is always empty; Unity lists the texture properties the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() => Array.Empty<string>();
        /// <summary>A stand-in shader declares no property list, so it takes any property.</summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int n) => true;
        /// <summary>
        /// This is true for an unset id or one holding a float, so it never reports a missing
        /// property. Unity answers from the properties the shader declares.
        /// </summary>
        public bool HasFloat(int n) => !props.values.TryGetValue(n, out object v) || v is float;
        public bool HasColor(int n) => !props.values.TryGetValue(n, out object v) || v is Vector4;

        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string t, string v) => tags[t] = v;
        /// <summary>
        /// This does nothing; Unity turns the named shader pass on or off.
        /// </summary>
        public void SetShaderPassEnabled(string p, bool e) { }
        public void CopyPropertiesFromMaterial(Material m) { props.CopyFrom(m.props); keywords = new HashSet<string>(m.keywords); }
    }

    public partial class MaterialPropertyBlock
    {
        readonly PropertyValues props = new();
        internal PropertyValues Values => props;
        public bool isEmpty => props.values.Count == 0;
        public void Clear() => props.values.Clear();
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetColor(int n, Color c) => props.Put(n, (Vector4)c);
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetFloat(int n, float v) => props.Put(n, v);
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetInt(int n, int v) => SetFloat(n, v);
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public void SetVector(int n, Vector4 v) => props.Put(n, v);
        public void SetTexture(int n, Texture t) => props.Put(n, t);
        public void SetMatrix(int n, Matrix4x4 m) => props.Put(n, m);
        public void SetBuffer(int n, GraphicsBuffer b) => props.Put(n, b);
        public void SetBuffer(string n, GraphicsBuffer b) => SetBuffer(Shader.PropertyToID(n), b);
        public void SetFloatArray(int n, float[] v) => props.Put(n, (float[])v.Clone());
        public void SetVectorArray(int n, Vector4[] v) => props.Put(n, (Vector4[])v.Clone());
    }

    public partial class Renderer : Component
    {
        bool on = true;
        Material[] shared = Array.Empty<Material>();
        bool ownsMaterials;
        readonly List<PropertyValues> blocks = new();

        public bool enabled { get => on; set => on = value; }
        /// <summary>
        /// Only enabled and the object's active state decide this. In Unity it is true only while
        /// some camera renders the renderer.
        /// </summary>
        public bool isVisible => on && owner != null && owner.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public UnityEngine.Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public UnityEngine.Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; ownsMaterials = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); ownsMaterials = false; } }
        /// <summary>As in Unity, reading material gives this renderer its own copies of its materials.</summary>
        public Material material { get => Own().Length > 0 ? shared[0] : null; set => sharedMaterial = value; }
        public Material[] materials { get => (Material[])Own().Clone(); set => sharedMaterials = value; }
        Material[] Own()
        {
            if (!ownsMaterials)
            {
                shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                ownsMaterials = true;
            }
            return shared;
        }

        public Bounds localBounds
        {
            get => localBox ?? (GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero));
            set => localBox = value;
        }
        Bounds? localBox;
        /// <summary>The local bounds taken through the transform, as a world box.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds l = localBounds;
                Vector3 lo = l.min, hi = l.max;
                Bounds w = new(transform.TransformPoint(lo), Vector3.zero);
                for (int i = 1; i < 8; i++) w.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
                return w;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b, int i)
        {
            int slot = i + 1;
            while (blocks.Count <= slot) blocks.Add(new PropertyValues());
            blocks[slot].values.Clear();
            if (b != null) blocks[slot].CopyFrom(b.Values);
        }
        public void GetPropertyBlock(MaterialPropertyBlock b)
        {
            b.Clear();
            if (blocks.Count > 0) b.Values.CopyFrom(blocks[0]);
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
    }
    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }
    public partial class SpriteRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        Mesh shared;
        bool owns;
        public Mesh sharedMesh { get => shared; set { shared = value; owns = false; } }
        /// <summary>As in Unity, reading mesh gives this filter its own copy of a shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); owns = true; }
                else if (!owns) { shared = Object.Instantiate(shared); owns = true; }
                return shared;
            }
            set => sharedMesh = value;
        }
    }

    public partial class LineRenderer : Renderer
    {
        readonly List<Vector3> points = new();
        public int positionCount
        {
            get => points.Count;
            set { while (points.Count < value) points.Add(Vector3.zero); if (value >= 0 && points.Count > value) points.RemoveRange(value, points.Count - value); }
        }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < points.Count; i++) points[i] = p[i]; }
        public Vector3 GetPosition(int i) => points[i];
        public float startWidth { get; set; } = 1f; public float endWidth { get; set; } = 1f; public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true; public bool loop { get; set; }
        public AnimationCurve widthCurve { get; set; } = new(); public Gradient colorGradient { get; set; } = new();
        public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; } public int numCornerVertices { get; set; } public int numCapVertices { get; set; } public LineTextureMode textureMode { get; set; }
    }

    public partial class TrailRenderer : Renderer
    {
        /// <summary>
        /// Points come only from AddPosition and stay until Clear. Unity adds points as the
        /// transform moves and drops them after time seconds, so positionCount here does not change
        /// with motion.
        /// </summary>
        readonly List<Vector3> points = new();
        public void Clear() => points.Clear();
        public void AddPosition(Vector3 p) => points.Add(p);
        public int positionCount => points.Count;
        public LineAlignment alignment { get; set; } public Gradient colorGradient { get; set; } = new(); public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white; public float minVertexDistance { get; set; } = 0.1f;
        public float time { get; set; } = 5f; public AnimationCurve widthCurve { get; set; } = new(); public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f; public float endWidth { get; set; } = 1f; public int numCornerVertices { get; set; } public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; } public bool autodestruct { get; set; }
    }
}
