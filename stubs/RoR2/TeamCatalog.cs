// Stand-in for the game's RoR2.TeamCatalog: one plain TeamDef per team.
namespace RoR2
{
    public static class TeamCatalog
    {
        private static readonly TeamDef[] teamDefs = { new TeamDef(), new TeamDef(), new TeamDef(), new TeamDef(), new TeamDef() };

        public static TeamDef GetTeamDef(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? teamDefs[(int)teamIndex] : null;
    }
}
