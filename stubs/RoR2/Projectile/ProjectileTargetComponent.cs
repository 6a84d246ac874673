// Stand-in for the game's RoR2.Projectile.ProjectileTargetComponent: plain values.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target { get; set; }
    }
}
