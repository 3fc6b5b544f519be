using Photon.Pun;
using SakuraSanctuary.Core;
using UnityEngine;
using Zorro.Core;

namespace SakuraSanctuary.Game;

/// An open wagasa wears out: over eighty seconds held open (faster while a
/// petal storm blows) its uses drain and it is consumed. Only its holder
/// drains it. The item's icon follows its open or closed state.
public sealed class WagasaWear : MonoBehaviour
{
  public const float OpenSeconds = 80f;

  private Item _item;
  private Parasol _parasol;
  private bool _torn;
  private bool _iconOpen;
  private static Texture2D _open, _closed;

  private void Start()
  {
    _item = GetComponent<Item>();
    _parasol = GetComponent<Parasol>();
    // A new wagasa has no uses entry yet; starting it at full gives the drain below a value to
    // read.
    if (_item != null && !_item.HasData(DataEntryKey.ItemUses))
      _item.SetUseRemainingPercentage(1f);
  }

  private void Update()
  {
    if (_item == null || _parasol == null) return;
    bool mineNow = _item.holderCharacter != null && _item.holderCharacter.IsLocal;
    if (mineNow && _parasol.isOpen && _item.photonView.IsMine && !_torn)
    {
      FloatItemData du = _item.GetData<FloatItemData>(DataEntryKey.ItemUses);
      PetalStorm storm = PetalStorm.Current;
      float wind = storm != null && storm.Blowing ? 1.6f : 1f;
      // Each second open takes 1/80 of the uses, or 1.6/80 in a blowing storm, so a full wagasa
      // lasts 80 s, or 50 s in the storm. Clamped at zero so it never goes negative.
      du.Value = Mathf.Max(0f, du.Value - (wind / OpenSeconds) * Time.deltaTime);
      if (du.Value <= 0f)
      {
        // Set before consuming so the delayed consume is started only once.
        _torn = true;
        _item.StartCoroutine(_item.ConsumeDelayed(true));
      }
    }
    // the icon follows the open state while held locally; refreshed every
    // 30 frames while open
    bool open = mineNow && _parasol.isOpen && !_torn;
    // The periodic refresh reapplies the open icon every 30 frames.
    if (open != _iconOpen || (open && Time.frameCount % 30 == 0)) SetIcon(open);
  }

  private void OnDisable()
  {
    // Leaves the shared database icon closed when this wagasa goes away open.
    if (_iconOpen) SetIcon(false);
  }

  // Swaps the wagasa's database icon and every inventory icon that shows it.
  private void SetIcon(bool open)
  {
    _iconOpen = open;
    // The textures are static, loaded once and shared by every wagasa.
    _open ??= Embedded.Icon("wagasa_open");
    _closed ??= Embedded.Icon("wagasa_closed");
    ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
    if (db == null || !db.itemLookup.TryGetValue(SakuraItems.IdOf(SakuraItems.Wagasa), out Item item) || item == null) return;
    Texture2D want = open ? _open : _closed;
    // Icons are swapped only when they differ, so the every-30-frames refresh costs little.
    if (want == null || item.UIData.icon == want) return;
    item.UIData.icon = want;
    item.UIData.altIcon = want;
    // Only icons showing one of the two wagasa textures are touched; other items' icons keep
    // theirs.
    foreach (InventoryItemUI ii in Object.FindObjectsByType<InventoryItemUI>(FindObjectsSortMode.None))
      if (ii.icon != null &&
          (ii.icon.texture == _open || ii.icon.texture == _closed))
        ii.icon.texture = want;
  }
}
