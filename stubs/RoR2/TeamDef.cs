// Stand-in for the game's RoR2.TeamDef: plain values, no game rules.
namespace RoR2
{
    public class TeamDef
    {
        public float friendlyFireScaling = 1f;
        public int softCharacterLimit = 40;
    }
}
