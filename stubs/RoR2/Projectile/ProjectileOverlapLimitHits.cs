// Stand-in for the game's RoR2.Projectile.ProjectileOverlapLimitHits: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileOverlapLimitHits : MonoBehaviour
    {
        public int hitLimit = 5;
    }
}
