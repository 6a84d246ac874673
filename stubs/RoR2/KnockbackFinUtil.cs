// Stand-in for the game's RoR2.KnockbackFinUtil: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public static class KnockbackFinUtil
    {
        private static float victimMassMultiplier = 1f;
        private static float bossImpulseModifier = 1f;
        private static float championImpulseModifier = 1f;
        private static float damageAddPerJuggle = 0.1f;

        public static float GetCooldown(int stacks) => 0f;

        /// <summary>
        /// Gives no force here; in the game the fin launches victims.
        /// </summary>
        public static Vector3 CalculateImpulseForce(CharacterBody victimBody, int itemCount) => Vector3.zero;

        public static void ModifyDamageInfo(ref DamageInfo damageInfo, CharacterBody attacker, CharacterBody victimBody)
        {
        }
    }
}
