// Stand-in for the game's RoR2.PickupSpawner: plain values, no game rules.
using System.Collections;
using UnityEngine;

namespace RoR2
{
    public class PickupSpawner : MonoBehaviour
    {
        public PickupDropTable pickupDropTable;
        public bool ignoreArtifactPickupReplacements;

        private IEnumerator SpawnPickupsCoroutine()
        {
            if (pickupDropTable) yield return null;
        }
    }
}
