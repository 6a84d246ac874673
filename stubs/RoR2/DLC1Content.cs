// Stand-in for the game's RoR2.DLC1Content: static content holders, left empty until content is registered.
using RoR2.ExpansionManagement;

namespace RoR2
{
    public static class DLC1Content
    {
        public static ExpansionDef DLC1;

        public static class Buffs
        {
            public static BuffDef Blinded;
            public static BuffDef ImmuneToDebuffCooldown;
            public static BuffDef ImmuneToDebuffReady;
            public static BuffDef KillMoveSpeed;
            public static BuffDef OutOfCombatArmorBuff;
            public static BuffDef PermanentDebuff;
        }

        public static class Equipment
        {
            public static EquipmentDef BossHunter;
            public static EquipmentDef BossHunterConsumed;
            public static EquipmentDef EliteEarthEquipment;
            public static EquipmentDef EliteVoidEquipment;
            public static EquipmentDef GummyClone;
            public static EquipmentDef LunarPortalOnUse;
            public static EquipmentDef Molotov;
            public static EquipmentDef MultiShopCard;
            public static EquipmentDef VendingMachine;
        }

        public static class Items
        {
            public static ItemDef AttackSpeedAndMoveSpeed;
            public static ItemDef BearVoid;
            public static ItemDef BleedOnHitVoid;
            public static ItemDef ChainLightningVoid;
            public static ItemDef CloverVoid;
            public static ItemDef ConvertCritChanceToCritDamage;
            public static ItemDef CritDamage;
            public static ItemDef CritGlassesVoid;
            public static ItemDef DroneWeapons;
            public static ItemDef ElementalRingVoid;
            public static ItemDef EquipmentMagazineVoid;
            public static ItemDef ExplodeOnDeathVoid;
            public static ItemDef ExtraLifeVoid;
            public static ItemDef ExtraLifeVoidConsumed;
            public static ItemDef FragileDamageBonus;
            public static ItemDef FragileDamageBonusConsumed;
            public static ItemDef FreeChest;
            public static ItemDef GoldOnHurt;
            public static ItemDef GummyCloneIdentifier;
            public static ItemDef HalfAttackSpeedHalfCooldowns;
            public static ItemDef HalfSpeedDoubleHealth;
            public static ItemDef HealingPotion;
            public static ItemDef HealingPotionConsumed;
            public static ItemDef ImmuneToDebuff;
            public static ItemDef LunarSun;
            public static ItemDef MinorConstructOnKill;
            public static ItemDef MissileVoid;
            public static ItemDef MoreMissile;
            public static ItemDef MoveSpeedOnKill;
            public static ItemDef MushroomVoid;
            public static ItemDef OutOfCombatArmor;
            public static ItemDef PermanentDebuffOnHit;
            public static ItemDef PrimarySkillShuriken;
            public static ItemDef RandomEquipmentTrigger;
            public static ItemDef RandomlyLunar;
            public static ItemDef RegeneratingScrap;
            public static ItemDef RegeneratingScrapConsumed;
            public static ItemDef SlowOnHitVoid;
            public static ItemDef StrengthenBurn;
            public static ItemDef TreasureCacheVoid;
            public static ItemDef VoidMegaCrabItem;
        }
    }
}
