// Stand-in for the game's RoR2.TurretTracking: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class TurretTracking : MonoBehaviour
    {
        public float maxTrackingDisance = 20f;
        public float maxTrackingAngle = 20f;
        private HurtBox _trackedTarget;

        private void SearchForTarget(Ray aimRay)
        {
        }
    }
}
