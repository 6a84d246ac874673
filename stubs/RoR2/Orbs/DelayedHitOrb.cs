// Stand-in for the game's RoR2.Orbs.DelayedHitOrb: plain values, no game rules.
using UnityEngine;

namespace RoR2.Orbs
{
    public class DelayedHitOrb : GenericDamageOrb
    {
        public float delay;
        public GameObject orbEffect;

        public override void OnArrival()
        {
            base.OnArrival();
        }
    }
}
