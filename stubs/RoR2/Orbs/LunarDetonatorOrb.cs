// Stand-in for the game's RoR2.Orbs.LunarDetonatorOrb: plain values, no game rules.
using UnityEngine;

namespace RoR2.Orbs
{
    public class LunarDetonatorOrb : Orb
    {
        public float travelSpeed = 60f;
        public float baseDamage;
        public float damagePerStack;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;

        public override void Begin()
        {
            base.Begin();
        }

        public override void OnArrival()
        {
            base.OnArrival();
        }
    }
}
