// Stand-in for the game's RoR2.Projectile.ProjectileMageFirewallWalkerController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileMageFirewallWalkerController : MonoBehaviour
    {
        private void HandleProjectileGeneration()
        {
        }
    }
}
