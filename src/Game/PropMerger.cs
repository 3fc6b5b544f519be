/*
 * Replaces clumps of same-named LOD props under one holder with one combined LODGroup per clump.
 * It returns how many props were merged, how many renderers were destroyed and how many merged LOD
 * levels were built. Merge first buckets the holder's direct children by name and 32m grid cell,
 * skipping those that fail the filters. For each bucket of at least six it builds one combined
 * mesh per LOD of the first member, using that member's meshes and materials for every member. A
 * clump with a missing or unreadable LOD mesh is abandoned and its props stay as they were; after
 * a successful merge the originals lose their LOD renderers and LODGroup but their GameObjects
 * remain.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace SakuraSanctuary.Game;

/// <summary>Combines clumps of identical LOD props into one Mesh per LOD per 32m cell.
/// LOD transition heights are scaled by the merged bounds so distant cells still
/// switch down instead of showing full detail.
/// Skips inactive props, props without a LODGroup, and props with koi or particles.</summary>
public static class PropMerger
{
    const float Cell = 32f;
    /// <summary>
    /// Buckets with fewer members than this are left as individual props.
    /// </summary>
    const int MinCount = 6;

    public static (int clumps, int removed, int lodGroups) Merge(Transform holder, int layer)
    {
        // Returns all zeros without building anything when PerfOptions does not report the merge
        // option on.
        if (!PerfOptions.On("merge")) return (0, 0, 0);
        var cells = new Dictionary<(string, int, int), List<Transform>>();
        foreach (Transform c in holder)
        {
            if (!c.gameObject.activeSelf) continue;
            if (c.GetComponent<LODGroup>() == null) continue;
            if (c.GetComponentInChildren<KoiSwim>(true) != null) continue;
            if (c.GetComponentInChildren<ParticleSystem>(true) != null) continue;
            // sakura_ and bamboo_grove prefabs are left unmerged
            if (c.name.StartsWith("sakura_") || c.name.StartsWith("bamboo_grove")) continue;
            var p = c.localPosition;
            // A prop at local x -5, z 40 lands in cell (-1, 1), because FloorToInt rounds
            // negatives down; only props that share both name and cell are merged together.
            var key = (c.name, Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
            if (!cells.TryGetValue(key, out var l)) cells[key] = l = new();
            l.Add(c);
        }
        int clumps = 0, removed = 0, lodCount = 0;
        // Created once per call whenever the option is on, even if no bucket qualifies;
        // worldPositionStays false gives it an identity local transform under the holder's parent.
        var bigHolder = new GameObject("MergedProps") { layer = layer };
        bigHolder.transform.SetParent(holder.parent, false);
        foreach (var (key, list) in cells)
        {
            if (list.Count < MinCount) continue;
            // Every member is treated as matching the first, whose LOD list, meshes and materials
            // are used for the whole bucket.
            var first = list[0].GetComponent<LODGroup>();
            var lods = first.GetLODs();
            var merged = new GameObject("merged_" + key.Item1) { layer = layer };
            merged.transform.SetParent(bigHolder.transform, false);
            var newLods = new List<LOD>();
            // measure all clump members to pick LOD factors: the merged LOD0 must
            // switch to LOD1 at the right distance or distant cells go no-LOD
            float baseSize = first.size * list[0].localScale.x;
            Bounds dim = default;
            bool isFirst = true;
            foreach (var t in list)
            {
                // Each member is approximated by a cube of side first.size times its x scale,
                // centred on its local position; y and z scale are ignored.
                var b = new Bounds(t.localPosition, Vector3.one * first.size * t.localScale.x);
                if (isFirst) { dim = b; isFirst = false; } else dim.Encapsulate(b);
            }
            // With baseSize 4 and members whose union spans 24m, factor is 6, so a source height
            // of 0.1 becomes 0.6; the 0.01 floor keeps a zero size from dividing by zero.
            float factor = Mathf.Max(dim.size.x, Mathf.Max(dim.size.y, dim.size.z)) / Mathf.Max(0.01f, baseSize);
            for (int li = 0; li < lods.Length; li++)
            {
                // Only the first MeshRenderer of each LOD is merged; a LOD without one contributes
                // nothing and is skipped.
                var mr = lods[li].renderers.FirstOrDefault(r => r is MeshRenderer) as MeshRenderer;
                if (mr == null) continue;
                var srcMesh = mr.GetComponent<MeshFilter>().sharedMesh;
                if (srcMesh == null || !srcMesh.isReadable)
                {
                    Plugin.Log.LogWarning($"merge: {key.Item1} lod{li} not readable, kept single");
                    // Clearing the list makes the check after the loop destroy the partial merged
                    // object, so the whole clump stays as separate props.
                    newLods.Clear();
                    break;
                }
                var mats = mr.sharedMaterials;
                var groups = new List<CombineInstance>();
                var tmp = new List<Mesh>();
                // Submeshes beyond the material count are dropped.
                for (int sub = 0; sub < srcMesh.subMeshCount && sub < mats.Length; sub++)
                {
                    // combine each submesh separately with 32-bit indices
                    var sc = new List<CombineInstance>();
                    foreach (var t in list)
                        sc.Add(new CombineInstance { mesh = srcMesh, subMeshIndex = sub,
                            transform = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) });
                    var sm = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    // Each submesh is merged on its own first, then the results are combined with
                    // mergeSubMeshes false, so there is one submesh per source submesh and
                    // material index sub still matches. UInt32 indices let large clumps exceed
                    // 65535 vertices.
                    sm.CombineMeshes(sc.ToArray(), mergeSubMeshes: true, useMatrices: true);
                    tmp.Add(sm);
                    groups.Add(new CombineInstance { mesh = sm, transform = Matrix4x4.identity });
                }
                var comb = new Mesh { name = $"merged_{key.Item1}_lod{li}", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                comb.CombineMeshes(groups.ToArray(), mergeSubMeshes: false, useMatrices: false);
                // The temporary per-submesh meshes can be destroyed because CombineMeshes has
                // copied their data into comb.
                foreach (var m in tmp) Object.Destroy(m);
                var go = new GameObject("LOD" + li) { layer = layer };
                go.transform.SetParent(merged.transform, false);
                var f = go.AddComponent<MeshFilter>(); f.sharedMesh = comb;
                var rr = go.AddComponent<MeshRenderer>(); rr.sharedMaterials = mats.Take(srcMesh.subMeshCount).ToArray();
                rr.shadowCastingMode = mr.shadowCastingMode; rr.receiveShadows = mr.receiveShadows;
                // Heights are clamped to 1 so a large factor cannot produce a threshold above full
                // screen height.
                newLods.Add(new LOD(Mathf.Clamp01(lods[li].screenRelativeTransitionHeight * factor), new Renderer[] { rr }));
                lodCount++;
            }
            // An empty list means the first LOD was unreadable or no LOD had a MeshRenderer. The
            // loop that follows halves any height that is not below the one before it, so clamped
            // heights 1, 1 become 1, 0.5 and the list stays descending.
            if (newLods.Count == 0) { Object.Destroy(merged); continue; }
            // enforce monotonic LOD heights
            for (int i = 1; i < newLods.Count; i++)
                if (newLods[i].screenRelativeTransitionHeight >= newLods[i - 1].screenRelativeTransitionHeight)
                { var l = newLods[i]; l.screenRelativeTransitionHeight = newLods[i - 1].screenRelativeTransitionHeight * 0.5f; newLods[i] = l; }
            var lg = merged.AddComponent<LODGroup>();
            lg.SetLODs(newLods.ToArray());
            // Recomputes the group's size and centre from the new combined renderers.
            lg.RecalculateBounds();
            foreach (var t in list)
            {
                var lgrp = t.GetComponent<LODGroup>();
                foreach (var l in lgrp.GetLODs())
                    foreach (var r in l.renderers) if (r != null) { removed++; Object.Destroy(r); }
                // clumps counts merged props, not buckets.
                Object.Destroy(lgrp); clumps++;
            }
        }
        // The third value is the number of merged LOD levels built across all buckets.
        return (clumps, removed, lodCount);
    }
}
