// Stand-in for the game's RoR2.Projectile.TinkerProjectile: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class TinkerProjectile : MonoBehaviour
    {
        private void TransmuteTargetObject(GameObject targetObject)
        {
        }
    }
}
