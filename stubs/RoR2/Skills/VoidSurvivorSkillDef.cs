// Stand-in for the game's RoR2.Skills.VoidSurvivorSkillDef: plain values, no game rules.
namespace RoR2.Skills
{
    public class VoidSurvivorSkillDef : SkillDef
    {
        public float minimumCorruption;
        public float maximumCorruption = 100f;

        private bool HasRequiredCorruption(GenericSkill skillSlot) => true;

        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && HasRequiredCorruption(skillSlot);
    }
}
