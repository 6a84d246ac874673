// Stand-in for the game's RoR2.JunkController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class JunkController : NetworkBehaviour
    {
        public void ConsumeJunk(int amount)
        {
        }

        public void GenerateJunk(GameObject source, int amount)
        {
        }
    }
}
