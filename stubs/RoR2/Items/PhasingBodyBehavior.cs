// Stand-in for the game's RoR2.Items.PhasingBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class PhasingBodyBehavior : BaseItemBodyBehavior
    {
        private void FixedUpdate()
        {
        }
    }
}
