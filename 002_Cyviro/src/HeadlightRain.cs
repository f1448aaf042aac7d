using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// <summary>
    /// Rain inside the beams: a mesh of drop quads that follows the car, which the shader
    /// places inside the lamps' box and streams along the beam as the car drives.
    /// </summary>
    public sealed class HeadlightRain : MonoBehaviour
    {
        /// <summary>
        /// Wide is the box's half-width on each side of the centre line, and Above is how far the
        /// box rises over the higher lamp.
        /// </summary>
        const float Wide = 4.5f, Above = 0.6f, Reach = 24;

        static readonly int BoxMinId = Shader.PropertyToID("_BoxMin");
        static readonly int BoxMaxId = Shader.PropertyToID("_BoxMax");
        static readonly int LeftId = Shader.PropertyToID("_LampLeft");
        static readonly int RightId = Shader.PropertyToID("_LampRight");
        static readonly int AxisId = Shader.PropertyToID("_BeamAxis");
        static readonly int UpId = Shader.PropertyToID("_BeamUp");
        static readonly int SideId = Shader.PropertyToID("_BeamRight");
        static readonly int TravelId = Shader.PropertyToID("_Travel");
        static readonly int SpeedId = Shader.PropertyToID("_Speed");
        static readonly int BrightId = Shader.PropertyToID("_Bright");
        static readonly int RainId = Shader.PropertyToID("_RainFalling");

        /// <summary>
        /// One material is shared by every car. Per-car values go through each car's property
        /// block, so sharing the material does not mix them.
        /// </summary>
        static Material material;
        /// <summary>
        /// Meshes are cached by drop count, so cars that ask for the same count share one mesh.
        /// </summary>
        static readonly Dictionary<int, Mesh> meshes = new();

        /// <summary>On when the world's look has headlights and the graphics settings
        /// allow the streaks.</summary>
        public static bool For(WorldLook look) =>
            look != null && look.HeadlightIntensity > 0
            && GraphicsLayers.On(GraphicsLayers.Layer.HeadlightStreaks);

        MeshRenderer drops;
        MaterialPropertyBlock block;
        /// <summary>
        /// Kept between frames, so when the car points straight up or down the sheet holds its last
        /// yaw instead of snapping.
        /// </summary>
        Quaternion heading = Quaternion.identity;
        Vector3 last, left, right, axis, up;
        float travel, speed, depth;

        /// <summary>Whether the drops are drawn at all.</summary>
        public bool Shining { get => drops != null && drops.enabled; set { if (drops != null) drops.enabled = value; } }

        /// <summary>Brightness handed to the shader.</summary>
        public float Bright { get; set; } = 1;

        /// <summary>The lamps in the car's own body space. The beam axis tilts down by
        /// <paramref name="pitch"/> degrees.</summary>
        public static HeadlightRain Attach(
            Transform car, Vector3 left, Vector3 right, float ground, int count, float pitch = 0.5f)
        {
            // The material is made on the first call. If the shader is missing, this returns null
            // before any object is created, so callers must handle null.
            if (material == null)
            {
                var rainShader = Resources.Load<Shader>("Shaders/HeadlightRain");
                if (rainShader == null) return null;
                material = new Material(rainShader)
                {
                    name = "Headlight rain", hideFlags = HideFlags.HideAndDontSave
                };
            }
            var sheet = new GameObject("Headlight rain", typeof(MeshFilter), typeof(MeshRenderer));
            var rain = sheet.AddComponent<HeadlightRain>();
            rain.transform.SetParent(car, false);
            rain.GetComponent<MeshFilter>().sharedMesh = DropMesh(count);
            rain.drops = rain.GetComponent<MeshRenderer>();
            rain.drops.sharedMaterial = material;
            rain.drops.shadowCastingMode = ShadowCastingMode.Off;
            rain.drops.receiveShadows = false;
            rain.drops.lightProbeUsage = LightProbeUsage.Off;
            rain.drops.reflectionProbeUsage = ReflectionProbeUsage.Off;

            // The box starts 0.3 past the lamps and runs `depth` ahead of them, so it ends
            // at the beams' reach.
            var box = Mathf.Max(left.z, right.z) + 0.3f;
            // This is also the length that travel wraps at, so the streaming repeats exactly over
            // the box.
            rain.depth = 23.7f;
            rain.block = new MaterialPropertyBlock();
            rain.block.SetVector(BoxMinId, new Vector4(-Wide, ground, box));
            rain.block.SetVector(BoxMaxId, new Vector4(Wide, Mathf.Max(left.y, right.y) + Above, box + rain.depth));

            rain.left = left;
            rain.right = right;
            var pitched = pitch * Mathf.Deg2Rad;
            rain.axis = new Vector3(0, -Mathf.Sin(pitched), Mathf.Cos(pitched));
            rain.up = new Vector3(0, Mathf.Cos(pitched), Mathf.Sin(pitched));
            // Starting from the car's current position makes the first frame's distance zero, so
            // the drops do not jump.
            rain.last = car.position;
            // Run once now so the property block holds real values before the first draw.
            rain.LateUpdate();
            return rain;
        }

        void LateUpdate()
        {
            var car = transform.parent;
            if (car == null || drops == null) return;

            // The sheet follows the car's position and its heading on the ground plane only.
            var ahead = Vector3.ProjectOnPlane(car.forward, Vector3.up);
            // A horizontal length under 0.01 means the car points almost straight up or down,
            // where LookRotation has no usable direction, so the previous heading stays.
            if (ahead.sqrMagnitude > 1e-4f) heading = Quaternion.LookRotation(ahead, Vector3.up);
            transform.SetPositionAndRotation(car.position, heading);

            // Distance driven along the heading streams the drops, wrapping at `depth`;
            // the speed along it is smoothed for the shader.
            var along = Vector3.Dot(car.position - last, transform.forward);
            last = car.position;
            if (Time.deltaTime > 0)
                speed = Mathf.Lerp(speed, Mathf.Clamp(along / Time.deltaTime, -80, 80), 1 - Mathf.Exp(-10 * Time.deltaTime));
            // Repeat keeps travel in [0, depth) even when the distance is negative.
            travel = Mathf.Repeat(travel + along, depth);

            // No rain falling, nothing to draw.
            drops.forceRenderingOff = Shader.GetGlobalFloat(RainId) <= 0;
            if (!drops.enabled || drops.forceRenderingOff) return;
            // The sheet carries only yaw, so the car's pitch and roll reach the shader through
            // these lamp and beam vectors.
            block.SetVector(LeftId, transform.InverseTransformPoint(car.TransformPoint(left)));
            block.SetVector(RightId, transform.InverseTransformPoint(car.TransformPoint(right)));
            block.SetVector(AxisId, transform.InverseTransformDirection(car.TransformDirection(axis)));
            block.SetVector(UpId, transform.InverseTransformDirection(car.TransformDirection(up)));
            block.SetVector(SideId, transform.InverseTransformDirection(car.right));
            block.SetFloat(TravelId, travel);
            block.SetFloat(SpeedId, speed);
            block.SetFloat(BrightId, Bright);
            drops.SetPropertyBlock(block);
        }

        static Mesh DropMesh(int count)
        {
            // The null check covers a cached mesh that has been destroyed, which is then rebuilt.
            if (meshes.TryGetValue(count, out var cached) && cached != null) return cached;
            // A fixed seed gives the same drop layout for a given count on every run.
            var rng = new System.Random(4242);
            float Next() => (float)rng.NextDouble();
            var anchors = new List<Vector4>(count * 4);
            var swing = new List<Vector4>(count * 4);
            var indices = new int[count * 6];
            for (var i = 0; i < count; i++)
            {
                // The anchor holds three random values in 0..1, and w holds the drop's index.
                var anchor = new Vector4(Next(), Next(), Next(), i);
                var trail = 0.55f + 0.45f * Next();
                for (var k = 0; k < 4; k++)
                {
                    anchors.Add(anchor);
                    // Swing holds the corner's side (-1 or 1), its end (0 or 1), and the drop's
                    // trail length in 0.55..1.
                    swing.Add(new(k % 2 == 0 ? -1 : 1, k >= 2 ? 1 : 0, trail, 0));
                }
                var at = i * 4;
                // Each quad is two triangles: corners (0, 2, 1) and (1, 2, 3).
                indices[i * 6] = at; indices[i * 6 + 1] = at + 2; indices[i * 6 + 2] = at + 1;
                indices[i * 6 + 3] = at + 1; indices[i * 6 + 4] = at + 2; indices[i * 6 + 5] = at + 3;
            }
            var mesh = new Mesh { name = "Headlight rain drops", hideFlags = HideFlags.HideAndDontSave };
            // All positions are zero. The array only sets the vertex count, because the shader
            // places every vertex from the UVs.
            mesh.vertices = new Vector3[count * 4];
            mesh.SetUVs(0, anchors);
            mesh.SetUVs(1, swing);
            mesh.triangles = indices;
            // The shader places the vertices, so the bounds are set by hand to cover the beams.
            mesh.bounds = new Bounds(new Vector3(0, 1, 14), new Vector3(10, 6, 30));
            meshes[count] = mesh;
            return mesh;
        }
    }

    /// <summary>
    /// A height fog for the night: mist that thickens towards the ground and with distance,
    /// lit by a blurred, downsampled copy of the screen's own light.
    /// </summary>
    public static class HeightFog
    {
        static readonly int FogId = Shader.PropertyToID("_HeightFog");
        static readonly int ColourId = Shader.PropertyToID("_HeightFogColor");
        static readonly int LightId = Shader.PropertyToID("_HeightFogLight");
        static readonly int GlowId = Shader.PropertyToID("_HeightFogGlow");
        static readonly int SettleId = Shader.PropertyToID("_HeightFogSettle");
        /// <summary>
        /// 1/12, so the density falls by a factor of e for every 12 m of height.
        /// </summary>
        const float Falloff = 0.083333336f; // in 1/m
        const float Most = 0.8f;
        const float Banks = 0.7f;
        const float EyeHeight = 3;          // taken off the camera's height for the fog's base
        const int Eighth = 8, Down = 1, Across = 2, Upward = 3, Settle = 4;
        // Time constant with which the carried light follows this frame's.
        const float SettleSeconds = 0.16f;

        static Material material;
        static Pass pass;
        /// <summary>
        /// The clear distance keeps 35 until the world first calls Use.
        /// </summary>
        static float density, clear = 35, air, glow, sun;
        static RTHandle settled;
        /// <summary>
        /// Starting at -10 makes the first elapsed time exceed half a second, so the first frame
        /// takes its light whole.
        /// </summary>
        static float lastDrawn = -10;

        /// <summary>Scale on the glow the fog scatters.</summary>
        public static float Scatter
        {
            get; set; } = 1;
        /// <summary>Extra density added to the fog at ground level.</summary>
        public static float Mist { get; set; }

        /// <summary>
        /// The world hands in its fog density, clear distance, colour scale, city glow and
        /// sunlight. The pass is created once, the first time the density is above zero.
        /// </summary>
        public static void Use(float atGround, float keptClear, float fogColour, float cityLight, float sunLight)
        {
            density = atGround; clear = keptClear; air = fogColour; glow = cityLight;
            sun = sunLight;
            // The values update on every call, but the pass and the camera hook are made only
            // once. A later density of zero just skips recording.
            if (pass != null || density <= 0) return;
            var shader = Resources.Load<Shader>("Shaders/HeightFog");
            if (shader == null || !shader.isSupported) return;
            material = new Material(shader) { name = "Height fog", hideFlags = HideFlags.HideAndDontSave };
            pass = new Pass();
            // Subscribed once and never removed, so the hook lasts for the rest of the session.
            RenderPipelineManager.beginCameraRendering += OnCamera;
        }

        static void OnCamera(ScriptableRenderContext context, Camera camera)
        {
            // The main game camera only.
            if (camera != Camera.main || camera.cameraType != CameraType.Game) return;
            var data = camera.GetUniversalAdditionalCameraData();
            data.scriptableRenderer.EnqueuePass(pass);
        }

        sealed class Pass : ScriptableRenderPass
        {
            sealed class Data
            {
                public Material Material;
                public TextureHandle Target, Opaque, Small, Wide, Settled;
                public bool Lit;
            }

            public Pass()
            {
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
                // The fog needs to read depth and write colour in an intermediate texture. The
                // back-buffer check below skips the pass when that is not possible.
                requiresIntermediateTexture = true;
                ConfigureInput(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Color);
            }

            public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
            {
                if (density <= 0 || !RenderSettings.fog) return;
                var resources = frame.Get<UniversalResourceData>();
                if (resources.isActiveTargetBackBuffer || !resources.cameraDepthTexture.IsValid()) return;

                using var builder = graph.AddUnsafePass<Data>("Height fog", out var data);
                data.Material = material;
                data.Target = resources.activeColorTexture;
                data.Lit = glow > 0 && resources.cameraOpaqueTexture.IsValid();
                var linear = RenderSettings.fogColor.linear;
                var eyeLevel = frame.Get<UniversalCameraData>().camera.transform.position.y;
                // Packs density plus mist, falloff, the fog's base height and the clear distance
                // into one vector.
                material.SetVector(FogId, new Vector4(density + Mist, Falloff, eyeLevel - EyeHeight, clear));
                material.SetVector(ColourId, new Vector4(linear.r * air, linear.g * air, linear.b * air, Most));
                material.SetVector(LightId, new Vector4(data.Lit ? glow * Scatter : 0, sun, Banks, 0));
                builder.UseTexture(data.Target, AccessFlags.ReadWrite);
                builder.UseTexture(resources.cameraDepthTexture);
                if (data.Lit)
                {
                    // An eighth of the screen, each way.
                    var desc = graph.GetTextureDesc(data.Target);
                    // For example, 1920x1080 becomes 240x135. The Max(1, ...) keeps tiny targets
                    // from reaching zero.
                    int width = Mathf.Max(1, desc.width / Eighth), height = Mathf.Max(1, desc.height / Eighth);
                    data.Opaque = resources.cameraOpaqueTexture;
                    data.Small = Texture(graph, width, height, "Height fog light");
                    data.Wide = Texture(graph, width, height, "Height fog light across");
                    builder.UseTexture(data.Opaque, AccessFlags.Read);
                    builder.UseTexture(data.Small, AccessFlags.ReadWrite);
                    builder.UseTexture(data.Wide, AccessFlags.ReadWrite);
                    // The carried light lives across frames. A fresh texture, or one not drawn
                    // for half a second, takes this frame's light whole instead of easing in.
                    var desc2 = new RenderTextureDescriptor(width, height, UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat, 0);
                    var fresh = RenderingUtils.ReAllocateHandleIfNeeded(ref settled, desc2,
                        FilterMode.Bilinear, TextureWrapMode.Clamp, name: "Height fog light settled");
                    var elapsed = Time.unscaledTime - lastDrawn;
                    lastDrawn = Time.unscaledTime;
                    // For example, an elapsed time of 1/60 s gives 1 - e^(-0.104), about 0.099 of
                    // the new light per frame.
                    material.SetFloat(SettleId, fresh || elapsed > 0.5f ? 1 : 1 - Mathf.Exp(-elapsed / SettleSeconds));
                    data.Settled = graph.ImportTexture(settled);
                    builder.UseTexture(data.Settled, AccessFlags.ReadWrite);
                }
                // The pass only writes the camera target and the imported texture, so culling is
                // turned off to keep it running.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((Data d, UnsafeGraphContext context) =>
                    Draw(d, CommandBufferHelpers.GetNativeCommandBuffer(context.cmd)));
            }

            static TextureHandle Texture(RenderGraph graph, int width, int height, string name)
                => graph.CreateTexture(new TextureDesc(width, height, false, false)
                {
                    format = UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32,
                    name = name,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    clearBuffer = false,
                });

            static void Draw(Data d, CommandBuffer cmd)
            {
                if (d.Lit)
                {
                    // The light at an eighth: one read of the screen, then one axis each way.
                    Blitter.BlitCameraTexture(cmd, d.Opaque, d.Small, d.Material, Down);
                    Blitter.BlitCameraTexture(cmd, d.Small, d.Wide, d.Material, Across);
                    Blitter.BlitCameraTexture(cmd, d.Wide, d.Small, d.Material, Upward);
                    // This frame's eighth joins the light we carry; the march reads the blend.
                    Blitter.BlitCameraTexture(cmd, d.Small, d.Settled, RenderBufferLoadAction.Load,
                        RenderBufferStoreAction.Store, d.Material, Settle);
                    d.Material.SetTexture(GlowId, d.Settled);
                }
                cmd.SetRenderTarget(d.Target);
                // A single fullscreen triangle: three procedural vertices and no mesh.
                cmd.DrawProcedural(Matrix4x4.identity, d.Material, 0, MeshTopology.Triangles, 3);
            }
        }
    }
}
