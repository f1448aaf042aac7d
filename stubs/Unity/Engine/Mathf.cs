// Stand-in for Unity: Mathf helpers and the seeded Random generator.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float PI = 3.14159265f; public const float Infinity = float.PositiveInfinity; public const float NegativeInfinity = float.NegativeInfinity;
        public const float Deg2Rad = 0.0174532924f; public const float Rad2Deg = 57.29578f; public static readonly float Epsilon = float.Epsilon;

        public static ushort FloatToHalf(float v) => BitConverter.HalfToUInt16Bits((Half)v);
        public static float HalfToFloat(ushort v) => (float)BitConverter.UInt16BitsToHalf(v);
        public static float Sin(float f) => MathF.Sin(f); public static float Cos(float f) => MathF.Cos(f); public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f); public static float Acos(float f) => MathF.Acos(f); public static float Atan(float f) => MathF.Atan(f); public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f); public static float Abs(float f) => MathF.Abs(f); public static int Abs(int f) => Math.Abs(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p); public static float Exp(float f) => MathF.Exp(f);
        public static float Log(float f) => MathF.Log(f); public static float Log(float f, float b) => MathF.Log(f, b); public static float Log10(float f) => MathF.Log10(f);
        public static float Min(float a, float b) => a < b ? a : b; public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (float x in v) if (x < m) m = x; return m; }
        public static int Min(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (int x in v) if (x < m) m = x; return m; }
        public static float Max(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (float x in v) if (x > m) m = x; return m; }
        public static int Max(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (int x in v) if (x > m) m = x; return m; }
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float LerpAngle(float a, float b, float t)
        {
            float d = Repeat(b - a, 360f);
            if (d > 180f) d -= 360f;
            return a + d * Clamp01(t);
        }
        public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return b * t + a * (1f - t); }
        public static float SmoothDamp(float a, float b, ref float v, float t) => SmoothDamp(a, b, ref v, t, float.PositiveInfinity, Time.deltaTime);
        public static float SmoothDamp(float a, float b, ref float v, float t, float m, float dt)
        {
            // Critically damped spring (second-order approximation of the exponential).
            t = Max(0.0001f, t);
            float omega = 2f / t, x = omega * dt;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = a - b, target = b;
            float maxChange = m * t;
            change = Clamp(change, -maxChange, maxChange);
            b = a - change;
            float temp = (v + omega * change) * dt;
            v = (v - omega * temp) * exp;
            float output = b + (change + temp) * exp;
            if (target - a > 0f == output > target) { output = target; v = dt > 0 ? (output - target) / dt : 0; }
            return output;
        }
        public static float SmoothDampAngle(float a, float b, ref float v, float t) => SmoothDamp(a, a + DeltaAngle(a, b), ref v, t);
        public static float SmoothDampAngle(float a, float b, ref float v, float t, float m, float dt) => SmoothDamp(a, a + DeltaAngle(a, b), ref v, t, m, dt);
        public static float MoveTowards(float a, float b, float d) => Abs(b - a) <= d ? b : a + MathF.Sign(b - a) * d;
        public static float MoveTowardsAngle(float a, float b, float d)
        {
            float delta = DeltaAngle(a, b);
            if (-d < delta && delta < d) return b;
            return MoveTowards(a, a + delta, d);
        }
        public static float DeltaAngle(float a, float b)
        {
            float d = Repeat(b - a, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float Repeat(float t, float l) => Clamp(t - MathF.Floor(t / l) * l, 0f, l);
        public static float PingPong(float t, float l) { t = Repeat(t, l * 2f); return l - Abs(t - l); }
        public static float Floor(float f) => MathF.Floor(f); public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Ceil(float f) => MathF.Ceiling(f); public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static float Round(float f) => MathF.Round(f); public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);

        /// <summary>
        /// This hash and these four gradient directions are not Unity's, so the same coordinates
        /// give other values than Unity's PerlinNoise. Anything tuned on Unity's noise will come
        /// out differently.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = FloorToInt(x), yi = FloorToInt(y);
            float xf = x - xi, yf = y - yi;
            float u = Fade(xf), v = Fade(yf);
            float n00 = Grad(Hash(xi, yi), xf, yf), n10 = Grad(Hash(xi + 1, yi), xf - 1, yf);
            float n01 = Grad(Hash(xi, yi + 1), xf, yf - 1), n11 = Grad(Hash(xi + 1, yi + 1), xf - 1, yf - 1);
            float n = LerpUnclamped(LerpUnclamped(n00, n10, u), LerpUnclamped(n01, n11, u), v);
            return Clamp01(n * 0.5f + 0.5f);
        }
        public static float PerlinNoise1D(float x) => PerlinNoise(x, 0.5f);
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static int Hash(int x, int y) { unchecked { uint h = (uint)x * 374761393u + (uint)y * 668265263u; h = (h ^ (h >> 13)) * 1274126177u; return (int)(h ^ (h >> 16)); } }
        static float Grad(int h, float x, float y) => (h & 3) switch { 0 => x + y, 1 => -x + y, 2 => x - y, _ => -x - y };

        public static bool IsPowerOfTwo(int v) => v > 0 && (v & (v - 1)) == 0;
        public static int NextPowerOfTwo(int v) { if (v <= 0) return 0; int p = 1; while (p < v) p <<= 1; return p; }
        public static int ClosestPowerOfTwo(int v) { int n = NextPowerOfTwo(v), p = n >> 1; return p > 0 && v - p < n - v ? p : n; }
        public static float GammaToLinearSpace(float v) => v <= 0.04045f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
        public static float LinearToGammaSpace(float v) => v <= 0.0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 1f / 2.4f) - 0.055f;
    }

    public static partial class Random
    {
        /// <summary>
        /// The generator starts from seed 1 on every run, so values repeat between runs unless
        /// InitState is called. Unity seeds from a varying value at startup, and even with the same
        /// seed its sequence differs from System.Random's.
        /// </summary>
        static System.Random rng = new(1);

        public static void InitState(int s) => rng = new System.Random(s);
        /// <summary>
        /// NextDouble never reaches 1, so value lies in [0, 1) and the float Range below never
        /// returns b. Unity's value and float Range include both ends.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => b <= a ? a : rng.Next(a, b);
        public static Vector2 insideUnitCircle
        {
            get { float a = value * 2f * MathF.PI, r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); }
        }
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = value * 2f * MathF.PI, r = MathF.Sqrt(1f - z * z); return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
        public static Quaternion rotation
        {
            get { var q = new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); return q.normalized; }
        }
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }
}
