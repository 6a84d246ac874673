// Stand-in for the game's RoR2.StrengthenBurnUtils: no upgrade without game rules.
namespace RoR2
{
    public static class StrengthenBurnUtils
    {
        public static void CheckDotForUpgrade(Inventory inventory, ref InflictDotInfo dotInfo)
        {
        }
    }
}
