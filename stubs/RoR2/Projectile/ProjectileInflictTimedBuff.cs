// Stand-in for the game's RoR2.Projectile.ProjectileInflictTimedBuff: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileInflictTimedBuff : MonoBehaviour
    {
        public BuffDef buffDef;
        public float duration;

        public void OnDamageInflictedServer(DamageReport damageReport)
        {
        }
    }
}
