// Stand-in for the game's RoR2.Projectile.LunarStakesLightningController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class LunarStakesLightningController : MonoBehaviour
    {
        public GameObject childProjectilePrefab;
        public float childDamageCoefficient = 1f;
    }
}
