// Stand-in for the game's RoR2.Projectile.ProjectileSingleTargetImpact: plain values, no hits.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public bool destroyOnWorld;
        public GameObject impactEffect;
        public NetworkSoundEventDef hitSound;
        public NetworkSoundEventDef enemyHitSound;

        /// <summary>
        /// Empty here; the game's damages the struck target.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
        }
    }
}
