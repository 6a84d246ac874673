// Stand-in for the game's RoR2.SoulSpiralProjectile: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SoulSpiralProjectile : NetworkBehaviour
    {
        public float hitStackPerBuff;
        public float degreesPerSecond;
        public float radius;
        public float lastHitDamageMultiplier = 1f;
        public float speedBoostCoefficient;

        public void AssignSpiralOwner(SeekerSoulSpiralManager owner)
        {
        }
    }
}
