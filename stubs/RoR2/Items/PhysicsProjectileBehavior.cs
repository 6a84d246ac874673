// Stand-in for the game's RoR2.Items.PhysicsProjectileBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class PhysicsProjectileBehavior : MonoBehaviour
    {
        public CharacterBody body;

        private void FixedUpdate()
        {
        }

        private bool InheritMovementItems(Inventory inventory) => false;

        public void UpdateFriendUnitMovementItems()
        {
        }
    }
}
