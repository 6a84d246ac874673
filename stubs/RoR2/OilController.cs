// Stand-in for the game's RoR2.OilController: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class OilController : MonoBehaviour
    {
        public float lifetime = 5f;
        public bool isBoosted;
        public bool isFrozen;

        public void IgniteOil(bool fromBody)
        {
        }
    }
}
