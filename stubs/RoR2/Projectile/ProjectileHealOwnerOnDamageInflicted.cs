// Stand-in for the game's RoR2.Projectile.ProjectileHealOwnerOnDamageInflicted: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileHealOwnerOnDamageInflicted : MonoBehaviour
    {
        public float fractionOfDamage;
    }
}
