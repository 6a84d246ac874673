// Stand-in for the game's RoR2.ObjectScaleCurve: plain values, no animation.
using UnityEngine;

namespace RoR2
{
    public class ObjectScaleCurve : MonoBehaviour
    {
        public float timeMax = 5f;
    }
}
