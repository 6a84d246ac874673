// Stand-in for the game's RoR2.Projectile.ProjectileMageFirewallController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileMageFirewallController : MonoBehaviour
    {
        private void CreateWalkers()
        {
        }
    }
}
