// Stand-in for the game's RoR2.PrefabSpawner: plain values, nothing is spawned.
using UnityEngine;

namespace RoR2
{
    public class PrefabSpawner : MonoBehaviour
    {
        public GameObject prefabToSpawn;
        public Transform[] spawnPoints;
    }
}
