// Stand-in for the game's RoR2.Skills.LunarDetonatorSkill: plain values, no game rules.
namespace RoR2.Skills
{
    public class LunarDetonatorSkill : SkillDef
    {
        public static float GetRechargeInterval(GenericSkill skillSlot) => skillSlot.skillDef ? skillSlot.skillDef.baseRechargeInterval : 0f;
    }
}
