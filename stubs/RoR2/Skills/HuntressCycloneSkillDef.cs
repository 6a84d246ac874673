// Stand-in for the game's RoR2.Skills.HuntressCycloneSkillDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.Skills
{
    public class HuntressCycloneSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot);

        public override Sprite GetCurrentIcon(GenericSkill skillSlot) => base.GetCurrentIcon(skillSlot);

        public string GetCurrentDescriptionToken(GenericSkill skillSlot) => skillDescriptionToken;

        public float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;

        public override float GetRechargeRate(GenericSkill skillSlot) => base.GetRechargeRate(skillSlot);
    }
}
