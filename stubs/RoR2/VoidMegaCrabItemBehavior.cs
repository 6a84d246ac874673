// Stand-in for the game's RoR2.VoidMegaCrabItemBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// GetMaxProjectiles gives 0 here, while in the game the cap grows with the item stack in the
    /// inventory.
    /// </summary>
    public class VoidMegaCrabItemBehavior : MonoBehaviour
    {
        private float baseSecondsPerSpawn;
        private float minSpawnDist;
        private float maxSpawnDist;

        private void OnEnable()
        {
        }

        private void FixedUpdate()
        {
        }

        private int GetMaxProjectiles(Inventory inventory) => 0;

        private void OnMasterSpawned(SpawnCard.SpawnResult spawnResult)
        {
        }
    }
}
