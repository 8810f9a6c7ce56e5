// A stand-in for the Unity engine: Mathf and Random, computed for real.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Round(float f) => MathF.Round(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Clamp(float value, float min, float max) => MathF.Max(min, MathF.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    /// <summary>
    /// One shared generator, so the same InitState seed gives the same sequence.
    /// </summary>
    public static class Random
    {
        private static System.Random _generator = new System.Random();

        public static void InitState(int seed)
        {
            _generator = new System.Random(seed);
        }

        /// <summary>
        /// A number from 0 to 1.
        /// </summary>
        public static float value => (float)_generator.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>
        /// A point drawn evenly from the sphere of radius 1.
        /// </summary>
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0, 2 * Mathf.PI);
                float r = MathF.Sqrt(1 - z * z);
                return new Vector3(r * MathF.Cos(angle), r * MathF.Sin(angle), z);
            }
        }
    }
}
