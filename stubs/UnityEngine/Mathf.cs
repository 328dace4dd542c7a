// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;

namespace UnityEngine
{
    // Single-precision math helpers.
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);

        // True when a and b differ by no more than a small relative (or tiny absolute) amount.
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);

        // Halves round to the even neighbour, as Math.Round does by default.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        // 1 for zero and positive values, -1 for negative ones.
        public static float Sign(float f) => f >= 0f ? 1f : -1f;

        public static float Clamp(float value, float min, float max) =>
            value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) =>
            value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        // The largest / smallest of the values; 0 when there are none.
        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0f;
            float result = values[0];
            for (int i = 1; i < values.Length; i++) result = Max(result, values[i]);
            return result;
        }

        public static float Min(params float[] values)
        {
            if (values.Length == 0) return 0f;
            float result = values[0];
            for (int i = 1; i < values.Length; i++) result = Min(result, values[i]);
            return result;
        }

        // t is clamped to [0, 1].
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        // Steps current towards target by at most maxDelta without overshooting.
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Sign(target - current) * maxDelta;
        }

        // Wraps t into [0, length).
        public static float Repeat(float t, float length) =>
            Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        // Interpolates with a curve that eases in and out; t is clamped to [0, 1].
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }
}
