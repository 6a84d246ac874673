// Stand-in for the game's RoR2.ItemDef: plain values, no game rules.
using System;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class ItemDef : ScriptableObject
    {
        public ItemTier deprecatedTier;
        public ItemTierDef _itemTierDef;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public UnlockableDef unlockableDef;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public bool isConsumed;
        public bool hidden;
        public bool canRemove = true;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ExpansionDef requiredExpansion;

        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

        public ItemTier tier
        {
            get => _itemTierDef ? _itemTierDef.tier : deprecatedTier;
            set
            {
                _itemTierDef = ItemTierCatalog.GetItemTierDef(value);
                deprecatedTier = value;
            }
        }

        public Sprite GetIcon() => pickupIconSprite;

        public AssetReferenceT<Sprite> GetIconReference() => pickupIconSpriteReference;

        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;

        public bool DoesNotContainTag(ItemTag tag) => Array.IndexOf(tags, tag) < 0;
    }
}
