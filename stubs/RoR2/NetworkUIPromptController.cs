// Stand-in for the game's RoR2.NetworkUIPromptController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkUIPromptController : NetworkBehaviour
    {
        public CharacterMaster currentParticipantMaster { get; private set; }
        public bool inUse => currentParticipantMaster;

        public void SetParticipantMaster(CharacterMaster newParticipantMaster) => currentParticipantMaster = newParticipantMaster;
    }
}
