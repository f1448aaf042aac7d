using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The Decoy: a ghost buggy walked along a path and left to burst. Nothing rides the
    /// network — every peer walks the same polyline at the same speed, so the ghost is in the
    /// same place everywhere. It is NOT a <see cref="VehicleActor"/>: no Motor, no participant.
    /// Other cars coming close burst it, and so does running out of time.
    /// </summary>
    public sealed class Decoy : MonoBehaviour
    {
        const float BurstReach = 2.6f; // metres: other cars this close burst the ghost
        const float GroundProbe = 12f; // metres: how far down to find the floor at a waypoint

        PrototypeArena arena;
        readonly List<Renderer> shown = new List<Renderer>();
        List<Vector3> path;      // car-level waypoints along the floor
        float speed;
        float travelled;         // metres walked along the path, 0 at the launch point
        float left;              // seconds of life left
        float ride;              // car-origin height above the floor point
        int groundMask;
        Color colour;
        bool ending;             // waiting for a farewell to finish

        public int Owner { get; private set; }
        /// <summary>
        /// The this != null check uses Unity's overloaded equality, so a destroyed ghost reports
        /// false.
        /// </summary>
        public bool Alive { get { return this != null && left > 0f; } }
        public Vector3 Position => transform.position;
        public Vector3 Velocity { get; private set; }

        /// <summary>
        /// Launches a ghost from <paramref name="car"/>: a still copy of the car's meshes,
        /// walked over <paramref name="path"/> (floor points, first = the car's feet) at
        /// <paramref name="speed"/> m/s for <paramref name="seconds"/>, appearing through a
        /// dissolve.
        /// </summary>
        public static Decoy Send(PrototypeArena arena, VehicleActor car, List<Vector3> path,
            float speed, float seconds, Color colour)
        {
            // Players are numbered from 1 for display; ParticipantId is 0-based.
            var go = new GameObject("Decoy of P" + (car.ParticipantId + 1));
            go.transform.SetParent(arena.transform, false);
            var decoy = go.AddComponent<Decoy>();
            decoy.arena = arena;
            decoy.Owner = car.ParticipantId;
            decoy.path = path;
            decoy.speed = speed;
            decoy.left = seconds;
            decoy.colour = colour;
            // The mask leaves out the car's own layer and layer 2.
            decoy.groundMask = ~((1 << car.gameObject.layer) | 4); // the floor, not the car itself
            Vector3 feet = car.transform.position;
            // Ride is measured once at launch. If no floor lies within the probe, the ghost is
            // carried at the raw path heights.
            decoy.ride = Physics.Raycast(feet + Vector3.up, Vector3.down, out RaycastHit rideHit,
                GroundProbe, decoy.groundMask, QueryTriggerInteraction.Ignore)
                ? feet.y - rideHit.point.y : 0f; // the car's height above the ground it stands on
            decoy.Copy(car);
            // The ghost leaves with the car's world rotation.
            go.transform.rotation = car.transform.rotation;
            // Rotation has to be set before Place, because Place eases from the current rotation
            // and falls back to the current facing.
            decoy.Place(0f);
            CarDissolve.Appear(decoy, 0.35f, Hot(colour));
            if (arena.TryGetComponent(out MatchFeedback feedback))
                feedback.BurstAt(car.Motor.Body.position, 5f, colour);
            return decoy;
        }

        /// <summary>The buggy's body, frozen: every visible mesh under the car copied under
        /// this one parent and brought into the car's own axes by matrix arithmetic, so the
        /// composition is exactly what the eye saw. Motion effects are left out.</summary>
        void Copy(VehicleActor car)
        {
            foreach (MeshRenderer source in car.GetComponentsInChildren<MeshRenderer>())
            {
                if (!source.enabled || !source.gameObject.activeInHierarchy || source.sharedMaterials.Length == 0)
                    continue;
                MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;
                string nodeName = source.name;
                if (nodeName == "Nozzle" || nodeName == "Jet" || nodeName.Contains("bubble") || nodeName.Contains("Aura"))
                    continue; // motion effects, not the buggy's body
                var copy = new GameObject(nodeName, typeof(MeshFilter), typeof(MeshRenderer));
                copy.transform.SetParent(transform, false);
                // The source's matrix relative to the car, split back into position, rotation and scale.
                Matrix4x4 local = car.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
                copy.transform.localPosition = local.GetColumn(3);
                copy.transform.localRotation = local.rotation;
                copy.transform.localScale = local.lossyScale;
                copy.GetComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer renderer = copy.GetComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                // Shadows are off, so the ghost casts none.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shown.Add(renderer);
            }
        }

        void FixedUpdate()
        {
            // Placement uses fixed time, so every peer walks the same distance per tick, whatever
            // its frame rate.
            float dt = Time.fixedDeltaTime;
            if (left <= 0f)
            {
                // While the farewell plays, the ghost keeps walking.
                if (ending && path != null)
                {
                    travelled += speed * dt;
                    Place(travelled);
                }
                return;
            }
            left -= dt;
            travelled += speed * dt;
            Vector3 before = transform.position;
            Place(travelled);
            // The velocity is taken after the floor snap, so it includes the climb.
            Velocity = (transform.position - before) / dt; // this step's real speed
            foreach (VehicleActor car in arena.Vehicles)
            {
                // The ghost bursts at the first other car found. Contact is measured to that car's
                // physics body, not its transform.
                if (car.ParticipantId == Owner) continue; // your own ghost passes around you
                if ((car.Motor.Body.position - transform.position).sqrMagnitude <
                    BurstReach * BurstReach) { Burst(true); return; }
            }
            if (left <= 0f) { Burst(false); return; }
        }

        void Update()
        {
            // Perlin flicker hides the ghost briefly while it lives. Once left reaches 0, it stays
            // shown so the dissolve can be seen.
            bool show = left <= 0f || Mathf.PerlinNoise(Time.time * 9f, Owner) > 0.12f;
            for (int i = 0; i < shown.Count; i++)
                if (shown[i] != null) shown[i].enabled = show;
        }

        /// <summary>Walks the path by <paramref name="distance"/> metres from the launch point,
        /// finding the floor beneath and turning to face the leg.</summary>
        void Place(float distance)
        {
            // If the path has a single point, the loop never runs and the ghost stays on that
            // point. Past the end, it rests on the last point.
            Vector3 point = path[path.Count - 1];
            Vector3 facing = transform.forward;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 leg = path[i] - path[i - 1];
                float length = leg.magnitude;
                // The last leg always matches, and Clamp01 stops the ghost at its end.
                if (distance <= length || i == path.Count - 1)
                {
                    // Legs of 0.01 m or less jump to their end point and keep the previous facing.
                    point = path[i - 1] + leg * (length > 0.01f ? Mathf.Clamp01(distance / length) : 1f);
                    if (length > 0.01f) facing = leg / length;
                    break;
                }
                distance -= length;
            }
            // The probe starts 4 m above the waypoint, so the ghost can follow floors that rise up
            // to 4 m above the path.
            if (Physics.Raycast(point + Vector3.up * 4f, Vector3.down, out RaycastHit hit,
                GroundProbe, groundMask, QueryTriggerInteraction.Ignore))
                point.y = hit.point.y;
            transform.position = point + Vector3.up * ride;
            Vector3 flat = Vector3.ProjectOnPlane(facing, Vector3.up);
            if (flat.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat, Vector3.up),
                    1f - Mathf.Exp(-10f * Time.fixedDeltaTime));
        }

        /// <summary>Bursts now (struck or expired). Multiple callers can reach here in one
        /// tick: the first pops it.</summary>
        public void Burst(bool struck)
        {
            // The ending flag makes every later call do nothing, so the cancel, pop and dissolve
            // run once.
            if (this == null || ending) return;
            ending = true;
            left = 0f;
            // The owner stops hiding (its Ghost effect ends) the moment the ghost does, exactly once per burst.
            if (arena != null && arena.Session != null && !arena.Session.IsMirror)
                arena.Session.CancelEffect(Owner, Cyviro.Core.EffectTags.Ghost);
            if (struck && arena != null && arena.TryGetComponent(out MatchFeedback feedback))
                feedback.Pop(transform.position, colour, onCar: true);
            // A struck ghost goes quickly; an expiring one more slowly.
            CarDissolve.Away(this, struck ? 0.25f : 0.5f, Hot(colour), () => Destroy(gameObject));
        }

        /// <summary>Bloom-hot version of the player's colour, so the ghost reads in the dark.</summary>
        static Color Hot(Color colour)
        {
            // The largest channel is scaled to 1: (0.5, 0.25, 0) becomes (1, 0.5, 0). Black stays
            // black.
            return colour / Mathf.Max(0.01f, colour.maxColorComponent);
        }
    }
}
