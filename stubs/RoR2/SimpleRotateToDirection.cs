// Stand-in for the game's RoR2.SimpleRotateToDirection: plain values.
using UnityEngine;

namespace RoR2
{
    public class SimpleRotateToDirection : MonoBehaviour
    {
        public Quaternion targetRotation;
    }
}
