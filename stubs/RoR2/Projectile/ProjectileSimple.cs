// Stand-in for the game's RoR2.Projectile.ProjectileSimple: plain values, no flight.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f;
        public float desiredForwardSpeed;
        public bool enableVelocityOverLifetime;
        public AnimationCurve velocityOverLifetime;
        public bool oscillate;
    }
}
