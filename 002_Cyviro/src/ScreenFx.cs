using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    /// <summary>
    /// The screen's own moments: one full-screen pass between the image and the UI.
    ///
    /// Glitches on damage, halftone flashes on landings, and a cover and reveal for cuts,
    /// all drawn on the stage camera (or the main camera) and timed on the unscaled clock.
    /// </summary>
    public static class ScreenFx
    {
        public const float GlitchSeconds = 0.24f;
        public const float GlitchHold = 0.05f;
        public const float HalftoneSeconds = 0.14f;
        public const float HalftoneHold = 0.04f;
        public const float RevealSeconds = 0.7f;
        public const float CoverSeconds = 0.4f;
        public const float Rest = 1.1f;
        public const float Stronger = 1.4f;
        public const float FaintestWear = 0.03f;
        public const float FullWear = 0.15f;
        public const float FaintestGlitch = 0.3f;
        public const float FullGlitch = 0.7f;
        private static readonly int GlitchId = Shader.PropertyToID("_Glitch");
        private static readonly int GlitchTimeId = Shader.PropertyToID("_GlitchTime");
        private static readonly int HalftoneId = Shader.PropertyToID("_Halftone");
        private static readonly int RevealId = Shader.PropertyToID("_Reveal");
        private static readonly int SeedId = Shader.PropertyToID("_Seed");
        private static float seed;
        /// <summary>
        /// Start times of −10 put every age far past its window, so nothing plays and the screen
        /// reads fully revealed at startup.
        /// </summary>
        private static float revealAt = -10f, coverAt = -10f;
        private static bool revealWaiting, covered;
        private static Moment glitch = new Moment { At = -10f };
        private static Moment halftone = new Moment { At = -10f };
        private static Material material;
        private static Pass pass;

        public static void Damaged(float wear)
        {
            if (wear < FaintestWear || PrototypeArena.Cruising || ChaseCamera.Steady || !ScreenEffects.HitEffects) return;
            // Wear is mapped linearly from the FaintestWear..FullWear range onto
            // FaintestGlitch..FullGlitch and clamped at both ends. For example, a wear of 0.09
            // sits halfway and gives a strength of 0.5, and anything above 0.15 gives 0.7.
            Begin(ref glitch, Mathf.Lerp(FaintestGlitch, FullGlitch, Mathf.InverseLerp(FaintestWear, FullWear, wear)), GlitchSeconds, GlitchHold);
        }

        /// <summary>Ordinary landings flash lightly; steals flash hard.</summary>
        public static void Landed(bool steal)
        {
            if (PrototypeArena.Cruising || ChaseCamera.Steady || !ScreenEffects.HitEffects) return;
            Begin(ref halftone, steal ? 1f : 0.55f, HalftoneSeconds, HalftoneHold);
        }

        /// <summary>The menus' own flashes, routed here so they run on the unscaled clock and
        /// still play while the clock is held. Zero leaves that flash alone.</summary>
        public static void Flash(float glitching, float halftoning)
        {
            if (ChaseCamera.Steady) return;
            if (glitching > 0f) Begin(ref glitch, glitching, GlitchSeconds, GlitchHold);
            if (halftoning > 0f) Begin(ref halftone, halftoning, HalftoneSeconds, HalftoneHold);
        }

        /// <summary>Fades to black over a short moment, for straight cuts.</summary>
        public static void Cover()
        {
            covered = true;
            coverAt = Time.unscaledTime;
            seed = Random.Range(0f, 100f);
            Hook();
        }

        public static void Uncover() => covered = false;

        /// <summary>The new screen holds black until it is next drawn and then resolves in,
        /// so the transition between screens reads as a cut rather than a page fading over it.</summary>
        public static void Reveal()
        {
            covered = false;
            revealWaiting = true;
            seed = Random.Range(0f, 100f);
            Hook();
        }

        public static float Glitching => Strength(glitch, GlitchSeconds, GlitchHold);
        public static float Halftoning => Strength(halftone, HalftoneSeconds, HalftoneHold);
        public static Camera Stage { get; set; }

        /// <summary>
        /// Full strength for the hold, then eases out to nothing by the end of its seconds.
        /// </summary>
        public static float Envelope(float age, float seconds, float hold)
        {
            if (age < 0f || age >= seconds) return 0f;
            // After the hold, the strength eases out over the rest of the window. For a glitch at
            // age 0.145, (0.145 − 0.05) / 0.19 = 0.5, and SmoothStep gives 0.5.
            return age < hold ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (age - hold) / (seconds - hold));
        }

        public static float Revealing
        {
            get
            {
                // Cover runs from 1 down to 0 over CoverSeconds. For example, it reads 0.5 after
                // 0.2 s, and it overrides any reveal in progress.
                if (covered) return 1f - Mathf.Clamp01((Time.unscaledTime - coverAt) / CoverSeconds);

                return revealWaiting ? 0f : Mathf.Clamp01((Time.unscaledTime - revealAt) / RevealSeconds);
            }
        }

        private static float Strength(Moment moment, float seconds, float hold)
            => moment.Strength * Envelope(Time.unscaledTime - moment.At, seconds, hold);

        private static void Begin(ref Moment moment, float strength, float seconds, float hold)
        {
            // A new moment is dropped while the running one is still at least as strong. Within
            // Rest seconds of the last start, it must also be at least Stronger times the last
            // strength. For example, after a 0.5 glitch begun 0.3 s ago, a 0.6 request is ignored,
            // because it falls below 0.7.
            if (Strength(moment, seconds, hold) >= strength) return;
            if (Time.unscaledTime - moment.At < Rest && strength < moment.Strength * Stronger) return;
            moment = new Moment { At = Time.unscaledTime, Strength = strength };
            seed = Random.Range(0f, 100f);
            Hook();
        }

        private static void Hook()
        {
            // The pass and camera hook are created once. If the shader is missing or unsupported,
            // nothing is hooked, and the next call tries again.
            if (pass != null) return;
            var shader = Resources.Load<Shader>("Shaders/ScreenFx");
            if (shader == null || !shader.isSupported) return;
            material = new Material(shader) { name = "Screen moments", hideFlags = HideFlags.HideAndDontSave };
            pass = new Pass { Material = material };
            RenderPipelineManager.beginCameraRendering += OnCamera;
        }

        private static void OnCamera(ScriptableRenderContext context, Camera camera)
        {
            // Stage takes precedence over the main camera. Scene-view and preview cameras never
            // get the pass.
            if (camera != (Stage != null ? Stage : Camera.main) || camera.cameraType != CameraType.Game) return;
            // The reveal clock starts on the first frame the target camera actually draws, not
            // when Reveal is called. A screen that takes a while to appear therefore still
            // resolves in from black.
            if (revealWaiting)
            {
                revealAt = Time.unscaledTime;
                revealWaiting = false;
            }
            var glitching = Glitching;
            var halftoning = Halftoning;
            var revealing = Revealing;
            // Nothing is enqueued while no moment is live and the screen is fully revealed, so
            // idle frames cost no extra pass.
            if (glitching <= 0f && halftoning <= 0f && revealing >= 1f) return;
            material.SetFloat(GlitchId, glitching);
            // Offsetting the glitch time by the seed makes each glitch start from a different
            // pattern.
            material.SetFloat(GlitchTimeId, Time.unscaledTime - glitch.At + seed);
            material.SetFloat(HalftoneId, halftoning);
            material.SetFloat(RevealId, revealing);
            material.SetFloat(SeedId, seed);
            camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(pass);
        }

        private sealed class Pass : ScriptableRenderPass
        {
            public Material Material;

            public Pass()
            {
                renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
                // Asking for an intermediate texture keeps the active target off the back buffer,
                // so the pass has something to read.
                requiresIntermediateTexture = true;
            }

            public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
            {
                var data = frame.Get<UniversalResourceData>();
                // Drawing straight to the back buffer leaves no texture to read from.
                if (data.isActiveTargetBackBuffer) return;
                var color = data.activeColorTexture;
                var copy = graph.GetTextureDesc(color);
                copy.name = "Screen moments";
                // The blit writes every pixel, so clearing the new texture first would be wasted
                // work.
                copy.clearBuffer = false;
                var target = graph.CreateTexture(copy);
                graph.AddBlitPass(new RenderGraphUtils.BlitMaterialParameters(color, target, Material, 0),
                    passName: "Screen moments");
                // Later passes, including the UI, read the texture carrying the effect.
                data.cameraColor = target;
            }
        }

        private struct Moment
        {
            public float At, Strength;
        }
    }
}
