// Stand-in for the game's RoR2.DrifterBagController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DrifterBagController : NetworkBehaviour
    {
        public GameObject baggedObject;
        public VehicleSeat vehicleSeat;
        public int maxSmacks = 3;

        public void HandlePlayerBagExitRequest(GameObject passengerObject, bool? allowExit)
        {
        }

        private void OnSyncBaggedObject(GameObject newBaggedObject)
        {
            baggedObject = newBaggedObject;
        }

        public void AssignPassenger(GameObject passengerObject)
        {
            baggedObject = passengerObject;
        }

        private void ResetBaggedObject()
        {
        }

        public void AssignPassengerAndBaggedStateExternally(GameObject passengerObject)
        {
            AssignPassenger(passengerObject);
        }

        public void CmdDamageBaggedObject(float damage)
        {
        }

        public void ExecuteBody(GameObject bodyObject)
        {
        }
    }
}
