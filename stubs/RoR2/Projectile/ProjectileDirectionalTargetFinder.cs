// Stand-in for the game's RoR2.Projectile.ProjectileDirectionalTargetFinder: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDirectionalTargetFinder : MonoBehaviour
    {
    }
}
