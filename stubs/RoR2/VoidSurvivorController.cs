// Stand-in for the game's RoR2.VoidSurvivorController: plain corruption values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Only AddCorruption changes corruption here and isCorrupted stays false; in the game
    /// corruption also rises each second and reaching the maximum starts the corrupted form.
    /// </summary>
    public class VoidSurvivorController : NetworkBehaviour
    {
        public float maxCorruption = 100f;
        public float minimumCorruptionPerVoidItem = 2f;
        public float corruptionPerSecondInCombat = 3f;
        public float corruptionPerSecondOutOfCombat = 3f;
        public float corruptionForFullDamage = 50f;
        public float corruptionForFullHeal = -100f;
        public float corruptionPerCrit = 2f;
        public float corruptionFractionPerSecondWhileCorrupted = -0.067f;
        private float corruption;

        public float corruptionPercentage => corruption / maxCorruption * 100f;
        public bool isCorrupted { get; private set; }

        public void AddCorruption(float amount) => corruption = Mathf.Clamp(corruption + amount, 0f, maxCorruption);

        private void OnEnable()
        {
        }

        private void FixedUpdate()
        {
        }

        public void OnTakeDamageServer(DamageReport damageReport)
        {
        }

        public void OnDamageDealtServer(DamageReport damageReport)
        {
        }

        private void OnCharacterHealServer(HealthComponent healthComponent, float amount, ProcChainMask procChainMask)
        {
        }
    }
}
