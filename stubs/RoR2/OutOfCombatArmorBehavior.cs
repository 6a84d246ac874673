// Stand-in for the game's RoR2.OutOfCombatArmorBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class OutOfCombatArmorBehavior : MonoBehaviour
    {
        private void FixedUpdate()
        {
        }
    }
}
