// Stand-in for the game's RoR2.PickupDef: plain values, no game rules.
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class PickupDef
    {
        public struct GrantContext
        {
            public CharacterBody body;
            public GenericPickupController controller;
            public bool shouldDestroy;
        }

        public PickupIndex pickupIndex = PickupIndex.none;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public uint coinValue;
        public Color baseColor;
        public Color darkColor;
        public GameObject dropletDisplayPrefab;
        public Sprite iconSprite;
        public Texture iconTexture;
        public AssetReferenceT<Sprite> iconSpriteReference;
    }
}
