// Stand-in for the game's RoR2.Orbs.DevilOrb: plain values, no game rules.
using UnityEngine;

namespace RoR2.Orbs
{
    public class DevilOrb : Orb
    {
        public enum EffectType
        {
            Skull, Wisp
        }

        public float damageValue;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public float scale;
        public ProcChainMask procChainMask;
        public float procCoefficient = 0.2f;
        public DamageColorIndex damageColorIndex;
        public EffectType effectType;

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
