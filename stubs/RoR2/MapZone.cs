// Stand-in for the game's RoR2.MapZone: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MapZone : MonoBehaviour
    {
        public enum TriggerType
        {
            TriggerExit, TriggerEnter
        }

        public enum ZoneType
        {
            OutOfBounds, KickOutPlayers
        }

        public TriggerType triggerType;
        public ZoneType zoneType;
        public Transform explicitDestination;
        public float destinationIdealRadius;
        public bool useExactExplicitPositionAndRotation;

        public bool IsPointInsideMapZone(Vector3 point) => false;

        private void TryZoneStart(Collider other)
        {
        }
    }
}
