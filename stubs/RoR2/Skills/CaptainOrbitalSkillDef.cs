// Stand-in for the game's RoR2.Skills.CaptainOrbitalSkillDef: plain values, no game rules.
namespace RoR2.Skills
{
    public class CaptainOrbitalSkillDef : SkillDef
    {
        public bool isAvailable => true;
    }
}
