/*
 * Collects frame timing and error messages for one play session and posts them as JSON envelopes
 * through Beta.Post. Begin creates one persistent component. Awake hooks the log and quit events,
 * posts any summary files left by earlier runs, then posts a session start. Update fills a
 * millisecond histogram. Save rewrites this session's own file every 30 seconds, after each match
 * and on quit, so the latest summary is on disk if the game dies. A leftover file is posted at the
 * next start and deleted once it is accepted or refused with a client error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Sees how the beta runs on machines we do not own: speed, frame pacing
    /// and the messages behind a crash.
    /// </summary>
    /// <remarks>
    /// Summarised on the machine while playing, one file per session; a summary
    /// left behind is sent at the next start, so a crashed beta is still heard
    /// from. Nothing is sent or kept unless the player shares.
    /// </remarks>
    public sealed class BetaTelemetry : MonoBehaviour
    {
        // milliseconds: 0-100 ms in steps of 1 ms, the rest together
        private const int Buckets = 101;
        /// <summary>
        /// Limits how many distinct messages are kept; after that new messages are dropped, but
        /// messages already kept still count.
        /// </summary>
        private const int MaxErrors = 20;
        private const int SaveSeconds = 30;
        private const float Hitch = 0.05f;    // 20 fps or less
        private const float Loading = 1f;     // scene loads read like a stalled frame

        /// <summary>
        /// The single live instance; every static entry point returns early while it is null.
        /// </summary>
        private static BetaTelemetry shared;

        /// <summary>Count per millisecond of frame time.</summary>
        private readonly int[] frames = new int[Buckets];
        /// <summary>
        /// Keyed by the scrubbed first line of the message, so repeats of one message share an
        /// entry and only raise its count.
        /// </summary>
        private readonly Dictionary<string, JObject> errors = new Dictionary<string, JObject>();

        /// <summary>
        /// Count and total time of accepted frames only; their ratio gives fpsMean, e.g. 600 frames
        /// over 10 s gives 60.0.
        /// </summary>
        private long frameCount;
        private double frameSeconds;
        private int slowFrames;
        private int matches;
        private string session;
        private DateTime started;
        /// <summary>
        /// Unscaled time of the last Save attempt, set even when nothing is written, so Update
        /// tries again only every 30 seconds.
        /// </summary>
        private float savedAt;
        /// <summary>
        /// Makes sure the start envelope is posted at most once per session, however often sharing
        /// is switched on.
        /// </summary>
        private bool startSent;

        private JObject system;

        private static string Summaries
        {
            get { return System.IO.Path.Combine(Application.persistentDataPath, "beta-sessions"); }
        }

        private string SummaryFile
        {
            // Named by this session's id, so each run writes exactly one file; valid only after
            // Awake sets the session.
            get { return System.IO.Path.Combine(Summaries, session + ".json"); }
        }

        public static void Begin()
        {
            // Returns early if an instance already exists, so Begin can be called more than once.
            // Editor and debug builds never collect.
            if (shared != null || !Beta.Wanted || Application.isEditor || Debug.isDebugBuild)
            {
                return;
            }
            GameObject go = new GameObject("BetaTelemetry");
            // Survives scene loads, so the counters cover the whole run.
            UnityEngine.Object.DontDestroyOnLoad(go);
            shared = go.AddComponent<BetaTelemetry>();
        }

        private void Awake()
        {
            // The "N" format gives 32 hex digits with no hyphens, which is usable as a file name.
            session = System.Guid.NewGuid().ToString("N");
            started = DateTime.UtcNow;
            system = Beta.Context("");
            system.Remove("where");

            Application.logMessageReceived += OnLog;
            Application.quitting += OnQuit;
            // Leftovers are posted before this session writes anything, and SendEarlier also skips
            // this session's file.
            SendEarlier();
            SendStart();
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            Application.quitting -= OnQuit;
            // Clears the static only if it points at this instance.
            if (shared == this)
            {
                shared = null;
            }
        }

        /// <summary>Starts sending when the player agrees after all; forgets kept summaries when they decline.</summary>
        public static void SharingChanged()
        {
            if (shared == null)
            {
                return;
            }
            // Turning sharing on posts the start, which is a no-op if it was already sent. Turning
            // it off deletes the whole summary folder. The in-memory counters stay, but Save
            // writes nothing while sharing is off.
            if (Beta.Sharing)
            {
                shared.SendStart();
                return;
            }
            Forget();
        }

        /// <summary>One finished match.</summary>
        public static void Match(string record)
        {
            if (shared == null || !Beta.Sharing)
            {
                return;
            }
            // Counted before parsing, so a record that fails to parse still raises the match total
            // but is not posted.
            shared.matches++;
            JObject data;
            try
            {
                data = JObject.Parse(record);
            }
            catch
            {
                return;
            }
            // Sent as it happens and saved, so a crash before the next start still has it.
            Beta.Post("telemetry", shared.Envelope("match", data), null);
            shared.Save(clean: false);
        }

        private JObject Envelope(string kind, JObject data)
        {
            return new JObject
            {
                ["kind"] = kind,
                ["install"] = Beta.Install,
                ["session"] = session,
                ["version"] = Application.version,
                ["data"] = data,
            };
        }

        private void SendStart()
        {
            if (startSent || !Beta.Sharing)
            {
                return;
            }
            startSent = true;
            Beta.Post("telemetry", Envelope("session", new JObject
            {
                ["phase"] = "start",
                ["system"] = system,
            }), null);
        }

        /// <summary>Sends whatever an earlier run ended without sending.</summary>
        private void SendEarlier()
        {
            string[] files;
            try
            {
                files = System.IO.Directory.Exists(Summaries)
                    ? System.IO.Directory.GetFiles(Summaries, "*.json")
                    : Array.Empty<string>();
            }
            catch
            {
                return;
            }
            foreach (string file in files)
            {
                if (file == SummaryFile)
                {
                    // This run feeds its own file.
                    continue;
                }
                JObject body = null;
                // Without sharing, a leftover is deleted unread. A file that cannot be read or
                // parsed is deleted too.
                if (Beta.Sharing)
                {
                    try
                    {
                        body = JObject.Parse(System.IO.File.ReadAllText(file));
                    }
                    catch
                    {
                    }
                }
                if (body == null)
                {
                    Delete(file);
                    continue;
                }
                string captured = file;
                // The file already holds a full envelope, so it is posted as stored.
                Beta.Post("telemetry", body, (ok, code) =>
                {
                    // A client error will not be better next time: throw it away.
                    if (ok || (code >= 400 && code < 500 && code != 429))
                    {
                        Delete(captured);
                    }
                });
            }
        }

        private static void Forget()
        {
            try
            {
                if (System.IO.Directory.Exists(Summaries))
                {
                    System.IO.Directory.Delete(Summaries, recursive: true);
                }
            }
            catch
            {
            }
        }

        private static void Delete(string file)
        {
            try
            {
                System.IO.File.Delete(file);
            }
            catch
            {
            }
        }

        private void Update()
        {
            // Frame-pacing percentiles are the headline numbers; this is the sample.
            float delta = Time.unscaledDeltaTime;
            // Unfocused frames, zero deltas and frames over one second, such as scene loads, are
            // left out of every statistic.
            if (!Application.isFocused || delta <= 0f || delta > Loading)
            {
                return;
            }
            frameCount++;
            frameSeconds += delta;
            // Truncates to whole milliseconds: 16.7 ms lands in bucket 16, and 250 ms is clamped
            // into the last bucket, 100.
            frames[Mathf.Min(Buckets - 1, (int)(delta * 1000f))]++;
            if (delta > Hitch)
            {
                slowFrames++;
            }
            if (Time.unscaledTime - savedAt > SaveSeconds)
            {
                Save(clean: false);
            }
        }

        private void OnLog(string message, string stack, LogType type)
        {
            // Plain logs and warnings are ignored, so Save's own Debug.Log failure message is
            // never recorded here.
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
            {
                return;
            }
            // The message is trimmed to its first line and 200 characters before scrubbing, so
            // long variants that share a first line merge.
            string text = Beta.Scrub(FirstLine(message, 200));
            JObject found;
            if (!errors.TryGetValue(text, out found))
            {
                if (errors.Count >= MaxErrors)
                {
                    return;
                }
                errors[text] = found = new JObject
                {
                    ["message"] = text,
                    ["where"] = Beta.Scrub(FirstLine(stack, 200)),
                    ["count"] = 0,
                };
            }
            // New entries start at 0, so the first occurrence ends at 1.
            found["count"] = (int)found["count"] + 1;
        }

        private static string FirstLine(string text, int length)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // "abc\ndef" becomes "abc"; a trailing '\r' before the newline is kept.
            int cut = text.IndexOf('\n');
            text = cut >= 0 ? text.Substring(0, cut) : text;
            return text.Length <= length ? text : text.Substring(0, length);
        }

        private void OnQuit()
        {
            // Only a normal quit marks the summary clean; the file from a crashed run keeps clean
            // set to false.
            Save(clean: true);
        }

        private void Save(bool clean)
        {
            // Set before the sharing check, so the 30-second cadence holds while sharing is off.
            savedAt = Time.unscaledTime;
            if (!Beta.Sharing)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // "seconds" is wall-clock time since Awake, while "playSeconds" sums only the accepted
            // frames.
            JObject data = new JObject
            {
                ["phase"] = "end",
                ["system"] = system,
                ["started"] = started.ToString("o"),
                ["lastSeen"] = now.ToString("o"),
                ["seconds"] = Math.Round((now - started).TotalSeconds),
                ["playSeconds"] = Math.Round(frameSeconds),
                ["frames"] = frameCount,
                ["fpsMean"] = frameSeconds > 0 ? Math.Round(frameCount / frameSeconds, 1) : 0,
                ["frameMsP50"] = Percentile(frames, 0.50),
                ["frameMsP95"] = Percentile(frames, 0.95),
                ["slowFrames"] = slowFrames,
                ["matches"] = matches,
                ["clean"] = clean,
                ["errors"] = new JArray(errors.Values),
            };
            try
            {
                System.IO.Directory.CreateDirectory(Summaries);
                // Overwrites the same file each time with compact JSON, so it always holds the
                // latest full summary.
                System.IO.File.WriteAllText(SummaryFile, Envelope("session", data).ToString(Formatting.None));
            }
            catch (Exception e)
            {
                Debug.Log("[Cyviro] Beta summary not kept: " + e.Message);
            }
        }

        /// <summary>The millisecond under which <paramref name="share"/> of the frames came.</summary>
        public static int Percentile(int[] buckets, double share)
        {
            // Returns the upper millisecond of the first bucket where the running count reaches
            // the share. For example, with 50 frames in bucket 16 and 50 in bucket 17, p50 is 17
            // and p95 is 18. Returns 0 when there are no frames, and 101 when the answer is the
            // last bucket, which holds 100 ms and over.
            long total = 0;
            foreach (int count in buckets)
            {
                total += count;
            }
            if (total == 0)
            {
                return 0;
            }
            long seen = 0;
            for (int i = 0; i < buckets.Length; i++)
            {
                seen += buckets[i];
                if (seen >= share * total)
                {
                    return i + 1;
                }
            }
            return buckets.Length;
        }
    }
}
