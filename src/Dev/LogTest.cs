/*
 * A development coroutine that moves to the sanctuary slot segment and photographs the log river
 * pool. It then tests up to four floating logs, warping the local scout just above each one and
 * recording whether the log carries the scout or the scout slips off. Every finding is reported as
 * a note through the driver. Each trial has two stages: a drop trace over 1.5 s of real time, then
 * three seconds of game time with one hip raycast per frame.
 */
using System.Collections;
using System.Linq;
using System.Text;
using SakuraSanctuary.Game;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Bring the logs onto the island and see whether a scout standing on one is carried by it
/// or slides off it.
/// </summary>
public static class LogTest
{
    /// <summary>
    /// The driver supplies the waits and the notes. The coroutine ends silently when there is no
    /// sanctuary runtime, and ends with a note when the island has no log river.
    /// </summary>
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current;
        if (s == null) yield break;
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        // Once the segment reports active, six more seconds of real time pass before anything is
        // measured.
        yield return new WaitForSecondsRealtime(6f);
        PetalStorm.Suspended = true;                     // no petals in the shots

        var lr = LogRiver.Current;
        if (lr == null) { d.Note("logs: no log river on this island"); yield break; }
        var c = Character.localCharacter;
        var pool = lr.Pool;
        var g = s.Layout.Terrain;
        Vector3 pc = s.Frame.ToWorld(pool.Center);
        // Pool width and length are the half extents doubled. The grid floor is sampled at the
        // centre and at a quarter of the width to each side.
        d.Note(string.Format("pool: water {0:F1}, {1:F0} x {2:F0} m, grid floor at centre {3:F1}, at +-quarter {4:F1} / {5:F1}",
            pool.Water, pool.HalfWidth * 2f, pool.HalfLength * 2f,
            g.Sample(pool.Center.x, pool.Center.z),
            g.Sample(pool.Center.x - pool.HalfWidth * 0.5f, pool.Center.z),
            g.Sample(pool.Center.x + pool.HalfWidth * 0.5f, pool.Center.z)));
        // This camera sits 14 m beyond the pool's side edge and 6 m up. The next one sits 26 m
        // above the pool and 10 m back. Both aim at the pool centre.
        Shots.Take("logs_pool_side", pc + s.Frame.DirToWorld(Vector3.right) * (pool.HalfWidth + 14f) + Vector3.up * 6f, pc, 1600, 900, leaveLoose: true);
        Shots.Take("logs_pool_top", pc + Vector3.up * 26f + s.Frame.DirToWorld(Vector3.back) * 10f, pc, 1600, 900, leaveLoose: true);

