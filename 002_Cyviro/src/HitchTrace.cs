/*
 * Samples frame timing in a hidden, persistent component and writes hitches.txt. Rig creates the
 * component before the first scene loads, but only when the launch flag is given or, outside batch
 * mode, in the editor or a debug build. Start opens profiler recorders and the static writer that
 * Close and Update share. Each Update folds the frame into the running ten-second window and
 * writes a Hitch line for a long frame; once the window has run its length, Summary writes the
 * percentiles and calls Voices. Voices reports and re-snapshots the AudioSources that Update
 * watches for being cut off, so nothing is watched before the first summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Scripting;

namespace Cyviro
{
    /// <summary>
    /// Writes hitches.txt: every frame that took longer than 40 ms, and for each the profiler markers that took at
    /// least a millisecond inside it; plus, every ten seconds, what the timing was across all of it and which
    /// AudioSources the engine cut off. For -hitchtrace on the command line, the editor and development builds.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class HitchTrace : MonoBehaviour
    {
        /// <summary>
        /// In seconds: 0.040 is 40 ms, and only frames strictly longer than this count as hitches.
        /// </summary>
        const float LongFrame = 0.040f;
        const float Window = 10f;
        /// <summary>
        /// In milliseconds, compared against each marker's last sample converted from nanoseconds.
        /// </summary>
        const float Least = 1f;
        /// <summary>
        /// Caps the frame times kept per window; beyond 4096 frames, later frames still count as
        /// hitches and garbage but are left out of the percentiles.
        /// </summary>
        const int Most = 4096;

        // What there was to choose from is on the line, so the log shows whether ours had anything to say.
        static readonly (string Name, string Label)[] Markers =
        {
            ("GC.Collect", "GC"),
            ("FixedUpdate.PhysicsFixedUpdate", "physics"),
            ("FixedUpdate.ScriptRunBehaviourFixedUpdate", "fixed scripts"),
            ("Update.ScriptRunBehaviourUpdate", "update scripts"),
            ("Update.ScriptRunDelayedDynamicFrameRate", "coroutines"),
            ("PreLateUpdate.ScriptRunBehaviourLateUpdate", "late scripts"),
            ("PreLateUpdate.UIElementsUpdatePanels", "UI panels"),
            ("GUI.Repaint", "IMGUI"),
            ("PostLateUpdate.UpdateAudio", "audio"),
            ("EarlyUpdate.UpdatePreloading", "loading"),
            ("Loading.ReadObject", "reading assets"),
            ("Instantiate", "instantiate"),
            ("Shader.CreateGPUProgram", "shader programs"),
            ("PlayerLoop", "player loop"),
            ("Inl_RenderCameraStack", "rendering"),
            ("Gfx.WaitForPresentOnGfxThread", "waiting for the GPU"),
            ("Gfx.WaitForRenderThread", "waiting for the render thread"),
            ("Gfx.PresentFrame", "presenting"),
            ("EditorLoop", "editor"),
            ("MixLimiter", "MixLimiter on the audio thread"),
            ("Cyviro.Route", "bot routes"),
            ("Cyviro.Intercept", "bot intercepts"),
            ("Cyviro.NearestNode", "nearest node"),
            ("Cyviro.Traffic", "traffic"),
            ("Cyviro.Props.Copy", "props copied"),
            ("Cyviro.Props.Hide", "props hidden"),
            ("Cyviro.Minimap", "minimap"),
        };

        /// <summary>
        /// Static so the static Close can dispose it on quit or on a new load; Update does nothing
        /// while it is null.
        /// </summary>
        static StreamWriter file;
        readonly ProfilerRecorder[] recorders = new ProfilerRecorder[Markers.Length];
        /// <summary>
        /// Frame times in seconds, in arrival order; sorted is the scratch copy that Summary sorts.
        /// </summary>
        readonly float[] window = new float[Most];
        readonly float[] sorted = new float[Most];
        readonly StringBuilder line = new StringBuilder(512);
        ProfilerRecorder allocated, used, reserved, setPasses;
        /// <summary>
        /// steps counts FixedUpdate calls since the last Update, and lastSteps holds the count
        /// saved at that Update; mostSteps is the largest count reported in the window.
        /// </summary>
        int frames, hitches, steps, lastSteps, mostSteps;
        int collections, collected;
        double garbage;
        /// <summary>
        /// median is in seconds from the last Summary, and stays zero until the first Summary, so
        /// early hitch lines have no ratio.
        /// </summary>
        float windowStart, median;
        /// <summary>
        /// Keeps the MixLimiter note to a single line per writer.
        /// </summary>
        bool limiter;
        PrototypeArena arena;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Rig()
        {
            // Disposes any writer left from an earlier load before a new component opens another.
            Close();
            // With the flag present the trace always runs. Without it, the trace runs in the
            // editor or a debug player, but never in batch mode or in a release player.
            if (!LaunchOptions.Current.Has("-hitchtrace")
                && (Application.isBatchMode || (!Application.isEditor && !Debug.isDebugBuild)))
                return;

            // Kept out of the hierarchy and out of saved scenes, and DontDestroyOnLoad keeps it
            // across scene changes.
            GameObject rig = new GameObject("HitchTrace") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(rig);
            rig.AddComponent<HitchTrace>();
            Application.quitting += Close;
        }

        static void Close()
        {
            file?.Dispose();
            file = null;
        }

        /// <summary>
        /// Formats numbers with the invariant culture, so the log always uses a dot as the decimal
        /// point whatever the machine's locale.
        /// </summary>
        static string I(FormattableString text) => FormattableString.Invariant(text);

        void Start()
        {
            // Maps each available marker name to its category; when a name appears twice, the
            // first handle's category is kept.
            Dictionary<string, ProfilerCategory> categories = new();
            List<ProfilerRecorderHandle> available = new();
            ProfilerRecorderHandle.GetAvailable(available);
            foreach (ProfilerRecorderHandle handle in available)
            {
                ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handle);
                if (!categories.ContainsKey(description.Name))
                    categories[description.Name] = description.Category;
            }

            List<string> missing = new();
            for (int i = 0; i < Markers.Length; i++)
            {
                bool known = categories.TryGetValue(Markers[i].Name, out ProfilerCategory category);
                // Names not found are still started under Scripts. Capacity 1 keeps only the
                // latest sample, and Hitch skips any recorder that is not Valid.
                recorders[i] = ProfilerRecorder.StartNew(known ? category : ProfilerCategory.Scripts, Markers[i].Name, 1,
                                                         ProfilerRecorderOptions.Default);
                // Names starting with Cyviro. are left out of the missing list.
                if (!known && !Markers[i].Name.StartsWith("Cyviro.", StringComparison.Ordinal))
                    missing.Add(Markers[i].Name);
            }

            allocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1,
                                                  ProfilerRecorderOptions.Default);
            used = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory", 1, ProfilerRecorderOptions.Default);
            reserved = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Reserved Memory", 1,
                                                 ProfilerRecorderOptions.Default);
            setPasses = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1,
                                                  ProfilerRecorderOptions.Default);

            // In the editor the file goes to the project's Logs folder beside Assets; in a player
            // it goes to persistentDataPath.
            string folder = Application.isEditor
                ? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Logs"))
                : Application.persistentDataPath;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "hitches.txt");
            // Overwrites any earlier file and writes UTF-8 without a byte order mark.
            file = new StreamWriter(path, false, new UTF8Encoding(false));
            AudioConfiguration audio = AudioSettings.GetConfiguration();
            file.WriteLine(I($"Hitches over {LongFrame * 1000:F0} ms, Unity {Application.unityVersion} {(Application.isEditor ? "editor" : "development build")} on {SystemInfo.graphicsDeviceType}; incremental GC {GarbageCollector.isIncremental} ({GarbageCollector.incrementalTimeSliceNanoseconds / 1e6d:F1} ms slices); vSync {QualitySettings.vSyncCount}, target {Application.targetFrameRate} fps, screen {Screen.currentResolution.refreshRateRatio.value:F0} Hz; physics step {Time.fixedDeltaTime * 1000:F1} ms, at most {Time.maximumDeltaTime * 1000:F0} ms caught up a frame; audio {audio.dspBufferSize} samples at {audio.sampleRate} Hz, {audio.numRealVoices} real voices, {audio.numVirtualVoices} virtual."));
            if (missing.Count > 0)
                file.WriteLine("markers not found: " + string.Join(", ", missing));
            file.WriteLine("  time (game, real)  frame | what took 1 ms or more in it (ms); steps, collections and garbage of that frame");
            file.Flush();
            Debug.Log("Cyviro: HitchTrace writes " + path + ".");

            windowStart = Time.unscaledTime;
            // Baseline so the first Update's difference counts only collections since Start.
            collections = GC.CollectionCount(0);
        }

        void OnDestroy()
        {
            foreach (ProfilerRecorder recorder in recorders) recorder.Dispose();
            allocated.Dispose();
            used.Dispose();
            reserved.Dispose();
            setPasses.Dispose();
            // Flushes only; the writer is disposed by Close when the application quits.
            file?.Flush();
        }

        void FixedUpdate() => steps++;

        void Update()
        {
            if (file == null) return;

            // Unscaled, so a changed or zero time scale does not hide a slow frame.
            float frame = Time.unscaledDeltaTime;
            // The steps figure passed on is the one saved at the previous Update, not the count
            // gathered since then.
            int stepped = lastSteps;
            lastSteps = steps;
            steps = 0;

            // The difference from the last Update is the number of collections that happened
            // during this frame.
            int gcs = GC.CollectionCount(0);
            int incremental = gcs - collections;
            collections = gcs;

            if (frames < Most) window[frames++] = frame;
            // Bytes allocated this frame, summed for the per-frame average in Summary.
            garbage += allocated.LastValue;
            collected += incremental;
            mostSteps = Mathf.Max(mostSteps, stepped);

            if (frame > LongFrame)
            {
                hitches++;
                Hitch(frame, stepped, incremental);
            }

            // Watches only the sources captured by the last Voices call. A playing, unmuted source
            // at audible volume counts one flip each time isVirtual differs from the remembered
            // state.
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null || !source.isPlaying || source.mute || source.volume < Heard) continue;
                bool virtualized = source.isVirtual;
                // Skipped sources keep their old state, so a source that falls silent and returns
                // already virtual counts as a flip then.
                if (virtualized == wasCut[i]) continue;
                wasCut[i] = virtualized;
                flips[i]++;
                flipped++;
            }

            if (Time.unscaledTime - windowStart >= Window) Summary();
        }

        void Hitch(float dt, int stepped, int gcs)
        {
            line.Clear();
            // Example: dt 0.075 with a median of 0.016 prints "75 ms (4.7x the median)".
            line.Append(I($"{Time.time,9:F2} {Time.realtimeSinceStartup,8:F1} s {dt * 1000f,6:F0} ms"));
            if (median > 0f) line.Append(I($" ({dt / median:F1}x the median)"));
            line.Append(" | ");

            bool any = false;
            for (int i = 0; i < Markers.Length; i++)
            {
                if (!recorders[i].Valid) continue;
                // Time markers report nanoseconds: 2,500,000 becomes 2.5 ms.
                double ms = recorders[i].LastValue / 1e6d;
                if (ms < Least) continue;
                line.Append(any ? ", " : "").Append(Markers[i].Label).Append(' ').Append(ms.ToString("F1", CultureInfo.InvariantCulture));
                any = true;
            }
            if (!any) line.Append("no marker over 1 ms");
            line.Append(I($"; {stepped} steps, {gcs} collections, {allocated.LastValue / 1024d:F0} KB allocated, {setPasses.LastValue} set-pass calls; {Phase()}"));
            file.WriteLine(line.ToString());
        }

        string Phase()
        {
            // The cruise check comes first, so it wins even when an arena exists.
            if (PrototypeArena.Cruising)
                return "the menu's cruise";
            if (arena == null)
                return "no arena";
            if (arena.Session != null)
                return I($"{arena.Session.Phase} at {arena.Session.Elapsed:F1} s");
            return "loading";
        }

        void Summary()
        {
            // The arena is looked up only here and only while none has been found, so Phase
            // reports "no arena" until the first summary.
            if (arena == null) arena = FindAnyObjectByType<PrototypeArena>();
            if (!limiter && FindAnyObjectByType<MixLimiter>() != null)
            {
                limiter = true;
                file.WriteLine("MixLimiter is on the listener: the whole mix runs through managed code (OnAudioFilterRead), so a GC pause holds the sound too.");
            }

            if (frames > 0)
            {
                Array.Copy(window, sorted, frames);
                Array.Sort(sorted, 0, frames);
                // With an even count this takes the upper middle: for 4 frames, index 2.
                median = sorted[frames / 2];
                // Example: share 0.95 with 600 frames gives index 570. Min keeps the index within
                // range for small windows, such as index 0 when there is 1 frame.
                float At(float share) => sorted[Mathf.Min(frames - 1, (int)(share * frames))] * 1000f;
                file.WriteLine(I($"-- {Time.time,9:F2} {Time.realtimeSinceStartup,8:F1} s: {frames} frames in {Time.unscaledTime - windowStart:F0} s, median {median * 1000:F1} ms, p95 {At(0.95f):F1}, p99 {At(0.99f):F1}, worst {sorted[frames - 1] * 1000:F0}; {hitches} over {LongFrame * 1000:F0} ms; {collected} collections, {garbage / frames / 1024d:F1} KB garbage a frame, managed heap {used.LastValue / 1048576d:F0} of {reserved.LastValue / 1048576d:F0} MB; at most {mostSteps} physics steps in a frame; {Phase()}{(arena != null && arena.Look != null ? ", " + arena.Look.name : "")}"));
                Voices();
            }
            file.Flush();

            // collections and lastSteps are not reset, because they are baselines carried between
            // frames rather than window totals.
            frames = hitches = mostSteps = collected = 0;
            garbage = 0d;
            windowStart = Time.unscaledTime;
        }

        void Voices()
        {
            // On the first call the list is empty, so only the snapshot below is taken.
            if (sources.Length > 0)
            {
                int playing = 0, heard = 0, cut = 0;
                // Counts the heard sources for each owner label.
                Dictionary<string, int> begun = new();
                foreach (AudioSource source in sources)
                {
                    if (source == null || !source.isPlaying) continue;
                    playing++;
                    if (source.mute || source.volume < Heard) continue;
                    heard++;
                    if (source.isVirtual) cut++;
                    string who = Owner(source);
                    begun[who] = begun.TryGetValue(who, out int starts) ? starts + 1 : 1;
                }
                List<string> held = new();
                // Picks up to three sources by flip count. Each pick is zeroed so the next pass
                // finds the next highest, and ties go to the lowest index.
                for (int k = 0; k < 3; k++)
                {
                    int most = -1;
                    for (int i = 0; i < flips.Length; i++)
                        if (flips[i] > 0 && (most < 0 || flips[i] > flips[most]))
                            most = i;
                    if (most < 0) break;
                    // A destroyed source is left out of the list, but its count is still zeroed.
                    if (sources[most] != null)
                        held.Add(I($"{sources[most].name} ({Owner(sources[most])}) {flips[most]}x"));
                    flips[most] = 0;
                }
                List<string> who2 = new();
                foreach (KeyValuePair<string, int> pair in begun) who2.Add(I($"{pair.Value} {pair.Key}"));
                file.WriteLine(I($"   sounds: {playing} playing, {heard} heard ({string.Join(", ", who2)}), {cut} of those cut now by the {AudioSettings.GetConfiguration().numRealVoices} real voices; heard sounds cut or let back {flipped} times{(held.Count > 0 ? " (most: " + string.Join(", ", held) + ")" : "")}"));
            }
            // Re-snapshots the active sources and records their current state, so the next window
            // counts only changes from now on. Sources created later are not seen until the next
            // summary.
            sources = FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude);
            wasCut = new bool[sources.Length];
            flips = new int[sources.Length];
            for (int i = 0; i < sources.Length; i++) wasCut[i] = sources[i].isVirtual;
            flipped = 0;
        }

        /// <summary>
        /// Parallel arrays indexed alike; flipped is their total for the window.
        /// </summary>
        AudioSource[] sources = Array.Empty<AudioSource>();
        bool[] wasCut = Array.Empty<bool>();
        int[] flips = Array.Empty<int>();
        int flipped;

        /// <summary>
        /// Sources whose volume is below 0.05 are treated as unheard.
        /// </summary>
        const float Heard = 0.05f;

        string Owner(AudioSource source)
        {
            // Checks run in order. A vehicle is "yours" only when it sits at the local
            // participant's index, after a bounds check, and "bots'" otherwise. Then come traffic,
            // music when the direct parent has a MusicDirector, and finally the parent's name or
            // the source's own name.
            VehicleActor actor = source.GetComponentInParent<VehicleActor>();
            if (actor != null)
                return arena != null && arena.Vehicles.Count > arena.LocalParticipant && arena.Vehicles[arena.LocalParticipant] == actor
                    ? "yours" : "bots'";
            if (source.GetComponentInParent<TrafficCar>() != null) return "traffic";
            Transform parent = source.transform.parent;
            if (parent != null && parent.GetComponent<MusicDirector>() != null) return "music";
            return parent != null ? parent.name : source.name;
        }
    }
}
