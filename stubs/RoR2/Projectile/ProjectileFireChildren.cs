// Stand-in for the game's RoR2.Projectile.ProjectileFireChildren: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileFireChildren : MonoBehaviour
    {
        public int count = 5;
        public GameObject childProjectilePrefab;
        public float childDamageCoefficient = 1f;
        public float childProcCoefficient = 1f;
    }
}
