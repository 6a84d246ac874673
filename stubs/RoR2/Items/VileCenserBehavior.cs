// Stand-in for the game's RoR2.Items.VileCenserBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class VileCenserBehavior : BaseItemBodyBehavior
    {
        private static float damageCoefficient;
        private static float damageCoefficientPerStack;
        private static float initialRadius;
        private static float radiusGrowthFactor;

        private float ChanceToActivateOnUnstunnableTarget() => 0f;

        private float GetSphereRadius() => initialRadius;

        private float GetTendrilDamage() => damageCoefficient;

        public void OnDamageDealtServer(DamageReport damageReport)
        {
        }
    }
}
