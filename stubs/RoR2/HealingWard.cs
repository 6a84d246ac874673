// Stand-in for the game's RoR2.HealingWard: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HealingWard : NetworkBehaviour
    {
        public float radius;
        public float interval = 1f;
        public float healPoints;
        public float healFraction;
        public Transform rangeIndicator;

        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        private void HealOccupants()
        {
        }
    }
}
