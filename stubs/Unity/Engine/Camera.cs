// Stand-in for Unity: Camera with real view and projection maths (world/screen/viewport conversions from its transform,
// field of view and viewport), Light and ReflectionProbe keeping their settings. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new();
        internal override void Attached() => cameras.Add(this);
        internal override void Detached() => cameras.Remove(this);

        Matrix4x4? customProjection, customView;
        float? aspectSet;

        public static Camera main => cameras.FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// This stub gives the main camera here, while Unity gives the camera that is being
        /// rendered at that moment, which is null outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => cameras.Where(c => c.isActiveAndEnabled).ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get => aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectSet = value; }
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        float FullWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float FullHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get => new(rect.x * FullWidth, rect.y * FullHeight, rect.width * FullWidth, rect.height * FullHeight);
            set => rect = new Rect(value.x / FullWidth, value.y / FullHeight, value.width / FullWidth, value.height / FullHeight);
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float focalLength { get; set; } = 50f;
        public bool usePhysicalProperties { get; set; }
        public Vector2 sensorSize { get; set; } = new(36f, 24f);
        public float stereoSeparation { get; set; } = 0.022f;
        public bool forceIntoRenderTexture { get; set; }
        public int eventMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;

        /// <summary>World to view space: the camera looks down -z (OpenGL convention), scale left out.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => customView ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => customView = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjection is Matrix4x4 m) return m;
                if (orthographic) return Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane);
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => customProjection = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set => projectionMatrix = value; }
        public void ResetProjectionMatrix() => customProjection = null;
        /// <summary>
        /// The clip plane is ignored and the ordinary projection is returned unchanged, while Unity
        /// builds an oblique projection whose near plane is the given plane.
        /// </summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) => projectionMatrix;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-9f ? 1e-9f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 p) { Rect r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { Rect r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));

        /// <summary>The world point at the viewport position, p.z units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(p.x * 2f - 1f, p.y * 2f - 1f, -1f));
            Vector3 far = inv.MultiplyPoint(new Vector3(p.x * 2f - 1f, p.y * 2f - 1f, 1f));
            Vector3 view;
            if (orthographic && customProjection == null) view = new Vector3(near.x, near.y, -p.z);
            else
            {
                Vector3 dir = far - near;
                float t = Mathf.Abs(dir.z) < 1e-9f ? 0f : (-p.z - near.z) / dir.z;
                view = near + dir * t;
            }
            return cameraToWorldMatrix.MultiplyPoint3x4(view);
        }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Ray ViewportPointToRay(Vector3 p)
        {
            Vector3 a = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), b = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane + 1f));
            return new Ray(a, b - a);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));

        /// <summary>
        /// This stub renders nothing, while Unity renders the camera's view at once.
        /// </summary>
        public void Render() { }
        /// <summary>
        /// These overloads render nothing and always report success, while Unity renders the cube
        /// faces and returns false when it cannot.
        /// </summary>
        public bool RenderToCubemap(Cubemap c) => true;
        public bool RenderToCubemap(Cubemap c, int faceMask) => true;
        public bool RenderToCubemap(RenderTexture c, int faceMask) => true;
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public int cullingMask { get; set; } = -1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; }
        public UnityEngine.Rendering.LightShadowResolution shadowResolution { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public LightmapBakeType lightmapBakeType { get; set; }
        public float shadowRadius { get; set; }
        public float shadowAngle { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Flare flare { get; set; }
    }

    public partial class ReflectionProbe : Behaviour
    {
        int renders;
        /// <summary>
        /// Only a counter is raised as the render id and nothing is rendered, while Unity starts a
        /// real probe render.
        /// </summary>
        public int RenderProbe() => ++renders;
        public int RenderProbe(RenderTexture t) { realtimeTexture = t; return ++renders; }
        /// <summary>
        /// This stub reports every id as finished at once, while Unity reports whether that render
        /// has completed.
        /// </summary>
        public bool IsFinishedRendering(int id) => true;
        public Color backgroundColor { get; set; }
        public bool boxProjection { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new(10, 10, 10);
        public UnityEngine.Rendering.ReflectionProbeClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool hdr { get; set; } = true;
        public int importance { get; set; } = 1;
        public UnityEngine.Rendering.ReflectionProbeMode mode { get; set; }
        public UnityEngine.Rendering.ReflectionProbeRefreshMode refreshMode { get; set; }
        public int resolution { get; set; } = 128;
        public UnityEngine.Rendering.ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public Texture customBakedTexture { get; set; }
        public Texture texture => realtimeTexture != null ? realtimeTexture : customBakedTexture;
        public float intensity { get; set; } = 1f;
        public float blendDistance { get; set; } = 1f;
        public RenderTexture realtimeTexture { get; set; }
    }
}
