// Stand-in for the game's RoR2.DirectorPlacementRule: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct, Approximate, ApproximateSimple, NearestNode, Random, RandomNormalized, Count
        }

        public Transform spawnOnTarget;
        public Vector3? position;
        public float minDistance;
        public float maxDistance;
        public PlacementMode placementMode;
        public bool preventOverhead;
    }
}
