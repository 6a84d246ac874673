// Stand-in for the game's RoR2.SeekerCycloneController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SeekerCycloneController : NetworkBehaviour
    {
        public float damageCoefficient = 1f;
        public float baseLifetime;
        public float durationBonusPerStack;
        public float damageBonusPerSecondOfFlight;
        public float healingBonusPerSecondOfFlight;
        public float allyHealingPercent;
        public float allyHealingRadius;
        public float allyHealingFrequency;

        private void HandleChargeBonuses()
        {
        }

        /// <summary>
        /// Empty here, so allies get no healing, unlike the game.
        /// </summary>
        private void FireReprieveAllyHealing()
        {
        }
    }
}
