// Stand-in for the game's RoR2.PortalStatueBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class PortalStatueBehavior : NetworkBehaviour
    {
        public enum PortalType
        {
            Shop, Goldshores, Ms, Count
        }

        public PortalType portalType;
    }
}
