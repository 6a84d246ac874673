// Stand-in for the game's RoR2.TemporaryVisualEffect: plain values, no drawing.
using UnityEngine;

namespace RoR2
{
    public class TemporaryVisualEffect : MonoBehaviour
    {
        public enum VisualState
        {
            Enter, Exit
        }

        public VisualState visualState;
        public float radius = 1f;
        public Transform parentTransform;
        public HealthComponent healthComponent;
    }
}
