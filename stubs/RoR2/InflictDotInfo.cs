// Stand-in for the game's RoR2.InflictDotInfo: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public uint? maxStacksFromAttacker;
        public float? totalDamage;
        public ProcChainMask procChainMask;
    }
}
