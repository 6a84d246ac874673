// Stand-in for the game's RoR2.MissileUtils: no missiles are fired.
using UnityEngine;

namespace RoR2
{
    public static class MissileUtils
    {
        public static GameObject missilePrefab;

        /// <summary>
        /// This stub always returns 1, while the game's multiplier grows with the stack count.
        /// </summary>
        public static float GetMoreMissileDamageMultiplier(int multiplierStack) => 1f;

        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask, GameObject victim, float missileDamage, bool isCrit, GameObject projectilePrefab, DamageColorIndex damageColorIndex, Vector3 initialDirection, float force, bool addMissileProc)
        {
        }
    }
}
