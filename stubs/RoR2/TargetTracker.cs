// Stand-in for the game's RoR2.TargetTracker: plain values; no target is found.
using UnityEngine;

namespace RoR2
{
    public class TargetTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 60f;
        public float maxTrackingAngle = 30f;
        public float trackerUpdateFrequency = 10f;
        public bool useLoS = true;
        private Indicator indicator;
        private HurtBox trackingTarget;

        public HurtBox GetTrackingTarget() => trackingTarget;
    }
}
