// Stand-in for KinematicCharacterController.KinematicCharacterMotor: plain values, no physics.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        float mustUngroundTime;

        public void ForceUnground(float time = 0.1f)
        {
            mustUngroundTime = time;
        }
    }
}
