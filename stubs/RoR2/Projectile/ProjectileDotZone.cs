// Stand-in for the game's RoR2.Projectile.ProjectileDotZone: plain values, no hits.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileDotZone : MonoBehaviour
    {
        public float damageCoefficient;
        public float overlapProcCoefficient = 1f;
        public float fireFrequency = 1f;
        public float resetFrequency;
        public float lifetime;
        private OverlapAttack attack;

        private void Start() => ResetOverlap();

        /// <summary>
        /// Sets only the proc coefficient; the game's also sets owner, team and damage.
        /// </summary>
        public void ResetOverlap() => attack = new OverlapAttack { procCoefficient = overlapProcCoefficient };
    }
}
