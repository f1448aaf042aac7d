/*
 * Draws a neon-tube outline into a render texture and shows it as the background of an absolutely
 * positioned UI element that ignores input. NeonCanvas fits itself to its parent when the parent's
 * geometry changes and builds its textures and tube mesh in Prepare. Render then draws the tubes
 * into an HDR target, blurs them through a down/up bloom chain into a half-size glow texture, and
 * composites both into the shown texture. The material, command buffer and property block are
 * static, so every canvas shares them. NeonFlicker separately turns ignite, blink, struggle and
 * power-down events into per-run brightness levels.
 */
using System;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Cyviro
{
    /// <summary>
    /// Card and Ring draw a tube mesh built by NeonTubes in Prepare. Sign draws either a mesh
    /// handed in through SetSign or a fixed glyph mesh.
    /// </summary>
    public sealed class NeonCanvas : VisualElement
    {
        /// <summary>
        /// The pass indices select shader passes in the NeonCard material. BloomLevels caps the
        /// glow chain at the half-size glow plus four temporary targets.
        /// </summary>
        const int TubePass = 0, DownPass = 1, UpPass = 2, CardPass = 3, BloomLevels = 5;
        const float Bloom = 0.5f, Fade = 0.5f;
        /// <summary>
        /// These are created lazily by the first Render that finds the shader and are then reused
        /// by every instance.
        /// </summary>
        static Material material;
        static CommandBuffer commands;
        static MaterialPropertyBlock block;
        static readonly int[] BloomIds = new int[BloomLevels];

        readonly Form form;
        public enum Form { Card, Sign, Ring }
        readonly float radius, thickness, pad, electrodes;
        readonly NeonGlyphs.Kind glyph;
        readonly bool runtimeSign;
        readonly int seed;
        /// <summary>
        /// Sets the size, in mesh units, of the square a SetSign mesh is scaled to fit. It stays 64
        /// until SetSign changes it.
        /// </summary>
        float madeBox = 64f;

        public Color Tint = new Color(0.30f, 0.93f, 1f);
        public Color Fill = new Color(0.034f, 0.027f, 0.078f);
        public bool Body = true;
        public float BodyAmount = 1f;
        public Texture Art;
        public Color ArtTint = Color.white;
        public float ArtAmount;
        public float ArtFrom = 0.28f;    // art starts here, as a share of the width
        public float Rest = 0.62f;
        public float Focus;
        public float Flash;
        public float Unrest;
        public float Lit = 1f;
        /// <summary>
        /// This is the run-0 brightness set through SetLevel, clamped to 0..1, and it is sent to
        /// the shader as _Gas.x.
        /// </summary>
        float level;

        /// <summary>
        /// texture is the sRGB result shown as the background. light is a 4x multisampled HDR
        /// target for the tubes. glow is a half-size HDR target for the bloom.
        /// </summary>
        RenderTexture texture, light, glow;
        Mesh frame, made;
        Vector2 size;
        Vector2 gas;
        /// <summary>
        /// drawn means the last Render finished. behind means that frame reused the previous bloom
        /// instead of rebuilding it.
        /// </summary>
        bool drawn, behind;
        /// <summary>
        /// These hold the inputs of the last finished draw, so Render can skip a redraw whose
        /// inputs barely changed.
        /// </summary>
        Vector4 drawnGas, drawnTint, drawnLit, drawnLook, drawnFill, drawnArt;
        float drawnArtFrom;
        Mesh drawnMesh;
        Texture drawnArtTexture;
        /// <summary>
        /// Holds the Time.frameCount of the last frame that rebuilt the bloom.
        /// </summary>
        int bloomedAt;
        /// <summary>
        /// The handler is kept in a field so the same delegate is registered on whichever parent
        /// the element attaches to.
        /// </summary>
        readonly EventCallback<GeometryChangedEvent> fitted;

        public NeonCanvas(Form form, float radius, float thickness, float pad, int seed, float electrodes = 0.78f)
        {
            this.form = form;
            this.radius = radius;
            this.thickness = thickness;
            this.pad = pad;
            // Only seed modulo 97 is kept, and it is passed on to the tube builders and the
            // shader.
            this.seed = seed % 97;
            this.electrodes = electrodes;
            runtimeSign = form == Form.Sign;
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            // The geometry handler goes on the parent, because the canvas takes its size from the
            // parent, not from itself.
            RegisterCallback<AttachToPanelEvent>(_ => parent?.RegisterCallback(fitted), TrickleDown.NoTrickleDown);
            // Detaching frees the render textures and the frame mesh. A later attach and geometry
            // change rebuilds them.
            RegisterCallback<DetachFromPanelEvent>(_ => Release(), TrickleDown.NoTrickleDown);
            fitted = change => Fit(change);
        }

        /// <summary>
        /// Makes a fixed-glyph sign. runtimeSign is cleared so Render takes the mesh from
        /// NeonTubes.Sign(glyph) and the box from NeonGlyphs.Box. The body fill is off.
        /// </summary>
        public NeonCanvas(NeonGlyphs.Kind glyph, float thickness, float pad, int seed)
            : this(Form.Sign, 0, thickness, pad, seed)
        {
            this.glyph = glyph;
            runtimeSign = false;
            Body = false;
        }

        /// <summary>
        /// Supplies the runtime sign mesh and its box size. Render reads both on each call, so a
        /// new mesh shows on the next draw.
        /// </summary>
        public void SetSign(Mesh mesh, float box)
        {
            made = mesh;
            madeBox = box;
        }

        /// <summary>
        /// The canvas has a single run, which is why SetLevel ignores every run index but 0.
        /// </summary>
        public int Runs => 1;
        public RenderTexture Texture => texture;

        public void SetLevel(int run, float value)
        {
            if (run == 0) level = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Rounds the parent's size and ignores sizes under 4 pixels. It then widens and shifts the
        /// element by pad on every side, so the glow can spread past the parent's edges.
        /// </summary>
        void Fit(GeometryChangedEvent change)
        {
            if (parent == null) return;
            var box = new Vector2(Mathf.Round(parent.resolvedStyle.width), Mathf.Round(parent.resolvedStyle.height));
            if (box.x < 4 || box.y < 4) return;
            style.left = style.top = -pad;
            style.width = box.x + 2 * pad;
            style.height = box.y + 2 * pad;
            // The pixel scale follows screen height. For example, a 1440-pixel screen gives
            // 1440/1080 ≈ 1.33, clamped to between 1 and 2.
            Prepare(box, Mathf.Clamp(Screen.height / 1080f, 1f, 2f));
            // A null change comes from Render asking for textures. Not rendering here keeps Fit
            // and Render from calling each other.
            if (change != null) Render(Time.unscaledTime);
        }

        public void Prepare(Vector2 box, float scale)
        {
            // Example: a 300x120 box with pad 16 at scale 1.5 gives ceil(332*1.5) by
            // ceil(152*1.5), which is 498x228 pixels.
            var pixels = new Vector2Int(Mathf.CeilToInt((box.x + 2 * pad) * scale),
                                        Mathf.CeilToInt((box.y + 2 * pad) * scale));
            if (pixels.x <= 0 || pixels.y <= 0 || pixels.x > 8192 || pixels.y > 8192) return;
            // Nothing is rebuilt when the box is unchanged and the shown and glow textures still
            // exist at the right size.
            if (box == size && texture != null && texture.IsCreated()
                && texture.width == pixels.x && texture.height == pixels.y
                && glow != null && glow.IsCreated()) return;
            size = box;
            // Release frees the old textures and frame and clears drawn, so the next Render cannot
            // skip.
            Release();
            texture = new RenderTexture(pixels.x, pixels.y, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            { name = "Neon canvas", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            texture.Create();
            // Only the tube target has a depth buffer and multisampling, since it is the only
            // target meshes are drawn into.
            light = new RenderTexture(pixels.x, pixels.y, 24, HighRange(), RenderTextureReadWrite.Linear)
            { name = "Neon light", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave, antiAliasing = 4 };
            light.Create();
            glow = new RenderTexture(Mathf.Max(1, pixels.x / 2), Mathf.Max(1, pixels.y / 2), 0, HighRange(), RenderTextureReadWrite.Linear)
            { name = "Neon glow", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            glow.Create();
            // The tube builders also return gas, a pair that Render interpolates between by Lit. A
            // Sign leaves frame null and gas at its old value.
            if (form == Form.Card) frame = NeonTubes.Frame(box, radius, thickness * 0.85f, seed, electrodes, out gas);
            if (form == Form.Ring) frame = NeonTubes.Ring(box, radius, thickness, seed, out gas);
            style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
            style.unityBackgroundScaleMode = ScaleMode.StretchToFill;
        }

        /// <summary>
        /// Prefers half-float ARGB and falls back to the platform's default HDR format.
        /// </summary>
        static RenderTextureFormat HighRange()
            => SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf) ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.DefaultHDR;

        void Release()
        {
            drawn = false;
            if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); texture = null; }
            if (light != null) { light.Release(); UnityEngine.Object.Destroy(light); light = null; }
            if (glow != null) { glow.Release(); UnityEngine.Object.Destroy(glow); glow = null; }
            if (frame != null) { UnityEngine.Object.Destroy(frame); frame = null; }
        }

        /// <summary>
        /// Leaves with nothing drawn when there is no graphics device, when the textures cannot be
        /// made, or when the shader is missing from Resources.
        /// </summary>
        public void Render(float time)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            if (texture == null || !texture.IsCreated() || glow == null || !glow.IsCreated())
            {
                // Missing textures are rebuilt through the stored handler with a null event, so
                // Fit prepares them without calling Render again.
                if (panel != null) fitted.Invoke(null);
            }
            if (texture == null || !texture.IsCreated() || light == null || glow == null) return;
            if (material == null)
            {
                var shader = Resources.Load<Shader>("Shaders/NeonCard");
                if (shader == null) return;
                material = new Material(shader) { hideFlags = HideFlags.DontSave };
                commands = new CommandBuffer { name = "Neon" };
                block = new MaterialPropertyBlock();
                for (int i = 0; i < BloomLevels; i++) BloomIds[i] = Shader.PropertyToID("_NeonBloom" + i);
            }
            // For a Sign, a null mesh just gives an empty tube layer, because the draw loop below
            // checks for null.
            var mesh = form == Form.Sign ? (runtimeSign ? made : NeonTubes.Sign(glyph)) : frame;
            var canvas = size + 2 * pad * Vector2.one;
            Matrix4x4 place;
            if (form == Form.Sign)
            {
                var box = runtimeSign ? madeBox : NeonGlyphs.Box(glyph);
                // The sign is scaled so its square box fills the shorter side and is centred.
                // Example: a 200x100 box with a 64-unit glyph gives a scale of 100/64 ≈ 1.56.
                var fit = Mathf.Min(size.x, size.y) / box;
                place = Matrix4x4.TRS(new Vector3(pad + size.x / 2, pad + size.y / 2, 0),
                                      Quaternion.identity, Vector3.one * fit);
            }
            else place = Matrix4x4.Translate(new Vector3(pad, pad, 0));
            var gasVector = new Vector4(level, seed, time, Unrest);
            var tintVector = new Vector4(Tint.r, Tint.g, Tint.b, Flash);
            // Lit sweeps between gas.x and gas.y. A Ring always sends it; a Card sends it only
            // when Lit is below 0.999. Otherwise the vector is zero.
            var litVector = form == Form.Ring || (form == Form.Card && Lit < 0.999f)
                ? new Vector4(gas.x + Mathf.Clamp01(Lit) * (gas.y - gas.x), 6, 0, 0) : Vector4.zero;
            // Focus moves the first value from Rest to 1. Example: Rest 0.62 with Focus 0.5 gives
            // 0.81.
            var lookVector = new Vector4(Mathf.Lerp(Rest, 1f, Focus), 0.5f, Body ? Mathf.Clamp01(BodyAmount) : 0f, 0);
            var artVector = new Vector4(ArtTint.r, ArtTint.g, ArtTint.b, Art != null ? ArtAmount : 0);
            // The redraw is skipped only when the last draw was not behind, nothing visible
            // changed, and Lit moved by less than half a unit. Level must also have moved by less
            // than 1/256, Unrest must be zero now and last time, and less than 0.05 s must have
            // passed. A steady canvas therefore still redraws at least every 0.05 s of time.
            if (drawn && !behind && mesh == drawnMesh && Art == drawnArtTexture && ArtFrom == drawnArtFrom
                && tintVector == drawnTint && lookVector == drawnLook && (Vector4)Fill == drawnFill && artVector == drawnArt
                && litVector.y == drawnLit.y && Mathf.Abs(litVector.x - drawnLit.x) < 0.5f
                && Mathf.Abs(level - drawnGas.x) < 1f / 256 && Unrest <= 0
                && drawnGas.w <= 0 && Mathf.Abs(time - drawnGas.z) < 0.05f) return;
            // The z value tells the shader whether the texture's v axis starts at the top on this
            // platform.
            block.SetVector("_Canvas", new Vector4(canvas.x, canvas.y, SystemInfo.graphicsUVStartsAtTop ? -1f : 1f, 0));
            block.SetVector("_Gas", gasVector);
            block.SetVector("_Tint", tintVector);
            block.SetVector("_Lit", litVector);
            var m = material;
            m.SetVector("_Box", new Vector4(size.x, size.y, pad, radius));
            m.SetVector("_Look", lookVector);
            m.SetVector("_Tint", tintVector);
            m.SetVector("_Fill", Fill);
            // The z value is pixels per canvas unit, which is the scale Prepare used.
            m.SetVector("_Res", new Vector4(texture.width, texture.height, texture.width / canvas.x, 0));
            m.SetVector("_ArtRect", new Vector4(size.x * ArtFrom, 0, size.x, size.y));
            m.SetVector("_ArtTint", artVector);
            m.SetTexture("_Art", Art != null ? Art : Texture2D.blackTexture);
            m.SetFloat("_Fade", Fade);
            var line = commands;
            line.Clear();
            line.SetRenderTarget(light);
            line.ClearRenderTarget(true, true, Color.clear);
            if (mesh != null)
                for (int i = 0; i < mesh.subMeshCount; i++)
                    line.DrawMesh(mesh, place, m, i, TubePass, block);
            // If the bloom was rebuilt in this frame or the one before, the old glow is reused.
            // The bloom is then rebuilt at most every other frame, and the next call cannot skip.
            behind = drawn && Time.frameCount - bloomedAt < 2;
            if (!behind)
            {
                var w = glow.width;
                var h = glow.height;
                // chain counts the filled bloom levels, starting with glow itself.
                var chain = 1;
                line.Blit(light, glow, m, DownPass);
                RenderTargetIdentifier top = glow;
                for (int i = 1; i < BloomLevels; i++)
                {
                    w = Mathf.Max(1, w / 2);
                    h = Mathf.Max(1, h / 2);
                    // Halving stops once a side would drop below 4 pixels. Example: a 20x10 glow
                    // gets one 10x5 level, because the next level, 5x2, is too small.
                    if (Mathf.Min(w, h) < 4) break;
                    line.GetTemporaryRT(BloomIds[i], w, h, 0, FilterMode.Bilinear, HighRange());
                    line.Blit(top, BloomIds[i], m, DownPass);
                    top = BloomIds[i];
                    chain++;
                }
                // The up passes run from the smallest level back toward the largest, and the last
                // one writes into glow.
                for (int i = chain - 1; i > 0; i--)
                    line.Blit(BloomIds[i], i > 1 ? (RenderTargetIdentifier)BloomIds[i - 1] : glow, m, UpPass);
                // Temporary levels are freed in the same command buffer, after the blits that read
                // them.
                for (int i = 1; i < chain; i++) line.ReleaseTemporaryRT(BloomIds[i]);
                bloomedAt = Time.frameCount;
            }
            // The glow texture is bound globally, so the final pass can read it beside its light
            // source.
            line.SetGlobalTexture("_Bloom", glow);
            line.Blit(light, texture, m, CardPass);
            Graphics.ExecuteCommandBuffer(line);
            // The inputs are recorded only after the buffer has been submitted, so a draw that
            // returned early is never taken for a finished one.
            drawn = true;
            drawnMesh = mesh;
            drawnArtTexture = Art;
            drawnArtFrom = ArtFrom;
            drawnGas = gasVector;
            drawnTint = tintVector;
            drawnLit = litVector;
            drawnLook = lookVector;
            drawnFill = Fill;
            drawnArt = artVector;
        }
    }

    /// <summary>
    /// Each run holds its own strike script, blink timers and noise offset. Struggle and catch
    /// timing is shared by all runs. Every draw comes from one seeded System.Random, so the same
    /// seed and call order give the same sequence.
    /// </summary>
    public sealed class NeonFlicker
    {
        /// <summary>
        /// Runs is at least 1. Until Ignite is called, each Script's Settled is infinite and its
        /// arrays are empty, so Level returns 0.
        /// </summary>
        public NeonFlicker(int runs, int seed, bool failing = false, bool struggles = true)
        {
            Runs = Mathf.Max(1, runs);
            this.failing = failing;
            this.struggles = struggles;
            random = new System.Random(seed);
            noiseSeed = new float[Runs];
            strike = new Script[Runs];
            blinkUntil = new float[Runs];
            blinkDepth = new float[Runs];
            nextBlink = new float[Runs];
            for (int i = 0; i < Runs; i++)
            {
                noiseSeed[i] = (float)random.NextDouble() * 100f;
                strike[i] = new Script();
            }
        }

        public int Runs { get; }

        /// <summary>
        /// Builds, for each run, a stepped strike script of 2 to 5 on/off flashes. It also
        /// schedules the first blink, struggle and catch.
        /// </summary>
        public void Ignite(float now, float delay)
        {
            down = false;
            for (int run = 0; run < Runs; run++)
            {
                // Run 0 starts exactly after the delay. The other runs start up to 0.15 s later.
                var base0 = now + delay + (run == 0 ? 0f : Range(0f, 0.15f));
                var flashes = random.Next(2, 6);
                var at = new float[flashes * 2 + 1];
                var levels = new float[at.Length];
                // The first key lies before now, so a run reads 0 from now until its first flash.
                at[0] = now - 1f;
                levels[0] = 0f;
                var time = base0;
                for (int i = 0; i < flashes; i++)
                {
                    at[1 + 2 * i] = time;
                    // Middle flashes reach 0.35–1 and the last flash reaches 0.75–1. Each flash
                    // lasts 0.016–0.09 s and is followed by a 0.02–0.14 s gap at 0–0.18.
                    levels[1 + 2 * i] = i == flashes - 1 ? Range(0.75f, 1f) : Range(0.35f, 1f);
                    time += Mathf.Clamp(Wait(0.035f), 0.016f, 0.09f);
                    at[2 + 2 * i] = time;
                    levels[2 + 2 * i] = Range(0f, 0.18f);
                    time += Mathf.Clamp(Wait(0.05f), 0.02f, 0.14f);
                }
                strike[run] = new Script { At = at, Level = levels, Settled = time };
                // A blink is first due about 14 s on average after the strike settles.
                nextBlink[run] = time + Wait(14f);
                blinkUntil[run] = -10f;
            }
            // A failing tube has its first struggle about 9 s on average after a 6 s wait. Other
            // tubes wait about 55 s on average.
            nextStruggle = now + delay + 6f + Wait(failing ? 9 : 55);
            nextCatch = now + delay + Wait(2.2f);
        }

        /// <summary>
        /// Makes a struggle and a dead-run catch start on the next Level call that reaches them.
        /// </summary>
        public void Jolt(float now)
        {
            nextStruggle = now;
            struggleUntil = -10f;
            nextCatch = now;
            catchUntil = -10f;
        }

        /// <summary>
        /// While down, Level plays a fixed shutdown curve timed from downAt, and Unrest reads 0.
        /// </summary>
        public void PowerDown(float now)
        {
            down = true;
            downAt = now;
        }

        public bool Down => down;

        /// <summary>
        /// Returns 1 inside a struggle window, and 0.8 or 0.35 during a failing tube's catch; the
        /// lower value is for a long hold. The larger value wins. The windows are only updated by
        /// Level calls.
        /// </summary>
        public float Unrest(float now)
        {
            if (down) return 0;
            var struggle = now >= struggleFrom && now <= struggleUntil ? 1f : 0f;
            var catching = failing && now <= catchUntil ? (holding ? 0.35f : 0.8f) : 0f;
            return Mathf.Max(struggle, catching);
        }

        public float Level(int run, float now, bool focused)
        {
            if (run < 0 || run >= Runs) return 0f;
            // The shutdown curve is 0.35 for 0.05 s, then 0.8 until 0.09 s, then a fade from 0.15
            // to 0 by 0.16 s.
            if (down)
            {
                var t = now - downAt;
                if (t < 0.05f) return 0.35f;
                if (t < 0.09f) return 0.8f;
                if (t < 0.16f) return Mathf.Lerp(0.15f, 0f, (t - 0.09f) / 0.07f);
                return 0f;
            }
            var s = strike[run];
            // During the strike, the level is that of the last key already reached, which gives
            // hard on/off steps.
            if (now < s.Settled)
            {
                var value = 0f;
                for (int i = 0; i < s.At.Length; i++) if (now >= s.At[i]) value = s.Level[i];
                return value;
            }
            // Two Perlin layers pull the level a little below 1. Focused runs dip less, down to
            // about 0.982 against about 0.945 unfocused.
            var cooling = 1f - (focused ? 0.012f : 0.035f) * Mathf.PerlinNoise(now * 0.9f, noiseSeed[run])
                                       - (focused ? 0.006f : 0.02f) * Mathf.PerlinNoise(now * 3.7f, noiseSeed[run] + 17f);
            // A failing tube's last run ignores focus and follows the dead-run pattern.
            if (failing && run == Runs - 1) return DeadRun(now) * cooling;
            if (focused) return cooling;
            if (now >= nextBlink[run])
            {
                // A blink spreads to every run 60% of the time. Otherwise it hits only this run.
                // Each run that blinks dims to 25–70% for 18–60 ms.
                var shared = random.NextDouble() < 0.6;
                for (int other = 0; other < Runs; other++)
                    if (other == run || shared)
                    {
                        blinkUntil[other] = now + Range(0.018f, 0.06f);
                        blinkDepth[other] = Range(0.25f, 0.7f);
                        nextBlink[other] = now + Wait(failing ? 5 : 14);
                    }
            }
            if (now < blinkUntil[run]) return cooling * blinkDepth[run];
            if (!struggles) return cooling;
            return cooling * Struggle(now);
        }

        /// <summary>
        /// Starts a window of 0.45–1.5 s once the next struggle is due. Inside it, the level jumps
        /// between dark and bright about every 25–90 ms. Outside it, the level returns 1.
        /// </summary>
        float Struggle(float now)
        {
            if (now >= nextStruggle && now > struggleUntil)
            {
                struggleFrom = now;
                struggleUntil = now + Range(0.45f, 1.5f);
                nextStruggle = struggleUntil + Wait(failing ? 9 : 55);
                struggleNext = now;
            }
            if (now > struggleUntil) return 1f;
            if (now >= struggleNext)
            {
                // depth rises from 0 at the window's edges to 1 at its middle. The chance of a
                // dark step goes from 28% to 50% at the middle.
                var depth = 1f - Mathf.Abs((now - struggleFrom) / (struggleUntil - struggleFrom) * 2 - 1);
                struggleLevel = random.NextDouble() < 0.28 + 0.22 * depth ? Range(0f, 0.35f) : Range(0.7f, 1f);
                struggleNext = now + Range(0.025f, 0.09f);
            }
            return struggleLevel;
        }

        /// <summary>
        /// Between catches the run glows at about 0.05–0.08. During a catch it flickers below a
        /// random level, with less drift when holding.
        /// </summary>
        float DeadRun(float now)
        {
            if (now >= nextCatch && now > catchUntil)
            {
                // About 18% of catches are long holds of 0.9–2.2 s. The others last 0.04–0.35 s.
                holding = random.NextDouble() < 0.18;
                catchUntil = now + (holding ? Range(0.9f, 2.2f) : Range(0.04f, 0.35f));
                catchLevel = Range(0.45f, 0.95f);
                nextCatch = catchUntil + Wait(2.4f);
            }
            if (now > catchUntil) return 0.05f + 0.03f * Mathf.PerlinNoise(now * 11f, noiseSeed[0] + 5f);
            float drift = (float)random.NextDouble() * (holding ? 0.18f : 0.45f);
            return Mathf.Clamp01(catchLevel - drift);
        }

        /// <summary>
        /// Draws uniformly from the interval between from and to.
        /// </summary>
        float Range(float from, float to) => from + (float)random.NextDouble() * (to - from);

        /// <summary>
        /// Draws an exponential wait with the given mean. Scaling by 0.999 keeps the log argument
        /// at 0.001 or above, so a wait never exceeds about 6.9 times the mean.
        /// </summary>
        float Wait(float mean) => -Mathf.Log(1 - (float)random.NextDouble() * 0.999f) * mean;

        readonly System.Random random;
        readonly bool failing, struggles;
        readonly float[] noiseSeed;
        readonly Script[] strike;
        readonly float[] blinkUntil, blinkDepth, nextBlink;
        float nextStruggle, struggleFrom = -10f, struggleUntil = -10f;
        float struggleStep, struggleNext, struggleLevel = 1f;
        bool down;
        /// <summary>
        /// downAt starts at negative infinity, which leaves the shutdown timing unset until
        /// PowerDown is called.
        /// </summary>
        float downAt = float.NegativeInfinity;
        float nextCatch, catchUntil = -10f, catchLevel;
        bool holding;

        /// <summary>
        /// Holds one run's strike keys. At[i] is when Level[i] begins, and Settled is when the
        /// script hands over to steady behaviour.
        /// </summary>
        sealed class Script
        {
            public float[] At = Array.Empty<float>();
            public float[] Level = Array.Empty<float>();
            public float Settled = float.PositiveInfinity;
        }
    }
}
