/*
 * Finds the tourists' backpacks near the sanctuary's end fire and reports what each one touches.
 * It jumps to the slot segment and waits for it to load. It then checks every Item whose name
 * starts with "Backpack" and lies within 60 m of the fire. For each pack it lists the colliders
 * overlapping a 0.25 m sphere at the pack's centre, tagged "ours" when they sit under the
 * sanctuary root and "game" otherwise. It also casts a ray upward for cover, writes a note and
 * takes a shot.
 */
using System.Collections;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Where the tourists leave their packs, and whether the camp makes that look wrong. Run once
/// the sanctuary is up; every backpack near the fire gets a shot and its overlaps listed.
/// </summary>
public static class BackpackCheck
{
    public static IEnumerator Run(AutoDriver d)
    {
        // Without a running sanctuary the routine ends at once and writes no note.
        var s = SanctuaryRuntime.Current; if (s == null) yield break;
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(5f);

        var center = s.EndFire.transform.position;
        int found = 0;
        foreach (var item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            if (!item.name.StartsWith("Backpack")) continue;
            if ((item.transform.position - center).magnitude > 60f) continue;
            found++;

            var w = item.transform.position;
            var cols = item.GetComponentInChildren<Collider>();
            // The probe point is the centre of the first child collider's bounds. A pack with no
            // collider is probed at its pivot.
            var p = cols != null ? cols.bounds.center : w;
            int n = 0;
            string names = "";
            foreach (var c in Physics.OverlapSphere(p, 0.25f, ~0, QueryTriggerInteraction.Ignore))
            {
                // The pack's own colliders are skipped, so n counts only foreign ones.
                if (c.transform.IsChildOf(item.transform)) continue;
                n++;
                names += $"{(c.transform.parent != null ? c.transform.parent.name + ">" : "")}{c.name}/{(c.transform.IsChildOf(s.Root.transform) ? "ours" : "game")} size {c.bounds.size.x:F1}x{c.bounds.size.y:F1}x{c.bounds.size.z:F1}; ";
            }
            bool above = Physics.Raycast(p, Vector3.up, out var hit, 30f, ~0, QueryTriggerInteraction.Ignore);
            d.Note($"backpack: at {F(w - center)} from the fire, overlapping {n} [{names}], above it {(above ? $"{hit.distance:F1} m {hit.collider.name}" : "open sky")}");
            // (center - w) * -2.5 puts the camera 2.5 m beyond the pack on the side away from the
            // fire, 1.6 m up, looking back at the pack.
            Shots.Take("backpack_" + s.Seed, w + (center - w).normalized * -2.5f + Vector3.up * 1.6f, w, 1000, 600, 60f, true);
        }
        if (found == 0) d.Note("backpack: NONE within 60 m of the top fire");
    }

    static string F(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";
}
