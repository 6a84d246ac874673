// Stand-in for the game's RoR2.UI.MoneyText: the shown value only.
using UnityEngine;

namespace RoR2.UI
{
    public class MoneyText : MonoBehaviour
    {
        public int targetValue;
    }
}
