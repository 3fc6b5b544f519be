/*
 * Runs a coroutine that jumps to the sanctuary's slot segment and logs, through the driver, the
 * state of the terrain mesh colliders and whether each sampled rest spot on the main route has
 * terrain within 1.5 m below it. The ground probe runs four times: at the start, after up to six
 * wind gusts, after the local player has been warped along the route, and after a visit to the
 * summit end point. Run stores the root position in RootAtStart before the gusts, and
 * PhysicsReport measures root drift against that value. GroundReport and PhysicsReport build
 * one-line summaries from the same collider filter and ray settings.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using SakuraSanctuary.Game;
using SakuraSanctuary.Gen;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Checks whether the terrain under our landscape is actually present and colliding, both in
/// Unity's collision world and with the terrain ray mask the game uses.
/// </summary>
public static class TerrainCheck
{
    /// <summary>
    /// Run sets this just before the gusts. Until then it holds the default zero vector, so
    /// PhysicsReport's drift figure is the root's distance from the world origin.
    /// </summary>
    public static Vector3 RootAtStart;

    public static System.Collections.IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        // With no active sanctuary the coroutine ends without writing any notes.
        if (s == null)
        {
            yield break;
        }
        Segment slot = SanctuaryRuntime.SlotSegment;

        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30, "slot active");
        // A fixed settling pause after the segment switch, before any colliders are counted.
        yield return new WaitForSecondsRealtime(6f);

        PetalStorm.Suspended = true;
        // FindObjectsOfTypeAll also returns inactive objects and asset-side colliders. The
        // valid-scene check keeps only colliders placed in a scene, and the name prefix picks out
        // terrain chunks.
        var terrainAtStart = Resources.FindObjectsOfTypeAll<MeshCollider>()
            .Where(m => m != null && m.gameObject.scene.IsValid()
                && m.name.StartsWith("SakuraTerrain")).ToList();
        d.Note($"terrain chunks: {terrainAtStart.Count}, inactive {terrainAtStart.Count(c => !c.gameObject.activeInHierarchy)}, " +
               $"collider off {terrainAtStart.Count(c => !c.enabled)}, no mesh {terrainAtStart.Count(c => c.sharedMesh == null)}");
        // Lists at most ten chunks that are inactive, have the collider disabled or have no mesh,
        // with each chunk's parent name or "-".
        foreach (var probe in terrainAtStart.Where(c => !c.gameObject.activeInHierarchy || !c.enabled || c.sharedMesh == null).Take(10))
        {
            d.Note($"  off: {probe.name} parent {(probe.transform.parent != null ? probe.transform.parent.name : "-")} " +
                   $"active {probe.gameObject.activeInHierarchy} enabled {probe.enabled}");
        }
        // Only main nodes are probed, both here and in GroundReport.
        var nodes = s.Layout.Nodes.Where(n => n.Main).ToList();

        void Ground(string when)
        {
            var sb = new StringBuilder();
            int missing = 0;
            // The stride aims at about 18 samples. With 40 nodes the stride is 40/18 = 2, giving
            // indices 0, 2, up to 38, which is 20 probes. With fewer than 18 nodes the integer
            // division gives 0, which is clamped to 1 so every node is probed.
            for (int i = 0; i < nodes.Count; i += Mathf.Max(1, nodes.Count / 18))
            {
                Vector3 p = s.Frame.ToWorld(nodes[i].Pos);
                // The ray starts 40 m above the spot and runs 90 m, so it covers everything from
                // 40 m above to 50 m below. It tests only the terrain mask and ignores triggers.
                if (Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 90f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    float off = hit.point.y - p.y;
                    // A hit more than 1.5 m from the spot counts as missing and is logged with
                    // collider name and offset, such as " 7:Rock@-2.3".
                    if (Mathf.Abs(off) > 1.5f)
                    {
                        missing++;
                        sb.Append($" {i}:{hit.collider.name}@{off:F1}");
                    }
                }
                else
                {
                    // No terrain anywhere in the 90 m span.
                    missing++;
                    sb.Append($" {i}:nothing");
                }
            }
            d.Note($"ground {when}: {missing} rest spots without their ground:{sb}");
        }

        Ground("at start");
        // Taken after the first probe and before any gust, so the notes below show movement caused
        // only by the gusts.
        RootAtStart = s.Root.transform.position;
        int faceCount = s.Layout.WindFaces.Count;
        // At most six gusts are sent; with fewer than six faces, each face gets one.
        for (int i = 0; i < Mathf.Min(6, faceCount); i++)
        {
            // Gust i goes to face i * faceCount / 6, spreading up to six gusts over the faces;
            // with 12 faces they hit 0, 2, 4, 6, 8 and 10. The strength rises by 40 per gust.
            Net.ToAll(new object[] { (byte)Net.Msg.Gust, i * faceCount / 6, 40f * i, 1.5f });
            yield return new WaitForSecondsRealtime(0.5f);
            // Measured half a second after each gust, as the distance from RootAtStart.
            d.Note($"gust {i} on face {i * faceCount / 6}: root moved {(s.Root.transform.position - RootAtStart).magnitude:F3} m");
        }
        Ground("after the gusts");

        // Uses the same stride as Ground and warps the local player 1.3 m above each sampled spot,
        // pausing 1.2 s at each.
        for (int i = 0; i < nodes.Count; i += Mathf.Max(1, nodes.Count / 18))
        {
            DevTools.WarpLocal(s.Frame.ToWorld(nodes[i].Pos) + Vector3.up * 1.3f);
            yield return new WaitForSecondsRealtime(1.2f);
        }
        Ground("after the climb");
        // The offset is applied in layout space before converting to world space, and then 1.2 m
        // is added straight up.
        DevTools.WarpLocal(s.Frame.ToWorld(s.Layout.EndPoint + new Vector3(4f, 1.5f, -6f)) + Vector3.up * 1.2f);
        yield return new WaitForSecondsRealtime(7f);
        d.Note($"at the summit fire: segment {MapHandler.CurrentSegmentNumber}, root active {s.Root.activeInHierarchy}");
        Ground("after the summit fire");
        // Collected again so the counts can be compared with the ones taken at the start.
        var terrainAfter = Resources.FindObjectsOfTypeAll<MeshCollider>().Where(m => m != null && m.gameObject.scene.IsValid()
            && m.name.StartsWith("SakuraTerrain")).ToList();
        d.Note($"terrain chunks now: {terrainAfter.Count}, inactive {terrainAfter.Count(c => !c.gameObject.activeInHierarchy)}, " +
               $"collider off {terrainAfter.Count(c => !c.enabled)}");
        foreach (var probe in terrainAfter.Where(c => !c.gameObject.activeInHierarchy || !c.enabled).Take(6))
        {
            // The parent chain shows which ancestor has been switched off.
            d.Note($"  off: {probe.name} parent chain {Chain(probe.transform)}");
        }
        d.Note($"segment now {MapHandler.CurrentSegmentNumber}, slot {slot}, root active {s.Root.activeInHierarchy}");
    }

    /// <summary>
    /// Uses the same sampling and 1.5 m rule as the local Ground function but returns a string, and
    /// logs collider names without offsets.
    /// </summary>
    public static string GroundReport(SanctuaryState s)
    {
        var nodes = s.Layout.Nodes.Where(n => n.Main).ToList();
        var sb = new StringBuilder();
        int missing = 0;
        for (int i = 0; i < nodes.Count; i += Mathf.Max(1, nodes.Count / 18))
        {
            Vector3 p = s.Frame.ToWorld(nodes[i].Pos);
            if (!Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 90f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) ||
                Mathf.Abs(hit.point.y - p.y) > 1.5f)
            {
                missing++;
                // On a miss the hit struct stays default with a null collider, so the entry reads
                // "nothing". On a hit that is too far off, the entry gives the collider's name.
                sb.Append($" {i}:{(hit.collider != null ? hit.collider.name : "nothing")}");
            }
        }
        var terrains = Resources.FindObjectsOfTypeAll<MeshCollider>()
            .Where(m => m != null && m.gameObject.scene.IsValid() && m.name.StartsWith("SakuraTerrain")).ToList();
        return $"{missing} rest spots without ground ({sb}), chunks {terrains.Count} inactive {terrains.Count(c => !c.gameObject.activeInHierarchy)}, " +
               $"segment {MapHandler.CurrentSegmentNumber}, root active {s.Root.activeInHierarchy}";
    }

    public static string PhysicsReport(SanctuaryState s, Vector3 target)
    {
        var terrains = Resources.FindObjectsOfTypeAll<MeshCollider>()
            .Where(m => m != null && m.gameObject.scene.IsValid() && m.name.StartsWith("SakuraTerrain")).ToList();
        // Ranks chunks by the distance from the target to their bounds, and a target inside a
        // chunk's bounds scores zero. If there are no chunks the result is null and the chunk part
        // reads "none".
        var nearest = terrains.OrderBy(c => (c.bounds.ClosestPoint(target) - target).sqrMagnitude).FirstOrDefault();
        string rayHit = "-";
        if (nearest != null)
        {
            // Collider.Raycast tests only this one collider and ignores layers. This separates a
            // collider that cannot be hit at all from one that the terrain mask leaves out.
            rayHit = nearest.Raycast(new Ray(target + Vector3.up * 40f, Vector3.down), out RaycastHit hit, 90f)
                ? $"hits at {hit.point.y - target.y:F2}" : "misses";
        }
        // Tests all layers and includes triggers; only the first five collider names are listed.
        var all = Physics.RaycastAll(target + Vector3.up * 40f, Vector3.down, 90f, ~0, QueryTriggerInteraction.Collide);
        return $"root moved {(s.Root.transform.position - RootAtStart).magnitude:F2} m (now {s.Root.transform.position}), " +
               $"scene {s.Root.scene.name} loaded {s.Root.scene.isLoaded}, " +
               $"nearest chunk " + (nearest != null
                   ? $"{nearest.name} bounds {nearest.bounds.center}/{nearest.bounds.size} mesh {(nearest.sharedMesh != null ? nearest.sharedMesh.vertexCount : -1)} " +
                     $"enabled {nearest.enabled} layer {LayerMask.LayerToName(nearest.gameObject.layer)}, collider ray {rayHit}"
                   : "none") +
               $"; all-layer ray: {all.Length} hits ({string.Join(",", all.Take(5).Select(x => x.collider.name))}); " +
               $"autoSync {Physics.autoSyncTransforms}, sim {Physics.simulationMode}, physics scene default {Physics.defaultPhysicsScene.IsValid()}";
    }

    /// <summary>
    /// Walks from the transform up to the top of its hierarchy, marks objects whose own active flag
    /// is off with "(OFF)" and ends every name with " &lt; ". An example result is "Chunk3 &lt;
    /// Terrain(OFF) &lt; Root &lt; ".
    /// </summary>
    private static string Chain(Transform t)
    {
        var sb = new StringBuilder();
        for (Transform cur = t; cur != null; cur = cur.parent)
        {
            sb.Append(cur.name).Append(cur.gameObject.activeSelf ? "" : "(OFF)").Append(" < ");
        }
        return sb.ToString();
    }
}
