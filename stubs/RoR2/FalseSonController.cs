// Stand-in for the game's RoR2.FalseSonController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class FalseSonController : NetworkBehaviour
    {
        public float growthStartCost = 4f;
        public float defaultGrowthLevelCostIncrease = 2f;
        public int lunarStakeStockStatValue;
        public int laserBurstStockStatValue;
        public bool forceUpdateGrowth;
        public bool forceUpdateSecondarySkillStock;
        public bool forceUpdateSpecialSkillStock;

        private void Start()
        {
        }

        private void Update()
        {
        }

        private void ExpandGrowthLevelTotalCosts(bool reset)
        {
        }

        public float GetBonusHealth() => 0f;

        public int GetGrowthSpecialStock() => laserBurstStockStatValue;

        public float GetGrowthLaserBonusDuration() => 0f;
    }
}
