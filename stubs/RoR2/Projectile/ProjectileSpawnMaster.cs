// Stand-in for the game's RoR2.Projectile.ProjectileSpawnMaster: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileSpawnMaster : MonoBehaviour
    {
        public void SpawnMaster()
        {
        }
    }
}
