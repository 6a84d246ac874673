// Stand-in for the game's RoR2.ChestBehavior: plain values; opening drops nothing.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public Transform dropTransform;
        public float dropUpVelocityStrength = 20f;
        public float dropForwardVelocityStrength = 2f;
        public int dropCount = 1;

        public UniquePickup currentPickup { get; private set; } = UniquePickup.none;
        public bool isChestOpened { get; private set; }

        public bool NetworkisChestOpened
        {
            get => isChestOpened;
            set => isChestOpened = value;
        }

        private void Start()
        {
            if (NetworkServer.active) RollItem();
        }

        public void RollItem()
        {
            // The seed is always 0, so one drop table gives the same pickup on every chest, unlike
            // the game, which rolls from the run's random stream.
            if (dropTable) currentPickup = dropTable.GeneratePickup(new Xoroshiro128Plus(0UL));
        }

        public void Open()
        {
            NetworkisChestOpened = true;
        }

        public void ItemDrop()
        {
        }
    }
}
