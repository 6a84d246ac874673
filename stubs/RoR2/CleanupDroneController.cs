// Stand-in for the game's RoR2.CleanupDroneController: plain values, processes nothing.
using UnityEngine.Networking;

namespace RoR2
{
    public class CleanupDroneController : NetworkBehaviour
    {
        public int killsToProcess;
    }
}
