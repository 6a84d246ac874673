// Stand-in for the game's RoR2.CharacterBodyInheritStats: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class CharacterBodyInheritStats : MonoBehaviour
    {
        [Flags]
        public enum StatType
        {
            None = 0,
            MaxHealth = 1,
            Regen = 2,
            MoveSpeed = 4,
            Damage = 8,
            AttackSpeed = 16,
            Crit = 32,
            Armor = 64
        }

        public StatType inheritStatTypes;
    }
}
