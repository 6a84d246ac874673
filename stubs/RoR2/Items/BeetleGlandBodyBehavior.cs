// Stand-in for the game's RoR2.Items.BeetleGlandBodyBehavior: plain values, summons nothing.
namespace RoR2.Items
{
    public class BeetleGlandBodyBehavior : BaseItemBodyBehavior
    {
        private float guardResummonCooldown;

        private void FixedUpdate()
        {
        }
    }
}
