/*
 * Finds which sanctuary colliders stand in a walker's way along the whole route. Each route cell
 * is dropped onto the terrain with a short downward ray. A capsule of radius 0.4 from 0.75 m to
 * 1.55 m above that ground is then checked for overlaps. Colliders that IsGround does not reject
 * are gathered per collider, with the first cell that hit them and how many cells did. The report
 * lists them in route order and ends with counts per name family.
 */
using System.Collections;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Where the placed scenery is in the way: every sanctuary collider found along the whole route
/// inside a body's swept corridor.
/// </summary>
public static class ClearanceTest
{
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current; if (s == null) { d.Note("clearance: no sanctuary"); yield break; }
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(4f);

        int mask = (int)HelperFunctions.terrainMapMask;
        var r = 0.4f;
        var hits = new Collider[16];
        var found = new System.Collections.Generic.Dictionary<Collider, (int cell, Vector3 at, int cells)>();
        int cells = 0;
        var route = s.Layout.RoutePath;
        for (int i = 0; i < route.Count; i++)
        {
            var w = s.Frame.ToWorld(route[i]);
            float g = w.y;
            // The ray starts 2.5 m above the route point and reaches 5 m down. If it misses, the
            // route point's own height is used as the ground.
            if (Physics.Raycast(w + Vector3.up * 2.5f, Vector3.down, out var hit, 5f, mask, QueryTriggerInteraction.Ignore)) g = hit.point.y;
            var a = new Vector3(w.x, g + 0.75f, w.z);
            var b = new Vector3(w.x, g + 1.55f, w.z);
            int n = Physics.OverlapCapsuleNonAlloc(a, b, r, hits, mask, QueryTriggerInteraction.Ignore);
            cells++;
            for (int j = 0; j < n; j++)
            {
                var c = hits[j];
                if (IsGround(c)) continue;
                // Only the first sighting sets the cell and point; later sightings only raise the
                // count. A collider hit at cells 10, 11 and 12 ends as (10, route[10], 3).
                found[c] = found.TryGetValue(c, out var f) ? (f.cell, f.at, f.cells + 1) : (i, route[i], 1);
            }
            // The loop gives up the frame every 200 cells.
            if (i % 200 == 0) yield return null;
        }
        var byName = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var kv in found.OrderBy(kv => kv.Value.cell))
        {
            var name = Describe(kv.Key);
            // Everything from the first underscore followed by digits to the end is cut away, so
            // "Gate/post_12" and "Gate/post_7b" fall under "Gate/post".
            var key = System.Text.RegularExpressions.Regex.Replace(name, @"_\d+.*$", "");
            byName[key] = byName.TryGetValue(key, out var c) ? c + 1 : 1;
            d.Note($"clearance: {name} on route cell {kv.Value.cell} at {kv.Value.at} ({kv.Value.cells} cells)");
        }
        d.Note($"clearance: {found.Count} colliders in the way on {cells} route cells; " +
            string.Join(", ", byName.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")));
    }

    /// <summary>
    /// Not in the way: the terrain, or anything outside the sanctuary's own roots.
    /// </summary>
    static bool IsGround(Collider col)
    {
        bool inSanctuary = false;
        // The walk checks the collider and each of its ancestors. A terrain name at any level
        // marks it as ground right away. Otherwise it is ground only when no ancestor is named
        // SakuraSanctuary or SakuraTemple.
        for (var t = col.transform; t != null; t = t.parent)
        {
            if (t.name.StartsWith("SakuraTerrain") || t.name == "Terrain") return true;
            if (t.name == "SakuraSanctuary" || t.name == "SakuraTemple") inSanctuary = true;
        }
        return !inSanctuary;
    }

    static string Describe(Collider col)
    {
        var t = col.transform;
        // The name has the form parent/name, with "(Clone)" removed so that instances of one
        // prefab share a name.
        return (t.parent != null ? t.parent.name + "/" + t.name : t.name).Replace("(Clone)", "");
    }
}
