// Stands in for the Unity engine: the broad phase of the physics queries, a grid of cells over the ground plane
// holding each collider in the cells its bounds cover. Colliders that moved are re-filed before each query.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class ColliderGrid
    {
        private const float Cell = 8f;
        private const int MaxCells = 4096;
        private static readonly Dictionary<long, List<Collider>> s_Cells = new Dictionary<long, List<Collider>>();
        private static readonly List<Collider> s_Wide = new List<Collider>();   // too large to file by cell
        private static int s_Query;
        private static int s_MinX = int.MaxValue, s_MaxX = int.MinValue, s_MinZ = int.MaxValue, s_MaxZ = int.MinValue;

        private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
        private static int C(float v) => (int)Math.Floor(v / Cell);

        private static void Unfile(Collider c)
        {
            if (!c.m_Filed) return;
            if (c.m_Wide) s_Wide.Remove(c);
            else
                for (int x = c.m_X0; x <= c.m_X1; x++)
                    for (int z = c.m_Z0; z <= c.m_Z1; z++)
                        if (s_Cells.TryGetValue(Key(x, z), out var l)) l.Remove(c);
            c.m_Filed = false;
        }
        private static void File(Collider c)
        {
            var b = c.bounds;
            c.m_GridStamp = c.transform.ChainStamp; c.m_GridVersion = c.m_Version;
            c.m_X0 = C(b.min.x); c.m_X1 = C(b.max.x); c.m_Z0 = C(b.min.z); c.m_Z1 = C(b.max.z);
            long n = (long)(c.m_X1 - c.m_X0 + 1) * (c.m_Z1 - c.m_Z0 + 1);
            c.m_Wide = n > MaxCells || float.IsInfinity(b.size.x) || float.IsNaN(b.size.x);
            if (c.m_Wide) s_Wide.Add(c);
            else
            {
                s_MinX = Math.Min(s_MinX, c.m_X0); s_MaxX = Math.Max(s_MaxX, c.m_X1);
                s_MinZ = Math.Min(s_MinZ, c.m_Z0); s_MaxZ = Math.Max(s_MaxZ, c.m_Z1);
            }
            if (!c.m_Wide)
                for (int x = c.m_X0; x <= c.m_X1; x++)
                    for (int z = c.m_Z0; z <= c.m_Z1; z++)
                    {
                        if (!s_Cells.TryGetValue(Key(x, z), out var l)) s_Cells[Key(x, z)] = l = new List<Collider>();
                        l.Add(c);
                    }
            c.m_Filed = true;
        }
        internal static void Remove(Collider c) => Unfile(c);
        internal static void Reset()
        {
            s_Cells.Clear(); s_Wide.Clear(); s_Dirty.Clear();
            s_MinX = s_MinZ = int.MaxValue; s_MaxX = s_MaxZ = int.MinValue;
        }

        private static readonly List<Collider> s_Dirty = new List<Collider>();
        internal static void Dirty(Collider c) => s_Dirty.Add(c);

        private static void Refile(Collider c)
        {
            if (c.m_Destroyed || !c.m_Registered) return;
            if (c.m_Filed && c.m_GridVersion == c.m_Version && c.m_GridStamp == c.transform.ChainStamp) return;
            Unfile(c); File(c);
        }
        private static void RefileTree(Transform t)
        {
            foreach (var c in t.m_GameObject.m_Components) if (c is Collider col) Refile(col);
            foreach (var ch in t.m_Children) RefileTree(ch);
        }
        // Re-files the colliders whose shape changed or whose transforms (or parents) moved since the last query.
        private static void Sync()
        {
            foreach (var c in s_Dirty) Refile(c);
            s_Dirty.Clear();
            var touched = Transform.s_Touched;
            for (int i = 0; i < touched.Count; i++)
            {
                var t = touched[i];
                t.m_InTouched = false;
                if (!t.m_Destroyed && t.m_GameObject != null) RefileTree(t);
            }
            touched.Clear();
        }

        private static void Take(List<Collider> from, List<Collider> into)
        {
            foreach (var c in from) if (c.m_Mark != s_Query) { c.m_Mark = s_Query; into.Add(c); }
        }

        // Colliders filed in the cells that the box covers.
        internal static List<Collider> InBox(Bounds b)
        {
            Sync(); s_Query++;
            var r = new List<Collider>();
            Take(s_Wide, r);
            int x0 = C(b.min.x), x1 = C(b.max.x), z0 = C(b.min.z), z1 = C(b.max.z);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > s_Cells.Count)
            {
                foreach (var l in s_Cells.Values) Take(l, r);
                return r;
            }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (s_Cells.TryGetValue(Key(x, z), out var l)) Take(l, r);
            return r;
        }

        // Colliders filed in the cells that the ray crosses (a walk over the ground-plane cells).
        internal static List<Collider> OnRay(Vector3 o, Vector3 d, float max)
        {
            Sync(); s_Query++;
            var r = new List<Collider>();
            Take(s_Wide, r);
            if (s_MinX > s_MaxX) return r;
            // Only the part of the ray over the filed area is walked.
            var lo = new Vector3(s_MinX * Cell, -1f, s_MinZ * Cell); var hi = new Vector3((s_MaxX + 1) * Cell, 1f, (s_MaxZ + 1) * Cell);
            var flat = new Vector3(o.x, 0f, o.z);
            if (!Bounds.Slab(flat, new Vector3(d.x, 0f, d.z), lo, hi, out float t0, out float t1)) return r;
            float start = Math.Max(0f, t0), end = Math.Min(max, t1);
            if (start > end) return r;
            o += d * start;
            int x = Math.Max(s_MinX, Math.Min(s_MaxX, C(o.x))), z = Math.Max(s_MinZ, Math.Min(s_MaxZ, C(o.z)));
            int sx = d.x > 0f ? 1 : -1, sz = d.z > 0f ? 1 : -1;
            float dx = Math.Abs(d.x) < 1e-9f ? float.PositiveInfinity : Cell / Math.Abs(d.x);
            float dz = Math.Abs(d.z) < 1e-9f ? float.PositiveInfinity : Cell / Math.Abs(d.z);
            float nx = Math.Abs(d.x) < 1e-9f ? float.PositiveInfinity : ((sx > 0 ? (x + 1) * Cell - o.x : o.x - x * Cell) / Math.Abs(d.x));
            float nz = Math.Abs(d.z) < 1e-9f ? float.PositiveInfinity : ((sz > 0 ? (z + 1) * Cell - o.z : o.z - z * Cell) / Math.Abs(d.z));
            int steps = 0, limit = (s_MaxX - s_MinX + 1) + (s_MaxZ - s_MinZ + 1) + 2;
            while (true)
            {
                if (s_Cells.TryGetValue(Key(x, z), out var l)) Take(l, r);
                float t = Math.Min(nx, nz);
                if (start + t > end || float.IsInfinity(t) || ++steps > limit) break;
                if (nx < nz) { x += sx; nx += dx; } else { z += sz; nz += dz; }
            }
            return r;
        }
    }
}
