// Stand-in for the game's RoR2.TempItemContainer: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class TempItemContainer : MonoBehaviour
    {
        private float CalcDecayRateForItem(ItemIndex itemIndex) => 0f;
    }
}
