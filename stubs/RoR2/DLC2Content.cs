// Stand-in for the game's RoR2.DLC2Content: static content holders, left empty until content is registered.
using RoR2.ExpansionManagement;

namespace RoR2
{
    public static class DLC2Content
    {
        public static ExpansionDef DLC2;

        public static class Buffs
        {
            public static BuffDef AttackSpeedPerNearbyAllyOrEnemyBuff;
            public static BuffDef BoostAllStatsBuff;
            public static BuffDef Boosted;
            public static BuffDef ChakraBuff;
            public static BuffDef ElusiveAntlersBuff;
            public static BuffDef EnergizedCore;
            public static BuffDef FreeUnlocks;
            public static BuffDef FreezeImmune;
            public static BuffDef Frost;
            public static BuffDef IncreaseDamageBuff;
            public static BuffDef IncreasePrimaryDamageBuff;
            public static BuffDef Oiled;
            public static BuffDef TamperingASAndArmorBonus;
            public static BuffDef TamperingMSAndHRBonus;
        }

        public static class Equipment
        {
            public static EquipmentDef HealAndRevive;
        }

        public static class Items
        {
            public static ItemDef IncreaseDamageOnMultiKill;
            public static ItemDef LowerPricedChestsConsumed;
            public static ItemDef SpeedBoostPickup;
        }
    }
}
