// Stand-in for the game's RoR2.Items.WyrmOnHitBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class WyrmOnHitBehavior : BaseItemBodyBehavior
    {
        private float SolveForProcChance() => 0f;

        private void TryFire(DamageReport damageReport)
        {
        }
    }
}
