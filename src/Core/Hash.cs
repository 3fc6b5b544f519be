/*
 * String hashing and bit mixing: Fnv1a64 turns text into 64 bits, SplitMix scrambles them, and Mix
 * chains both. Running folds values in one at a time, so order changes the result.
 */
using System;

namespace SakuraSanctuary.Core;

public static class Hash
{
    public static ulong Fnv1a64(string s)
    {
        ulong h = 14695981039346656037UL;
        // Hashes each UTF-16 char whole, not its UTF-8 bytes.
        foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
        return h;
    }

    public static ulong SplitMix(ulong x)
    {
        x += 0x9E3779B97F4A7C15UL;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
        return x ^ (x >> 31);
    }

    public static ulong Mix(ulong a, ulong b, ulong c = 0UL) => SplitMix(SplitMix(a ^ SplitMix(b)) ^ c);

    public static ulong Mix(ulong a, string b) => Mix(a, Fnv1a64(b));

    // Running hash: each Add mixes one value into the chain, in order.
    public sealed class Running
    {
        public ulong Value = 1469598103934665603UL;
        public void Add(ulong v) => Value = Mix(Value, v);
        /// <summary>
        /// Casting through uint zero-extends, so -1 is added as 0xFFFFFFFF and not sign-extended.
        /// </summary>
        public void Add(int v) => Add((ulong)(uint)v);
        public void Add(string s) => Add(Fnv1a64(s));
        /// <summary>
        /// Floats are hashed by their bit pattern, so 0 and -0 give different values.
        /// </summary>
        public void Add(float f) => Add((ulong)(uint)BitConverter.SingleToInt32Bits(f));
    }
}
