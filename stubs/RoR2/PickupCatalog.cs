// Stand-in for the game's RoR2.PickupCatalog: holds what SetEntries gives it, no game content.
using System;

namespace RoR2
{
    public static class PickupCatalog
    {
        private static PickupDef[] entries = Array.Empty<PickupDef>();

        public static int pickupCount => entries.Length;

        public static void SetEntries(PickupDef[] pickupDefs)
        {
            entries = pickupDefs;
            for (int i = 0; i < entries.Length; i++) entries[i].pickupIndex = new PickupIndex(i);
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < entries.Length ? entries[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(string pickupName) => Find(def => def.internalName == pickupName);

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex == ItemIndex.None ? PickupIndex.none : Find(def => def.itemIndex == itemIndex);

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => equipmentIndex == EquipmentIndex.None ? PickupIndex.none : Find(def => def.equipmentIndex == equipmentIndex);

        public static PickupIndex FindPickupIndex(ItemTier tier) => Find(def => def.itemIndex == ItemIndex.None && def.equipmentIndex == EquipmentIndex.None && def.itemTier == tier);

        /// <summary>
        /// This stub always returns PickupIndex.none, while the game returns the scrap pickup for
        /// tiers that have scrap.
        /// </summary>
        public static PickupIndex FindScrapIndexForItemTier(ItemTier tier) => PickupIndex.none;

        private static PickupIndex Find(Func<PickupDef, bool> match)
        {
            foreach (PickupDef def in entries) if (match(def)) return def.pickupIndex;
            return PickupIndex.none;
        }
    }
}
