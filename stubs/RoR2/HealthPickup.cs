// Stand-in for the game's RoR2.HealthPickup: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HealthPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public TeamFilter teamFilter;
        public GameObject pickupEffect;
        public float flatHealing;
        public float fractionalHealing;

        private void OnTriggerStay(Collider other)
        {
        }
    }
}
