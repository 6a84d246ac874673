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
            public static EquipmentDef EliteAurelioniteEquipment;
            public static EquipmentDef EliteBeadEquipment;
            public static EquipmentDef HealAndRevive;
            public static EquipmentDef HealAndReviveConsumed;
        }

        public static class Items
        {
            public static ItemDef AttackSpeedPerNearbyAllyOrEnemy;
            public static ItemDef BarrageOnBoss;
            public static ItemDef BoostAllStats;
            public static ItemDef DelayedDamage;
            public static ItemDef ExtraShrineItem;
            public static ItemDef ExtraStatsOnLevelUp;
            public static ItemDef IncreaseDamageOnMultiKill;
            public static ItemDef IncreasePrimaryDamage;
            public static ItemDef ItemDropChanceOnKill;
            public static ItemDef KnockBackHitEnemies;
            public static ItemDef LowerPricedChests;
            public static ItemDef LowerPricedChestsConsumed;
            public static ItemDef MeteorAttackOnHighDamage;
            public static ItemDef OnLevelUpFreeUnlock;
            public static ItemDef SpeedBoostPickup;
            public static ItemDef StunAndPierce;
            public static ItemDef TeleportOnLowHealth;
            public static ItemDef TeleportOnLowHealthConsumed;
            public static ItemDef TriggerEnemyDebuffs;
        }
    }
}
