/*
 * Loads and saves a cached road map on disk, sets up the scene's rendering look, and hands out
 * materials. Kept reads the cache and applies the stored edits and street levels to the arena;
 * Keep writes it through a temporary part file. ApplyLook configures the camera, fog, reflections,
 * key light and a code-built post-processing profile, and keeps its bloom, colour-adjustment and
 * focus-blur components in fields for ApplyContrast, SetLensDrops and Diorama to change later. The
 * material helpers cache results in dictionaries keyed by colour and parameters, and most
 * materials they create are registered in ownedResources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyviro.Core;
using Cyviro.Net;
using Cyviro.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Cyviro
{
    public sealed partial class PrototypeArena : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the cache file loads and its stored street levels match the
        /// current road network; it then installs the loaded mesh as roadMesh and clears network.
        /// On false, the caller's arena is either untouched (read failure) or replaced by a fresh
        /// read of text (level mismatch).
        /// </summary>
        bool Kept(ref ArenaData arena, string text, string cache, LoadProgress progress)
        {
            progress.Set(0f, Loc.N("reading the kept map"), 0.064646475f);
            RoadMesh kept;
            float[] levels;
            List<(int, int)> broke;
            List<(int, int, float, float, float)> buried;
            try
            {
                // A 1 MiB buffer (1 << 20 bytes) wraps the file. Any exception from opening or
                // parsing is logged and turns into a false result rather than propagating.
                using (var stream = new BufferedStream(File.OpenRead(cache), 1 << 20))
                    kept = RoadMesh.Load(stream, out levels, out broke, out buried);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning($"[Cyviro] The kept map {cache} could not be read ({error.Message}); making it again.");
                return false;
            }
            // A null mesh means Load rejected the file without throwing, which is handled the same
            // way as a read failure.
            if (kept == null) return false;
            // These network edits run before StreetLevels.Apply, so the level count checked below
            // is that of the edited network.
            RoadNetwork.DropUndergroundDeadEnds(arena);
            RoadNetwork.Open(arena, broke);
            RoadNetwork.CoverUnder(arena, buried);
            // The progress bar moves on from the first fraction to the second while the streets
            // are levelled.
            progress.Set(0.064646475f, Loc.N("levelling the streets"), 0.08080809f);
            var asked = 0;
            // The callback ignores its arguments and hands out the stored levels in call order.
            // asked counts every call, including calls past the end, which receive 0. Example:
            // with 3 stored levels and 5 calls, asked ends at 5; with 2 calls it ends at 2. Either
            // way the check below fails.
            StreetLevels.Apply(arena, (_, _, _) => asked++ < levels.Length ? levels[asked - 1] : 0f);
            if (asked != levels.Length)
            {
                // The kept levels no longer match the roads: keeping this mesh would float or bury a road.
                UnityEngine.Debug.LogWarning($"[Cyviro] The kept map {cache} levels {levels.Length} points, this one {asked}; making it again.");
                // The ref arena is replaced by a fresh ReadPlace of the source text, so the caller
                // continues from an arena without the edits applied above.
                arena = ReadPlace(text);
                return false;
            }
            (Arena, network, roadMesh) = (arena, null, kept);
            return true;
        }

        /// <summary>
        /// Keeps a finished map on the machine. The file reaches the disk renamed
        /// over a part name, so a crash cannot leave a torn cache behind, and any
        /// older map of the same place is deleted first.
        /// </summary>
        public static void Keep(RoadMesh mesh, List<float> levels, IReadOnlyList<(int, int)> opened, IReadOnlyList<(int, int, float, float, float)> covered, string folder, string name, string cache)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
                // Every file in the folder matching name-*.place is removed, whatever its suffix.
                foreach (var old in Directory.GetFiles(folder, $"{name}-*.place")) File.Delete(old);
                var part = cache + ".part";
                // The mesh, levels, opened pairs and covered entries are written together. Kept
                // reads them back in this form through RoadMesh.Load.
                using (var stream = new BufferedStream(File.Create(part), 1 << 20)) mesh.Save(stream, levels, opened, covered);
                // Only a completely written part file is renamed to the cache name. Any error in
                // these steps is logged and not rethrown to the caller.
                File.Move(part, cache);
            }
            catch (Exception error)
            {
                UnityEngine.Debug.LogWarning($"[Cyviro] The map could not be kept for next time: {error.Message}");
            }
        }

        public void ApplyContrast()
        {
            // contrastGrade stays null until ApplyLook builds the profile, so calling this earlier
            // does nothing. Example: Look.Contrast 5 and ContrastLevel.Now 0.5 give 5 + 0.5 × 14 =
            // 12.
            if (contrastGrade != null) contrastGrade.contrast.Override(Look.Contrast + ContrastLevel.Now * 14f);
        }

        private void WarmLook(NetSession.MatchSetup online)
        {
            // The mode comes from the online setup, else ModeOverride, else Settings.Mode.
            // Cruising rules out the zombie look whatever the mode is.
            var coop = !Cruising && (online?.Mode ?? ModeOverride ?? Settings.Mode) == GameMode.Zombies;
            var mood = coop && ZombieLook != null ? ZombieLook : Look;
            // The chosen look's name, or null when there is no look, is passed to ShaderWarmup.
            ShaderWarmup.Need(mood != null ? mood.name : null);
        }

        /// <summary>
        /// Configures the camera, render settings, shader globals, key light and a global
        /// post-processing volume from Look. Most branches depend on GraphicsLayers switches, so
        /// the result changes with the graphics layers that are on.
        /// </summary>
        private void ApplyLook(Camera view)
        {
            // Noir is set before the null check so shaders read 0 when no look is loaded.
            Shader.SetGlobalFloat(NoirId, Look != null ? Look.Noir : 0f);
            if (Look == null) return;
            view.clearFlags = Look.SkyBox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            view.backgroundColor = Look.Sky;
            view.allowHDR = true;
            var data = view.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.antialiasing = GraphicsLayers.On(GraphicsLayers.Layer.AntiAliasing) ? UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing : UnityEngine.Rendering.Universal.AntialiasingMode.None;
            // The camera colour texture is requested only when the look has a road mirror or rain
            // material.
            data.requiresColorOption = Look.RoadMirror != null || Look.Rain != null ? CameraOverrideOption.On : CameraOverrideOption.Off;
            RenderSettings.skybox = Look.SkyBox;
            Shader.SetGlobalFloat(SkyLayerId, GraphicsLayers.On(GraphicsLayers.Layer.Sky) ? 1 : 0);
            // A zero wind vector cannot be normalised, so it falls back to pointing right.
            var wind = Look.RainWind.sqrMagnitude > 0 ? Look.RainWind.normalized : Vector2.right;
            Shader.SetGlobalVector(WindId, GraphicsLayers.On(GraphicsLayers.Layer.Wind) ? new Vector4(wind.x, wind.y, 1, 0) : Vector4.zero);
            Shader.SetGlobalFloat(RoadDetailId, GraphicsLayers.On(GraphicsLayers.Layer.RoadDetail) ? 1 : 0);
            var grain = Look.Streets != null && GraphicsLayers.On(GraphicsLayers.Layer.AsphaltGrain);
            Shader.SetGlobalFloat(AsphaltGrainId, grain ? 1 : 0);
            // The asphalt chip texture is fetched only when grain is on.
            if (grain) Shader.SetGlobalTexture(AsphaltChipsId, NightTextures.AsphaltChips());
            Shader.SetGlobalFloat(WindowLifeId, GraphicsLayers.On(GraphicsLayers.Layer.WindowLife) ? 1 : 0);
            Shader.SetGlobalFloat(FacadeReliefId, GraphicsLayers.On(GraphicsLayers.Layer.Facades) ? 1 : 0);
            // Smooth noise is bound when any one of the three layers that sample it is on.
            if (GraphicsLayers.On(GraphicsLayers.Layer.Sky) || GraphicsLayers.On(GraphicsLayers.Layer.RoadDetail) || GraphicsLayers.On(GraphicsLayers.Layer.TyreSpray))
                Shader.SetGlobalTexture(SmoothNoiseId, NightTextures.SmoothNoise());
            var light = Quaternion.Euler(Look.KeyAngles) * Vector3.forward;
            // The moon direction takes the heading opposite the key light's travel and is tilted
            // 20° up. Example: KeyAngles (50, 0, 0) give a light vector of about (0, −0.77, 0.64).
            // Atan2(−0, −0.64) is 180°, so the result is about (0, 0.34, −0.94), pointing back up
            // toward the light.
            Shader.SetGlobalVector(MoonDirectionId, Quaternion.Euler(-20f, Mathf.Atan2(-light.x, -light.z) * Mathf.Rad2Deg, 0) * Vector3.forward);
            RenderSettings.fog = true;
            RenderSettings.fogColor = Look.Fog;
            Shader.SetGlobalFloat(FarWindowsDimId, Look.FarWindowsDim);
            HeightFog.Use(GraphicsLayers.On(GraphicsLayers.Layer.HeightFog) ? Look.HeightFog : 0f, Look.HeightFogClear, Look.HeightFogAir, Look.HeightFogGlow, Look.HeightFogSun);
            // A positive density selects exponential-squared fog. Otherwise linear fog with start
            // and end distances is used.
            if (Look.FogDensity > 0)
            {
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogDensity = Look.FogDensity;
                // At 2.4 / density the squared fog factor is exp(−5.76) ≈ 0.003, so almost
                // everything beyond it is fog. Example: density 0.004 clips at 600. Min only
                // shrinks the far plane, so repeated calls never push it back out.
                view.farClipPlane = Mathf.Min(view.farClipPlane, 2.4f / Look.FogDensity);
            }
            else
            {
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogStartDistance = Look.FogStart;
                RenderSettings.fogEndDistance = Look.FogEnd;
                // Example: FogEnd 800 caps the far plane at 840.
                view.farClipPlane = Mathf.Min(view.farClipPlane, Look.FogEnd * 1.05f);
            }
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Look.Ambient;
            // City reflections take precedence over sky reflections when both are positive.
            if (Look.CityReflections > 0)
            {
                // Proxy reflections: the night city's own look baked into a cube.
                var cubemap = NightTextures.CityBackdrop(Look, 128);
                ownedResources.Add(cubemap);
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
                RenderSettings.customReflectionTexture = cubemap;
                RenderSettings.reflectionIntensity = Look.CityReflections;
            }
            else if (Look.SkyReflections > 0)
            {
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
                RenderSettings.reflectionIntensity = Look.SkyReflections;
            }
            else
            {
                // Otherwise no environment reflection hits the glossy roads.
                RenderSettings.reflectionIntensity = 0;
            }
            // Recomputes environment lighting after the ambient and reflection settings above have
            // changed.
            DynamicGI.UpdateEnvironment();
            // _SkidGlitter is 1 when the look lights its street lights, and BounceBack when it
            // does not.
            Shader.SetGlobalFloat("_SkidGlitter", Look.LitStreetLights == 0 ? BounceBack : 1f);
            // The first Light found on this object or its children serves as the key light.
            var key = GetComponentInChildren<Light>();
            if (key != null)
            {
                key.color = Look.KeyLight;
                key.intensity = Look.KeyIntensity;
                key.enabled = Look.KeyIntensity > 0;
                key.transform.rotation = Quaternion.Euler(Look.KeyAngles);
                // KeyShadows sets both the shadow type (soft or none) and the shadow strength.
                key.shadows = Look.KeyShadows > 0 ? UnityEngine.LightShadows.Soft : UnityEngine.LightShadows.None;
                key.shadowStrength = Look.KeyShadows;
            }
            // The profile is created in code and registered for cleanup. bloom is kept in a field
            // for SetLensDrops.
            var volume = ScriptableObject.CreateInstance<VolumeProfile>();
            ownedResources.Add(volume);
            bloom = volume.Add<Bloom>(true);
            bloom.intensity.Override(Look.BloomIntensity);
            bloom.threshold.Override(Look.BloomThreshold);
            bloom.scatter.Override(Look.BloomScatter);
            bloom.highQualityFiltering.Override(true);
            // Dirt is added only when LensDrops is positive. SetLensDrops checks the same
            // condition before touching it.
            if (Look.LensDrops > 0)
            {
                // The lens dirt texture.
                var dirt = NightTextures.LensDrops(768, 432, 77);
                ownedResources.Add(dirt);
                bloom.dirtTexture.Override(dirt);
                bloom.dirtIntensity.Override(Look.LensDrops);
            }
            var tone = volume.Add<Tonemapping>(true);
            tone.mode.Override(Look.Filmic ? TonemappingMode.ACES : TonemappingMode.Neutral);
            var color = volume.Add<ColorAdjustments>(true);
            // Stored before ApplyContrast so that the call has a component to write to.
            contrastGrade = color;
            ApplyContrast();
            color.saturation.Override(Look.Saturation);
            // postExposure is overridden only when nonzero, leaving the component's default
            // otherwise.
            if (Look.Exposure != 0) color.postExposure.Override(Look.Exposure);
            if (Look.Grain > 0)
            {
                var film = volume.Add<FilmGrain>(true);
                film.type.Override(FilmGrainLookup.Thin2);
                film.intensity.Override(Look.Grain);
                film.response.Override(0.8f);
            }
            // Grey is SplitToning's neutral value, so the component is added only when a tint
            // would change the image.
            if (Look.ShadowTint != Color.grey || Look.HighlightTint != Color.grey)
            {
                var tint = volume.Add<SplitToning>(true);
                tint.shadows.Override(Look.ShadowTint);
                tint.highlights.Override(Look.HighlightTint);
            }
            screenEffects = new ScreenEffects(volume);
            // Tilt-shift, off until the diorama lens is asked for.
            diorama = volume.Add<FocusBlur>(true);
            diorama.focalLength.Override(DioramaFocalLength);
            diorama.aperture.Override(1f);
            diorama.maxBlur.Override(DioramaBlur);
            // Stays inactive until Diorama is called with a positive focus.
            diorama.active = false;
            var shade = volume.Add<Vignette>(true);
            shade.intensity.Override(Look.Vignette);
            shade.color.Override(Look.Fog);
            // A global volume at priority 10 is parented under the arena and uses the profile
            // through sharedProfile, so later changes to the stored components apply to it.
            var postHolder = new GameObject("Post-processing", typeof(Volume));
            postHolder.transform.SetParent(transform);
            var post = postHolder.GetComponent<Volume>();
            post.isGlobal = true;
            post.priority = 10;
            post.sharedProfile = volume;
        }

        public void SetWeather(Weather.Mode mode)
        {
            // Remembered as a preference.
            if (Weather != null && mode != WeatherMode) Preferences.Set("Cyviro.Weather", (int)mode);
            // The preference is written only when a Weather object exists and the mode actually
            // changes. WeatherMode is stored in every case.
            WeatherMode = mode;
            if (Weather != null) Weather.Hold(mode);
        }

        /// <summary>
        /// The diorama lens: a focus distance while the city is being shown
        /// (0 lets the lens go). Hooks the render pass only when it is needed.
        /// </summary>
        public void Diorama(float focus)
        {
            // diorama is null until ApplyLook has run.
            if (diorama == null) return;
            diorama.active = focus > 0;
            if (focus <= 0) return;
            diorama.focusDistance.Override(focus);
            // The render pass is hooked only for a positive focus. A zero or negative focus just
            // deactivates the blur.
            FocusBlur.Hook();
        }

        /// <summary>
        /// Sets the lens dirt strength, while this look draws lens dirt at all.
        /// </summary>
        public void SetLensDrops(float intensity)
        {
            // When the look has no lens drops there is no dirt texture, so the intensity is
            // ignored.
            if (bloom != null && Look != null && Look.LensDrops > 0) bloom.dirtIntensity.value = intensity;
        }

        void AddRoadMirror()
        {
            // A single Streets child is mirrored if present. Otherwise each direct child whose
            // name starts with "Road " (ordinal match) gets its own mirror.
            var streets = transform.Find("Streets");
            if (streets != null) { MirrorRoad(streets); return; }
            foreach (Transform child in transform)
                if (child.name.StartsWith("Road ", StringComparison.Ordinal)) MirrorRoad(child);
        }

        /// <summary>
        /// Reads Look.RoadMirror, so it expects a loaded look with a mirror material.
        /// </summary>
        void MirrorRoad(Transform streets)
        {
            // A second renderer on the same mesh, drawn with the mirror's material.
            var source = streets.GetComponent<MeshFilter>();
            if (source == null) return;
            var holder = new GameObject("Road mirror", typeof(MeshFilter), typeof(MeshRenderer));
            // Passing false keeps the holder at the streets' local origin, so the shared mesh
            // lines up exactly with the original.
            holder.transform.SetParent(streets, false);
            holder.GetComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            var mirror = holder.GetComponent<MeshRenderer>();
            mirror.sharedMaterial = Look.RoadMirror;
            // The mirror renderer neither casts nor receives shadows, so it adds none to the
            // scene.
            mirror.shadowCastingMode = ShadowCastingMode.Off;
            mirror.receiveShadows = false;
        }

        /// <summary>
        /// Keeps a beacon inside the draw distance: once its far side would pass
        /// the far clip plane it is pulled in and shrunk alike, so it looks the
        /// same from the camera.
        /// </summary>
        void KeepInView(Transform beacon, Vector3 size)
        {
            // The scale is reset to size first, so any shrink from an earlier call is undone
            // before the check.
            beacon.localScale = size;
            if (view == null || !beacon.gameObject.activeSelf) return;
            var camera = view.transform.position;
            var toBeacon = beacon.position - camera;
            var far = toBeacon.magnitude + size.y;
            var reach = view.farClipPlane * 0.9f;
            // Example: far clip 1000 gives a reach of 900. A beacon 1200 away with size.y 100 has
            // far 1300, so factor 900/1300 ≈ 0.692 moves it to about 831 and scales its height to
            // about 69. Its far side then lands at 900, and equal scaling toward the camera keeps
            // its apparent size.
            if (far <= reach) return;
            beacon.position = camera + toBeacon * (reach / far);
            beacon.localScale = size * (reach / far);
        }

        /// <summary>
        /// The one skid-mark writer: a single mesh for the whole arena.
        /// </summary>
        void BuildSkidMarks()
        {
            SkidMarks = new GameObject("Skid marks").AddComponent<SkidMarks>();
            SkidMarks.transform.SetParent(transform);
            var shader = UnityEngine.Resources.Load<Shader>("Shaders/SkidMark");
            // Without the SkidMark shader the marks use a shared near-black material.
            SkidMarks.Initialize(shader != null ? new Material(shader) { name = "Skid marks" } : SharedMaterial(new Color(0.015f, 0.015f, 0.02f)));
            // The marks take the road mirror's wetness.
            Shader.SetGlobalFloat("_StreetWet", Look != null && Look.RoadMirror != null && Look.RoadMirror.HasProperty("_Wet") ? Look.RoadMirror.GetFloat("_Wet") : 0f);
        }

        /// <summary>
        /// A ground pad with a rim and a fill. Built off.
        /// </summary>
        GroundPad Pad(string title, float radius, float rim, Material edge, Material fill)
        {
            var pad = new GameObject(title, typeof(MeshFilter), typeof(MeshRenderer)).AddComponent<GroundPad>();
            pad.transform.SetParent(transform);
            pad.Initialize(radius, rim, edge, fill);
            // Pads are returned inactive. Callers must activate them to show them.
            pad.gameObject.SetActive(false);
            return pad;
        }

        /// <summary>
        /// Whether route chevrons can be drawn with the mark shader.
        /// </summary>
        public bool ChevronMarks => Look != null && Look.Glow != null && GroundPad.MarkShader != null;

        /// <summary>
        /// Without the mark shader this falls back to the glow material. Otherwise one material is
        /// cached per (colour, glow) pair.
        /// </summary>
        public Material ChevronMaterial(Color color, float glow)
        {
            if (!ChevronMarks) return GlowMaterial(color, glow);
            var key = (color, glow);
            if (chevronMaterials.TryGetValue(key, out var existing)) return existing;
            var mark = new Material(GroundPad.MarkShader) { name = "Route chevron" };
            // The emission is the colour converted to linear space and multiplied by glow, with
            // alpha fixed at 1.
            var emission = color.linear * glow;
            mark.SetVector("_BaseColor", new Vector4(emission.r, emission.g, emission.b, 1f));
            mark.SetFloat("_Shape", 1);
            // One queue step past the mark shader's own queue, so chevrons draw after other marks
            // using that shader.
            mark.renderQueue = GroundPad.MarkShader.renderQueue + 1;
            ownedResources.Add(mark);
            return chevronMaterials[key] = mark;
        }

        /// <summary>
        /// Without a look, the fill is a fresh, uncached solid material at 45% of the colour.
        /// </summary>
        Material Fill(Color color) => Look != null ? GlowMaterial(color, GrabberDrag) : Material(color * 0.45f);

        public Material GlowMaterial(Color color, float glow, float fog = 1)
        {
            // Without a glow material the shared solid material of the same colour is returned,
            // ignoring glow and fog.
            if (Look == null || Look.Glow == null) return SharedMaterial(color);
            var key = (color, glow, fog);
            // Materials are cached per (colour, glow, fog) triple. Example: colour (1, 0.5, 0)
            // with glow 2 has a linear value of about (1, 0.214, 0), giving _BaseColor (2, 0.43,
            // 0, 1).
            if (glowMaterials.TryGetValue(key, out var existing)) return existing;
            var material = new Material(Look.Glow);
            var emission = color.linear * glow;
            material.SetVector("_BaseColor", new Vector4(emission.r, emission.g, emission.b, 1));
            material.SetFloat("_Fog", fog);
            ownedResources.Add(material);
            return glowMaterials[key] = material;
        }

        /// <summary>
        /// A shared glint material per colour and span, made once and cached.
        /// </summary>
        public Material GlintMaterial(Color linear, float from, float span)
        {
            var key = (linear, from, span);
            if (glintMaterials.TryGetValue(key, out var existing)) return existing;
            // Glints.Material receives the current Look. Results are cached per (colour, from,
            // span).
            var material = Glints.Material(Look, linear, from, span);
            ownedResources.Add(material);
            return glintMaterials[key] = material;
        }

        public Material LandmarkStone()
        {
            // Not cached: each call makes a new material, and the result is null when the shader
            // cannot be loaded.
            var shader = UnityEngine.Resources.Load<Shader>("Shaders/LandmarkStone");
            if (shader == null) return null;
            var material = new Material(shader) { name = "Landmark stone" };
            ownedResources.Add(material);
            return material;
        }

        /// <summary>
        /// A copy of the look's prop material with the given glow.
        /// </summary>
        public Material GlowingProps(float glow)
        {
            // Without a prop material a shared mid-grey solid is returned and glow is ignored.
            // Otherwise each call makes a new copy.
            if (Look == null || Look.PropMaterial == null) return SharedMaterial(new Color(0.25f, 0.26f, 0.28f));
            var material = new Material(Look.PropMaterial);
            material.SetFloat("_Glow", glow);
            ownedResources.Add(material);
            return material;
        }

        /// <summary>
        /// A glow material with the wordmark texture drawn into the given box.
        /// Falls back to the shared glow material when the shader or the art is missing.
        /// </summary>
        public Material MarkedMaterial(Color color, float glow, Vector4 box, float fog = 1)
        {
            // Both the shader and the art are loaded on every call, and the material is never
            // cached, so each call yields a new instance.
            var shader = UnityEngine.Resources.Load<Shader>("Shaders/MarkGlow");
            var art = UnityEngine.Resources.Load<Texture2D>("Art/Wordmark");
            if (Look == null || shader == null || art == null) return GlowMaterial(color, glow, fog);
            var material = new Material(shader) { name = "Marked glow" };
            var emission = color.linear * glow;
            material.SetVector("_BaseColor", new Vector4(emission.r, emission.g, emission.b, 1));
            material.SetVector("_MarkColor", new Vector4(0.003f, 0.002f, 0.01f, 1));
            material.SetVector("_MarkBox", box);
            material.SetTexture("_Mark", art);
            material.SetFloat("_Fog", fog);
            ownedResources.Add(material);
            return material;
        }

        /// <summary>
        /// Without a look, the marker is a fresh, uncached solid of the full colour.
        /// </summary>
        Material Marker(Color color, float glow) => Look != null ? GlowMaterial(color, glow) : Material(color);

        ArenaWorld.Palette Palette()
        {
            ArenaWorld.Palette palette;
            // The default palette receives SurfaceMaterial and ownedResources, so whatever it
            // creates can be registered for cleanup.
            if (Look == null || Look.Buildings == null) palette = ArenaWorld.DefaultPalette(SurfaceMaterial, ownedResources);
            else
            {
                // Material is not shared here, so each Palette call creates new ground, opening,
                // asphalt, structure and boundary materials, and Structures and Boundary get
                // separate instances of the same colour.
                palette = new ArenaWorld.Palette
                {
                    Ground = Look.Terrain != null ? Look.Terrain : Material(Look.Ground),
                    Openings = Material(Look.Ground * 0.8f),
                    Asphalt = Material(Look.Asphalt),
                    Lines = GlowMaterial(Look.LaneLines, Look.LaneLineGlow),
                    Edges = GlowMaterial(Look.RoadEdges, Look.RoadEdgeGlow),
                    Structures = Material(Look.Structures),
                    Boundary = Material(Look.Structures),
                    Buildings = new[] { Look.Buildings },
                    BuildingCoordinates = true,
                    DecoCrowns = Look.DecoCrowns,
                    Streets = Look.Streets,
                    SidewalkWidth = Look.SidewalkWidth,
                    SmoothGround = Look.Terrain != null
                };
            }
            // Stage is set on both branches.
            palette.Stage = Stage;
            return palette;
        }

        public Material PaintMaterial(Color color)
        {
            // Without gloss, paint falls back to the shared solid material.
            if (Look == null || Look.PaintGloss <= 0) return SharedMaterial(color);
            if (paintMaterials.TryGetValue(color, out var existing)) return existing;
            var material = CarMaterial(color);
            // The gloss is set once when the material is created. Cached entries keep the gloss of
            // the look that was active when they were made.
            material.SetFloat("_Smoothness", Look.PaintGloss);
            return paintMaterials[color] = material;
        }

        Material CarMaterial(Color color)
        {
            // Looked up once: a missing shader is not searched for again.
            if (!carShaderLooked)
            {
                // The flag is set before loading, so a failed load leaves carShader null for good
                // and later calls go straight to Material.
                carShaderLooked = true;
                carShader = UnityEngine.Resources.Load<Shader>("Shaders/CarPaint");
            }
            // Not cached here: each call makes a new material. PaintMaterial, CarShared and the
            // copy helpers provide the caching.
            if (carShader == null) return Material(color);
            var material = new Material(carShader) { color = color };
            ownedResources.Add(material);
            return material;
        }

        /// <summary>
        /// One shared car material per colour.
        /// </summary>
        public Material CarShared(Color color)
        {
            // Uses its own dictionary, separate from paintMaterials, and sets no gloss, so the
            // same colour here and through PaintMaterial gives two different materials.
            if (!carShared.TryGetValue(color, out var material))
                carShared[color] = material = CarMaterial(color);
            return material;
        }

        /// <summary>
        /// Moves an original vehicle material onto the car-paint shader, once, keeping its colour,
        /// texture and gloss. Transparent, alpha-clipped, emissive and normal-mapped materials are
        /// kept as they are.
        /// </summary>
        public Material CarCopy(Material original)
        {
            if (original == null) return null;
            if (carCopies.TryGetValue(original, out var cached)) return cached;
            // In URP Lit a _Surface value above 0 means transparent. Because && binds tighter than
            // ||, the final bump-map test is a single clause.
            bool preserve = (original.HasProperty("_Surface") && original.GetFloat("_Surface") > 0)
                || (original.HasProperty("_AlphaClip") && original.GetFloat("_AlphaClip") > 0)
                || original.IsKeywordEnabled("_EMISSION")
                || original.HasProperty("_BumpMap") && original.GetTexture("_BumpMap") != null;
            // A preserved original is cached as itself, so later calls return it unchanged.
            return carCopies[original] = preserve ? original : OnCarSurface(original);
        }

        /// <summary>
        /// OnCarSurface without CarCopy's checks, cached per original.
        /// </summary>
        public Material CarTextured(Material original)
        {
            if (original == null) return null;
            // Uses its own cache, so the same original passed through CarCopy and CarTextured
            // yields two separate copies.
            if (carTextured.TryGetValue(original, out var cached)) return cached;
            return carTextured[original] = OnCarSurface(original);
        }

        Material OnCarSurface(Material original)
        {
            // The base colour is copied when the original has one, and white is used otherwise.
            var material = CarMaterial(original.HasProperty("_BaseColor") ? original.GetColor("_BaseColor") : Color.white);
            if (original.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", original.GetTexture("_BaseMap"));
            // When a metallic-gloss map exists, the scalar smoothness and metallic values are not
            // copied and the car shader's own values stay.
            bool specMap = original.HasProperty("_MetallicGlossMap") && original.GetTexture("_MetallicGlossMap") != null;
            if (!specMap && original.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", original.GetFloat("_Smoothness"));
            if (!specMap && original.HasProperty("_Metallic")) material.SetFloat("_Metallic", original.GetFloat("_Metallic"));
            material.name = original.name;
            return material;
        }

        /// <summary>
        /// The window material: a dark, glossy car material.
        /// </summary>
        public Material GlassMaterial
        {
            get
            {
                // Made once on first use and reused after that.
                if (glass != null) return glass;
                glass = CarMaterial(new Color(0.10f, 0.13f, 0.19f));
                glass.SetFloat("_Smoothness", 0.93f);
                return glass;
            }
        }

        /// <summary>
        /// One shared material per colour.
        /// </summary>
        public Material SharedMaterial(Color color)
        {
            // Cached per colour. Every entry comes from Material, so it also follows the noir
            // choice of the look active at creation.
            if (!sharedMaterials.TryGetValue(color, out var material)) sharedMaterials[color] = material = Material(color);
            return material;
        }

        Material Material(Color color)
        {
            bool noir = Look != null && Look.Noir > 0;
            // The CitySolid shader is loaded on the first noir request and kept in citySolid.
            if (noir && citySolid == null) citySolid = UnityEngine.Resources.Load<Shader>("Shaders/CitySolid");
            // Non-noir materials are copies of SurfaceMaterial with the colour applied. Every
            // result is registered in ownedResources.
            var material = noir ? new Material(citySolid) : new Material(SurfaceMaterial);
            material.color = color;
            ownedResources.Add(material);
            return material;
        }
    }
}
