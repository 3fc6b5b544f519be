using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Game;

/// <summary>
/// The shrine ceremony. The daruma can arrive in two ways: the local player reaches the
/// shrine carrying one, or a loose daruma owned by this client lies near it. Either way
/// the daruma is taken, the shrine rings, and a lantern and a honeycomb appear above it.
/// </summary>
public sealed class CarryRunner : MonoBehaviour
{
    private SanctuaryState _s;
    private float _nextDaruma;

    public void Init(SanctuaryState s) { _s = s; }

    void Update()
    {
        Character ch = Character.localCharacter;
        if (ch == null || _s == null || ch.data.dead) return;

        if (Time.time < _nextDaruma) return;
        // Checks run at most twice a second; the 12 m tests and the scene-wide item scan are not
        // repeated every frame.
        _nextDaruma = Time.time + 0.5f;


        Vector3 shrine = _s.Frame.ToWorld(_s.Layout.EndPoint);
        bool arrived = false;

        // ── The daruma ───────────────────────────────────────────────────────
        // Carried: taken from the player once they are within 12 m of the shrine.
        if ((ch.Center - shrine).sqrMagnitude < 12f * 12f)
            arrived = TakeOne(ch, "SakuraDaruma");

        // Loose: only the owner may ask Photon to destroy a photon view.
        foreach (Item d in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
        {
            if (!SakuraItems.Is(d, "SakuraDaruma")) continue;
            if (d.holderCharacter != null) continue;
            // Only the owner may destroy a photon view, so a daruma owned by another client is
            // left for that client's own runner to take.
            if (!d.photonView.IsMine) continue;       // another client's daruma
            if ((d.transform.position - shrine).sqrMagnitude > 12f * 12f) continue;

            PhotonNetwork.Destroy(d.gameObject);
            arrived = true;
        }

        // Both paths may succeed in one pass, yet the ceremony runs once: one ring and one pair of
        // gifts, however many darumas were taken.
        if (!arrived) return;

        // ── The ceremony: the shrine rings, then the two gifts ───────────────
        Interactives.Ring(shrine + Vector3.up, 0);

        foreach (string name in new[] { "Lantern", "Item_Honeycomb" })
        {
            string id = Interactives.ResolveItem(name);
            // A gift whose name does not resolve is skipped; the other gift still spawns.
            if (id == null) continue;
            PhotonNetwork.InstantiateItemRoom(id, shrine + Vector3.up * 1.2f
                + Random.insideUnitSphere * 0.5f, Quaternion.identity, false);
        }
    }

    /// <summary>
    /// Consume one copy of the item the character carries: the one in hand if it is that
    /// item, otherwise the first pocketed copy that is not in the selected slot.
    /// </summary>
    internal static bool TakeOne(Character c, string item)
    {
        Item s=c.data.currentItem;
        // The held copy is consumed after a delay on its own coroutine, but the ceremony starts at
        // once because the return is true.
        if(SakuraItems.Is(s,item)){s.StartCoroutine(s.ConsumeDelayed(true));return true;}
        Player p=c.player;
        if(p==null)return false;
        ushort id=SakuraItems.IdOf(item);
        for(byte i=0;i<p.itemSlots.Length;i++)
        {
            ItemSlot slot=p.itemSlots[i];
            if(slot==null || slot.IsEmpty() || slot.prefab==null || slot.prefab.itemID!=id)continue;
            // The selected slot is skipped because the in-hand check above already covers it; a
            // selected copy that is not the current item is not taken.
            if(c.refs.items.currentSelectedSlot.IsSome && c.refs.items.currentSelectedSlot.Value==i)continue;
            p.EmptySlot(Optionable<byte>.Some(i),true);
            return true;
        }
        return false;
    }
}
