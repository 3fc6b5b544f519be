/*
 * Generates reproducible pseudo-random numbers from a 64-bit seed and builds float, integer,
 * choice, direction and distribution helpers on NextULong. Every helper draws from the same state,
 * so the number and order of calls decide every later value; Fork and For create separate streams
 * from a seed and a name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Core
{
    /// <summary>
    /// Deterministic generator. xoshiro256** seeded through SplitMix, so players on
    /// different machines grow the same village and stone stairs.
    /// </summary>
    public sealed class Rng
    {
        ulong _s0, _s1, _s2, _s3;

        public Rng(ulong seed)
        {
            // Each state word comes from the previous one through SplitMix, spreading a small seed
            // over all 256 bits.
            _s0 = Hash.SplitMix(seed);
            _s1 = Hash.SplitMix(_s0);
            _s2 = Hash.SplitMix(_s1);
            _s3 = Hash.SplitMix(_s2);
        }

        /// <summary>A child generator seeded from the parent's next value and a stream name.</summary>
        public Rng Fork(string stream) => new Rng(Hash.Mix(NextULong(), stream));

        public static Rng For(ulong seed, string stream) => new Rng(Hash.Mix(seed, stream));

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong NextULong()
        {
            ulong result = Rotl(_s1 * 5, 7) * 9;
            ulong t = _s1 << 17;
            _s2 ^= _s0;
            _s3 ^= _s1;
            _s1 ^= _s2;
            _s0 ^= _s3;
            _s2 ^= t;
            _s3 = Rotl(_s3, 45);
            return result;
        }

        /// <summary>
        /// Keeps the top 24 bits, which a float holds exactly, so the result lies in [0, 1) and
        /// never reaches 1.
        /// </summary>
        public float Value() => (NextULong() >> 40) * (1f / (1 << 24));
        public float Range(float a, float b) => a + (b - a) * Value();

        public int Range(int a, int bExclusive) =>
            bExclusive <= a ? a : a + (int)(NextULong() % (ulong)(bExclusive - a));

        public bool Chance(float p) => Value() < p;
        public float Sign() => Value() < 0.5f ? -1f : 1f;
        public T Pick<T>(T[] items) => items[Range(0, items.Length)];
        public T Pick<T>(IList<T> items) => items[Range(0, items.Count)];

        public Vector2 InCircle(float r)
        {
            float a = Range(0f, Mathf.PI * 2f);
            // The square root spreads points evenly over the disc area instead of bunching them at
            // the centre.
            float d = Mathf.Sqrt(Value()) * r;
            return new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d);
        }

        /// <summary>
        /// Three uniforms summed and centred give a bell shape with standard deviation sigma,
        /// bounded to ±3·sigma.
        /// </summary>
        public float Gauss(float sigma) => (Value() + Value() + Value() - 1.5f) * 2f * sigma;
        public Quaternion Yaw() => Quaternion.Euler(0, Range(0f, 360f), 0);

        public int Weighted(float[] weights)
        {
            float total = 0;
            foreach (var w in weights) total += Mathf.Max(0f, w);
            // Negative weights count as zero. For {1, 3} and Value 0.5, pick starts at 2, falls to
            // 1, then to -2, returning 1.
            float pick = Value() * total;
            for (int i = 0; i < weights.Length; i++)
            {
                pick -= Mathf.Max(0f, weights[i]);
                if (pick <= 0) return i;
            }
            // Reached when rounding leaves pick above zero; an empty array returns -1.
            return weights.Length - 1;
        }
    }
}
