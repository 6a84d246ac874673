// Stand-in for the game's EntityStates.GenericProjectileBaseState: projectile tuning fields, fires nothing.
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates
{
    public class GenericProjectileBaseState : BaseState
    {
        public GameObject effectPrefab;
        public GameObject projectilePrefab;
        public float damageCoefficient;
        public float force;
        public float minSpread;
        public float maxSpread;
        public float baseDuration = 2f;
        public string attackSoundString;
        public string targetMuzzle;
        public float bloom;
        public float duration;
        public float delayBeforeFiringProjectile;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// FireProjectile is empty in this stub, so no projectile is spawned and
        /// ModifyProjectileInfo is never reached; in the game this fires projectilePrefab with the
        /// fields above.
        /// </summary>
        public virtual void FireProjectile() { }
        public virtual void PlayAnimation(float duration) { }
        public virtual void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { }
    }
}
