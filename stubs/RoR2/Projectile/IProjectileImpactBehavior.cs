// Stand-in for the game's RoR2.Projectile.IProjectileImpactBehavior.
namespace RoR2.Projectile
{
    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }
}
