/*
 * Plays particle effects from each participant's loadout when they capture the flag, and for the
 * match winner at the end. CelebrationStage wraps one instance of an effect prefab, loaded by item
 * name, with a play timer, time-scrubbing Show and teardown. Celebrations builds two stages per
 * item up front, reads new session events each frame to trigger drops and one end-of-match finale,
 * advances every stage's timer, and disposes them all when destroyed. When no stage exists for an
 * item, it falls back to the arena's generic effects.
 */
using System;
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    public sealed class CelebrationStage
    {
        /// <summary>
        /// Only these items can be built; For returns null for anything else.
        /// </summary>
        public static readonly string[] Items =
        {
            "drop:NeonShockwave", "drop:FirstBang",
            "finale:CheckeredBurst",
        };

        public readonly string Item;

        private readonly Transform root;
        private readonly ParticleSystem[] systems;
        private readonly ParticleSystemRenderer[] views;
        private float age = -1f;
        /// <summary>
        /// Last time passed to Show, or -1 when there is none, so the next Show restarts the
        /// simulation.
        /// </summary>
        private float posed = -1f;

        public float Length { get; private set; }
        /// <summary>
        /// Playing depends only on age, where -1 means stopped. Show leaves age unchanged, so
        /// scrubbed stages do not count as playing.
        /// </summary>
        public bool Playing { get { return age >= 0f; } }
        public float Age { get { return age; } }

        public IEnumerable<Renderer> Renderers { get { return views; } }

        public static CelebrationStage For(string item, Transform parent, float scale = 1f)
        {
            if (Array.IndexOf(Items, item) < 0) return null;
            // The prefab name is the text after the first colon; for example, "drop:NeonShockwave"
            // loads "FX/Celebration NeonShockwave". A missing prefab also yields null.
            GameObject prefab = Resources.Load<GameObject>("FX/Celebration " + item.Substring(item.IndexOf(':') + 1));
            return prefab != null ? new CelebrationStage(item, prefab, parent, scale) : null;
        }

        private CelebrationStage(string item, GameObject prefab, Transform parent, float scale)
        {
            Item = item;
            root = UnityEngine.Object.Instantiate(prefab, parent, false).transform;
            root.name = "Celebration " + item;
            // Outside play mode the instance is hidden and never saved with the scene.
            if (!Application.isPlaying) root.gameObject.hideFlags = HideFlags.HideAndDontSave;
            root.localScale *= scale;

            List<ParticleSystem> timelines = new List<ParticleSystem>();
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                Transform mount = system.transform.parent;
                // Only systems with no particle system above them are kept. Play, Clear and
                // Simulate are called with children included, so keeping nested systems too would
                // drive them twice.
                if (mount == null || mount.GetComponentInParent<ParticleSystem>() == null) timelines.Add(system);
                ParticleSystem.MainModule main = system.main;
                float emitting = system.emission.rateOverTime.constantMax > 0f ? main.duration : 0f;
                // Length is the longest system's start delay, plus its duration if it emits over
                // time, plus particle lifetime. For example, delay 0.2, duration 1 and lifetime 2
                // give 3.2 s.
                Length = Mathf.Max(Length, main.startDelay.constantMax + emitting + main.startLifetime.constantMax);
            }
            systems = timelines.ToArray();
            views = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            // Starts hidden and inactive until Play or Show is called.
            Stop();
        }

        /// <summary>
        /// Clears and restarts every kept system so a reused stage starts fresh, and sets age to
        /// zero so Tick stops it after Length.
        /// </summary>
        public void Play(Vector3 at, Quaternion facing, Vector3 velocity)
        {
            root.SetPositionAndRotation(at, facing);
            root.gameObject.SetActive(true);
            age = 0f;
            posed = -1f;
            foreach (ParticleSystemRenderer view in views) view.enabled = true;
            foreach (ParticleSystem system in systems)
            {
                system.Clear(true);
                system.Play(true);
            }
        }

        public void Tick(float seconds, Transform camera)
        {
            if (age < 0f) return;
            age += seconds;
            if (age > Length) Stop();
        }

        public void Show(Vector3 at, Quaternion facing, float t, Transform camera)
        {
            root.SetPositionAndRotation(at, facing);
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            // On the first pose, or when t moves backward, the simulation restarts from zero and
            // runs to t; otherwise it advances only by the difference. For example, posed 1.0 then
            // t 1.5 simulates 0.5 more, but t 0.8 restarts and simulates 0.8.
            bool forward = posed < 0f || t < posed;
            foreach (ParticleSystem system in systems) system.Simulate(forward ? t : t - posed, true, forward, false);
            posed = t;
            foreach (ParticleSystemRenderer view in views) view.enabled = true;
        }

        public void Hide()
        {
            foreach (ParticleSystemRenderer view in views) view.enabled = false;
        }

        public void Stop()
        {
            age = -1f;
            posed = -1f;
            foreach (ParticleSystem system in systems) system.Clear(true);
            Hide();
            root.gameObject.SetActive(false);
        }

        public void Dispose()
        {
            if (root == null) return;
            // Destroy is not allowed in edit mode, so DestroyImmediate is used there instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(root.gameObject);
            else UnityEngine.Object.DestroyImmediate(root.gameObject);
        }
    }

    public sealed class Celebrations : MonoBehaviour
    {
        /// <summary>
        /// Number of stages built per item, so two copies of the same effect can play at once
        /// before Next reuses one.
        /// </summary>
        private const int StagesEach = 2;

        /// <summary>
        /// Participants who already had a finale; HashSet.Add returning false blocks a second one.
        /// </summary>
        private readonly HashSet<int> finaled = new HashSet<int>();
        private readonly Dictionary<string, List<CelebrationStage>> stages = new Dictionary<string, List<CelebrationStage>>();
        private PrototypeArena arena;
        private int seenEvents;
        private bool ended;

        private void Start()
        {
            arena = GetComponent<PrototypeArena>();
            // The component turns itself off when there is no arena or session, or when
            // PrototypeArena.Unseen is set, so Update never runs without them.
            if (arena == null || arena.Session == null || PrototypeArena.Unseen)
            {
                enabled = false;
                return;
            }
            // Starts from the current event count so that events recorded before Start are not
            // replayed.
            seenEvents = arena.Session.RecordedEvents;
            foreach (VehicleActor car in arena.Vehicles)
            {
                if (car == null) continue;
                Loadout loadout = arena.LoadoutOf(car.ParticipantId);
                Prepare(loadout.DropItem);
                Prepare(loadout.FinaleItem);
            }
        }

        private void OnDestroy()
        {
            foreach (List<CelebrationStage> instances in stages.Values)
                foreach (CelebrationStage stage in instances) stage.Dispose();
        }

        private void Update()
        {
            MatchSession session = arena.Session;
            IReadOnlyList<MatchEvent> history = session.History;
            // Handles only events since the last frame, capped at the kept history length so the
            // start index stays non-negative.
            int append = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
            for (int i = history.Count - append; i < history.Count; i++)
            {
                MatchEvent ev = history[i];
                if (ev.Kind == MatchEventKind.FlagCaptured && ev.ParticipantId.HasValue) Drop(ev.ParticipantId.Value);
                else if (ev.Kind == MatchEventKind.MatchEnded && !ended) Ended();
            }
            seenEvents = session.RecordedEvents;

            Transform camera = arena.ChaseCamera != null ? arena.ChaseCamera.transform : null;
            foreach (List<CelebrationStage> instances in stages.Values)
                foreach (CelebrationStage stage in instances) stage.Tick(Time.deltaTime, camera);
        }

        public void Drop(int id)
        {
            // The drop plays at this participant's zone from the feedback system, or at the arena
            // destination when there is no feedback. Without a stage, a generic Delivered effect
            // plays 3 units above that point.
            Vector3 zone = arena.Feedback != null ? arena.Feedback.DropZoneOf(id) : arena.Destination;
            CelebrationStage gag = Next(arena.LoadoutOf(id).DropItem);
            if (gag != null) gag.Play(zone, Quaternion.identity, Vector3.zero);
            else if (arena.Feedback != null && arena.Feedback.Fx != null)
                arena.Feedback.Fx.Play(MatchFx.Kind.Delivered, zone + Vector3.up * 3f, null, 1f, null);
        }

        public void Finale(VehicleActor car)
        {
            if (car == null || !finaled.Add(car.ParticipantId)) return;
            Vector3 position = car.transform.position;
            CelebrationStage gag = Next(arena.LoadoutOf(car.ParticipantId).FinaleItem);
            if (gag != null)
            {
                Vector3 velocity = car.Motor != null && car.Motor.Body != null ? car.Motor.Body.linearVelocity : Vector3.zero;
                // Played 1.6 units above the car and turned by the car's yaw only, so the effect
                // stays upright.
                gag.Play(position + Vector3.up * 1.6f, Quaternion.Euler(0f, car.transform.eulerAngles.y, 0f), velocity);
            }
            else if (arena.Feedback != null)
            {
                arena.Feedback.BurstAt(position, 8f, PrototypeArena.FinishColor);
                arena.Feedback.Sparks(position + Vector3.up, 0.8f);
            }
        }

        private void Ended()
        {
            ended = true;
            // No finale is played when a racing mode is present; otherwise the winner gets one
            // only with a score above zero.
            if (arena.Racing != null) return;
            VehicleActor winner = arena.WinningActor;
            if (winner != null && arena.Session.ScoreFor(winner.ParticipantId) > 0) Finale(winner);
        }

        private void Prepare(string item)
        {
            if (item == null || stages.ContainsKey(item)) return;
            List<CelebrationStage> instances = new List<CelebrationStage>();
            for (int i = 0; i < StagesEach; i++)
            {
                CelebrationStage stage = CelebrationStage.For(item, transform);
                // If an item cannot be built, nothing is stored, so Next calls Prepare again on
                // each later request for it.
                if (stage == null) return;
                instances.Add(stage);
            }
            stages[item] = instances;
        }

        /// <summary>
        /// Returns the first idle stage. If all are playing, it returns the one with the greatest
        /// age, which Play then restarts.
        /// </summary>
        private CelebrationStage Next(string item)
        {
            if (item == null) return null;
            Prepare(item);
            List<CelebrationStage> instances;
            if (!stages.TryGetValue(item, out instances)) return null;
            CelebrationStage oldest = null;
            foreach (CelebrationStage stage in instances)
            {
                if (!stage.Playing) return stage;
                if (oldest == null || stage.Age > oldest.Age) oldest = stage;
            }
            return oldest;
        }
    }
}
