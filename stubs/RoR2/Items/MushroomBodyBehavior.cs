// Stand-in for the game's RoR2.Items.MushroomBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class MushroomBodyBehavior : BaseItemBodyBehavior
    {
        private HealingWard mushroomHealingWard;

        private void FixedUpdate()
        {
        }
    }
}
