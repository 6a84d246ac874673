// Stand-in for the game's RoR2.Projectile.ProjectileProximityBeamController: plain values, no beams.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileProximityBeamController : MonoBehaviour
    {
        public int attackFireCount = 1;
        public float attackInterval = 1f;
        public float listClearInterval = 3f;
        public float attackRange = 20f;
        public float procCoefficient = 0.1f;
        public float damageCoefficient = 1f;

        /// <summary>
        /// Empty here, so no beams fire; the game's attacks nearby targets.
        /// </summary>
        private void UpdateServer()
        {
        }
    }
}
