/*
 * Jumps to the sanctuary's slot segment and waits for it to settle, then walks every RespawnChest,
 * including inactive ones. For each one it measures its offset from both campfires, counts the
 * sanctuary or temple colliders overlapping its bounds and casts a ray upward to test for open
 * sky. Each finding goes to the driver's notes. Active statues within 120 m of the end fire are
 * also photographed.
 */
using System.Collections;
using System.Linq;

using UnityEngine;

namespace SakuraSanctuary.Dev
{
    /// <summary>
    /// Finds every checkpoint statue and reports where it stands relative to the start and end
    /// campfires, whether it overlaps our own geometry and whether there is open sky above it.
    /// Statues near the end fire are photographed.
    /// </summary>
    public static class StatueCheck
    {
        /// <summary>
        /// Prints a vector with one decimal per axis, for example (12.3, -4.0, 7.5).
        /// </summary>
        static string F(Vector3 v) => $"({v.x:F1}, {v.y:F1}, {v.z:F1})";

        public static IEnumerator Run(AutoDriver d)
        {
            var s = Game.SanctuaryRuntime.Current;
            // Without a running sanctuary there are no campfires or roots to measure against, so
            // the check ends without a note.
            if (s == null) yield break;
            var slot = Game.SanctuaryRuntime.SlotSegment;
            MapHandler.JumpToSegment(slot);
            yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
            // The fixed five seconds after the segment switch give the segment's objects time to
            // finish appearing before they are searched.
            yield return new WaitForSecondsRealtime(5f);

            Vector3 fire = s.StartFire.transform.position;
            Vector3 end = s.EndFire.transform.position;
            int n = 0;
            foreach (var rc in Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Vector3 p = rc.transform.position;
                string rootName = rc.transform.root.name;
                bool inCampRoot = rc.transform.IsChildOf(s.CampRoot.transform);

                // Anything of ours overlapping the statue means it is standing in our geometry.
                var cols = rc.GetComponentsInChildren<Collider>(true);
                // The box is the union of all the statue's child colliders. If it has none, a 1 m
                // cube at its position is used instead.
                Bounds b = cols.Length > 0 ? cols[0].bounds : new Bounds(p, Vector3.one);
                foreach (var c in cols) b.Encapsulate(c.bounds);
                int ours = 0; string which = "";
                // Only 60% of the half-extents is used, so colliders that merely touch the
                // statue's outer faces are not counted. The query covers all layers and ignores
                // triggers.
                foreach (var c in Physics.OverlapBox(b.center, b.extents * 0.6f, rc.transform.rotation, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The statue's own colliders always overlap its box, so they are skipped.
                    if (c.transform.IsChildOf(rc.transform)) continue;
                    if (c.transform.IsChildOf(s.Root.transform) || (Game.SanctuaryBuilder.TempleRoot != null && c.transform.IsChildOf(Game.SanctuaryBuilder.TempleRoot.transform)))
                    {
                        ours++; which += c.name + " ";
                    }
                }
                // The ray starts 0.2 m above the top of the bounds so it clears the statue itself.
                // Any hit within 30 m above means no open sky.
                bool openSky = !Physics.Raycast(b.center + Vector3.up * (b.extents.y + 0.2f), Vector3.up, 30f, ~0, QueryTriggerInteraction.Ignore);

                d.Note($"respawn statue {n}: '{rc.name}' under '{rootName}' (camp root {inCampRoot}), active {rc.gameObject.activeInHierarchy}, from start fire {F(p - fire)}, from end fire {F(p - end)}, inside our geometry {ours} [{which}], open sky above {openSky}");

                if (rc.gameObject.activeInHierarchy && (p - end).magnitude < 120f)
                {
                    Shots.Take($"statue_{n}", p + (end - p).normalized * 0f + new Vector3(3f, 2f, 3f), p + Vector3.up * 1f, 1000, 700, 55f);
                }
                // The counter also advances for inactive or distant statues, so shot names line up
                // with the statue numbers in the notes.
                n++;
            }
            if (n == 0) d.Note("respawn statue: NONE in the scene");
            yield return new WaitForSecondsRealtime(3f);
        }
    }
}
