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
            public static ItemDef RoamingItemDisable;
            public static ItemDef SanguineChalice;
        }
    }
}
