// Stand-in for the game's RoR2.Orbs.VileCenserTendrilOrb: plain values, no game rules.
namespace RoR2.Orbs
{
    public class VileCenserTendrilOrb : Orb
    {
        private static int maxBranches;

        private void SearchForAdditionalTargets()
        {
        }
    }
}
