/*
 * Runs a shader dissolve on a car's paint through a material property block, driven by a small
 * phase machine. The static entry points attach or reuse the component, reset it through On, and
 * pick a starting phase. Update then moves a wreck from Waiting through Out and Gone to In and
 * back to Whole, or ends Away's Out phase by running its callback. Measure splits renderers into
 * paint, which uses the car paint shader, and lamps, which is everything else, and it collects the
 * lights. Apply writes the world-space centre, axes, amount and glow each frame, and hides lamps
 * and lights while the amount is above LampsOut. Restore undoes all of this.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    public sealed class CarDissolve : MonoBehaviour
    {
        public const float OutSeconds = 1.1f;
        public const float InSeconds = 0.9f;
        /// <summary>
        /// A wreck that moves more than 8 units between two frames is treated as put back on the
        /// road, and it starts to appear at its new place.
        /// </summary>
        const float Jump = 8f;
        /// <summary>
        /// This is how many seconds a wreck stays fully dissolved before it starts to appear again.
        /// </summary>
        const float MostGone = 2.5f;
        /// <summary>
        /// While the amount is above this, lamp renderers are hidden and lights are switched off.
        /// The same value is also the smallest half-height used.
        /// </summary>
        const float LampsOut = 0.3f;
        const float Band = 0.1f;
        static readonly int AtId = Shader.PropertyToID("_DissolveAt");
        static readonly int UpId = Shader.PropertyToID("_DissolveUp");
        static readonly int FwdId = Shader.PropertyToID("_DissolveFwd");
        static readonly int GlowId = Shader.PropertyToID("_DissolveGlow");
        static readonly Color Burn = new(1f, 0.38f, 0.06f);
        static readonly Color Scan = new(0f, 0.94f, 1f);

        /// <summary>
        /// Update ignores Whole and Held. In Held, an outside caller drives the amount through
        /// Made.
        /// </summary>
        enum Phase { Whole, Waiting, Out, Gone, In, Held }

        PrototypeArena arena;
        Phase phase = Phase.Whole;
        bool wreck;
        /// <summary>
        /// This callback belongs to Away. It runs once Out completes, and the object then never
        /// enters Gone.
        /// </summary>
        System.Action then;
        float since;
        float startAt;
        /// <summary>
        /// The amount runs from 0 for whole to 1 for fully dissolved.
        /// </summary>
        float amount;
        float halfHeight;
        float halfLength;
        float outFor;
        float inFor;
        Color glow;
        Color outGlow;
        Color inGlow;
        Vector3 centre;
        Vector3 last;

        readonly List<Renderer> paint = new();
        readonly List<Renderer> lamps = new();
        readonly List<Light> allLights = new();
        /// <summary>
        /// These are only the lights this component switched off, so RelightLamps turns those back
        /// on and no others.
        /// </summary>
        readonly List<Light> lights = new();
        MaterialPropertyBlock block;

        /// <summary>
        /// Any dissolve already running is undone and its pending callback dropped, so an
        /// interrupted Away never fires its callback.
        /// </summary>
        static CarDissolve On(Component target)
        {
            if (!target.TryGetComponent(out CarDissolve dissolve)) { dissolve = target.gameObject.AddComponent<CarDissolve>(); }
            dissolve.Restore();
            dissolve.then = null;
            return dissolve;
        }

        public static void Wrecked(PrototypeArena arena, VehicleActor car, float after)
        {
            if (car == null) { return; }
            CarDissolve dissolve = On(car);
            dissolve.arena = arena;
            dissolve.wreck = true;
            dissolve.outFor = OutSeconds;
            dissolve.inFor = InSeconds;
            dissolve.outGlow = Burn;
            dissolve.inGlow = Scan;
            dissolve.phase = Phase.Waiting;
            // A negative delay is treated as zero, so the next Update starts Out.
            dissolve.startAt = Time.time + Mathf.Max(0f, after);
            dissolve.last = car.transform.position;
        }

        public static void Away(Component target, float seconds, Color colour, System.Action gone)
        {
            if (target == null) { return; }
            CarDissolve dissolve = On(target);
            dissolve.wreck = false;
            // The 0.05 floor keeps the since/outFor division away from zero.
            dissolve.outFor = Mathf.Max(0.05f, seconds);
            dissolve.outGlow = colour;
            dissolve.then = gone;
            dissolve.Begin(Phase.Out);
        }

        public static void Appear(Component target, float seconds, Color colour)
        {
            if (target == null) { return; }
            CarDissolve dissolve = On(target);
            dissolve.wreck = false;
            dissolve.inFor = Mathf.Max(0.05f, seconds);
            dissolve.inGlow = colour;
            dissolve.Begin(Phase.In);
            // Begin can finish at once when there is no paint. Applying only while still In means
            // the very first frame already shows the car fully dissolved.
            if (dissolve.phase == Phase.In) { dissolve.Apply(); }
        }

        public static void BackOnRoad(Component car)
        {
            // A wreck partway through its own sequence is left alone. The jump check in Update
            // brings it back in.
            if (car != null && car.TryGetComponent(out CarDissolve dissolve) && dissolve.wreck && dissolve.phase != Phase.Whole)
            {
                return;
            }
            Appear(car, 0.45f, Scan);
        }

        public static CarDissolve Hold(VehicleActor car)
        {
            if (car == null || car.Motor == null) { return null; }
            CarDissolve dissolve = On(car);
            dissolve.phase = Phase.Held;
            dissolve.Measure();
            // Held is the only path that sets a nonzero half-length, the body length plus 0.4.
            // Measure resets it to zero.
            dissolve.halfLength = car.Motor.Tuning.BodySize.z / 2f + 0.4f;
            return dissolve;
        }

        public void Made(float made, Color colour)
        {
            if (phase != Phase.Held) { return; }
            // Made inverts build progress, so made = 0.25 gives an amount of 0.75.
            amount = 1f - Mathf.Clamp01(made);
            glow = colour;
            Apply();
        }

        public void Release() => Restore();

        void Update()
        {
            if (phase == Phase.Whole || phase == Phase.Held) { return; }
            Vector3 position = transform.position;
            // The jump is measured against last frame's position before that position is
            // overwritten.
            bool jumped = wreck && (position - last).sqrMagnitude > Jump * Jump;
            last = position;
            // This can cut Waiting, Out or Gone short.
            if (jumped && phase != Phase.In) { Begin(Phase.In); } // back on the road: appear where it goes
            since += Time.deltaTime;
            switch (phase)
            {
                case Phase.Waiting:
                    if (Time.time >= startAt) { Begin(Phase.Out); }
                    return;
                case Phase.Out:
                    // For example, 0.55 seconds into a 1.1-second Out gives an amount of 0.5.
                    amount = Mathf.Clamp01(since / outFor);
                    if (amount >= 1f)
                    {
                        if (then != null)
                        {
                            // The callback is held in a local and Restore runs first, so the car
                            // is whole again when the callback runs.
                            System.Action done = then;
                            Restore();
                            done();
                            return;
                        }
                        Begin(Phase.Gone);
                    }
                    break;
                case Phase.Gone:
                    if (since > MostGone) { Begin(Phase.In); }
                    break;
                case Phase.In:
                    // This counts down. With the 0.45-second BackOnRoad fade, 0.09 seconds in
                    // gives an amount of 0.8.
                    amount = 1f - Mathf.Clamp01(since / inFor);
                    if (amount <= 0f)
                    {
                        Restore();
                        return;
                    }
                    break;
            }
            // Begin may have restored the car when it found no paint, so Apply is skipped once the
            // phase is back to Whole.
            if (phase != Phase.Whole) { Apply(); }
        }

        void Begin(Phase next)
        {
            phase = next;
            since = 0f;
            // Gone keeps the renderers already measured and the last amount, without measuring
            // again.
            if (next == Phase.Gone) { return; }
            Measure();
            if (paint.Count == 0) // nothing to dissolve - finish it plainly
            {
                // Only Out carries a callback to honour. For In, finishing plainly simply leaves
                // the car whole.
                System.Action done = next == Phase.Out ? then : null;
                Restore();
                done?.Invoke();
                return;
            }

            // Embers, sound and the materialize effect play only for wrecks whose arena has a
            // MatchFeedback.
            MatchFeedback feedback = wreck && arena != null ? arena.GetComponent<MatchFeedback>() : null;
            if (next == Phase.Out)
            {
                amount = 0f;
                glow = outGlow;
                feedback?.Fx?.Follow(MatchFx.Kind.Embers, transform, 1f, OutSeconds);
                if (feedback != null) { feedback.PlayCueAt(transform.position, ProceduralSounds.PowerDown, 0.7f); }
            }
            else
            {
                amount = 1f;
                glow = inGlow;
                feedback?.Fx?.Play(MatchFx.Kind.Materialize, transform.position);
            }
        }

        void Measure()
        {
            // Restoring first clears the old lists and overrides, so measuring again never adds
            // the same renderer twice.
            Restore(keepPhase: true);
            block ??= new MaterialPropertyBlock();
            Bounds bounds = new(transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                // Particle renderers, renderers already forced off and the one named "Light shell"
                // are neither paint nor lamps, and they are never touched.
                if (renderer is ParticleSystemRenderer || renderer.forceRenderingOff || renderer.name == "Light shell") { continue; }
                if (IsPaint(renderer))
                {
                    paint.Add(renderer);
                    // The bounds start from the first paint renderer, so the car's pivot point is
                    // not dragged into them.
                    if (any) { bounds.Encapsulate(renderer.bounds); } else { bounds = renderer.bounds; }
                    any = true;
                }
                else
                {
                    lamps.Add(renderer); // lamps sit on the car - they fail as the car fails, not as a layer above it
                }
            }
            GetComponentsInChildren(allLights); // as they are now - lights started later are never switched off

            // The centre is stored in the car's local frame, so Apply can follow the car as it
            // moves and turns.
            centre = Quaternion.Inverse(transform.rotation) * (bounds.center - transform.position);
            halfHeight = Mathf.Max(LampsOut, bounds.extents.y);
            halfLength = 0f;
        }

        static bool IsPaint(Renderer renderer)
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null && material.shader != null && material.shader.name == "Cyviro/CarPaint") { return true; }
            }
            return false;
        }

        void Apply()
        {
            Quaternion rotation = transform.rotation; // the block lives in world space
            Vector3 at = transform.position + rotation * centre;
            // The amount is floored at 0.0001, so the w component stays above zero even when the
            // car is whole.
            block.SetVector(AtId, new Vector4(at.x, at.y, at.z, Mathf.Max(amount, 0.0001f)));
            Vector3 up = rotation * Vector3.up;
            Vector3 forward = rotation * Vector3.forward;
            block.SetVector(UpId, new Vector4(up.x, up.y, up.z, halfHeight));
            block.SetVector(FwdId, new Vector4(forward.x, forward.y, forward.z, halfLength));
            block.SetVector(GlowId, new Vector4(glow.r, glow.g, glow.b, Band));
            foreach (Renderer renderer in paint) { if (renderer != null) { renderer.SetPropertyBlock(block); } }
            foreach (Renderer renderer in lamps)
            {
                if (renderer != null) { renderer.forceRenderingOff = amount > LampsOut; }
            }

            // At or below LampsOut, the lamps are visible and every light this component switched
            // off is turned back on.
            if (amount <= LampsOut)
            {
                RelightLamps();
                return;
            }
            // Lights are collected only once per darkening. Lights that were already disabled are
            // not recorded, so they stay off afterwards.
            if (lights.Count == 0) // the lamps have failed - and the lights below now stop falling on the road
            {
                foreach (Light light in allLights)
                {
                    if (light == null || !light.enabled) { continue; }
                    light.enabled = false;
                    lights.Add(light);
                }
            }
        }

        void RelightLamps()
        {
            foreach (Light light in lights) { if (light != null) { light.enabled = true; } }
            lights.Clear();
        }

        void Restore(bool keepPhase = false)
        {
            // Setting a null block removes the override and returns the paint to its own material
            // values.
            foreach (Renderer renderer in paint) { if (renderer != null) { renderer.SetPropertyBlock(null); } }
            foreach (Renderer renderer in lamps) { if (renderer != null) { renderer.forceRenderingOff = false; } }
            RelightLamps();
            paint.Clear();
            lamps.Clear();
            allLights.Clear();
            if (!keepPhase) { phase = Phase.Whole; }
        }

        void OnDisable() => Restore();
    }
}
