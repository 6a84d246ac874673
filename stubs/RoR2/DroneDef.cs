// Stand-in for the game's RoR2.DroneDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject masterPrefab;
        public GameObject remoteOpBody;
        public int remoteOpCost;
        public string nameToken;
        public Sprite iconSprite;
    }
}
