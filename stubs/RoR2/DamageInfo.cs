// Stand-in for the game's RoR2.DamageInfo: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor;
        public GameObject attacker;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HurtBox inflictedHurtbox;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;

        public bool IsConsideredFire(CharacterBody attackerBody) => (damageType.damageType & DamageType.IgniteOnHit) != 0 || dotIndex == DotController.DotIndex.Burn || dotIndex == DotController.DotIndex.StrongerBurn;
    }
}
