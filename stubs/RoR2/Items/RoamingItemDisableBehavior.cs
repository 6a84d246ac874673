// Stand-in for the game's RoR2.Items.RoamingItemDisableBehavior: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Items
{
    public class RoamingItemDisableBehavior : MonoBehaviour
    {
        private readonly HashSet<ItemIndex> _disabledItemIndices = new HashSet<ItemIndex>();

        private void FixedUpdate()
        {
        }

        private void OnDisable() => _disabledItemIndices.Clear();

        private void ResetRoamingDisableTimer()
        {
        }

        private void RoamItemDisable()
        {
        }
    }
}
