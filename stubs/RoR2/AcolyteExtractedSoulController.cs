// Stand-in for the game's RoR2.AcolyteExtractedSoulController: plain values, no soul rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class AcolyteExtractedSoulController : NetworkBehaviour
    {
        public float soulDuration = 10f;
        public float healthFractionFromOrigin = 0.5f;
        public float returnDamageCoefficient = 1f;
        public float returnProcCoefficient = 1f;

        private void OnOriginBodyChanged()
        {
        }

        public void OnIncomingDamageServer(DamageInfo damageInfo)
        {
        }
    }
}
