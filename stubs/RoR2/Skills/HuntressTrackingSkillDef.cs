// Stand-in for the game's RoR2.Skills.HuntressTrackingSkillDef: plain values, no game rules.
namespace RoR2.Skills
{
    public class HuntressTrackingSkillDef : SkillDef
    {
        private static bool HasTarget(GenericSkill skillSlot) => skillSlot.GetComponent<HuntressTracker>()?.GetTrackingTarget();

        public override bool CanExecute(GenericSkill skillSlot) => HasTarget(skillSlot) && base.CanExecute(skillSlot);

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && HasTarget(skillSlot);
    }
}
