// Stand-in for the game's RoR2.HuntressTracker: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 60f;
        public float maxTrackingAngle = 30f;
        public float trackerUpdateFrequency = 10f;
        private HurtBox trackingTarget;

        public HurtBox GetTrackingTarget() => trackingTarget;

        private void SearchForTarget(Ray aimRay)
        {
        }
    }
}
