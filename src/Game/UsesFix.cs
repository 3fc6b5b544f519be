using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Items with a use count can arrive with no saved remainder, so they start
    /// spent and the bar reads empty. This starts them with all their uses.
    /// </summary>
    public sealed class UsesFix : MonoBehaviour
    {
        private void Start()
        {
            var item = GetComponent<Item>();
            // Items with no use count are skipped.
            if (item == null || item.totalUses <= 0) return;
            var data = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            // Saved data is kept: only an item with no stored remainder is set full.
            if (data.HasData) return;
            data.HasData = true;
            data.Value = item.totalUses;
            item.SetUseRemainingPercentage(1f);
        }
    }
}
