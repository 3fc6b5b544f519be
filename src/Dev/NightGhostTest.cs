/*
 * Runs a scripted check sequence for the sanctuary slot and records each result with d.Note, plus
 * screenshots taken with Shots. Every section works on the same local character and its
 * afflictions, and the steps run in a fixed order. First each food is eaten from a set status
 * baseline, and its before and after values are noted. Next a log listener counts slips and saves
 * over two sprints across slick moss, and then TrySave is called five times. Finally the clock is
 * set to night, the first ghost is approached and shooed, and a second ghost is tested with a
 * lantern.
 */
using System.Collections;
using System.Linq;
using SakuraSanctuary.Gen;
using SakuraSanctuary.Game;
using static SakuraSanctuary.Game.GhostNight;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SakuraSanctuary.Dev;

// Night test: each food, slick moss with and without waraji, then the placed
// ghosts at night: standing still near one, shooing it, and a lit lantern.
public static class NightGhostTest
{
    /// <summary>
    /// Formats a float to two decimals for the notes, so 0.5f becomes "0.50".
    /// </summary>
    private static string F(float v) => v.ToString("F2");

    public static IEnumerator Run(AutoDriver d)
    {
        var state = SanctuaryRuntime.Current;
        // With no sanctuary loaded the coroutine ends at once, without a note.
        if (state == null) { yield break; }

        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        // Waits up to 30 s for the segment switch, then 4 s more in real time, which ignores the
        // time scale.
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, timeout: 30f, what: "slot active");
        yield return new WaitForSecondsRealtime(4f);
        // Stays set for all the tests below.
        PetalStorm.Suspended = true;

        var me = Character.localCharacter;
        var afflictions = me.refs.afflictions;
        // Assigned before section 2, and the local crossMoss coroutine closes over it.
        SlickMoss moss = null;

