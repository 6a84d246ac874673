// Stand-in for the game's RoR2.SoulSpiralOrbiter: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SoulSpiralOrbiter : MonoBehaviour
    {
        private void UpdateCurrentSpeedAndDamage(float _currentTime)
        {
        }
    }
}
