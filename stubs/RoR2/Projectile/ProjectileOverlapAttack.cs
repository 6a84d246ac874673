// Stand-in for the game's RoR2.Projectile.ProjectileOverlapAttack: plain values, no hits.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2.Projectile
{
    public class ProjectileOverlapAttack : MonoBehaviour
    {
        [System.Serializable]
        public class OverlapAttackHurtBoxEvent : UnityEvent<HurtBox>
        {
        }

        public float damageCoefficient = 1f;
        public float overlapProcCoefficient = 1f;
        public GameObject impactEffect;
        public float fireFrequency = 60f;
        public float resetInterval = -1f;
        public bool isSphereOverlap;
        public UnityEvent onServerHit = new UnityEvent();
        public OverlapAttackHurtBoxEvent onServerHitHurtBox = new OverlapAttackHurtBoxEvent();
        private OverlapAttack attack;

        public void AddToDamageCoefficient(float bonusDamageCoefficient) => damageCoefficient += bonusDamageCoefficient;

        private void UpdateAttackValues()
        {
        }
    }
}
