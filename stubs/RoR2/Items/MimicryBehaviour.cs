// Stand-in for the game's RoR2.Items.MimicryBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class MimicryBehaviour : BaseItemBodyBehavior
    {
        public float baseMimicCooldown;
        public float cooldownReductionPerStack;
        public float distanceToSearch;

        private float GetCooldownValue() => baseMimicCooldown;

        private void TrySpawnMimic()
        {
        }
    }
}
