// Stand-in for the game's RoR2.UI.LogBook.LogBookController: plain values, no game rules.
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2.UI.LogBook
{
    /// <summary>
    /// BuildPickupEntries gives an empty array here, while the game's logbook builds an entry for
    /// each pickup.
    /// </summary>
    public class LogBookController : MonoBehaviour
    {
        private static Entry[] BuildPickupEntries(Dictionary<ExpansionDef, bool> expansionAvailability) => new Entry[0];

        private static bool IsEntryPickupItemWithoutLore(Entry entry)
        {
            ItemDef itemDef = entry.extraData is PickupIndex pickupIndex ? ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None) : null;
            return itemDef && !Language.currentLanguage.TokenIsRegistered(itemDef.loreToken);
        }
    }
}
