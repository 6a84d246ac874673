// Stand-in for the game's RoR2.Projectile.GhostBladeProjectileController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class GhostBladeProjectileController : MonoBehaviour
    {
    }
}
