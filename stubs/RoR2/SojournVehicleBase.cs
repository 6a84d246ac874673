// Stand-in for the game's RoR2.SojournVehicleBase: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SojournVehicleBase : NetworkBehaviour
    {
        public CharacterBody characterBody;
        public VehicleSeat vehicleSeat;

        protected virtual void FixedUpdate()
        {
        }

        protected virtual void FixedUpdateMovement()
        {
        }

        protected virtual void OnPassengerEnter(GameObject passenger)
        {
        }
    }
}
