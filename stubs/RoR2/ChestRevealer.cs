// Stand-in for the game's RoR2.ChestRevealer: plain values, reveals nothing.
using UnityEngine.Networking;

namespace RoR2
{
    public class ChestRevealer : NetworkBehaviour
    {
        public float radius;
        public float pulseTravelSpeed = 10f;
        public float revealDuration = 10f;
        public float pulseInterval = 1f;
        public float pulseEffectScale = 1f;

        /// <summary>
        /// Plain setter here, unlike the game's, which also flags radius for network sync.
        /// </summary>
        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        private void FixedUpdate()
        {
        }
    }
}
