// Stand-in for the game's RoR2.Projectile.WispOnKillProjectileController: plain values, no wisps.
using UnityEngine;

namespace RoR2.Projectile
{
    public class WispOnKillProjectileController : MonoBehaviour
    {
        public int charges;
        public float baseDamageCoefficient = 1f;

        private void OnEnable()
        {
        }

        private void AcquireOwner(ProjectileController controller)
        {
        }

        private void InternalFireWisp()
        {
            // Only spends a charge here; the game's also launches a wisp.
            charges--;
        }
    }
}
