using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The streaks a fast car's tail lamps leave: trail renderers parented to the car, one per
    /// lamp, or one at each end of a lamp bar.
    /// </summary>
    public static class LightTrails
    {
        const float TrailSeconds = 0.3f;
        const float Width = 0.16f;
        const float FromTopSpeed = 0.45f;
        const float WideLamp = 0.8f;
        const float LampEnd = 0.12f;

        /// <summary>
        /// A look with no light trail material gets no trails, so callers ask this before Attach.
        /// </summary>
        public static bool For(WorldLook look) => look != null && look.LightTrail != null;

        /// <summary>
        /// Lays a trail for every tail lamp of the car; where the part is wider than a lamp the
        /// bar gets two, one at each end. Returns them, stopped; Update tells them when to run.
        /// </summary>
        public static TrailRenderer[] Attach(Transform car, IReadOnlyList<Renderer> tails, Material material)
        {
            var trails = new List<TrailRenderer>();
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            foreach (var tail in tails)
            {
                if (tail == null) continue;
                // The lamp's centre is taken in the car's own space, so the trail keeps its place
                // on the car as it turns.
                Vector3 at = car.InverseTransformPoint(tail.bounds.center);
                (float from, float to) = Across(car, tail);
                // Lamps wider than 0.8 m across the car are taken as a bar: its two trails sit
                // 0.12 m in from each end, so a 1.4 m bar spans from -0.7 to 0.7 and gets trails
                // at -0.58 and 0.58.
                if (to - from > WideLamp)
                {
                    One(new Vector3(from + LampEnd, at.y, at.z));
                    One(new Vector3(to - LampEnd, at.y, at.z));
                }
                else One(at);
            }
            return trails.ToArray();

            (float from, float to) Across(Transform car, Renderer lamp)
            {
                Bounds box = lamp.localBounds;
                float from = float.MaxValue, to = float.MinValue;
                // All eight corners of the lamp's local box are put through its and the car's
                // transforms, so a lamp rotated or scaled against the car still gives its true
                // span along the car's x.
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1));
                    float along = car.InverseTransformPoint(lamp.transform.TransformPoint(point)).x;
                    from = Mathf.Min(from, along);
                    to = Mathf.Max(to, along);
                }
                return (from, to);
            }

            void One(Vector3 at)
            {
                var stream = new GameObject("Light trail", typeof(TrailRenderer));
                // Keeping the local position (false) lets the next line set it in the car's space.
                stream.transform.SetParent(car, false);
                stream.transform.localPosition = at;
                var trail = stream.GetComponent<TrailRenderer>();
                trail.sharedMaterial = material;
                trail.time = TrailSeconds;
                trail.widthMultiplier = Width;
                // Together with the fade gradient the trail thins and clears toward its tail over
                // its 0.3 seconds.
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                trail.colorGradient = fade;
                trail.minVertexDistance = 0.5f;
                trail.alignment = LineAlignment.View;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                // Trails start off so a car standing still or slow leaves nothing; Update turns
                // them on.
                trail.emitting = false;
                trails.Add(trail);
            }
        }

        /// <summary>Runs the trails while the car is faster than this share of its top speed.</summary>
        public static void Update(TrailRenderer[] trails, float speed, float topSpeed)
        {
            // A car must pass 45 percent of its top speed to trail: at a top speed of 40 that is
            // anything over 18.
            bool fast = speed > topSpeed * FromTopSpeed;
            foreach (var trail in trails)
                if (trail != null && trail.emitting != fast) trail.emitting = fast;
        }
    }
}
