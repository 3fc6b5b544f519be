/*
 * Jumps to the sanctuary's slot segment and scans every terrain cell whose value in the
 * environment's External grid lies more than 2.5 units above the ground. From just above each such
 * cell it casts a ray straight up and counts the cell as open when nothing but the sanctuary's own
 * objects, the temple or characters is hit. Open cells are then clustered by distance, and the six
 * largest clusters are photographed from an offset. Counts and cluster positions go to the
 * driver's notes.
 */
namespace SakuraSanctuary.Dev
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using SakuraSanctuary.Game;
    using UnityEngine;

    /// <summary>
    /// Looks under the summit from below, where cave openings would show. For the cave work.
    /// </summary>
    public static class UnderCheck
    {
        public static IEnumerator Run(AutoDriver d)
        {
            var s = SanctuaryRuntime.Current;
            if (s == null) yield break;
            var slot = SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            // Waits for the segment number to report the slot, then five real-time seconds, before
            // any terrain is read or rays are cast.
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
            yield return new WaitForSecondsRealtime(5f);

            var env = WaterBuilder.Env;
            var g = s.Layout.Terrain;
            if (env == null || env.External == null) { d.Note("under: no environment"); yield break; }
            // Pushes pending transform changes into the physics scene so the raycasts below see
            // colliders where they currently are.
            Physics.SyncTransforms();

            int hidden = 0, withAir = 0;
            var openCells = new List<Vector3>();
            for (int j = 0; j < g.H; j++) for (int i = 0; i < g.W; i++)
            {
                float roof = env.External[i, j];
                // A NaN roof means no cover and is skipped. Otherwise the roof must clear the
                // ground by more than 2.5. For example, ground 10 with roof 12 is skipped, while
                // roof 13 counts as hidden.
                if (float.IsNaN(roof) || roof <= g[i, j] + 2.5f) continue;
                hidden++;
                // The probe is in layout-local coordinates and starts 0.6 above the ground so the
                // ray begins clear of the surface. It is stored local and only converted to world
                // for the ray and the shots.
                var probe = new Vector3(g.Xof(i), g[i, j] + 0.6f, g.Zof(j));
                bool blocked = false;
                // The ray reaches the roof plus 4 units on all layers and ignores triggers. Any
                // one hit that is not excluded marks the cell blocked, so the unordered hit list
                // does not matter.
                foreach (var h in Physics.RaycastAll(s.Frame.ToWorld(probe), Vector3.up, roof - g[i, j] + 4f, ~0,
                    QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.transform.IsChildOf(s.Root.transform)) continue;
                    if (SanctuaryBuilder.TempleRoot != null && h.collider.transform.IsChildOf(SanctuaryBuilder.TempleRoot.transform)) continue;
                    if (h.collider.GetComponentInParent<Character>() != null) continue;
                    blocked = true;
                    break;
                }
                if (blocked) continue;
                withAir++;
                openCells.Add(probe);
            }
            d.Note($"under: {hidden} hidden ground cells, {withAir} with open air above (no game rock right over them)");
            // Group the open ones so the real holes are what gets looked at first.
            var groups = new List<(Vector3 at, int n)>();
            foreach (var c in openCells)
            {
                // Greedy clustering: a cell joins the first group whose anchor, the group's first
                // cell, lies within 15 units (225 squared). Anchors never move, so the grouping
                // follows the row-by-row scan order.
                int idx = groups.FindIndex(v => (v.at - c).sqrMagnitude < 15f * 15f);
                if (idx < 0) groups.Add((c, 1));
                else groups[idx] = (groups[idx].at, groups[idx].n + 1);
            }
            int shot = 0;
            foreach (var c in groups.OrderByDescending(v => v.n).Take(6))
            {
                d.Note($"under: open cluster at {c.at} ({c.n} cells)");
                // The camera sits 18 along x, 10 up and -18 along z from the cluster in the local
                // frame, looking at it.
                var from = c.at + new Vector3(18f, 10f, -18f);
                Shots.Take($"under_{shot++}", s.Frame.ToWorld(from), s.Frame.ToWorld(c.at), 1000, 600, 65f);
                yield return null;
            }
        }
    }
}
