// Stands in for the Unity engine: Mesh keeps its vertex channels and submesh triangles in memory and
// computes bounds, normals, tangents and combined meshes from them; CombineInstance.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        // The data sits in one holder that knows its mesh, so a memberwise copy of the mesh takes its own copy on first use.
        sealed class Data
        {
            public Mesh owner;
            public List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            public List<Vector4> tangents = new List<Vector4>();
            public List<Color> colors = new List<Color>();
            public List<Vector2>[] uvs = new List<Vector2>[8];
            public List<int[]> subMeshes = new List<int[]> { new int[0] };
            public Data Copy(Mesh to) => new Data
            {
                owner = to, vertices = new List<Vector3>(vertices), normals = new List<Vector3>(normals), tangents = new List<Vector4>(tangents),
                colors = new List<Color>(colors), uvs = uvs.Select(u => u == null ? null : new List<Vector2>(u)).ToArray(),
                subMeshes = subMeshes.Select(t => (int[])t.Clone()).ToList(),
            };
        }
        Data _data;
        Data D { get { if (_data == null) _data = new Data { owner = this }; else if (_data.owner != this) _data = _data.Copy(this); return _data; } }

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => D.vertices.Count;

        public Vector3[] vertices { get => D.vertices.ToArray(); set { D.vertices = new List<Vector3>(value ?? new Vector3[0]); RecalculateBounds(); } }
        public Vector3[] normals { get => D.normals.ToArray(); set => D.normals = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector4[] tangents { get => D.tangents.ToArray(); set => D.tangents = new List<Vector4>(value ?? new Vector4[0]); }
        public Color[] colors { get => D.colors.ToArray(); set => D.colors = new List<Color>(value ?? new Color[0]); }
        public Color32[] colors32 { get => D.colors.Select(c => (Color32)c).ToArray(); set => D.colors = (value ?? new Color32[0]).Select(c => (Color)c).ToList(); }
        public Vector2[] uv { get => GetUv(0); set => SetUv(0, value); }
        public Vector2[] uv2 { get => GetUv(1); set => SetUv(1, value); }
        Vector2[] GetUv(int c) => D.uvs[c] == null ? new Vector2[0] : D.uvs[c].ToArray();
        void SetUv(int c, IEnumerable<Vector2> v) => D.uvs[c] = v == null ? null : new List<Vector2>(v);

        public void SetVertices(List<Vector3> v) { D.vertices = new List<Vector3>(v); RecalculateBounds(); }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(D.vertices); }
        public void SetNormals(List<Vector3> v) => D.normals = new List<Vector3>(v);
        public void SetColors(List<Color32> v) => D.colors = v.Select(c => (Color)c).ToList();
        public void SetColors(List<Color> v) => D.colors = new List<Color>(v);
        public void SetUVs(int channel, List<Vector2> v) => SetUv(channel, v);

        public int subMeshCount
        {
            get => D.subMeshes.Count;
            set
            {
                while (D.subMeshes.Count > value && D.subMeshes.Count > 0) D.subMeshes.RemoveAt(D.subMeshes.Count - 1);
                while (D.subMeshes.Count < value) D.subMeshes.Add(new int[0]);
            }
        }
        public int[] triangles
        {
            get => D.subMeshes.SelectMany(t => t).ToArray();
            set { D.subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => (int[])D.subMeshes[submesh].Clone();
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(D.subMeshes[submesh]); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // A submesh index past the end grows subMeshCount here, while Unity logs an error and
            // leaves the mesh unchanged. Indices are also not checked against the vertex count
            // here, while Unity rejects indices that point past the last vertex.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            D.subMeshes[submesh] = tris.Select(i => i + baseVertex).ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);

        /// <summary>
        /// keepVertexLayout is ignored: every channel and submesh is dropped and bounds reset to
        /// default. In Unity, a true value keeps the vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout = true) { _data = new Data { owner = this }; bounds = default; }
        /// <summary>
        /// The body is empty here, while Unity marks the mesh as frequently updated so that its
        /// buffers are set up for repeated changes.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Only the readable flag changes here. Unity also uploads the data to the GPU and, with
        /// markNoLongerReadable, frees the CPU-side copy, yet this stub still returns vertices and
        /// triangles afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds()
        {
            var v = D.vertices;
            if (v.Count == 0) { bounds = default; return; }
            Vector3 min = v[0], max = v[0];
            foreach (var p in v) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var v = D.vertices;
            var n = new Vector3[v.Count];
            foreach (var t in D.subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            D.normals = n.Select(x => x.normalized).ToList();
        }

        public void RecalculateTangents()
        {
            var v = D.vertices; var uv0 = D.uvs[0]; var nrm = D.normals;
            var tan = new Vector3[v.Count]; var bit = new Vector3[v.Count];
            if (uv0 != null && uv0.Count == v.Count)
                foreach (var t in D.subMeshes)
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int a = t[i], b = t[i + 1], c = t[i + 2];
                        Vector3 e1 = v[b] - v[a], e2 = v[c] - v[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sd = (e1 * d2.y - e2 * d1.y) * r, td = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += sd; tan[b] += sd; tan[c] += sd;
                        bit[a] += td; bit[b] += td; bit[c] += td;
                    }
            var result = new List<Vector4>(v.Count);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 n = i < nrm.Count ? nrm[i] : Vector3.up;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f) t = Mathf.Abs(n.x) < 0.9f ? Vector3.Cross(n, Vector3.right) : Vector3.Cross(n, Vector3.forward);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result.Add(new Vector4(t.x, t.y, t.z, w));
            }
            D.tangents = result;
        }

        /// <summary>
        /// hasLightmapData is ignored here, whereas Unity uses it to remap each instance's lightmap
        /// UVs.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            var parts = combine.Where(c => c.mesh != null).ToList();
            var all = new Data { owner = this, subMeshes = new List<int[]>() };
            bool hasN = parts.Any(c => c.mesh.D.normals.Count > 0), hasT = parts.Any(c => c.mesh.D.tangents.Count > 0), hasC = parts.Any(c => c.mesh.D.colors.Count > 0);
            var uvAny = Enumerable.Range(0, 8).Select(ch => parts.Any(c => c.mesh.D.uvs[ch] != null)).ToArray();
            for (int ch = 0; ch < 8; ch++) if (uvAny[ch]) all.uvs[ch] = new List<Vector2>();
            var merged = new List<int>();
            foreach (var c in parts)
            {
                var src = c.mesh.D; int baseIndex = all.vertices.Count, n = src.vertices.Count;
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                for (int i = 0; i < n; i++)
                {
                    all.vertices.Add(m.MultiplyPoint3x4(src.vertices[i]));
                    if (hasN) all.normals.Add(i < src.normals.Count ? m.MultiplyVector(src.normals[i]).normalized : Vector3.up);
                    if (hasT)
                    {
                        Vector4 t = i < src.tangents.Count ? src.tangents[i] : new Vector4(1f, 0f, 0f, 1f);
                        Vector3 tv = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        all.tangents.Add(new Vector4(tv.x, tv.y, tv.z, t.w));
                    }
                    if (hasC) all.colors.Add(i < src.colors.Count ? src.colors[i] : Color.white);
                    for (int ch = 0; ch < 8; ch++)
                        if (uvAny[ch]) all.uvs[ch].Add(src.uvs[ch] != null && i < src.uvs[ch].Count ? src.uvs[ch][i] : Vector2.zero);
                }
                int sub = Mathf.Clamp(c.subMeshIndex, 0, src.subMeshes.Count - 1);
                var tris = src.subMeshes[sub].Select(i => i + baseIndex);
                if (mergeSubMeshes) merged.AddRange(tris); else all.subMeshes.Add(tris.ToArray());
            }
            if (mergeSubMeshes || all.subMeshes.Count == 0) all.subMeshes.Add(merged.ToArray());
            _data = all;
            RecalculateBounds();
        }
    }
}
