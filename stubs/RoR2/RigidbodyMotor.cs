// Stand-in for the game's RoR2.RigidbodyMotor: plain values, no physics.
using UnityEngine;

namespace RoR2
{
    public class RigidbodyMotor : MonoBehaviour
    {
        public Vector3 moveVector;
    }
}
