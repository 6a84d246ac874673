// Stand-in for the game's RoR2.AttackSpeedPerNearbyCollider: plain values, counts nobody.
using UnityEngine;

namespace RoR2
{
    public class AttackSpeedPerNearbyCollider : MonoBehaviour
    {
        private int maxCharacterCount = 4;
        private float syncInterval = 0.5f;

        private void UpdateValues(int itemCount, out float diameter)
        {
            diameter = 0f;
        }

        private void TryUpdateCharactersInRange(float radius)
        {
        }
    }
}
