// Stand-in for the game's RoR2.ShopTerminalBehavior: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public PickupDisplay pickupDisplay;
        public Transform dropTransform;
        public ItemTier itemTier;
        public PickupDropTable dropTable;
        public bool selfGeneratePickup = true;
        public int dropAmount = 1;
        public int debt;
        public MultiShopController serverMultiShopController;
        public bool hasBeenPurchased;
        public bool pickupIndexIsHidden;
        private UniquePickup pickup = UniquePickup.none;

        /// <summary>
        /// Plain field access; UNet's generated setter also marks the field dirty for syncing.
        /// </summary>
        public bool NetworkhasBeenPurchased
        {
            get => hasBeenPurchased;
            set => hasBeenPurchased = value;
        }

        public UniquePickup CurrentPickup() => pickup;

        public void GenerateNewPickupServer() => GenerateNewPickupServer(false);

        public void GenerateNewPickupServer(bool newHidden)
        {
            // Uses a new generator seeded with 0 when there is no Run; the game uses the run's
            // treasureRng.
            UniquePickup newPickup = dropTable ? dropTable.GeneratePickup(Run.instance ? Run.instance.treasureRng : new Xoroshiro128Plus(0)) : UniquePickup.none;
            SetPickup(newPickup, newHidden);
        }

        public void SetPickup(UniquePickup newPickup, bool newHidden = false)
        {
            pickup = newPickup;
            SetHidden(newHidden);
        }

        public void SetNoPickup() => SetPickup(UniquePickup.none, false);

        public void SetHidden(bool newHidden)
        {
            pickupIndexIsHidden = newHidden;
            OnSyncHidden(newHidden);
        }

        public void OnSyncHidden(bool newHidden)
        {
            pickupIndexIsHidden = newHidden;
            UpdatePickupDisplayAndAnimations();
        }

        public void SetHasBeenPurchased(bool newHasBeenPurchased)
        {
            NetworkhasBeenPurchased = newHasBeenPurchased;
            UpdatePickupDisplayAndAnimations();
        }

        /// <summary>
        /// Empty here; the game updates pickupDisplay to show or hide the pickup.
        /// </summary>
        public void UpdatePickupDisplayAndAnimations()
        {
        }

        /// <summary>
        /// Only marks the terminal purchased; isDuplicated is ignored, and no droplet is spawned as
        /// in the game.
        /// </summary>
        public void DropPickup(bool isDuplicated = false)
        {
            SetHasBeenPurchased(true);
        }
    }
}
