// Stand-in for the game's RoR2.DroneWeaponsBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DroneWeaponsBehavior : MonoBehaviour
    {
        private static float display2Chance = 0.1f;
        private static float minSpawnDist = 3f;
        private static float maxSpawnDist = 40f;
        private static float spawnRetryDelay = 1f;

        private void OnEnable()
        {
        }

        /// <summary>
        /// Spawns nothing here, unlike the game.
        /// </summary>
        private void TrySpawnDrone()
        {
        }

        private void UpdateMinionInventory(Inventory inventory, CharacterBody.BodyFlags bodyFlags, int newStack)
        {
        }
    }
}
