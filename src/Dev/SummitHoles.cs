/*
 * Probes the sanctuary's slot segment for holes. It first logs each ChunkingVizBox with its full
 * hierarchy path, local position, scale and the objects it lists. It then samples a grid of
 * downward rays around the end campfire, switches the sanctuary root off, samples again and counts
 * the spots whose ground vanished or moved. The root is switched back on before the final step.
 * That step warps the player 10 m under a point on the route and reports where they are two
 * seconds later.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>
    /// Lists the chunking boxes in the scene, then samples the floor around the end campfire and
    /// counts the spots that lose their ground when our segment is switched off. Finally warps
    /// under the way to see where the fall catcher leaves the player.
    /// </summary>
    public static class SummitHoles
    {
        public static IEnumerator Run(AutoDriver d)
        {
            var s = Game.SanctuaryRuntime.Current;
            if (s == null) { d.Note("summit holes: no sanctuary"); yield break; }
            var slot = Game.SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
            yield return new WaitForSecondsRealtime(4f);

            var boxes = Object.FindObjectsByType<ChunkingVizBox>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var b in boxes)
            {
                string path = b.name;
                // Builds a slash-separated path by walking up the parents, so boxes with the same
                // name can be told apart.
                for (var t = b.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                // Null entries print as "null", and objects switched off on themselves are marked
                // "(off)".
                var objs = b.objects == null ? "none" : string.Join(", ", b.objects.Select(o => o == null ? "null" : o.name + (o.activeSelf ? "" : "(off)")));
                d.Note($"chunk box {path} active {b.gameObject.activeInHierarchy} at {s.Frame.ToLocal(b.transform.position)} size {b.transform.localScale} -> {objs}");
            }

            Vector3 end = s.Layout.EndPoint;
            var pts = new System.Collections.Generic.List<Vector3>();
            // Rays fall from 60 m above the end point on a 4 m grid: 31 columns over x from -60 to
            // 60 and 26 rows over z from -60 to 40, 806 points in all. The layout is in local
            // coordinates and is turned into world space per point.
            for (float dz = -60; dz <= 40; dz += 4)
                for (float dx = -60; dx <= 60; dx += 4)
                    pts.Add(s.Frame.ToWorld(new Vector3(end.x + dx, end.y + 60, end.z + dz)));

            int mask = ~0;
            bool[] before = new bool[pts.Count];
            float[] hitY = new float[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                // A hit counts as ground only if it lies no more than 45 m below the end fire's
                // world height. Deeper hits are treated as no floor at all.
                before[i] = Physics.Raycast(pts[i], Vector3.down, out var hit, 200f, mask, QueryTriggerInteraction.Ignore) && hit.point.y > s.Frame.ToWorld(end).y - 45f;
                hitY[i] = before[i] ? hit.point.y : float.NaN;
            }

            s.Root.SetActive(false);
            // SyncTransforms makes the deactivated colliders drop out of raycasts at once instead
            // of after the next physics step.
            Physics.SyncTransforms();
            yield return null;
            int lost = 0, near = 0;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < pts.Count; i++)
            {
                if (!before[i]) continue;
                // A spot keeps its ground only if the new hit lies within 1.5 m of the earlier
                // height. Ground that disappears or drops further counts as lost.
                bool still = Physics.Raycast(pts[i], Vector3.down, out var hit, 200f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - hitY[i]) < 1.5f;
                if (still) continue;
                lost++;
                Vector3 l = s.Frame.ToLocal(pts[i]);
                // Lost spots within 30 m of the fire, measured horizontally, are counted as near.
                // Only the first 12 are listed as offsets from the end point.
                if (new Vector2(l.x - end.x, l.z - end.z).magnitude < 30f) { near++; if (near <= 12) sb.Append($" ({l.x - end.x:F0},{l.z - end.z:F0})"); }
            }
            s.Root.SetActive(true);
            Physics.SyncTransforms();
            yield return new WaitForSecondsRealtime(1f);

            // Warp under a spot on the way and see where the fall catcher leaves us.
            Vector3 probe = s.Layout.RoutePath[s.Layout.RoutePath.Count / 3];
            DevTools.WarpLocal(s.Frame.ToWorld(probe + Vector3.down * 10));
            yield return new WaitForSecondsRealtime(2f);
            var ch = Character.localCharacter;
            Vector3 lp = s.ToLocal(ch.Center);
            // A negative value means the player is still below the terrain surface sampled at
            // their local position.
            d.Note($"fall catcher: warped 10 m under the way at {probe}, 2 s later {lp.y - s.Layout.Terrain.Sample(lp.x, lp.z):F1} m relative to the surface, dead {ch.data.dead}");

            // The total counts only the spots that had ground before the root was switched off.
            d.Note($"summit holes: {lost} of {before.Count(b => b)} floor spots around the end campfire lose their ground when the segment is switched off; {near} within 30 m of the fire:{sb}");
        }
    }
}
