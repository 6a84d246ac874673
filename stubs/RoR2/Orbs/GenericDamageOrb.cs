// Stand-in for the game's RoR2.Orbs.GenericDamageOrb: plain values, no game rules.
using UnityEngine;

namespace RoR2.Orbs
{
    public class GenericDamageOrb : Orb
    {
        public float speed = 60f;
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 0.2f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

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
