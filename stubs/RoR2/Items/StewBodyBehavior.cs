// Stand-in for the game's RoR2.Items.StewBodyBehavior: plain values, no game rules.
namespace RoR2.Items
{
    public class StewBodyBehavior : BaseItemBodyBehavior
    {

    }
}
