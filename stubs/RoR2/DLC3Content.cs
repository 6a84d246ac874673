// Stand-in for the game's RoR2.DLC3Content: static content holders, left empty until content is registered.
using RoR2.ExpansionManagement;

namespace RoR2
{
    public static class DLC3Content
    {
        public static ExpansionDef DLC3;

        public static class BodyPrefabs
        {
            public static CharacterBody JunkCubePrefab;
        }

        public static class Buffs
        {
            public static BuffDef CritChanceAndDamage;
            public static BuffDef Jailed;
            public static BuffDef PowerCubeBuff;
            public static BuffDef SpeedOnPickup;
            public static BuffDef UltimateMealBoost;
            public static BuffDef VultureRoot;
        }

        public static class Equipment
        {
            public static EquipmentDef EliteCollectiveEquipment;
        }

        public static class Items
        {
            public static ItemDef BonusHealthBoost;
            public static ItemDef CookedSteak;
            public static ItemDef CritAtLowerElevation;
            public static ItemDef DroneUpgradeHidden;
            public static ItemDef DronesDropDynamite;
            public static ItemDef Junk;
            public static ItemDef PhysicsProjectile;
            public static ItemDef PowerCube;
            public static ItemDef SpeedOnPickup;
            public static ItemDef Stew;
            public static ItemDef UltimateMeal;
            public static ItemDef WyrmOnHit;
        }
    }
}
