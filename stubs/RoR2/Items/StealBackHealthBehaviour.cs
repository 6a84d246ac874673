// Stand-in for the game's RoR2.Items.StealBackHealthBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class StealBackHealthBehaviour : BaseItemBodyBehavior
    {
        private static float regainPercentOfDealtDamage;
        private static float regainPercentOfReceivedDamage;
        private static float attackSpeedIncreasePerPercentRecoverableHealth;

        private void FixedUpdate()
        {
        }

        public void OnDamageDealtServer(DamageReport damageReport)
        {
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
        }
    }
}
