// Stands in for the Unity engine's Unity.Profiling: ProfilerRecorder answers a few named counters that this
// stand-in can count itself (frame time; draw calls, batches, triangles and so on over the renderers that
// would be drawn). Counters it does not know stay invalid, as unknown names do in the engine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string _name;
        ProfilerCategory(string name) { _name = name; }
        public string Name => _name ?? "";
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public override string ToString() => Name;
    }

    public struct ProfilerRecorder
    {
        static readonly HashSet<string> Known = new HashSet<string>
        {
            "Main Thread", "Render Thread", "Draw Calls Count", "SetPass Calls Count", "Batches Count",
            "Triangles Count", "Vertices Count", "Shadow Casters Count", "Visible Skinned Meshes Count",
        };
        readonly string _stat;

        ProfilerRecorder(string stat) { _stat = stat; }

        /// <summary>
        /// Category and capacity are ignored, and LastValue is counted afresh from the visible
        /// renderers on each read rather than recorded per frame as in Unity.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1) =>
            Known.Contains(statName) ? new ProfilerRecorder(statName) : default;

        public bool Valid => _stat != null;
        public long LastValue => Valid ? Count(_stat) : 0L;

        static long Count(string stat)
        {
            if (stat == "Main Thread") return (long)(Time.unscaledDeltaTime * 1e9);
            // Render Thread always reads 0, and Visible Skinned Meshes Count falls to the default
            // 0, unlike the engine's measured values.
            if (stat == "Render Thread") return 0L;
            var rs = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r => r.isVisible).ToList();
            long draws = 0, tris = 0, verts = 0;
            var batches = new HashSet<Material>();
            long unbatched = 0;
            foreach (var r in rs)
            {
                var mats = r.sharedMaterials;
                int sub = Mathf.Max(1, mats.Length);
                Mesh mesh = r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh != null)
                {
                    sub = Mathf.Min(sub, Mathf.Max(1, mesh.subMeshCount));
                    tris += mesh.triangles.Length / 3; verts += mesh.vertexCount;
                }
                else if (r is ParticleSystemRenderer)
                {
                    int n = r.GetComponent<ParticleSystem>()?.particleCount ?? 0;
                    tris += n * 2; verts += n * 4;
                }
                draws += sub;
                if (r.isPartOfStaticBatch) foreach (var m in mats.Take(sub)) batches.Add(m);
                else unbatched += sub;
            }
            switch (stat)
            {
                case "Draw Calls Count": return draws;
                case "SetPass Calls Count": return rs.SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct().Count();
                case "Batches Count": return unbatched + batches.Count;
                case "Triangles Count": return tris;
                case "Vertices Count": return verts;
                case "Shadow Casters Count": return rs.Count(r => r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off);
                default: return 0L;
            }
        }
    }
}
