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
            public static EquipmentDef MultiShopCard;
        }

        public static class Items
        {
            public static ItemDef BearVoid;
            public static ItemDef ChainLightningVoid;
            public static ItemDef CloverVoid;
            public static ItemDef ConvertCritChanceToCritDamage;
            public static ItemDef CritDamage;
            public static ItemDef CritGlassesVoid;
            public static ItemDef ExtraLifeVoid;
            public static ItemDef ExtraLifeVoidConsumed;
            public static ItemDef FragileDamageBonus;
            public static ItemDef FragileDamageBonusConsumed;
            public static ItemDef GoldOnHurt;
            public static ItemDef GummyCloneIdentifier;
            public static ItemDef HalfSpeedDoubleHealth;
            public static ItemDef HealingPotion;
            public static ItemDef HealingPotionConsumed;
            public static ItemDef LunarSun;
            public static ItemDef MoreMissile;
            public static ItemDef OutOfCombatArmor;
            public static ItemDef RandomEquipmentTrigger;
            public static ItemDef RegeneratingScrap;
        }
    }
}
