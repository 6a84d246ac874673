// Stand-in for the game's RoR2.FriendlyFireManager: hits between members of one team do not proceed.
namespace RoR2
{
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => !victim || !victim.body || !victim.body.teamComponent || victim.body.teamComponent.teamIndex != attackerTeamIndex;

        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldDirectHitProceed(victim, attackerTeamIndex);
    }
}
