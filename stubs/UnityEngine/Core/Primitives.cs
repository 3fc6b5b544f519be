// Stands in for the Unity engine: the built-in primitive meshes (cube, sphere, capsule, cylinder, plane, quad).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Get(PrimitiveType type)
        {
            if (s_Meshes.TryGetValue(type, out var m) && m) return m;
            var v = new List<Vector3>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube: Cube(v, t); break;
                case PrimitiveType.Quad: Grid(v, t, 1, 1f, true); break;
                case PrimitiveType.Plane: Grid(v, t, 10, 10f, false); break;
                case PrimitiveType.Sphere: Round(v, t, 0.5f, 0f, false); break;
                case PrimitiveType.Capsule: Round(v, t, 0.5f, 0.5f, false); break;
                default: Round(v, t, 0.5f, 1f, true); break;
            }
            // Only vertices and triangles are set here, with normals and bounds recalculated from
            // them, so these meshes have no UV coordinates; Unity's built-in primitive meshes
            // carry UVs.
            m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_Meshes[type] = m;
            return m;
        }

        // Clockwise seen from outside, as Unity's front faces are.
        private static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }
        private static void Cube(List<Vector3> v, List<int> t)
        {
            for (int axis = 0; axis < 3; axis++)
                for (int s = -1; s <= 1; s += 2)
                {
                    var n = Vector3.zero; n[axis] = s;
                    var u = Vector3.zero; u[(axis + 1) % 3] = 1f;
                    var w = Vector3.Cross(n, u);
                    var c = n * 0.5f;
                    Quad(v, t, c - u * 0.5f - w * 0.5f, c + u * 0.5f - w * 0.5f, c + u * 0.5f + w * 0.5f, c - u * 0.5f + w * 0.5f);
                }
        }
        // A grid in the XZ plane facing up (plane), or in the XY plane facing -Z (quad).
        private static void Grid(List<Vector3> v, List<int> t, int n, float size, bool quad)
        {
            float step = size / n, h = size / 2f;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    float x0 = -h + i * step, x1 = x0 + step, y0 = -h + j * step, y1 = y0 + step;
                    if (quad) Quad(v, t, new Vector3(x0, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f), new Vector3(x1, y0, 0f));
                    else Quad(v, t, new Vector3(x0, 0f, y0), new Vector3(x0, 0f, y1), new Vector3(x1, 0f, y1), new Vector3(x1, 0f, y0));
                }
        }
        // Sphere of radius r stretched by +-half along Y (capsule), or a closed cylinder.
        private static void Round(List<Vector3> v, List<int> t, float r, float half, bool cylinder)
        {
            const int seg = 16, rings = 8;
            var rows = new List<(float y, float rad)>();
            if (cylinder) { rows.Add((-half, 0f)); rows.Add((-half, r)); rows.Add((half, r)); rows.Add((half, 0f)); }
            else
                for (int k = 0; k <= rings; k++)
                {
                    float a = Mathf.PI * k / rings - Mathf.PI / 2f;
                    float y = Mathf.Sin(a) * r + (k < rings / 2 ? -half : k > rings / 2 ? half : 0f);
                    rows.Add((y, Mathf.Cos(a) * r));
                    if (k == rings / 2 && half > 0f) { rows[rows.Count - 1] = (-half, r); rows.Add((half, r)); }
                }
            for (int k = 0; k + 1 < rows.Count; k++)
                for (int s = 0; s < seg; s++)
                {
                    float a0 = 2f * Mathf.PI * s / seg, a1 = 2f * Mathf.PI * (s + 1) / seg;
                    Vector3 P(int row, float a) => new Vector3(Mathf.Cos(a) * rows[row].rad, rows[row].y, Mathf.Sin(a) * rows[row].rad);
                    Quad(v, t, P(k, a0), P(k + 1, a0), P(k + 1, a1), P(k, a1));
                }
        }
    }
}
