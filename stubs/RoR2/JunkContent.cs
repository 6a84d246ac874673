// Stand-in for the game's RoR2.JunkContent: static content holders, left empty until content is registered.

namespace RoR2
{
    public static class JunkContent
    {
        public static class Buffs
        {
            public static BuffDef Slow30;
        }
    }
}
