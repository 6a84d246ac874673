// Stand-in for the game's RoR2.Items.SharedSufferingItemBehaviour: plain values, no game rules.
namespace RoR2.Items
{
    public class SharedSufferingItemBehaviour : BaseItemBodyBehavior
    {
        public int currentMax => stack;
    }
}
