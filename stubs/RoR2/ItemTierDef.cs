// Stand-in for the game's RoR2.ItemTierDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ItemTierDef : ScriptableObject
    {
        public ItemTier _tier;
        public GameObject dropletDisplayPrefab;
        public ColorCatalog.ColorIndex colorIndex;
        public ColorCatalog.ColorIndex darkColorIndex;

        public ItemTier tier
        {
            get => _tier;
            set => _tier = value;
        }
    }
}
