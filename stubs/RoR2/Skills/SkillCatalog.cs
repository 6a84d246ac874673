// Stand-in for the game's RoR2.Skills.SkillCatalog: holds what SetSkillDefs gives it, no game content.
using System;
using System.Collections.Generic;

namespace RoR2.Skills
{
    public static class SkillCatalog
    {
        private static SkillDef[] skillDefs = Array.Empty<SkillDef>();
        private static SkillFamily[] skillFamilies = Array.Empty<SkillFamily>();

        public static IEnumerable<SkillDef> allSkillDefs => skillDefs;

        public static void SetSkillDefs(SkillDef[] newSkillDefs, SkillFamily[] newSkillFamilies)
        {
            skillDefs = newSkillDefs;
            skillFamilies = newSkillFamilies;
            for (int i = 0; i < skillFamilies.Length; i++) skillFamilies[i].catalogIndex = i;
        }

        public static SkillDef GetSkillDef(int skillDefIndex) => skillDefIndex >= 0 && skillDefIndex < skillDefs.Length ? skillDefs[skillDefIndex] : null;

        public static int FindSkillIndexByName(string skillName) => Array.FindIndex(skillDefs, skillDef => skillDef && skillDef.skillName == skillName);

        public static string GetSkillFamilyName(int skillFamilyIndex) => skillFamilyIndex >= 0 && skillFamilyIndex < skillFamilies.Length ? skillFamilies[skillFamilyIndex].name : null;
    }
}
