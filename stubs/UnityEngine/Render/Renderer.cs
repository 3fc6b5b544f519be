// Stands in for the Unity engine: renderers keep their materials and settings and answer bounds from
// what they draw (mesh, line points, particles) through the transform; LOD groups and static batching keep
// what they are given. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        bool _instanced;
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool isPartOfStaticBatch { get; internal set; }
        /// <summary>
        /// Only the enabled flag and the object's active state count here, whereas Unity's
        /// isVisible is true only while some camera actually sees the renderer, which this stub
        /// never checks.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new[] { value }; else { _materials = (Material[])_materials.Clone(); _materials[0] = value; } _instanced = false; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); _instanced = false; }
        }
        // Asking for material(s) gives this renderer its own copies once, as the engine does.
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        void Instance()
        {
            if (_instanced) return;
            _materials = _materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            _instanced = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock(); properties.CopyTo(_block);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (_block != null) _block.CopyTo(dest); else dest.Clear(); }

        // Local-space bounds of what the renderer draws (world space when world is set); false when nothing.
        internal virtual bool LocalBounds(out Bounds b, out bool world) { b = default; world = false; return false; }

        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out var b, out bool world)) return new Bounds(transform.position, Vector3.zero);
                if (world) return b;
                Vector3 min = b.min, max = b.max;
                var result = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds b, out bool world)
        {
            world = false;
            var mf = GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            b = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }
        // The first read of mesh gives this filter its own copy, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_own) { var copy = new Mesh { name = _mesh.name + " Instance", indexFormat = _mesh.indexFormat }; copy.CombineMeshes(Enumerable.Range(0, _mesh.subMeshCount).Select(i => new CombineInstance { mesh = _mesh, subMeshIndex = i, transform = Matrix4x4.identity }).ToArray(), false, false); _mesh = copy; _own = true; }
                return _mesh;
            }
            set => sharedMesh = value;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set { var p = _positions; System.Array.Resize(ref p, System.Math.Max(0, value)); _positions = p; } }
        public void SetPosition(int index, Vector3 position) { var p = (Vector3[])_positions.Clone(); p[index] = position; _positions = p; }
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        internal override bool LocalBounds(out Bounds b, out bool world)
        {
            world = useWorldSpace;
            b = default;
            if (_positions.Length == 0) return false;
            b = new Bounds(_positions[0], Vector3.zero);
            foreach (var p in _positions) b.Encapsulate(p);
            b.extents += Vector3.one * (widthMultiplier * 0.5f);
            return true;
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => _lods.Length;
        internal int forcedLOD = -1;

        public LOD[] GetLODs() => _lods.Select(Copy).ToArray();
        public void SetLODs(LOD[] lods) { _lods = lods == null ? new LOD[0] : lods.Select(Copy).ToArray(); }
        static LOD Copy(LOD l) => new LOD(l.screenRelativeTransitionHeight, l.renderers == null ? null : (Renderer[])l.renderers.Clone());
        /// <summary>
        /// Only the index is stored and no level is switched on or off, whereas in Unity ForceLOD
        /// makes the group show that level.
        /// </summary>
        public void ForceLOD(int index) => forcedLOD = index;

        // Size and reference point from the world bounds of every renderer in the group, in the group's local space.
        public void RecalculateBounds()
        {
            var rs = _lods.Where(l => l.renderers != null).SelectMany(l => l.renderers).Where(r => r != null).ToList();
            if (rs.Count == 0) return;
            var b = rs[0].bounds;
            foreach (var r in rs.Skip(1)) b.Encapsulate(r.bounds);
            localReferencePoint = transform.InverseTransformPoint(b.center);
            var ls = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(ls.x), Mathf.Max(Mathf.Abs(ls.y), Mathf.Abs(ls.z)));
            size = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) / (scale > 0f ? scale : 1f);
        }
    }

    public static class StaticBatchingUtility
    {
        // Nothing is batched here; the renderers under the given objects keep drawing as they are and are marked batched.
        public static void Combine(GameObject staticBatchRoot)
        {
            foreach (var r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>()) r.isPartOfStaticBatch = true;
        }
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
            foreach (var go in gos)
            {
                if (go == null) continue;
                var r = go.GetComponent<MeshRenderer>();
                if (r != null && go.GetComponent<MeshFilter>() != null) r.isPartOfStaticBatch = true;
            }
        }
    }
}
