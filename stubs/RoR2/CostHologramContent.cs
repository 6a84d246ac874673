// Stand-in for the game's RoR2.CostHologramContent: plain values, shows nothing.
using TMPro;
using UnityEngine;

namespace RoR2
{
    public class CostHologramContent : MonoBehaviour
    {
        public int displayValue;
        public CostTypeIndex costType;
        public TextMeshPro targetTextMesh;
        private int oldDisplayValue;

        private void FixedUpdate()
        {
            oldDisplayValue = displayValue;
        }
    }
}
