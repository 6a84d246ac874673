// Stand-in for the game's RoR2.Projectile.ProjectileCharacterController: plain values, no flight.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileCharacterController : MonoBehaviour
    {
        public float velocity;
        public float lifetime = 5f;
    }
}
