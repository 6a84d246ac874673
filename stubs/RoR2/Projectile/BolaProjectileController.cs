// Stand-in for the game's RoR2.Projectile.BolaProjectileController: plain values, no game rules.
using EntityStates;
using UnityEngine;

namespace RoR2.Projectile
{
    public class BolaProjectileController : MonoBehaviour
    {
        public class GatherState : EntityState
        {
            public static int maxTargets = 5;
        }

        public GameObject soulPrefab;
    }
}
