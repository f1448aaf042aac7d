// Stand-in for Unity: Time, advanced by the player loop with the frame time the start gives (or captureDeltaTime);
// realtimeSinceStartup is the wall clock.
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        static double now, unscaledNow, fixedNow, levelLoadedAt;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static float delta, unscaledDelta, smoothDelta = 1f / 60f;
        static int frames;
        static bool inFixed;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            get => captureDeltaTime > 0 ? (int)Math.Round(1f / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }

        public static float time => (float)(inFixed ? fixedNow : now);
        public static double timeAsDouble => inFixed ? fixedNow : now;
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float unscaledTime => (float)unscaledNow;
        public static double unscaledTimeAsDouble => unscaledNow;
        public static float fixedTime => (float)fixedNow;
        public static double fixedTimeAsDouble => fixedNow;
        public static float fixedUnscaledDeltaTime => timeScale > 0 ? fixedDeltaTime / timeScale : fixedDeltaTime;
        public static bool inFixedTimeStep => inFixed;
        public static int frameCount => frames;
        public static float smoothDeltaTime => smoothDelta;
        /// <summary>The wall clock, as in Unity (waits on it last real seconds); game and unscaled time follow the fixed frame time.</summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => (float)(now - levelLoadedAt);

        internal static void BeginFrame(float dt)
        {
            float step = captureDeltaTime > 0 ? captureDeltaTime : dt;
            unscaledDelta = step;
            unscaledNow += step;
            delta = Math.Min(step, maximumDeltaTime) * timeScale;
            now += delta;
            smoothDelta += (delta - smoothDelta) * 0.2f;
        }
        internal static void EndFrame() => frames++;
        internal static void BeginFixedStep() { fixedNow += fixedDeltaTime; inFixed = true; }
        internal static void EndFixedStep() => inFixed = false;
        internal static void LevelLoaded() => levelLoadedAt = now;
    }
}
