// Stand-in for the game's RoR2.ReaperTetherController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ReaperTetherController : NetworkBehaviour
    {
        public GameObject ownerRoot;
    }
}
