// Stand-in for the game's RoR2.Projectile.UnseenHandHealingProjectile: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class UnseenHandHealingProjectile : MonoBehaviour
    {
        public float fractionOfDamage;
        public float chakraIncrease;
        public float barrierPercent;

        public void OnDamageInflictedServer(DamageReport damageReport)
        {
        }
    }
}
