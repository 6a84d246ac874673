// Stand-in for the game's RoR2.Projectile.ProjectileWightSphereTargetFinder: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileWightSphereTargetFinder : MonoBehaviour
    {
        public float lookRange = 20f;
    }
}
