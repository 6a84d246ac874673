// Stand-in for the game's RoR2.OilStateController: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class OilStateController : MonoBehaviour
    {
        public bool IsFrozen { get; private set; }

        public void IgniteOil(bool fromBody)
        {
        }
    }
}
