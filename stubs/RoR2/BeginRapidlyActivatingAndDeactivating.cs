// Stand-in for the game's RoR2.BeginRapidlyActivatingAndDeactivating: plain values, blinks nothing.
using UnityEngine;

namespace RoR2
{
    public class BeginRapidlyActivatingAndDeactivating : MonoBehaviour
    {
        public float delayBeforeBeginningBlinking = 30f;
        private float fixedAge;

        private void FixedUpdate()
        {
            fixedAge += Time.fixedDeltaTime;
        }
    }
}
