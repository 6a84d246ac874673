// Stand-in for the game's RoR2.Projectile.ProjectileImpactExplosion: plain values, no blast.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public GameObject impactEffect;
        public bool destroyOnEnemy = true;
        public bool detonateOnEnemy;
        public bool destroyOnWorld;
        public bool impactOnWorld = true;
        public bool timerAfterImpact;
        public float lifetime;
        public float lifetimeAfterImpact;
        public float lifetimeRandomOffset;

        /// <summary>
        /// Empty here, so impacts never explode; the game's detonates or starts its timer.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
