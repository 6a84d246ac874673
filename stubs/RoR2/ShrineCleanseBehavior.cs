// Stand-in for the game's RoR2.ShrineCleanseBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class ShrineCleanseBehavior : MonoBehaviour
    {
        public GameObject activationEffectPrefab;
    }
}
