// Stand-in for the game's RoR2.MoneyPickup: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class MoneyPickup : MonoBehaviour
    {
        public int baseGoldReward;

        private void Start()
        {
        }
    }
}
