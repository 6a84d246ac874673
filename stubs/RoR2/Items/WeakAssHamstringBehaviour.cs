// Stand-in for the game's RoR2.Items.WeakAssHamstringBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class WeakAssHamstringBehaviour : BaseItemBodyBehavior
    {
        private void HandleJump()
        {
        }

        private float GetTimeUntilJumpsAreRestored() => 0f;
    }
}
