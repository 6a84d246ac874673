// Stand-in for the game's RoR2.FriendUnitController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class FriendUnitController : NetworkBehaviour
    {
        private float timer;

        private void FixedUpdate()
        {
        }

        public void SetInteractibility(bool interactable)
        {
        }

        public void PetFriendUnit()
        {
        }

        private void ForceInteractibilityUpdate()
        {
        }
    }
}
