// Stand-in for the game's RoR2.GenericOwnership: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GenericOwnership : NetworkBehaviour
    {
        public GameObject ownerObject { get; set; }
    }
}
