/*
 * Loads one particle prefab per kind from the FX resources folder and builds a fixed pool of
 * copies under a new holder object. Play, PlayFor and Follow take the next copy round-robin, place
 * and scale it, and restart its top-level systems. PlayFor and Follow also put that copy on a held
 * list with an end time. Tick must run each frame to carry followed copies with their car and stop
 * held copies that are done. Stream kinds get one copy, started once at load, which Take never
 * hands out, though Emit can still fire particles from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The match's particle effects, pooled per kind.
    /// </summary>
    public sealed class MatchFx
    {
        public enum Kind
        {
            Steal,
            Delivered,
            Pickup,
            Wreck,
            Stunned,
            Splat,
            Crash,
            Embers,
            Materialize,
            Ring,
            Blast,
            Leaves,
            Splash,
            Geyser,
            Fire,
            Seeker,
            Glass,
            TankBlast,
            /// <summary>
            /// IsStream treats Spark and every kind after it as a stream, so new one-shot kinds
            /// must be declared before Spark.
            /// </summary>
            Spark,
            Smoke
        }

        /// <summary>
        /// Prefabs load from paths such as "FX/Spark", so each asset name must match its enum name
        /// exactly.
        /// </summary>
        public const string Folder = "FX";

        /// <summary>The always-on kinds: played once when loaded and never taken from the pool.</summary>
        public static bool IsStream(Kind kind)
            => kind >= Kind.Spark;

        private readonly Transform holder;
        private readonly Dictionary<Kind, Effect[]> pools = new Dictionary<Kind, Effect[]>();
        /// <summary>
        /// Holds the pool index each kind hands out next; it wraps around, so once every copy is
        /// busy the oldest one is reused.
        /// </summary>
        private readonly Dictionary<Kind, int> next = new Dictionary<Kind, int>();
        /// <summary>
        /// Copies with an end time that Tick watches; Take and Hold keep each copy listed at most
        /// once.
        /// </summary>
        private readonly List<Effect> held = new List<Effect>();

        public MatchFx(Transform parent)
        {
            GameObject host = new GameObject("Match effects");
            holder = host.transform;
            holder.SetParent(parent, false);

            foreach (Kind kind in System.Enum.GetValues(typeof(Kind)))
            {
                GameObject prefab = Resources.Load<GameObject>($"{Folder}/{kind}");
                // A kind with no prefab gets no pool, and Take and Emit then return early through
                // TryGetValue.
                if (prefab == null) continue;

                Effect[] pool = new Effect[PoolOf(kind)];
                for (int i = 0; i < pool.Length; i++)
                {
                    GameObject copy = Object.Instantiate(prefab, holder);
                    copy.name = kind.ToString();
                    // Scale keeps the authored local scale so that size multiplies it afresh on
                    // each play: an authored scale of 2 with size 1.5 gives 3 every time, not
                    // compounding.
                    pool[i] = new Effect { Root = copy, Systems = Played(copy), Scale = copy.transform.localScale };
                    // Only the first top-level system is started; passing false leaves its child
                    // systems alone.
                    if (IsStream(kind)) pool[i].Systems[0].Play(false);
                }

                pools[kind] = pool;
                next[kind] = 0;
            }
        }

        /// <summary>How many copies to keep: a busy fight has several at once.</summary>
        private static int PoolOf(Kind kind)
            => IsStream(kind) ? 1 : (kind == Kind.Ring || kind == Kind.Blast ? 8 : kind == Kind.Seeker ? 6 : 3);

        /// <summary>
        /// Leaves out systems that serve as another system's sub-emitter, so Start and Release
        /// drive only the systems that spawn them; inactive children are searched too.
        /// </summary>
        private static ParticleSystem[] Played(GameObject root)
        {
            ParticleSystem[] all = root.GetComponentsInChildren<ParticleSystem>(true);
            HashSet<ParticleSystem> sub = new HashSet<ParticleSystem>();
            foreach (ParticleSystem system in all)
                for (int i = 0; i < system.subEmitters.subEmittersCount; i++)
                    sub.Add(system.subEmitters.GetSubEmitterSystem(i));

            var played = new List<ParticleSystem>();
            foreach (ParticleSystem system in all)
                if (!sub.Contains(system)) played.Add(system);
            return played.ToArray();
        }

        /// <summary>A one-shot burst, optionally tinted.</summary>
        public void Play(Kind kind, Vector3 at, Color? tint = null, float size = 1f, Quaternion? facing = null)
        {
            Effect effect = Take(kind);
            if (effect == null) return;

            effect.Root.transform.SetPositionAndRotation(at, facing ?? Quaternion.identity);
            effect.Root.transform.localScale = effect.Scale * size;
            Start(effect, tint);
        }

        /// <summary>
        /// An effect that rides a car until the car goes or the time runs out.
        /// </summary>
        public void Follow(Kind kind, Transform car, float lift, float seconds, Color? tint = null)
        {
            if (car == null) return;
            // Hold places the copy above the car, and the fields set below let Tick keep it there.
            Effect effect = Hold(kind, car.position + Vector3.up * lift, seconds, tint);
            if (effect == null) return;
            effect.Following = car;
            effect.Carried = true;
            effect.Lift = lift;
        }

        /// <summary>Kept up for a while at a fixed place.</summary>
        public void PlayFor(Kind kind, Vector3 at, float seconds, float size = 1f)
        {
            Hold(kind, at, seconds, null, size);
        }

        /// <summary>
        /// Following and Carried are cleared so that a copy last used by Follow stops tracking its
        /// old car when PlayFor reuses it.
        /// </summary>
        private Effect Hold(Kind kind, Vector3 at, float seconds, Color? tint, float size = 1f)
        {
            Effect effect = Take(kind);
            if (effect == null) return null;

            effect.Root.transform.SetPositionAndRotation(at, Quaternion.identity);
            effect.Root.transform.localScale = effect.Scale * size;
            effect.Following = null;
            effect.Carried = false;
            effect.Until = Time.time + seconds;
            if (!held.Contains(effect)) held.Add(effect);
            Start(effect, tint);
            return effect;
        }

        /// <summary>
        /// A single particle, emitted from the first system of the kind's first pooled copy.
        /// </summary>
        public void Emit(Kind kind, Vector3 at, Vector3 velocity, float size, float life, Color? colour = null)
        {
            if (!pools.TryGetValue(kind, out Effect[] pool)) return;
            // Emit uses the first copy's first system without taking it from the pool or moving
            // it; applyShapeToPosition false puts the particle exactly at the given point.
            ParticleSystem core = pool[0].Systems[0];
            var burst = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = velocity,
                startSize = size,
                startLifetime = life,
                applyShapeToPosition = false
            };
            if (colour.HasValue) burst.startColor = colour.Value;
            core.Emit(burst, 1);
        }

        /// <summary>Carries the held effects with their cars, and puts out the ones that are done.</summary>
        public void Tick()
        {
            // Runs backwards so RemoveAt does not skip the next entry.
            for (int i = held.Count - 1; i >= 0; i--)
            {
                Effect effect = held[i];
                // A copy played for 2 seconds at time 10 has Until 12 and is released on the first
                // Tick at 12 or later, or sooner if its car is destroyed or inactive.
                if ((effect.Carried && (effect.Following == null || !effect.Following.gameObject.activeInHierarchy)) || Time.time >= effect.Until)
                {
                    Release(effect);
                    held.RemoveAt(i);
                    continue;
                }

                if (effect.Carried)
                    effect.Root.transform.position = effect.Following.position + Vector3.up * effect.Lift;
            }
        }

        private Effect Take(Kind kind)
        {
            if (IsStream(kind) || !pools.TryGetValue(kind, out Effect[] pool)) return null;
            int index = next[kind];
            // With a pool of 3 the indices go 0, 1, 2, 0, and so on.
            next[kind] = (index + 1) % pool.Length;

            Effect effect = pool[index];
            // A reused copy that is still held is stopped and unlisted, so Tick will not release
            // it in the middle of its new play.
            if (held.Remove(effect)) Release(effect);
            return effect;
        }

        private static void Start(Effect effect, Color? tint)
        {
            foreach (ParticleSystem system in effect.Systems)
            {
                if (tint.HasValue)
                {
                    Color colour = tint.Value;
                    ParticleSystem.MainModule main = system.main;
                    // The prefab's alpha is kept, and colours range from the tint to the tint
                    // moved 45% toward white: red (1,0,0) gives (1,0.45,0.45).
                    float alpha = main.startColor.colorMax.a;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(colour.r, colour.g, colour.b, alpha),
                        new Color(Mathf.Lerp(colour.r, 1f, 0.45f), Mathf.Lerp(colour.g, 1f, 0.45f), Mathf.Lerp(colour.b, 1f, 0.45f), alpha));
                }
                // Clearing first removes particles left over from the copy's last use.
                system.Clear(false);
                system.Play(false);
            }
        }

        private static void Release(Effect effect)
        {
            foreach (ParticleSystem system in effect.Systems)
                system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            effect.Following = null;
            effect.Carried = false;
        }

        /// <summary>
        /// One pooled copy: its root, the systems it plays, its authored scale and its hold state.
        /// </summary>
        private sealed class Effect
        {
            public GameObject Root;
            public ParticleSystem[] Systems;
            public Vector3 Scale;
            public Transform Following;
            public float Until;
            public float Lift;
            public bool Carried;
        }
    }
}
