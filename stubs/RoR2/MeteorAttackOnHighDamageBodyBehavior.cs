// Stand-in for the game's RoR2.MeteorAttackOnHighDamageBodyBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MeteorAttackOnHighDamageBodyBehavior : MonoBehaviour
    {
        private float baseDamage;
        private float bonusDamageFromOverspill;
        private float stackBonusDamageFromOverspill;
        private float meteorDamageThreshold;
        private float meteorRadius;
        private float meteorBlastForce;

        private float CalculateDamage(float damageDealt) => baseDamage;

        private void DetonateRunicLensMeteor()
        {
        }
    }
}
