// Stand-in for the game's RoR2.SupportBeaconController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class SupportBeaconController : NetworkBehaviour
    {
        private void Start()
        {
        }

        private void ActivateTeleporterItemsServer()
        {
        }
    }
}
