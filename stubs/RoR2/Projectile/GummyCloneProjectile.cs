// Stand-in for the game's RoR2.Projectile.GummyCloneProjectile: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class GummyCloneProjectile : MonoBehaviour
    {
        public int damageBoostCount = 10;
        public int hpBoostCount = 10;

        public void SpawnGummyClone()
        {
        }
    }
}
