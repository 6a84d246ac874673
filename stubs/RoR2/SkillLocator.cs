// Stand-in for the game's RoR2.SkillLocator: plain values, no game rules.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SkillLocator : NetworkBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills = Array.Empty<GenericSkill>();
        private bool hasEffectiveAuthority;

        public GenericSkill[] AllSkills => allSkills;

        private void Awake() => allSkills = GetComponents<GenericSkill>();

        public int GetSkillSlotIndex(GenericSkill skillSlot) => Array.IndexOf(allSkills, skillSlot);

        public SkillSlot FindSkillSlot(GenericSkill skillComponent)
        {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            return skillComponent == special ? SkillSlot.Special : SkillSlot.None;
        }

        public void ResetSkills()
        {
            foreach (GenericSkill skill in allSkills) if (skill) skill.Reset();
        }

        /// <summary>
        /// Does nothing here; the game sets each slot's skill variant from the loadout.
        /// </summary>
        public void ApplyLoadoutServer(Loadout loadout, BodyIndex bodyIndex)
        {
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }
    }
}
