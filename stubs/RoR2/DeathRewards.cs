// Stand-in for the game's RoR2.DeathRewards: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
    }
}
