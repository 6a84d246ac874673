// Stand-in for the game's RoR2.HauntedInteractable: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HauntedInteractable : NetworkBehaviour
    {
        public CharacterBody ownerBody;
        public CharacterMaster poltergeistMasterInstance;

        private void OnTriggerStay(Collider other)
        {
        }
    }
}
