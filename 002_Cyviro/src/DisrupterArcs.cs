using System;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The Disrupter's electricity: static arcs between the owner and everything the laser
    /// caught, and a crackling crawl wrapping the owner's own car. A fixed pool of
    /// LineRenderers, nothing allocated at play, each arc jittering every few hundredths of
    /// a second.
    /// </summary>
    public sealed class DisrupterArcs
    {
        const int PoolSize = 16, Points = 12;
        const float StrikeSeconds = 0.5f, StrikeWidth = 0.22f, Stray = 0.12f, MaxStray = 2.4f;
        const float CrawlSeconds = 0.09f, CrawlWidth = 0.07f, CrawlEvery = 0.12f, JitterSeconds = 0.04f;
        const float Lift = 0.6f; // metres above each car's floor origin

        struct Arc
        {
            public LineRenderer Line;
            public Transform From, To;
            public Vector3 FromLocal, ToLocal;
            public Vector2[] Offsets;
            public float Age, Life, Width, NextJitter, Flicker;
        }

        /// <summary>
        /// Each Arc is a struct, so every access goes through ref to change the pooled slot itself.
        /// </summary>
        readonly Arc[] arcs = new Arc[PoolSize];
        int next;
        readonly Vector3[] path = new Vector3[Points];
        /// <summary>
        /// Fixed seed: the same sequence of Strike and Crawl calls gives the same bolt shapes.
        /// </summary>
        readonly System.Random random = new System.Random(4507);

        public DisrupterArcs(Transform parent, Material material)
        {
            // Width runs 0.35 at the ends and 1 at the middle, and widthMultiplier scales it.
            var thinning = new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.35f));
            for (int i = 0; i < PoolSize; i++)
            {
                LineRenderer line = new GameObject("Disrupter arc", typeof(LineRenderer)).GetComponent<LineRenderer>();
                line.transform.SetParent(parent, false);
                line.sharedMaterial = material;
                line.positionCount = Points;
                line.useWorldSpace = true;
                line.widthCurve = thinning; // thinner toward the ends
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                line.gameObject.SetActive(false);
                arcs[i] = new Arc { Line = line, Offsets = new Vector2[Points], Life = -1f };
            }
        }

        /// <summary>The striking arc: from the owner to a caught car, for half a second.</summary>
        public void Strike(Transform user, Transform caught)
        {
            Start(user, Vector3.up * Lift, caught, Vector3.up * Lift, StrikeSeconds, StrikeWidth);
        }

        /// <summary>One crawling arc across the owner's own body.</summary>
        public void Crawl(Transform car, Bounds body)
        {
            // OnBody is called twice, so the two ends usually fall on different points of the
            // body.
            Start(car, OnBody(body), car, OnBody(body), CrawlSeconds, CrawlWidth); // both ends local: moves with the car
        }

        /// <summary>The wait before the next crawl, jittered so the wrap never reads as metronomed.</summary>
        public float NextCrawl()
        {
            // Spread is 0.6 to 1.4 times 0.12 s, so a crawl comes every 0.072 to 0.168 s.
            return CrawlEvery * (0.6f + 0.8f * (float)random.NextDouble());
        }

        public void Update(float dt)
        {
            for (int i = 0; i < PoolSize; i++)
            {
                ref Arc arc = ref arcs[i];
                // Life below 0 marks a free slot.
                if (arc.Life < 0f) continue;
                arc.Age += dt;
                // If either end's transform is destroyed, the arc ends early.
                if (arc.Age >= arc.Life || arc.From == null || arc.To == null)
                {
                    arc.Life = -1f;
                    arc.Line.gameObject.SetActive(false);
                    continue;
                }
                if (arc.Age >= arc.NextJitter) Fork(ref arc);
                Vector3 from = arc.From.TransformPoint(arc.FromLocal);
                Vector3 to = arc.To.TransformPoint(arc.ToLocal);
                // Stray is 0.12 times the distance, capped at 2.4. A 10 m strike wanders 1.2 m,
                // and anything past 20 m wanders 2.4 m.
                Path(from, to, arc.Offsets, Mathf.Min(MaxStray, Stray * Vector3.Distance(from, to)), path);
                arc.Line.SetPositions(path);
                // Width falls off with sqrt(1 - age/life): it stays full longer and then drops
                // fast at the end.
                arc.Line.widthMultiplier = arc.Width * arc.Flicker * Mathf.Sqrt(1f - arc.Age / arc.Life);
            }
        }

        /// <summary>
        /// A bolt from <paramref name="a"/> to <paramref name="b"/>: straight line, with each
        /// interior point wandering off it by <paramref name="offsets"/> (unit scale), thrown
        /// across the path and eased to nothing at both ends — electricity that always arrives,
        /// and never floats off an end.
        /// </summary>
        public static void Path(Vector3 a, Vector3 b, Vector2[] offsets, float stray, Vector3[] output)
        {
            Vector3 axis = b - a;
            // If a and b coincide, a fallback axis prevents NaN.
            Vector3 along = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(along, Vector3.up);
            // For vertical bolts, the cross with up vanishes, so world right is used instead.
            across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
            Vector3 other = Vector3.Cross(across, along);
            for (int i = 0, last = output.Length - 1; i <= last; i++)
            {
                float t = (float)i / last;
                // Sin(πt) is zero at both ends, so the endpoints always sit exactly on a and b.
                float weight = Mathf.Sin(Mathf.PI * t) * stray;
                output[i] = a + axis * t + (across * offsets[i].x + other * offsets[i].y) * weight;
            }
        }

        void Start(Transform from, Vector3 fromLocal, Transform to, Vector3 toLocal, float life, float width)
        {
            // Round-robin slots: a 17th arc overwrites the oldest one, even if it is still live.
            ref Arc arc = ref arcs[next++ % PoolSize];
            arc.From = from;
            arc.To = to;
            arc.FromLocal = fromLocal;
            arc.ToLocal = toLocal;
            arc.Age = 0f;
            arc.Life = life;
            arc.Width = width;
            Fork(ref arc);
            arc.Line.gameObject.SetActive(true);
        }

        /// <summary>A fresh wander for the arc's interior, and the occasional dimmer flash.</summary>
        void Fork(ref Arc arc)
        {
            for (int i = 0; i < arc.Offsets.Length; i++)
                arc.Offsets[i] = new Vector2((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f);
            arc.Flicker = random.NextDouble() < 0.2 ? 0.35f : 1f;
            arc.NextJitter = arc.Age + JitterSeconds;
        }

        /// <summary>A random point within the body's upper half.</summary>
        Vector3 OnBody(Bounds body)
        {
            Vector3 extents = body.extents;
            return body.center + new Vector3(extents.x * ((float)random.NextDouble() * 2f - 1f),
                extents.y * (float)random.NextDouble(), extents.z * ((float)random.NextDouble() * 2f - 1f));
        }
    }
}
