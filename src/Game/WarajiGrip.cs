using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Game;

/// Waraji: straw sandals that save their wearer from a slip at a cost in wear, and wear down while
/// walking. The wear rides the item as a FloatItemData (1 down to 0) and only ever falls; a
/// worn-out pair is consumed.
public static class WarajiGrip
{
    /// <summary>
    /// A fresh pair at wear 1 lasts four saves, since 4 x 0.25 = 1.
    /// </summary>
    public const float PerSave = 0.25f;   // four saves wear a pair through
    public const float WalkSeconds = 600f; // ten minutes of walking per pair

    /// <summary>
    /// Returns the first inventory slot holding a waraji, or -1. A pair that has no wear entry yet
    /// is given one at full wear, 1.
    /// </summary>
    private static int Find(Character c, out FloatItemData wear)
    {
        wear = null;
        var p = c?.player;
        if (p == null || !SakuraItems.Ready(SakuraItems.Waraji)) return -1;
        ushort id = SakuraItems.IdOf(SakuraItems.Waraji);
        for (byte i = 0; i < p.itemSlots.Length; i++)
        {
            var slot = p.itemSlots[i];
            // A slot without item data is skipped, because wear cannot be stored on it.
            if (slot == null || slot.IsEmpty() || slot.prefab == null || slot.prefab.itemID != id || slot.data == null) continue;
            if (!slot.data.TryGetDataEntry(DataEntryKey.Durability, out wear))
            {
                wear = slot.data.RegisterNewEntry<FloatItemData>(DataEntryKey.Durability);
                wear.Value = 1f;
            }
            return i;
        }
        return -1;
    }

    /// A save spends wear on the pair; returns whether a pair was found.
    public static bool TrySave(Character c)
    {
        int slot = Find(c, out var wear);
        if (slot < 0) return false;
        Wear(c, slot, wear, PerSave);
        Plugin.Log.LogInfo($"waraji: saved {c.characterName} from slipping, {wear.Value:P0} left");
        return true;
    }

    /// Walking on the ground wears the pair by dt / WalkSeconds; called every frame. Climbing,
    /// being airborne or moving slowly doesn't count.
    public static void Walk(Character c, float dt)
    {
        if (c == null || !c.data.isGrounded || c.data.isClimbing) return;
        var v = c.data.avarageVelocity;
        // The check uses horizontal speed only, so falling or sliding vertically does not wear the
        // pair.
        if (new Vector2(v.x, v.z).magnitude < 1.2f) return;   // standing around, or moving slowly, doesn't count
        int slot = Find(c, out var wear);
        if (slot >= 0) Wear(c, slot, wear, dt / WalkSeconds);
    }

    private static void Wear(Character c, int slot, FloatItemData wear, float amount)
    {
        // Wear is clamped at 0, so a worn-out pair stays at 0 until it is removed.
        wear.Value = Mathf.Max(0f, wear.Value - amount);
        if (wear.Value > 0f) return;
        // Worn out: a pair held in hand is consumed, otherwise its slot is emptied.
        var held = c.data.currentItem;
        // Only the held pair at the selected slot takes the consume path; a pair held from another
        // slot is emptied from its slot.
        if (SakuraItems.Is(held, SakuraItems.Waraji) && c.refs.items.currentSelectedSlot.IsSome && c.refs.items.currentSelectedSlot.Value == slot)
            held.StartCoroutine(held.ConsumeDelayed(true));
        else
            c.player.EmptySlot(Optionable<byte>.Some((byte)slot), true);
        Plugin.Log.LogInfo("waraji: worn through");
    }
}
