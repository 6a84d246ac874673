// Stand-in for the game's RoR2.DestroyOnTimer: destroys its object once the duration has passed.
using UnityEngine;

namespace RoR2
{
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > duration) Destroy(gameObject);
        }
    }
}
