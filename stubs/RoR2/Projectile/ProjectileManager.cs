// Stand-in for the game's RoR2.Projectile.ProjectileManager: firing copies the prefab and hands it the info; nothing flies.
using UnityEngine;

namespace RoR2.Projectile
{
    /// <summary>
    /// Unlike the game's version, FireProjectile here only copies the prefab locally: there is no
    /// network spawn, and target, speed and fuse overrides, combo and the owner's team are never
    /// applied.
    /// </summary>
    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;

        private void Awake() => instance = this;

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (!fireProjectileInfo.projectilePrefab) return;
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller) InitializeProjectile(controller, fireProjectileInfo);
        }

        public static void InitializeProjectile(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
        {
            projectileController.Networkowner = fireProjectileInfo.owner;
            projectileController.procChainMask = fireProjectileInfo.procChainMask;
            ProjectileDamage damage = projectileController.GetComponent<ProjectileDamage>();
            if (!damage) return;
            damage.damage = fireProjectileInfo.damage;
            damage.force = fireProjectileInfo.force;
            damage.crit = fireProjectileInfo.crit;
            damage.damageColorIndex = fireProjectileInfo.damageColorIndex;
            if (fireProjectileInfo.damageTypeOverride.HasValue) damage.damageType = fireProjectileInfo.damageTypeOverride.Value;
        }
    }
}
