// Stand-in for Unity: ParticleSystem keeping its module settings (modules are views on the system, as in Unity),
// play state, and a particle count that Emit raises and Clear empties. No particle is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        readonly Dictionary<string, object> settings = new();
        internal readonly List<ParticleSystem> subSystems = new();
        bool playing, paused, emitting;
        int count;
        float clock;

        internal T Get<T>(string key, T none) => settings.TryGetValue(key, out object v) && v is T t ? t : none;
        internal void Set<T>(string key, T value) => settings[key] = value;
        internal override void OnCloned() { }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public NoiseModule noise => new(this);
        public CollisionModule collision => new(this);
        public TrailModule trails => new(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new(this);
        public RotationOverLifetimeModule rotationOverLifetime => new(this);
        public ForceOverLifetimeModule forceOverLifetime => new(this);
        public TextureSheetAnimationModule textureSheetAnimation => new(this);
        public InheritVelocityModule inheritVelocity => new(this);
        public SubEmittersModule subEmitters => new(this);

        public bool isPlaying => playing && !paused;
        public bool isEmitting => playing && emitting && !paused;
        public bool isStopped => !playing;
        public bool isPaused => paused;
        public int particleCount => count;
        public float time { get => clock; set => clock = value; }

        IEnumerable<ParticleSystem> Family(bool children)
        {
            yield return this;
            if (!children) yield break;
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>()) if (p != this) yield return p;
        }
        public void Play() => Play(true);
        public void Play(bool c) { foreach (var p in Family(c)) { p.playing = true; p.emitting = true; p.paused = false; } }
        public void Stop() => Stop(true);
        public void Stop(bool c) => Stop(c, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool c, ParticleSystemStopBehavior b)
        {
            // With StopEmitting, playing stays true while count is above zero. Time never lowers
            // count here, so the system keeps reporting playing until a Clear and a later Stop, or
            // a clearing stop. Unity stops it once its last particle dies.
            foreach (var p in Family(c))
            {
                p.emitting = false;
                if (b == ParticleSystemStopBehavior.StopEmittingAndClear) { p.count = 0; p.playing = false; }
                else p.playing = p.count > 0;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool c) { foreach (var p in Family(c)) p.count = 0; }
        /// <summary>
        /// Only this system is paused in this stub. Unity's Pause() pauses the child systems as
        /// well.
        /// </summary>
        public void Pause() { paused = true; }
        /// <summary>
        /// Emit only raises the count, capped at main.maxParticles, and marks the system playing.
        /// No particle gets a position or lifetime, and the count never falls as time passes,
        /// unlike in Unity.
        /// </summary>
        public void Emit(int n) { count = Math.Min(count + Math.Max(0, n), main.maxParticles); playing = true; }
        /// <summary>
        /// The EmitParams are ignored in this stub. Unity applies them to the emitted particles.
        /// </summary>
        public void Emit(EmitParams p, int n) => Emit(n);
        public void Simulate(float t) => Simulate(t, true, false, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            // Simulate only advances the clock and leaves the system paused. It emits nothing, so
            // count stays as it was unless restart zeroes it, whereas Unity runs the particles
            // forward by t.
            foreach (var p in Family(withChildren)) { if (restart) { p.clock = 0; p.count = 0; } p.clock += t; p.playing = true; p.paused = true; }
        }
        /// <summary>
        /// The array is not filled in this stub. Only the number of particles Unity would write is
        /// returned.
        /// </summary>
        public int GetParticles(Particle[] p) => Math.Min(count, p.Length);
        /// <summary>
        /// The contents of the array are ignored in this stub, and only n is kept as the count.
        /// Unity takes the particles from the array.
        /// </summary>
        public void SetParticles(Particle[] p, int n) => count = Math.Max(0, n);

        public partial struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public float duration { get => system.Get("MainModule.duration", 5f); set => system.Set("MainModule.duration", value); }
            public int maxParticles { get => system.Get("MainModule.maxParticles", 1000); set => system.Set("MainModule.maxParticles", value); }
            public bool playOnAwake { get => system.Get("MainModule.playOnAwake", true); set => system.Set("MainModule.playOnAwake", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => system.Get("MainModule.simulationSpace", default(ParticleSystemSimulationSpace)); set => system.Set("MainModule.simulationSpace", value); }
            public MinMaxGradient startColor { get => system.Get("MainModule.startColor", new MinMaxGradient(Color.white)); set => system.Set("MainModule.startColor", value); }
            public MinMaxCurve startDelay { get => system.Get("MainModule.startDelay", new MinMaxCurve(0f)); set => system.Set("MainModule.startDelay", value); }
            public MinMaxCurve startLifetime { get => system.Get("MainModule.startLifetime", new MinMaxCurve(5f)); set => system.Set("MainModule.startLifetime", value); }
            public MinMaxCurve startSize { get => system.Get("MainModule.startSize", new MinMaxCurve(1f)); set => system.Set("MainModule.startSize", value); }
            public MinMaxCurve startSpeed { get => system.Get("MainModule.startSpeed", new MinMaxCurve(5f)); set => system.Set("MainModule.startSpeed", value); }
            public bool loop { get => system.Get("MainModule.loop", true); set => system.Set("MainModule.loop", value); }
            public MinMaxCurve gravityModifier { get => system.Get("MainModule.gravityModifier", new MinMaxCurve(0f)); set => system.Set("MainModule.gravityModifier", value); }
            public ParticleSystemScalingMode scalingMode { get => system.Get("MainModule.scalingMode", default(ParticleSystemScalingMode)); set => system.Set("MainModule.scalingMode", value); }
            public MinMaxCurve startRotation { get => system.Get("MainModule.startRotation", new MinMaxCurve(0f)); set => system.Set("MainModule.startRotation", value); }
            public float simulationSpeed { get => system.Get("MainModule.simulationSpeed", 1f); set => system.Set("MainModule.simulationSpeed", value); }
            public ParticleSystemStopAction stopAction { get => system.Get("MainModule.stopAction", default(ParticleSystemStopAction)); set => system.Set("MainModule.stopAction", value); }
        }
        public partial struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem s) { system = s; }
            public bool enabled { get => system.Get("EmissionModule.enabled", true); set => system.Set("EmissionModule.enabled", value); }
            public MinMaxCurve rateOverTime { get => system.Get("EmissionModule.rateOverTime", new MinMaxCurve(10f)); set => system.Set("EmissionModule.rateOverTime", value); }
            public MinMaxCurve rateOverDistance { get => system.Get("EmissionModule.rateOverDistance", new MinMaxCurve(0f)); set => system.Set("EmissionModule.rateOverDistance", value); }
            /// <summary>
            /// In this stub this is stored apart from rateOverTime, so setting one leaves the other
            /// unchanged. In Unity this multiplier and rateOverTime are linked.
            /// </summary>
            public float rateOverTimeMultiplier { get => system.Get("EmissionModule.rateOverTimeMultiplier", 10f); set => system.Set("EmissionModule.rateOverTimeMultiplier", value); }
            public int burstCount { get => system.Get("EmissionModule.burstCount", default(int)); set => system.Set("EmissionModule.burstCount", value); }
            public void SetBursts(Burst[] b) { system.Set("EmissionModule.bursts", (Burst[])b.Clone()); burstCount = b.Length; }
            public void SetBurst(int i, Burst b)
            {
                var all = system.Get("EmissionModule.bursts", Array.Empty<Burst>());
                if (i >= all.Length) Array.Resize(ref all, i + 1);
                all[i] = b;
                system.Set("EmissionModule.bursts", all);
                burstCount = all.Length;
            }
        }
        public partial struct InheritVelocityModule
        {
            readonly ParticleSystem system;
            internal InheritVelocityModule(ParticleSystem s) { system = s; }
            public bool enabled { get => system.Get("InheritVelocityModule.enabled", false); set => system.Set("InheritVelocityModule.enabled", value); }
            public ParticleSystemInheritVelocityMode mode { get => system.Get("InheritVelocityModule.mode", default(ParticleSystemInheritVelocityMode)); set => system.Set("InheritVelocityModule.mode", value); }
            public MinMaxCurve curve { get => system.Get("InheritVelocityModule.curve", new MinMaxCurve(0f)); set => system.Set("InheritVelocityModule.curve", value); }
            public float curveMultiplier { get => system.Get("InheritVelocityModule.curveMultiplier", 1f); set => system.Set("InheritVelocityModule.curveMultiplier", value); }
        }
        public partial struct SubEmittersModule
        {
            readonly ParticleSystem system;
            internal SubEmittersModule(ParticleSystem s) { system = s; }
            public bool enabled { get => system.Get("SubEmittersModule.enabled", false); set => system.Set("SubEmittersModule.enabled", value); }
            public int subEmittersCount => system.subSystems.Count;
            public ParticleSystem GetSubEmitterSystem(int i) => system.subSystems[i];
            /// <summary>
            /// The sub-emitter type and properties are ignored in this stub. Only the system is
            /// recorded, and nothing here ever triggers it.
            /// </summary>
            public void AddSubEmitter(ParticleSystem s, ParticleSystemSubEmitterType t, ParticleSystemSubEmitterProperties p) => system.subSystems.Add(s);
        }
        public partial struct ShapeModule
        {
            /// <summary>
            /// This module, like the other modules without members in this stub, holds no settings.
            /// Unity's modules expose their options.
            /// </summary>
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem s) { system = s; }
        }
        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem s) { system = s; }
        }
        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem s) { system = s; }
        }
        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem s) { system = s; }
        }
        public partial struct NoiseModule
        {
            readonly ParticleSystem system;
            internal NoiseModule(ParticleSystem s) { system = s; }
        }
        public partial struct CollisionModule
        {
            readonly ParticleSystem system;
            internal CollisionModule(ParticleSystem s) { system = s; }
        }
        public partial struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem s) { system = s; }
        }
        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { system = s; }
            public bool enabled { get => system.Get("LimitVelocityOverLifetimeModule.enabled", false); set => system.Set("LimitVelocityOverLifetimeModule.enabled", value); }
            public MinMaxCurve drag { get => system.Get("LimitVelocityOverLifetimeModule.drag", new MinMaxCurve(0f)); set => system.Set("LimitVelocityOverLifetimeModule.drag", value); }
            public bool multiplyDragByParticleSize { get => system.Get("LimitVelocityOverLifetimeModule.multiplyDragByParticleSize", default(bool)); set => system.Set("LimitVelocityOverLifetimeModule.multiplyDragByParticleSize", value); }
            public bool multiplyDragByParticleVelocity { get => system.Get("LimitVelocityOverLifetimeModule.multiplyDragByParticleVelocity", default(bool)); set => system.Set("LimitVelocityOverLifetimeModule.multiplyDragByParticleVelocity", value); }
            public MinMaxCurve limit { get => system.Get("LimitVelocityOverLifetimeModule.limit", new MinMaxCurve(1f)); set => system.Set("LimitVelocityOverLifetimeModule.limit", value); }
            public float dampen { get => system.Get("LimitVelocityOverLifetimeModule.dampen", 1f); set => system.Set("LimitVelocityOverLifetimeModule.dampen", value); }
        }
        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal RotationOverLifetimeModule(ParticleSystem s) { system = s; }
        }
        public partial struct ForceOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ForceOverLifetimeModule(ParticleSystem s) { system = s; }
        }
        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem system;
            internal TextureSheetAnimationModule(ParticleSystem s) { system = s; }
        }
        public partial struct EmitParams
        {
            public bool applyShapeToPosition { get; set; } public Vector3 position { get; set; } public float rotation { get; set; } public Color32 startColor { get; set; }
            public float startLifetime { get; set; } public float startSize { get; set; } public Vector3 velocity { get; set; } public Vector3 startSize3D { get; set; }
            public Vector3 rotation3D { get; set; } public float angularVelocity { get; set; }
            public void ResetPosition() => position = Vector3.zero;
            public void ResetVelocity() => velocity = Vector3.zero;
        }

        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float c) : this() { constant = c; constantMin = c; constantMax = c; curveMultiplier = 1f; mode = ParticleSystemCurveMode.Constant; }
            public MinMaxCurve(float a, float b) : this() { constantMin = a; constantMax = b; constant = b; curveMultiplier = 1f; mode = ParticleSystemCurveMode.TwoConstants; }
            public MinMaxCurve(float m, AnimationCurve c) : this() { curveMultiplier = m; curve = c; mode = ParticleSystemCurveMode.Curve; }
            public float constant { get; set; } public float constantMin { get; set; } public float constantMax { get; set; }
            public ParticleSystemCurveMode mode { get; set; } public float curveMultiplier { get; set; } public AnimationCurve curve { get; set; }
            public float Evaluate(float t) => mode switch
            {
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(t) ?? 0f) * curveMultiplier,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, 0.5f),
                _ => constant,
            };
            public static implicit operator MinMaxCurve(float c) => new(c);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color c) : this() { color = c; colorMin = c; colorMax = c; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color a, Color b) : this() { colorMin = a; colorMax = b; color = b; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient g) : this() { gradient = g; color = g.Evaluate(0f); mode = ParticleSystemGradientMode.Gradient; }
            public Color color { get; set; } public Color colorMin { get; set; } public Color colorMax { get; set; } public Gradient gradient { get; set; }
            public ParticleSystemGradientMode mode { get; set; }
            public static implicit operator MinMaxGradient(Color c) => new(c);
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }

        public partial struct Burst
        {
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
            public float time { get; set; } public MinMaxCurve count { get; set; }
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; } public Vector3 velocity { get; set; } public float remainingLifetime { get; set; } public float startLifetime { get; set; }
            public Color32 startColor { get; set; } public float startSize { get; set; }
        }
    }
}
