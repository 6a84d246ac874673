// Stand-in for the game's RoR2.BlightZoneController: plain values, blights nobody.
using UnityEngine.Networking;

namespace RoR2
{
    public class BlightZoneController : NetworkBehaviour
    {
        private float minimumGrowthDuration = 1f;
        private float expectedTimeOfMaxSizeNormalized = 1f;
        public float blightCooldownTime = 5f;
        private InflictDotInfo _blightDotInfo;
        private float blightTimer;

        private int GetTeamBlightZoneStackCount()
        {
            return 1;
        }

        private void UpdateBlightTimer()
        {
            blightTimer = blightCooldownTime;
        }

        private void BlightEnemiesInRadius()
        {
        }

        private float GetAdjustedRadius()
        {
            return 0f;
        }
    }
}
