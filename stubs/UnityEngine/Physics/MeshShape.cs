// Stands in for the Unity engine: a mesh collider's baked triangles in local space, with a bounding volume tree.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class MeshShape
    {
        private readonly Vector3[] m_V;
        private readonly int[] m_T;          // three indices per triangle
        private readonly int[] m_Order;      // triangle numbers, grouped by leaf
        private readonly List<Node> m_Nodes = new List<Node>();
        public Vector3 Lo, Hi;
        public bool Empty => m_Order.Length == 0;

        private struct Node { public Vector3 lo, hi; public int left, right, start, count; }

        public MeshShape(Mesh mesh)
        {
            var vl = new List<Vector3>(); mesh.GetVertices(vl);
            m_V = vl.ToArray();
            var tris = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++) tris.AddRange(mesh.GetTriangles(s));
            var ok = new List<int>();
            for (int i = 0; i + 2 < tris.Count; i += 3)
                if (tris[i] < m_V.Length && tris[i + 1] < m_V.Length && tris[i + 2] < m_V.Length) { ok.Add(tris[i]); ok.Add(tris[i + 1]); ok.Add(tris[i + 2]); }
            m_T = ok.ToArray();
            m_Order = new int[m_T.Length / 3];
            for (int i = 0; i < m_Order.Length; i++) m_Order[i] = i;
            if (m_Order.Length == 0) return;
            var cent = new float[m_Order.Length * 3];
            for (int i = 0; i < m_Order.Length; i++)
            {
                var c = (m_V[m_T[3 * i]] + m_V[m_T[3 * i + 1]] + m_V[m_T[3 * i + 2]]) / 3f;
                cent[3 * i] = c.x; cent[3 * i + 1] = c.y; cent[3 * i + 2] = c.z;
            }
            Build(0, m_Order.Length, cent);
            Lo = m_Nodes[0].lo; Hi = m_Nodes[0].hi;
        }

        private int Build(int start, int count, float[] cent)
        {
            var n = new Node { start = start, count = count, left = -1, right = -1 };
            n.lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); n.hi = -n.lo;
            for (int i = start; i < start + count; i++)
                for (int k = 0; k < 3; k++) { var v = m_V[m_T[3 * m_Order[i] + k]]; n.lo = Vector3.Min(n.lo, v); n.hi = Vector3.Max(n.hi, v); }
            int idx = m_Nodes.Count; m_Nodes.Add(n);
            if (count <= 4) return idx;
            var e = n.hi - n.lo; int axis = e.x > e.y ? (e.x > e.z ? 0 : 2) : (e.y > e.z ? 1 : 2);
            var keys = new float[m_Order.Length];
            for (int i = start; i < start + count; i++) keys[i] = cent[3 * m_Order[i] + axis];
            Array.Sort(keys, m_Order, start, count);
            int half = count / 2;
            int l = Build(start, half, cent), r = Build(start + half, count - half, cent);
            n.left = l; n.right = r; n.count = 0;
            m_Nodes[idx] = n;
            return idx;
        }

        // Nearest front-face hit (faces wound clockwise seen from the front).
        public bool Raycast(Vector3 o, Vector3 d, float max, out float best, out Vector3 normal)
        {
            best = max; normal = Vector3.zero; bool hit = false;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = m_Nodes[stack.Pop()];
                if (!Bounds.Slab(o, d, n.lo - Vector3.one * 1e-4f, n.hi + Vector3.one * 1e-4f, out float t0, out _) || t0 > best) continue;
                if (n.left >= 0) { stack.Push(n.left); stack.Push(n.right); continue; }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    int tri = m_Order[i];
                    Vector3 a = m_V[m_T[3 * tri]], b = m_V[m_T[3 * tri + 1]], c = m_V[m_T[3 * tri + 2]];
                    var e1 = b - a; var e2 = c - a; var face = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(face, d) >= 0f) continue;
                    var p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
                    if (Math.Abs(det) < 1e-12f) continue;
                    float inv = 1f / det; var s = o - a;
                    float u = Vector3.Dot(s, p) * inv; if (u < 0f || u > 1f) continue;
                    var q = Vector3.Cross(s, e1);
                    float v = Vector3.Dot(d, q) * inv; if (v < 0f || u + v > 1f) continue;
                    float t = Vector3.Dot(e2, q) * inv;
                    if (t >= 0f && t <= best) { best = t; normal = face.normalized; hit = true; }
                }
            }
            return hit;
        }

        public Vector3 Closest(Vector3 p)
        {
            float best = float.MaxValue; var bestP = p;
            var stack = new Stack<int>(); stack.Push(0);
            while (stack.Count > 0)
            {
                var n = m_Nodes[stack.Pop()];
                var c = Vector3.Max(n.lo, Vector3.Min(n.hi, p));
                if ((c - p).sqrMagnitude > best) continue;
                if (n.left >= 0) { stack.Push(n.left); stack.Push(n.right); continue; }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    int tri = m_Order[i];
                    var q = ClosestOnTriangle(p, m_V[m_T[3 * tri]], m_V[m_T[3 * tri + 1]], m_V[m_T[3 * tri + 2]]);
                    float d = (q - p).sqrMagnitude;
                    if (d < best) { best = d; bestP = q; }
                }
            }
            return bestP;
        }

        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a; var ac = c - a; var ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
