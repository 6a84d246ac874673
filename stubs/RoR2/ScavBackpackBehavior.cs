// Stand-in for the game's RoR2.ScavBackpackBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ScavBackpackBehavior : NetworkBehaviour
    {
        public void ItemDrop()
        {
        }
    }
}
