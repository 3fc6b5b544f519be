using System;
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using SakuraSanctuary.Game;
using UnityEngine;

namespace SakuraSanctuary.Dev;

/// <summary>
/// The neko plush: spawn it, hold it, squeeze it. Moves to the sanctuary segment, spawns the plush in hand, takes a few
/// pictures of it, presses the primary button through the input override and logs what the bugle hold sees and what
/// the model does, then drops it and pictures it on the ground.
/// </summary>
public static class PlushTest
{
    /// <summary>
    /// Two decimals with the invariant culture, so the logged ratio reads the same on every machine
    /// locale (1.5 prints as "1.50", never "1,50").
    /// </summary>
    private static string F(float v) => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    public static IEnumerator Run(AutoDriver d)
    {
        var state = SanctuaryRuntime.Current;
        if (state is null) { d.Note("plush: no sanctuary"); yield break; }
        var slot = SanctuaryRuntime.SlotSegment;
        MapHandler.JumpToSegment(slot);
        yield return d.WaitFor(() => MapHandler.CurrentSegmentNumber == slot, 30f, "slot active");
        yield return new WaitForSecondsRealtime(4f);

        var me = Character.localCharacter;
        // Takes route point 8, or the last one when the route is shorter. An empty route gives
        // index -1 and throws here.
        var pad = state.Layout.RoutePath[Mathf.Min(8, state.Layout.RoutePath.Count - 1)];
        DevTools.WarpLocal(state.Frame.ToWorld(pad + Vector3.up * 1.2f));
        yield return new WaitForSecondsRealtime(2f);
        d.Note($"plush: registered {SakuraItems.Ready("SakuraNekoPlush")}, meows {SanctuaryAudio.Meows?.Length ?? 0}");
        me.refs.items.SpawnItemInHand("SakuraNekoPlush");
        yield return new WaitForSecondsRealtime(2.5f);

        var held = me.data.currentItem;
        d.Note("plush: holding " + (held == null ? "nothing" : $"{held.GetItemName()} [{held.name}]"));
        // Nothing was spawned in hand, so there is nothing to squeeze or drop and the test stops
        // after the note above.
        if (held == null) { yield break; }
        var sfx = held.GetComponent<BugleSFX>();

        // hand shot, then a third-person one from the side
        var cam = Camera.main.transform;
        // The first shot follows the main camera's own view, two units straight ahead, so it shows
        // what the player sees in hand.
        Shots.Take("plush_1_hand", cam.position, cam.position + cam.forward * 2f, 1600, 900, 60f);
        var side = me.Center + me.transform.right * 1.4f + me.transform.forward * 1.2f + Vector3.up * 0.3f;
        Shots.Take("plush_2_third", side, held.transform.position, 1600, 900, 45f);

        // squeeze: hold the primary button the way a player holds it, on the input override
        InputOverride.Active = true;
        InputOverride.UsePrimary = true;
        var t0 = Time.realtimeSinceStartup;
        bool sawHold = false, sawAudio = false;
        // Starts far above any real scale so the first sampled frame always replaces it. If the
        // model child is missing it stays 99.
        float minY = 99f;
        var model = held.transform.Find("sakura_neko_plush");
        // Samples every frame for 1.4 s of real time while the button is held, recording whether
        // the hold flag, the audio or the model scale ever reacted.
        while (Time.realtimeSinceStartup - t0 < 1.4f)
        {
            if (sfx != null && sfx.hold) sawHold = true;
            if (sfx != null && sfx.buglePlayer != null && sfx.buglePlayer.isPlaying) sawAudio = true;
            if (model != null) minY = Mathf.Min(minY, model.localScale.y);
            // The window is only 0.05 s wide, so at low frame rates no frame may land in it and
            // the squeeze shots are skipped. At high rates several frames can land in it and each
            // overwrites the same files.
            if (Time.realtimeSinceStartup - t0 > 0.35f && Time.realtimeSinceStartup - t0 < 0.4f)
            {
                Shots.Take("plush_3_squeeze_hand", cam.position, cam.position + cam.forward * 2f, 1600, 900, 60f);
                Shots.Take("plush_4_squeeze_third", side, held.transform.position, 1600, 900, 45f);
            }
            yield return null;
        }
        // The button is let go before the override is released, and the 1 s gap lets the release
        // register as a normal button-up.
        InputOverride.UsePrimary = false;
        yield return new WaitForSecondsRealtime(1f);
        InputOverride.Release();
        d.Note($"plush: squeeze -> bugle hold {sawHold}, audio playing {sawAudio} " +
              $"(clip {(sfx != null && sfx.buglePlayer != null && sfx.buglePlayer.clip != null ? sfx.buglePlayer.clip.name : "-")}), " +
              $"model squished to y x{F(minY / Mathf.Max(0.0001f, model != null ? model.localScale.y : 1f))}");

        // drop it in the field and look at it lying there
        byte slotIndex = me.refs.items.currentSelectedSlot.Value;
        var slotData = me.player.GetItemSlot(slotIndex).data;
        // Sent to every client through the item's RPC, so the drop behaves like a real player's
        // drop. The slot's data is passed along with the item.
        me.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All,
            0f, slotIndex, me.Center + me.transform.forward * 0.8f, Vector3.zero, held.transform.rotation, slotData, false);
        yield return new WaitForSecondsRealtime(2.5f);

        Item lying = null;
        foreach (var it in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            // Takes the first neko plush found in the ground state. If another one is already
            // lying in the scene, that one may be picked instead.
            if (SakuraItems.Is(it, "SakuraNekoPlush") && it.itemState == ItemState.Ground) { lying = it; break; }
        }
        if (lying != null)
        {
            var p = lying.transform.position;
            Shots.Take("plush_5_ground", p + new Vector3(0.9f, 0.6f, -0.9f), p + Vector3.up * 0.15f, 1600, 900, 40f);
            d.Note($"plush: on the ground at {state.Frame.ToLocal(p)}");
        }
        else d.Note("plush: not found on the ground after dropping");
    }
}
