// Stand-in for the game's RoR2.SharedSufferingManager: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SharedSufferingManager : MonoBehaviour
    {
        private float _damageInterval = 1f;
        private float _damageSentToPool;
        private bool isApproachingDamageTime => false;

        private void FixedUpdate()
        {
        }

        public void SendToDamagePool(float damage)
        {
        }

        private void DealDamage()
        {
        }
    }
}
