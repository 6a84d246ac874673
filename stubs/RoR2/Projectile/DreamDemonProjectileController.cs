// Stand-in for the game's RoR2.Projectile.DreamDemonProjectileController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class DreamDemonProjectileController : MonoBehaviour
    {
        public struct GrowthThresholdInfo
        {
            public float scale;
        }

        public class OnTargetTakeDamageServerListener : MonoBehaviour
        {
        }
    }
}
