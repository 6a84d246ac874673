// Stand-in for the game's RoR2.CharacterMotor: plain values, no physics.
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public int jumpCount;
        public float mass = 1f;
        public float walkSpeedPenaltyCoefficient = 1f;
        public bool disableAirControlUntilCollision;
        public bool isGrounded { get; set; }
        public bool isFlying { get; set; }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            velocity += force / mass;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        Vector3 IPhysMotor.velocity
        {
            get => velocity;
            set => velocity = value;
        }

        public void ApplyForceImpulse(ref PhysForceInfo forceInfo)
        {
            if (forceInfo.resetVelocity) velocity = Vector3.zero;
            ApplyForce(forceInfo.force, true, forceInfo.disableAirControlUntilCollision);
        }

        public void AddDisplacement(Vector3 displacement)
        {
            transform.position += displacement;
        }

        private void OnLanded()
        {
            jumpCount = 0;
        }

        /// <summary>
        /// This leaves currentVelocity unchanged, unlike the game, where this callback computes the
        /// motor's velocity every physics step.
        /// </summary>
        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
        }
    }
}
