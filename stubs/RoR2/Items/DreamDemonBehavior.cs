// Stand-in for the game's RoR2.Items.DreamDemonBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class DreamDemonBehavior : BaseItemBodyBehavior
    {
        private static GameObject projectilePrefab;

        private void OnServerDamageDealt(DamageReport damageReport)
        {
        }
    }
}
