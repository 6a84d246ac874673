// Stand-in for the game's RoR2.TeamManager: team levels and experience held per team.
using System;
using UnityEngine.Networking;

namespace RoR2
{
    public class TeamManager : NetworkBehaviour
    {
        public static TeamManager instance;
        public static readonly uint naturalLevelCap = 94;
        private static readonly ulong[] levelToExperienceTable = BuildTable();
        public static readonly ulong hardExpCap = levelToExperienceTable[naturalLevelCap];

        private readonly ulong[] teamExperience = new ulong[(int)TeamIndex.Count];

        private static ulong[] BuildTable()
        {
            ulong[] table = new ulong[naturalLevelCap + 1];
            for (uint level = 2; level <= naturalLevelCap; level++) table[level] = (ulong)(20.0 * ((1.0 - Math.Pow(1.55, level - 1.0)) / (1.0 - 1.55)));
            return table;
        }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public static ulong GetExperienceForLevel(uint level) => levelToExperienceTable[Math.Min(level, naturalLevelCap)];

        public static uint FindLevelForExperience(ulong experience)
        {
            uint level = 1;
            while (level < naturalLevelCap && levelToExperienceTable[level + 1] <= experience) level++;
            return level;
        }

        public ulong GetTeamExperience(TeamIndex teamIndex) => teamIndex < 0 || teamIndex >= TeamIndex.Count ? 0 : teamExperience[(int)teamIndex];

        public void SetTeamExperience(TeamIndex teamIndex, ulong newExperience)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) teamExperience[(int)teamIndex] = Math.Min(newExperience, hardExpCap);
        }

        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience) => SetTeamExperience(teamIndex, GetTeamExperience(teamIndex) + experience);

        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel) => SetTeamExperience(teamIndex, GetExperienceForLevel(newLevel));
    }
}
