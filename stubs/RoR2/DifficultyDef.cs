// Stand-in for the game's RoR2.DifficultyDef: plain values, no game rules.
namespace RoR2
{
    public class DifficultyDef
    {
        public float scalingValue;
        public string nameToken;
        public string descriptionToken;
    }
}
