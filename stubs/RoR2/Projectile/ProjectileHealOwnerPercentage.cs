// Stand-in for the game's RoR2.Projectile.ProjectileHealOwnerPercentage: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileHealOwnerPercentage : MonoBehaviour
    {
        public void OnDamageInflictedServer(DamageReport damageReport)
        {
        }
    }
}
