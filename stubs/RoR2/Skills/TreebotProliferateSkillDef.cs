// Stand-in for the game's RoR2.Skills.TreebotProliferateSkillDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.Skills
{
    public class TreebotProliferateSkillDef : SkillDef
    {
        public string targetNameToken;
        public string targetDescription;
        public Sprite targetIcon;

        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot);

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot);

        public override void OnExecute(GenericSkill skillSlot) => base.OnExecute(skillSlot);
    }
}
