// Stand-in for the game's RoR2.Projectile.ProjectileSteerTowardTarget: plain values, no steering.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        [SerializeField]
        private float _rotationSpeed;

        public float rotationSpeed
        {
            get => _rotationSpeed;
            set => _rotationSpeed = value;
        }
    }
}
