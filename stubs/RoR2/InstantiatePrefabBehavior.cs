// Stand-in for the game's RoR2.InstantiatePrefabBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class InstantiatePrefabBehavior : MonoBehaviour
    {
        public GameObject prefab;
        public Transform targetTransform;
        public bool copyTargetRotation;
    }
}
