// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline
// asset, per-camera and per-light data, renderer features and passes, decals and the post effects
// a volume profile holds. Every setting is kept and reads back; nothing is rendered, so no pass is
// ever recorded or executed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public abstract partial class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) {}
        public ScriptableRenderPassInput input { get; private set; }
        public void ConfigureInput(ScriptableRenderPassInput i) => input = i;
        public bool requiresIntermediateTexture { get; set; }
        public string profilingSampler;
    }

    public abstract partial class ScriptableRendererFeature : UnityEngine.ScriptableObject
    {
        bool active = true;
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public bool isActive => active;
        public void SetActive(bool a) => active = a;
        protected virtual void Dispose(bool d) {}
    }

    /// <summary>A camera's renderer: it keeps the passes enqueued for the next frame.</summary>
    public partial class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> queued = new List<ScriptableRenderPass>();
        public void EnqueuePass(ScriptableRenderPass p) { if (p != null) queued.Add(p); }
    }

    public partial struct RenderingData
    {
    }

    public static partial class RenderingUtils
    {
        /// <summary>Makes a handle for the descriptor when there is none or its size or format differ; true when it made one.</summary>
        public static bool ReAllocateHandleIfNeeded(ref RTHandle h, in UnityEngine.RenderTextureDescriptor d, UnityEngine.FilterMode f = default, UnityEngine.TextureWrapMode w = default, bool isShadowMap = false, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            // Only width and height are compared, so a descriptor that changes format, depth or
            // MSAA alone keeps the old handle, and the filter, wrap, aniso and bias arguments are
            // ignored; URP's version also reallocates when the format, filter mode or wrap mode
            // differ.
            if (h != null && h.descriptor.width == d.width && h.descriptor.height == d.height) return false;
            h?.Release();
            h = new RTHandle(d, name);
            return true;
        }
    }

    public static partial class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer c) => c?.native;
    }

    public static partial class CameraExtensions
    {
        /// <summary>The camera's URP data, added to its object the first time it is asked for.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this UnityEngine.Camera c)
        {
            // A null camera gives null in this stub, whereas URP's extension reads the camera's
            // gameObject straight away and so throws.
            if (c == null) return null;
            var data = c.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : c.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public static partial class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this UnityEngine.Light l)
        {
            if (l == null) return null;
            var data = l.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : l.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int mainLightShadowmapResolution { get; set; } = 2048;
        /// <summary>
        /// Any value is kept in this stub; URP's setter clamps the render scale to the range 0.1 to
        /// 2.
        /// </summary>
        public float renderScale { get; set; } = 1;
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public int maxAdditionalLightsCount { get; set; } = 4;
        public float cascade2Split { get; set; } = 0.25f;
        public UnityEngine.Vector3 cascade4Split { get; set; } = new UnityEngine.Vector3(0.067f, 0.2f, 0.467f);
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
        public bool useSRPBatcher { get; set; } = true;
    }

    public partial class UniversalAdditionalCameraData : UnityEngine.MonoBehaviour
    {
        readonly ScriptableRenderer renderer = new ScriptableRenderer();
        readonly List<UnityEngine.Camera> stack = new List<UnityEngine.Camera>();

        /// <summary>
        /// Each camera's data owns its own renderer in this stub, and rendererIndex is never
        /// consulted. URP instead looks the renderer up by index in the pipeline asset, so cameras
        /// with the same index share one renderer.
        /// </summary>
        public ScriptableRenderer scriptableRenderer => renderer;
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public UnityEngine.LayerMask volumeLayerMask { get; set; }
        public UnityEngine.Transform volumeTrigger { get; set; }
        public CameraRenderType renderType { get; set; }
        /// <summary>
        /// The list is returned for any render type in this stub, whereas URP logs a warning and
        /// gives null for a camera that is not a Base camera.
        /// </summary>
        public List<UnityEngine.Camera> cameraStack => stack;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public bool allowXRRendering { get; set; } = true;
        public int rendererIndex { get; private set; } = -1;
        public void SetRenderer(int i) => rendererIndex = i;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public bool clearDepth { get; set; } = true;
        public VolumeFrameworkUpdateMode volumeFrameworkUpdateMode { get; set; }
        public bool useScreenCoordOverride { get; set; }
    }

    public partial class UniversalAdditionalLightData : UnityEngine.MonoBehaviour
    {
    }

    public partial class UniversalResourceData : ContextItem
    {
        public override void Reset() { cameraColor = cameraDepth = cameraDepthTexture = cameraOpaqueTexture = TextureHandle.nullHandle; }
        /// <summary>
        /// This is always the camera colour handle in this stub. URP returns backBufferColor, and
        /// for depth its back-buffer depth, whenever isActiveTargetBackBuffer is set.
        /// </summary>
        public TextureHandle activeColorTexture => cameraColor;
        public TextureHandle activeDepthTexture => cameraDepth;
        public TextureHandle cameraColor { get; set; }
        public TextureHandle cameraDepth { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
        public TextureHandle cameraOpaqueTexture { get; set; }
        public TextureHandle backBufferColor { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; }
    }

    public partial class UniversalCameraData : ContextItem
    {
        public override void Reset() { camera = null; }
        public UnityEngine.Camera camera { get; internal set; }
        public UnityEngine.RenderTextureDescriptor cameraTargetDescriptor { get; internal set; }
        public CameraRenderType renderType { get; internal set; }
        /// <summary>
        /// Both flags are fixed at false in this stub, while URP derives them from the camera's
        /// type, so scene-view and preview cameras are never reported.
        /// </summary>
        public bool isSceneViewCamera => false;
        public bool isPreviewCamera => false;
    }

    public partial class UniversalLightData : ContextItem
    {
        public override void Reset() {}
    }

    public partial class UniversalRenderingData : ContextItem
    {
        public override void Reset() {}
    }

    public partial class DecalProjector : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Material material { get; set; }
        public float drawDistance { get; set; } = 1000;
        public float fadeScale { get; set; } = 0.9f;
        public float startAngleFade { get; set; } = 180;
        public float endAngleFade { get; set; } = 180;
        public float fadeFactor { get; set; } = 1;
        public UnityEngine.Vector3 pivot { get; set; }
        public UnityEngine.Vector3 size { get; set; } = new UnityEngine.Vector3(1, 1, 1);
        public UnityEngine.Vector2 uvScale { get; set; } = new UnityEngine.Vector2(1, 1);
        public UnityEngine.Vector2 uvBias { get; set; }
        public DecalScaleMode scaleMode { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
    }

    public partial class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter gaussianStart = new MinFloatParameter(10, 0), gaussianEnd = new MinFloatParameter(30, 0), focusDistance = new MinFloatParameter(10, 0.1f);
        public ClampedFloatParameter gaussianMaxRadius = new ClampedFloatParameter(1, 0.5f, 1.5f), aperture = new ClampedFloatParameter(5.6f, 1, 32), focalLength = new ClampedFloatParameter(50, 1, 300), bladeCurvature = new ClampedFloatParameter(1, 0, 1), bladeRotation = new ClampedFloatParameter(0, -180, 180);
        public BoolParameter highQualitySampling = new BoolParameter(false);
        public ClampedIntParameter bladeCount = new ClampedIntParameter(5, 3, 9);
    }

    public partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0), intensity = new MinFloatParameter(0, 0);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0, 1), dirtIntensity = new ClampedFloatParameter(0, 0, float.MaxValue);
        public ColorParameter tint = new ColorParameter(new UnityEngine.Color(1, 1, 1, 1));
        public BoolParameter highQualityFiltering = new BoolParameter(false);
        public MinFloatParameter clamp = new MinFloatParameter(65472, 0);
        public ClampedIntParameter skipIterations = new ClampedIntParameter(1, 0, 16), maxIterations = new ClampedIntParameter(6, 2, 8);
        public TextureParameter dirtTexture = new TextureParameter(null);
    }

    public partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(new UnityEngine.Color(0, 0, 0, 1));
        public Vector2Parameter center = new Vector2Parameter(new UnityEngine.Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0, 0, 1), smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0, -100, 100), hueShift = new ClampedFloatParameter(0, -180, 180), saturation = new ClampedFloatParameter(0, -100, 100);
        public ColorParameter colorFilter = new ColorParameter(new UnityEngine.Color(1, 1, 1, 1));
    }

    public partial class MotionBlur : VolumeComponent {}

    public partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0, 0, 1);
    }

    public partial class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0, 0, 1), response = new ClampedFloatParameter(0.8f, 0, 1);
        public TextureParameter texture = new TextureParameter(null);
    }

    public partial class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        public FilmGrainLookupParameter(FilmGrainLookup v = default, bool o = false) : base(v, o) {}
    }

    public partial class LensDistortion : VolumeComponent {}
    public partial class WhiteBalance : VolumeComponent {}
    public partial class LiftGammaGain : VolumeComponent {}
    public partial class ShadowsMidtonesHighlights : VolumeComponent {}
    public partial class ScreenSpaceLensFlare : VolumeComponent {}
    public partial class PaniniProjection : VolumeComponent {}

    public partial class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1)), highlights = new ColorParameter(new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1));
        public ClampedFloatParameter balance = new ClampedFloatParameter(0, -100, 100);
    }

    public partial class ColorCurves : VolumeComponent {}
    public partial class ChannelMixer : VolumeComponent {}

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum RenderPassEvent { BeforeRendering = 0, BeforeRenderingOpaques = 250, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600, AfterRendering = 1000 }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum CameraRenderType { Base, Overlay }
    public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
    public enum MotionBlurQuality { Low, Medium, High }
    public enum BloomDownscaleMode { Half, Quarter }
    public enum FilmGrainLookup { Thin1, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
    public enum MsaaQuality { Disabled = 1, _2x = 2, _4x = 4, _8x = 8 }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum DecalScaleMode { ScaleInvariant, InheritFromHierarchy }

    public partial class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode v = default, bool o = false) : base(v, o) {}
    }

    public partial class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode v = default, bool o = false) : base(v, o) {}
    }

    public partial class UniversalRenderPipeline : RenderPipeline
    {
        /// <summary>The URP asset in use (the graphics settings' pipeline).</summary>
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }
}
