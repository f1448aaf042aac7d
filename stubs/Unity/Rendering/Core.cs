// Stand-in for Unity's scriptable rendering core (UnityEngine.Rendering): volumes and their
// profiles and parameters (values kept; the volume stack answers from the enabled volumes by
// priority), command buffers (commands counted, nothing drawn), render targets, the pipeline
// settings and the graphics state collections a warm-up or trace keeps in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        ShadowsOnly,
    }
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
    public enum ReflectionProbeUsage
    {
        BlendProbes,
        Off,
    }
    public enum LightProbeUsage
    {
        Off,
    }
    public enum GraphicsDeviceType
    {
        Null,
    }
    public enum TextureDimension
    {
        Cube,
    }
    public enum AmbientMode
    {
        Flat,
    }
    public enum DefaultReflectionMode
    {
        Custom,
        Skybox,
    }
    public enum LightShadowResolution
    {
    }
    public enum GraphicsTier
    {
    }
    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8,
    }
    public enum VertexAttribute
    {
    }
    public enum VertexAttributeFormat
    {
    }
    public enum CompareFunction
    {
    }
    public enum BlendMode
    {
    }
    public enum CullMode
    {
    }
    public enum RenderQueue
    {
        GeometryLast,
    }
    public enum ReflectionProbeMode
    {
        Realtime,
    }
    public enum ReflectionProbeRefreshMode
    {
        ViaScripting,
    }
    public enum ReflectionProbeTimeSlicingMode
    {
        NoTimeSlicing,
    }
    public enum ReflectionProbeClearFlags
    {
        SolidColor,
    }
    public enum OpaqueSortMode
    {
    }
    public enum RenderBufferLoadAction
    {
        Load,
    }
    public enum RenderBufferStoreAction
    {
        Store,
    }
    public enum VolumeFrameworkUpdateMode
    {
    }
    public partial struct SphericalHarmonicsL2
    {
    }

    public partial struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute a, VertexAttributeFormat f, int d, int s) { attribute = a; format = f; dimension = d; stream = s; }
        public VertexAttributeDescriptor(VertexAttribute a, VertexAttributeFormat f, int d) : this(a, f, d, 0) {}
        public VertexAttributeDescriptor(VertexAttribute a) : this(a, default, 3, 0) {}
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public partial struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int s, int c, UnityEngine.MeshTopology t) { indexStart = s; indexCount = c; topology = t; vertexCount = 0; }
        public SubMeshDescriptor(int s, int c) : this(s, c, UnityEngine.MeshTopology.Triangles) {}
        public int indexStart, indexCount, vertexCount;
        public UnityEngine.MeshTopology topology;
    }

    /// <summary>A list of rendering commands; each call is counted by name, nothing is drawn.</summary>
    public partial class CommandBuffer : IDisposable
    {
        internal readonly List<string> commands = new List<string>();
        void Note(string c) => commands.Add(c);

        public CommandBuffer() {}
        public string name { get; set; }
        /// <summary>
        /// Unity reports the real byte size of the recorded commands; this stub counts 16 bytes for
        /// each noted command name, so three calls give 48 and Clear brings it back to 0.
        /// </summary>
        public int sizeInBytes => commands.Count * 16;
        public void Clear() => commands.Clear();
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d) => Note("Blit");
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d, UnityEngine.Material m) => Note("Blit");
        public void Blit(RenderTargetIdentifier s, RenderTargetIdentifier d, UnityEngine.Material m, int p) => Note("Blit");
        public void Blit(UnityEngine.Texture s, RenderTargetIdentifier d, UnityEngine.Material m, int p) => Note("Blit");
        public void ClearRenderTarget(bool d, bool c, UnityEngine.Color col) => Note("ClearRenderTarget");
        public void ClearRenderTarget(bool d, bool c, UnityEngine.Color col, float depth) => Note("ClearRenderTarget");
        public void DrawMesh(UnityEngine.Mesh m, UnityEngine.Matrix4x4 t, UnityEngine.Material mat) => Note("DrawMesh");
        public void DrawMesh(UnityEngine.Mesh m, UnityEngine.Matrix4x4 t, UnityEngine.Material mat, int s, int p) => Note("DrawMesh");
        public void DrawMesh(UnityEngine.Mesh m, UnityEngine.Matrix4x4 t, UnityEngine.Material mat, int s, int p, UnityEngine.MaterialPropertyBlock b) => Note("DrawMesh");
        public void DrawProcedural(UnityEngine.Matrix4x4 t, UnityEngine.Material m, int p, UnityEngine.MeshTopology top, int v) => Note("DrawProcedural");
        public void DrawProcedural(UnityEngine.Matrix4x4 t, UnityEngine.Material m, int p, UnityEngine.MeshTopology top, int v, int i) => Note("DrawProcedural");
        public void DrawProcedural(UnityEngine.Matrix4x4 t, UnityEngine.Material m, int p, UnityEngine.MeshTopology top, int v, int i, UnityEngine.MaterialPropertyBlock b) => Note("DrawProcedural");
        public void GetTemporaryRT(int id, int w, int h, int d, UnityEngine.FilterMode f, UnityEngine.RenderTextureFormat fmt) => Note("GetTemporaryRT");
        public void GetTemporaryRT(int id, int w, int h, int d, UnityEngine.FilterMode f, UnityEngine.Experimental.Rendering.GraphicsFormat fmt) => Note("GetTemporaryRT");
        public void GetTemporaryRT(int id, UnityEngine.RenderTextureDescriptor d, UnityEngine.FilterMode f) => Note("GetTemporaryRT");
        public void GetTemporaryRT(int id, int w, int h) => Note("GetTemporaryRT");
        public void ReleaseTemporaryRT(int id) => Note("ReleaseTemporaryRT");
        public void SetGlobalTexture(int n, RenderTargetIdentifier t) => Note("SetGlobalTexture");
        public void SetGlobalTexture(string n, RenderTargetIdentifier t) => Note("SetGlobalTexture");
        public void SetRenderTarget(RenderTargetIdentifier t) => Note("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier t, RenderTargetIdentifier d) => Note("SetRenderTarget");
        public void SetGlobalFloat(int n, float v) => Note("SetGlobalFloat");
        public void SetGlobalVector(int n, UnityEngine.Vector4 v) => Note("SetGlobalVector");
        public void SetViewProjectionMatrices(UnityEngine.Matrix4x4 v, UnityEngine.Matrix4x4 p) => Note("SetViewProjectionMatrices");
        public void DrawRenderer(UnityEngine.Renderer r, UnityEngine.Material m) => Note("DrawRenderer");
        public void SetGlobalColor(int n, UnityEngine.Color c) => Note("SetGlobalColor");
        public void SetGlobalMatrix(int n, UnityEngine.Matrix4x4 m) => Note("SetGlobalMatrix");
        /// <summary>
        /// Disposing here only empties the list of noted command names, and the buffer can still be
        /// used afterwards. Unity's Dispose releases the native buffer.
        /// </summary>
        public void Dispose() => commands.Clear();
    }

    public partial struct ScriptableRenderContext
    {
    }

    /// <summary>The post effects a volume applies: one component per type.</summary>
    public partial class VolumeProfile : UnityEngine.ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of the type (an error when one is there), every parameter overridden when asked.</summary>
        public T Add<T>(bool o) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.active = true;
            if (o) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }

        public T Add<T>() where T : VolumeComponent => Add<T>(false);

        public bool TryGet<T>(out T c) where T : VolumeComponent
        {
            foreach (var x in components) if (x is T t) { c = t; return true; }
            c = null;
            return false;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(x => x is T);
    }

    public partial class Volume : UnityEngine.MonoBehaviour
    {
        VolumeProfile own;

        /// <summary>The volume's own profile, a copy of the shared one made the first time it is asked for.</summary>
        public VolumeProfile profile
        {
            get
            {
                // Unity makes an empty profile even when sharedProfile is null, and copies each
                // shared component into it. This stub returns null in that case, and adds the same
                // component objects to the new list, so an edit made through profile also changes
                // the shared profile's components.
                if (own == null && sharedProfile != null)
                {
                    own = UnityEngine.ScriptableObject.CreateInstance<VolumeProfile>();
                    own.components.AddRange(sharedProfile.components);
                }
                return own;
            }
            set => own = value;
        }

        public VolumeProfile sharedProfile { get; set; }
        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1;
        public float priority { get; set; }
        public float blendDistance { get; set; }
        internal VolumeProfile InUse => own != null ? own : sharedProfile;
    }

    public partial class VolumeComponent : UnityEngine.ScriptableObject
    {
        public bool active { get; set; } = true;
        public string displayName { get; set; }

        /// <summary>The component's parameter fields.</summary>
        internal IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) yield return p;
            }
        }

        public void SetAllOverridesTo(bool s) { foreach (var p in parameters) p.overrideState = s; }
    }

    public partial class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T stored;

        public VolumeParameter() {}
        public VolumeParameter(T v, bool o = false) { stored = v; overrideState = o; }
        public virtual T value { get => stored; set => stored = value; }

        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T v)
        {
            overrideState = true;
            value = v;
        }
    }

    /// <summary>A float kept between its bounds.</summary>
    public partial class ClampedFloatParameter : VolumeParameter<float>
    {
        public float min, max;
        public ClampedFloatParameter(float v, float min, float max, bool o = false) : base(v, o) { this.min = min; this.max = max; }
        public override float value { get => stored; set => stored = Math.Max(min, Math.Min(max, value)); }
    }

    public partial class MinFloatParameter : VolumeParameter<float>
    {
        public float min;
        public MinFloatParameter(float v, float min, bool o = false) : base(v, o) { this.min = min; }
        public override float value { get => stored; set => stored = Math.Max(min, value); }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float v, bool o = false) : base(v, o) {}
    }

    public partial class ClampedIntParameter : VolumeParameter<int>
    {
        public int min, max;
        public ClampedIntParameter(int v, int min, int max, bool o = false) : base(v, o) { this.min = min; this.max = max; }
        public override int value { get => stored; set => stored = Math.Max(min, Math.Min(max, value)); }
    }

    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool v, bool o = false) : base(v, o) {}
    }

    public partial class ColorParameter : VolumeParameter<UnityEngine.Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(UnityEngine.Color v, bool o = false) : base(v, o) {}
        public ColorParameter(UnityEngine.Color v, bool hdr, bool alpha, bool showEyeDropper, bool o = false) : base(v, o) { this.hdr = hdr; showAlpha = alpha; this.showEyeDropper = showEyeDropper; }
    }

    public partial class TextureParameter : VolumeParameter<UnityEngine.Texture>
    {
        public TextureParameter(UnityEngine.Texture v, bool o = false) : base(v, o) {}
    }

    public partial class Vector2Parameter : VolumeParameter<UnityEngine.Vector2>
    {
        public Vector2Parameter(UnityEngine.Vector2 v, bool o = false) : base(v, o) {}
    }

    public partial class VolumeManager
    {
        static VolumeManager only;
        public static VolumeManager instance => only ??= new VolumeManager();
        public VolumeStack stack { get; set; } = new VolumeStack();
    }

    /// <summary>The effects in force: for each type, the component of the enabled volume with the highest priority that holds one.</summary>
    public partial class VolumeStack
    {
        readonly Dictionary<Type, VolumeComponent> defaults = new Dictionary<Type, VolumeComponent>();

        /// <summary>
        /// Unity's stack holds its own components, which VolumeManager.Update fills by blending
        /// every volume that applies by its weight, blend distance and priority. This stub blends
        /// nothing. It returns the active component of the highest-priority enabled volume, and on
        /// a priority tie the volume found later wins. It ignores weight, isGlobal and
        /// blendDistance, and changing the returned component changes that volume's profile.
        /// </summary>
        public T GetComponent<T>() where T : VolumeComponent
        {
            T best = null;
            float top = float.MinValue;
            foreach (var v in UnityEngine.Object.FindObjectsByType<Volume>(UnityEngine.FindObjectsSortMode.None))
            {
                if (!v.isActiveAndEnabled || v.InUse == null || v.priority < top) continue;
                if (v.InUse.TryGet<T>(out var c) && c.active) { best = c; top = v.priority; }
            }
            if (best != null) return best;
            // When no volume holds the type, one default instance is made per type and the same
            // instance is returned each time after that.
            if (!defaults.TryGetValue(typeof(T), out var d)) defaults[typeof(T)] = d = UnityEngine.ScriptableObject.CreateInstance<T>();
            return (T)d;
        }
    }

    /// <summary>A render target handle: its descriptor and name (and the texture when one is given).</summary>
    public partial class RTHandle
    {
        internal UnityEngine.RenderTextureDescriptor descriptor;
        readonly UnityEngine.RenderTexture texture;
        readonly string handleName;

        public RTHandle() {}
        internal RTHandle(UnityEngine.RenderTextureDescriptor d, string n) { descriptor = d; handleName = n; }
        internal RTHandle(UnityEngine.RenderTexture t) { texture = t; handleName = t != null ? t.name : null; }

        public UnityEngine.RenderTexture rt => texture;
        public string name => handleName;
        /// <summary>
        /// This does nothing, while Unity releases the handle's render texture.
        /// </summary>
        public void Release() {}
        public static implicit operator UnityEngine.Texture(RTHandle h) => h?.texture;
    }

    public partial class RenderPipelineAsset : UnityEngine.ScriptableObject
    {
    }

    /// <summary>The camera rendering events (nothing renders, so none is raised).</summary>
    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, UnityEngine.Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, UnityEngine.Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<UnityEngine.Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<UnityEngine.Camera>> endContextRendering;
        public static RenderPipeline currentPipeline { get; internal set; }
    }

    public partial class RenderPipeline
    {
        /// <summary>A render request is taken, and nothing is drawn into its target.</summary>
        public static void SubmitRenderRequest<RequestData>(UnityEngine.Camera c, RequestData d) {}
        public static bool SupportsRenderRequest<RequestData>(UnityEngine.Camera c, RequestData d) => c != null && d is StandardRequest r && r.destination != null;

        public partial class StandardRequest
        {
            public UnityEngine.RenderTexture destination; public int mipLevel; public UnityEngine.CubemapFace face; public int slice;
        }
    }

    public partial struct RenderTargetIdentifier
    {
        readonly int id;
        readonly UnityEngine.Texture texture;
        public RenderTargetIdentifier(int id) { this.id = id; texture = null; }
        public RenderTargetIdentifier(UnityEngine.Texture t) { id = 0; texture = t; }
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
        public static implicit operator RenderTargetIdentifier(UnityEngine.Texture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(RTHandle t) => new RenderTargetIdentifier(t?.rt);
    }

    /// <summary>
    /// The pipeline states a run used, for warming them up next time. Nothing is drawn here, so a
    /// trace records none; a collection is kept in a file of "key: value" lines (device, platform,
    /// quality, states, variants) and read back from it.
    /// </summary>
    public partial class GraphicsStateCollection : UnityEngine.Object
    {
        int states, variants, warmed;
        bool tracing;

        public GraphicsStateCollection()
        {
            graphicsDeviceType = UnityEngine.SystemInfo.graphicsDeviceType;
            runtimePlatform = UnityEngine.Application.platform;
        }

        public GraphicsStateCollection(string path) : this() { LoadFromFile(path); }

        public bool BeginTrace() { tracing = true; return true; }
        public void EndTrace() => tracing = false;

        public bool SaveToFile(string p)
        {
            try
            {
                File.WriteAllText(p, "device: " + graphicsDeviceType + "\nplatform: " + runtimePlatform + "\nquality: " + qualityLevelName + "\nstates: " + states + "\nvariants: " + variants + "\n");
                return true;
            }
            catch (Exception) { return false; }
        }

        public bool LoadFromFile(string p)
        {
            if (!File.Exists(p)) return false;
            foreach (var line in File.ReadAllLines(p))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "device": if (Enum.TryParse(value, out GraphicsDeviceType d)) graphicsDeviceType = d; break;
                    case "platform": if (Enum.TryParse(value, out UnityEngine.RuntimePlatform r)) runtimePlatform = r; break;
                    case "quality": qualityLevelName = value; break;
                    case "states": int.TryParse(value, out states); break;
                    case "variants": int.TryParse(value, out variants); break;
                }
            }
            return true;
        }

        /// <summary>Warms every state at once (there is no GPU to wait for).</summary>
        public Unity.Jobs.JobHandle WarmUp(Unity.Jobs.JobHandle d = default) { warmed = states; return d; }
        public Unity.Jobs.JobHandle WarmUp(Unity.Jobs.JobHandle d, bool trackCacheMiss) { if (trackCacheMiss) cacheMissCollection ??= new GraphicsStateCollection(); return WarmUp(d); }
        public Unity.Jobs.JobHandle WarmUpProgressively(int n, Unity.Jobs.JobHandle d = default) { warmed = Math.Min(states, warmed + Math.Max(0, n)); return d; }
        public bool AppendToFile_(string p) => SaveToFile(p);
        public bool isTracing => tracing;
        public int completedWarmupCount => warmed;
        public int totalGraphicsStateCount => states;
        public int variantCount => variants;
        public GraphicsDeviceType graphicsDeviceType { get; set; }
        public UnityEngine.RuntimePlatform runtimePlatform { get; set; }
        public string qualityLevelName { get; set; }
        public static bool cacheMissCollection_ => false;
        public bool AddVariant(UnityEngine.Shader s, object pass, object k) { variants++; return true; }

        /// <summary>Adds another collection's states and variants to this one.</summary>
        public bool Append(GraphicsStateCollection other)
        {
            if (other == null) return false;
            states += other.states;
            variants += other.variants;
            return true;
        }

        /// <summary>The states a warm-up missed and had to prepare while running.</summary>
        public GraphicsStateCollection cacheMissCollection;
    }

    public static partial class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;
        /// <summary>The project's pipeline: a URP asset with its defaults unless another is set.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            // Unity gives null here when the project uses the built-in pipeline. This stub makes a
            // URP asset on first read and keeps it.
            get => pipeline ??= UnityEngine.ScriptableObject.CreateInstance<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>();
            set => pipeline = value;
        }
        /// <summary>
        /// Unity takes the quality level's pipeline first when one is set. This stub always answers
        /// with defaultRenderPipeline.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
        public static bool lightsUseLinearIntensity { get; set; }
    }

    /// <summary>The data a frame's passes share, one item of each type, made when first asked for.</summary>
    public partial class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!items.TryGetValue(typeof(T), out var item)) items[typeof(T)] = item = new T();
            return (T)item;
        }

        public bool Contains<T>() where T : ContextItem, new() => items.ContainsKey(typeof(T));
    }

    public abstract partial class ContextItem
    {
        public abstract void Reset();
    }

    public partial class DebugManager
    {
        static DebugManager only;
        public static DebugManager instance => only ??= new DebugManager();
        public bool enableRuntimeUI { get; set; } = true;
    }

    public static partial class OnDemandRendering
    {
        public static int renderFrameInterval { get; set; } = 1;
    }

    public partial class ProbeReferenceVolume
    {
    }

    public partial struct ShaderTagId
    {
        readonly string tag;
        public ShaderTagId(string n) { tag = n; }
        public string name => tag;
    }

    public partial struct RenderStateBlock {}
    public partial struct DrawingSettings {}
    public partial struct FilteringSettings {}
    public partial struct CullingResults {}
    public partial class BlitterStub {}

    /// <summary>Full-screen copies; nothing is drawn.</summary>
    public static partial class Blitter
    {
        public static void BlitCameraTexture(CommandBuffer c, RTHandle s, RTHandle d, RenderBufferLoadAction l, RenderBufferStoreAction st, UnityEngine.Material m, int p) => c?.commands.Add("BlitCameraTexture");
        public static void BlitCameraTexture(CommandBuffer c, RTHandle s, RTHandle d) => c?.commands.Add("BlitCameraTexture");
        public static void BlitCameraTexture(CommandBuffer c, RTHandle s, RTHandle d, UnityEngine.Material m, int p) => c?.commands.Add("BlitCameraTexture");
        public static void BlitTexture(CommandBuffer c, RTHandle s, UnityEngine.Vector4 sb, UnityEngine.Material m, int p) => c?.commands.Add("BlitTexture");
        public static void BlitTexture(object a, object b, object c, float m, int p) => (a as CommandBuffer)?.commands.Add("BlitTexture");
    }
}
