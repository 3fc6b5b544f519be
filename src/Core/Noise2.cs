/*
 * Produces seeded 2D gradient noise from a shuffled permutation table and sixteen fixed unit
 * gradients, then layers octaves of it into fractal and ridged variants. The constructor builds
 * the table once from Rng; Sample, Fbm and Ridged only read it, and the gradient tables are shared
 * by all instances.
 */
using System;

namespace SakuraSanctuary.Core
{
    /// <summary>Deterministic 2D noise. Pure C#, no Unity calls, bit-identical everywhere.</summary>
    public sealed class Noise2
    {
        /// <summary>
        /// Holds the shuffled 0..255 permutation twice, so a hashed index up to 511 needs no second
        /// wrap.
        /// </summary>
        private readonly int[] _perm = new int[512];

        private static readonly float[] Gx, Gy;
        static Noise2()
        {
            Gx = new float[16];
            Gy = new float[16];
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI * 2.0 / 16.0;
                Gx[i] = (float)Math.Cos(a);
                Gy[i] = (float)Math.Sin(a);
            }
        }

        public Noise2(ulong seed)
        {
            var rng = new Rng(seed);
            var p = new int[256];
            for (int i = 0; i < 256; i++) p[i] = i;
            // Fisher–Yates shuffle; Range(0, i + 1) can return i, so an element may stay in place.
            // The same seed always yields the same table.
            for (int i = 255; i > 0; i--) { int j = rng.Range(0, i + 1); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 512; i++) _perm[i] = p[i & 255];
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        private float Grad(int ix, int iy, float dx, float dy)
        {
            // Lattice coordinates wrap at 256, so the pattern repeats every 256 cells; the low 4
            // bits pick one of the sixteen gradients.
            int h = _perm[(_perm[ix & 255] + iy) & 511] & 15;
            return Gx[h] * dx + Gy[h] * dy;
        }

        public float Sample(float x, float y)
        {
            // Floor keeps negatives correct: x = -0.25 gives cell -1 with offset 0.75.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float dx = x - xi, dy = y - yi;
            // Quintic fade with zero slope and curvature at 0 and 1 hides cell edges.
            float u = Fade(dx), v = Fade(dy);
            float n00 = Grad(xi, yi, dx, dy);
            float n10 = Grad(xi + 1, yi, dx - 1, dy);
            float n01 = Grad(xi, yi + 1, dx, dy - 1);
            float n11 = Grad(xi + 1, yi + 1, dx - 1, dy - 1);
            float nx0 = n00 + (n10 - n00) * u;
            float nx1 = n01 + (n11 - n01) * u;
            return nx0 + (nx1 - nx0) * v;
        }

        /// <summary>Fractal sum, roughly -1..1.</summary>
        public float Fbm(float x, float y, int octaves = 4, float lacunarity = 2.03f, float gain = 0.5f)
        {
            // Dividing by the amplitude total keeps the range independent of octave count (1.875
            // for four octaves at gain 0.5); octaves = 0 divides zero by zero and returns NaN. The
            // offsets keep the octaves' lattices from lining up at the origin.
            float sum = 0, amp = 1, norm = 0;
            for (int i = 0; i < octaves; i++)
            {
                sum += Sample(x, y) * amp;
                norm += amp;
                x = x * lacunarity + 17.13f;
                y = y * lacunarity - 9.71f;
                amp *= gain;
            }
            return sum / norm * 1.4f;
        }

        public float Ridged(float x, float y, int octaves = 3)
        {
            float sum = 0, amp = 0.5f;
            for (int i = 0; i < octaves; i++)
            {
                // Folding around zero turns zero crossings into ridges of value 1; squaring
                // sharpens them, and the total is capped at 1.
                float n = 1f - Math.Abs(Sample(x, y) * 1.4f);
                sum += n * n * amp;
                x *= 2.1f;
                y *= 2.1f;
                amp *= 0.5f;
            }
            return Math.Min(1f, sum);
        }
    }
}
