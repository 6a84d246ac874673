// Stand-in for the game's RoR2.Items.RandomDamageZoneBodyBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    /// <summary>
    /// Gives the owner's own position here, unlike the game's random nearby spot.
    /// </summary>
    public class RandomDamageZoneBodyBehavior : BaseItemBodyBehavior
    {
        private static float wardDuration = 25f;
        private static float wardRespawnRetryTime = 1f;
        private static float baseWardRadius = 16f;
        private static float wardRadiusMultiplierPerStack = 1.5f;

        private void FixedUpdate()
        {
        }

        private Vector3 FindWardSpawnPosition(Vector3 ownerPosition) => ownerPosition;
    }
}
