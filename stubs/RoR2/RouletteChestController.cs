// Stand-in for the game's RoR2.RouletteChestController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class RouletteChestController : NetworkBehaviour
    {
        public int dropCount = 1;
    }
}
