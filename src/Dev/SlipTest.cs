/*
 * Coroutine test for slick moss: it jumps to the sanctuary segment, photographs up to three
 * SlickMoss patches, then warps the local character just outside one patch and pushes it along the
 * patch's forward direction until fall time shows a slip. After the push window and a five-second
 * settle it notes the slip flag, distance moved, height lost, injury and death.
 */
using System.Collections;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// Slick moss: stands the player by the sanctuary's first patch and pushes them onto it, then reports whether they
/// slipped, how far they were carried and what it did to them.
/// </summary>
public static class SlipTest
{
    public static IEnumerator Run(AutoDriver d)
    {
        if (SanctuaryRuntime.Current == null) { d.Note("slip: no sanctuary"); yield break; }
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(4f);

        // Pictures of the first three patches.
        var pads = Object.FindObjectsByType<SlickMoss>(FindObjectsSortMode.None);
        // FindObjectsSortMode.None gives no set order, so which patch counts as first is not
        // fixed.
        d.Note($"slip: {pads.Length} slick moss patches");
        int n = 0;
        foreach (var pad in pads)
        {
            if (n >= 3) break;
            var p = pad.transform.position;
            var outw = pad.transform.forward;
            Shots.Take($"99_slick_{n}_close", p - outw * 3.5f + Vector3.up * 2.2f, p, 1600, 900, 60f);
            Shots.Take($"99_slick_{n}_brink", p - outw * 6f + pad.transform.right * 4f + Vector3.up * 4f, p + outw * 6f + Vector3.down * 4f, 1600, 900, 60f);
            n++;
        }
        if (pads.Length == 0) yield break;

        var me = Character.localCharacter;
        var aff = me.refs.afflictions;
        InputOverride.CrouchNearMoss = false;
        var moss = pads[0];
        // Stands radius plus 1.5 m back from the center against its forward, 1.2 m up; a radius of
        // 2 puts them 3.5 m back.
        DevTools.WarpLocal(moss.transform.position - moss.transform.forward * (moss.Radius + 1.5f) + Vector3.up * 1.2f);
        yield return new WaitForSecondsRealtime(1.5f);
        DevTools.Heal();
        var before = me.Center;
        float t0 = Time.time;
        bool slipped = false;
        // The vertical part is dropped so the push stays horizontal.
        var dir = moss.transform.forward; dir.y = 0; dir.Normalize();
        while (Time.time - t0 < 2.5f)
        {
            // Pushing stops once slipped, so further travel comes from the moss; slipped is set
            // after more than 0.5 s of fall time.
            if (!slipped) me.AddForce(dir * 30f, 1f, 1f);
            if (me.data.fallSeconds > 0.5f) slipped = true;
            yield return new WaitForFixedUpdate();
        }
        Shots.Take("99_slip_after", me.Center - dir * 6f + Vector3.up * 3f, me.Center, 1600, 900, 60f);
        yield return new WaitForSecondsRealtime(5f);
        var after = me.Center;
        // Carried is the straight-line distance between centers; the down figure is positive when
        // they ended lower.
        d.Note($"slip: walked onto the moss -> slipped {slipped}, carried {(after - before).magnitude:F1} m ({before.y - after.y:F1} m down), injury {aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):F2}, dead {me.data.dead}");
    }
}
