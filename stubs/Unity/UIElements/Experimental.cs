// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements.Experimental): value animations. Start
// runs an animation on the element's schedule: each panel update it calls back with the value
// eased from one end to the other over the duration, then calls OnCompleted.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements.Experimental
{
    public partial interface ITransitionAnimations
    {
        ValueAnimation<float> Start(float a, float b, int ms, Action<VisualElement, float> cb); ValueAnimation<Vector3> Start(Vector3 a, Vector3 b, int ms, Action<VisualElement, Vector3> cb); ValueAnimation<Color> Start(Color a, Color b, int ms, Action<VisualElement, Color> cb); ValueAnimation<StyleValues> Start(StyleValues to, int ms); ValueAnimation<Rect> Layout(Rect r, int ms); ValueAnimation<float> Start(Func<VisualElement, float> f, float to, int ms, Action<VisualElement, float> cb);
    }

    sealed class TransitionAnimations : ITransitionAnimations
    {
        readonly VisualElement e;
        internal TransitionAnimations(VisualElement e) { this.e = e; }

        static float Mix(float a, float b, float t) => a + (b - a) * t;

        public ValueAnimation<float> Start(float a, float b, int ms, Action<VisualElement, float> cb) => Run(a, b, ms, Mix, cb);
        public ValueAnimation<Vector3> Start(Vector3 a, Vector3 b, int ms, Action<VisualElement, Vector3> cb) => Run(a, b, ms, (x, y, t) => new Vector3(Mix(x.x, y.x, t), Mix(x.y, y.y, t), Mix(x.z, y.z, t)), cb);
        public ValueAnimation<Color> Start(Color a, Color b, int ms, Action<VisualElement, Color> cb) => Run(a, b, ms, (x, y, t) => new Color(Mix(x.r, y.r, t), Mix(x.g, y.g, t), Mix(x.b, y.b, t), Mix(x.a, y.a, t)), cb);
        public ValueAnimation<float> Start(Func<VisualElement, float> f, float to, int ms, Action<VisualElement, float> cb) => Run(f(e), to, ms, Mix, cb);

        public ValueAnimation<StyleValues> Start(StyleValues to, int ms)
        {
            var r = e.resolvedStyle;
            var from = new StyleValues { top = r.top, left = r.left, width = r.width, height = r.height, right = r.right, bottom = r.bottom, opacity = r.opacity, color = r.color, backgroundColor = r.backgroundColor, borderColor = r.borderTopColor };
            return Run(from, to, ms, StyleValues.Mix, (el, v) => v.ApplyTo(el, to));
        }

        public ValueAnimation<Rect> Layout(Rect r, int ms)
        {
            var from = e.layout;
            return Run(from, r, ms, (x, y, t) => new Rect(Mix(x.x, y.x, t), Mix(x.y, y.y, t), Mix(x.width, y.width, t), Mix(x.height, y.height, t)), (el, v) =>
            {
                el.style.left = v.x; el.style.top = v.y; el.style.width = v.width; el.style.height = v.height;
            });
        }

        ValueAnimation<T> Run<T>(T a, T b, int ms, Func<T, T, float, T> mix, Action<VisualElement, T> cb)
        {
            var animation = new ValueAnimation<T>(e, a, b, mix, cb) { durationMs = ms };
            animation.Start();
            return animation;
        }
    }

    public partial class ValueAnimation<T>
    {
        readonly VisualElement element;
        readonly T from, to;
        readonly Func<T, T, float, T> mix;
        readonly Action<VisualElement, T> callback;
        Action completed;
        IVisualElementScheduledItem ticks;
        long startedAt;

        public ValueAnimation() {}
        internal ValueAnimation(VisualElement e, T a, T b, Func<T, T, float, T> m, Action<VisualElement, T> cb)
        {
            element = e; from = a; to = b; mix = m; callback = cb;
            easingCurve = Easing.OutQuad;
        }

        public ValueAnimation<T> Ease(Func<float, float> e) { easingCurve = e; return this; }
        public ValueAnimation<T> OnCompleted(Action a) { completed = a; return this; }
        public ValueAnimation<T> KeepAlive() { autoRecycle = false; return this; }

        public void Start()
        {
            startedAt = Scheduler.Now;
            isRunning = true;
            ticks?.Pause();
            ticks = element.schedule.Execute(Step).Every(0);
        }

        public void Stop()
        {
            if (!isRunning) return;
            isRunning = false;
            ticks?.Pause();
            completed?.Invoke();
        }

        public void Recycle() => ticks?.Pause();
        public bool isRunning { get; private set; }
        public int durationMs { get; set; } = 400;
        public Func<float, float> easingCurve { get; set; }
        /// <summary>
        /// The stub stores this flag but never reads it, so a finished animation is not returned to
        /// a pool, unlike Unity, which recycles it after completion when this is true.
        /// </summary>
        public bool autoRecycle { get; set; } = true;

        void Step()
        {
            if (!isRunning) return;
            float t = durationMs > 0 ? Math.Min(1f, (Scheduler.Now - startedAt) / (float)durationMs) : 1f;
            callback?.Invoke(element, mix(from, to, (easingCurve ?? Easing.Linear)(t)));
            if (t >= 1f) Stop();
        }
    }

    public partial struct StyleValues
    {
        public float top, left, width, height, right, bottom, opacity; public Color color, backgroundColor, borderColor;

        internal static StyleValues Mix(StyleValues a, StyleValues b, float t)
        {
            float M(float x, float y) => x + (y - x) * t;
            Color C(Color x, Color y) => new Color(M(x.r, y.r), M(x.g, y.g), M(x.b, y.b), M(x.a, y.a));
            return new StyleValues { top = M(a.top, b.top), left = M(a.left, b.left), width = M(a.width, b.width), height = M(a.height, b.height), right = M(a.right, b.right), bottom = M(a.bottom, b.bottom), opacity = M(a.opacity, b.opacity), color = C(a.color, b.color), backgroundColor = C(a.backgroundColor, b.backgroundColor), borderColor = C(a.borderColor, b.borderColor) };
        }

        /// <summary>
        /// The target argument is never read and every field is written, so a property left unset
        /// in the target animates towards zero (opacity 0, clear colours), unlike Unity, whose
        /// StyleValues animates only the properties set on it.
        /// </summary>
        internal void ApplyTo(VisualElement e, StyleValues target)
        {
            var s = e.style;
            s.top = top; s.left = left; s.width = width; s.height = height; s.right = right; s.bottom = bottom; s.opacity = opacity;
            s.color = color; s.backgroundColor = backgroundColor;
            s.borderTopColor = s.borderBottomColor = s.borderLeftColor = s.borderRightColor = borderColor;
        }
    }

    /// <summary>Easing curves over t in [0, 1].</summary>
    public static partial class Easing
    {
        const float Pi = (float)Math.PI;
        public static float Linear(float t) => t;
        public static float InQuad(float t) => t * t;
        public static float OutQuad(float t) => t * (2 - t);
        public static float InOutQuad(float t) => t < 0.5f ? 2 * t * t : -1 + (4 - 2 * t) * t;
        public static float OutCubic(float t) { float u = t - 1; return u * u * u + 1; }
        public static float InCubic(float t) => t * t * t;
        public static float InOutCubic(float t) => t < 0.5f ? 4 * t * t * t : (t - 1) * (2 * t - 2) * (2 * t - 2) + 1;
        public static float OutBack(float t) { const float s = 1.70158f; float u = t - 1; return u * u * ((s + 1) * u + s) + 1; }
        public static float OutSine(float t) => (float)Math.Sin(t * Pi / 2);
        public static float InOutSine(float t) => -((float)Math.Cos(Pi * t) - 1) / 2;

        public static float OutBounce(float t)
        {
            if (t < 1 / 2.75f) return 7.5625f * t * t;
            if (t < 2 / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f;
            return 7.5625f * t * t + 0.984375f;
        }

        public static float OutElastic(float t) => t <= 0 ? 0 : t >= 1 ? 1 : (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1);
    }
}
