// Stand-in for the game's RoR2.KillZoneController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class KillZoneController : NetworkBehaviour
    {
        private class FocusConvergenceController : MonoBehaviour
        {
            private static float cap = 3f;
            private static float startupDelay = 3f;
            private int currentFocusConvergenceCount;

            private void ApplyRadius(ref float radius)
            {
            }

            private void ApplyRate(ref float rate)
            {
            }

            private void DoUpdate()
            {
            }
        }

        public float baseRadius;
        public float currentRadius;
    }
}
