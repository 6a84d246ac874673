// Stand-in for the game's RoR2.Items.GhostBladesBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class GhostBladesBehavior : BaseItemBodyBehavior
    {
        private static GameObject ghostBladePrefab;
        private static float damageMult = 1f;
        private static float healthToFireMult = 0.1f;
        private static float bladeDuration = 5f;

        private int MaxGhostBlades => 6 * stack;

        private void OnCharacterHealed(HealthComponent healthComponent, float amount, ProcChainMask procChainMask)
        {
        }

        private void SpawnGhostBlade()
        {
        }

        private void RefreshOldestGhostBlade()
        {
        }
    }
}
