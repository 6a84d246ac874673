// Stand-in for the game's RoR2.Networking.GenericSceneSpawnPoint: plain values, no game rules.
using UnityEngine;

namespace RoR2.Networking
{
    public class GenericSceneSpawnPoint : MonoBehaviour
    {
        public GameObject networkedObjectPrefab;
    }
}
