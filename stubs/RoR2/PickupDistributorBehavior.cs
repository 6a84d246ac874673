// Stand-in for the game's RoR2.PickupDistributorBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class PickupDistributorBehavior : NetworkBehaviour
    {
        public bool pickupIndexIsHidden;
        private UniquePickup pickup = UniquePickup.none;

        public UniquePickup GetPickup() => pickup;

        public void SetPickup(UniquePickup newPickup, bool newHidden)
        {
            pickup = newPickup;
            pickupIndexIsHidden = newHidden;
        }
    }
}
