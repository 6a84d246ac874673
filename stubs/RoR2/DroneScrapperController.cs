// Stand-in for the game's RoR2.DroneScrapperController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class DroneScrapperController : NetworkBehaviour
    {
    }
}
