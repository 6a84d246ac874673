// Stand-in for the game's RoR2.Items.CausticPheromonesBehavior: plain values, no item effect.
namespace RoR2.Items
{
    public class CausticPheromonesBehavior : BaseItemBodyBehavior
    {
        private void OnServerDamageDealt(DamageReport damageReport)
        {
        }
    }
}
