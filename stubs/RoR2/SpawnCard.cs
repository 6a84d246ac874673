// Stand-in for the game's RoR2.SpawnCard: plain values, nothing is spawned.
using UnityEngine;

namespace RoR2
{
    public abstract class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public bool success;
        }

        public GameObject prefab;
        public int directorCreditCost;
    }
}
