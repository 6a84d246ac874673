// Stand-in for the game's EntityStates.AimThrowableBase: aiming tuning fields, throws nothing.
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class AimThrowableBase : BaseSkillState
    {
        public GameObject projectilePrefab;
        public float maxDistance;
        public float baseMinimumDuration;
        public float damageCoefficient;
        public float projectileBaseSpeed;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Never called in this stub, as nothing is fired.
        /// </summary>
        public virtual void ModifyProjectile(ref FireProjectileInfo fireProjectileInfo) { }
    }
}
