// Stand-in for the game's RoR2.Items.LowerHealingUtils: plain values, no game rules.
namespace RoR2.Items
{
    public static class LowerHealingUtils
    {
        public static float GetLowerHealingCoefficient(int stack) => 1f;
    }
}
