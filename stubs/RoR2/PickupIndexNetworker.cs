// Stand-in for the game's RoR2.PickupIndexNetworker: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class PickupIndexNetworker : NetworkBehaviour
    {
        public UniquePickup pickupState = UniquePickup.none;

        public UniquePickup NetworkpickupState
        {
            get => pickupState;
            set => pickupState = value;
        }
    }
}
