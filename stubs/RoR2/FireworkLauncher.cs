// Stand-in for the game's RoR2.FireworkLauncher: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Only holds launch settings: FixedUpdate is empty, so nothing ever fires, unlike the game's
    /// launcher, which fires its projectiles over time.
    /// </summary>
    public class FireworkLauncher : MonoBehaviour
    {
        public GameObject projectilePrefab;
        public float launchInterval = 0.1f;
        public float damageCoefficient = 3f;
        public float coneAngle = 10f;
        public float randomCircleRange;
        public GameObject owner;
        public TeamIndex team;
        public bool crit;
        public int remaining;

        private void FixedUpdate()
        {
        }
    }
}
