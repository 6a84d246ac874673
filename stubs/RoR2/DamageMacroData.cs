// Stand-in for the game's RoR2.DamageMacroData: plain values, no game rules.
namespace RoR2
{
    public class DamageMacroData
    {
        public CharacterBody attackerBody;
    }
}
