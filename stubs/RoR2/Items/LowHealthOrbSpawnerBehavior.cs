// Stand-in for the game's RoR2.Items.LowHealthOrbSpawnerBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class LowHealthOrbSpawnerBehavior : BaseItemBodyBehavior
    {
        private static float baseChanceNormalized = 0.1f;
        private static float intervalBetweenRestorations = 1f;

        private float GetRollChanceNormalized() => baseChanceNormalized;

        private void FixedUpdate()
        {
        }
    }
}
