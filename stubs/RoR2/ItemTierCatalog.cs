// Stand-in for the game's RoR2.ItemTierCatalog: holds the tier defs the game's load gives it and answers from them.
using System;

namespace RoR2
{
    public static class ItemTierCatalog
    {
        private static ItemTierDef[] itemTierDefs = Array.Empty<ItemTierDef>();

        public static void SetItemTierDefs(ItemTierDef[] newItemTierDefs) => itemTierDefs = newItemTierDefs;

        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => Array.Find(itemTierDefs, def => def.tier == itemTier);
    }
}
