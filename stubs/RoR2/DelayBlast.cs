// Stand-in for the game's RoR2.DelayBlast: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DelayBlast : MonoBehaviour
    {
        public Vector3 position;
        public GameObject attacker;
        public GameObject inflictor;
        public float baseDamage;
        public bool crit;
        public float baseForce;
        public float radius;
        public Vector3 bonusForce;
        public float maxTimer;
        public float timerStagger;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public bool snapToGround;
        private float timer;

        private void FixedUpdate()
        {
            timer += Time.fixedDeltaTime;
            if (timer >= maxTimer) Detonate();
        }

        /// <summary>
        /// Only destroys the object here; the game first fires a blast attack built from these
        /// fields.
        /// </summary>
        public void Detonate()
        {
            Destroy(gameObject);
        }
    }
}
