using System.Collections;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// The camp's draw-distance culling, checked from inside the built camp: at twelve points along
/// the route and four look directions, how many instances it hides and how many of those a ray
/// can still see. Then a tree and the bamboo grove are filmed swaying under a forced wind.
/// </summary>
public static class CullTest
{
    public static bool OnlyClip;

    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current; if (s == null) yield break;
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(6f);
        PetalStorm.Suspended = true;

        var sc = s.Root.GetComponent<SceneCulling>();
        var path = s.Layout.RoutePath;
        int totalWrong = 0;
        // k runs 1..12 at k/13, so both route ends are left out (7.7% to 92.3%). OnlyClip makes
        // the upper bound 0 and skips the whole check.
        for (int k = 1; k <= (OnlyClip ? 0 : 12); k++)
        {
            float at = k / 13f;
            // E.g. 131 route points at 1/13 gives index 10.
            int ci = Mathf.RoundToInt(at * (path.Count - 1));
            DevTools.WarpLocal(s.Frame.ToWorld(path[ci] + Vector3.up * 1.2f));
            var me = Character.localCharacter;
            for (int i = 0; i < 4; i++)
            {
                float t0 = Time.realtimeSinceStartup;
                // The look is held every frame for 1.6 s of real time, so the camera has turned
                // before Verify reads its position.
                while (Time.realtimeSinceStartup - t0 < 1.6f) { me.data.lookValues = new Vector2(i * 90, -5); yield return null; }
                var eye = Camera.main.transform.position;
                var (hidden, wrong, worst, worstName) = sc.Verify(eye);
                totalWrong += wrong;
                d.Note($"cull at {at:P0} look {i * 90} (grid {sc.GridAboveEye(eye):F1} m above eye): {hidden} hidden, {wrong} visible by ray{(wrong > 0 ? $" (nearest {worst:F0} m: {worstName})" : "")}");
            }
        }
        d.Note($"cull check: {totalWrong} wrongly hidden in total");

        // Then from outside, under a wind: find a clear view of a tree and of the bamboo grove,
        // and film it swaying.
        var mask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        var all = Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None);
        // Each entry: label, name prefixes split on '|', and camera distance in metres.
        foreach (var (tag, pre, reach) in new[] { ("tree", "sakura_classic|sakura_twin|sakura_weeping", 16f), ("bamboo", "bamboo_grove", 12f) })
        {
            var pres = pre.Split('|');
            Vector3 bestEye = Vector3.zero, bestAim = Vector3.zero;
            bool clear = false;
            // The nearest few to several points along the route; the first with a clear view wins.
            foreach (float f in new[] { 0.30f, 0.20f, 0.45f, 0.60f, 0.10f })
            {
                var near = s.Frame.ToWorld(path[Mathf.RoundToInt(f * (path.Count - 1))]);
                foreach (var g in all.Where(g => pres.Any(p => g.name.StartsWith(p))).OrderBy(g => Vector3.Distance(g.transform.position, near)).Take(12))
                {
                    // Bounds start as a zero-size box at the pivot, so the pivot is always inside
                    // them.
                    var b = g.GetComponentsInChildren<Renderer>().Aggregate(new Bounds(g.transform.position, Vector3.zero), (bb, r) => { bb.Encapsulate(r.bounds); return bb; });
                    // The trunk rather than the canopy: the camera goes around the wood, lower down.
                    Vector3 aimAt = b.center + Vector3.up * b.extents.y * 0.10f;
                    // Twelve directions, 30° apart; stops at the first clear one.
                    for (int i = 0; i < 12 && !clear; i++)
                    {
                        var dir = Quaternion.Euler(0, i * 30f, 0) * Vector3.forward;
                        Vector3 spot = aimAt + dir * reach + Vector3.up * 2f;
                        var lp = s.ToLocal(spot);
                        // Rejected when the terrain there is less than 1 m below the camera. This
                        // is checked only inside the terrain's area.
                        if (s.Layout.Terrain.Contains(lp.x, lp.z) && s.Layout.Terrain.Sample(lp.x, lp.z) > lp.y - 1f) continue;
                        if (Physics.Linecast(spot, aimAt, (int)mask, QueryTriggerInteraction.Ignore)) continue;
                        // Not behind another of these nearby: a shot would otherwise be of that one.
                        var ray = new Ray(spot, (aimAt - spot).normalized);
                        bool behindAnother = false;
                        foreach (var other in all)
                        {
                            // Any LODGroup within reach of the camera counts as a blocker, not
                            // only the named kinds.
                            if (other == g || Vector3.Distance(other.transform.position, spot) > reach) continue;
                            var ob = other.GetComponentsInChildren<Renderer>().Aggregate(new Bounds(other.transform.position, Vector3.zero), (bb, r) => { bb.Encapsulate(r.bounds); return bb; });
                            // Only blockers hit closer than reach minus half the target's extents
                            // count, e.g. 16 - 6×0.5 = 13 m.
                            if (ob.IntersectRay(ray, out float dist) && dist < reach - b.extents.magnitude * 0.5f) { behindAnother = true; break; }
                        }
                        if (behindAnother) continue;
                        bestEye = spot;
                        bestAim = aimAt;
                        clear = true;
                    }
                    if (clear) break;
                }
                if (clear) break;
            }
            if (!clear) { d.Note($"sway clip {tag}: no free view found"); continue; }
            DevTools.WarpLocal(bestEye + Vector3.down * 1.5f);
            foreach (var (wtag, wind) in new[] { ("breeze", 0.45f), ("storm", 1f) })
            {
                // Each wind gets 1 s to take hold, then 24 frames 0.1 s apart. ForceWind goes back
                // to -1 only after both kinds are done.
                SceneCulling.ForceWind = wind;
                yield return new WaitForSecondsRealtime(1f);
                for (int f = 0; f < 24; f++)
                {
                    Shots.Take($"sway_{tag}_{wtag}_{f:00}", bestEye, bestAim, 800, 600, 55f, smallScreen: true);
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            }
        }
        SceneCulling.ForceWind = -1f;
    }
}
