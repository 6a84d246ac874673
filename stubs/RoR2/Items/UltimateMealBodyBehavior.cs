// Stand-in for the game's RoR2.Items.UltimateMealBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class UltimateMealBodyBehavior : BaseItemBodyBehavior
    {
        private float effectCooldown = 1f;

        private void FixedUpdate()
        {
        }
    }
}
