// Stand-in for the game's RoR2.LocalCameraEffect: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class LocalCameraEffect : MonoBehaviour
    {
        public GameObject targetCharacter;
    }
}
