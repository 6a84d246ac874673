// Stand-in for the game's RoR2.Skills.DrifterTrackingSkillDef: plain values, no game rules.
namespace RoR2.Skills
{
    public class DrifterTrackingSkillDef : SkillDef
    {
        public override bool CanExecute(GenericSkill skillSlot) => base.CanExecute(skillSlot);

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot);

        public override void OnExecute(GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
        }
    }
}
