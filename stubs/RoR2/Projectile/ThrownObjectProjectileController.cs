// Stand-in for the game's RoR2.Projectile.ThrownObjectProjectileController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class ThrownObjectProjectileController : NetworkBehaviour
    {
        private void ImpactBehavior()
        {
        }
    }
}
