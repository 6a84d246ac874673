// Stand-in for the game's RoR2.SeekerSoulSpiralManager: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SeekerSoulSpiralManager : MonoBehaviour
    {
        public int soulSpiralLimit = 6;

        private bool CheckOurSpiralBudget() => true;
    }
}
