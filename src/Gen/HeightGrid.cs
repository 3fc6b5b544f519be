/*
 * Holds heights on a regular square-celled grid and answers queries on it: node and coordinate
 * conversion, nearest-node lookup, bilinear or triangulated interpolation, and per-node normals
 * and slope angles. Every reader indexes Y through j*W + i. Both interpolators clamp to an edge
 * cell and need W and H of at least 2. Points beyond the grid take edge values instead of
 * extrapolating.
 */
using System;
using UnityEngine;

namespace SakuraSanctuary.Gen
{
    /// <summary>
    /// Uniformly sampled elevation grid with bilinear sampling. Heights are
    /// stored row-major: Y[j*W + i] is the height at (X0 + i*Cell, Z0 + j*Cell).
    /// </summary>
    public sealed class HeightGrid
    {
        public readonly float X0, Z0;
        public readonly float Cell;
        public readonly int W, H;
        public readonly float[] Y;

        public HeightGrid(float x0, float z0, float cell, int w, int h, float fill = float.NaN)
        {
            X0 = x0; Z0 = z0; Cell = cell; W = w; H = h;
            Y = new float[w * h];
            // Every cell starts at fill; with the default NaN, all heights stay NaN until they are
            // written.
            if (!float.IsNaN(fill))
                for (int i = 0; i < Y.Length; i++) Y[i] = fill;
            else if (float.IsNaN(fill) && w * h > 0)
                for (int i = 0; i < Y.Length; i++) Y[i] = float.NaN;
        }

        /// <summary>
        /// Coordinate of the last column: X0 = 0, Cell = 2 and W = 10 give X1 = 18.
        /// </summary>
        public float X1 => X0 + (W - 1) * Cell;
        public float Z1 => Z0 + (H - 1) * Cell;

        public float Xof(int i) => X0 + i * Cell;
        public float Zof(int j) => Z0 + j * Cell;
        public int Idx(int i, int j) => j * W + i;
        public bool In(int i, int j) => i >= 0 && j >= 0 && i < W && j < H;

        public float this[int i, int j]
        {
            get => Y[j * W + i];
            set => Y[j * W + i] = value;
        }

        /// <summary>
        /// Nearest column, clamped into the grid: with X0 = 0 and Cell = 2, x = 5.2 gives 2.6 and
        /// so column 3, and x = -10 gives column 0.
        /// </summary>
        public int Ix(float x) => Mathf.Clamp(Mathf.RoundToInt((x - X0) / Cell), 0, W - 1);
        public int Jz(float z) => Mathf.Clamp(Mathf.RoundToInt((z - Z0) / Cell), 0, H - 1);

        /// <summary>Bilinear height at (x,z). Clamped to the grid footprint.</summary>
        public float Sample(float x, float z)
        {
            float fi = (x - X0) / Cell, fj = (z - Z0) / Cell;
            // Clamping to W - 2 keeps i0 + 1 in range. A point past the edge then has fi - i0
            // above 1, which Clamp01 caps: with W = 4 and fi = 5.5, i0 = 2 and u = 1 read column 3
            // alone.
            int i0 = Mathf.Clamp((int)Math.Floor(fi), 0, W - 2);
            int j0 = Mathf.Clamp((int)Math.Floor(fj), 0, H - 2);
            float u = Mathf.Clamp01(fi - i0), v = Mathf.Clamp01(fj - j0);
            float a = this[i0, j0], b = this[i0 + 1, j0], c = this[i0, j0 + 1], d = this[i0 + 1, j0 + 1];
            return (a * (1 - u) + b * u) * (1 - v) + (c * (1 - u) + d * u) * v;
        }

        /// <summary>
        /// Height on the triangulated cell: each quad is split along the
        /// diagonal with the smaller height difference.
        /// </summary>
        public float SampleMesh(float x, float z)
        {
            float fi = (x - X0) / Cell, fj = (z - Z0) / Cell;
            int i0 = Mathf.Clamp((int)Math.Floor(fi), 0, W - 2);
            int j0 = Mathf.Clamp((int)Math.Floor(fj), 0, H - 2);
            float u = Mathf.Clamp01(fi - i0), v = Mathf.Clamp01(fj - j0);
            float a = this[i0, j0], b = this[i0 + 1, j0], c = this[i0, j0 + 1], d = this[i0 + 1, j0 + 1];
            // Splits along a–d when that diagonal differs less; then u >= v is triangle a, b, d
            // and otherwise a, c, d. Else the b–c diagonal is used, with u + v > 1 taking b, c, d.
            // With a = d = 0 and b = c = 5, the a–d split is chosen.
            if (Math.Abs(a - d) <= Math.Abs(b - c))
                return (u >= v) ? a + (b - a) * u + (d - b) * v
                                : a + (d - c) * u + (c - a) * v;
            return (u + v > 1f) ? d + (c - d) * (1f - u) + (b - d) * (1f - v)
                                : a + (b - a) * u + (c - a) * v;
        }

        public bool Contains(float x, float z) => x >= X0 && z >= Z0 && x <= X1 && z <= Z1;

        /// <summary>Upward normal at a grid node.</summary>
        public Vector3 Normal(int i, int j)
        {
            float hl = this[Math.Max(i - 1, 0), j], hr = this[Math.Min(i + 1, W - 1), j];
            float hd = this[i, Math.Max(j - 1, 0)], hu = this[i, Math.Min(j + 1, H - 1)];
            // Interior nodes use a central difference over two cells, edge nodes a one-sided
            // difference over one; Cell = 1, hl = 2, hr = 4 gives an x gradient of 1.
            float dx = (i > 0 && i < W - 1) ? 2 : 1, dz = (j > 0 && j < H - 1) ? 2 : 1;
            return new Vector3(-(hr - hl) / (dx * Cell), 1f, -(hu - hd) / (dz * Cell)).normalized;
        }

        /// <summary>Slope at a node in degrees (0 flat, 90 vertical).</summary>
        public float Slope(int i, int j)
        {
            var n = Normal(i, j);
            // n.y is the cosine of the angle from vertical; the clamp keeps rounding error inside
            // Acos's domain.
            return Mathf.Acos(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>Steepest face among the 8 neighbours, in degrees.</summary>
        public float MaxSlopeAround(int i, int j)
        {
            float mx = 0;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int a = i + di, b = j + dj;
                    if (!In(a, b)) continue;
                    float dh = Math.Abs(this[a, b] - this[i, j]);
                    // Diagonal neighbours lie Cell·√2 away; the tiny term stops the centre node's
                    // zero distance from dividing by zero. A side neighbour 1 higher at Cell = 1
                    // gives atan(1) = 45°.
                    float d = Cell * Mathf.Sqrt(di * di + dj * dj + 1e-6f);
                    mx = Math.Max(mx, dh / d);
                }
            return Mathf.Atan(mx) * Mathf.Rad2Deg;
        }
    }
}
