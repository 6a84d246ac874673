// Stand-in for the game's RoR2.RuleBook: plain values, no game rules.
namespace RoR2
{
    public class RuleBook
    {
        public StageOrder stageOrder;
    }
}
