// Stand-in for the game's RoR2.IPhysMotor.
using UnityEngine;

namespace RoR2
{
    public interface IPhysMotor
    {
        Vector3 velocity { get; set; }

        void ApplyForceImpulse(ref PhysForceInfo forceInfo);
    }
}
