// Stand-in for the game's RoR2.VehicleSeat: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class VehicleSeat : NetworkBehaviour
    {
        public CharacterBody currentPassengerBody;

        public void EjectPassenger() => currentPassengerBody = null;

        public void CallCmdEjectPassenger() => EjectPassenger();
    }
}
