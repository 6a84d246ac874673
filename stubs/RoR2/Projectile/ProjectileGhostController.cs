// Stand-in for the game's RoR2.Projectile.ProjectileGhostController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileGhostController : MonoBehaviour
    {
    }
}
