// Stand-in for the game's RoR2.ScrapperController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ScrapperController : NetworkBehaviour
    {
        public void BeginScrapping(UniquePickup pickup)
        {
        }
    }
}
