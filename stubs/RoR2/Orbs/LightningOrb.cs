// Stand-in for the game's RoR2.Orbs.LightningOrb: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class LightningOrb : Orb
    {
        public enum LightningType
        {
            Ukulele, Tesla, BFG, TreeFruit, HuntressGlaive, Loader, RazorWire, CrocoDisease, MageLightning, Count
        }

        public float speed = 100f;
        public float damageValue;
        public GameObject attacker;
        public GameObject inflictor;
        public int bouncesRemaining;
        public List<HealthComponent> bouncedObjects;
        public TeamIndex teamIndex;
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public float range = 20f;
        public float damageCoefficientPerBounce = 1f;
        public DamageTypeCombo damageType;
        public LightningType lightningType;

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
