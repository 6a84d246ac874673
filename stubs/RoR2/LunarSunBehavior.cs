// Stand-in for the game's RoR2.LunarSunBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class LunarSunBehavior : MonoBehaviour
    {
        public static Inventory.TryTransformRandomItemArgs.FilterDelegate transformationFilter;
        private static float secondsPerTransform = 60f;
        private static float secondsPerProjectile = 3f;
        private static float baseDamageCoefficient = 3.6f;
        public CharacterBody body;
        public int stack;
        private float transformTimer;

        private void FixedUpdate()
        {
            transformTimer += Time.fixedDeltaTime;
            if (transformTimer < secondsPerTransform) return;
            transformTimer = 0f;
            TransformItem();
        }

        private void TransformItem()
        {
        }
    }
}
