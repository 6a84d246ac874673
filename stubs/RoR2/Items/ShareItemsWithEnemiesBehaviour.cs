// Stand-in for the game's RoR2.Items.ShareItemsWithEnemiesBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class ShareItemsWithEnemiesBehaviour : BaseItemBodyBehavior
    {
        private void OnEnable()
        {
        }

        private void FixedUpdate()
        {
        }

        private void ShareItemsWithEnemies(int amount)
        {
        }
    }
}