        // 1: each food, with what it changes.
        var foods = new[]
        {
            ("SakuraOnigiri", "onigiri"),
            ("SakuraTaiyaki", "taiyaki"),
            ("SakuraMochi", "sakura mochi"),
        };
        // Each food starts from the same baseline: hunger set to 0.5, cold and drowsy raised by
        // 0.3, and extra stamina zeroed.
        foreach (var (item, label) in foods)
        {
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f, true);
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.3f, false, true, true, false, false);
            afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.3f, false, true, true, false, false);
            me.data.extraStamina = 0f;
            // These values are taken before eating, so each note shows the change that food made.
            var hunger0 = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
            var cold0 = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
            var drowsy0 = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);

            ShrineItems.Give(me, item);
            yield return new WaitForSecondsRealtime(2f);
            // Read after the 2 s wait so the given item can reach the hand; if it is null, nothing
            // is eaten and the note says "held nothing".
            var held = me.data.currentItem;
            // The camera sits 1.4 ahead along the flat look direction and 0.4 up, and aims 0.3
            // above the character's center.
            Shots.Take("food_" + label.Replace(' ', '_'), me.Center + me.data.lookDirection_Flat * 1.4f + Vector3.up * 0.4f,
                me.Center + Vector3.up * 0.3f, 900, 600);
            // FinishCastPrimary completes the primary use directly, and the 2 s wait comes before
            // the statuses are read again.
            if (held != null) { held.FinishCastPrimary(); yield return new WaitForSecondsRealtime(2f); }

            d.Note($"{label}: held {(held != null ? held.name : "nothing")}; hunger {F(hunger0)} -> {F(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger))}, extra stamina {F(me.data.extraStamina)}, cold {F(cold0)} -> {F(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold))}, drowsy {F(drowsy0)} -> {F(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy))}");
            // Heal runs after each note, before the next food sets its baseline.
            DevTools.Heal();
        }

        // 2: slick moss with and without the waraji — sprint across the patch
        // for 2.6 s and count slips vs saves.
        moss = Object.FindObjectsByType<SlickMoss>(FindObjectsSortMode.None).FirstOrDefault();
        // Without any SlickMoss in the scene, section 2 is skipped and a note says so.
        if (moss != null)
        {
            int slips = 0, saves = 0;
            // Counts by matching log text, so only lines logged while it is subscribed count.
            Application.LogCallback capture = (msg, st, lt) =>
            {
                if (msg.Contains("slick moss:") && msg.Contains("slipped")) { slips++; }
                if (msg.Contains("waraji: saved")) { saves++; }
            };
            IEnumerator crossMoss(string label)
            {
                // This is the horizontal perpendicular to the moss forward; a forward of (0,0,1)
                // gives Cross(up, forward) = (1,0,0).
                var along = Vector3.Cross(Vector3.up, moss.transform.forward).normalized;
                // The start point is Radius + 4 back along that line and 1.5 up, so the sprint
                // passes through the patch.
                DevTools.WarpLocal(moss.transform.position - along * (moss.Radius + 4f) + Vector3.up * 1.5f);
                yield return new WaitForSecondsRealtime(1.5f);
                DevTools.Heal();
                // Forward input moves along the line because the look yaw is rewritten every
                // frame.
                var yaw = Quaternion.LookRotation(along).eulerAngles.y;
                // These are the counts before the run, so the note shows only this run's slips and
                // saves.
                var s0 = slips; var v0 = saves;
                // Turned off for the run and turned back on after Release.
                InputOverride.CrouchNearMoss = false;
                InputOverride.Active = true;
                InputOverride.Move = Vector2.up;
                InputOverride.Sprint = true;
                var t0 = Time.time;
                // The run is timed with the scaled Time.time, while the waits around it use real
                // time.
                while (Time.time - t0 < 2.6f) { me.data.lookValues = new Vector2(yaw, 0f); yield return null; }
                InputOverride.Release();
                InputOverride.CrouchNearMoss = true;
                yield return new WaitForSecondsRealtime(2f);
                d.Note($"moss run {label}: slipped {slips - s0}x, saved by sandals {saves - v0}x");
                DevTools.Heal();
            }
            // Subscribed only around the two runs and removed right after them.
            Application.logMessageReceived += capture;
            yield return crossMoss("barefoot");
            ShrineItems.Give(me, "SakuraWaraji");
            yield return new WaitForSecondsRealtime(2f);
            yield return crossMoss("with waraji");
            Application.logMessageReceived -= capture;

            // ...and five slips with waraji worn: still equipped, one save each.
            foreach (var slot2 in me.player.itemSlots)
                if (slot2 != null && !slot2.IsEmpty() && slot2.prefab != null && slot2.prefab.itemID == SakuraItems.IdOf("SakuraWaraji"))
                { me.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot2.itemSlotID), true); break; }
            // The loop above empties the first slot holding a waraji, and a new pair is given, so
            // the five save attempts start from freshly given sandals.
            ShrineItems.Give(me, "SakuraWaraji");
            yield return new WaitForSecondsRealtime(2f);
            Shots.Take("waraji_held", me.Center + me.data.lookDirection_Flat * 1.4f + Vector3.up * 0.4f,
                me.Center + Vector3.up * 0.3f, 900, 600);
            var sb = new System.Text.StringBuilder();
            // Each pass notes whether TrySave returned true and whether any slot still holds the
            // waraji ID 1.2 s later.
            for (int i = 0; i < 5; i++)
            {
                var saved = SakuraSanctuary.Game.WarajiGrip.TrySave(me);
                yield return new WaitForSecondsRealtime(1.2f);
                var still = me.player.itemSlots.Any(sl => sl != null && !sl.IsEmpty() && sl.prefab != null
                    && sl.prefab.itemID == SakuraItems.IdOf("SakuraWaraji"));
                sb.Append($" slip {i + 1}: saved {saved}, still has {still};");
            }
            d.Note("waraji:" + sb);
        }
        else { d.Note("waraji: no slick moss on this island"); }

        // 3: ghosts at night, and what holding still does to them.
        var day = DayNightManager.instance;
        // 22.5 is 22:30, and the 10 s wait gives the night time to take effect before the ghosts
        // are read.
        day.timeOfDay = 22.5f;
        yield return new WaitForSecondsRealtime(10f);
        var ghosts = Object.FindObjectsByType<Ghost>(FindObjectsSortMode.None);
        d.Note($"ghosts: {ghosts.Length}, night {F(YozakuraNight.Night)}");
        // Without ghosts the coroutine ends here, before any ghost check.
        if (ghosts.Length == 0) { yield break; }
        var ghost = ghosts[0];
        var gp = ghost.transform.position;
        // Horizontal direction from the player to the ghost; if it is within 0.1 units (squared
        // length 0.01), forward is used instead of normalizing a near-zero vector.
        var gdir = gp - me.Center; gdir.y = 0f;
        gdir = gdir.sqrMagnitude > 0.01f ? gdir.normalized : Vector3.forward;
        // The player starts 8 units back on that line.
        DevTools.WarpLocal(gp - gdir * 8f);
        yield return new WaitForSecondsRealtime(2f);
        Shots.Take("ghost_calm", gp - gdir * 2.2f + Vector3.up * 0.5f, gp + Vector3.up * 0.3f, 1000, 700, 50f);
        // At 2.5 units, cold is read now and again after a 1.2 s and a 6 s wait.
        DevTools.WarpLocal(gp - gdir * 2.5f);
        var coldBefore = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
        yield return new WaitForSecondsRealtime(1.2f);
        // The ghost counts as woken if any active child renderer's shared material name contains
        // "angry".
        var woke = ghost.GetComponentsInChildren<Renderer>(false).Any(r => r.sharedMaterial != null && r.sharedMaterial.name.Contains("angry"));
        Shots.Take("ghost_angry", ghost.transform.position - gdir * 2f + Vector3.up * 0.5f, ghost.transform.position + Vector3.up * 0.3f, 1000, 700, 50f);
        yield return new WaitForSecondsRealtime(6f);
        var coldAfter = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold);
        d.Note($"ghosts: woken {woke}, cold {F(coldBefore)} -> {F(coldAfter)} after 6 s standing still");
        yield return Shots.Screen("ghost_player_view", me.Center, ghost.transform.position);

        // 4: shoo — is it offered, and is the ghost gone after E.
        var offered = ghost.IsInteractible(me);
        ghost.Interact(me);
        yield return new WaitForSecondsRealtime(1.5f);
        // True when no enabled, active renderer with "ghost" in its material name is left.
        var gone = !ghost.GetComponentsInChildren<Renderer>(false).Any(r => r.enabled && r.gameObject.activeInHierarchy
            && r.sharedMaterial != null && r.sharedMaterial.name.Contains("ghost"));
        d.Note($"ghosts: shoo offered {offered}, gone after E {gone}");

        // 5: lantern — lit, and a second ghost must stay asleep.
        if (ghosts.Length > 1)
        {
            // Runs only when at least two ghosts were found.
            var other = ghosts[1];
            var invName = Interactives.ResolveItem("Lantern");
            // If ResolveItem gives null, the lantern test is skipped with no note.
            if (invName != null)
            {
                me.refs.items.SpawnItemInHand(invName);
                yield return new WaitForSecondsRealtime(2f);
                var lantern = me.data.currentItem != null ? me.data.currentItem.GetComponent<Lantern>() : null;
                if (lantern != null)
                {
                    // Used only when the held item has a Lantern component.
                    me.data.currentItem.FinishCastPrimary();
                    yield return new WaitForSecondsRealtime(1f);
                }
                DevTools.WarpLocal(other.transform.position + Vector3.right * 2.5f);
                yield return new WaitForSecondsRealtime(2f);
                var woke2 = other.GetComponentsInChildren<Renderer>(false).Any(r => r.sharedMaterial != null && r.sharedMaterial.name.Contains("angry"));
                // "Lit" reads false when no lantern was held.
                d.Note($"ghosts: lantern lit {lantern != null && lantern.lit}, second ghost woken {woke2} (should be false)");
            }
        }

        // Puts the clock back to 11:00.
        day.timeOfDay = 11f;
    }
}
