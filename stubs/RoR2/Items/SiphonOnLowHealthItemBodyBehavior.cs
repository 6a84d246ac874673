// Stand-in for the game's RoR2.Items.SiphonOnLowHealthItemBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class SiphonOnLowHealthItemBodyBehavior : BaseItemBodyBehavior
    {
        private SiphonNearbyController siphonNearbyController;

        private void FixedUpdate()
        {
        }
    }
}
