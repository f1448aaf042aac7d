// Stand-in for Unity: the engine's enums, and the plain types that keep values only (Graphics/GL draw nothing,
// QualitySettings/RenderSettings keep what is set, FrameTimingManager has no GPU timings to give).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace UnityEngine
{
    /// <summary>
    /// Members here are numbered 0 to 5 in the order listed. In Unity, Sphere is 0, Capsule 1,
    /// Cylinder 2, Cube 3, Plane 4 and Quad 5, so casting an int to this enum picks a different
    /// shape here.
    /// </summary>
    public enum PrimitiveType
    {
        Capsule,
        Cube,
        Cylinder,
        Sphere,
        Quad,
        Plane,
    }
    public enum HideFlags
    {
        DontSave,
        HideAndDontSave,
        HideInHierarchy,
    }
    public enum Space
    {
        World,
        Self,
    }
    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }
    public enum RuntimeInitializeLoadType
    {
        AfterSceneLoad=0,
        BeforeSceneLoad=1,
        SubsystemRegistration=4,
        AfterAssembliesLoaded=2,
        BeforeSplashScreen=3,
    }
    public enum SimulationMode
    {
        Script,
        FixedUpdate,
        Update,
    }
    public enum TextureFormat
    {
        RFloat,
        RG16,
        RGB24,
        RGBA32,
        ARGB32,
    }
    public enum RenderTextureFormat
    {
        ARGB32,
        ARGBHalf,
        DefaultHDR,
    }
    public enum SystemLanguage
    {
        Chinese,
        ChineseSimplified,
        ChineseTraditional,
        French,
        German,
        Italian,
        Japanese,
        Korean,
        Polish,
        Portuguese,
        Russian,
        Spanish,
        Turkish,
        Ukrainian,
        English,
        Unknown,
    }
    /// <summary>
    /// Members here are numbered 0 to 4 in the order listed. In Unity, Error is 0, Assert 1,
    /// Warning 2, Log 3 and Exception 4, so comparing these values or casting them as ints gives
    /// different results.
    /// </summary>
    public enum LogType
    {
        Assert,
        Error,
        Exception,
        Warning,
        Log,
    }
    public enum LightType
    {
        Directional,
        Point,
        Spot,
    }
    public enum LightShadows
    {
        None,
        Soft,
    }
    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer,
    }
    public enum AudioType
    {
        AIFF,
        MPEG,
        OGGVORBIS,
        UNKNOWN,
        WAV,
    }
    public enum PhysicsMaterialCombine
    {
        Average,
        Maximum,
        Minimum,
        Multiply,
    }
    public enum FilterMode
    {
        Bilinear,
        Trilinear,
    }
    public enum TextureWrapMode
    {
        Clamp,
        Repeat,
    }
    public enum ForceMode
    {
        Acceleration=5,
        Force=0,
        Impulse=1,
        VelocityChange=2,
    }
    public enum CollisionDetectionMode
    {
        ContinuousSpeculative,
    }
    public enum RigidbodyInterpolation
    {
        Interpolate,
    }
    [Flags]
    public enum RigidbodyConstraints
    {
        None=0,
        FreezePositionX=2,
        FreezePositionY=4,
        FreezePositionZ=8,
        FreezeRotationX=16,
        FreezeRotationY=32,
        FreezeRotationZ=64,
        FreezePosition=14,
        FreezeRotation=112,
        FreezeAll=126,
    }
    /// <summary>
    /// Only None is defined here, unlike Unity, which names a value for each keyboard key and each
    /// mouse and joystick button.
    /// </summary>
    public enum KeyCode
    {
        None,
    }
    public enum FullScreenMode
    {
        FullScreenWindow,
        Windowed,
    }
    public enum CameraClearFlags
    {
        Skybox,
        SolidColor,
        Depth,
        Nothing,
    }
    /// <summary>
    /// This stub declares no members, unlike Unity, whose flags include None, Depth, DepthNormals
    /// and MotionVectors.
    /// </summary>
    public enum DepthTextureMode
    {
    }
    public enum MeshTopology
    {
        Lines,
        Triangles,
        Quads,
        LineStrip,
        Points,
    }
    public enum QueryTriggerInteraction
    {
        Ignore=1,
        UseGlobal=0,
        Collide=2,
    }
    public enum ParticleSystemSimulationSpace
    {
        World,
    }
    public enum ParticleSystemStopBehavior
    {
        StopEmitting,
        StopEmittingAndClear,
    }
    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
    }
    public enum LineAlignment
    {
        View,
    }
    public enum LineTextureMode
    {
    }
    public enum ColorSpace
    {
        Uninitialized=-1,
        Gamma=0,
        Linear=1,
    }
    public enum AnisotropicFiltering
    {
    }
    public enum RenderTextureReadWrite
    {
        Linear,
        sRGB,
    }
    public enum ThreadPriority
    {
    }
    public enum RotationDriveMode
    {
    }
    public enum ConfigurableJointMotion
    {
    }
    public enum AudioRolloffMode
    {
        Custom,
        Linear,
        Logarithmic,
    }
    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed,
    }
    public enum FogMode
    {
        ExponentialSquared,
        Linear,
    }
    public enum ScreenOrientation
    {
        LandscapeLeft,
    }
    public enum TouchScreenKeyboardType
    {
        Default,
    }
    public enum DeviceType
    {
        Desktop,
    }
    public enum NetworkReachability
    {
        NotReachable,
    }
    public enum StackTraceLogType
    {
    }
    public enum ShadowQuality
    {
    }
    public enum ShadowResolution
    {
    }
    public enum ShadowProjection
    {
    }
    public enum LightmapBakeType
    {
    }
    public enum WrapMode
    {
    }
    public enum BatteryStatus
    {
        Unknown,
    }
    public enum CubemapFace
    {
        Unknown=-1,
        PositiveX=0,
        NegativeX=1,
        PositiveY=2,
        NegativeY=3,
        PositiveZ=4,
        NegativeZ=5,
    }
    public enum GradientMode
    {
        Blend,
        Fixed,
    }
    public enum TextAnchor
    {
        LowerLeft,
        LowerRight,
        MiddleCenter,
        MiddleLeft,
        MiddleRight,
        UpperCenter,
        UpperLeft,
        UpperRight,
    }
    public enum FontStyle
    {
        Bold,
        BoldAndItalic,
        Normal,
    }
    public enum CameraType
    {
        Game,
        Reflection,
    }
    public enum LightRenderMode
    {
        ForcePixel,
    }
    public static partial class Graphics
    {
        public static void DrawTexture(Rect r, Texture t) {} public static void DrawTexture(Rect r, Texture t, Material m) {} public static void DrawTexture(Rect r, Texture t, Rect s, int a, int b, int c, int d, Color col) {} public static void ExecuteCommandBuffer(UnityEngine.Rendering.CommandBuffer c) {} public static void RenderMeshPrimitives(in RenderParams rp, Mesh m, int s, int count = 1) {} public static void RenderPrimitives(in RenderParams rp, MeshTopology t, int v, int n = 1) {} public static void DrawMeshNow(Mesh m, Matrix4x4 t) {} public static void DrawProceduralNow(MeshTopology t, int v, int n = 1) {}
        public static void DrawMesh(Mesh m, Matrix4x4 t, Material mat, int l) {} public static void DrawMeshInstanced(Mesh m, int s, Material mat, Matrix4x4[] t, int c) {} public static void RenderMesh(in RenderParams rp, Mesh m, int s, Matrix4x4 t) {} public static void RenderMeshInstanced<T>(in RenderParams rp, Mesh m, int s, T[] d, int c) where T : struct {} public static void RenderMeshInstanced<T>(in RenderParams rp, Mesh m, int s, List<T> d) where T : struct {}
        public static void Blit(Texture s, RenderTexture d) {} public static void Blit(Texture s, RenderTexture d, Material m) {} public static void CopyTexture(Texture s, Texture d) {} public static void SetRenderTarget(RenderTexture r) {} public static UnityEngine.Rendering.GraphicsTier activeTier => default;
    }
    public partial struct RenderParams
    {
        public RenderParams(Material m) : this() { material = m; layer = 0; receiveShadows = true; } public Material material { get; set; } public int layer { get; set; } public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } public bool receiveShadows { get; set; } public Bounds worldBounds { get; set; } public MaterialPropertyBlock matProps { get; set; } public Camera camera { get; set; }
    }
    public static partial class GL
    {
        public static void PushMatrix() {} public static void PopMatrix() {} public static void LoadOrtho() {} public static void LoadPixelMatrix() {} public static void Begin(int m) {} public static void End() {} public static void Vertex3(float x, float y, float z) {} public static void Vertex(Vector3 v) {} public static void Color(Color c) {} public static void TexCoord2(float x, float y) {} public static void Clear(bool d, bool c, Color col) {} public static void MultMatrix(Matrix4x4 m) {} public static void Flush() {} public static void LoadIdentity() {} public static void LoadProjectionMatrix(Matrix4x4 m) {} public static void Viewport(Rect r) {}
        public const int LINES = 1, QUADS = 7, TRIANGLES = 4, LINE_STRIP = 2, TRIANGLE_STRIP = 5; public static bool invertCulling { get; set; } public static bool sRGBWrite { get; set; } public static bool wireframe { get; set; }
    }
    public static partial class QualitySettings
    {
        /// <summary>
        /// The level starts at 5, and names are six fixed strings, unlike Unity, where both come
        /// from the project's quality settings. The two-argument SetQualityLevel ignores its second
        /// argument, which in Unity says whether expensive changes are applied. activeColorSpace is
        /// always Linear, while Unity reports the color space set for the project.
        /// </summary>
        public static int vSyncCount { get; set; } public static int antiAliasing { get; set; } public static float shadowDistance { get; set; } static int level = 5; public static int GetQualityLevel() => level; public static void SetQualityLevel(int l) => level = Math.Clamp(l, 0, names.Length - 1); public static void SetQualityLevel(int l, bool a) => SetQualityLevel(l); public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" }; public static float lodBias { get; set; } public static int maximumLODLevel { get; set; } public static ShadowQuality shadows { get; set; } public static ShadowResolution shadowResolution { get; set; } public static int shadowCascades { get; set; } public static AnisotropicFiltering anisotropicFiltering { get; set; } public static int globalTextureMipmapLimit { get; set; } public static UnityEngine.Rendering.RenderPipelineAsset renderPipeline { get; set; } public static int pixelLightCount { get; set; } public static ColorSpace activeColorSpace => ColorSpace.Linear; public static int maxQueuedFrames { get; set; } public static bool realtimeReflectionProbes { get; set; } public static bool softParticles { get; set; } public static int asyncUploadTimeSlice { get; set; } public static int asyncUploadBufferSize { get; set; } public static float resolutionScalingFixedDPIFactor { get; set; } public static bool streamingMipmapsActive { get; set; }
    }
    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } public static Color ambientSkyColor { get; set; } public static Color ambientEquatorColor { get; set; } public static Color ambientGroundColor { get; set; } public static UnityEngine.Rendering.AmbientMode ambientMode { get; set; } public static float ambientIntensity { get; set; } public static bool fog { get; set; } public static Color fogColor { get; set; } public static float fogDensity { get; set; } public static FogMode fogMode { get; set; } public static float fogStartDistance { get; set; } public static float fogEndDistance { get; set; } public static Material skybox { get; set; } public static Light sun { get; set; } public static float reflectionIntensity { get; set; } public static UnityEngine.Rendering.DefaultReflectionMode defaultReflectionMode { get; set; } public static Texture customReflectionTexture { get; set; } public static int defaultReflectionResolution { get; set; } public static float reflectionBounces { get; set; } public static UnityEngine.Rendering.SphericalHarmonicsL2 ambientProbe { get; set; } public static float haloStrength { get; set; } public static float flareStrength { get; set; } public static Color subtractiveShadowColor { get; set; }
    }
    public enum OperatingSystemFamily
    {
        Other,
        MacOSX,
        Windows,
        Linux,
    }
    public static partial class FrameTimingManager
    {
        /// <summary>
        /// GetLatestTimings always reports 0 and leaves the array untouched, and IsFeatureEnabled
        /// is always false. In Unity, GetLatestTimings fills the array with captured frames when
        /// frame timing statistics are enabled.
        /// </summary>
        public static void CaptureFrameTimings() {} public static uint GetLatestTimings(uint n, FrameTiming[] t) => 0; public static bool IsFeatureEnabled() => false; public static ulong GetCpuTimerFrequency() => (ulong)System.Diagnostics.Stopwatch.Frequency; public static ulong GetGpuTimerFrequency() => 0;
    }
    public partial struct FrameTiming
    {
        public double cpuFrameTime, gpuFrameTime, cpuMainThreadFrameTime, cpuRenderThreadFrameTime, cpuMainThreadPresentWaitTime; public ulong cpuTimePresentCalled, cpuTimeFrameComplete, frameStartTimestamp, firstSubmitTimestamp, cpuTimePresentCalled2; public uint syncInterval, widthScale, heightScale; public float heightScale2;
    }
    public partial class Font : Object
    {
    }
    public partial class Sprite : Object
    {
    }
    public enum ScaleMode
    {
        StretchToFill,
    }
    public enum EventType
    {
        MouseMove,
        Repaint,
        Layout,
        Used,
    }
    public partial class GraphicsBuffer : IDisposable
    {
        /// <summary>
        /// Every SetData overload stores nothing, unlike Unity, which copies the data into the
        /// buffer's memory. IsValid turns false only after Release or Dispose.
        /// </summary>
        readonly int length, size; bool released; public GraphicsBuffer(Target t, int count, int stride) { length = count; size = stride; } public void Release() => released = true; public void Dispose() => released = true; public void SetData(Array d) {} public void SetData<T>(List<T> d) where T : struct {} public void SetData<T>(Unity.Collections.NativeArray<T> d) where T : struct {} public void SetData(Array d, int a, int b, int c) {} public int count => length; public int stride => size; public bool IsValid() => !released;
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
    }
    public partial interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize(); void OnAfterDeserialize();
    }
    public partial class LODGroup : Component
    {
    }
    public partial class Animator : Behaviour
    {
    }
    public partial class SphericalHarmonicsL2Stub
    {
    }
    public enum CursorLockMode
    {
        Locked,
        None,
    }
    public enum CursorMode
    {
        Auto,
    }
    public static partial class DynamicGI
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which schedules an update of the environment lighting.
        /// </summary>
        public static void UpdateEnvironment() {}
    }
    public partial struct BoundingSphere
    {
    }
    public partial class Terrain : Behaviour
    {
    }
    public partial class Skybox : Behaviour
    {
    }
    public partial class LightProbeGroup : Behaviour
    {
    }
    public partial class LightProbeProxyVolume : Behaviour
    {
    }
    public partial class Projector : Behaviour
    {
    }
    public partial class Cloth : Component
    {
    }
    public partial class CharacterController : Collider
    {
    }
    public partial class Rigidbody2D : Component
    {
    }
    public enum MotionVectorGenerationMode
    {
    }
    public enum MaterialGlobalIlluminationFlags
    {
    }
    public enum FFTWindow
    {
        BlackmanHarris,
    }
    public enum AudioSourceCurveType
    {
        CustomRolloff,
    }
    public enum AudioVelocityUpdateMode
    {
    }
    public enum AudioSpeakerMode
    {
        Mono,
        Stereo,
    }
    public partial struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode; public int dspBufferSize; public int sampleRate; public int numRealVoices; public int numVirtualVoices;
    }
    public enum ParticleSystemScalingMode
    {
    }
    public enum ParticleSystemStopAction
    {
    }
    public enum ParticleSystemInheritVelocityMode
    {
    }
    public enum ParticleSystemSubEmitterType
    {
    }
    public enum ParticleSystemSubEmitterProperties
    {
    }
    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }
    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }
    public enum ImagePosition
    {
    }
    public partial class Flare : Object
    {
    }
    public enum TextClipping
    {
        Clip,
        Overflow,
    }
}
