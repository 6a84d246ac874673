// Stand-in for the game's RoR2.Items.JumpDamageStrikeBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class JumpDamageStrikeBodyBehavior : BaseItemBodyBehavior
    {
        public float procCoefficient = 1f;
        private int charge;

        private void DischargeEffects()
        {
        }

        private void UpdateCharge()
        {
        }

        private static float GetRadius(int charge, int stacks) => 0f;
    }
}
