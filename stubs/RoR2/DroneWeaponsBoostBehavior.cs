// Stand-in for the game's RoR2.DroneWeaponsBoostBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DroneWeaponsBoostBehavior : MonoBehaviour
    {
        public static float microMissileDamageCoefficient = 3f;
        public static float microMissileProcCoefficient = 1f;
        public static float procPercentChance = 10f;
        public static float attackSpeedPerStack = 0.5f;
        public static float cooldownReductionPerStack = 0.5f;

        /// <summary>
        /// Does nothing here; the game may fire missiles.
        /// </summary>
        private void OnEnemyHit(DamageInfo damageInfo, CharacterBody victimBody)
        {
        }
    }
}
