// Stand-in for the engine's Random: one seedable generator (xorshift128) for ranges, values and unit shapes.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0, s1, s2, s3;

        // A fixed start, so runs repeat; the world seeds it with InitState.
        static Random() { InitState(0); }

        /// <summary>
        /// Unity seeds its generator randomly when the app starts, so its sequences differ between
        /// runs unless InitState is called; this stub's static constructor always starts from seed
        /// 0.
        /// </summary>
        public static void InitState(int seed)
        {
            unchecked
            {
                s0 = (uint)seed;
                s1 = s0 * 1812433253u + 1u;
                s2 = s1 * 1812433253u + 1u;
                s3 = s2 * 1812433253u + 1u;
                if ((s0 | s1 | s2 | s3) == 0) s3 = 1;
            }
        }

        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFF) / 8388607f;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            uint span = (uint)(maxExclusive - minInclusive);
            return minInclusive + (int)(Next() % span);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f;
                float r = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = value * Mathf.PI * 2f;
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3((float)Math.Cos(angle) * r, (float)Math.Sin(angle) * r, z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
    }
}
