// Stand-in for the game's RoR2.EquipmentDef: plain values, no game rules.
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public float cooldown;
        public bool canDrop = true;
        public bool enigmaCompatible;
        public bool isBoss;
        public bool canBeRandomlyTriggered = true;
        public BuffDef passiveBuffDef;
        public UnlockableDef unlockableDef;
        public ExpansionDef requiredExpansion;

        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
    }
}
