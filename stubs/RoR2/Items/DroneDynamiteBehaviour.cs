// Stand-in for the game's RoR2.Items.DroneDynamiteBehaviour: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class DroneDynamiteBehaviour : BaseItemBodyBehavior
    {
        private static GameObject projectilePrefab;

        private void FixedUpdate()
        {
        }

        private bool IsEnemyNearby() => false;
    }
}
