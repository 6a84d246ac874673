// Stand-in for the game's RoR2.NetworkedBodyAttachment: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkedBodyAttachment : NetworkBehaviour
    {
        public CharacterBody attachedBody;
    }
}
