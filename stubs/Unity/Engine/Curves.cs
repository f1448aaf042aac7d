// Stand-in for Unity: AnimationCurve (Hermite keys, Evaluate) and Gradient (colour and alpha keys, Evaluate).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Keyframe
    {
        public Keyframe(float t, float v) : this(t, v, 0, 0) { }
        public Keyframe(float t, float v, float i, float o) { time = t; value = v; inTangent = i; outTangent = o; }
        public float time { get; set; } public float value { get; set; } public float inTangent { get; set; } public float outTangent { get; set; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        readonly List<Keyframe> list = new();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] k) { keys = k; }
        public Keyframe[] keys
        {
            get => list.ToArray();
            set { list.Clear(); if (value != null) list.AddRange(value); list.Sort((a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => list.Count;
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        public float Evaluate(float t)
        {
            if (list.Count == 0) return 0f;
            // This stub ignores preWrapMode and postWrapMode and holds the end values outside the
            // key range, while Unity loops or ping-pongs there when those modes ask for it.
            if (list.Count == 1 || t <= list[0].time) return list[0].value;
            if (t >= list[^1].time) return list[^1].value;
            int i = 1;
            while (list[i].time < t) i++;
            Keyframe a = list[i - 1], b = list[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public int AddKey(float t, float v) => AddKey(new Keyframe(t, v));
        public int AddKey(Keyframe k)
        {
            foreach (var existing in list) if (existing.time == k.time) return -1;
            int i = 0;
            while (i < list.Count && list[i].time < k.time) i++;
            list.Insert(i, k);
            return i;
        }

        public static AnimationCurve Linear(float a, float b, float c, float d)
        {
            float slope = c == a ? 0 : (d - b) / (c - a);
            return new AnimationCurve(new Keyframe(a, b, 0, slope), new Keyframe(c, d, slope, 0));
        }
        public static AnimationCurve EaseInOut(float a, float b, float c, float d) => new(new Keyframe(a, b, 0, 0), new Keyframe(c, d, 0, 0));
        public static AnimationCurve Constant(float a, float b, float v) => new(new Keyframe(a, v, 0, 0), new Keyframe(b, v, 0, 0));
    }

    public partial struct GradientColorKey
    {
        public GradientColorKey(Color c, float t) { color = c; time = t; }
        public Color color; public float time;
    }

    public partial struct GradientAlphaKey
    {
        public GradientAlphaKey(float a, float t) { alpha = a; time = t; }
        public float alpha; public float time;
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] colors = { new(Color.white, 0), new(Color.white, 1) };
        GradientAlphaKey[] alphas = { new(1, 0), new(1, 1) };
        public Gradient() { }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = keys == null ? Array.Empty<T>() : (T[])keys.Clone();
            Array.Sort(copy, (x, y) => time(x).CompareTo(time(y)));
            return copy;
        }

        public Color Evaluate(float t)
        {
            Color c = Blend(colors, t, k => k.time, k => k.color, Color.white);
            c.a = Blend(alphas, t, k => k.time, k => new Color(k.alpha, 0, 0), Color.white).r;
            return c;
        }

        Color Blend<T>(T[] keys, float t, Func<T, float> time, Func<T, Color> value, Color none)
        {
            if (keys.Length == 0) return none;
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > time(keys[i])) continue;
                if (mode == GradientMode.Fixed) return value(keys[i]);
                float span = time(keys[i]) - time(keys[i - 1]);
                return Color.LerpUnclamped(value(keys[i - 1]), value(keys[i]), span > 0 ? (t - time(keys[i - 1])) / span : 1f);
            }
            return value(keys[^1]);
        }
    }
}
