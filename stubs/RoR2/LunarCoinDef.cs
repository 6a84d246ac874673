// Stand-in for the game's RoR2.LunarCoinDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class LunarCoinDef : ScriptableObject
    {
        public uint coinValue = 1;

        public void GrantPickup(ref PickupDef.GrantContext context)
        {
        }
    }
}
