// Stand-in for the game's RoR2.ColorCatalog: every color index answers white.
using UnityEngine;

namespace RoR2
{
    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, Equipment, Interactable, Teleporter, Money, Blood, Unaffordable, Unlockable, LunarCoin, BossItem, Error, EasyDifficulty, NormalDifficulty, HardDifficulty, Tier1ItemDark, Tier2ItemDark, Tier3ItemDark, LunarItemDark, BossItemDark, WIP, Artifact, VoidItem, VoidItemDark, VoidCoin, Count }

        /// <summary>
        /// The game returns a distinct color for each index instead.
        /// </summary>
        public static Color32 GetColor(ColorIndex colorIndex)
        {
            return new Color32(255, 255, 255, 255);
        }
    }
}
