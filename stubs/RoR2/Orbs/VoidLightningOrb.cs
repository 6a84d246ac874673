// Stand-in for the game's RoR2.Orbs.VoidLightningOrb: plain values, no game rules.
using UnityEngine;

namespace RoR2.Orbs
{
    public class VoidLightningOrb : Orb
    {
        public GameObject attacker;
        public ProcChainMask procChainMask;
        public int totalStrikes;

        public override void Begin()
        {
        }
    }
}
