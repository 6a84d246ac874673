// Stand-in for the game's RoR2.Projectile.MissileController: plain values, no flight.
using UnityEngine;

namespace RoR2.Projectile
{
    public class MissileController : MonoBehaviour
    {
        public float maxVelocity;
        public float deathTimer;
    }
}
