// Stand-in for the game's RoR2.HalcyoniteShrineInteractable: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HalcyoniteShrineInteractable : NetworkBehaviour
    {
        public PickupDropTable halcyoniteDropTableTier1;
        public PickupDropTable halcyoniteDropTableTier2;
        public PickupDropTable halcyoniteDropTableTier3;
        public GameObject rewardPickupPrefab;
        public ItemTier rewardDisplayTier = ItemTier.Tier2;
        public PortalSpawner[] portalSpawners;

        /// <summary>
        /// Drops nothing in this stub, unlike the game, which spawns reward pickups.
        /// </summary>
        public void DropRewards()
        {
        }

        private void AttemptSpawnPortal()
        {
        }
    }
}
