// Stand-in for the game's RoR2.BlastAttack: holds its settings; Fire hits nothing.
using UnityEngine;

namespace RoR2
{
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot, HalfLinear, QuarterLinear }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public Result Fire()
        {
            // This stub always gives hitCount 0; the game's Fire damages and counts the targets
            // within radius.
            return new Result();
        }
    }
}
