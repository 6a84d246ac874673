// Stand-in for the game's RoR2.DrifterTracker: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DrifterTracker : MonoBehaviour
    {
        public bool IsWhitelist(UniquePickup pickup) => false;
    }
}
