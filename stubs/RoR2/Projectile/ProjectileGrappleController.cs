// Stand-in for the game's RoR2.Projectile.ProjectileGrappleController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileGrappleController : MonoBehaviour
    {
        public float maxTravelDistance;
    }
}
