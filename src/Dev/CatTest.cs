/*
 * Walks through the temple cats and the ways of touching one. It lists every cat sorted by name,
 * then photographs each from close by and notes whether it sleeps and what TempleCats.Near reports
 * beside it. The first cat is petted twice, with stamina pinned to 0.3 before each pet, so the two
 * changes can be compared. Last, the scout sprints past that cat from behind under InputOverride,
 * and the note records how far the cat moved.
 */
using System.Collections;
using System.Linq;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// What to do with a cat: where they lie, every way of touching one, and how a sleeping one
/// answers being run past.
/// </summary>
public static class CatTest
{
    public static IEnumerator Run(AutoDriver d)
    {
        var s = SanctuaryRuntime.Current; if (s == null) yield break;
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(5f);
        PetalStorm.Suspended = true;
        var me = Character.localCharacter;

        var cats = Object.FindObjectsByType<TempleCats.Cat>(FindObjectsSortMode.None)
            .OrderBy(c => c.name).ToArray();
        d.Note($"cats: {cats.Length} ({string.Join(", ", cats.Select(c => $"{c.Coat} at {s.Frame.ToLocal(c.transform.position)}"))})");

        foreach (var cat in cats)
        {
            var p = cat.transform.position;
            // Vector3.back turned by the cat's rotation points behind the cat, so the scout is
            // placed 4 m behind it and 1.2 m up.
            var fwd = cat.transform.rotation * Vector3.back;
            DevTools.WarpLocal(p + fwd * 4f + Vector3.up * 1.2f);
            yield return new WaitForSecondsRealtime(2.5f);
            // Passing false leaves out inactive children, so a cat counts as asleep only while an
            // active child has "_sleep" in its name.
            bool asleep = cat.GetComponentsInChildren<Transform>(false).Any(t => t.name.Contains("_sleep"));
            Shots.Take($"cat_{cat.Coat}_{(asleep ? "asleep" : "awake")}",
                p + fwd * 1.1f + Vector3.up * 0.45f + cat.transform.right * 0.4f, p + Vector3.up * 0.22f,
                width: 1000, height: 700, fov: 45f, smallScreen: true);
            // The ghost-shield query is made 3 m to the +x side of the cat, with a radius of 8.
            d.Note($"cat {cat.Coat}: {(asleep ? "asleep" : "awake")}, ghost shield here {TempleCats.Near(p + Vector3.right * 3f, 8f)}");
        }
        // The petting and sprint steps below all use cats[0], so they need at least one cat.
        if (cats.Length == 0) yield break;

        var cat0 = cats[0];
        var cp = cat0.transform.position;
        DevTools.WarpLocal(cp + Vector3.right * 1.2f + Vector3.up * 1f);
        yield return new WaitForSecondsRealtime(2f);

        me.data.currentStamina = 0.3f;
        // One frame passes between setting and reading, so 'before' is whatever value the game
        // leaves after its own update.
        yield return null;
        float before = me.data.currentStamina;
        bool can = cat0.IsInteractible(me);
        cat0.Interact(me);
        yield return null;
        float after = me.data.currentStamina;
        yield return new WaitForSecondsRealtime(1.5f);
        // Stamina is reset to the same 0.3, so the second pet's change can be compared directly
        // with the first.
        me.data.currentStamina = 0.3f;
        yield return null;
        float secondBefore = me.data.currentStamina;
        cat0.Interact(me);
        yield return null;
        float secondAfter = me.data.currentStamina;
        d.Note($"cat pet: interactible {can} ('{cat0.GetInteractionText()}'), stamina {before:F2} -> {after:F2} (first), {secondBefore:F2} -> {secondAfter:F2} (second, no bonus)");
        Shots.Screen("cat_pet_view");
        yield return new WaitForSecondsRealtime(2f);

        var before0 = cat0.transform.position;
        var behind = (cat0.transform.rotation * Vector3.back).normalized;
        DevTools.WarpLocal(cp + behind * 5f + Vector3.up * 1.2f);
        yield return new WaitForSecondsRealtime(2f);
        // The scout starts 5 m behind the cat, and -behind faces toward it, so a straight run
        // passes over the cat's spot.
        float yaw = Quaternion.LookRotation(-behind).eulerAngles.y;
        // Crouching near moss is turned off for the run and switched back on once the override is
        // released.
        InputOverride.CrouchNearMoss = false;
        InputOverride.Active = true;
        InputOverride.Move = Vector2.up;
        InputOverride.Sprint = true;
        float t0 = Time.time;
        float sprintTop = 0f;
        float gap0 = 99f;
        while (Time.time - t0 < 2.6f)
        {
            // The look direction is written again every frame, so the heading stays fixed while
            // Move pushes forward.
            me.data.lookValues = new Vector2(yaw, 0f);
            // Only the horizontal part of the average velocity counts toward top speed. gap0
            // starts at 99 so the first frame's distance replaces it.
            sprintTop = Mathf.Max(sprintTop, new Vector2(me.data.avarageVelocity.x, me.data.avarageVelocity.z).magnitude);
            var to = cat0.transform.position - me.Center;
            gap0 = Mathf.Min(gap0, new Vector2(to.x, to.z).magnitude);
            yield return null;
        }
        d.Note($"cat startle run: top speed {sprintTop:F1} m/s, closest {gap0:F1} m");
        InputOverride.Release();
        InputOverride.CrouchNearMoss = true;
        yield return new WaitForSecondsRealtime(1.5f);
        // The cat's movement is measured from where it stood before the warp behind it.
        d.Note($"cat startle: moved {Vector3.Distance(before0, cat0.transform.position):F1} m when sprinted past");
        yield return new WaitForSecondsRealtime(3f);
    }
}
