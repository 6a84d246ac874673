// Stand-in for the game's RoR2.SoulSpiralOrbiter: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SoulSpiralOrbiter : MonoBehaviour
    {
        public SeekerController seekerController;

        private void HandleBoostExpiring(float currentTime, ref float elapsed)
        {
        }

        private void UpdateCurrentSpeedAndDamage(float _currentTime)
        {
        }
    }
}
