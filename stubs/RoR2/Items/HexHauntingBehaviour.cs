// Stand-in for the game's RoR2.Items.HexHauntingBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class HexHauntingBehaviour : BaseItemBodyBehavior
    {
        private static float baseHauntCooldown = 30f;
        private static float cooldownReductionPerStack = 10f;

        private float GetCooldownValue() => baseHauntCooldown;
    }
}
