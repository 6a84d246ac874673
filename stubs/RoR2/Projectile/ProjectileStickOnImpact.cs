// Stand-in for the game's RoR2.Projectile.ProjectileStickOnImpact: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ProjectileStickOnImpact : NetworkBehaviour
    {
    }
}
