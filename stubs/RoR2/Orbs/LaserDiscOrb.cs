// Stand-in for the game's RoR2.Orbs.LaserDiscOrb: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class LaserDiscOrb : Orb
    {
        public float speed = 60f;
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public int bouncesRemaining;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public List<HealthComponent> bouncedObjects;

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
