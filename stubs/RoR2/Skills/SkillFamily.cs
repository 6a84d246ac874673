// Stand-in for the game's RoR2.Skills.SkillFamily: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();

        public int catalogIndex { get; set; } = -1;
    }
}
