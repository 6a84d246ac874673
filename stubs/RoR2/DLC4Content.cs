// Stand-in for the game's RoR2.DLC4Content: static content holders, left empty until content is registered.
using RoR2.ExpansionManagement;

namespace RoR2
{
    public static class DLC4Content
    {
        public static ExpansionDef DLC4;

        public static class Buffs
        {
            public static BuffDef DisableRegen;
            public static BuffDef RechargeableExtraJump;
            public static BuffDef RechargeableExtraJumpCounter;
            public static BuffDef VengefulRage;
            public static BuffDef WispOnKillCounter;
        }

        public static class Items
        {
            public static ItemDef BarrierEnemiesOnKill;
            public static ItemDef BlightZone;
            public static ItemDef Blindness;
            public static ItemDef CausticPheromones;
            public static ItemDef DreamDemon;
            public static ItemDef GhostBlades;
            public static ItemDef GoldenGoose;
            public static ItemDef HexCurse;
            public static ItemDef HexHaunting;
            public static ItemDef HexMountain;
            public static ItemDef IncreasedDifficulty;
            public static ItemDef LowHealthOrbSpawner;
            public static ItemDef LowerHealing;
            public static ItemDef Mimicry;
            public static ItemDef OutOfTPRadius;
            public static ItemDef RandomDebuffOnInteract;
            public static ItemDef RechargeableJump;
            public static ItemDef RoamingItemDisable;
            public static ItemDef SanguineChalice;
            public static ItemDef ShareItemsWithEnemies;
            public static ItemDef SlipperyGround;
            public static ItemDef SprintDamage;
            public static ItemDef VengefulSpirit;
            public static ItemDef VileCenser;
            public static ItemDef WeakAssHamstring;
            public static ItemDef WispOnKill;
        }
    }
}
