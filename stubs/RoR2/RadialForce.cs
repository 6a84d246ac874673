// Stand-in for the game's RoR2.RadialForce: plain values, no physics.
using UnityEngine;

namespace RoR2
{
    public class RadialForce : MonoBehaviour
    {
        public float radius;
        public float forceMagnitude;
    }
}