        for (int i = 0; i < 4; i++)
        {
            var floaters = lr.DevFloating();
            // If nothing is floating, this pass only waits one second and still counts, so fewer
            // than four logs may be tested.
            if (floaters.Count == 0) { yield return new WaitForSecondsRealtime(1f); continue; }
            // The index is i*5 modulo the count. With 7 floaters, that picks 0, 5, 3, then 1.
            var log = floaters[(i * 5) % floaters.Count];
            // Only the first pass lists every collider, including inactive children, each with a
            // downward ray against the terrain mask.
            if (i == 0)                                  // what do the colliders look like
                foreach (var col in log.GetComponentsInChildren<Collider>(true))
                {
                    bool ray = Physics.Raycast(col.bounds.center + Vector3.up * 4f, Vector3.down, out var hit, 8f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
                    d.Note($"  log collider {col.GetType().Name} '{col.name}' enabled {col.enabled} trigger {col.isTrigger} layer {LayerMask.LayerToName(col.gameObject.layer)} size {col.bounds.size} convex {(col is MeshCollider mc ? mc.convex.ToString() : "-")} mesh {(col is MeshCollider mc2 && mc2.sharedMesh != null ? mc2.sharedMesh.vertexCount.ToString() : "-")} ray from above hits {(ray ? hit.collider.name : "nothing")}; body kinematic {log.isKinematic} detect {log.detectCollisions}");
                }

            // The enabled collider with the largest bounds diagonal stands in for the deck. Its
            // bounds top at the centre becomes the landing point, or the log's position if there
            // is no collider.
            Collider col0 = log.GetComponentsInChildren<Collider>().Where(x => x.enabled).OrderByDescending(x => x.bounds.size.magnitude).FirstOrDefault();
            Vector3 top = col0 != null ? new Vector3(col0.bounds.center.x, col0.bounds.max.y, col0.bounds.center.z) : log.position;
            Vector3 p0 = log.position;
            yield return new WaitForFixedUpdate();
            // Velocity comes from one fixed step of displacement. The warp leads by 0.6 s of
            // travel plus 1.6 m up, so a log moving at 2 m/s puts the scout 1.2 m ahead.
            Vector3 vel = (log.position - p0) / Time.fixedDeltaTime;
            DevTools.WarpLocal(top + vel * 0.6f + Vector3.up * 1.6f);
            StringBuilder trace = new();
            // Each sample holds local height, horizontal distance to the log, g when grounded, and
            // the distances from the ground point and the head to the deck collider. Those
            // distances are -1 when there is no collider.
            for (int k = 0; k < 15; k++)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                Vector3 cl = s.Frame.ToLocal(c.Center);
                Vector3 ol = s.Frame.ToLocal(log.position);
                float gap = col0 != null ? Vector3.Distance(col0.ClosestPoint(c.data.groundPos), c.data.groundPos) : -1f;
                Rigidbody head = c.GetBodypartRig(BodypartType.Head);
                float underGap = col0 != null && head != null ? Vector3.Distance(col0.ClosestPoint(head.position), head.position) : -1f;
                trace.Append($" {cl.y:F1}/{new Vector2(cl.x - ol.x, cl.z - ol.z).magnitude:F1}{(c.data.isGrounded ? "g" : "")}[gp {gap:F2} ft {underGap:F2}]");
            }
            d.Note($"log {i} drop (scout y / distance to log): {trace}");
            int carried0 = LogRiver.LocalCarried;
            // Recording the starting offset lets the slide measure exclude the log's own travel.
            Vector3 off0 = c.Center - log.position;      // how it sits on the log in its frame
            Vector3 logStart = log.position;
            float t0 = Time.time;
            string ground = ""; int onLog = 0, frames = 0;
            // This window uses game time, unlike the real-time waits above.
            while (Time.time - t0 < 3f)
            {
                if (Physics.Raycast(c.GetBodypartRig(BodypartType.Hip).position, Vector3.down, out var hit, 3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                {
                    // The on-log count tallies frames whose hit belongs to this log's rigidbody.
                    // The ground text keeps only the last hit.
                    if (hit.rigidbody == log) onLog++;
                    ground = $"{hit.collider.name} (rb {(hit.rigidbody != null ? hit.rigidbody.name : "none")}, layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}, {hit.distance:F2} m, hip height {c.data.targetHipHeight:F2})";
                }
                frames++;
                yield return null;
            }
            Vector3 moved = log.position - logStart;         // how far the log ran
            Vector3 slide = c.Center - log.position - off0;  // how far it ran out from under the scout
            Vector3 lg = s.Frame.ToLocal(top);
            // The scout's feet are taken as the centre's local height minus 1 m.
            d.Note($"log {i}: top {lg.y:F2} (grid floor there {g.Sample(lg.x, lg.z):F2}), scout feet {s.Frame.ToLocal(c.Center).y - 1f:F2}; log moved {moved.magnitude:F2} m, the scout slipped {new Vector2(slide.x, slide.z).magnitude:F2} m against it, grounded {c.data.isGrounded}, carried frames {LogRiver.LocalCarried - carried0}, on the log {onLog}/{frames} frames, under the hip: {ground}");
        }
    }
}
