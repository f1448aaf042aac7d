/*
 * A MonoBehaviour that measures play after a 3 s warm-up and then reports. Each later frame it
 * records the frame's length, frame timings, allocated bytes, render counters and named profiler
 * markers, and keeps the five slowest frames. It also saves screenshots at a fixed interval and,
 * in batch mode, extra shots during lightning flashes. When warm-up plus Seconds has passed, it
 * logs summary lines, disables itself and quits. ReadCommandLine fills the static options, Start
 * starts the recorders, and OnDestroy disposes of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Cyviro
{
    /// <summary>
    /// Measures frame times for a number of seconds after a warm-up, logs a report and
    /// quits. Opt in on the player command line with <c>-benchmark</c>.
    /// </summary>
    public sealed class PrototypeBenchmark : MonoBehaviour
    {
        /// <summary>
        /// Seconds of measurement after the warm-up. At 0, the report is written on the first frame
        /// after the warm-up.
        /// </summary>
        public static float Seconds;

        /// <summary>Where to save screenshots.</summary>
        public static string ShotFolder;

        /// <summary>
        /// Only printed in the report.
        /// </summary>
        public float LoadSeconds;
        /// <summary>
        /// The interval between shots, in session seconds in batch mode and real seconds otherwise.
        /// </summary>
        public static float ShotEvery = 4f;

        readonly List<float> frames = new List<float>();
        float started;
        /// <summary>
        /// The first regular shot comes at 3 s on the same clock.
        /// </summary>
        float nextShot = 3f;
        /// <summary>
        /// Starts at 0, so the first delta spans everything since startup. That frame falls inside
        /// the warm-up and is dropped.
        /// </summary>
        double lastFrame;
        int shots;

        const float WarmUp = 3f;

        RenderTexture offscreen;
        Texture2D readBack;

        /// <summary>
        /// The cap on lightning shots. It defaults to 0, which turns them off.
        /// </summary>
        static int flashShots;
        static Vector2Int shotSize = new Vector2Int(1600, 900);
        int flashesShot;
        float nextFlashShot;

        /// <summary>
        /// A one-element buffer for the latest frame timing.
        /// </summary>
        readonly FrameTiming[] timings = new FrameTiming[1];
        readonly List<float> mainThread = new List<float>();
        readonly List<float> renderThread = new List<float>();
        readonly List<float> gpu = new List<float>();
        /// <summary>
        /// At most five entries, each with its marker costs in ms.
        /// </summary>
        readonly List<(float frame, double time, double[] costs)> slowest = new List<(float frame, double time, double[] costs)>();
        ProfilerRecorder garbage, batches, setPasses, triangles;
        readonly ProfilerRecorder[] markers = new ProfilerRecorder[Markers.Length];
        readonly double[] markerSum = new double[Markers.Length];
        readonly double[] markerMost = new double[Markers.Length];
        double garbageBytes, hudBytes, batchSum, setPassSum, triangleSum;
        /// <summary>
        /// -1 means it has not been sampled yet. The first measured frame fills it in.
        /// </summary>
        int collectionsAtStart = -1;
        PrototypeArena owner;

        // Marker names, with the label each is reported under.
        static readonly (string name, string label)[] Markers =
        {
            ("Cyviro.Bots", "bots"),
            ("Cyviro.Route", "route"),
            ("Cyviro.Intercept", "intercept"),
            ("Cyviro.NearestNode", "nearest node"),
            ("Cyviro.Traffic", "traffic"),
            ("Cyviro.Props", "props"),
            ("Cyviro.Hud", "HUD"),
            ("Cyviro.Minimap", "minimap"),
            ("FixedUpdate.PhysicsFixedUpdate", "physics"),
            ("GC.Collect", "GC"),
            ("FixedUpdate.ScriptRunBehaviourFixedUpdate", "fixed scripts"),
            ("Update.ScriptRunBehaviourUpdate", "update scripts"),
            ("PreLateUpdate.ScriptRunBehaviourLateUpdate", "late scripts"),
            ("PostLateUpdate.FinishFrameRendering", "rendering"),
            ("Update.ScriptRunDelayedDynamicFrameRate", "coroutines"),
            ("PostLateUpdate.UpdateAudio", "audio"),
            ("EarlyUpdate.UpdatePreloading", "loading"),
            ("PreLateUpdate.UIElementsUpdatePanels", "UI panels"),
        };

        /// <summary>Reads the benchmark's options from the command line.</summary>
        public static void ReadCommandLine(LaunchOptions options)
        {
            // Only a positive number replaces Seconds.
            if (options.TryFloat("-benchmark", out var seconds) && seconds > 0f) Seconds = seconds;
            ShotFolder = options.Value("-shots") ?? ShotFolder;
            // The number is clamped to 0–200.
            if (options.TryInt("-shotflashes", out var flashes)) flashShots = Mathf.Clamp(flashes, 0, 200);
            var size = options.Value("-shotsize");
            if (size != null)
            {
                var parts = size.Split('x');
                // "1280x720" is accepted as it is. Each side must be at least 64, and larger
                // values are capped, so "4000x100" becomes 3840x100. A malformed value leaves the
                // size unchanged.
                if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
                    && w >= 64 && h >= 64) shotSize = new Vector2Int(Mathf.Min(w, 3840), Mathf.Min(h, 2160));
            }
            // Intervals below 0.1 s are ignored.
            if (options.TryFloat("-shotevery", out var every) && every >= 0.1f) ShotEvery = every;
        }

        void Start()
        {
            // Unpaced unless frame pacing was already forced.
            if (!FramePacing.Forced)
            {
                QualitySettings.vSyncCount = 0;
                // While saving shots the rate is capped at 60 fps; otherwise it is unlimited.
                Application.targetFrameRate = ShotFolder != null ? 60 : -1;
            }
            if (ShotFolder != null) Directory.CreateDirectory(ShotFolder);
            started = Time.realtimeSinceStartup;
            owner = GetComponent<PrototypeArena>();

            garbage = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            batches = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
            setPasses = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
            triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");

            // Maps every available recorder name to its category, and the first category seen wins
            // for a repeated name.
            var available = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(available);
            var categories = new Dictionary<string, ProfilerCategory>();
            foreach (var handle in available)
            {
                var description = ProfilerRecorderHandle.GetDescription(handle);
                if (!categories.ContainsKey(description.Name)) categories[description.Name] = description.Category;
            }

            // Names not found fall back to the Scripts category. Measure and the report check
            // Valid, so a recorder that never resolves shows as 0 or "n/a".
            for (int i = 0; i < Markers.Length; i++)
                markers[i] = ProfilerRecorder.StartNew(
                    categories.TryGetValue(Markers[i].name, out var category) ? category : ProfilerCategory.Scripts, Markers[i].name);
        }

        void OnDestroy()
        {
            garbage.Dispose();
            batches.Dispose();
            setPasses.Dispose();
            triangles.Dispose();
            foreach (var marker in markers) marker.Dispose();
            // The texture is released before it is destroyed.
            if (offscreen != null) offscreen.Release();
            Destroy(offscreen);
            Destroy(readBack);
        }

        /// <summary>
        /// Renders the main camera to a texture of <see cref="shotSize"/> through the pipeline's
        /// own request, writes it as a PNG and logs its brightness percentiles.
        /// </summary>
        void SaveOffscreen(string path)
        {
            var camera = Camera.main;
            // Without a main camera, no file is written and nothing is logged.
            if (camera == null) return;

            // The targets are made on the first shot, at the size set at that time.
            if (offscreen == null)
            {
                Directory.CreateDirectory(ShotFolder);
                offscreen = new RenderTexture(shotSize.x, shotSize.y, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                readBack = new Texture2D(shotSize.x, shotSize.y, TextureFormat.RGB24, false);
            }

            var request = new RenderPipeline.StandardRequest { destination = offscreen };
            // If the pipeline cannot take the request, the method returns with no file written.
            if (!RenderPipeline.SupportsRenderRequest(camera, request)) return;

            RenderPipeline.SubmitRenderRequest(camera, request);

            // ReadPixels reads from the active render texture, so it is switched in for the read
            // and restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = offscreen;
            readBack.ReadPixels(new Rect(0, 0, shotSize.x, shotSize.y), 0, 0);
            readBack.Apply();
            RenderTexture.active = previous;
            File.WriteAllBytes(path, readBack.EncodeToPNG());

            var pixels = readBack.GetPixels32();
            var counts = new int[256];
            double total = 0;
            foreach (var p in pixels)
            {
                // Rec. 709 luma weights on 0–255 channels, truncated to an integer bin.
                int luma = (int)(0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b);
                counts[Mathf.Clamp(luma, 0, 255)]++;
                total += luma;
            }

            // Returns the first bin at which the running count reaches the share. With 1000 pixels
            // and share 0.1, it stops once 100 pixels have been counted.
            int Percentile(float share)
            {
                float want = share * pixels.Length;
                int running = 0;
                for (int i = 0; i < 256; i++) if ((running += counts[i]) >= want) return i;
                return 255;
            }

            // The mean and the percentiles are divided by 255 to give the 0–1 range.
            Debug.Log($"[Cyviro] Shot {Path.GetFileName(path)}: light mean {total / pixels.Length / 255.0:0.000}, " +
                $"p10 {Percentile(0.10f) / 255f:0.000}, p50 {Percentile(0.50f) / 255f:0.000}, p90 {Percentile(0.90f) / 255f:0.000}");
        }

        void Measure(float frame)
        {
            if (collectionsAtStart < 0) collectionsAtStart = GC.CollectionCount(0);

            FrameTimingManager.CaptureFrameTimings();
            // Timings of zero or less are skipped, so the three lists can differ in length.
            if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
            {
                var timing = timings[0];
                if (timing.cpuMainThreadFrameTime > 0) mainThread.Add((float)timing.cpuMainThreadFrameTime);
                if (timing.cpuRenderThreadFrameTime > 0) renderThread.Add((float)timing.cpuRenderThreadFrameTime);
                if (timing.gpuFrameTime > 0) gpu.Add((float)timing.gpuFrameTime);
            }

            // Per-frame values are summed here and divided by the frame count in the report.
            garbageBytes += garbage.LastValue;
            hudBytes += PrototypeHud.Allocated;
            // Reset after each read so that the next read starts from zero.
            PrototypeHud.Allocated = 0;
            batchSum += batches.LastValue;
            setPassSum += setPasses.LastValue;
            triangleSum += triangles.LastValue;

            for (int i = 0; i < Markers.Length; i++)
            {
                // Timing markers report nanoseconds; dividing by 1e6 gives milliseconds.
                double ms = markers[i].Valid ? markers[i].LastValue / 1e6 : 0;
                markerSum[i] += ms;
                if (ms > markerMost[i]) markerMost[i] = ms;
            }

            // Finds the fastest of the kept slow frames. Once five are kept, a frame no slower
            // than that one is not added.
            int worst = 0;
            for (int i = 1; i < slowest.Count; i++) if (slowest[i].frame < slowest[worst].frame) worst = i;
            if (slowest.Count == 5 && frame <= slowest[worst].frame) return;

            var costs = new double[Markers.Length];
            for (int i = 0; i < Markers.Length; i++) costs[i] = markers[i].Valid ? markers[i].LastValue / 1e6 : 0;
            if (slowest.Count == 5) slowest.RemoveAt(worst);
            // The time is the session's elapsed time, or 0 when there is no owner or session.
            slowest.Add((frame, owner != null && owner.Session != null ? owner.Session.Elapsed : 0, costs));
        }

        static string Breakdown(double[] costs)
        {
            var parts = new List<string>();
            for (int i = 0; i < Markers.Length; i++)
                if (costs[i] >= 1) parts.Add($"{Markers[i].label} {costs[i]:0.0}");
            return parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "";
        }

        static string Spread(List<float> times)
        {
            if (times.Count == 0) return "n/a";
            // Sorts the caller's list in place. With 101 samples, p95 is the value at index 95.
            times.Sort();
            float total = 0;
            foreach (float t in times) total += t;
            return $"{total / times.Count:0.0} ms (p95 {times[(int)(0.95f * (times.Count - 1))]:0.0})";
        }

        void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // The real seconds since the previous Update, counted even during the warm-up.
            float frame = (float)(now - lastFrame);
            lastFrame = now;

            float elapsed = Time.realtimeSinceStartup - started;
            if (elapsed < WarmUp) return;

            frames.Add(frame);
            Measure(frame);

            // In batch mode with a session, shots follow session time; otherwise they follow real
            // time since Start.
            float time = Application.isBatchMode && owner != null && owner.Session != null ? (float)owner.Session.Elapsed : elapsed;
            if (ShotFolder != null && time >= nextShot)
            {
                string path = Path.Combine(ShotFolder, $"shot-{++shots}.png");
                // Batch mode renders offscreen through SaveOffscreen; otherwise the screen is
                // captured.
                if (Application.isBatchMode) SaveOffscreen(path);
                else ScreenCapture.CaptureScreenshot(path);
                // The next shot is timed from when this one was taken, not from a fixed grid.
                nextShot = time + ShotEvery;
            }

            var lightning = owner != null && owner.Weather != null ? owner.Weather.Lightning : null;
            // Flash shots happen only in batch mode, while the flash is above 0.05, at least 0.05
            // s apart, and up to flashShots of them.
            if (ShotFolder != null && Application.isBatchMode && flashesShot < flashShots
                && lightning != null && lightning.Flash > 0.05f && time >= nextFlashShot)
            {
                SaveOffscreen(Path.Combine(ShotFolder, $"flash-{++flashesShot:000}-{lightning.Flash:0.00}.png"));
                nextFlashShot = time + 0.05f;
            }

            // Until warm-up plus Seconds has passed, the frame is only recorded.
            if (elapsed < WarmUp + Seconds) return;

            var arena = GetComponent<PrototypeArena>();
            // Sorted ascending, so the median, p95 and worst are read by index.
            frames.Sort();
            float sum = 0f;
            foreach (float f in frames) sum += f;
            float mean = sum / frames.Count;
            string scene = arena.Arena == null ? "fixture" : arena.Arena.Name;

            // Frames longer than 1/30 s.
            const float HitchLimit = 1f / 30f;
            // Counts the frames after the last one at or under 1/30 s. In 100 frames with that
            // frame at index 96, there are 3 hitches; if none qualify, every frame counts.
            int hitches = frames.Count - frames.FindLastIndex(frame => frame <= HitchLimit) - 1;

            Debug.Log(
                $"[Cyviro] Benchmark {scene} ({arena.Size.ToString().ToLowerInvariant()}), {arena.Vehicles.Count} cars, " +
                $"{Screen.width}x{Screen.height}: load {LoadSeconds:0.00} s, {frames.Count} frames in {Seconds:0} s, " +
                $"mean {1000 * mean:0.0} ms ({1 / mean:0} fps), median {1000 * frames[frames.Count / 2]:0.0} ms, " +
                $"p95 {1000 * frames[(int)(0.95f * (frames.Count - 1))]:0.0} ms, " +
                $"worst {1000 * frames[frames.Count - 1]:0.0} ms, {hitches} hitches over 33 ms{(ShotFolder != null ? " (saving frames)" : "")}, " +
                $"sound {(AudioListener.volume > 0 ? "on" : "muted")}, " +
                $"{arena.Arena?.Buildings.Count ?? 0} buildings, {arena.Graph.Nodes.Count} road nodes" +
                (arena.Breakables != null ? $", {arena.Breakables.BrokenCount} of {arena.Breakables.Count} props broken." : "."));

            // The slowest frames are listed longest first.
            slowest.Sort((a, b) => b.frame.CompareTo(a.frame));
            Debug.Log(
                $"[Cyviro] Benchmark costs: main thread {Spread(mainThread)}, render thread {Spread(renderThread)}, GPU {Spread(gpu)}; " +
                $"garbage {garbageBytes / frames.Count / 1024:0.0} KB a frame" +
                $"{(PrototypeHud.Counted ? $" ({hudBytes / frames.Count / 1024:0.0} the HUD), " : ", ")}" +
                $"{GC.CollectionCount(0) - collectionsAtStart} collections; " +
                $"{batchSum / frames.Count:0} batches, {setPassSum / frames.Count:0} set-pass calls, " +
                $"{triangleSum / frames.Count / 1e6:0.00}M triangles a frame; " +
                $"slowest frames {string.Join(", ", slowest.ConvertAll(s => $"{1000 * s.frame:0} ms at {s.time:0.0} s{Breakdown(s.costs)}"))}; " +
                string.Join(", ", Array.ConvertAll(Markers, marker =>
                {
                    // Tuples compare by value, and the marker names are distinct, so this finds
                    // the marker's own index.
                    int i = Array.IndexOf(Markers, marker);
                    return markers[i].Valid ? $"{marker.label} {markerSum[i] / frames.Count:0.000} ms (most {markerMost[i]:0.0})" : marker.label + " n/a";
                })) + ".");

            if (FramePacing.Forced)
                Debug.Log("[Cyviro] Benchmark pacing: " + FramePacing.Report());

            // Disabling stops later Updates from reporting again while the quit takes effect.
            enabled = false;
            Application.Quit();
        }
    }
}
