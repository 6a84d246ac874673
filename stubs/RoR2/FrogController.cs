// Stand-in for the game's RoR2.FrogController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class FrogController : NetworkBehaviour
    {
        private PortalSpawner portalSpawner;

        public void Pet(Interactor interactor)
        {
        }
    }
}
