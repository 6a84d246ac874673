// Stand-in for the game's RoR2.DroneVendorTerminalBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class DroneVendorTerminalBehavior : NetworkBehaviour
    {
        public MultiShopController serverMultiShopController;
    }
}
