// Stand-in for the game's RoR2.Items.ShockNearbyBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class ShockNearbyBodyBehavior : BaseItemBodyBehavior
    {
        public float teslaResetListInterval = 0.5f;

        private void FixedUpdate()
        {
        }
    }
}
