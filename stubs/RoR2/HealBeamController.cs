// Stand-in for the game's RoR2.HealBeamController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class HealBeamController : NetworkBehaviour
    {
        public float tickInterval = 0.2f;
        public float healRate;
        public bool breakOnTargetFullyHealed;
        public bool healBarrier;
        public bool isRechargeBeam;
        public HurtBox target;

        public GenericOwnership ownership => GetComponent<GenericOwnership>();

        public void BreakServer()
        {
            Destroy(gameObject);
        }
    }
}
