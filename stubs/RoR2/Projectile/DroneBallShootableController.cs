// Stand-in for the game's RoR2.Projectile.DroneBallShootableController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class DroneBallShootableController : MonoBehaviour
    {
        public float minRadius = 4f;
        public float maxRadius = 12f;
        public float maxDamageCoefficient = 10f;

        private void Start()
        {
        }
    }
}
