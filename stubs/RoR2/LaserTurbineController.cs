// Stand-in for the game's RoR2.LaserTurbineController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class LaserTurbineController : NetworkBehaviour
    {
        public float charge;

        private void OnOwnerKilledOtherServer()
        {
        }

        public void ExpendCharge()
        {
            charge = 0f;
        }
    }
}
