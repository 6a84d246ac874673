// Stand-in for the game's RoR2.MushroomVoidBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MushroomVoidBehavior : MonoBehaviour
    {
        private float healPercentagePerStack;
        private float healPeriodSeconds;

        private void FixedUpdate()
        {
        }
    }
}
