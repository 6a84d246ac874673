// Stand-in for the game's RoR2.Skills.LunarSecondaryReplacementSkill: plain values, no game rules.
namespace RoR2.Skills
{
    public class LunarSecondaryReplacementSkill : SkillDef
    {
        public static float GetRechargeInterval(GenericSkill skillSlot) => skillSlot.skillDef ? skillSlot.skillDef.baseRechargeInterval : 0f;
    }
}
