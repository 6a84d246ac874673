// Stand-in for the game's RoR2.SiphonNearbyController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SiphonNearbyController : NetworkBehaviour
    {
        public float damagePerSecondCoefficient;
        public float tickRate = 1f;
        public float radius;
        public int maxTargets;

        /// <summary>
        /// Plain field access, with no UNet dirty bit for syncing.
        /// </summary>
        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        public int NetworkmaxTargets
        {
            get => maxTargets;
            set => maxTargets = value;
        }

        private void FixedUpdate()
        {
        }

        private void Tick()
        {
        }
    }
}
