// Stand-in for the game's RoR2.OverlapAttack: plain values; Fire finds no hit boxes.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public HitBoxGroup hitBoxGroup;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;

        public bool Fire(List<HurtBox> hitResults = null) => false;
    }
}
