// Stand-in for the game's RoR2.AcolyteBodySwapController: plain values, swaps nothing.
using UnityEngine.Networking;

namespace RoR2
{
    public class AcolyteBodySwapController : NetworkBehaviour
    {
        public float baseMaxHealth;
        public float baseMaxShield;
        public float baseRegen;
        public float baseDamage;
        public float baseArmor;
        public float baseMoveSpeed;
        public float baseAttackSpeed;
        public float baseCrit;
        public float baseJumpPower;
        public float baseAcceleration;
        public float levelMaxHealth;
        public float levelMaxShield;
        public float levelRegen;
        public float levelDamage;
        public float levelArmor;
        public float levelMoveSpeed;
        public float levelAttackSpeed;
        public float levelCrit;
        public float levelJumpPower;
        public float levelAcceleration;

        private void SwapBodyInternal()
        {
        }

        private void UnswapBodyInternal()
        {
        }
    }
}
