// Stand-in for the game's RoR2.UI.CrosshairController: plain values, draws nothing.
using System;
using UnityEngine;

namespace RoR2.UI
{
    public class CrosshairController : MonoBehaviour
    {
        [Serializable]
        public struct SkillStockSpriteDisplay
        {
            public GameObject target;
            public SkillSlot skillSlot;
            public int minimumStockCountToBeValid;
            public int maximumStockCountToBeValid;
        }

        public SkillStockSpriteDisplay[] skillStockSpriteDisplays = new SkillStockSpriteDisplay[0];

        private void SetCrosshairSpread()
        {
        }
    }
}
