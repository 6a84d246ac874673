// Stand-in for the game's RoR2.PrimarySkillShurikenBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class PrimarySkillShurikenBehavior : MonoBehaviour
    {
        private float damageCoefficientBase;
        private float damageCoefficientPerStack;
        private float totalReloadTime;

        private void FixedUpdate()
        {
        }

        private void FireShuriken()
        {
        }
    }
}
