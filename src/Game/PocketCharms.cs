using UnityEngine;

namespace SakuraSanctuary.Game;

/// <summary>
/// Charms work from the item slots, not only from the hand: the waraji wear as their wearer
/// walks, and an omamori takes the hurt out of a hard fall and is spent on it. Runs for the local
/// climber, whose slots this client keeps.
/// </summary>
public sealed class PocketCharms : MonoBehaviour
{
    /// <summary>A drop of more than this many metres is a hard fall.</summary>
    public const float HardDrop = 6f;
    /// <summary>The most injury a hard fall leaves under the omamori.</summary>
    public const float Bruise = 0.05f;

    private float _top;
    private bool _warded;

    private void Update()
    {
        var c = Character.localCharacter;
        if (c == null || c.data.dead) { _warded = false; return; }
        WarajiGrip.Walk(c, Time.deltaTime);

        float y = c.Center.y;
        if (c.data.isGrounded || c.data.isClimbing || ShrineItems.UmbrellaUp)
        {
            // A landing under the charm spends it; a fall caught on a hold or an open wagasa costs nothing.
            if (_warded && c.data.isGrounded && !ShrineItems.UmbrellaUp) Spend(c);
            _warded = false;
            _top = y;
            return;
        }
        // The drop is measured from the highest point since the climber last stood or held on.
        _top = Mathf.Max(_top, y);
        if (_top - y < HardDrop || Slot(c, SakuraItems.Omamori) < 0) return;
        // Renewed every frame of the fall, so the cap still holds on the frame it lands.
        c.refs.movement.CapFallDamage(Bruise, 0.5f);
        _warded = true;
    }

    /// <summary>The first item slot holding the named item, or -1.</summary>
    private static int Slot(Character c, string item)
    {
        var p = c.player;
        if (p == null || !SakuraItems.Ready(item)) return -1;
        ushort id = SakuraItems.IdOf(item);
        for (byte i = 0; i < p.itemSlots.Length; i++)
        {
            var slot = p.itemSlots[i];
            if (slot != null && !slot.IsEmpty() && slot.prefab != null && slot.prefab.itemID == id) return i;
        }
        return -1;
    }

    private static void Spend(Character c)
    {
        // The charm in hand is consumed first, else a pocketed one.
        if (CarryRunner.TakeOne(c, SakuraItems.Omamori))
            Plugin.Log.LogInfo("omamori: took the hurt out of a fall, and is spent");
    }
}
