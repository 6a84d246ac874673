// Stand-in for the game's RoR2.TeamMask: a bit mask of teams.
using System;

namespace RoR2
{
    [Serializable]
    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask none = default;
        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public static readonly TeamMask allButNeutral = GetEnemyTeams(TeamIndex.Neutral);

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;

        public void AddTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a |= (byte)(1 << (int)teamIndex);
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex);
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = all;
            mask.RemoveTeam(teamIndex);
            return mask;
        }

        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex) => GetEnemyTeams(teamIndex);
    }
}
