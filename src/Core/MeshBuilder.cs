/*
 * Accumulates vertices in four parallel lists and triangle indices per named material slot, then
 * turns them into one Unity mesh with one submesh per slot. Callers add geometry through Quad, Box
 * and Tube, which append fresh vertices through Vert and index them through Tri, or they call Vert
 * and Tri directly. Slots become submeshes in the order they were first used, so submesh i in
 * ToMesh is Slots[i]. All slots share the single vertex list, and indices are absolute positions
 * in it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SakuraSanctuary.Core
{
    /// <summary>
    /// Builds one mesh with several material slots from one coordinate list.
    /// Every vertex carries color and UV so any later material can be assigned.
    /// </summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// V, N, UV and Col are parallel: Vert appends to all four together, so index i in each
        /// describes the same vertex. Code that adds to them directly must keep their lengths
        /// equal.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<Color32> Col = new List<Color32>();

        private readonly Dictionary<string, Sub> _subs = new Dictionary<string, Sub>();
        /// <summary>
        /// Records slot names in first-use order, which the dictionary alone does not keep and
        /// which fixes each slot's submesh index.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        private sealed class Sub { public readonly List<int> Tris = new List<int>(); }

        public int VertexCount => V.Count;
        public IReadOnlyList<string> Slots => _order;
        public int Triangles
        {
            get { int n = 0; foreach (var s in _subs.Values) n += s.Tris.Count / 3; return n; }
        }

        private Sub S(string slot)
        {
            // A slot is created the first time a triangle is added to it, so Slots only lists
            // slots that have geometry.
            if (!_subs.TryGetValue(slot, out var s)) { _subs[slot] = s = new Sub(); _order.Add(slot); }
            return s;
        }

        public int Vert(Vector3 p, Vector3 n, Vector2 uv, Color32 c)
        {
            V.Add(p); N.Add(n); UV.Add(uv); Col.Add(c);
            return V.Count - 1;
        }

        public void Tri(string slot, int a, int b, int c)
        {
            // Indices are stored as given, counted from the start of V, and are not checked
            // against VertexCount.
            var t = S(slot).Tris;
            t.Add(a); t.Add(b); t.Add(c);
        }

        public void Quad(string slot, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col,
                float uvScale = 1f, Vector3? normal = null)
        {
            // Without an explicit normal the face normal is (d-a)×(b-a); for a=(0,0,0), b=(1,0,0),
            // d=(0,0,1) it is (0,1,0). Each quad gets four vertices of its own, so normals stay
            // flat per face.
            var n = normal ?? Vector3.Cross(d - a, b - a).normalized;
            // UVs run in world units along the a→b and a→d edges times uvScale, so a 2×3 quad at
            // scale 1 spans u 0..2 and v 0..3 and the texture tiles rather than stretches.
            float w = (b - a).magnitude * uvScale, h = (d - a).magnitude * uvScale;
            int ia = Vert(a, n, new Vector2(0, 0), col);
            int ib = Vert(b, n, new Vector2(w, 0), col);
            int ic = Vert(c, n, new Vector2(w, h), col);
            int id = Vert(d, n, new Vector2(0, h), col);
            // Both triangles share the a–c diagonal and wind the same way as each other.
            Tri(slot, ia, ic, ib);
            Tri(slot, ia, id, ic);
        }

        public void Box(string slot, Vector3 c, Vector3 size, Quaternion rot, Color32 col,
                bool top = true, bool bottom = true)
        {
            // Half-extents along the rotated axes; P maps a corner given as ±1 per axis onto the
            // box around centre c.
            var hx = rot * new Vector3(size.x * 0.5f, 0, 0);
            var hy = rot * new Vector3(0, size.y * 0.5f, 0);
            var hz = rot * new Vector3(0, 0, size.z * 0.5f);
            Vector3 P(float x, float y, float z) => c + hx * x + hy * y + hz * z;
            // Each face is its own quad, so a full box adds 24 vertices and 12 triangles; clearing
            // top or bottom drops that face and its 4 vertices.
            Quad(slot, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), col, 1f);
            Quad(slot, P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), col, 1f);
            Quad(slot, P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), col, 1f);
            Quad(slot, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), col, 1f);
            if (top) Quad(slot, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), col);
            if (bottom) Quad(slot, P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), col);
        }

        public void Tube(string slot, Vector3 a, Vector3 b, float r0, float r1, int sides, Color32 col,
                bool caps = true)
        {
            var dir = (b - a).normalized;
            // The reference axis falls back to right when dir is close to vertical, since crossing
            // with a near-parallel up would give a near-zero vector.
            var up = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            var right = Vector3.Cross(up, dir);
            int start = V.Count;
            float len = (b - a).magnitude;
            // Runs to sides inclusive so the seam column is duplicated and u can reach the full
            // circumference; each column adds a vertex at a, then at b, so even offsets from start
            // are ring a and odd offsets ring b.
            for (int i = 0; i <= sides; i++)
            {
                float ang = (float)i / sides * Mathf.PI * 2f;
                var rv = (Mathf.Cos(ang) * up + Mathf.Sin(ang) * right);
                Vert(a + rv * r0, rv, new Vector2((float)i / sides * 2f * Mathf.PI * r0, 0), col);
                Vert(b + rv * r1, rv, new Vector2((float)i / sides * 2f * Mathf.PI * r0, len), col);
            }
            for (int i = 0; i < sides; i++)
            {
                // k and k+1 are this column's a and b vertices, k+2 and k+3 the next column's.
                // With sides = 6 the wall uses 14 vertices and 12 triangles.
                int k = start + i * 2;
                Tri(slot, k, k + 1, k + 3);
                Tri(slot, k, k + 3, k + 2);
            }
            if (!caps) return;
            // Caps use their own vertices with axial normals so the rim stays sharp; every cap
            // triangle adds two rim vertices, so caps cost 2 + 4·sides vertices, 26 for sides = 6.
            int ca = Vert(a, -dir, Vector2.zero, col), cb = Vert(b, dir, Vector2.zero, col);
            for (int i = 0; i < sides; i++)
            {
                float a0 = (float)i / sides * Mathf.PI * 2f, a1 = (float)(i + 1) / sides * Mathf.PI * 2f;
                var p0 = up * Mathf.Cos(a0) + right * Mathf.Sin(a0);
                var p1 = up * Mathf.Cos(a1) + right * Mathf.Sin(a1);
                int r0i = Vert(a + p0 * r0, -dir, Vector2.zero, col);
                int r0j = Vert(a + p1 * r0, -dir, Vector2.zero, col);
                Tri(slot, ca, r0i, r0j);
                int r1i = Vert(b + p0 * r1, dir, Vector2.zero, col);
                int r1j = Vert(b + p1 * r1, dir, Vector2.zero, col);
                Tri(slot, cb, r1j, r1i);
            }
        }

        public Mesh ToMesh(string name)
        {
            // More than 65000 vertices switches to 32-bit indices, which 16-bit indices could not
            // address.
            var m = new Mesh { name = name, indexFormat = V.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetUVs(0, UV);
            // The same coordinates also fill the second UV channel.
            m.SetUVs(1, UV);
            m.SetColors(Col);
            m.subMeshCount = _order.Count;
            // Bounds are skipped per submesh and computed once below; tangents need the normals
            // and UVs already set.
            for (int i = 0; i < _order.Count; i++) m.SetTriangles(_subs[_order[i]].Tris, i, false);
            m.RecalculateBounds();
            m.RecalculateTangents();
            return m;
        }

        public static Color32 Gray(float v, byte a = 255)
        {
            // Clamped before the cast, and the cast truncates: v = 0.5 gives 127.
            byte u = (byte)Mathf.Clamp(v * 255f, 0, 255);
            return new Color32(u, u, u, a);
        }
    }
}
