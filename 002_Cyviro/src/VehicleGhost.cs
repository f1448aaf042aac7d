/*
 * Records the local player's vehicle pose at fixed intervals during a flag run, keeps the fastest
 * finished run, and replays it as a translucent two-box hologram on later runs while estimating a
 * time gap to the destination. Update first reads any session events it has not yet seen, which
 * drive StartRun, CancelRun and CompleteRun. It then samples frames into recordingFrames and, once
 * a best run exists, moves the ghost through UpdatePlayback. CompleteRun copies the recording into
 * bestFrames only when the run beats BestTime. Update does nothing until Initialize supplies the
 * arena.
 */
using Cyviro.Core;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    [DisallowMultipleComponent]
    public sealed class VehicleGhost : MonoBehaviour
    {
        /// <summary>
        /// At one sample per SampleInterval, 2400 frames cover about 2400 × 0.0333 ≈ 80 seconds;
        /// samples after the buffer fills are dropped, not wrapped.
        /// </summary>
        const int MaxFrames = 2400;
        const float SampleInterval = 0.0333f;
        /// <summary>
        /// The buffers are allocated once: recordingFrames is overwritten on every run, and
        /// bestFrames holds a copy of the fastest one.
        /// </summary>
        readonly GhostFrame[] recordingFrames = new GhostFrame[MaxFrames];
        readonly GhostFrame[] bestFrames = new GhostFrame[MaxFrames];

        PrototypeArena arena;
        int recordedCount;
        int bestCount;
        float runStartTime;
        float nextSampleTime;
        bool isRecording;

        GameObject ghostRoot;
        Transform ghostBody;
        Material ghostMaterial;
        MaterialPropertyBlock propBlock;

        int playbackIndex;
        /// <summary>
        /// Number of session events already handled; Update compares it with Session.RecordedEvents
        /// to find new ones.
        /// </summary>
        int seenEvents;

        public float CurrentRunTime { get; private set; }
        /// <summary>
        /// A negative value means no run has been saved yet.
        /// </summary>
        public float BestTime { get; private set; } = -1f;
        public float SplitDelta { get; private set; }

        /// <summary>
        /// At least two frames are required because playback interpolates between a pair of frames.
        /// </summary>
        public bool HasBestRun => bestCount > 1 && BestTime > 0f;
        public bool IsRunning => isRecording;
        public bool IsGhostActive => ghostRoot != null && ghostRoot.activeSelf;

        public void Initialize(PrototypeArena owner)
        {
            arena = owner;
            propBlock = new MaterialPropertyBlock();

            // CreateGhostModel returns early if the model exists, so calling Initialize again does
            // not duplicate it.
            CreateGhostModel();

            if (arena.Session != null)
            {
                // Seeding from the current count keeps Update from replaying events that happened
                // before initialization.
                seenEvents = arena.Session.RecordedEvents;
            }
        }

        void CreateGhostModel()
        {
            if (ghostRoot != null)
            {
                return;
            }

            ghostRoot = new GameObject("Holographic Ghost");
            ghostRoot.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            ghostRoot.layer = 2;

            // Create procedural holographic material
            Color glowColor = new Color(0f, 0.95f, 1f, 0.45f);
            // The arena's glow material is preferred; the shader fallbacks run only when it yields
            // null, and if neither shader is found the cubes keep their default material.
            ghostMaterial = arena != null ? arena.GlowMaterial(glowColor, 0.85f, 1f) : null;
            if (ghostMaterial == null)
            {
                Shader standardShader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
                if (standardShader != null)
                {
                    ghostMaterial = new Material(standardShader) { color = glowColor };
                }
            }

            Vector3 size = new Vector3(2f, 0.9f, 4.2f);

            // Create shell layer
            GameObject shellObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            shellObj.name = "GhostShell";
            shellObj.transform.SetParent(ghostRoot.transform, false);
            shellObj.transform.localScale = size;
            // Colliders are stripped so the ghost never blocks or touches real vehicles.
            SafeDestroy(shellObj.GetComponent<Collider>());

            Renderer shellRenderer = shellObj.GetComponent<Renderer>();
            if (shellRenderer != null && ghostMaterial != null)
            {
                shellRenderer.sharedMaterial = ghostMaterial;
            }

            // Create cabin window layer
            GameObject cabinObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cabinObj.name = "GhostCabin";
            cabinObj.transform.SetParent(ghostRoot.transform, false);
            // With size (2, 0.9, 4.2), the cabin sits at y = 0.675 and is scaled to (1.44, 0.585,
            // 1.89), a smaller box on top of the shell.
            cabinObj.transform.localPosition = new Vector3(0f, size.y * 0.75f, -0.2f);
            cabinObj.transform.localScale = new Vector3(size.x * 0.72f, size.y * 0.65f, size.z * 0.45f);
            SafeDestroy(cabinObj.GetComponent<Collider>());

            Renderer cabinRenderer = cabinObj.GetComponent<Renderer>();
            if (cabinRenderer != null && ghostMaterial != null)
            {
                cabinRenderer.sharedMaterial = ghostMaterial;
            }

            // The root is moved rather than the cubes, so both parts follow each playback pose
            // together.
            ghostBody = ghostRoot.transform;
            // The model stays hidden until StartRun finds a saved best run.
            ghostRoot.SetActive(false);
        }

        /// <summary>
        /// Only events about the local participant start, complete or cancel its run, except
        /// MatchEnded, which cancels for everyone; stealing the flag from someone counts as a new
        /// start.
        /// </summary>
        void OnMatchEvent(MatchEvent e)
        {
            if (arena == null) return;

            int local = arena.LocalParticipant;

            switch (e.Kind)
            {
                case MatchEventKind.FlagAcquired:
                    if (e.ParticipantId == local)
                    {
                        StartRun();
                    }
                    break;

                case MatchEventKind.FlagStolen:
                    if (e.ParticipantId == local)
                    {
                        StartRun();
                    }
                    else if (e.OtherParticipantId == local)
                    {
                        CancelRun();
                    }
                    break;

                case MatchEventKind.ParticipantLeft:
                    if (e.ParticipantId == local)
                    {
                        CancelRun();
                    }
                    break;

                case MatchEventKind.FlagCaptured:
                    if (e.ParticipantId == local)
                    {
                        CompleteRun();
                    }
                    break;

                case MatchEventKind.MatchEnded:
                    CancelRun();
                    break;
            }
        }

        /// <summary>Starts a fresh ghost recording run.</summary>
        public void StartRun()
        {
            // Calling this mid-run discards the current recording and restarts timing from now.
            isRecording = true;
            runStartTime = Time.time;
            CurrentRunTime = 0f;
            recordedCount = 0;
            playbackIndex = 0;
            // Setting the next sample to now makes the very next Update record a frame near time
            // zero.
            nextSampleTime = Time.time;

            if (HasBestRun && ghostRoot != null)
            {
                ghostRoot.SetActive(true);
            }
        }

        /// <summary>Completes the ghost recording run and saves if record is beaten.</summary>
        public void CompleteRun()
        {
            // A capture with no run in progress is ignored.
            if (!isRecording) return;

            float finishTime = Time.time - runStartTime;
            isRecording = false;

            if (ghostRoot != null)
            {
                ghostRoot.SetActive(false);
            }

            // Runs of 1.5 seconds or less are never saved as a best run.
            if (finishTime > 1.5f)
            {
                if (BestTime < 0f || finishTime < BestTime)
                {
                    BestTime = finishTime;
                    bestCount = Mathf.Min(recordedCount, MaxFrames);
                    // Only the valid prefix is copied; older entries beyond bestCount are never
                    // read because playback is bounded by bestCount.
                    System.Array.Copy(recordingFrames, bestFrames, bestCount);

                    var hud = arena?.GetComponent<PrototypeHud>();
                    if (hud != null)
                    {
                        hud.ShowCallout(Loc.F("NEW BEST RUN: {0:0.00}s", new object[] { finishTime }), new Color(0f, 0.95f, 1f), true, Loc.T("Ghost hologram record saved"));
                    }
                    arena?.Feedback?.PlayCueAt(transform.position, ProceduralSounds.PowerRestored, 1f, 1.2f);
                }
            }
        }

        /// <summary>Cancels the current run immediately.</summary>
        public void CancelRun()
        {
            // Cancelling keeps the saved best run and only stops recording and clears the live
            // readouts.
            isRecording = false;
            CurrentRunTime = 0f;
            SplitDelta = 0f;
            if (ghostRoot != null)
            {
                ghostRoot.SetActive(false);
            }
        }

        void Update()
        {
            // While this guard returns, seenEvents is not advanced, so the pending events are
            // processed once the local vehicle becomes available.
            if (arena == null || arena.Vehicles == null || arena.LocalParticipant >= arena.Vehicles.Count)
            {
                return;
            }

            if (arena.Session != null)
            {
                var history = arena.Session.History;
                // History's tail is read as the newest events; for example, RecordedEvents 12,
                // seenEvents 9 and History.Count 5 give newCount 3, so indices 2 to 4 are handled.
                // The Min stops the start index from going below zero.
                int newCount = Mathf.Min(arena.Session.RecordedEvents - seenEvents, history.Count);
                for (int i = history.Count - newCount; i < history.Count; i++)
                {
                    OnMatchEvent(history[i]);
                }
                seenEvents = arena.Session.RecordedEvents;
            }

            var localActor = arena.Vehicles[arena.LocalParticipant];
            if (localActor == null || localActor.Motor == null || localActor.Motor.Body == null)
            {
                return;
            }

            Transform localTransform = localActor.transform;
            Rigidbody rb = localActor.Motor.Body;

            if (isRecording)
            {
                CurrentRunTime = Time.time - runStartTime;

                // Sample at SampleInterval
                if (Time.time >= nextSampleTime && recordedCount < MaxFrames)
                {
                    recordingFrames[recordedCount] = new GhostFrame
                    {
                        Time = CurrentRunTime,
                        Position = localTransform.position,
                        Rotation = localTransform.rotation
                    };
                    recordedCount++;
                    nextSampleTime = Time.time + SampleInterval;
                }

                // Playback split delta calculation
                if (HasBestRun)
                {
                    UpdatePlayback(localTransform.position, rb.linearVelocity.magnitude);
                }
            }
            else
            {
                // Outside a run the ghost is forced hidden each frame.
                if (ghostRoot != null && ghostRoot.activeSelf)
                {
                    ghostRoot.SetActive(false);
                }
            }
        }

        void UpdatePlayback(Vector3 playerPos, float playerSpeed)
        {
            if (bestCount < 2 || ghostBody == null) return;

            // The index only moves forward and stops at bestCount − 2 so that index + 1 stays
            // valid; with bestCount 5 it stops at 3, pairing frames 3 and 4.
            while (playbackIndex < bestCount - 2 && bestFrames[playbackIndex + 1].Time < CurrentRunTime)
            {
                playbackIndex++;
            }

            GhostFrame previous = bestFrames[playbackIndex];
            GhostFrame next = bestFrames[Mathf.Min(playbackIndex + 1, bestCount - 1)];
            float timeSpan = next.Time - previous.Time;
            // Past the best run's last frame alpha clamps to 1, so the ghost rests on its final
            // pose; a zero time span uses the earlier frame.
            float alpha = timeSpan > 0.0001f ? Mathf.Clamp01((CurrentRunTime - previous.Time) / timeSpan) : 0f;

            Vector3 pos = Vector3.Lerp(previous.Position, next.Position, alpha);
            Quaternion rot = Quaternion.Slerp(previous.Rotation, next.Rotation, alpha);

            ghostBody.position = pos;
            ghostBody.rotation = rot;

            // Animate hologram pulsing
            float p = 0.75f + 0.25f * Mathf.Sin(Time.time * 16f);
            if (propBlock != null)
            {
                propBlock.SetFloat("_Pulse", p);
            }

            // Split delta is calculated as distance to destination difference
            Vector3 destination = arena != null ? arena.Destination : Vector3.zero;
            float playerDist = Vector3.Distance(playerPos, destination);
            float ghostDist = Vector3.Distance(pos, destination);
            float speed = Mathf.Max(12f, playerSpeed);

            // A positive value means the player is behind. For example, with the player 120 m and
            // the ghost 90 m from the destination at 8 m/s, the speed floor of 12 gives (120 − 90)
            // / 12 = 2.5 s.
            SplitDelta = (playerDist - ghostDist) / speed;
        }

        static void SafeDestroy(Object obj)
        {
            if (obj == null) return;
            // Destroy defers removal until the end of the frame and cannot be used outside play
            // mode, where DestroyImmediate is used instead.
            if (Application.isPlaying)
            {
                Destroy(obj);
            }
            else
            {
                DestroyImmediate(obj);
            }
        }

        void OnDisable()
        {
            // Disabling the component ends any run and hides the ghost.
            CancelRun();
        }

        void OnDestroy()
        {
            if (ghostRoot != null)
            {
                // The ghost root and its two child cubes are generated objects, so they are
                // removed along with this component.
                SafeDestroy(ghostRoot);
            }
        }
    }

    /// <summary>Lightweight read-only wrapper over a list of vehicles.</summary>
    public sealed class VehicleList : IReadOnlyList<VehicleActor>
    {
        /// <summary>
        /// The list is wrapped, not copied, so later changes to it show through this view.
        /// </summary>
        readonly List<VehicleActor> cars;
        public VehicleList(List<VehicleActor> cars) { this.cars = cars; }
        public int Count => cars.Count;
        public VehicleActor this[int index] => cars[index];
        /// <summary>
        /// The public struct enumerator lets foreach over a VehicleList avoid boxing, while the
        /// explicit interface versions serve IEnumerable callers.
        /// </summary>
        public List<VehicleActor>.Enumerator GetEnumerator() => cars.GetEnumerator();
        System.Collections.Generic.IEnumerator<VehicleActor> System.Collections.Generic.IEnumerable<VehicleActor>.GetEnumerator() => cars.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => cars.GetEnumerator();
    }
}
