// Stand-in for the game's RoR2.ItemCatalog: holds the item defs it is given and answers from them.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class ItemCatalog
    {
        private static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        private static readonly Dictionary<string, ItemIndex> itemNameToIndex = new Dictionary<string, ItemIndex>();

        public static int itemCount => itemDefs.Length;

        // Blank placeholders (the lunar and Hallowed item settings need their items); the catalog starts with them.
        static ItemCatalog() => SetItemDefs(new[] { Blank("RepeatHeal"), Blank("FocusConvergence"), Blank("SanguineChalice") });

        static ItemDef Blank(string name)
        {
            var def = UnityEngine.ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            return def;
        }

        public static ItemDef[] allItemDefs => itemDefs;

        public static IEnumerable<ItemIndex> allItems
        {
            get
            {
                for (int i = 0; i < itemDefs.Length; i++) yield return (ItemIndex)i;
            }
        }

        public static void SetItemDefs(ItemDef[] newItemDefs)
        {
            itemDefs = (ItemDef[])newItemDefs.Clone();
            itemNameToIndex.Clear();
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
                itemNameToIndex[itemDefs[i].name] = (ItemIndex)i;
            }
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string itemName) => itemName != null && itemNameToIndex.TryGetValue(itemName, out ItemIndex index) ? index : ItemIndex.None;
    }
}
