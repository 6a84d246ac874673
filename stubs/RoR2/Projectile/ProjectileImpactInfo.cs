// Stand-in for the game's RoR2.Projectile.ProjectileImpactInfo: plain values.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }
}
