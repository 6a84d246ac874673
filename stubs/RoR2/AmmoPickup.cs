// Stand-in for the game's RoR2.AmmoPickup: plain values, restocks nothing.
using UnityEngine;

namespace RoR2
{
    public class AmmoPickup : MonoBehaviour
    {
        public GameObject baseObject;
        public TeamFilter teamFilter;
        public GameObject pickupEffect;
        private bool alive = true;

        private void OnTriggerStay(Collider other)
        {
        }
    }
}
