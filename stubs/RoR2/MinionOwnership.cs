// Stand-in for the game's RoR2.MinionOwnership: the owner link only.
using UnityEngine.Networking;

namespace RoR2
{
    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; set; }
    }
}
