/*
 * Draws power-up visuals for the PrototypeArena on the same object: a bubble around cars with
 * steal-blocking or reflecting effects, disrupter arcs, delayed blasts around users of reach
 * power-ups, and optional auras. Start takes colours from the arena's power-up entries and builds
 * one hidden bubble and one body box per vehicle. It disables the component when the look, the
 * bubble material or the definitions are missing. Each Update replays only the match events
 * recorded since the last frame, counted through seenEvents, and then drives the bubbles, arc
 * crawls and queued bursts. Materials it creates are kept in owned and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using Cyviro.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyviro
{
    [RequireComponent(typeof(PrototypeArena))]
    public sealed class PowerUpEffects : MonoBehaviour
    {
        /// <summary>
        /// Scales the bubble tint, so a glow of 1 tints at 1.1 times the colour.
        /// </summary>
        private const float BubbleGlow = 1.1f;
        /// <summary>
        /// Raises the bubble and the reach ring this far along the car's up axis.
        /// </summary>
        private const float BubbleLift = 0.2f;
        /// <summary>
        /// With less than this much effect time left, the bubble blinks instead of glowing
        /// steadily.
        /// </summary>
        private const float WarningSeconds = 1f;
        /// <summary>
        /// The delay in seconds for a burst on a car at the very edge of reach. Nearer cars flare
        /// proportionally sooner.
        /// </summary>
        private const float BurstSpread = 0.25f;

        /// <summary>
        /// Scales the sphere primitive's mesh into an elongated shell around a car.
        /// </summary>
        private static readonly Vector3 BubbleSize = new Vector3(3.4f, 2.5f, 5.7f);
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// A blast waiting to play. Update counts Delay down and plays the blast once it reaches
        /// zero or less.
        /// </summary>
        private struct Burst
        {
            public Transform Car;
            public Color Color;
            public float Delay;
        }

        private PrototypeArena arena;
        private Renderer[] bubbles;
        private MaterialPropertyBlock block;
        private DisrupterArcs arcs;
        private PowerUpAuras auras;
        private Bounds[] bodies;
        private float[] nextCrawl;
        /// <summary>
        /// The session's RecordedEvents value at the last pass. The difference from the current
        /// value is how many history entries are new.
        /// </summary>
        private int seenEvents;

        private readonly List<Burst> bursts = new List<Burst>();
        private readonly List<Object> owned = new List<Object>();

        /// <summary>
        /// Fallback colours, kept whenever no power-up entry supplies one.
        /// </summary>
        private Color shieldColor = new Color(0.35f, 0.75f, 1f);
        private Color arcColor = new Color(0.62f, 0.4f, 1f);
        private Color mirrorColor = new Color(0.6f, 1f, 0.85f);

        /// <summary>
        /// Null when the arena has no Feedback, so every call through it uses ?. and is skipped in
        /// that case.
        /// </summary>
        private MatchFx Fx => arena.Feedback != null ? arena.Feedback.Fx : null;

        private void Start()
        {
            arena = GetComponent<PrototypeArena>();
            WorldLook look = arena.Look;
            // Returning before anything is built keeps Update from running with null bubbles or
            // arcs. owned is still empty, so OnDestroy has nothing to release.
            if (look == null || look.Bubble == null || arena.PowerUpDefinitions.Count == 0)
            {
                enabled = false;
                return;
            }

            block = new MaterialPropertyBlock();

            foreach (PowerUpDefinition powerUp in arena.PowerUpDefinitions)
            {
                // Every effect tag is checked, so a power-up whose entry resolves to null leaves
                // the current colour in place through the ?? fallback.
                foreach (EffectDefinition effect in powerUp.Effects)
                {
                    // Every power-up whose effects carry BlocksSteal overwrites the colour, so when
                    // several match, the last one wins.
                    if ((effect.Tags & EffectTags.BlocksSteal) != 0)
                        shieldColor = arena.EntryFor(powerUp)?.Color ?? shieldColor;
                }
            }
            // Same pattern as the shield colour: the last power-up that passes Shuts sets the arc
            // colour.
            foreach (PowerUpDefinition powerUp in arena.PowerUpDefinitions)
            {
                if (Shuts(powerUp))
                    arcColor = arena.EntryFor(powerUp)?.Color ?? arcColor;
            }
            mirrorColor = ColourOf("Mirror", mirrorColor);

            Material bubble = Own(new Material(look.Bubble));
            bubble.SetFloat("_Rim", 2.5f);
            bubble.SetFloat("_Film", 0.1f);
            bubble.SetFloat("_Profile", 0f);

            // A temporary sphere primitive lends its built-in mesh and is then destroyed. The mesh
            // stays usable because it is the shared primitive asset.
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh sphere = probe.GetComponent<MeshFilter>().sharedMesh;
            Destroy(probe);

            // The bubbles are index-aligned with arena.Vehicles as they stand at Start, and Update
            // indexes Vehicles by these indices.
            bubbles = new Renderer[arena.Vehicles.Count];
            for (int i = 0; i < bubbles.Length; i++)
                bubbles[i] = Shell("Shield bubble", sphere, bubble);

            // The arc glow is the arc colour moved 45% toward white.
            arcs = new DisrupterArcs(transform,
                arena.GlowMaterial(Color.Lerp(arcColor, Color.white, 0.45f), 3f, 1f));

            bodies = new Bounds[arena.Vehicles.Count];
            nextCrawl = new float[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
                bodies[i] = VehicleActor.BodyBox(arena.Vehicles[i], new Vector3(2f, 1.3f, 4f));

            // Auras exist only if the shader loads, which is why Update calls auras with ?..
            Shader glow = Resources.Load<Shader>("Shaders/PickupGlow");
            if (glow != null)
            {
                auras = new PowerUpAuras(arena, bodies,
                    ColourOf("Overdrive", new Color(1f, 0.5f, 0.1f)),
                    ColourOf("Rammer", new Color(1f, 0.25f, 0.3f)),
                    glow, sphere);
                foreach (Material material in auras.Materials)
                    Own(material);
            }

            // Starting from the current count keeps events recorded before Start from being
            // replayed as fresh.
            seenEvents = arena.Session.RecordedEvents;
        }

        /// <summary>
        /// Both a missing definition and one without an entry fall back to otherwise.
        /// </summary>
        private Color ColourOf(string id, Color otherwise)
        {
            return arena.EntryFor(arena.PowerUpById(id))?.Color ?? otherwise;
        }

        private void OnDestroy()
        {
            foreach (Object resource in owned)
            {
                if (resource != null)
                    Destroy(resource);
            }
        }

        private void Update()
        {
            MatchSession session = arena.Session;
            var history = session.History;
            // Min caps the replay at what the history still holds. With RecordedEvents 120,
            // seenEvents 115 and 50 history entries, fresh is 5 and i runs from 45 to 49. If 80
            // events arrived, only the last 50 are handled.
            int fresh = Mathf.Min(session.RecordedEvents - seenEvents, history.Count);
            for (int i = history.Count - fresh; i < history.Count; i++)
            {
                MatchEvent e = history[i];
                if (e.Kind == MatchEventKind.PowerUpActivated && e.ParticipantId is int user)
                {
                    // A positive Value is passed on as the strength that scales reach. Zero or a
                    // negative Value counts as 1.
                    Used(user, e.Detail, e.Value > 0d ? (float)e.Value : 1f);
                }
                else if (e.Kind == MatchEventKind.PowerUpHit
                         && e.ParticipantId is int target
                         && e.OtherParticipantId is int source
                         && target < arena.Vehicles.Count
                         && source < arena.Vehicles.Count
                         && Shuts(arena.PowerUpById(e.Detail)))
                {
                    arcs.Strike(arena.Vehicles[source].transform, arena.Vehicles[target].transform);
                }
            }
            seenEvents = session.RecordedEvents;

            for (int i = 0; i < bubbles.Length; i++)
            {
                VehicleActor car = arena.Vehicles[i];
                // A steal-blocking effect takes precedence. Reflect time is read only when no
                // blocking time is left, so "mirrored" means the shown time comes from Reflects.
                float left = (float)session.EffectRemaining(car.ParticipantId, EffectTags.BlocksSteal);
                bool mirrored = left <= 0f;
                if (mirrored)
                    left = (float)session.EffectRemaining(car.ParticipantId, EffectTags.Reflects);

                Renderer bubble = bubbles[i];
                bubble.gameObject.SetActive(left > 0f);
                if (left <= 0f) continue;

                Transform body = car.transform;
                bubble.transform.SetPositionAndRotation(body.position + body.up * BubbleLift, body.rotation);
                // A mirror bubble is 6% larger and wobbles by ±2.5% at 5 rad/s. Adding i offsets
                // the phase so different cars do not pulse in step.
                bubble.transform.localScale = BubbleSize
                    * ((mirrored ? 1.06f : 1f) + 0.025f * Mathf.Sin(Time.time * 5f + i));

                // In the last second the glow alternates with a period of 1/7 s, at 0.9 for 55% of
                // it and 0.25 for the rest.
                float glow = left > WarningSeconds
                    ? 1f
                    : Mathf.Repeat(Time.time * 7f, 1f) < 0.55f ? 0.9f : 0.25f;
                if (mirrored)
                    glow *= 0.75f + 0.35f * Mathf.PerlinNoise(Time.time * 11f, i * 2.3f);
                Tint(bubble, mirrored ? mirrorColor : shieldColor, BubbleGlow * glow);
            }

            for (int i = 0; i < bodies.Length; i++)
            {
                VehicleActor car = arena.Vehicles[i];
                // nextCrawl starts at 0, so a powered-down car gets its first crawl at once and
                // then waits whatever interval arcs.NextCrawl returns.
                if (Time.time >= nextCrawl[i] && session.Has(car.ParticipantId, EffectTags.PoweredDown))
                {
                    arcs.Crawl(car.transform, bodies[i]);
                    nextCrawl[i] = Time.time + arcs.NextCrawl();
                }
            }

            arcs.Update(Time.deltaTime);
            auras?.Update(Time.deltaTime);

            // Walking backwards lets RemoveAt drop finished bursts without skipping the next one.
            // Burst is a struct, so the lowered Delay must be written back into the list.
            for (int i = bursts.Count - 1; i >= 0; i--)
            {
                Burst burst = bursts[i];
                burst.Delay -= Time.deltaTime;
                bursts[i] = burst;
                if (burst.Delay > 0f) continue;

                bursts.RemoveAt(i);
                // Unity's null check also catches a car whose object has been destroyed while its
                // burst waited.
                if (burst.Car != null)
                    Fx?.Play(MatchFx.Kind.Blast, burst.Car.position + Vector3.up, burst.Color, 1f, null);
            }
        }

        /// <summary>
        /// When several definitions share the id, the last one wins. Power-ups without reach, and
        /// users outside the vehicle list, draw nothing.
        /// </summary>
        private void Used(int user, string id, float strength)
        {
            PowerUpDefinition powerUp = null;
            foreach (PowerUpDefinition candidate in arena.PowerUpDefinitions)
            {
                if (candidate.Id == id)
                    powerUp = candidate;
            }
            if (powerUp == null || powerUp.Reach <= 0d || user >= arena.Vehicles.Count) return;

            Color colour = arena.EntryFor(powerUp)?.Color ?? Color.white;
            Transform origin = arena.Vehicles[user].transform;
            // Reach is scaled by the event's strength, so a Reach of 35 at strength 1.15 becomes
            // 40.25.
            float reach = (float)powerUp.Reach * strength;

            Fx?.Play(MatchFx.Kind.Ring, origin.position + Vector3.up * BubbleLift, colour, reach, null);
            // The user's own blast plays with no delay.
            Flare(origin, 0f, colour);
            for (int i = 0; i < arena.Vehicles.Count; i++)
            {
                float distance = (arena.Vehicles[i].transform.position - origin.position).magnitude;
                if (i == user || distance > reach) continue;
                // For reach 35, a car 17.5 away flares after 0.25 × 17.5 / 35 = 0.125 s.
                // Max(reach, 1) keeps the divisor at least 1 when reach is tiny.
                Flare(arena.Vehicles[i].transform, BurstSpread * distance / Mathf.Max(reach, 1f), colour);
            }
        }

        private void Flare(Transform car, float delay, Color colour)
        {
            bursts.Add(new Burst { Car = car, Color = colour, Delay = delay });
        }

        /// <summary>
        /// True only when Reach is positive and at least one reach effect carries PoweredDown. A
        /// null definition gives false.
        /// </summary>
        private static bool Shuts(PowerUpDefinition powerUp)
        {
            if (powerUp == null || powerUp.Reach <= 0d) return false;
            foreach (EffectDefinition effect in powerUp.ReachEffects)
            {
                if ((effect.Tags & EffectTags.PoweredDown) != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The colour is converted to linear, scaled by the glow, and given an alpha of 1. The
        /// single shared block is reused for every bubble, so it must be applied right after it is
        /// filled.
        /// </summary>
        private void Tint(Renderer renderer, Color color, float glow)
        {
            Color linear = color.linear * glow;
            block.SetVector(BaseColor, new Vector4(linear.r, linear.g, linear.b, 1f));
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// The shell is parented to this object, casts and receives no shadows, and starts inactive
        /// until Update shows it.
        /// </summary>
        private Renderer Shell(string title, Mesh mesh, Material material)
        {
            var shell = new GameObject(title, typeof(MeshFilter), typeof(MeshRenderer));
            shell.transform.SetParent(transform);
            shell.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = shell.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            shell.SetActive(false);
            return renderer;
        }

        /// <summary>
        /// Anything passed here is destroyed in OnDestroy, so only objects this component creates
        /// belong in it.
        /// </summary>
        private T Own<T>(T resource) where T : Object
        {
            owned.Add(resource);
            return resource;
        }
    }
}
