// Stand-in for the game's EntityStates.BasicMeleeAttack: melee tuning fields, hits nothing.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class BasicMeleeAttack : BaseState
    {
        public float baseDuration = 1f;
        public float damageCoefficient;
        public float procCoefficient = 1f;
        public float forceMagnitude;
        public string hitBoxGroupName;
        public GameObject hitEffectPrefab;
        public float duration;
        public OverlapAttack overlapAttack;

        /// <summary>
        /// Leaves duration unset here; the game derives it from baseDuration and attack speed.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority) AuthorityFixedUpdate(); }
        public virtual void AuthorityFixedUpdate() { }
        public virtual void OnMeleeHitAuthority() { }
    }
}
