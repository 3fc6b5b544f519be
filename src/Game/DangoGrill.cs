using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Game;

// Yaki-dango: a dango that is cooked once becomes a yaki-dango skewer in the
// holder's hand, in place of the game's own cooking result.
public sealed class DangoGrill : MonoBehaviour
{
  private void Start()
  {
    var cooking = GetComponent<ItemCooking>();
    var db = SingletonAsset<ItemDatabase>.Instance;
    // Without the skewer item or cooking component the dango keeps the game's normal cooking.
    if (cooking == null || db == null || !db.itemLookup.TryGetValue(
      SakuraItems.IdOf("SakuraYakiDango"), out Item skewer) || skewer == null) return;
    cooking.additionalCookingBehaviors = new AdditionalCookingBehavior[] {
      new CookIntoHand { replaceWithItem = skewer, cookedAmountToTrigger = 1, onlyOnce = true }
    };
    // The default cook result is turned off so the skewer replaces it.
    cooking.ignoreDefaultCookBehavior = true;
  }
}

/// Destroys the cooked item and hands its holder the replacement in the
/// emptied hand.
[System.Serializable]
public sealed class CookIntoHand : AdditionalCookingBehavior
{
  public Item replaceWithItem;

  public override void TriggerBehaviour(int cookedAmount)
  {
    // Read before the destroy, which the holder and position are needed after.
    Character holder = itemCooking.item.holderCharacter;
    Vector3 at = itemCooking.transform.position;
    if (itemCooking.photonView.IsMine)
    {
      itemCooking.item.ClearDataFromBackpack();
      Photon.Pun.PhotonNetwork.Destroy(itemCooking.gameObject);
      if (holder != null)
      {
        // The slot is emptied first so the skewer is spawned into an empty hand.
        holder.player.EmptySlot(holder.refs.items.currentSelectedSlot, true);
        holder.refs.items.SpawnItemInHand(replaceWithItem.gameObject.name);
      }
    }
    // nobody holds it: the master client spawns the replacement in place
    if (holder == null && Photon.Pun.PhotonNetwork.IsMasterClient)
      Photon.Pun.PhotonNetwork.InstantiateItemRoom(replaceWithItem.gameObject.name, at,
                                              Quaternion.identity, true);
  }
}
