using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// <summary>
    /// A lens's depth of field as a volume setting: a long lens held wide open and focused on one
    /// distance blurs what lies nearer and farther, which makes a city read as a model (the
    /// diorama lens). The pass that draws it is hooked on first use; it is enqueued only on frames
    /// when the volume stack has the blur active.
    /// </summary>
    [Serializable]
    public sealed class FocusBlur : VolumeComponent
    {
        /// <summary>The lens's focal length, millimetres.</summary>
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);

        /// <summary>The f-number: 1 is wide open, the most blur.</summary>
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);

        /// <summary>The largest blur drawn, as a share of <see cref="LargestBlur"/>; 0 draws none.</summary>
        public ClampedFloatParameter maxBlur = new ClampedFloatParameter(0f, 0f, 1f);

        /// <summary>The distance in focus, metres; 0 lets the lens go.</summary>
        public MinFloatParameter focusDistance = new MinFloatParameter(0f, 0f);

        /// <summary>The height of the frame the lens throws its image onto (a full-frame sensor), metres.</summary>
        const float Sensor = 0.024f;

        /// <summary>The widest a circle of blur is ever drawn, as a share of the screen's height.</summary>
        const float LargestBlur = 0.025f;

        static readonly int FocusId = Shader.PropertyToID("_FocusDistance");
        static readonly int LensId = Shader.PropertyToID("_FocusLens");
        static readonly int MaxBlurId = Shader.PropertyToID("_FocusMaxBlur");

        static Material material;
        static Pass pass;

        /// <summary>Whether the lens blurs anything: switched on, focused and allowed some blur.</summary>
        bool IsActive() => active && focusDistance.value > 0f && maxBlur.value > 0f;

        /// <summary>
        /// The part of the blur that does not depend on the distance, per screen height: a thin lens
        /// focused at s throws a point at distance d as a circle f² / (N (s - f)) · |d - s| / d wide on
        /// the sensor; the shader works out the second factor from each pixel's depth.
        /// </summary>
        static float Lens(float focal, float fNumber, float focus) => focal * focal / (fNumber * (focus - focal)) / Sensor;

        /// <summary>Hooks the pass into the cameras' rendering, once; without its shader, nothing is hooked
        /// and the next call tries again.</summary>
        public static void Hook()
        {
            if (pass != null) return;
            var shader = Resources.Load<Shader>("Shaders/FocusBlur");
            if (shader == null || !shader.isSupported) return;
            material = new Material(shader) { name = "Focus blur", hideFlags = HideFlags.HideAndDontSave };
            pass = new Pass { Material = material };
            RenderPipelineManager.beginCameraRendering += OnCamera;
        }

        /// <summary>The game's own camera only, and only while the blended volume has the lens on.</summary>
        static void OnCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera != Camera.main || camera.cameraType != CameraType.Game) return;
            var lens = VolumeManager.instance?.stack?.GetComponent<FocusBlur>();
            if (lens == null || !lens.IsActive()) return;
            float focal = lens.focalLength.value / 1000f;
            float focus = Mathf.Max(lens.focusDistance.value, focal * 1.01f);
            material.SetFloat(FocusId, focus);
            material.SetFloat(LensId, Lens(focal, lens.aperture.value, focus));
            material.SetFloat(MaxBlurId, lens.maxBlur.value * LargestBlur);
            camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(pass);
        }

        /// <summary>Reads the picture and its depth, writes the blurred picture for what follows.</summary>
        sealed class Pass : ScriptableRenderPass
        {
            public Material Material;

            public Pass()
            {
                // Before the bloom and grading, as a real lens blurs before the film sees the light.
                renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
                requiresIntermediateTexture = true;
                ConfigureInput(ScriptableRenderPassInput.Depth | ScriptableRenderPassInput.Color);
            }

            public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
            {
                var data = frame.Get<UniversalResourceData>();
                // The back buffer cannot be read from.
                if (data.isActiveTargetBackBuffer) return;
                var source = data.activeColorTexture;
                var shape = graph.GetTextureDesc(source);
                shape.name = "Focus blur";
                shape.clearBuffer = false;
                var output = graph.CreateTexture(shape);
                RenderGraphUtils.AddBlitPass(graph, new RenderGraphUtils.BlitMaterialParameters(source, output, Material, 0), "Focus blur");
                data.cameraColor = output;
            }
        }
    }
}
