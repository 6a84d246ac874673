// Stand-in for the game's RoR2.Items.RechargeableJumpItemBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class RechargeableJumpItemBehaviour : BaseItemBodyBehavior
    {
        private void OnEnable()
        {
        }

        private int GetMaxRechargableJumpCount() => stack;

        private float GetRechargeTime() => 0f;
    }
}
