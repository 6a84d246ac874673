// Stand-in for the game's RoR2.EnforcerSurvivorController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class EnforcerSurvivorController : NetworkBehaviour
    {
        public float kineticChargeBarrierConversionRate = 0.5f;

        public void OnIncomingDamageServerKinetic(DamageInfo damageInfo)
        {
        }
    }
}
